/*
 * Sends the first input's data tree from a Grasshopper component to
 * GrasshopperConnectionManager.SendData, tagged with the component GUID and a per-instance GUID.
 * SetCableMessage sizes a CableMessage to the branch count. Each SolveEvtanixInstance overload
 * fills one entry per branch with its path text, index and item count, and keeps a running total.
 * The pointer overload flattens all items in branch order into an IntPtr array that is sent with
 * the message and may be freed afterwards; the JSON overload writes each converted branch into
 * details and sends the message alone. The instance GUID comes from the constructor, SetInitCode
 * or Read, is saved by Write, and either solve regenerates it when it is Guid.Empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Rhino.Geometry;

using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Rhino.Render;
using GH_IO.Types;
using GH_IO.Serialization;

namespace Evtanix
{
    public abstract class EvtanixLaunchComponent : GH_Component, IEvtanixResponseCard, IGH_InitCodeAware
    {
        /// <summary>
        /// Identifies this instance to the receiving side; Read sets it to Guid.Empty when the file
        /// holds no value, and the solve methods then replace it.
        /// </summary>
        protected Guid m_EvtanixInstanceGuid;

        private readonly GH_Version mVersion;

        public GH_Version Version { get { return mVersion; } }

        #region constructor & destructor
        protected EvtanixLaunchComponent(String name, String nickname, String description, String category, String subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            this.m_EvtanixInstanceGuid = Guid.NewGuid();
            mVersion = new GH_Version(1, 0, 0);
        }

        ~EvtanixLaunchComponent()
        {
        }
        #endregion

        /// <summary>
        /// Items are flattened across branches in order, so the pointer array lines up with num[]:
        /// branches of 3 and 2 items give num [3, 2], totalAmount 5 and five pointers, the first
        /// three from branch 0.
        /// </summary>
        public void SolveEvtanixInstance<T>(IGH_DataAccess DA, Func<T, IntPtr> convertFun, bool freeUnmanagedRegion = true) where T : IGH_Goo
        {
            GH_Structure<T> geoObjs = new GH_Structure<T>();
            // With no readable tree, nothing is built or sent.
            if (!DA.GetDataTree(0, out geoObjs))
            {
                return;
            }

            // The arrays are sized to the branch count, so branchIndex can index them directly;
            // details stays null in this overload.
            IPgwRemoteMessageProtocol.CableMessage cableMessage = SetCableMessage<T>(geoObjs);

            List<T> geoObjList = new List<T>();
            for (int branchIndex = 0; branchIndex < geoObjs.Branches.Count; branchIndex++)
            {
                geoObjList.AddRange(geoObjs.Branches[branchIndex]);
                cableMessage.pathName[branchIndex] = geoObjs.Paths[branchIndex].ToString();
                cableMessage.id[branchIndex] = branchIndex;
                cableMessage.num[branchIndex] = geoObjs.Branches[branchIndex].Count;
                cableMessage.totalAmount += geoObjs.Branches[branchIndex].Count;
            }
            //set ref is better,but if in rebuilding process or first loading process.
            if (m_EvtanixInstanceGuid == Guid.Empty)
            {
                m_EvtanixInstanceGuid = Guid.NewGuid();
            }

            IntPtr[] ptrs = SendObjectPtrs<T>(geoObjList, convertFun, cableMessage, this.ComponentGuid, m_EvtanixInstanceGuid);

            // release com object on .net runtime for release crashing
            UnsafeEvtanixDiapatcherMethods.FreeRhinoDispatcherObject();

            // Freeing runs only after SendData returns and uses FreeHGlobal, so convertFun must
            // return memory from Marshal.AllocHGlobal; when false, the pointers are neither freed
            // nor returned here.
            if (freeUnmanagedRegion)
            {
                for (int objIndex = 0; objIndex < ptrs.Length; objIndex++)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrs[objIndex]);
                }
            }
        }

        /// <summary>
        /// Each branch is converted with convertFun and serialized by Newtonsoft.Json into
        /// details[branchIndex] as one JSON array, so TSys must be JSON-serializable; no pointers
        /// are sent.
        /// </summary>
        public void SolveEvtanixInstance<TGh, TSys>(IGH_DataAccess DA, Func<TGh, TSys> convertFun, bool freeUnmanagedRegion = true) where TGh : IGH_Goo
        {
            GH_Structure<TGh> geoObjs = new GH_Structure<TGh>();
            if (!DA.GetDataTree(0, out geoObjs))
            {
                return;
            }
            IPgwRemoteMessageProtocol.CableMessage cableMessage = SetCableMessage(geoObjs);

            for (int branchIndex = 0; branchIndex < geoObjs.Branches.Count; branchIndex++)
            {
                IList<TGh> geoObjList = geoObjs.Branches[branchIndex];
                List<TSys> geoObjListJson = new List<TSys>();

                for (int objIndex = 0; objIndex < geoObjList.Count; objIndex++)
                {
                    geoObjListJson.Add(convertFun(geoObjList[objIndex]));
                }
                cableMessage.details[branchIndex] = JsonConvert.SerializeObject(geoObjListJson);
                cableMessage.pathName[branchIndex] = geoObjs.Paths[branchIndex].ToString();
                cableMessage.id[branchIndex] = branchIndex;
                cableMessage.num[branchIndex] = geoObjs.Branches[branchIndex].Count;
                cableMessage.totalAmount += geoObjs.Branches[branchIndex].Count;
            }

            //set ref is better,but if in rebuilding process or first loading process.
            if (m_EvtanixInstanceGuid == Guid.Empty)
            {
                m_EvtanixInstanceGuid = Guid.NewGuid();
            }
            SendObjectDetails(cableMessage, this.ComponentGuid, m_EvtanixInstanceGuid);
        }

        /// <summary>
        /// Allocates the per-branch arrays with every slot empty and totalAmount at zero; callers
        /// fill them in the same branch order.
        /// </summary>
        private static IPgwRemoteMessageProtocol.CableMessage SetCableMessage<T>(GH_Structure<T> geoObjs) where T : IGH_Goo
        {
            IPgwRemoteMessageProtocol.CableMessage cableMessage = new IPgwRemoteMessageProtocol.CableMessage();
            int branchCount = geoObjs.Branches.Count;
            cableMessage.pathName = new string[branchCount];
            cableMessage.id = new int[branchCount];
            cableMessage.num = new int[branchCount];
            cableMessage.details = new string[branchCount];
            cableMessage.totalAmount = 0;
            return cableMessage;
        }

        /// <summary>
        /// Sends the serialized message with no pointer array and a count of zero.
        /// </summary>
        private static void SendObjectDetails(IPgwRemoteMessageProtocol.CableMessage message, Guid ComponentGuid, Guid instanceGuid)
        {
            string messageContentJson = JsonConvert.SerializeObject(message);

            GrasshopperConnectionManager.SendData(null, 0, 0, messageContentJson, ComponentGuid, instanceGuid, 52231, false);
        }

        /// <summary>
        /// All items are converted before the message is serialized and sent; the pointer array is
        /// returned so the caller can free it.
        /// </summary>
        private static IntPtr[] SendObjectPtrs<T>(IList<T> geoObjList, Func<T, IntPtr> convertFun, IPgwRemoteMessageProtocol.CableMessage message, Guid ComponentGuid, Guid instanceGuid)
        {
            IntPtr[] ptrs = new IntPtr[geoObjList.Count];
            for (int objIndex = 0; objIndex < geoObjList.Count; objIndex++)
            {
                ptrs[objIndex] = convertFun.Invoke(geoObjList[objIndex]);
            }
            string messageContentJson = JsonConvert.SerializeObject(message);

            GrasshopperConnectionManager.SendData(ptrs, geoObjList.Count, 0, messageContentJson, ComponentGuid, instanceGuid, 52231, true);

            return ptrs;
        }

        /// <summary>
        /// Does nothing by default; subclasses override it to react to messages routed to this
        /// instance.
        /// </summary>
        public virtual void HandleEvtanixMessage(EvtanixComponentManager sender, EvtanixMessageEventArgs e)
        {

        }

        /// <summary>
        /// On unparsable text TryParse stores Guid.Empty, so the next solve assigns a new instance
        /// GUID.
        /// </summary>
        public void SetInitCode(string code)
        {
            Guid.TryParse(code, out this.m_EvtanixInstanceGuid);
        }

        public Guid EvtanixInstanceGuid { get => m_EvtanixInstanceGuid; set => m_EvtanixInstanceGuid = value; }

        /// <summary>
        /// A missing or empty value leaves the GUID empty for the next solve to replace; a
        /// malformed non-empty value makes Guid.Parse throw.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);

            string guid = string.Empty;
            reader.TryGetString("instanceGuid", ref guid);
            if (guid != string.Empty)
            {
                this.m_EvtanixInstanceGuid = Guid.Parse(guid);
            }
            else
            {
                this.m_EvtanixInstanceGuid = default(Guid);
            }

            return true;
        }

        /// <summary>
        /// The GUID is written with Guid.ToString, whose default format Guid.Parse in Read accepts.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);

            writer.SetString("instanceGuid", this.m_EvtanixInstanceGuid.ToString());
            return true;
        }
    }
}
