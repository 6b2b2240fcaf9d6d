// Plain stand-in for Gama, the outside CAD program that Grasshopper's launch cards send to: not the real program.
// Started as `Gama.exe N`, it listens as Gama #N on port 52230+N, prints what each message carries, acknowledges it,
// health-checks the sender once, and sends the data back into a slot card of the same kind.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Evtanix;
using IPgwRemoteMessageProtocol;
using Newtonsoft.Json;
using NSSynchronize;
using Rhino.Geometry;

namespace Gama
{
    static class Program
    {
        // launch component guid -> kind
        static readonly Dictionary<Guid, string> Kinds = new Dictionary<Guid, string>
        {
            { new Guid("F6DFD725-63FE-446D-A823-F1C59BBF0D4F"), "arc" },
            { new Guid("E3916050-8B95-4674-A058-4193ED24814A"), "bool" },
            { new Guid("2A11A4F3-4800-45DA-A8E2-953F244732B9"), "brep" },
            { new Guid("B5514CB7-064D-4EB0-86D9-CBA6B1754965"), "canvas" },
            { new Guid("4AAF45F4-F95E-43DA-AB0B-D4411DEEBD42"), "circle" },
            { new Guid("E7CBAA6A-AE89-450B-AE03-BB4B86096BBB"), "curve" },
            { new Guid("FE65AA35-E3B2-432A-8DB3-ECE02C754B4F"), "double" },
            { new Guid("5CF486FC-1E78-4599-9155-3E39CA10416D"), "int" },
            { new Guid("5BB63EFE-8306-4971-93E2-CA439E3CB252"), "line" },
            { new Guid("F8FFB65A-E0D5-4229-9181-3CD7B3145652"), "mesh" },
            { new Guid("8E82D2E1-7982-4384-9B79-DB232E788F3C"), "plane" },
            { new Guid("517BD1B8-35F7-449F-87A3-15C06918A7DA"), "string" },
            { new Guid("89924F94-0888-48BA-8A34-C64E8025A99D"), "vector" },
        };

        // kinds that travel as structs in the shared region
        static readonly Dictionary<string, Type> StructKinds = new Dictionary<string, Type>
        {
            { "arc", typeof(Arc) }, { "circle", typeof(Circle) }, { "line", typeof(Line) },
            { "plane", typeof(Plane) }, { "vector", typeof(Vector3d) },
        };

        // kinds that travel as object pointers in the shared region
        static readonly HashSet<string> ObjectKinds = new HashSet<string> { "curve", "mesh", "brep" };

        // kind -> slot component guid
        static readonly Dictionary<string, Guid> Slots = new Dictionary<string, Guid>
        {
            { "arc", new Guid("C5C9CFDC-4EA5-4D1C-9A26-08F530AB8FB5") },
            { "bool", new Guid("2C666521-D72C-446B-BD0C-1A7040945407") },
            { "brep", new Guid("ECFC7C37-BB91-4906-9BD4-39B8337E9D1E") },
            { "circle", new Guid("DEF8BA58-1466-4BA9-9406-B24509A4BA4F") },
            { "plane", new Guid("1010897E-615E-45E9-9FAA-ADD2C171204F") },
            { "vector", new Guid("87D844DE-9F6C-488C-AFC0-2DF9C69EFCAA") },
            { "canvas", new Guid("95179615-7AF4-4B0B-9A71-3F55DB89F75E") },
        };

        static readonly Dictionary<Guid, Guid> slotInstances = new Dictionary<Guid, Guid>();
        static readonly HashSet<ushort> heard = new HashSet<ushort>();
        static NSCommonMessageService service;
        static ushort port;

        static void Main(string[] args)
        {
            int number = args.Length > 0 ? int.Parse(args[0]) : 1;
            port = (ushort)(52230 + number);
            service = new NSCommonMessageService();
            service.RegisterServiceDelegate(Serve);
            NSSynchronizeServer.RegisterService(service);
            NSSynchronizeServer.StartServer(port);
            Console.WriteLine("Gama #{0} listening on port {1}", number, port);
            Thread.Sleep(Timeout.Infinite);
        }

        static void Serve()
        {
            foreach (NSGeoRequest request in service.GetRequests())
            {
                try
                {
                    Handle(JsonConvert.DeserializeObject<EvtanixMessageEventArgs>(request.RequestValue));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Gama: {0}", ex.Message);
                }
            }
            service.ClearRequestBuf();
        }

        static string Braced(Guid guid) => '{' + guid.ToString() + '}';

        static Guid SlotInstance(Guid launchInstance)
        {
            if (!slotInstances.TryGetValue(launchInstance, out Guid slot))
            {
                slot = Guid.NewGuid();
                slotInstances[launchInstance] = slot;
            }
            return slot;
        }

        static void Handle(EvtanixMessageEventArgs e)
        {
            CableMessage cable = JsonConvert.DeserializeObject<CableMessage>(e.messageContent);
            string kind = Kinds.TryGetValue(e.compomentGuid, out string k) ? k : e.compomentGuid.ToString();

            // 1. what the message carries
            IntPtr region = IntPtr.Zero;
            IntPtr[] ptrs = null;
            string values;
            if (StructKinds.TryGetValue(kind, out Type structType) || ObjectKinds.Contains(kind))
            {
                int size = structType == null ? IntPtr.Size : Marshal.SizeOf(structType);
                region = UnsafeEvtanixDiapatcherMethods.ReceiveRhinoObject(Braced(e.compomentGuid), Braced(e.instanceGuid), cable.totalAmount);
                if (region == IntPtr.Zero)
                {
                    values = "no region";
                }
                else
                {
                    ptrs = Enumerable.Range(0, cable.totalAmount).Select(i => region + i * size).ToArray();
                    values = structType == null
                        ? cable.totalAmount + " objects"
                        : string.Join("; ", ptrs.Select(p => Marshal.PtrToStructure(p, structType)));
                    if (structType == null)
                    {
                        ptrs = ptrs.Select(p => Marshal.ReadIntPtr(p)).ToArray();
                    }
                }
            }
            else
            {
                values = string.Join(" ", cable.details);
            }
            string paths = string.Join(" ", cable.pathName.Select((p, i) => p + "(" + cable.num[i] + ")"));
            Console.WriteLine("Gama: {0} from Rhino port {1}: paths {2}: {3}", kind, e.messageFromPort, paths, values);

            // 2. the card stops waiting
            IntPtr sent = UnsafeEvtanixDiapatcherMethods.OpenEVTANIXEvent(cable.sendMessageId.ToString());
            UnsafeEvtanixDiapatcherMethods.SetEVTANIXEvent(sent);
            UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(sent);

            // 3. the first time a Rhino port is heard from
            NSCommonMessageClient rhino = NSCommonMessageClient.CreateClientIfNotExist(e.messageFromPort);
            if (heard.Add(e.messageFromPort))
            {
                NSGeoMessage answer = new NSGeoMessage();
                rhino.GetCadObject(new NSGeoRequest() { RequestValue = "HealthCheck" }, answer);
                Console.WriteLine("Gama: health check of Rhino port {0}: {1}", e.messageFromPort,
                    answer.GeoType == GeoMessageType.HealthCheck ? "answered" : "no answer");
            }

            // 4. back into a slot card of the same kind; the slot's region is kept (the card may read it again)
            // until the next send to that slot writes it anew
            if (!Slots.TryGetValue(kind, out Guid slotComponent))
            {
                FreeRegion(region);
                return;
            }
            Guid slotInstance = SlotInstance(e.instanceGuid);
            if (kind == "canvas")
            {
                cable.details = cable.details.Select(d => JsonConvert.SerializeObject(
                    JsonConvert.DeserializeObject<List<Guid>>(d).Select(SlotInstance).ToList())).ToArray();
            }
            cable.sendMessageId = Guid.NewGuid();
            IntPtr done = UnsafeEvtanixDiapatcherMethods.CreateEVTANIXEvent(cable.sendMessageId.ToString());
            if (ptrs != null)
            {
                UnsafeEvtanixDiapatcherMethods.DispatchRhinoObjects(Braced(slotComponent), Braced(slotInstance), ptrs, ptrs.Length);
            }
            EvtanixMessageEventArgs back = new EvtanixMessageEventArgs(GeoMessageType.ToGetElements,
                JsonConvert.SerializeObject(cable), slotComponent, slotInstance, port);
            rhino.GetCadObject(new NSGeoRequest() { RequestValue = JsonConvert.SerializeObject(back) }, new NSGeoMessage());
            bool signalled = UnsafeEvtanixDiapatcherMethods.WaitEVTANIXEvent(done, 10000);
            UnsafeEvtanixDiapatcherMethods.CloseEVTANIXEvent(done);
            FreeRegion(region);
            Console.WriteLine("Gama: {0} slot {1}: {2}", kind, slotInstance, signalled ? "signalled" : "no signal");
        }

        static void FreeRegion(IntPtr region)
        {
            if (region != IntPtr.Zero)
            {
                UnsafeEvtanixDiapatcherMethods.FreeRhinoObjectHandler(region);
            }
        }
    }
}
