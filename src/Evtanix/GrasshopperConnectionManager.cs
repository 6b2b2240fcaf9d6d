using System;


using Grasshopper.Kernel;
using Rhino.Geometry;

using NSSynchronize;
using Grasshopper;

namespace Evtanix
{
    /// <summary>
    /// 将Grasshopper与Gama的通信做成单例进行管理。
    /// 既方便键进行管理，也方便理解，以后的操作都在这个管理里。
    /// </summary>
    public sealed class GrasshopperConnectionManager : GH_AssemblyPriority
    {
        /// <summary>
        /// The client.
        /// </summary>
        private NSCommonMessageClient client;

        /// <summary>
        /// Initializes a new instance of the <see cref="GrasshopperConnectionManager"/> class.
        /// </summary>
        public GrasshopperConnectionManager() { }

        /// <summary>
        /// Grasshopper creates GH_AssemblyPriority subclasses through the public constructor. This
        /// private one builds only the static singleton, so PriorityLoad and SendData run on
        /// different objects.
        /// </summary>
        private GrasshopperConnectionManager(bool create) { }

        /// <summary>
        /// Send the message to the server, then body will be broadcast to the clients.
        /// </summary>
        public static void SendData(nint[] argsPtr, int size, ulong messageType, string message,
            Guid componentGuid, Guid instanceGuid, ushort connectTo, bool writeUnmanagedRegion = true)
        {
            // Braces match the key format that GetObjectArrFromUnmanagedRegion builds on the
            // receiving side.
            string componentGuidStr = '{' + componentGuid.ToString() + '}';
            string instanceGuidStr = '{' + instanceGuid.ToString() + '}';
            // The region is written before the notification is sent, so a receiver reacting to it
            // can already read the data.
            if (writeUnmanagedRegion)
            {
                //非托管内存区域，避免GC操作
                UnsafeEvtanixDiapatcherMethods.DispatchRhinoObjects(componentGuidStr, instanceGuidStr, argsPtr, size);
            }

            // The lock serializes client creation and the remote call, because every caller shares
            // the singleton's client field.
            lock (GrasshopperConnectionManager.lockObj)
            {
                // The client is looked up again on every call, so each send uses the connection
                // for its own connectTo.
                Instance.CreateGrpcClient(connectTo);

                //siganl事件触发
                var request = new NSGeoRequest();
                EvtanixMessageEventArgs e = new EvtanixMessageEventArgs(messageType, message, componentGuid, instanceGuid, (ushort)EvtanixComponentManager.portId);
                // The JSON body carries the component and instance GUIDs that the receiver uses to
                // find the region.
                string body = Newtonsoft.Json.JsonConvert.SerializeObject(e);
                request.RequestValue = body;

                NSGeoMessage messageValue = new NSGeoMessage();
                Instance.client.GetCadObject(request, messageValue); // grpc remote call .     
            }
        }

        /// <summary>
        /// Create a client instance if nonexists.
        /// </summary>
        private void CreateGrpcClient(ushort connectTo)
        {
            //连接到grpc的服务器
            client = NSCommonMessageClient.CreateClientIfNotExist(connectTo);
        }

        /// <summary>
        /// Registers the component when the instance of GH_Document created.
        /// Because when the command is Grasshopper, the window is not shown.
        /// </summary>
        /// <returns>The loading instruction for the package.</returns>
        public override GH_LoadingInstruction PriorityLoad()
        {
            // Registration waits for CanvasCreated because no canvas exists yet while assemblies
            // are loading.
            Instances.CanvasCreated += EvtanixComponentManager.OnRegisterComponent;
            return GH_LoadingInstruction.Proceed;
        }

        /// <summary>
        /// Gets the instance of GrasshopperConnectionManager.
        /// </summary>
        public static GrasshopperConnectionManager Instance
        {
            get
            {
                return mInstance;
            }
        }

        /// <summary>
        /// The objec for lock.
        /// </summary>
        private static readonly Object lockObj = new Object();

        /// <summary>
        /// The instance.
        /// </summary>
        private static readonly GrasshopperConnectionManager mInstance = new GrasshopperConnectionManager(true);

    }  // End of the class: GrasshopperConnectionManager
}
