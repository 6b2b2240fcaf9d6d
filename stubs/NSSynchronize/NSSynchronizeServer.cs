// A small working replacement of the message library's server and port monitor, not the real library.
// Wire format: one JSON line per message (UTF-8), a request (NSGeoRequest) answered by a Reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace NSSynchronize
{
    /// <summary>
    /// Serves the registered service on 127.0.0.1 in the background.
    /// </summary>
    public static class NSSynchronizeServer
    {
        private static readonly object serverLock = new object();
        private static NSCommonMessageService registered;
        private static readonly List<KeyValuePair<TcpListener, NSCommonMessageService>> listeners =
            new List<KeyValuePair<TcpListener, NSCommonMessageService>>();

        internal static readonly Encoding Utf8 = new UTF8Encoding(false);

        public static void RegisterService(NSCommonMessageService service)
        {
            lock (serverLock)
            {
                registered = service;
            }
        }

        /// <summary>Listens on the port and serves the service registered last; returns once listening.</summary>
        public static void StartServer(ushort port)
        {
            NSCommonMessageService service;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            lock (serverLock)
            {
                service = registered ?? throw new InvalidOperationException("No service registered.");
                listener.Start();
                listeners.Add(new KeyValuePair<TcpListener, NSCommonMessageService>(listener, service));
            }

            Thread acceptThread = new Thread(() => AcceptLoop(listener, service)) { IsBackground = true, Name = "NSSynchronize:" + port };
            acceptThread.Start();
        }

        /// <summary>Stops the listeners serving the service.</summary>
        internal static void Stop(NSCommonMessageService service)
        {
            lock (serverLock)
            {
                for (int i = listeners.Count - 1; i >= 0; i--)
                {
                    if (listeners[i].Value == service)
                    {
                        listeners[i].Key.Stop();
                        listeners.RemoveAt(i);
                    }
                }
                if (registered == service)
                {
                    registered = null;
                }
            }
        }

        private static void AcceptLoop(TcpListener listener, NSCommonMessageService service)
        {
            while (true)
            {
                TcpClient connection;
                try
                {
                    // Polled, so that no thread sits in accept() when the process exits (Mono's shutdown can hang there).
                    if (!listener.Pending())
                    {
                        Thread.Sleep(20);
                        continue;
                    }
                    connection = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                // Each connection on its own thread: a call may block for long (it waits for the UI).
                Thread thread = new Thread(() => Serve(connection, service)) { IsBackground = true };
                thread.Start();
            }
        }

        private static void Serve(TcpClient connection, NSCommonMessageService service)
        {
            using (connection)
            {
                try
                {
                    NetworkStream stream = connection.GetStream();
                    StreamReader reader = new StreamReader(stream, Utf8);
                    StreamWriter writer = new StreamWriter(stream, Utf8) { AutoFlush = true };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Reply reply = new Reply();
                        try
                        {
                            NSGeoRequest request = JsonConvert.DeserializeObject<NSGeoRequest>(line) ?? new NSGeoRequest();
                            reply.Message = service.Serve(request);
                        }
                        catch (Exception ex)
                        {
                            reply.Error = ex.ToString();
                        }
                        writer.WriteLine(JsonConvert.SerializeObject(reply));
                    }
                }
                catch (Exception)
                {
                    // the client went away
                }
            }
        }
    }

    /// <summary>
    /// Finds free ports.
    /// </summary>
    public static class ServerMonitor
    {
        /// <summary>Moves port up to the first one free on 127.0.0.1.</summary>
        public static void GetCurrentNonOccupiedPort(string name, ref int port)
        {
            for (int candidate = Math.Max(port, 1); candidate <= IPEndPoint.MaxPort; candidate++)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, candidate);
                try
                {
                    probe.Start();
                }
                catch (SocketException)
                {
                    continue;
                }
                probe.Stop();
                port = candidate;
                return;
            }
            throw new InvalidOperationException("No free port for " + name + ".");
        }
    }
}
