// Shared helpers: the host (one editor window on its own UI thread, the plug-in loaded the way Grasshopper
// loads it), a fake Gama inside the test process, and sending into the plug-in as Gama does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Evtanix;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using IPgwRemoteMessageProtocol;
using Newtonsoft.Json;
using NSSynchronize;
using Xunit;
using static Evtanix.UnsafeEvtanixDiapatcherMethods;

namespace EvtanixConnection.Tests
{
    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<Host> { }

    /// <summary>What the fake Gama got: the message, its cable and, for geometry, the region's elements.</summary>
    public sealed class Received
    {
        public EvtanixMessageEventArgs Args;
        public CableMessage Cable;
        public object[] Items;
    }

    /// <summary>Gama as the plug-in meets it: a message server that reads what comes and sets the sender's event.</summary>
    public sealed class FakeGama
    {
        // launch component guid -> element type in the shared region (IntPtr for object kinds)
        static readonly Dictionary<Guid, Type> Regions = new Dictionary<Guid, Type>
        {
            { new Guid("F6DFD725-63FE-446D-A823-F1C59BBF0D4F"), typeof(Rhino.Geometry.Arc) },
            { new Guid("2A11A4F3-4800-45DA-A8E2-953F244732B9"), typeof(IntPtr) },
        };

        readonly NSCommonMessageService service = new NSCommonMessageService();
        public readonly ConcurrentQueue<Received> Heard = new ConcurrentQueue<Received>();
        public readonly ushort Port;

        public FakeGama(int from)
        {
            ServerMonitor.GetCurrentNonOccupiedPort("Gama", ref from);
            Port = (ushort)from;
            service.RegisterServiceDelegate(Serve);
            NSSynchronizeServer.RegisterService(service);
            NSSynchronizeServer.StartServer(Port);
        }

        void Serve()
        {
            foreach (NSGeoRequest request in service.GetRequests())
            {
                var e = JsonConvert.DeserializeObject<EvtanixMessageEventArgs>(request.RequestValue);
                var cable = JsonConvert.DeserializeObject<CableMessage>(e.messageContent);
                object[] items = null;
                if (Regions.TryGetValue(e.compomentGuid, out Type type))
                {
                    IntPtr buffer = ReceiveRhinoObject(H.Braced(e.compomentGuid), H.Braced(e.instanceGuid), cable.totalAmount);
                    if (buffer != IntPtr.Zero)
                    {
                        int size = Marshal.SizeOf(type);
                        items = Enumerable.Range(0, cable.totalAmount).Select(i => Marshal.PtrToStructure(buffer + i * size, type)).ToArray();
                        FreeRhinoObjectHandler(buffer);
                    }
                }
                Heard.Enqueue(new Received { Args = e, Cable = cable, Items = items });
                IntPtr sent = OpenEVTANIXEvent(cable.sendMessageId.ToString());
                SetEVTANIXEvent(sent);
                CloseEVTANIXEvent(sent);
            }
        }

        /// <summary>The messages heard from that card instance (waits for at least count of them).</summary>
        public List<Received> From(Guid instance, int count = 1)
        {
            Assert.True(H.Wait(() => Heard.Count(r => r.Args.instanceGuid == instance) >= count), "Gama heard nothing from " + instance);
            return Heard.Where(r => r.Args.instanceGuid == instance).ToList();
        }

        public void Stop() => service.ShutDownEvtanixServer();
    }

    /// <summary>Plays Grasshopper: loads the plug-in, opens one editor window on an STA thread, answers as Gama.</summary>
    public sealed class Host : IDisposable
    {
        public static GH_LoadingInstruction Loaded;
        public static FakeGama Gama;
        readonly Thread ui;

        public Host()
        {
            Loaded = new GrasshopperConnectionManager().PriorityLoad();
            var ready = new ManualResetEventSlim();
            Exception failed = null;
            ui = new Thread(() =>
            {
                try
                {
                    Application.ThreadException += (s, e) => Console.Error.WriteLine("UI error: " + e.Exception);
                    var editor = new GH_DocumentEditor();
                    Instances.ActiveCanvas.Document = new GH_Document();
                    ready.Set();
                    Application.Run(editor);
                }
                catch (Exception ex)
                {
                    failed = ex;
                    ready.Set();
                }
            }) { IsBackground = true, Name = "UI" };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ready.Wait(30000), "the editor did not open");
            if (failed != null) throw failed;
            Assert.True(H.Wait(() => EvtanixComponentManager.Instance.messageService != null && H.HealthCheck().GeoType == GeoMessageType.HealthCheck, 20000),
                "the plug-in's message server did not answer");
            Gama = new FakeGama(52240);
        }

        public void Dispose()
        {
            // stop both listeners: a thread blocked in accept can hold Mono's exit
            Gama?.Stop();
            EvtanixComponentManager.Instance.ShutDownGrpcServer();
            // drop the regions sent as Gama (a thread that dispatched none drops all of the process's)
            var drop = new Thread(FreeRhinoDispatcherObject);
            drop.Start();
            drop.Join();
            try { H.Ui(() => Instances.DocumentEditor.Close()); } catch (Exception) { }
            ui.Join(5000);
        }
    }

    /// <summary>Short helpers the tests share.</summary>
    public static class H
    {
        public static readonly Guid VectorSlot = new Guid("87D844DE-9F6C-488C-AFC0-2DF9C69EFCAA");
        public static readonly Guid BoolSlot = new Guid("2C666521-D72C-446B-BD0C-1A7040945407");
        public static readonly Guid BrepSlot = new Guid("ECFC7C37-BB91-4906-9BD4-39B8337E9D1E");
        public static readonly Guid CanvasSlot = new Guid("95179615-7AF4-4B0B-9A71-3F55DB89F75E");

        public static string Braced(Guid guid) => "{" + guid + "}";

        public static bool Wait(Func<bool> done, int ms = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (true)
            {
                try { if (done()) return true; } catch (Exception) { }
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(20);
            }
        }

        /// <summary>Runs on the UI thread and waits for it (bounded), passing any exception on.</summary>
        public static T Ui<T>(Func<T> work)
        {
            T result = default(T);
            Exception error = null;
            IAsyncResult call = Instances.DocumentEditor.BeginInvoke((MethodInvoker)(() =>
            {
                try { result = work(); } catch (Exception ex) { error = ex; }
            }));
            Assert.True(call.AsyncWaitHandle.WaitOne(20000), "the UI thread is blocked");
            if (error != null) throw new Exception("on the UI thread", error);
            return result;
        }

        public static void Ui(Action work) => Ui(() => { work(); return 0; });

        public static GH_Document Doc => Instances.ActiveCanvas.Document;

        /// <summary>Opens a new empty document on the canvas (the manager forgets the cards of the last one).</summary>
        public static GH_Document NewDocument() => Ui(() => Instances.ActiveCanvas.Document = new GH_Document());

        /// <summary>Adds the cards to the current document and solves it, on the UI thread.</summary>
        public static void AddAndSolve(params GH_Component[] cards) => Ui(() =>
        {
            foreach (var card in cards) Doc.AddObject(card, false);
            Doc.NewSolution(false);
        });

        public static List<IGH_DocumentObject> Tracked() => Ui(() => EvtanixComponentManager.Instance.evtanixComponents.ToList());

        /// <summary>Whether the card's HandleEvtanixMessage is subscribed to the manager's EvtanixMessageReceived.</summary>
        public static bool Subscribed(object card)
        {
            var field = typeof(EvtanixComponentManager).GetField("EvtanixMessageReceived", BindingFlags.Instance | BindingFlags.NonPublic);
            var handlers = (Delegate)field.GetValue(EvtanixComponentManager.Instance);
            return handlers != null && handlers.GetInvocationList().Any(d => d.Target == card);
        }

        /// <summary>A launch card with its first input filled, branch by branch, pointed at the fake Gama.</summary>
        public static T Launch<T>(params object[][] branches) where T : ZallaLin.Evtanix.Components.ILaunchCard, new()
        {
            var card = new T();
            for (int i = 0; i < branches.Length; i++)
                ((GH_Component)(object)card).Params.Input[0].AddVolatileDataList(new GH_Path(i), branches[i]);
            card.GetType().GetProperty("ConnectTo").SetValue(card, Host.Gama.Port);
            return card;
        }

        /// <summary>A cable of branches {0}, {1}, ... with those item counts.</summary>
        public static CableMessage Cable(params int[] counts) => new CableMessage
        {
            pathName = counts.Select((c, i) => new GH_Path(i).ToString()).ToArray(),
            id = counts.Select((c, i) => i).ToArray(),
            num = counts,
            details = new string[counts.Length],
            totalAmount = counts.Sum(),
            getMessageId = Guid.NewGuid(),
        };

        public static NSGeoMessage Request(string value)
        {
            var answer = new NSGeoMessage();
            NSCommonMessageClient.CreateClientIfNotExist((ushort)EvtanixComponentManager.portId)
                .GetCadObject(new NSGeoRequest { RequestValue = value }, answer);
            return answer;
        }

        public static NSGeoMessage HealthCheck() => Request("HealthCheck");

        /// <summary>
        /// As Gama: writes the region (if any) for the slot, sends the message to the plug-in's server and waits
        /// (10 s) for the slot's signal. True when signalled. Like Gama, it keeps the region: the card may read it again.
        /// </summary>
        public static bool SendAsGama(Guid slot, Guid instance, CableMessage cable, IntPtr[] ptrs = null, ulong type = GeoMessageType.ToGetElements)
        {
            cable.sendMessageId = Guid.NewGuid();
            if (ptrs != null) DispatchRhinoObjects(Braced(slot), Braced(instance), ptrs, ptrs.Length);
            IntPtr done = CreateEVTANIXEvent(cable.sendMessageId.ToString());
            try
            {
                var e = new EvtanixMessageEventArgs(type, JsonConvert.SerializeObject(cable), slot, instance, Host.Gama.Port);
                Request(JsonConvert.SerializeObject(e));
                return WaitEVTANIXEvent(done, 10000);
            }
            finally
            {
                CloseEVTANIXEvent(done);
            }
        }

        /// <summary>SendAsGama for a struct kind: the items are copied into the region.</summary>
        public static bool SendStructs<T>(Guid slot, Guid instance, CableMessage cable, T[] items, ulong type = GeoMessageType.ToGetElements)
        {
            var ptrs = items.Select(item =>
            {
                IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
                Marshal.StructureToPtr(item, p, false);
                return p;
            }).ToArray();
            try { return SendAsGama(slot, instance, cable, ptrs, type); }
            finally { foreach (var p in ptrs) Marshal.FreeHGlobal(p); }
        }

        /// <summary>The card of that type and instance guid in the current document, once ready holds (checked on the UI thread).</summary>
        public static T Card<T>(Guid instance, Func<T, bool> ready = null) where T : EvtanixResponseCard
        {
            T card = null;
            Assert.True(Wait(() => Ui(() => (card = Doc.Objects.OfType<T>().SingleOrDefault(c => c.EvtanixInstanceGuid == instance)) != null
                && (ready == null || ready(card)))), typeof(T).Name + " " + instance + " not ready on the canvas");
            return card;
        }

        /// <summary>The values of the card's first output, in order (read on the UI thread, between solutions).</summary>
        public static List<T> Out<T>(GH_Component card) =>
            Ui(() => card.Params.Output[0].VolatileData.AllData(true).Select(g => (T)g.ScriptVariable()).ToList());

        public static List<string> OutPaths(GH_Component card) =>
            Ui(() => card.Params.Output[0].VolatileData.Paths.Select(p => p.ToString()).ToList());
    }
}
