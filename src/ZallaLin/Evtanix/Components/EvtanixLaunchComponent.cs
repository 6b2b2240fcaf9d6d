/*
 * Gathers the data tree on input 0 and sends it, with a per-branch summary in a CableMessage, to a
 * canvas through GrasshopperConnectionManager on the ConnectTo port. Each send then blocks on a
 * named event until the canvas signals. There are two send paths. The file-mapping path collects
 * every item and sends the pointers the converter returns, along with the message. The other path
 * serializes each converted branch to JSON inside the message. SolveInstance starts a send on a
 * background task with the stored converter. The instance GUID that goes with each send is saved
 * and restored with the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using IPgwRemoteMessageProtocol;
using Evtanix;
using Newtonsoft.Json;
using GH_IO.Serialization;
using GH_IO.Types;

namespace ZallaLin.Evtanix.Components
{

    public abstract class EvtanixLaunchComponent<T, TSys> : EvtanixResponseCard, ILaunchCard
         where T : IGH_Goo
    {
        /// <summary>
        /// Converter used by LaunchMessageByCanvasProxy, so it must be assigned before a solve. On
        /// the file-mapping path, only results that are IntPtr values are sent as pointers.
        /// </summary>
        protected Func<T, TSys> m_DeleveryFun;
        readonly GH_Version mVersion;

        /// <summary>
        /// Port passed with every send; it can be changed after construction.
        /// </summary>
        public ushort ConnectTo { get; set; } = 52231;

        protected EvtanixLaunchComponent(string name, string nickname, string description, string category, string subCategory) : base(name, nickname, description, category, subCategory)
        {
            // Read replaces this GUID when a saved document is loaded.
            EvtanixInstanceGuid = System.Guid.NewGuid();
            mVersion = new GH_Version(1,0,0);
        }

        ~EvtanixLaunchComponent()
        { }

        public GH_Version Version => mVersion;


        public void SolveEvtanixInstanceByFileMapping(IGH_DataAccess DA, Func<T, TSys> convertFun)
        {
            GH_Structure<T> geoObjs = new GH_Structure<T>();

            // If the tree can't be read, nothing is sent and no event is created.
            if (!DA.GetDataTree(0, out geoObjs))
            {
                return;
            }

            SolveEvtanixInstanceByFileMapping(geoObjs, convertFun);

        }

        public void SolveEvtanixInstanceByFileMapping(Func<T, TSys> convertFun)
        {
            // Reads input 0's volatile data directly, so this overload works without an
            // IGH_DataAccess, as on the background task.
            SolveEvtanixInstanceByFileMapping(this.Params.Input[0].VolatileData, convertFun);
        }

        public void SolveEvtanixInstanceByFileMapping(IGH_Structure geoObjs, Func<T, TSys> convertFun)
        {
            if (geoObjs == null)
            {
                return;
            }

            // Also regenerates sendEventMessage, so the event below must use this message's own
            // id.
            var message = SetCableMessage(geoObjs);

            List<T> geoObjList = new List<T>();

            // Each branch must be an IList<T>. For branches of 3 and 2 items, geoObjList holds 5
            // items in branch order, id is [0,1], num is [3,2] and totalAmount is 5. The canvas
            // can split the flat pointer list back into branches from num.
            for (int i = 0; i < geoObjs.PathCount; i++)
            {
                var pathObj = geoObjs.get_Branch(i) as IList<T>;
                geoObjList.AddRange(pathObj);
                message.pathName[i] = geoObjs.Paths[i].ToString();
                message.id[i] = i;
                message.num[i] = pathObj.Count;
                message.totalAmount += pathObj.Count;

            }

            // An empty GUID, from SetInitCode or a load without a stored value, is replaced here
            // before any send.
            if (EvtanixInstanceGuid == Guid.Empty)
            {
                EvtanixInstanceGuid = Guid.NewGuid();
            }

            // The completion event is named after this message's sendMessageId (not the shared
            // sendEventMessage field, which an overlapping solve may regenerate), and it has to be
            // created before sending, or the canvas's signal could come before anyone waits for it.
            var ptrWait = UnsafeEvtanixDiapatcherMethods.CreateEVTANIXEvent(message.sendMessageId.ToString());
            var ptrs = SendObjectPtrs(geoObjList, convertFun, 10001UL, message, ComponentGuid, EvtanixInstanceGuid, this.ConnectTo);


            // Blocks the calling thread until the canvas signals the event named after
            // sendMessageId.
            UnsafeEvtanixDiapatcherMethods.WaitEVTANIXEvent(ptrWait, ulong.MaxValue);
            UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(ptrWait);

            UnsafeEvtanixDiapatcherMethods.FreeRhinoDispatcherObject();

            // Pointers are freed only after the wait, because the canvas may read that memory
            // until it signals completion. Only copies marshalled by the converter are freed; the
            // curve, mesh and brep converters hand out the geometry's own pointer.
            if (marshalUnmanagedRegion)
            {
                // Slots left unset by SendObjectPtrs stay IntPtr.Zero, for which
                // Marshal.FreeHGlobal does nothing.
                for (int i = 0; i < ptrs.Length; i++)
                {

                    Marshal.FreeHGlobal(ptrs[i]);
                }
            }
        }

        public void SolveEvtanixInstance(IGH_DataAccess DA, Func<T, TSys> convertFun)
        {
            GH_Structure<T> dataObjs = new GH_Structure<T>();

            if (!DA.GetDataTree(0, out dataObjs))
            {
                return;
            }

            SolveEvtanixInstance(dataObjs, convertFun);

        }

        public void SolveEvtanixInstance(Func<T, TSys> convertFun)
        {
            SolveEvtanixInstance(this.Params.Input[0].VolatileData, convertFun);
        }

        public void SolveEvtanixInstance(IGH_Structure dataObjs, Func<T, TSys> convertFun)
        {
            if (dataObjs == null)
            {
                return;
            }

            var message = SetCableMessage(dataObjs);


            // Each branch's converted items become one JSON array string in details[i]. No
            // pointers are sent on this path.
            for (int i = 0; i < dataObjs.PathCount; i++)
            {
                var pathObj = dataObjs.get_Branch(i) as IList<T>;
                List<TSys> datas = new List<TSys>();
                for (int j = 0; j < pathObj.Count; j++)
                {
                    datas.Add(convertFun(pathObj[j]));
                }
                message.details[i] = JsonConvert.SerializeObject(datas);
                message.pathName[i] = dataObjs.Paths[i].ToString();
                message.id[i] = i;
                message.num[i] = pathObj.Count;
                message.totalAmount += pathObj.Count;

            }


            if (EvtanixInstanceGuid == Guid.Empty)
            {
                EvtanixInstanceGuid = Guid.NewGuid();
            }

            // Created before sending for the same reason as on the file-mapping path, so the
            // signal cannot arrive before the wait.
            var ptr = UnsafeEvtanixDiapatcherMethods.CreateEVTANIXEvent(message.sendMessageId.ToString());

            // The whole message goes as JSON with no pointer array and a count of 0.
            SendObjectDetails(10001UL, message, this.ComponentGuid, EvtanixInstanceGuid, this.ConnectTo);

            UnsafeEvtanixDiapatcherMethods.WaitEVTANIXEvent(ptr, ulong.MaxValue);
            UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(ptr);


        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Sending starts only when no recipient of the pulse output belongs to another
            // ILaunchCard component, which launches this card itself. The pulse itself is always set.
            if (!Params.Output[0].Recipients.Where((q) => ((q.Attributes.Parent?.DocObject as ILaunchCard) != null)).Where(q => q != null).Any())
            {
                // Running the send on a task keeps the blocking wait off the thread that called
                // SolveInstance.
                var task = new Task(() =>
                {
                    LaunchMessageByCanvasProxy();
                });
                task.Start();
            }

            DA.SetData(0, new MessageEvent());
        }

        public virtual void LaunchMessageByCanvasProxy()
        {
            // The branch is chosen by allocateUnmanagedRegion. The file-mapping path frees copies
            // afterwards only when marshalUnmanagedRegion is set.
            if (allocateUnmanagedRegion)
            {
                SolveEvtanixInstanceByFileMapping(m_DeleveryFun);
            }
            else
            {
                SolveEvtanixInstance(m_DeleveryFun);
            }

        }


        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {

            pManager.AddGenericParameter("数据脉冲", "数据脉冲", "接收的gama画布的数据脉冲", GH_ParamAccess.item);
            Params.Output[0].Optional = true;
        }

        IPgwRemoteMessageProtocol.CableMessage SetCableMessage(IGH_Structure geoObjs)
        {

            IPgwRemoteMessageProtocol.CableMessage message = new IPgwRemoteMessageProtocol.CableMessage();

            int pathCount = geoObjs.PathCount;

            // All four arrays are sized to the path count, so the solve loops can fill them by
            // branch index.
            message.pathName = new string[pathCount];
            message.id = new int[pathCount];
            message.num = new int[pathCount];
            message.details = new string[pathCount];
            message.totalAmount = 0;

            // The shared send id gets a fresh GUID for every message. getMessageId carries
            // whatever receiveEventMessage holds at that moment.
            sendEventMessage = Guid.NewGuid();

            message.sendMessageId = sendEventMessage;
            message.getMessageId = receiveEventMessage;
            return message;
        }

        static void SendObjectDetails(ulong messageId, IPgwRemoteMessageProtocol.CableMessage message, Guid ComponentGuid, Guid instanceGuid, ushort connectTo)
        {
            string pucDetails = JsonConvert.SerializeObject(message);
            GrasshopperConnectionManager.SendData(null, 0, messageId, pucDetails, ComponentGuid, instanceGuid, connectTo, false);
        }

        static IntPtr[] SendObjectPtrs(IList<T> geoObjList, Func<T, TSys> convertFun, ulong messageId, IPgwRemoteMessageProtocol.CableMessage message, Guid ComponentGuid, Guid instanceGuid, ushort connectTo)
        {

            IntPtr[] _ptr = new IntPtr[geoObjList.Count];
            for (int i = 0; i < geoObjList.Count; i++)
            {
                var geoObj = geoObjList[i];
                // A converter result that is not an IntPtr leaves its slot as IntPtr.Zero. The
                // count sent is still the full item count, so indexes stay aligned with
                // geoObjList.
                var ptrRaw = convertFun(geoObj) as IntPtr?;
                if (ptrRaw == null) continue;
                _ptr[i] = ptrRaw.Value;
            }

            string pucDetails = JsonConvert.SerializeObject(message);

            // The array is returned so the caller can free converter-allocated memory after the
            // canvas signals.
            GrasshopperConnectionManager.SendData(_ptr, geoObjList.Count, messageId, pucDetails, ComponentGuid, instanceGuid, connectTo, true);
            return _ptr;
        }

        public override void HandleEvtanixMessage(EvtanixComponentManager sender, EvtanixMessageEventArgs e)
        {
        }

        public override void LinkEvtanixCanvas()
        {
        }


        public void SetInitCode(string code)
        {
            // Text that is not a GUID gives Guid.Empty, which the next send replaces.
            Guid.TryParse(code, out Guid instanceGuid);
            EvtanixInstanceGuid = instanceGuid;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            string instanceGuid = string.Empty;
            // A stored value must be GUID text, since Guid.Parse reads it. A missing key leaves
            // the empty string and gives an empty GUID.
            reader.TryGetString("instanceGuid", ref instanceGuid);
            if (instanceGuid != string.Empty)
            {
                EvtanixInstanceGuid = Guid.Parse(instanceGuid);
            }
            else
            {
                EvtanixInstanceGuid = new Guid();
            }
            return true;
        }
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            // Saved in Guid's default text form, which Read parses back.
            writer.SetString("instanceGuid", this.EvtanixInstanceGuid.ToString());

            return true;
        }

        public override void CreateAttributes()
        {
            m_attributes = new SendCardLayout<T, TSys>(this);
        }
    }
}
