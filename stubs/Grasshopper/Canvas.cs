// Part of the plain stand-in for Rhino/Grasshopper/GH_IO (not the real product): editor window, canvas, attributes, Instances.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

        /// <summary>Raised by a new GH_DocumentEditor once its canvas exists.</summary>
        public static event CanvasCreatedEventHandler CanvasCreated;

        /// <summary>The last editor window created (a WinForms Form: Invoke/BeginInvoke run on its thread).</summary>
        public static GH_DocumentEditor DocumentEditor { get; internal set; }

        /// <summary>The canvas of that editor.</summary>
        public static GH_Canvas ActiveCanvas { get; internal set; }

        internal static void OnCanvasCreated(GH_Canvas canvas) => CanvasCreated?.Invoke(canvas);
    }
}

namespace Grasshopper.GUI
{
    /// <summary>
    /// The editor window: a Form holding one GH_Canvas (no document yet). Its handle is made at once, so
    /// the thread that creates it is the UI thread and Invoke/BeginInvoke work before it is shown.
    /// Needs a display (xvfb-run).
    /// </summary>
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper (stand-in)";
            ClientSize = new Size(1000, 700);
            var canvas = new GH_Canvas { Dock = DockStyle.Fill };
            Controls.Add(canvas);
            IntPtr handle = Handle; // make the window handle now
            Instances.DocumentEditor = this;
            Instances.ActiveCanvas = canvas;
            Instances.OnCanvasCreated(canvas);
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Groups, Wires, Objects, Overlay }

    public enum GH_ObjectResponse { Ignore, Handled, Capture, Release }

    public class GH_CanvasDocumentChangedEventArgs : EventArgs
    {
    }

    /// <summary>What part of the canvas is shown (no pan or zoom here: the control's client area).</summary>
    public class GH_Viewport
    {
        private readonly Control m_control;

        internal GH_Viewport(Control control) { m_control = control; }

        public RectangleF VisibleRegion
        {
            get
            {
                var size = m_control.ClientSize;
                return size.Width > 0 && size.Height > 0
                    ? new RectangleF(0, 0, size.Width, size.Height)
                    : new RectangleF(0, 0, 800, 600);
            }
        }

        public PointF MidPoint
        {
            get
            {
                var r = VisibleRegion;
                return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2);
            }
        }
    }

    /// <summary>
    /// A control showing one document: each object draws itself through its attributes (a box per card).
    /// Relays the document's added/deleted events and redraws when objects come, go or are solved.
    /// </summary>
    public class GH_Canvas : Control
    {
        public delegate void DocumentChangedEventHandler(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e);
        public delegate void Document_ObjectsAddedEventHandler(GH_Document sender, GH_DocObjectEventArgs e);
        public delegate void Document_ObjectsDeletedEventHandler(GH_Document sender, GH_DocObjectEventArgs e);

        public event DocumentChangedEventHandler DocumentChanged;
        public event Document_ObjectsAddedEventHandler Document_ObjectsAdded;
        public event Document_ObjectsDeletedEventHandler Document_ObjectsDeleted;

        private GH_Document m_document;

        private static readonly object s_typesLock = new object();
        private static readonly Dictionary<Guid, Type> s_componentTypes = new Dictionary<Guid, Type>();
        private static readonly HashSet<Assembly> s_scanned = new HashSet<Assembly>();

        public GH_Canvas()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(212, 208, 200);
            Viewport = new GH_Viewport(this);
        }

        public GH_Viewport Viewport { get; }

        /// <summary>The Graphics being painted with, while OnPaint runs (null otherwise).</summary>
        public Graphics Graphics { get; private set; }

        public GH_Document Document
        {
            get => m_document;
            set
            {
                if (ReferenceEquals(m_document, value)) return;
                var old = m_document;
                if (old != null)
                {
                    old.ObjectsAdded -= OnDocumentObjectsAdded;
                    old.ObjectsDeleted -= OnDocumentObjectsDeleted;
                    old.SolutionEnd -= OnDocumentSolutionEnd;
                }
                m_document = value;
                if (value != null)
                {
                    value.ObjectsAdded += OnDocumentObjectsAdded;
                    value.ObjectsDeleted += OnDocumentObjectsDeleted;
                    value.SolutionEnd += OnDocumentSolutionEnd;
                }
                DocumentChanged?.Invoke(this, new GH_CanvasDocumentChangedEventArgs());
                SafeInvalidate();
            }
        }

        private void OnDocumentObjectsAdded(object sender, GH_DocObjectEventArgs e)
        {
            Document_ObjectsAdded?.Invoke((GH_Document)sender, e);
            SafeInvalidate();
        }

        private void OnDocumentObjectsDeleted(object sender, GH_DocObjectEventArgs e)
        {
            Document_ObjectsDeleted?.Invoke((GH_Document)sender, e);
            SafeInvalidate();
        }

        private void OnDocumentSolutionEnd(object sender, EventArgs e) => SafeInvalidate();

        /// <summary>Asks for a repaint from any thread.</summary>
        public void SafeInvalidate()
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                if (IsHandleCreated)
                    BeginInvoke((MethodInvoker)Invalidate);
            }
            else
            {
                Invalidate();
            }
        }

        /// <summary>
        /// Makes the component whose ComponentGuid is id (searched among the loadable types of the loaded
        /// assemblies that reference Grasshopper: non-abstract, public parameterless constructor), hands init to
        /// SetInitCode when it is IGH_InitCodeAware (and init is not null), adds it to the document at pivot
        /// and, with update, solves the document. False when there is no document or no such component.
        /// </summary>
        public bool InstantiateNewObject(Guid id, string init, PointF pivot, bool update)
        {
            var doc = m_document;
            if (doc == null) return false;
            Type type = FindComponentType(id);
            if (type == null)
            {
                Console.Error.WriteLine("[Grasshopper] no component with guid " + id);
                return false;
            }
            GH_Component obj;
            try
            {
                obj = (GH_Component)Activator.CreateInstance(type);
                if (init != null && obj is IGH_InitCodeAware aware)
                    aware.SetInitCode(init);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[Grasshopper] could not make " + type.Name + ": " + (ex.InnerException ?? ex));
                return false;
            }
            obj.Attributes.Pivot = pivot;
            doc.AddObject(obj, false);
            if (update) doc.NewSolution(false);
            SafeInvalidate();
            return true;
        }

        private static Type FindComponentType(Guid id)
        {
            lock (s_typesLock)
            {
                if (s_componentTypes.TryGetValue(id, out var known)) return known;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!s_scanned.Add(asm) || asm.IsDynamic) continue;
                    if (asm != typeof(GH_Component).Assembly && !asm.GetReferencedAssemblies().Any(n => n.Name == "Grasshopper"))
                        continue;
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = ex.Types; } // e.g. WPF types under Mono: keep the rest
                    catch (Exception) { continue; }
                    foreach (var t in types)
                    {
                        if (t == null || !typeof(GH_Component).IsAssignableFrom(t) || t.IsAbstract || t.ContainsGenericParameters
                            || t.GetConstructor(Type.EmptyTypes) == null)
                            continue;
                        try
                        {
                            var probe = (GH_Component)Activator.CreateInstance(t);
                            s_componentTypes[probe.ComponentGuid] = t;
                        }
                        catch (Exception)
                        {
                            // a component that cannot be made cannot be placed either
                        }
                    }
                }
                return s_componentTypes.TryGetValue(id, out var found) ? found : null;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            Graphics = g;
            try
            {
                g.Clear(BackColor);
                var doc = m_document;
                if (doc == null) return;
                foreach (var obj in doc.Objects)
                {
                    try
                    {
                        var attributes = obj.Attributes;
                        if (attributes == null) continue;
                        attributes.PerformLayout();
                        attributes.RenderToCanvas(this, g, GH_CanvasChannel.Objects);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[Grasshopper] drawing " + obj.NickName + " failed: " + ex.Message);
                    }
                }
            }
            finally
            {
                Graphics = null;
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            DispatchMouseDoubleClick(e);
        }

        /// <summary>Hands a double-click to the top-most object whose Bounds hold the point.</summary>
        public GH_ObjectResponse DispatchMouseDoubleClick(MouseEventArgs e)
        {
            var doc = m_document;
            if (doc == null) return GH_ObjectResponse.Ignore;
            foreach (var obj in doc.Objects.Reverse())
            {
                var attributes = obj.Attributes;
                if (attributes == null) continue;
                attributes.PerformLayout();
                if (!attributes.Bounds.Contains(e.X, e.Y)) continue;
                var response = attributes.RespondToMouseDoubleClick(this, e);
                if (response != GH_ObjectResponse.Ignore)
                {
                    SafeInvalidate();
                    return response;
                }
            }
            return GH_ObjectResponse.Ignore;
        }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>A component on the canvas: a box at Pivot with its NickName.</summary>
    public class GH_ComponentAttributes : IGH_Attributes
    {
        private readonly IGH_Component m_owner;

        public GH_ComponentAttributes(IGH_Component owner) { m_owner = owner; }

        public GH_Component Owner => m_owner as GH_Component;

        public IGH_Attributes Parent => null;

        public IGH_DocumentObject DocObject => m_owner;

        public PointF Pivot { get; set; }

        public RectangleF Bounds { get; set; }

        /// <summary>Sets Bounds from Pivot, the name and the number of parameters.</summary>
        protected virtual void Layout()
        {
            string nick = m_owner?.NickName ?? string.Empty;
            int rows = m_owner == null ? 1 : Math.Max(1, Math.Max(m_owner.Params.Input.Count, m_owner.Params.Output.Count));
            float width = Math.Max(120f, 14f * nick.Length + 20f);
            Bounds = new RectangleF(Pivot.X, Pivot.Y, width, 30f + 14f * rows);
        }

        /// <summary>Draws the box (tinted by the worst runtime message) with the NickName, on the Objects channel.</summary>
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects || graphics == null) return;
            var level = Owner?.RuntimeMessageLevel ?? GH_RuntimeMessageLevel.Blank;
            Color fill = level == GH_RuntimeMessageLevel.Error ? Color.FromArgb(200, 80, 60)
                : level == GH_RuntimeMessageLevel.Warning ? Color.FromArgb(240, 160, 60)
                : Color.FromArgb(160, 160, 160);
            var r = Bounds;
            using (var brush = new SolidBrush(fill))
                graphics.FillRectangle(brush, r);
            graphics.DrawRectangle(Pens.Black, r.X, r.Y, r.Width, r.Height);
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                graphics.DrawString(m_owner?.NickName ?? string.Empty, canvas?.Font ?? SystemFonts.DefaultFont, Brushes.Black, r, format);
        }

        /// <summary>Public entry to <see cref="Layout"/> (the canvas calls it before drawing).</summary>
        public void PerformLayout() => Layout();

        /// <summary>Public entry to <see cref="Render"/>.</summary>
        public void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) => Render(canvas, graphics, channel);

        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, MouseEventArgs e) => GH_ObjectResponse.Ignore;
    }

    /// <summary>A component's parameter: Parent is the component's attributes; it draws nothing itself.</summary>
    internal sealed class GH_LinkedParamAttributes : IGH_Attributes
    {
        private readonly IGH_Param m_param;
        private readonly IGH_DocumentObject m_owner;

        public GH_LinkedParamAttributes(IGH_Param param, IGH_DocumentObject owner)
        {
            m_param = param;
            m_owner = owner;
        }

        public IGH_Attributes Parent => m_owner?.Attributes;
        public IGH_DocumentObject DocObject => m_param;
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }
        public void PerformLayout() { }
        public void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }
        public GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, MouseEventArgs e) => GH_ObjectResponse.Ignore;
    }
}
