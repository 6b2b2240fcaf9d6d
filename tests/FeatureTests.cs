// One test per feature in the README (choosing the Gama instance, a WPF window, is not run here), through the plug-in's own code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Evtanix;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using NSSynchronize;
using Rhino.Geometry;
using Xunit;
using ZallaLin.Evtanix.Components;
using ZallaLin.Grasshopper.Components;

namespace EvtanixConnection.Tests
{
    /// <summary>
    /// Every test here shares the one Host fixture of the "Host" collection, so xUnit runs them one
    /// after another against a single editor window, the plug-in's message server and one FakeGama.
    /// State left by one test, such as queued messages or Gama's Heard queue, is still there for
    /// the next, which is why tests filter by fresh instance guids.
    /// </summary>
    [Collection("Host")]
    public class FeatureTests
    {
        [Fact]
        public void Load_EveryCardConstructsWithParamsAndIcon()
        {
            // When some types fail to load, GetTypes throws; the loadable ones are then taken from
            // the exception's Types array with its null entries dropped, so the card count still
            // reflects what did load.
            Assembly plugin = typeof(EvtanixConnectionInfo).Assembly;
            Type[] types;
            try { types = plugin.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            // Each concrete, non-generic GH_Component subclass is built through its parameterless
            // constructor; a card without one makes Activator throw and fails the test.
            var cards = types.Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters)
                .Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();

            // The expected card count is fixed, so adding or removing a card type means changing
            // this number.
            Assert.Equal(20, cards.Count);
            Assert.All(cards, c =>
            {
                Assert.NotEmpty(c.Params.Input);
                Assert.NotEmpty(c.Params.Output);
                Assert.Equal(new Size(24, 24), c.Icon_24x24.Size);
            });
            // Comparing the distinct count with the total fails as soon as two cards share one
            // ComponentGuid.
            Assert.Equal(cards.Count, cards.Select(c => c.ComponentGuid).Distinct().Count());
            // Icons are found by reflection over the static non-public properties of the resources
            // class; GetType returns null if that class is renamed, and the next call then throws.
            var icons = plugin.GetType("ZallaLin.Properties.Resources").GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(p => p.PropertyType == typeof(Icon)).Select(p => p.GetValue(null)).ToList();
            Assert.Equal(28, icons.Count(i => i != null));
            var info = new EvtanixConnectionInfo();
            Assert.Equal("EvtanixConnection", info.Name);
            Assert.NotEqual(Guid.Empty, info.Id);
            // Loaded is the result of PriorityLoad, stored by the Host constructor before the
            // editor opened.
            Assert.Equal(GH_LoadingInstruction.Proceed, Host.Loaded);
        }

        [Fact]
        public void Serve_AnswersHealthCheck()
        {
            Assert.InRange(EvtanixComponentManager.portId, 51121, 65535);
            // The request "HealthCheck" goes through NSCommonMessageClient to the plug-in's port,
            // and the answer's GeoType must be HealthCheck (1).
            Assert.Equal(GeoMessageType.HealthCheck, H.HealthCheck().GeoType);
        }

        [Fact]
        public void SendValues_DoubleBranchesReachGamaPathByPath()
        {
            H.NewDocument();
            // Launch fills the first input as branches {0} = [1.5] and {1} = [-2.25, 4.0] and
            // points ConnectTo at the fake Gama's port.
            var card = H.Launch<LaunchEvtanixDoubleComponent>(new object[] { 1.5 }, new object[] { -2.25, 4.0 });
            H.AddAndSolve(card);

            // From waits up to 10 s for a message from this instance; Single then also requires
            // that exactly one arrived.
            var got = Host.Gama.From(card.EvtanixInstanceGuid).Single();
            Assert.Equal(card.ComponentGuid, got.Args.compomentGuid);
            Assert.Equal(EvtanixComponentManager.portId, got.Args.messageFromPort);
            Assert.Equal(new[] { "{0}", "{1}" }, got.Cable.pathName);
            // num holds each branch's item count, 1 and 2, and totalAmount their sum, 1 + 2 = 3.
            Assert.Equal(new[] { 1, 2 }, got.Cable.num);
            Assert.Equal(3, got.Cable.totalAmount);
            Assert.Equal(new[] { 1.5 }, JsonConvert.DeserializeObject<double[]>(got.Cable.details[0]));
            Assert.Equal(new[] { -2.25, 4.0 }, JsonConvert.DeserializeObject<double[]>(got.Cable.details[1]));

            // overlapping launches of one card: each waits on its own message's event
            var big = H.Launch<LaunchEvtanixDoubleComponent>(Enumerable.Range(0, 20000).Select(i => (object)(double)i).ToArray());
            // Four thread-pool tasks launch the same 20000-value card at once; the fake Gama sets
            // each message's own sendMessageId event after reading it.
            var launches = Enumerable.Range(0, 4).Select(i => Task.Run(() => big.LaunchMessageByCanvasProxy())).ToArray();
            // H.Wait polls for its default 10 s; tasks still running then fail the test with the
            // given reason.
            Assert.True(H.Wait(() => launches.All(t => t.IsCompleted)), "a launch waits on an event no one sets");
        }

        [Fact]
        public void SendGeometry_ArcCopiesAndBrepPointerReachGama()
        {
            H.NewDocument();
            // The second arc lies in a plane centred at (1, 2, 3) whose x axis is world X and y
            // axis world Z, with radius 3 and angle 0.5 rad.
            var arcs = new[] { new Arc(Plane.WorldXY, 2, Math.PI), new Arc(new Plane(new Point3d(1, 2, 3), Vector3d.XAxis, Vector3d.ZAxis), 3, 0.5) };
            // The four corners make a unit square in the XY plane, so the brep has four edges,
            // which the last assertion checks.
            var brep = Brep.CreateFromCornerPoints(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0), 0.01);
            var arcCard = H.Launch<LaunchEvtanixArcComponent>(new object[] { arcs[0] }, new object[] { arcs[1] });
            var brepCard = H.Launch<LaunchEvtanixBrepComponent>(new object[] { brep });
            H.AddAndSolve(arcCard, brepCard);

            var arcMessage = Host.Gama.From(arcCard.EvtanixInstanceGuid).Single();
            Assert.Equal(new[] { 1, 1 }, arcMessage.Cable.num);
            // The fake Gama reads the arc card's region as Arc structs, one per item of
            // totalAmount, so Items must equal both arcs in order.
            Assert.Equal(arcs.Cast<object>(), arcMessage.Items);
            var brepMessage = Host.Gama.From(brepCard.EvtanixInstanceGuid).Single();
            // The brep card's region holds IntPtr elements, so the single item must equal what
            // ConvertGHBrepToIntPtr gives for a fresh GH_Brep of the same brep.
            Assert.Equal((IntPtr)EvtanixDataManager.ConvertGHBrepToIntPtr(new GH_Brep(brep)), brepMessage.Items.Single());

            // the brep card frees nothing it does not own: it sends again and the brep is whole
            H.Ui(() => brepCard.ExpireSolution(true));
            Assert.Equal(2, Host.Gama.From(brepCard.EvtanixInstanceGuid, 2).Count);
            Assert.Equal(4, brep.Edges.Count);
        }

        [Fact]
        public void SendCanvas_LaunchesWiredCardsThenSendsGuidTree()
        {
            H.NewDocument();
            var ints = H.Launch<LaunchEvtanixIntComponent>(new object[] { 7, 42 });
            var text = H.Launch<LaunchEvtanixStringComponent>(new object[] { "hello" });
            var canvas = H.Launch<LaunchEvtanixCanvasComponent>();
            H.Ui(() =>
            {
                // Both launch outputs feed the canvas card's first input; the wiring runs on the
                // UI thread because it changes document objects.
                canvas.Params.Input[0].AddSource(ints.Params.Output[0]);
                canvas.Params.Input[0].AddSource(text.Params.Output[0]);
            });
            H.AddAndSolve(ints, text, canvas);

            var guidTree = Host.Gama.From(canvas.EvtanixInstanceGuid).Single();
            // Heard keeps the order in which the fake Gama served messages, so each wired card
            // must have been heard before the canvas card.
            var order = Host.Gama.Heard.Select(r => r.Args.instanceGuid).ToList();
            Assert.True(order.IndexOf(ints.EvtanixInstanceGuid) < order.IndexOf(canvas.EvtanixInstanceGuid));
            Assert.True(order.IndexOf(text.EvtanixInstanceGuid) < order.IndexOf(canvas.EvtanixInstanceGuid));
            Assert.Equal("[7,42]", Host.Gama.From(ints.EvtanixInstanceGuid).Single().Cable.details[0]);
            // The canvas card's first branch is a JSON array of its sources' instance guids, in
            // the order they were wired.
            Assert.Equal(new[] { ints.EvtanixInstanceGuid, text.EvtanixInstanceGuid },
                JsonConvert.DeserializeObject<Guid[]>(guidTree.Cable.details[0]));
        }

        [Fact]
        public void Receive_ToGetElementsPlacesVectorSlotWithTheData()
        {
            H.NewDocument();
            // slot cards placed before any message solve to an empty output
            var placed = new GH_Component[] { new EvtanixVectorSlotComponent(), new EvtanixPlaneSlotComponent(), new EVTANIXCanvasSlotCard(),
                new EvtanixArcSlotComponent(), new EvtanixBoolSlotComponent(), new EvtanixBrepSlotComponent(), new EvtanixCircleSlotComponent() };
            // Slot cards placed with no message yet must solve without any error message.
            H.AddAndSolve(placed);
            Assert.All(placed, c => Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Error)));

            var instance = Guid.NewGuid();
            var vectors = new[] { new Vector3d(1, 2, 3), new Vector3d(-4, 5, 0.5), new Vector3d(0, 0, -1) };
            // SendStructs copies the three vectors to unmanaged memory, dispatches them as the
            // region of this slot and instance, sends Cable(2, 1) (branch {0} with 2 items, {1}
            // with 1, total 3) and waits 10 s for the slot's signal before freeing the copies.
            Assert.True(H.SendStructs(H.VectorSlot, instance, H.Cable(2, 1), vectors));

            // No card has this instance guid yet, so the message itself must create the card; Card
            // polls the UI thread until it exists with all three values out.
            var card = H.Card<EvtanixVectorSlotComponent>(instance, c => c.Params.Output[0].VolatileDataCount == 3);
            Assert.Equal(new[] { "{0}", "{1}" }, H.OutPaths(card));
            // Split by the cable, {0} gets the first two vectors and {1} the third; flattened,
            // they come back in the original order.
            Assert.Equal(vectors, H.Out<Vector3d>(card));
            // CreatedBy must be the port the message came from, which SendAsGama sets to the fake
            // Gama's.
            Assert.Equal(Host.Gama.Port, card.CreatedBy);
            Assert.Contains(card, H.Tracked());
        }

        [Fact]
        public void ReceiveCanvas_WiresTheListedSlotCardUnderIt()
        {
            H.NewDocument();
            var slotInstance = Guid.NewGuid();
            Assert.True(H.SendStructs(H.VectorSlot, slotInstance, H.Cable(1), new[] { new Vector3d(1, 1, 1) }));
            var slot = H.Card<EvtanixVectorSlotComponent>(slotInstance, c => c.Params.Output[0].VolatileDataCount == 1);

            var canvasInstance = Guid.NewGuid();
            var cable = H.Cable(1);
            // The canvas cable's only branch lists the vector slot's instance guid as JSON; no
            // pointers are passed, so no region is dispatched.
            cable.details[0] = JsonConvert.SerializeObject(new[] { slotInstance });
            Assert.True(H.SendAsGama(H.CanvasSlot, canvasInstance, cable), "the canvas slot card did not signal");

            var canvas = H.Card<EVTANIXCanvasSlotCard>(canvasInstance);
            Assert.Equal(new[] { slotInstance }, canvas.ComponentData.AllData());
            // The wiring is polled for, since it may land on the canvas after the signal has been
            // set.
            Assert.True(H.Wait(() => slot.Params.Input[0].Sources.Contains(canvas.Params.Output[0])));
            Assert.True(H.Wait(() => H.Out<Vector3d>(slot).SequenceEqual(new[] { new Vector3d(1, 1, 1) })));

            // a tree of two branches (no event branch) from a canvas card that is not here
            var twoBranches = H.Cable(1, 1);
            // The second branch names a guid no card has, and the tree has just these two
            // branches.
            twoBranches.details = new[] { JsonConvert.SerializeObject(new[] { slotInstance }), JsonConvert.SerializeObject(new[] { Guid.NewGuid() }) };
            var otherInstance = Guid.NewGuid();
            Assert.True(H.SendAsGama(H.CanvasSlot, otherInstance, twoBranches));
            var other = H.Card<EVTANIXCanvasSlotCard>(otherInstance, c => c.ComponentData.BranchCount == 2);
            // Runtime messages are read on the UI thread; a canvas card missing both its sources
            // and an extra branch must still report no error.
            Assert.Empty(H.Ui(() => other.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        }

        [Fact]
        public void TrackCards_AddedRemovedAndOpenedDocuments()
        {
            var doc = H.NewDocument();
            var launch = new LaunchEvtanixDoubleComponent();
            var slot = new EvtanixVectorSlotComponent();
            // Cards added without solving must already be tracked, in the order added, and
            // subscribed to the manager's event.
            H.Ui(() => { doc.AddObject(launch, false); doc.AddObject(slot, false); });
            Assert.Equal(new object[] { launch, slot }, H.Tracked());
            Assert.True(H.Subscribed(launch) && H.Subscribed(slot));

            H.Ui(() => doc.RemoveObject(launch, false));
            Assert.Equal(new object[] { slot }, H.Tracked());
            Assert.False(H.Subscribed(launch));

            // This document is built away from the canvas; once it is made active, only its cards
            // are tracked and the previous document's slot is unsubscribed.
            var opened = new GH_Document();
            var inOpened = new LaunchEvtanixBoolComponent();
            opened.AddObject(inOpened, false);
            H.Ui(() => Instances.ActiveCanvas.Document = opened);
            Assert.Equal(new object[] { inOpened }, H.Tracked());
            Assert.True(H.Subscribed(inOpened));
            Assert.False(H.Subscribed(slot));
        }

        [Fact]
        public void SaveAndReopen_KeepsDataTreeAndInstanceGuid()
        {
            H.NewDocument();
            var instance = Guid.NewGuid();
            var cable = H.Cable(1, 2);
            // Branch {0} holds [true] and {1} holds [false, true], three values in all, matching
            // Cable(1, 2).
            cable.details = new[] { "[true]", "[false,true]" };
            Assert.True(H.SendAsGama(H.BoolSlot, instance, cable));
            var card = H.Card<EvtanixBoolSlotComponent>(instance, c => c.Params.Output[0].VolatileDataCount == 3);

            // Writing to an in-memory GH_Chunk and reading into a new card must restore the
            // instance guid and the data tree without any message.
            var archive = new GH_Chunk();
            Assert.True(card.Write(archive));
            var reopened = new EvtanixBoolSlotComponent();
            Assert.True(reopened.Read(archive));
            Assert.Equal(instance, reopened.EvtanixInstanceGuid);
            Assert.Equal(new[] { "{0}", "{1}" }, reopened.ComponentData.Paths.Select(p => p.ToString()));
            Assert.Equal(new[] { true, false, true }, reopened.ComponentData.AllData());

            var launch = new LaunchEvtanixDoubleComponent();
            var launchArchive = new GH_Chunk();
            // The launch card's Write and Read results are not asserted; only its instance guid
            // has to survive.
            launch.Write(launchArchive);
            var launchReopened = new LaunchEvtanixDoubleComponent();
            launchReopened.Read(launchArchive);
            Assert.Equal(launch.EvtanixInstanceGuid, launchReopened.EvtanixInstanceGuid);
        }

        [Fact]
        public void SlotCardDrawsInstanceNumberTopLeft()
        {
            var doc = H.NewDocument();
            int before = H.Ui(InkTopLeft);
            var slot = new EvtanixVectorSlotComponent();
            // The pivot at (300, 300) keeps the card's body away from the 40 by 25 corner that
            // InkTopLeft counts, so ink found there is taken as the "#N" label.
            slot.Attributes.Pivot = new PointF(300, 300);
            H.Ui(() => doc.AddObject(slot, false));
            int after = H.Ui(InkTopLeft);
            // An empty document must leave the corner at the background colour.
            Assert.Equal(0, before);
            Assert.True(after > 0, "no \"#N\" drawn in the top-left corner");
        }

        // pixels differing from the canvas background in the corner where "#N" is drawn
        static int InkTopLeft()
        {
            var canvas = Instances.ActiveCanvas;
            using (var bitmap = new Bitmap(canvas.Width, canvas.Height))
            {
                // The whole canvas is rendered into the bitmap, so the count covers what the
                // editor actually draws.
                canvas.DrawToBitmap(bitmap, new Rectangle(0, 0, canvas.Width, canvas.Height));
                int ink = 0;
                // The corner is 40 pixels wide and 25 high, so the count ranges from 0 to 1000.
                for (int x = 0; x < 40; x++)
                    for (int y = 0; y < 25; y++)
                        if (bitmap.GetPixel(x, y).ToArgb() != canvas.BackColor.ToArgb()) ink++;
                return ink;
            }
        }

        [Fact]
        public void SendStringMessage_QueuesOnTheManager()
        {
            Guid receiver = Guid.NewGuid(), additional = Guid.NewGuid();
            // The receiver guid becomes the queued compomentGuid and the additional guid its
            // instanceGuid, as the assertions below check.
            new EvtanixMessage().SendStringMessage(7UL, "text", receiver, additional);

            // The additional guid is fresh, so Single matches only this call's entry, even with
            // messages left by earlier tests.
            var queued = EvtanixComponentManager.Instance.messageList.Single(m => m.instanceGuid == additional);
            Assert.Equal(7UL, queued.messageType);
            Assert.Equal("text", queued.messageContent);
            Assert.Equal(receiver, queued.compomentGuid);
            Assert.Equal(EvtanixComponentManager.portId, queued.messageFromPort);
        }

        [Fact]
        public void DataManager_SerializeRoundTripCloneAndConvert()
        {
            var plane = new Plane(new Point3d(1, 2, 3), new Vector3d(0, 1, 0), new Vector3d(0, 0, 1));
            // A plane must come back equal after SerializeObjects and DeSerializeObjects.
            Assert.Equal(plane, EvtanixDataManager.DeSerializeObjects<Plane>(EvtanixDataManager.SerializeObjects(plane)));

            var list = new List<double> { 1.5, -2, 1e-9 };
            var clone = EvtanixDataManager.Clone(list);
            Assert.Equal(list, clone);
            // The clone must hold the same values but be a different list object.
            Assert.NotSame(list, clone);

            // The vector is copied into unmanaged memory that the test reads back as a Vector3d
            // and then frees with Marshal.FreeHGlobal.
            IntPtr copy = EvtanixDataManager.ConvertGhVectorToIntPtr(new GH_Vector(new Vector3d(3, 2, 1)));
            Assert.Equal(new Vector3d(3, 2, 1), Marshal.PtrToStructure<Vector3d>(copy));
            Marshal.FreeHGlobal(copy);
        }
    }
}
