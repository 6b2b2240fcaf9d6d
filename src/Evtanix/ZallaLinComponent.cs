/*
 * Receives data into a Grasshopper component and outputs it as a data tree on output 0.
 * HandleEvtanixMessage keeps an event whose instance GUID matches this component. On the editor's
 * UI thread it then expires the component and starts a new solution. During that solve the
 * subclass calls one RetriveObjects overload, which decodes the stored message through PreBuild
 * and rebuilds the tree either from objects fetched by a callback or from JSON held per branch.
 * The tree is cached in componentData, which Write saves and Read restores, so the output persists
 * without a fresh message; SetInitCode seeds the message and instance GUID from JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper;

using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using IPgwRemoteMessageProtocol;
using Rhino.Render;
using GH_IO.Types;
using GH_IO.Serialization;

namespace Evtanix
{
    public abstract class ZallaLinComponent<T> : GH_Component, IEvtanixResponseCard,
        IGH_InitCodeAware
    {
        protected Guid m_EvtanixInstanceGuid;

        /// <summary>
        /// The stored message is never cleared here, so every later solve decodes it again and
        /// rebuilds the tree from it.
        /// </summary>
        protected EvtanixMessageEventArgs message;

        /// <summary>
        /// Last rebuilt or file-restored tree; it is output unchanged whenever no message is
        /// stored.
        /// </summary>
        private DataTree<T> componentData;

        private readonly GH_Version mVersion;

        public GH_Version Version { get { return mVersion; } }

        #region constructor & destructor
        protected ZallaLinComponent(String name, String nickname, String description, String category, String subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            mVersion = new GH_Version(1, 0, 0);
        }


        public Guid EvtanixInstanceGuid { get => m_EvtanixInstanceGuid; set => m_EvtanixInstanceGuid = value; }
        #endregion

            /// <summary>
            /// Prebuilding structure for populating data.
            /// Calling this function doesn't change uninternal state.
            /// </summary>
            /// <returns>Structure data as cable message</returns>
        protected CableMessage PreBuild()
        {
            // we want new data,like Grab new gems out of the cave
            if (message == null)
            {
                // Null tells both RetriveObjects overloads to keep the cached componentData.
                return null;
            }
            CableMessage cableMessage = null;
            //find data and decode
            string messageContent = message.messageContent;

            cableMessage = JsonConvert.DeserializeObject<CableMessage>(messageContent);
            return cableMessage;
        }

        /// <summary>
        /// Retrive ptrs from unmanaged region.
        /// </summary>
        /// <param name="idd">
        /// data interface manager
        /// </param>
        /// <param name="getFunction">
        /// structure manager
        /// </param>
        /// <returns> </returns>
        protected void RetriveObjects(IGH_DataAccess idd, Func<String, String, int, T[]> getFunction)
        {
            DataTree<T> outputData = new DataTree<T>();

            CableMessage cableMessage = PreBuild();
            if (cableMessage != null)
            {
                // getFunction receives the component and instance GUIDs as strings plus the total
                // item count, and returns all items as one flat array in branch order.
                T[] geoObjList = getFunction.Invoke(this.ComponentGuid.ToString(), EvtanixInstanceGuid.ToString(), cableMessage.totalAmount);
                int crtPtrIndex = 0;

                for (int branchIndex = 0; branchIndex < cableMessage.pathName.Length; branchIndex++)
                {
                    int numThisBranch = cableMessage.num[branchIndex];
                    string pathNum = cableMessage.pathName[branchIndex];
                    GH_Path pathThisBranch = new GH_Path();
                    pathThisBranch.FromString(pathNum.Replace(",", ";"));

                    List<T> tempPtrs = new List<T>();
                    for (int thisBranchIndex = 0; thisBranchIndex < numThisBranch; thisBranchIndex++)
                    {
                        // crtPtrIndex is not reset between branches, so each branch starts after
                        // the items of earlier ones: num [3, 2] maps array items 0 to 2 to the
                        // first path and 3 to 4 to the second; a shorter array throws
                        // IndexOutOfRangeException.
                        tempPtrs.Add(geoObjList[crtPtrIndex]);
                        crtPtrIndex++;
                    }
                    outputData.AddRange(tempPtrs, pathThisBranch);
                }
                // Called only after every item has been copied into the tree, and only in this
                // overload.
                UnsafeEvtanixDiapatcherMethods.FreeRhinoReceiverObject();
                componentData = outputData;
            }

            idd.SetDataTree(0, componentData);
        }

        /// <summary>
        /// Rebuilds each branch by deserializing details[branchIndex] as a JSON list of T, matching
        /// the sender's JSON overload; totalAmount and num are not used.
        /// </summary>
        protected void RetriveObjects(IGH_DataAccess idd)
        {
            DataTree<T> outputData = new DataTree<T>();
            CableMessage cableMessage = PreBuild();

            if (cableMessage != null)
            {
                for (int branchIndex = 0; branchIndex < cableMessage.pathName.Length; branchIndex++)
                {
                    string pathNum = cableMessage.pathName[branchIndex];

                    GH_Path pathThisBranch = new GH_Path();
                    pathThisBranch.FromString(pathNum.Replace(",", ";"));

                    string details = cableMessage.details[branchIndex];
                    List<T> itemList = JsonConvert.DeserializeObject<List<T>>(details);
                    outputData.AddRange(itemList, pathThisBranch);
                }
                componentData = outputData;
            }
            idd.SetDataTree(0, componentData);
        }

        public void HandleEvtanixMessage(EvtanixComponentManager sender, EvtanixMessageEventArgs e)
        {
            // Events for other instances are ignored, leaving the stored message unchanged.
            if (e.instanceGuid == EvtanixInstanceGuid)
            {
                message = e;
                // Control.Invoke runs ExpireFun on the editor's UI thread and blocks the calling
                // thread until it returns.
                Grasshopper.Instances.DocumentEditor.Invoke(new EventHandler(ExpireFun));
            }
        }

        private void ExpireFun(object o, EventArgs eArgs)
        {
            // Expiring without recompute and then calling NewSolution on the enabled document runs
            // one solve that picks up the stored message.
            this.ExpireSolution(false);
            GH_Document doc = OnPingDocument();
            doc.Enabled = true;
            doc.NewSolution(false);
        }
        /// <summary>
        /// code must be JSON for an EvtanixMessageEventArgs; the expiry with recompute lets the
        /// first solve build output from it.
        /// </summary>
        public void SetInitCode(string code)
        {
            EvtanixMessageEventArgs e = JsonConvert.DeserializeObject<EvtanixMessageEventArgs>(code);

            message = e;
            m_EvtanixInstanceGuid = e.instanceGuid;

            Grasshopper.Instances.DocumentEditor.Invoke(new EventHandler((o,eArgs)=>this.ExpireSolution(true)));
        }

        /// <summary>
        /// Unlike EvtanixLaunchComponent, an empty stored GUID leaves the current one in place;
        /// pathData is read only when transferdata exists, and data is restored only when both are
        /// present.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);

            string getGuid = string.Empty;
            const string targetGuidName = "instanceGuid";
            reader.TryGetString(targetGuidName, ref getGuid);
            if (getGuid != string.Empty)
            {
                this.m_EvtanixInstanceGuid = Guid.Parse(getGuid);
            }

            string exportDataString = string.Empty;
            string exportPathDataString = string.Empty;
            const string dataName = "transferdata";
            const string pathDataName = "pathData";
            bool hasData = reader.TryGetString(dataName, ref exportDataString);
            bool hasPathData = hasData && reader.TryGetString(pathDataName, ref exportPathDataString);

            if (hasData && hasPathData)
            {
                byte[] bytes = Convert.FromBase64String(exportDataString);
                System.IO.MemoryStream exportDataMS = new System.IO.MemoryStream();
                exportDataMS.Write(bytes, 0, bytes.Length);
                exportDataMS.Seek(0, System.IO.SeekOrigin.Begin);

                // The binder maps stored type names back to types while the branch lists are
                // deserialized.
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new ZallaLin.Grasshopper.Components.ZallaLinComponent<T>.BranchDataBinder() };
                var objList = (List<List<T>>)formatter.Deserialize(exportDataMS);
                List<string> pathName = JsonConvert.DeserializeObject<List<string>>(exportPathDataString);

                componentData = new DataTree<T>();
                for (int branchIndex = 0; branchIndex < objList.Count; branchIndex++)
                {
                    GH_Path dataPath = new GH_Path();
                    // Lists and path strings pair by index, as Write stored them in the same
                    // branch order.
                    dataPath.FromString(pathName[branchIndex]);
                    componentData.AddRange(objList[branchIndex], dataPath);
                }
            }
            else
            {
                // Without stored data, componentData keeps its current value.
                return true;
            }
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);

            writer.SetString("instanceGuid", this.m_EvtanixInstanceGuid.ToString());
            // Nothing beyond the GUID is written until a tree has been built or restored.
            if (componentData != null)
            {
                int branchCount = componentData.BranchCount;
                List<List<T>> dataList = new List<List<T>>();
                List<string> pathList = new List<string>();
                for (int branchIndex = 0; branchIndex < branchCount; branchIndex++)
                {
                    List<T> tempList = componentData.Branch(branchIndex);
                    dataList.Add(tempList);

                    GH_Path path = componentData.Path(branchIndex);
                    pathList.Add(path.ToString());
                }

                System.IO.MemoryStream exportDataMS = new System.IO.MemoryStream();
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // BinaryFormatter needs T and its members to be serializable; otherwise Serialize
                // throws SerializationException.
                formatter.Serialize(exportDataMS, dataList);
                byte[] exportBytes = exportDataMS.ToArray();
                var exportDataString = Convert.ToBase64String(exportBytes, 0, exportBytes.Length);

                writer.SetString("transferdata", exportDataString);

                // Paths are stored as JSON alongside the binary lists so Read can pair each list
                // with its path by index.
                string exportPathDataString = JsonConvert.SerializeObject(pathList);
                writer.SetString("pathData", exportPathDataString);
            }
            return true;
        }
    }
}
