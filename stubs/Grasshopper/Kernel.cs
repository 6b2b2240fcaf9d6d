// Part of the plain stand-in for Rhino/Grasshopper/GH_IO (not the real product): Grasshopper.Kernel (documents, components, params, solving).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 10, Error = 20 }

    public enum GH_Conversion { Primary, Secondary, Both }

    public enum GH_LoadingInstruction { Proceed, Abort }

    public interface IGH_InitCodeAware
    {
        void SetInitCode(string code);
    }

    public interface IGH_DocumentObject
    {
        IGH_Attributes Attributes { get; set; }
        string NickName { get; set; }
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
    }

    /// <summary>Where an object sits on the canvas and how it draws itself.</summary>
    public interface IGH_Attributes
    {
        /// <summary>For a parameter of a component: the component's attributes. Null for a top-level object.</summary>
        IGH_Attributes Parent { get; }
        IGH_DocumentObject DocObject { get; }
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, MouseEventArgs e);
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        bool Optional { get; set; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        /// <summary>Links both ways: source gains this as a recipient. Expires this parameter's component.</summary>
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        /// <summary>
        /// Puts a value (goo or plain, wrapped into the parameter's goo type) at that index of that branch
        /// (a negative index appends; a short branch is padded with nulls).
        /// </summary>
        void AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, IEnumerable list);
        /// <summary>Appends a whole tree: an IGH_Structure or a Grasshopper.DataTree&lt;T&gt;.</summary>
        void AddVolatileDataTree(object tree);
        void ClearData();
        /// <summary>With sources, replaces the data with theirs; without, keeps what the host put in.</summary>
        void CollectData();
    }

    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_DataAccess
    {
        /// <summary>The first item of the input (goo unwrapped to T when T is not the goo type); false when there is none.</summary>
        bool GetData<T>(int index, ref T destination);
        /// <summary>All items of the input, added to list; false when there are none.</summary>
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        /// <summary>Accepts a Grasshopper.DataTree&lt;T&gt; or an IGH_Structure (null leaves the output empty).</summary>
        bool SetDataTree(int index, object tree);
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document m_document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            // The description argument is dropped, and no Description property exists here. The
            // real GH_DocumentObject keeps it as its Description.
            Name = name;
            NickName = nickname;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }

        public abstract Guid ComponentGuid { get; }

        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
            set => m_attributes = value;
        }

        public abstract void CreateAttributes();

        /// <summary>The object's icon (24×24 in the real host).</summary>
        protected virtual Bitmap Icon => null;

        /// <summary>Public reader of <see cref="Icon"/> for the host.</summary>
        public Bitmap Icon_24x24 => Icon;

        public virtual GH_Document OnPingDocument() => m_document;

        public virtual void ExpireSolution(bool recompute) { }

        /// <summary>The object that sits on the canvas (a parameter's component, or the object itself).</summary>
        internal virtual IGH_DocumentObject TopLevelObject => this;

        public override string ToString() => NickName + " (" + GetType().Name + ")";
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract class GH_Component : GH_DocumentObject, IGH_Component
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> m_messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();
        internal volatile bool m_expired = true;

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer();
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
            CreateAttributes();
        }

        public GH_ComponentParamServer Params { get; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);

        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);

        protected abstract void SolveInstance(IGH_DataAccess DA);

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        /// <summary>Base stores nothing.</summary>
        public virtual bool Write(GH_IWriter writer) => true;

        /// <summary>Base reads nothing.</summary>
        public virtual bool Read(GH_IReader reader) => true;

        /// <summary>Marks this component and everything downstream expired; with recompute, solves its document.</summary>
        public override void ExpireSolution(bool recompute)
        {
            ExpireDownstream(new HashSet<GH_Component>());
            if (recompute)
                OnPingDocument()?.NewSolution(false);
        }

        internal void ExpireDownstream(HashSet<GH_Component> seen)
        {
            if (!seen.Add(this)) return;
            m_expired = true;
            foreach (var output in Params.Output)
                foreach (var recipient in output.Recipients.ToList())
                    if ((recipient as GH_DocumentObject)?.TopLevelObject is GH_Component downstream)
                        downstream.ExpireDownstream(seen);
        }

        // ----- runtime messages

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (m_messages) m_messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        public void ClearRuntimeMessages()
        {
            lock (m_messages) m_messages.Clear();
        }

        /// <summary>The messages of one level, in the order they came.</summary>
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (m_messages) return m_messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        }

        /// <summary>The worst level among the messages (Blank when there are none).</summary>
        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get { lock (m_messages) return m_messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : m_messages.Max(m => m.Key); }
        }

        // ----- solving (called by GH_Document.NewSolution)

        internal void Solve()
        {
            m_expired = false;
            ClearRuntimeMessages();
            foreach (var p in Params.Input) p.CollectData();
            foreach (var p in Params.Output) p.ClearData();

            var missing = Params.Input.Where(p => !p.Optional && p.VolatileDataCount == 0).ToList();
            if (missing.Count > 0)
            {
                // as the real host does: a required input without data means the component does not run
                foreach (var p in missing)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter " + p.NickName + " failed to collect data");
                return;
            }

            try
            {
                // SolveInstance runs once per solve here. The real host calls it once per
                // iteration, matching items and branches across the inputs by their access type.
                SolveInstance(new GH_DataAccess(this));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
                Console.Error.WriteLine("[Grasshopper] " + NickName + " (" + GetType().Name + ") SolveInstance threw: " + ex);
            }
        }

        // ----- parameter managers

        public abstract class GH_ParamManager
        {
            private readonly GH_Component m_owner;
            private readonly List<IGH_Param> m_list;

            internal GH_ParamManager(GH_Component owner, List<IGH_Param> list)
            {
                m_owner = owner;
                m_list = list;
            }

            private int Add<T>(string name, string nickname, string description, GH_ParamAccess access) where T : class, IGH_Goo
            {
                // Every Add…Parameter call builds the same generic GH_Param<T> here. The real
                // managers create a separate parameter class for each type, such as Param_Number
                // for numbers.
                var p = new GH_Param<T>(name, nickname, description, access);
                p.AttachTo(m_owner);
                m_list.Add(p);
                return m_list.Count - 1;
            }

            public int AddArcParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_Arc>(name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_Boolean>(name, nickname, description, access);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_Brep>(name, nickname, description, access);
            public int AddCircleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_Circle>(name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_Curve>(name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_ObjectWrapper>(name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_Integer>(name, nickname, description, access);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_Line>(name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_Mesh>(name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_Number>(name, nickname, description, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_Plane>(name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_String>(name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<GH_Vector>(name, nickname, description, access);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner, owner.Params.Input) { }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner, owner.Params.Output) { }
        }
    }

    /// <summary>A parameter holding goo of type T (generic parameters hold GH_ObjectWrapper).</summary>
    public class GH_Param<T> : GH_DocumentObject, IGH_Param where T : class, IGH_Goo
    {
        private volatile GH_Structure<T> m_data = new GH_Structure<T>();
        private readonly List<IGH_Param> m_sources = new List<IGH_Param>();
        private readonly List<IGH_Param> m_recipients = new List<IGH_Param>();
        private IGH_DocumentObject m_owner;

        public GH_Param(string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "Params", "Primitive")
        {
            Access = access;
        }

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public IList<IGH_Param> Sources => m_sources;
        public IList<IGH_Param> Recipients => m_recipients;

        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public override Guid ComponentGuid => typeof(GH_Param<T>).GUID;

        public override void CreateAttributes() => m_attributes = new GH_LinkedParamAttributes(this, m_owner);

        internal void AttachTo(IGH_DocumentObject owner)
        {
            m_owner = owner;
            CreateAttributes();
        }

        internal override IGH_DocumentObject TopLevelObject => m_owner ?? this;

        public override GH_Document OnPingDocument() => m_owner != null ? m_owner.OnPingDocument() : base.OnPingDocument();

        public override void ExpireSolution(bool recompute) => m_owner?.ExpireSolution(recompute);

        public void AddSource(IGH_Param source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (!m_sources.Contains(source)) m_sources.Add(source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
            ExpireSolution(false);
        }

        public void RemoveSource(IGH_Param source)
        {
            m_sources.Remove(source);
            source?.Recipients.Remove(this);
            ExpireSolution(false);
        }

        /// <summary>The value as T: goo of type T as is, other goo or plain values wrapped; null for null.</summary>
        private static T Wrap(object data)
        {
            if (data == null) return null;
            if (GooConvert.TryTo(data, typeof(T), true, out var r)) return (T)r;
            string from = data is IGH_Goo g ? g.TypeName : data.GetType().Name;
            throw new InvalidCastException("Data conversion failed from " + from + " to " + typeof(T).Name);
        }

        public void AddVolatileData(GH_Path path, int index, object data)
        {
            T goo = Wrap(data);
            var branch = m_data.EnsurePath(path ?? new GH_Path(0));
            if (index < 0) { branch.Add(goo); return; }
            while (branch.Count < index) branch.Add(null);
            if (index < branch.Count) branch[index] = goo;
            else branch.Add(goo);
        }

        public void AddVolatileDataList(GH_Path path, IEnumerable list)
        {
            var branch = m_data.EnsurePath(path ?? new GH_Path(0));
            if (list == null) return;
            foreach (var item in list) branch.Add(Wrap(item));
        }

        public void AddVolatileDataTree(object tree)
        {
            switch (tree)
            {
                case null:
                    return;
                case IGH_DataTree dt:
                    for (int i = 0; i < dt.BranchCount; i++) AddVolatileDataList(dt.Paths[i], dt.Branch(i));
                    return;
                case IGH_Structure st:
                    for (int i = 0; i < st.PathCount; i++) AddVolatileDataList(st.Paths[i], st.get_Branch(i));
                    return;
                default:
                    throw new ArgumentException("Not a data tree: " + tree.GetType().Name);
            }
        }

        public void ClearData() => m_data = new GH_Structure<T>();

        public void CollectData()
        {
            if (m_sources.Count == 0) return;
            var collected = new GH_Structure<T>();
            foreach (var source in m_sources.ToList())
            {
                var sd = source.VolatileData;
                for (int i = 0; i < sd.PathCount; i++)
                {
                    var branch = collected.EnsurePath(sd.Paths[i]);
                    foreach (var item in sd.get_Branch(i))
                    {
                        try { branch.Add(Wrap(item)); }
                        catch (InvalidCastException ex)
                        {
                            (m_owner as GH_Component)?.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                        }
                    }
                }
            }
            m_data = collected;
        }

        public override string ToString() => NickName + " [" + typeof(T).Name + ", " + Access + "]";
    }

    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component m_component;

        public GH_DataAccess(GH_Component component) { m_component = component; }

        private IGH_Param Input(int index) =>
            index >= 0 && index < m_component.Params.Input.Count ? m_component.Params.Input[index] : null;

        private IGH_Param Output(int index) =>
            index >= 0 && index < m_component.Params.Output.Count ? m_component.Params.Output[index] : null;

        private bool Convert<T>(object item, out T value)
        {
            value = default(T);
            if (item == null) return false;
            if (GooConvert.TryTo(item, typeof(T), true, out var r)) { value = (T)r; return true; }
            string from = item is IGH_Goo g ? g.TypeName : item.GetType().Name;
            m_component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Data conversion failed from " + from + " to " + typeof(T).Name);
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var p = Input(index);
            if (p == null) return false;
            // The real host gives an item-access input the item of the current iteration. This
            // stub always takes the first item of the whole tree, nulls included, so a null first
            // item gives false even when later items exist.
            var first = p.VolatileData.AllData(false).FirstOrDefault();
            if (!Convert(first, out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var p = Input(index);
            if (p == null || list == null) return false;
            int added = 0;
            // Every branch is flattened into one list here. The real GetDataList gives only the
            // branch of the current iteration.
            foreach (var item in p.VolatileData.AllData(true))
                if (Convert(item, out T value)) { list.Add(value); added++; }
            return added > 0;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = null;
            var p = Input(index);
            if (p == null) return false;
            if (p.VolatileData is GH_Structure<T> same) { tree = same; return true; }
            var sd = p.VolatileData;
            tree = new GH_Structure<T>();
            for (int i = 0; i < sd.PathCount; i++)
            {
                var branch = tree.EnsurePath(sd.Paths[i]);
                foreach (var item in sd.get_Branch(i))
                    branch.Add(Convert(item, out T value) ? value : default(T));
            }
            return true;
        }

        private bool Put(int index, Action<IGH_Param> put)
        {
            var p = Output(index);
            if (p == null) return false;
            try { put(p); return true; }
            catch (Exception ex) when (ex is InvalidCastException || ex is ArgumentException)
            {
                m_component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Each call appends to branch {0}. The real SetData writes at the path and index of the
        /// current iteration instead.
        /// </summary>
        public bool SetData(int index, object data) =>
            Put(index, p => p.AddVolatileData(new GH_Path(0), -1, data));

        public bool SetDataTree(int index, object tree) =>
            Put(index, p => p.AddVolatileDataTree(tree));
    }

    public class GH_DocObjectEventArgs : EventArgs
    {
        public GH_DocObjectEventArgs(IEnumerable<IGH_DocumentObject> objects)
        {
            Objects = objects.ToList().AsReadOnly();
        }

        public IReadOnlyList<IGH_DocumentObject> Objects { get; }
    }

    /// <summary>Holds objects and solves the expired components, sources first.</summary>
    public class GH_Document
    {
        public delegate void ObjectsAddedEventHandler(object sender, GH_DocObjectEventArgs e);
        public delegate void ObjectsDeletedEventHandler(object sender, GH_DocObjectEventArgs e);

        private readonly List<IGH_DocumentObject> m_objects = new List<IGH_DocumentObject>();
        private readonly object m_solveLock = new object();
        private volatile int m_solvingThread = -1;
        private bool m_solveAgain;

        public event ObjectsAddedEventHandler ObjectsAdded;
        public event ObjectsDeletedEventHandler ObjectsDeleted;
        /// <summary>Raised after every NewSolution that ran.</summary>
        public event EventHandler SolutionEnd;

        public bool Enabled { get; set; } = true;

        /// <summary>A snapshot of the objects, in the order they were added.</summary>
        public IList<IGH_DocumentObject> Objects
        {
            get { lock (m_objects) return m_objects.ToList().AsReadOnly(); }
        }

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (obj == null) return false;
            lock (m_objects)
            {
                if (m_objects.Contains(obj)) return false;
                m_objects.Add(obj);
            }
            if (obj is GH_DocumentObject d) d.m_document = this;
            ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(new[] { obj }));
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Removes the object and its wires (what it fed is expired).</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (obj == null) return false;
            lock (m_objects)
            {
                if (!m_objects.Remove(obj)) return false;
            }
            if (obj is IGH_Component c)
            {
                foreach (var input in c.Params.Input)
                    foreach (var s in input.Sources.ToList()) input.RemoveSource(s);
                foreach (var output in c.Params.Output)
                    foreach (var r in output.Recipients.ToList()) r.RemoveSource(output);
            }
            if (obj is GH_DocumentObject d) d.m_document = null;
            ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(new[] { obj }));
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>
        /// While Enabled, solves every expired component (all of them with expireAllObjects), each after
        /// the components feeding it. A call made during a solution on the same thread asks for another pass.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (!Enabled) return;
            if (expireAllObjects)
                foreach (var c in Objects.OfType<GH_Component>()) c.m_expired = true;
            if (m_solvingThread == Thread.CurrentThread.ManagedThreadId)
            {
                m_solveAgain = true;
                return;
            }
            lock (m_solveLock)
            {
                m_solvingThread = Thread.CurrentThread.ManagedThreadId;
                try
                {
                    int passes = 0;
                    do
                    {
                        m_solveAgain = false;
                        SolvePass();
                    } while (m_solveAgain && ++passes < 10);
                }
                finally
                {
                    m_solvingThread = -1;
                }
            }
            SolutionEnd?.Invoke(this, EventArgs.Empty);
        }

        private void SolvePass()
        {
            var order = new List<GH_Component>();
            var seen = new HashSet<GH_Component>();
            foreach (var c in Objects.OfType<GH_Component>()) Visit(c, seen, order);
            foreach (var c in order)
                if (Enabled && c.m_expired && c.m_document == this)
                    c.Solve();
        }

        private void Visit(GH_Component c, HashSet<GH_Component> seen, List<GH_Component> order)
        {
            if (!seen.Add(c)) return;
            foreach (var input in c.Params.Input)
                foreach (var source in input.Sources.ToList())
                    if ((source as GH_DocumentObject)?.TopLevelObject is GH_Component upstream && upstream.m_document == this)
                        Visit(upstream, seen, order);
            order.Add(c);
        }
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => string.Empty;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string Version => string.Empty;
    }

    /// <summary>Run by the host when it loads the assembly, before any component.</summary>
    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}

namespace Grasshopper.Kernel.Parameters
{
    // Named by `using` only; this keeps the namespace in existence. Parameters are Grasshopper.Kernel.GH_Param<T>.
    internal static class ParametersPlaceholder { }
}
