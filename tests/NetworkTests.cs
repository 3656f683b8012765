/*
 * Multiplayer: the example's server and client as two processes, where a client's touch shows the
 * pin that the server resolved; and the server's refusals of pin requests, with this process as
 * the server and test clients on loopback connections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using UsefulRunestones.Example;
using Xunit;

namespace UsefulRunestones.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// A client connection to the server in this process; the server knows it as a ready peer
        /// at the given position.
        /// </summary>
        private sealed class TestClient : IDisposable
        {
            /// <summary>
            /// Every live client is listed here, so that a Request pumps both ends of all
            /// connections. A reply that the server sends to another client's peer is therefore
            /// delivered as well.
            /// </summary>
            private static readonly List<TestClient> Open = new List<TestClient>();
            /// <summary>
            /// This is the server's end of the loopback socket, added to the routed RPC under the
            /// given uid and position.
            /// </summary>
            internal readonly ZNetPeer Peer;
            /// <summary>
            /// Each response received adds either "location/pin name" or "none".
            /// </summary>
            internal readonly List<string> Pins = new List<string>();
            private readonly ZRpc _connection;

            internal TestClient(long uid, Vector3 position)
            {
                // Listening on port 0 lets the system pick a free port. Connecting and then
                // accepting gives both ends of one socket, and the listener is stopped once that
                // single connection is accepted.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                TcpClient socket = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                Peer = new ZNetPeer(new ZRpc(listener.AcceptTcpClient()), false) { m_uid = uid, m_refPos = position };
                listener.Stop();
                _connection = new ZRpc(socket);
                // Skips the routed header (40 bytes) to the response: version, found, location, pin name.
                _connection.Register("RoutedRPC", (rpc, message) =>
                {
                    message.SetPos(40);
                    // The payload is nested twice: the arguments package, then the response
                    // package inside it. This mirrors how Request wraps request, arguments and
                    // message.
                    ZPackage response = message.ReadPackage().ReadPackage();
                    response.ReadInt();
                    // When found is false, nothing more is read and "none" is recorded.
                    Pins.Add(response.ReadBool() ? response.ReadString() + "/" + response.ReadString() : "none");
                });
                ZRoutedRpc.instance.AddPeer(Peer);
                Open.Add(this);
            }

            /// <summary>
            /// Sends a pin request to the server as a routed message that claims the given sender,
            /// then lets every open connection exchange what it has.
            /// </summary>
            internal void Request(long claimedSender, Vector3 position, string locationName)
            {
                ZPackage request = new ZPackage();
                request.Write(1);
                request.Write(position);
                request.Write(locationName);
                ZPackage arguments = new ZPackage();
                arguments.Write(request);
                ZPackage message = new ZPackage();
                message.Write(1L);
                // The client writes the sender field itself, so it can name another peer's uid;
                // the spoofing test relies on this.
                message.Write(claimedSender);
                // The message is addressed using the server instance's m_id, read through
                // Harmony's field reference accessor.
                message.Write(AccessTools.FieldRefAccess<ZRoutedRpc, long>("m_id")(ZRoutedRpc.instance));
                message.Write(0L);
                message.Write(0U);
                // The method is named by the stable hash of its text rather than by the text
                // itself.
                message.Write("UsefulRunestones Runestone GlobalPin Request".GetStableHashCode());
                message.Write(arguments);
                _connection.Invoke("RoutedRPC", message);
                // Twenty rounds of 5 ms give the request about 100 ms to reach the server and for
                // any reply to come back. Each round updates both the server end and the client
                // end of every open client.
                for (int frame = 0; frame < 20; frame++)
                {
                    Thread.Sleep(5);
                    foreach (TestClient client in Open)
                    {
                        client.Peer.m_rpc.Update();
                        client._connection.Update();
                    }
                }
            }

            public void Dispose()
            {
                // The client leaves Open first, so that a later Request never pumps a disposed
                // connection. Its peer is then removed from the router before both sockets are
                // closed.
                Open.Remove(this);
                ZRoutedRpc.instance.RemovePeer(Peer);
                Peer.m_rpc.Dispose();
                _connection.Dispose();
            }
        }

        /// <summary>
        /// Both test peers claim this position, and most requests come from it.
        /// </summary>
        private static readonly Vector3 Stone = new Vector3(100f, 0f, 100f);

        [Fact]
        public void RequestFromASpoofedSenderNeverReachesTheHandler()
        {
            Host.Start("runestoneGlobalPins:\n  - StoneHenge1, 1\n");
            using TestClient honest = new TestClient(111, Stone);
            using TestClient spoofed = new TestClient(222, Stone);

            // Peer 111 claims to be 222. The server drops the message, so neither client gets a
            // reply: the spoofed client's list is still empty before its own request, and the
            // honest client's list stays empty to the end.
            honest.Request(222, Stone, "");
            Assert.Empty(spoofed.Pins);
            spoofed.Request(222, Stone, "");

            Assert.Empty(honest.Pins);
            Assert.Equal(new[] { "StoneHenge1/Standing stones" }, spoofed.Pins);
        }

        [Fact]
        public void ServerRefusesFarNamedAndTooFrequentRequests()
        {
            Host.Start("runestoneGlobalPins:\n  - StoneHenge1, 1\n");
            using TestClient client = new TestClient(333, Stone);

            // The first request is 11 units from the peer's known position and is refused as far.
            // The next names the stone, the third is answered, and the fourth, within a second of
            // the third, is refused, which leaves one pin.
            client.Request(333, new Vector3(100f, 0f, 111f), "");
            client.Request(333, Stone, "Eikthyrnir");
            client.Request(333, Stone, "");
            client.Request(333, Stone, "");

            Assert.Equal(new[] { "StoneHenge1/Standing stones" }, client.Pins);
        }

        [Fact]
        public void ClientTouchShowsThePinThatTheServerResolved()
        {
            string example = typeof(ExampleWorld).Assembly.Location;
            // The probe listener is bound to port 0 only to learn a free port. It is stopped at
            // once so that the server process can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string clientFolder = Directory.CreateTempSubdirectory("UsefulRunestones.Client.").FullName;
            // The client's own file has no pins: what it shows comes from the server's settings.
            Directory.CreateDirectory(Path.Combine(clientFolder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(clientFolder, "BepInEx", "config", "UsefulRunestones.yml"), "localization:\n");

            using Process server = StartExample(example, "server " + port, Directory.CreateTempSubdirectory("UsefulRunestones.Server.").FullName, out StringBuilder serverOutput);
            // The client waits up to 200 × 50 ms = 10 s for the server to print "listening" before
            // it is started.
            for (int wait = 0; wait < 200 && !Read(serverOutput).Contains("listening"); wait++)
            {
                Thread.Sleep(50);
            }

            using Process client = StartExample(example, "client 127.0.0.1:" + port, clientFolder, out StringBuilder clientOutput);
            // The server takes at most one request a second, so the two touches are two seconds apart.
            client.StandardInput.Write("wait 1\nrunestone 100 100\nwait 2\nrunestone 110 105\nwait 1\n");
            // Closing input ends the command script. The client is given 60 s to exit, and the
            // server is then closed the same way and given 10 s.
            client.StandardInput.Close();
            bool clientEnded = client.WaitForExit(60000);
            server.StandardInput.Close();
            server.WaitForExit(10000);

            Assert.True(clientEnded);

            string output = Read(clientOutput);
            Assert.Contains("Loaded UsefulRunestones YAML from server sync", output);
            // The first touch at (100, 100) shows whichever of the two locations the server
            // resolved. The second touch, at (110, 105), reports that the pin is already on the
            // map.
            Assert.Matches(@"\[Pin\] added: (Standing stones|CombatRuin01)", output);
            Assert.Contains("[Pin] already on the map", output);
        }

        private static string Read(StringBuilder output)
        {
            // OutputDataReceived runs on another thread and appends to the same builder, so reads
            // take the same lock.
            lock (output)
            {
                return output.ToString();
            }
        }

        private static Process StartExample(string example, string arguments, string folder, out StringBuilder output)
        {
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", "\"" + example + "\" " + arguments)
                {
                    WorkingDirectory = folder,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };
            // An out parameter cannot be captured by a lambda, so the builder is also held in a
            // local for the handler.
            StringBuilder lines = output = new StringBuilder();
            process.OutputDataReceived += (sender, line) =>
            {
                lock (lines)
                {
                    // At the end of the stream Data is null, and AppendLine(null) adds only a line
                    // break.
                    lines.AppendLine(line.Data);
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }
    }
}
