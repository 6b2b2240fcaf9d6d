// The rules and error paths the features rest on.
using System;
using System.IO;
using System.Linq;
using Evtanix;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using NSSynchronize;
using Rhino.Geometry;
using Xunit;
using ZallaLin.Evtanix.Components;
using ZallaLin.Grasshopper.Components;
using static Evtanix.UnsafeEvtanixDiapatcherMethods;

namespace EvtanixConnection.Tests
{
    /// <summary>
    /// Tests in the xunit "Host" collection run one after another, and each one starts from a new
    /// document. They check five behaviours. A second message for an instance already on the canvas
    /// updates that instance's card rather than adding another. A message for a different instance
    /// leaves a card untouched and is not answered as a health check. Clashing or empty instance
    /// GUIDs get replaced with fresh ones. A canvas launch on a port where nothing answers prints a
    /// notice and still signals its named event. The brep slot card rebuilds trimmed planes whose
    /// edges form a closed loop in order.
    /// </summary>
    [Collection("Host")]
    public class RuleTests
    {
        [Fact]
        public void ToGetElementsForAnInstanceOnTheCanvas_UpdatesThatCard()
        {
            H.NewDocument();
            var instance = Guid.NewGuid();
            Assert.True(H.SendStructs(H.VectorSlot, instance, H.Cable(1), new[] { new Vector3d(1, 0, 0) }));
            // The card is taken once its first output holds the single vector from the first send.
            var card = H.Card<EvtanixVectorSlotComponent>(instance, c => c.Params.Output[0].VolatileDataCount == 1);

            var update = new[] { new Vector3d(0, 2, 0), new Vector3d(0, 0, 3) };
            // This send goes to the same instance with a second cable and two vectors, so the card
            // should come to match both.
            Assert.True(H.SendStructs(H.VectorSlot, instance, H.Cable(2), update));
            Assert.True(H.Wait(() => H.Out<Vector3d>(card).SequenceEqual(update)));
            // Exactly one vector slot card means the update reused the existing card instead of
            // creating a new one.
            Assert.Single(H.Doc.Objects.OfType<EvtanixVectorSlotComponent>());
        }

        [Fact]
        public void OtherMessageTypes_ReachOnlyTheCardOfTheirInstance_AndGetNoHealthCheckAnswer()
        {
            H.NewDocument();
            var instance = Guid.NewGuid();
            Assert.True(H.SendStructs(H.VectorSlot, instance, H.Cable(1), new[] { new Vector3d(1, 0, 0) }));
            var card = H.Card<EvtanixVectorSlotComponent>(instance, c => c.Params.Output[0].VolatileDataCount == 1);

            // a data message (type 10001) for another instance: answered, but not as a health check; the card
            // stays (had it taken the message, it would put out the message's two branches)
            var other = new EvtanixMessageEventArgs(10001UL, JsonConvert.SerializeObject(H.Cable(1, 1)), H.VectorSlot, Guid.NewGuid(), Host.Gama.Port);
            // The answer comes back, but its GeoType must not be HealthCheck.
            Assert.NotEqual(GeoMessageType.HealthCheck, H.Request(JsonConvert.SerializeObject(other)).GeoType);
            H.Ui(() => { });
            // The card still has only the path {0} and the vector from the first send, not the two
            // branches the other message carried.
            Assert.Equal(new[] { "{0}" }, H.OutPaths(card));
            Assert.Equal(new[] { new Vector3d(1, 0, 0) }, H.Out<Vector3d>(card));
            Assert.Single(H.Doc.Objects);

            // the same type for the card's own instance reaches it through EvtanixMessageReceived
            Assert.True(H.SendStructs(H.VectorSlot, instance, H.Cable(1), new[] { new Vector3d(9, 9, 9) }, 10001UL));
            Assert.True(H.Wait(() => H.Out<Vector3d>(card).SequenceEqual(new[] { new Vector3d(9, 9, 9) })));
        }

        [Fact]
        public void DuplicateInstanceGuid_IsRenewedOnAdd_AndAnEmptyOneFromARead_ByTheNextSend()
        {
            H.NewDocument();
            var first = new LaunchEvtanixDoubleComponent { ConnectTo = Host.Gama.Port }; // no input: never sends
            var duplicate = H.Launch<LaunchEvtanixDoubleComponent>(new object[] { 2.0 });
            // Copying the first card's GUID creates the clash that adding to the document must
            // resolve.
            duplicate.EvtanixInstanceGuid = first.EvtanixInstanceGuid;
            var read = H.Launch<LaunchEvtanixDoubleComponent>(new object[] { 3.0 });
            // Reading an empty chunk leaves the GUID empty, which the next assertion confirms.
            read.Read(new GH_Chunk());
            Assert.Equal(Guid.Empty, read.EvtanixInstanceGuid);

            H.Ui(() => { H.Doc.AddObject(first, false); H.Doc.AddObject(duplicate, false); });
            // Right after both cards are added, the duplicate holds a new, non-empty GUID that
            // differs from the first card's.
            Assert.NotEqual(Guid.Empty, duplicate.EvtanixInstanceGuid);
            Assert.NotEqual(first.EvtanixInstanceGuid, duplicate.EvtanixInstanceGuid);
            H.AddAndSolve(read);

            // The read card gets a GUID only after it has been added and solved, so the test waits
            // for it to change.
            Assert.True(H.Wait(() => read.EvtanixInstanceGuid != Guid.Empty));
            Assert.NotEqual(read.EvtanixInstanceGuid, duplicate.EvtanixInstanceGuid);
            // Each renewed GUID has exactly one message, and its first detail holds that card's
            // own input value.
            Assert.Equal("[2.0]", Host.Gama.From(duplicate.EvtanixInstanceGuid).Single().Cable.details[0]);
            Assert.Equal("[3.0]", Host.Gama.From(read.EvtanixInstanceGuid).Single().Cable.details[0]);
        }

        [Fact]
        public void CanvasLaunchWithoutGama_PrintsAndReleasesItsWaiters()
        {
            int nobody = 52300;
            // The value starts at 52300 and goes by reference to
            // ServerMonitor.GetCurrentNonOccupiedPort. The result becomes ConnectTo for both
            // cards.
            ServerMonitor.GetCurrentNonOccupiedPort("nobody", ref nobody);
            H.NewDocument();
            var ints = new LaunchEvtanixIntComponent { ConnectTo = (ushort)nobody };
            // One integer, 5, goes into path {0} so the int card has something to pass to the
            // canvas card.
            ints.Params.Input[0].AddVolatileData(new GH_Path(0), -1, 5);
            var canvas = new LaunchEvtanixCanvasComponent { ConnectTo = (ushort)nobody };
            canvas.Params.Input[0].AddSource(ints.Params.Output[0]);

            var console = Console.Out;
            var printed = new StringWriter();
            // TextWriter.Synchronized makes every write to the captured writer go through a lock,
            // whichever thread makes it.
            Console.SetOut(TextWriter.Synchronized(printed));
            try
            {
                H.AddAndSolve(ints, canvas);
                // The card's ReceiveEventMessage text names the event to open. A zero handle would
                // mean no such event exists.
                IntPtr waiter = OpenEVTANIXEvent(canvas.ReceiveEventMessage.ToString());
                Assert.NotEqual(IntPtr.Zero, waiter);
                // The wait is capped at 10000, so a card that never signals fails here instead of
                // hanging the run.
                Assert.True(WaitEVTANIXEvent(waiter, 10000), "the canvas card's waiters were not released");
                CloseEVTANIXEvent(waiter);
            }
            finally
            {
                // The console is restored in finally, so a failed assertion does not leave output
                // redirected for later tests.
                Console.SetOut(console);
            }
            Assert.Matches("Gama未启动，请启动Gama: .+", printed.ToString());
        }

        [Fact]
        public void BrepSlot_RebuildsATrimmedPlaneFromItsEdgeLoop()
        {
            H.NewDocument();
            var ordered = Brep.CreateFromCornerPoints(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0), 0.01);
            // These are the edges of the square from x=2 to x=3, listed out of order, with the
            // third segment reversed.
            var scrambled = Brep.CreateTrimmedPlane(Plane.WorldXY, new Curve[]
            {
                new LineCurve(new Point3d(2, 0, 0), new Point3d(3, 0, 0)),
                new LineCurve(new Point3d(3, 1, 0), new Point3d(2, 1, 0)),
                new LineCurve(new Point3d(3, 1, 0), new Point3d(3, 0, 0)), // reversed
                new LineCurve(new Point3d(2, 1, 0), new Point3d(2, 0, 0)),
            });
            var ptrs = new[] { ordered, scrambled }.Select(b => (IntPtr)EvtanixDataManager.ConvertGHBrepToIntPtr(new GH_Brep(b))).ToArray();
            var instance = Guid.NewGuid();
            Assert.True(H.SendAsGama(H.BrepSlot, instance, H.Cable(1, 1), ptrs));

            var card = H.Card<EvtanixBrepSlotComponent>(instance, c => c.Params.Output[0].VolatileDataCount == 2);
            foreach (var brep in H.Out<Brep>(card))
            {
                var edges = brep.Edges;
                Assert.Equal(4, edges.Count);
                // With % 4, the last edge's end must meet the first edge's start, so the loop
                // closes.
                for (int i = 0; i < 4; i++)
                    Assert.Equal(edges[i].PointAtEnd, edges[(i + 1) % 4].PointAtStart);
            }
            // In the rebuilt scrambled brep, edge 1 ends at the corner (3,1,0).
            Assert.Equal(new Point3d(3, 1, 0), H.Out<Brep>(card)[1].Edges[1].PointAtEnd);

            // edges that do not close: the card still solves and signals
            var open = Brep.CreateTrimmedPlane(Plane.WorldXY, new Curve[]
            {
                new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)),
                new LineCurve(new Point3d(1, 0, 0), new Point3d(1, 1, 0)),
                new LineCurve(new Point3d(5, 5, 0), new Point3d(6, 5, 0)),
            });
            var openPtr = new[] { (IntPtr)EvtanixDataManager.ConvertGHBrepToIntPtr(new GH_Brep(open)) };
            Assert.True(H.SendAsGama(H.BrepSlot, Guid.NewGuid(), H.Cable(1), openPtr), "the brep slot card did not signal");
            // GC.KeepAlive keeps each managed Brep reachable up to this point, after the pointers
            // made from them were sent.
            GC.KeepAlive(ordered);
            GC.KeepAlive(scrambled);
            GC.KeepAlive(open);
        }
    }
}
