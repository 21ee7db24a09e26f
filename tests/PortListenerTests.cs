/*
 * Runs a real PortListener on loopback and checks its connect, disconnect and packet reports,
 * idle-client handling, rebuilding of packets split across TCP writes, and Stop and Dispose.
 * Server hands the listener three callbacks that push into blocking collections, and tests take
 * from them with timeouts, so a report that never comes fails instead of hanging, and a short take
 * that must fail catches an extra report. Server.Connect waits for the connect report, so a test
 * goes on only once the listener has accepted the client.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cytanor.Com.Packet;
using Cytanor.Com.Tcp;
using Xunit;

namespace Cytanor.Com.Tests
{
    /// <summary>
    /// A PortListener on a free loopback port, with what it reports kept in queues.
    /// </summary>
    public sealed class Server : IDisposable
    {
        public readonly BlockingCollection<IPAddress> connects = new BlockingCollection<IPAddress>();
        public readonly BlockingCollection<C.CLIENT_DISCONNECT_FLAG> disconnects = new BlockingCollection<C.CLIENT_DISCONNECT_FLAG>();
        public readonly BlockingCollection<Tuple<TcpClient, byte[]>> packets = new BlockingCollection<Tuple<TcpClient, byte[]>>();
        public readonly PortListener listener;
        public readonly int port;

        /// <summary>
        /// A port of 0 means a free one is picked; DisposeFreesThePort passes a known one to bind
        /// it again.
        /// </summary>
        public Server(int idleCheckingPeriod = 20000, int port = 0)
        {
            this.port = port == 0 ? FreePort() : port;
            // The packet callback's sender is the TcpClient the bytes came from.
            listener = new PortListener(this.port,
                (s, e) => connects.Add(e.address),
                (s, e) => disconnects.Add(e.flag),
                (s, e) => packets.Add(Tuple.Create((TcpClient)s, e.buffer)));
            // Set before Start, so the listener has the idle period from its first check.
            listener.idleCheckingPeriod = idleCheckingPeriod;
            // Started off xunit's synchronization context, which would wait for the accept loop
            // (an async void method) to end before it ends the test.
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            listener.Start();
            // The previous context goes back right after Start, so only the listener's start runs
            // without it.
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>
        /// A loopback port that the OS picked and that nothing listens on now.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int free = ((IPEndPoint)probe.LocalEndpoint).Port;
            // The probe is stopped at once so the listener can bind the port it found.
            probe.Stop();
            return free;
        }

        public TcpClient Connect()
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            // Waits up to 5 s for the listener to report the accepted client.
            Assert.True(connects.TryTake(out var address, 5000), "no connect reported");
            Assert.Equal(IPAddress.Loopback, address);
            return client;
        }

        public void Dispose()
        {
            listener.Dispose();
        }
    }

    public class PortListenerTests
    {
        [Fact]
        public void IdleClientIsDisconnectedOnceAndTheServerGoesOn()
        {
            using (var server = new Server(idleCheckingPeriod: 500))
            using (var client = server.Connect())
            {
                // With a 500 check period, the client that sends nothing is dropped and reported
                // with idleSocket.
                Assert.True(server.disconnects.TryTake(out var flag, 5000), "no idle disconnect");
                Assert.Equal(C.CLIENT_DISCONNECT_FLAG.idleSocket, flag);
                // 1500 covers three more check periods, so a second report for the same client
                // would show up here.
                Assert.False(server.disconnects.TryTake(out _, 1500), "disconnect reported twice");

                using (var second = server.Connect())
                {
                    // The second client is accepted and then idles too; Read returns 0 once the
                    // server closes it, which shows the idle check keeps running after its first
                    // drop.
                    Assert.Equal(0, second.GetStream().Read(new byte[1], 0, 1));
                }
            }
        }

        [Fact]
        public void ClientClosingItsEndIsReported()
        {
            using (var server = new Server())
            {
                // Closing from the client side is expected to be reported once, with the
                // serverClosed flag.
                server.Connect().Close();
                Assert.True(server.disconnects.TryTake(out var flag, 5000), "no disconnect");
                Assert.Equal(C.CLIENT_DISCONNECT_FLAG.serverClosed, flag);
                Assert.False(server.disconnects.TryTake(out _, 500), "disconnect reported twice");
            }
        }

        [Fact]
        public void PacketSplitAfterItsHeaderArrivesWhole()
        {
            using (var server = new Server())
            using (var client = server.Connect())
            {
                var login = new PK_CLIENT_LOGIN { name = "alice", sig = new byte[16], ver = 7 };
                var bytes = login.ToBytes();
                var stream = client.GetStream();
                // The header goes out alone and the rest half a second later; the listener must
                // wait for the whole packet.
                stream.Write(bytes, 0, PacketNew.headerSize);
                Thread.Sleep(500);
                stream.Write(bytes, PacketNew.headerSize, (int)login.size - PacketNew.headerSize);

                Assert.True(server.packets.TryTake(out var packet, 5000), "no packet");
                // The reported buffer is exactly one packet long.
                Assert.Equal((int)login.size, packet.Item2.Length);
                var read = new PK_CLIENT_LOGIN(packet.Item2);
                Assert.Equal("alice", read.name);
                Assert.Equal(7u, read.ver);
                Assert.False(server.packets.TryTake(out _, 200));
            }
        }

        [Fact]
        public void EveryWholePacketOfAReadIsReportedInOrder()
        {
            using (var server = new Server())
            using (var client = server.Connect())
            {
                var names = new[] { "alice", "bob", "carol" };
                var bytes = new byte[0];
                foreach (var name in names)
                {
                    var login = new PK_CLIENT_LOGIN { name = name, sig = new byte[16], ver = 7 };
                    var packet = login.ToBytes();
                    // Each packet is cut to its size so that the three lie back to back with no
                    // gap.
                    Array.Resize(ref packet, (int)login.size);
                    bytes = bytes.Concat(packet).ToArray();
                }
                // The split lands 20 bytes into the second packet, so the first write carries one
                // whole packet and part of the next.
                int split = bytes.Length / 3 + 20;
                var stream = client.GetStream();
                stream.Write(bytes, 0, split);
                Thread.Sleep(500);
                stream.Write(bytes, split, bytes.Length - split);

                foreach (var name in names)
                {
                    Assert.True(server.packets.TryTake(out var packet, 5000), "no packet for " + name);
                    // The three logins share one size, so each report must be exactly a third of
                    // the bytes, in send order.
                    Assert.Equal(bytes.Length / 3, packet.Item2.Length);
                    Assert.Equal(name, new PK_CLIENT_LOGIN(packet.Item2).name);
                }
                Assert.False(server.packets.TryTake(out _, 200));
            }
        }

        [Fact]
        public void StopEndsTheClientsAndAListenerOnABusyPortIsNotRunning()
        {
            using (var server = new Server())
            using (var client = server.Connect())
            using (var busy = new PortListener(server.port, null, null, null))
            {
                // A second listener on a taken port is expected to report isRunning as false
                // rather than throw.
                busy.Start();
                Assert.False(busy.isRunning);

                // After Stop, the client that was already accepted must be disconnected too; the
                // test writes a keep-alive and expects a serverClosed report.
                server.listener.Stop();
                var keepAlive = new PK_KEEPALIVE().ToBytes();
                client.GetStream().Write(keepAlive, 0, keepAlive.Length);
                Assert.True(server.disconnects.TryTake(out var flag, 5000), "the client outlived Stop");
                Assert.Equal(C.CLIENT_DISCONNECT_FLAG.serverClosed, flag);
            }
        }

        [Fact]
        public void DisposeFreesThePort()
        {
            var server = new Server();
            server.Dispose();
            // After Dispose nothing listens on the port, so connecting to it is refused.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, server.port));

            // A new listener can bind the same port, showing that Dispose released it.
            using (var again = new Server(port: server.port))
            using (again.Connect())
            {
            }
        }
    }
}
