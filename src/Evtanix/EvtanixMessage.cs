using System;

using IPgwRemoteMessageProtocol;

namespace Evtanix
{
    /// <summary>
    /// 向单例对象里注册能发送的消息类型
    /// </summary>
    public class EvtanixMessage : MarshalByRefObject, IPgwMsgProc
    {
        /// <summary>
        /// 消息校验函数
        /// </summary>
        bool IPgwMsgProc.IsValid
        {
            // Every instance reports itself as valid. No content is examined.
            get { return true; }
        }

        /// <summary>
        /// 用来调用隐藏的无界面接口函数。
        /// </summary>
        /// <param name="magic_num"></param>
        /// <param name="magic_string"></param>
        /// <param name="magic_string_out"></param>
        public void ExecuteMagic(ulong magic_num, string magic_string, ref string magic_string_out)
        {
        }

        /// <summary>
        /// 主界面的ribbon标签切换到Plugin区域
        /// </summary>
        public void PgwRibbenEnter()
        {
        }

        /// <summary>
        /// 主界面的ribbon标签离开扩展插件区域
        /// </summary>
        public void PgwRibbenExit()
        {
        }

        /// <summary>
        /// 从扩展操作返回到主界面；
        /// </summary>
        public void ResumeMainWindow()
        {
        }

        /// <summary>
        /// 给其他客户端程序 发送的 字符串消息
        /// 消息的Message_Type、Message_Body
        /// </summary>
        /// <param name="msg_type"> 消息类型 </param>
        /// <param name="msg_content"> 消息内容正文，可为空字符串 </param>
        /// <param name="message_receiving_identifier"> 消息接收方唯一标识 </param>
        /// <param name="additional_guid"> 附加的唯一标识符GUID </param>
        public void SendStringMessage(ulong msg_type, string msg_content, Guid message_receiving_identifier, Guid additional_guid)
        {
            // The cast to ushort keeps only the low 16 bits of portId.
            EvtanixMessageEventArgs e = new EvtanixMessageEventArgs(msg_type, msg_content, message_receiving_identifier, additional_guid, (ushort)EvtanixComponentManager.portId);
            // Handling is deferred to the manager's queue. This method does nothing else with the
            // message.
            EvtanixComponentManager.Instance.EnqueueMessage(e);
        }
    }
}
