/*
 * Generic base for receiver slots that turn a JSON message from the event dispatcher into a
 * Grasshopper data tree of T. HandleEvtanixMessage stores the message when its instance GUID
 * matches. It then either schedules linking and a new solution on the UI thread, or reads the data
 * at once. PreBuild parses the message and records the send and receive event ids; both
 * RetriveObjects paths fill componentData and then set the send event. LinkEvtanixCanvas wires
 * slots to the canvas cards that list them, and Read and Write persist the instance GUID and the
 * tree in the document.
 */
using Evtanix;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using GH_IO.Serialization;
using GH_IO.Types;
using IPgwRemoteMessageProtocol;
using Newtonsoft.Json;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using static Evtanix.UnsafeEvtanixDiapatcherMethods;
using static System.Guid;

namespace ZallaLin.Grasshopper.Components
{
    public abstract class ZallaLinComponent<T> : EvtanixResponseCard, IGH_InitCodeAware, ISlotCard
    {
        /// <summary>
        /// Current output tree; each retrieval or Read replaces it with a new tree rather than
        /// adding to it.
        /// </summary>
        protected DataTree<T> componentData;
        /// <summary>
        /// Called as (component GUID, instance GUID, total item count) and expected to return every
        /// item of the message as one flat array; used only on the unmanaged path.
        /// </summary>
        protected Func<string, string, int, T[]> getFunction;
        private bool dataReceived;
        /// <summary>
        /// Built from the message's sendMessageId; the canvas card outputs it as its pulse.
        /// </summary>
        protected MessageEvent canvasEvent;
        private readonly GH_Version mVersion;
        protected ZallaLinComponent(string name, string nickname, string description, string category
            , string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            this.mVersion = new GH_Version(1, 0, 0);
            this.componentData = new DataTree<T>();
            this.getFunction = null;
        }

        public virtual ushort CreatedBy { get; set; }
        public DataTree<T> ComponentData => this.componentData;
        public bool DataReceived { get => this.dataReceived; set => this.dataReceived = value; }
        protected CableMessage PreBuild()
        {

            // Returns null before any message has been stored, which makes both retrieval methods
            // skip filling the tree.
            if (this.message == null)
            {
                return null;
            }
            string messageContent = this.message.messageContent;
            CableMessage pack = JsonConvert.DeserializeObject<CableMessage>(messageContent);

            // The send id names the event set after reading; the receive id names the event
            // WaitForMessageSent blocks on.
            this.sendEventMessage = pack.sendMessageId;
            this.receiveEventMessage = pack.getMessageId;

            return pack;
        }

        protected void RetriveObjectsFromUnmanagedRegion()
        {
            DataTree<T> ReceivingObjectsTree = new DataTree<T>();
            CableMessage pack = PreBuild();
            if (pack != null)
            {
                // Fetches all items at once; pack.num then splits them in order.
                T[] objects = this.getFunction(this.ComponentGuid.ToString(), this.EvtanixInstanceGuid.ToString(),
                    pack.totalAmount);
                int count = 0;
                // Example: pathName ["0,1","0,2"] with num [2,3] puts objects[0..1] into {0;1} and
                // objects[2..4] into {0;2}, so the counts must not sum past the array length.
                for (int i = 0; i < pack.pathName.Length; i++)
                {
                    int branchCount = pack.num[i];
                    string path = pack.pathName[i];
                    GH_Path gH_Path = new GH_Path();
                    // Paths arrive comma-separated and are converted to GH_Path's semicolon form.
                    gH_Path.FromString(path.Replace(",", ";"));
                    List<T> branchObjects = new List<T>();
                    for (int j = 0; j < branchCount; j++)
                    {
                        branchObjects.Add(objects[count]);
                        count++;
                    }
                    ReceivingObjectsTree.AddRange(branchObjects, gH_Path);
                }

                // Called only after every item has been copied out of the array returned by
                // getFunction.
                UnsafeEvtanixDiapatcherMethods.FreeRhinoReceiverObject();
                this.componentData = ReceivingObjectsTree;
            }
            // This runs even when pack is null, using whatever sendEventMessage already holds.
            IntPtr gevent = UnsafeEvtanixDiapatcherMethods.OpenEVTANIXEvent(sendEventMessage.ToString());
            UnsafeEvtanixDiapatcherMethods.SetEVTANIXEvent(gevent);
            UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(gevent);
        }
        protected void RetriveObjectsFromManagedRegion()
        {
            DataTree<T> ReceivingObjectsTree = new DataTree<T>();
            CableMessage pack = PreBuild();
            if (pack != null)
            {
                for (int i = 0; i < pack.pathName.Length; i++)
                {
                    string path = pack.pathName[i];
                    // Each details entry is a JSON array holding the whole branch for the path at
                    // the same index.
                    string objectContent = pack.details[i];
                    GH_Path gH_Path = new GH_Path();
                    gH_Path.FromString(path.Replace(",", ";"));
                    List<T> branchObjects = JsonConvert.DeserializeObject<List<T>>(objectContent);

                    ReceivingObjectsTree.AddRange(branchObjects, gH_Path);
                }
                this.componentData = ReceivingObjectsTree;
            }
            IntPtr gevent = UnsafeEvtanixDiapatcherMethods.OpenEVTANIXEvent(sendEventMessage.ToString());
            UnsafeEvtanixDiapatcherMethods.SetEVTANIXEvent(gevent);
            UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(gevent);
        }
        protected void RetriveObjects()
        {
            // The flag set in the derived constructor selects between getFunction and JSON
            // details.
            if (this.allocateUnmanagedRegion)
            {
                RetriveObjectsFromUnmanagedRegion();
            }
            else
            {
                RetriveObjectsFromManagedRegion();
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Components fed by a canvas card skip reading here; HandleEvtanixMessage reads for
            // them, and this call only outputs the stored tree.
            if (RebuildComponent())
            {
                RetriveObjects();
            }
            DA.SetDataTree(0, this.componentData);
        }
        protected bool RebuildComponent()
        {
            // A canvas card rebuilds only when nothing is wired to its inputs; any other slot
            // rebuilds only when none of its input-side components is a canvas card.
            if (this is EVTANIXCanvasSlotCard)
            {
                return RebuildCanvasSlotComponent();
            }
            List<IGH_DocumentObject> objs = GetInputSideComponents();
            return !objs.Where(q => q is EVTANIXCanvasSlotCard).Where(q => q != null).Any();
        }
        private bool RebuildCanvasSlotComponent()
        {
            return this is EVTANIXCanvasSlotCard && GetInputSideComponents().Count() == 0;
        }

        public override void HandleEvtanixMessage(EvtanixComponentManager sender, EvtanixMessageEventArgs e)
        {
            // Each slot reacts only to messages carrying its own instance GUID.
            if (e.instanceGuid == this.EvtanixInstanceGuid)
            {
                this.message = e;
                CableMessage pack = PreBuild();
                // A new MessageEvent replaces the previous one on every matching message.
                this.canvasEvent = new MessageEvent();
                canvasEvent.eventGuid = pack.sendMessageId;
                canvasEvent.eventName = pack.sendMessageId.ToString();
                if (RebuildComponent())
                {
                    // Linking and re-solving change the canvas, so they are queued on the document
                    // editor's UI thread with BeginInvoke, and this handler returns without
                    // waiting.
                    Instances.DocumentEditor.BeginInvoke((EventHandler)((o, eArgs) =>
                    {
                        LinkEvtanixCanvas();
                        ExpireSolution(false);
                        GH_Document doc = OnPingDocument();
                        doc.Enabled = true;
                        doc.NewSolution(false);
                    }));
                }
                else
                {
                    // Slots fed by a canvas card read immediately on the calling thread.
                    RetriveObjects();
                }
            }

        }
        public override void LinkEvtanixCanvas()
        {
            List<IGH_DocumentObject> documentObjects = EvtanixComponentManager.Instance.evtanixComponents;
            IEnumerable<EvtanixResponseCard> evtanixComponents = documentObjects.Where(q => q is ISlotCard).Select(q => q as EvtanixResponseCard);
            if (this is EVTANIXCanvasSlotCard)
            {
                RetriveObjectsFromManagedRegion();//先获取Canvas→EditingMode发送来的组件
                // Then asks every other slot that is not a canvas card to link itself, so one
                // canvas message rewires all the slots.
                foreach (var evtanixComponent in evtanixComponents)
                {
                    if (evtanixComponent.EvtanixInstanceGuid == this.EvtanixInstanceGuid)
                    {
                    }
                    else
                    {
                        if (evtanixComponent is EVTANIXCanvasSlotCard) continue;
                        evtanixComponent.LinkEvtanixCanvas();
                    }
                }

            }
            // Every component, canvas cards included, gets its first input wired to the output of
            // each canvas card whose tree contains this component's instance GUID.
            IEnumerable<EVTANIXCanvasSlotCard> evtaNixCanvasSlotCards = documentObjects.Where(q => q is EVTANIXCanvasSlotCard).Select(q => q as EVTANIXCanvasSlotCard);
            foreach (var canvasSlotCard in evtaNixCanvasSlotCards)
            {
                if (canvasSlotCard.componentData.AllData().Contains(this.EvtanixInstanceGuid))
                {
                    this.Params.Input[0].AddSource(canvasSlotCard.Params.Output[0]);
                }
            }

        }

        public GH_Version Version => this.mVersion;
        /// <summary>
        /// The init code is the JSON of an EvtanixMessageEventArgs; it sets both the message and
        /// the instance GUID before a synchronous expire on the UI thread.
        /// </summary>
        public void SetInitCode(string code)
        {
            EvtanixMessageEventArgs e = JsonConvert.DeserializeObject<EvtanixMessageEventArgs>(code);
            this.message = e;
            this.EvtanixInstanceGuid = e.instanceGuid;

            Instances.DocumentEditor.Invoke((EventHandler)((o, eArgs) => ExpireSolution(true)));

        }
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter
            (
                "数据脉冲", "数据脉冲", "接收的gama画布的数据脉冲", GH_ParamAccess.item
            );
            // Optional so a slot can solve without a pulse; LinkEvtanixCanvas adds the wire later.
            this.Params.Input[0].Optional = true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            string RecievedGuid = string.Empty;
            reader.TryGetString("instanceGuid", ref RecievedGuid);
            // A missing key leaves RecievedGuid empty and keeps the current instance GUID.
            if (RecievedGuid != string.Empty)
            {
                this.EvtanixInstanceGuid = Parse(RecievedGuid);
            }
            string binaryData = string.Empty;
            string mPathData = string.Empty;
            // The tree is restored only when both keys exist; otherwise componentData is left
            // unchanged.
            if (reader.TryGetString("transferdata", ref binaryData) && reader.TryGetString("pathData", ref mPathData))
            {
                byte[] bytes = Convert.FromBase64String(binaryData);
                MemoryStream stream = new MemoryStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Seek(0, SeekOrigin.Begin);//这个保证了读取的内存流的头部从第1个位置开始。
                // The binder limits which types the stream may name; see BranchDataBinder.
                IFormatter formater = new BinaryFormatter { Binder = new BranchDataBinder() };
                var branches = (List<List<T>>)formater.Deserialize(stream);
                List<string> pathes = JsonConvert.DeserializeObject<List<string>>(mPathData);
                this.componentData = new DataTree<T>();
                // branches[i] is paired with pathes[i] in the order Write saved them; those
                // strings come from GH_Path.ToString, so no comma conversion is applied.
                for (int i = 0; i < branches.Count; i++)
                {
                    GH_Path gH_Path = new GH_Path();
                    gH_Path.FromString(pathes[i]);
                    this.componentData.AddRange(branches[i], gH_Path);
                }
            }

            return true;
        }
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("instanceGuid", this.EvtanixInstanceGuid.ToString());
            // When componentData is null only the instance GUID is written, and Read then leaves
            // the tree unchanged.
            if (this.componentData != null)
            {
                int componentBranchCount = this.componentData.BranchCount;
                var branches = new List<List<T>>();
                var mPath = new List<string>();
                for (int i = 0; i < componentBranchCount; i++)
                {
                    List<T> branch = this.componentData.Branch(i);
                    branches.Add(branch);
                    GH_Path path = this.componentData.Path(i);
                    mPath.Add(path.ToString());
                }
                MemoryStream stream = new MemoryStream();
                IFormatter formatter = new BinaryFormatter();
                // T and the list types must be serializable by BinaryFormatter for this call to
                // succeed.
                formatter.Serialize(stream, branches);
                var bytes = stream.ToArray();
                string base64 = Convert.ToBase64String(bytes, 0, bytes.Length);
                writer.SetString("transferdata", base64);
                var pathData = JsonConvert.SerializeObject(mPath);
                writer.SetString("pathData", pathData);

            }
            return true;
        }

        public override void CreateAttributes() => this.m_attributes = new RecieveCardLayout<T>(this);

        /// <summary>
        /// Restricts the BinaryFormatter in Read to T, lists and arrays of T, and value types from
        /// T's assembly. For T = Plane this admits RhinoCommon structs such as Point3d and
        /// Vector3d, and any other type throws SerializationException.
        /// </summary>
        internal sealed class BranchDataBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolves the name as assembly-qualified; an unresolvable name gives null and
                // falls through to the exception.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type != null && (type == typeof(List<List<T>>) || type == typeof(List<T>) || type == typeof(T)
                    || type == typeof(List<T>[]) || type == typeof(T[])
                    || (type.IsValueType && type.Assembly == typeof(T).Assembly)))
                {
                    return type;
                }
                throw new SerializationException("Unexpected type in stored data: " + typeName);
            }
        }

    }
}
