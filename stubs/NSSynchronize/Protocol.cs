// A small working replacement of the message library's IPgwRemoteMessageProtocol types, not the real library.
using System;

namespace IPgwRemoteMessageProtocol
{
    /// <summary>
    /// What a card sends or receives, as JSON: one entry per path of the data tree.
    /// </summary>
    public class CableMessage
    {
        public string[] pathName;
        public int[] id;
        public int[] num;
        public string[] details;
        public int totalAmount;
        public Guid sendMessageId;
        public Guid getMessageId;
    }

    /// <summary>
    /// A message processor registered with the host program.
    /// </summary>
    public interface IPgwMsgProc
    {
        bool IsValid { get; }

        void ExecuteMagic(ulong magic_num, string magic_string, ref string magic_string_out);

        void PgwRibbenEnter();

        void PgwRibbenExit();

        void ResumeMainWindow();

        void SendStringMessage(ulong msg_type, string msg_content, Guid message_receiving_identifier, Guid additional_guid);
    }
}
