/*
 * Bridges external requests into a Grasshopper canvas. A process-wide singleton starts a message
 * server on a background thread, reads JSON requests and routes each one as an
 * EvtanixMessageEventArgs to EvtanixResponseCard components. Canvas events keep the tracked card
 * list and the EvtanixMessageReceived subscriptions in step with the document as objects are added
 * or deleted, or the document changes. ToGetElements messages go to the card whose instance GUID
 * matches, and a component is created from the message when none does. Most other types raise the
 * event to all subscribed cards, and requests are handled one at a time.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using IPgwRemoteMessageProtocol;
using Grasshopper.GUI.Canvas;
using Newtonsoft.Json;
using NSSynchronize;
using System.Threading;
using Grasshopper;

namespace Evtanix
{
    /// <summary>
    /// Plugin metadata Grasshopper reads when loading the assembly; the Id GUID identifies the
    /// plugin, so it has to stay the same across builds.
    /// </summary>
    public class EvtanixConnectionInfo : GH_AssemblyInfo
    {
        public override string Name => "EvtanixConnection";

        public override Bitmap Icon => null;

        public override string Description => "";

        public override Guid Id => new Guid("EF781A45-AD66-454E-BF9B-8F1CBE89950A");

        public override string AuthorName => "";

        public override string AuthorContact => "";

        public override string Version => "1.0.21363.34";
    }


    public class EvtanixComponentManager
    {
        /// <summary>
        /// Shared signal: BrodcastMessage sets it after dispatching, and BrocastGrpcMessages waits
        /// on it and resets it. It is declared above m_instance so it already exists when the
        /// singleton's constructor runs.
        /// </summary>
        static ManualResetEvent manualResetEvent = new ManualResetEvent(false);

        static EvtanixComponentManager m_instance = new EvtanixComponentManager();

        public event ResponseExternalMessageHandler EvtanixMessageReceived;

        internal NSCommonMessageService messageService;

        internal ConcurrentQueue<EvtanixMessageEventArgs> messageList = new ConcurrentQueue<EvtanixMessageEventArgs>();

        GH_Canvas ghCanvas;

        /// <summary>
        /// Tracked response cards, kept in step with the canvas by the handlers that
        /// OnRegisterComponent attaches, and searched by GUID.
        /// </summary>
        internal List<IGH_DocumentObject> evtanixComponents;

        /// <summary>
        /// Starting port. RunGrpcServer passes it by reference to the port probe, so the probe may
        /// overwrite it, and it is narrowed to ushort when the server starts.
        /// </summary>
        internal static int portId  = 51121;

        private EvtanixComponentManager()
        {
            evtanixComponents = new List<IGH_DocumentObject>();
            CreateGrpcServer();
        }

        /// <summary>
        /// Dispatches one decoded request: ToGetElements goes to one matching card, ToGetImage does
        /// nothing here, and any other type is raised to every subscriber. The event is set on
        /// every path so the waiting server loop can move on.
        /// </summary>
        public void BrodcastMessage(EvtanixMessageEventArgs externalMessage)
        {
            if (externalMessage.messageType == GeoMessageType.ToGetElements)
            {
                ToGetElements(externalMessage);
            }
            else if (externalMessage.messageType == GeoMessageType.ToGetImage)
            {
            }
            else
            {
                this.EvtanixMessageReceived?.Invoke(m_instance, externalMessage);
            }

            manualResetEvent.Set();

        }

        /// <summary>
        /// Hands the message directly to the first tracked card whose EvtanixInstanceGuid equals
        /// the message's instanceGuid.
        /// </summary>
        private void ToGetElements(EvtanixMessageEventArgs externalMessage)
        {
            Guid messageGuid = externalMessage.instanceGuid;
            var isHaveCorrGuidComponent = false;
            foreach (var comp in this.evtanixComponents)
            {
                var card = comp as EvtanixResponseCard;
                if (card.EvtanixInstanceGuid == messageGuid)
                {
                    isHaveCorrGuidComponent = true;
                    card.HandleEvtanixMessage(this,externalMessage);
                    break;
                }
            }

            // With no match, the component named by compomentGuid is created at the viewport
            // centre on the UI thread through BeginInvoke, with the whole message serialized as
            // JSON; a missing document is created first and the document is enabled.
            if (!isHaveCorrGuidComponent)
            {
                Instances.DocumentEditor.BeginInvoke(new EventHandler(delegate {
                    string dataStr = JsonConvert.SerializeObject(externalMessage);
                    if (Instances.ActiveCanvas.Document != null)
                    {
                        Instances.ActiveCanvas.Document.Enabled = true;
                    }
                    else
                    {
                        Instances.ActiveCanvas.Document = new GH_Document();
                        Instances.ActiveCanvas.Document.Enabled = true;
                    }
                    Instances.ActiveCanvas.InstantiateNewObject(externalMessage.compomentGuid,dataStr, Instances.ActiveCanvas.Viewport.MidPoint, true);
                }));

                // Runs as soon as the BeginInvoke is queued, so it reaches only the cards already
                // in the list at that moment.
                foreach (var comp in this.evtanixComponents)
                {
                    if (comp is EvtanixResponseCard)
                    {
                        var card = (EvtanixResponseCard)comp;
                        if (card.EvtanixInstanceGuid == messageGuid)
                        {
                            card.HandleEvtanixMessage(this, externalMessage);
                        }
                    }
                }
            }
        }


        #region GrpcServerManager
        /// <summary>
        /// Must run before the document handlers can work, since OnOpenDocument reads ghCanvas.
        /// </summary>
        public static void OnRegisterComponent(GH_Canvas canvas)
        {
            Instance.ghCanvas = canvas;
            Instance.ghCanvas.Document_ObjectsAdded += new GH_Canvas.Document_ObjectsAddedEventHandler(OnAddEvtanixComponent);
            Instance.ghCanvas.Document_ObjectsDeleted += new GH_Canvas.Document_ObjectsDeletedEventHandler(OnRemoveEvtanixComponent);
            Instance.ghCanvas.DocumentChanged += new GH_Canvas.DocumentChangedEventHandler(OnOpenDocument);
        }

        /// <summary>
        /// On a document switch, clears the list and detaches every handler, then subscribes and
        /// lists each response card of the new document; with no document it stops after the
        /// clearing.
        /// </summary>
        public static void OnOpenDocument(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            Instance.evtanixComponents.Clear();
            if (m_instance.EvtanixMessageReceived != null)
            {
                // 获取所有订阅了GamaMessageReceived事件的方法
                // 遍历并取消所有绑定方法
                foreach (Delegate handler in m_instance.EvtanixMessageReceived.GetInvocationList())
                {
                    m_instance.EvtanixMessageReceived -= (ResponseExternalMessageHandler)handler;
                }

            }
            if (Instance.ghCanvas.Document == null)
            {
                return;
            }
            IList<IGH_DocumentObject> objects = Instance.ghCanvas.Document.Objects;
            foreach (IGH_DocumentObject obj_item in objects)
            {
                if (typeof(EvtanixResponseCard).IsAssignableFrom(obj_item.GetType()))
                {
                    var componentItem = (EvtanixResponseCard)obj_item;
                    m_instance.EvtanixMessageReceived += componentItem.HandleEvtanixMessage;
                    // Every card is subscribed, but a card whose GUID is already listed is not
                    // added a second time.
                    if (!HasSameGuid(componentItem)) Instance.evtanixComponents.Add(obj_item);
                }
            }
        }

        static void OnAddEvtanixComponent(GH_Document sender, GH_DocObjectEventArgs e)
        {
            IReadOnlyCollection<IGH_DocumentObject> components = e.Objects;
            foreach (IGH_DocumentObject component in components)
            {
                if (typeof(EvtanixResponseCard).IsAssignableFrom(component.GetType()))
                {
                    var componentItem = (EvtanixResponseCard)component;

                    //if has same id:
                    if (HasSameGuid(componentItem))
                    {
                        componentItem.EvtanixInstanceGuid = Guid.NewGuid();
                    }

                    m_instance.EvtanixMessageReceived += componentItem.HandleEvtanixMessage;
                    Instance.evtanixComponents.Add(component);
                }

                // Slot cards are checked apart from response cards and are asked to link
                // themselves when added.
                if(typeof(ZallaLin.Grasshopper.Components.ISlotCard).IsAssignableFrom(component.GetType()))
                {
                    var slotCard = component as ZallaLin.Grasshopper.Components.ISlotCard;
                    slotCard?.LinkEvtanixCanvas();
                }
            }

        }

        /// <summary>
        /// Walks the tracked entries in order and returns true at the first one with an equal
        /// EvtanixInstanceGuid.
        /// </summary>
        private static bool HasSameGuid(EvtanixResponseCard componentItem)
        {
            Guid innerGuid = componentItem.EvtanixInstanceGuid;
            foreach (var item in Instance.evtanixComponents)
            {
                var gamacard = item as EvtanixResponseCard;
                if (gamacard == null)
                {
                    return false;
                }
                if (gamacard.EvtanixInstanceGuid == innerGuid)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Only objects found in the tracked list are unsubscribed and removed.
        /// </summary>
        static void OnRemoveEvtanixComponent(GH_Document sender, GH_DocObjectEventArgs e)
        {
            IReadOnlyCollection<IGH_DocumentObject> components = e.Objects;
            foreach (IGH_DocumentObject component in components)
            {
                if (Instance.evtanixComponents.Contains(component))
                {
                    var componentItem = (EvtanixResponseCard)component;
                    m_instance.EvtanixMessageReceived -= componentItem.HandleEvtanixMessage;
                    Instance.evtanixComponents.Remove(component);
                }

            }
        }

        /// <summary>
        /// The ConcurrentQueue allows calls from both the server thread and the UI thread without
        /// extra locking.
        /// </summary>
        public void EnqueueMessage(EvtanixMessageEventArgs messageArgs)
        {
            this.messageList.Enqueue(messageArgs);
        }

        /// <summary>
        /// Starts the server thread only while no service is held; the service itself is assigned
        /// later, on that thread.
        /// </summary>
        internal void CreateGrpcServer()
        {
            if (this.messageService == null)
            {
                Thread thread = new Thread(new ThreadStart(RunGrpcServer));
                thread.Start();
            }
        }

        /// <summary>
        /// Clearing messageService after shutdown lets CreateGrpcServer start a new server.
        /// </summary>
        internal void ShutDownGrpcServer()
        {
            if (this.messageService == null)
            {
                return;
            }
            Instance.messageService.ShutDownEvtanixServer();
            this.messageService = null;
        }

        /// <summary>
        /// The delegate is registered on the service, and the service with the server, before a
        /// port is chosen and the server starts.
        /// </summary>
        void RunGrpcServer()
        {
            messageService = new NSCommonMessageService();
            messageService.RegisterServiceDelegate(BrocastGrpcMessages);
            NSSynchronizeServer.RegisterService(messageService);
            ServerMonitor.GetCurrentNonOccupiedPort("Rhino", ref EvtanixComponentManager.portId);
            NSSynchronizeServer.StartServer((ushort)EvtanixComponentManager.portId);

        }

        /// <summary>
        /// Callback the message service invokes. If the first buffered request is "HealthCheck", it
        /// only queues a HealthCheck reply with empty fields; otherwise it parses each request from
        /// JSON and dispatches them in order.
        /// </summary>
        private void BrocastGrpcMessages()
        {
            List<NSGeoRequest> requestBuf = this.messageService.GetRequests();
            if (requestBuf[0].RequestValue == "HealthCheck")
            {
                NSGeoMessage msg = new NSGeoMessage() {
                    GeoType = GeoMessageType.HealthCheck,
                    GeoBuf = "",
                    Layer = "",
                    TextContent = ""
                };
                this.messageService.AddMessageBuf(msg);
            }
            else
            {
                foreach (NSGeoRequest request in requestBuf)
                {
                    var message = JsonConvert.DeserializeObject<EvtanixMessageEventArgs>(request.RequestValue);
                    this.BrodcastMessage(message);
                    // Polls in one-second slices until BrodcastMessage signals, then resets the
                    // event for the next request. Because BrodcastMessage sets the event before it
                    // returns, the first wait normally succeeds at once.
                    while(true)
                    {
                        if (manualResetEvent.WaitOne(1000, false))
                        {
                            manualResetEvent.Reset();
                            break;
                        }
                    }
                }
                // The health-check branch does not reach this call.
                this.messageService.ClearRequestBuf();
            }
        }

        #endregion

        public static EvtanixComponentManager Instance
        {
            get
            {
                return m_instance;
            }
        }
    }
}
