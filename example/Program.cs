// The example: plays Grasshopper's part for the plug-in, on the host stand-in, and no more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;

/// <summary>
/// Acts as host for the plug-in: loads its assembly, prints its assembly info, priority-load
/// results and each concrete component class, then builds a document in the editor window where
/// twelve launch cards get test items on their first input and feed the canvas card. A timer waits
/// until the document's object count has stayed unchanged for two seconds, or a minute has passed.
/// Report then prints each card's messages, wiring and output, and compares each slot card with a
/// copy read back from a GH_Chunk, after which the window closes. Main, the tick handler and Report
/// share the static fields.
/// </summary>
static class Program
{
    static GH_Document document;
    /// <summary>
    /// Object count seen at the previous tick; because it starts at zero, the first tick always
    /// records a change, as the document then holds thirteen cards.
    /// </summary>
    static int lastCount;
    static DateTime lastChange = DateTime.Now;
    static readonly DateTime started = DateTime.Now;

    [STAThread]
    static void Main()
    {
        // Load the plug-in the way Grasshopper does.
        Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvtanixConnection.dll"));
        // Types that fail to load come back as nulls in e.Types; dropping them lets the scans
        // below still use every type that did load.
        Type[] types;
        try { types = plugin.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

        foreach (Type t in types.Where(t => !t.IsAbstract && typeof(GH_AssemblyInfo).IsAssignableFrom(t)))
        {
            var info = (GH_AssemblyInfo)Activator.CreateInstance(t);
            Console.WriteLine("Assembly: {0} {1} {2}", info.Name, info.Version, info.Id);
        }
        foreach (Type t in types.Where(t => !t.IsAbstract && typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
        {
            Console.WriteLine("PriorityLoad: {0} -> {1}", t.Name, ((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad());
        }
        Dictionary<string, GH_Component> cards = new Dictionary<string, GH_Component>();
        // Generic type definitions cannot be instantiated; cards are keyed by class name, so of
        // two classes with one name only the last is kept.
        foreach (Type t in types.Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition && typeof(GH_Component).IsAssignableFrom(t)))
        {
            var card = (GH_Component)Activator.CreateInstance(t);
            cards[t.Name] = card;
            Console.WriteLine("Card: {0} | {1}/{2} | icon {3}", card.Name, card.Category, card.SubCategory, card.Icon_24x24.Size);
        }

        // Open the editor window with a new document.
        Application.ThreadException += (s, e) => Console.WriteLine("UI error: {0}", e.Exception);
        var editor = new GH_DocumentEditor();
        document = new GH_Document();
        Instances.ActiveCanvas.Document = document;
        editor.Show();

        // One launch card of every kind, each with two items, wired into the canvas card.
        var plane = new Plane(new Point3d(1, 2, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
        // Each value is a list of branches, and branch i goes to path i of the card's first input:
        // the arc card gets paths 0 and 1 with one arc each, while the int card gets one path 0
        // holding 7 and 42.
        var inputs = new Dictionary<string, object[][]>
        {
            { "LaunchEvtanixArcComponent", new[] { new object[] { new Arc(Plane.WorldXY, 2, Math.PI) }, new object[] { new Arc(plane, 3, Math.PI / 2) } } },
            { "LaunchEvtanixBoolComponent", new[] { new object[] { true }, new object[] { false } } },
            { "LaunchEvtanixBrepComponent", new[] { new object[] { Square(0) }, new object[] { Square(5) } } },
            { "LaunchEvtanixCircleComponent", new[] { new object[] { new Circle(Plane.WorldXY, 1) }, new object[] { new Circle(plane, 4) } } },
            { "LaunchEvtanixCurveComponent", new[] { new object[] { new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 1, 0)) }, new object[] { new LineCurve(new Point3d(2, 0, 0), new Point3d(2, 5, 0)) } } },
            { "LaunchEvtanixDoubleComponent", new[] { new object[] { 1.5 }, new object[] { -2.25 } } },
            { "LaunchEvtanixIntComponent", new[] { new object[] { 7, 42 } } },
            { "LaunchEvtanixLineComponent", new[] { new object[] { new Line(new Point3d(0, 0, 0), new Point3d(3, 0, 0)), new Line(new Point3d(0, 1, 0), new Point3d(0, 1, 4)) } } },
            { "LaunchEvtanixMeshComponent", new[] { new object[] { Triangle(0), Triangle(1) } } },
            { "LaunchEvtanixPlaneComponent", new[] { new object[] { Plane.WorldXY, plane } } },
            { "LaunchEvtanixStringComponent", new[] { new object[] { "hello", "Gama" } } },
            { "LaunchEvtanixVectorComponent", new[] { new object[] { new Vector3d(1, 0, 0), new Vector3d(0, 2, 3) } } },
        };
        // The dictionary indexer throws KeyNotFoundException unless the plug-in has a class of
        // exactly this name, as it does for each key below.
        GH_Component canvasCard = cards["LaunchEvtanixCanvasComponent"];
        foreach (var input in inputs)
        {
            GH_Component card = cards[input.Key];
            for (int branch = 0; branch < input.Value.Length; branch++)
            {
                // dynamic binds AddVolatileDataList on the parameter's runtime class, so the item
                // type need not be known here.
                dynamic target = card.Params.Input[0];
                target.AddVolatileDataList(new GH_Path(branch), (IEnumerable)input.Value[branch]);
            }
            document.AddObject(card, false);
            canvasCard.Params.Input[0].AddSource(card.Params.Output[0]);
        }
        document.AddObject(canvasCard, false);
        document.NewSolution(false);

        // Wait until the messages have settled: no new card for two seconds, within a bound.
        var timer = new Timer { Interval = 500 };
        // Runs on the UI thread every 500 ms. If the count last changed 1.5 s ago, it returns; the
        // first tick 2 s after the last change, or 60 s after start whatever the count, reports
        // and closes the window.
        timer.Tick += (s, e) =>
        {
            int count = document.Objects.Count;
            if (count != lastCount) { lastCount = count; lastChange = DateTime.Now; }
            if ((DateTime.Now - lastChange).TotalSeconds < 2 && (DateTime.Now - started).TotalSeconds < 60) return;
            timer.Stop();
            Report();
            editor.Close();
        };
        timer.Start();
        // Blocks until the editor closes; Environment.Exit then ends the process even if other
        // foreground threads still run.
        Application.Run(editor);
        Environment.Exit(0);
    }

    static Brep Square(double x) =>
        Brep.CreateFromCornerPoints(new Point3d(x, 0, 0), new Point3d(x + 1, 0, 0), new Point3d(x + 1, 1, 0), new Point3d(x, 1, 0), 0.01);

    static Mesh Triangle(double z)
    {
        var mesh = new Mesh();
        mesh.Vertices.Add(0, 0, z);
        mesh.Vertices.Add(1, 0, z);
        mesh.Vertices.Add(0, 1, z);
        return mesh;
    }

    static void Report()
    {
        Console.WriteLine("Cards on the canvas:");
        foreach (GH_Component card in document.Objects.OfType<GH_Component>())
        {
            Console.WriteLine("{0} [{1}]", card.Name, card.GetType().Name);
            foreach (string message in card.RuntimeMessages(GH_RuntimeMessageLevel.Blank))
            {
                Console.WriteLine("  message:{0}", message);
            }
            if (card.Params.Input.Count > 0 && card.Params.Input[0].Sources.Count > 0)
            {
                // Each source is a parameter; its attributes' Parent leads to the component that
                // owns it, and that component's name is printed.
                Console.WriteLine("  wired from: {0}", string.Join(", ", card.Params.Input[0].Sources.Select(q => ((GH_Component)q.Attributes.Parent.DocObject).Name)));
            }
            // Each line break is followed by ten spaces, the width of "  output: ", so later lines
            // of the tree line up under the first.
            Console.WriteLine("  output: {0}", card.Params.Output[0].VolatileData.ToString().Replace("\n", "\n          "));
        }

        Console.WriteLine("Slot cards saved and reopened:");
        foreach (GH_Component card in document.Objects.OfType<GH_Component>().Where(c => c.GetType().GetProperty("ComponentData") != null))
        {
            var archive = new GH_Chunk();
            card.Write(archive);
            var copy = (GH_Component)Activator.CreateInstance(card.GetType());
            copy.Read(archive);
            string before = Describe(card), after = Describe(copy);
            Console.WriteLine("{0}: {1} -> {2}", card.Name, after, before == after ? "the same" : "DIFFERENT from " + before);
        }
    }

    /// <summary>
    /// Reads ComponentData through reflection and dynamic, whatever its class, and builds one text
    /// per branch: the path followed by its items joined by " | ", with branches joined by "; ".
    /// </summary>
    static string Describe(GH_Component slotCard)
    {
        dynamic data = slotCard.GetType().GetProperty("ComponentData").GetValue(slotCard);
        var items = new List<string>();
        for (int i = 0; i < data.BranchCount; i++)
        {
            items.Add(data.Path(i).ToString() + " " + string.Join(" | ", ((IEnumerable)data.Branch(i)).Cast<object>()));
        }
        return string.Join("; ", items);
    }
}
