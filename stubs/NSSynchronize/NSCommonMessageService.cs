// A small working replacement of the message library's service, not the real library.
using System.Collections.Generic;

namespace NSSynchronize
{
    /// <summary>
    /// A service: its delegate handles each call, reading the request buffer and filling the message buffer.
    /// Calls to one service are served one at a time.
    /// </summary>
    public class NSCommonMessageService
    {
        private readonly object callLock = new object();
        private readonly List<NSGeoRequest> requestBuf = new List<NSGeoRequest>();
        private readonly List<NSGeoMessage> messageBuf = new List<NSGeoMessage>();
        private ServiceDelegate serviceDelegate;

        public void RegisterServiceDelegate(ServiceDelegate serviceDelegate)
        {
            this.serviceDelegate = serviceDelegate;
        }

        /// <summary>The requests of the call being served.</summary>
        public List<NSGeoRequest> GetRequests()
        {
            return this.requestBuf;
        }

        /// <summary>Adds an answer; the first one added is sent back.</summary>
        public void AddMessageBuf(NSGeoMessage message)
        {
            this.messageBuf.Add(message);
        }

        public void ClearRequestBuf()
        {
            this.requestBuf.Clear();
        }

        /// <summary>Stops the servers serving this service.</summary>
        public void ShutDownEvtanixServer()
        {
            NSSynchronizeServer.Stop(this);
        }

        /// <summary>Serves one call: hands the request to the delegate and returns its first message.</summary>
        internal NSGeoMessage Serve(NSGeoRequest request)
        {
            lock (this.callLock)
            {
                this.requestBuf.Add(request);
                try
                {
                    this.serviceDelegate?.Invoke();
                    return this.messageBuf.Count > 0 ? this.messageBuf[0] : new NSGeoMessage();
                }
                finally
                {
                    this.requestBuf.Clear();
                    this.messageBuf.Clear();
                }
            }
        }
    }
}
