/*
 * Immutable record of one received message; ZallaLinComponent compares instanceGuid with its own
 * and decodes messageContent as a CableMessage.
 */
using System;

namespace Evtanix
{
    public class EvtanixMessageEventArgs : EventArgs
    {
        /// <summary>
        /// With only getters, Newtonsoft.Json fills these values through this constructor, matching
        /// parameter names to JSON property names.
        /// </summary>
        public EvtanixMessageEventArgs(ulong messageType,
            string messageContent,
            Guid compomentGuid, Guid instanceGuid, ushort messageFromPort)
        {
            this.messageType = messageType;
            this.messageContent = messageContent;
            this.compomentGuid = compomentGuid;
            this.instanceGuid = instanceGuid;
            this.messageFromPort = messageFromPort;
        }

        public ulong messageType { get; }

        public string messageContent { get; }
        public Guid compomentGuid { get; }
        public Guid instanceGuid { get; }
        public ushort messageFromPort { get; }
    }
}
