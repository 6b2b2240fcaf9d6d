// A small working replacement of the message library's client, not the real library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace NSSynchronize
{
    /// <summary>
    /// Calls the server on one port of 127.0.0.1 (one client per port).
    /// </summary>
    public class NSCommonMessageClient
    {
        private static readonly Dictionary<ushort, NSCommonMessageClient> clients = new Dictionary<ushort, NSCommonMessageClient>();

        private readonly ushort port;

        private NSCommonMessageClient(ushort port)
        {
            this.port = port;
        }

        public static NSCommonMessageClient CreateClientIfNotExist(ushort port)
        {
            lock (clients)
            {
                if (!clients.TryGetValue(port, out NSCommonMessageClient client))
                {
                    client = new NSCommonMessageClient(port);
                    clients.Add(port, client);
                }
                return client;
            }
        }

        /// <summary>
        /// Sends the request, waits for the answer and copies it into response.
        /// Throws when nothing listens on the port or the service failed.
        /// </summary>
        public void GetCadObject(NSGeoRequest request, NSGeoMessage response)
        {
            Reply reply;
            using (TcpClient connection = new TcpClient())
            {
                connection.Connect(IPAddress.Loopback, this.port);
                NetworkStream stream = connection.GetStream();
                StreamWriter writer = new StreamWriter(stream, NSSynchronizeServer.Utf8) { AutoFlush = true };
                StreamReader reader = new StreamReader(stream, NSSynchronizeServer.Utf8);
                writer.WriteLine(JsonConvert.SerializeObject(request));
                string line = reader.ReadLine();
                if (line == null)
                {
                    throw new IOException("The server on port " + this.port + " closed the connection without an answer.");
                }
                reply = JsonConvert.DeserializeObject<Reply>(line);
            }

            if (reply?.Error != null)
            {
                throw new InvalidOperationException("The service on port " + this.port + " failed: " + reply.Error);
            }

            NSGeoMessage message = reply?.Message ?? new NSGeoMessage();
            if (response != null)
            {
                response.GeoType = message.GeoType;
                response.GeoBuf = message.GeoBuf;
                response.Layer = message.Layer;
                response.TextContent = message.TextContent;
            }
        }
    }
}
