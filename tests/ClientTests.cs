/*
 * Tests Client against loopback peers. A connected client sends keep-alive packets by itself on a
 * shortened timer. Incoming packets go to the handler registered for their command, while a packet
 * with no handler is logged as an error. A client with nothing to connect to retries a limited
 * number of times before OnFailConnect runs. TableClient counts every connect attempt and signals
 * failure through an event.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cytanor.Com.BaseUtil;
using Cytanor.Com.Packet;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class ClientTests
    {
        class HeartBeatClient : Client
        {
            public HeartBeatClient(int port, int heartBeatPeriod) : base("127.0.0.1", port)
            {
                // Shortening both the first delay and the period makes two heartbeats arrive well
                // inside the five-second waits.
                m_keepAliveTimer.delay = heartBeatPeriod;
                m_keepAliveTimer.period = heartBeatPeriod;
            }
        }

        class TableClient : Client
        {
            public readonly BlockingCollection<PK_NOTIFY_KICKOUT> kicks = new BlockingCollection<PK_NOTIFY_KICKOUT>();
            public readonly ManualResetEventSlim failed = new ManualResetEventSlim();
            /// <summary>
            /// Counted with Interlocked because reconnects may run on threads other than the
            /// test's.
            /// </summary>
            public int connects;

            public TableClient(int port, int maxReconnects) : base("127.0.0.1", port)
            {
                maxReconnectCount = maxReconnects;
                AddHandler(PK_NOTIFY_KICKOUT.CMD, bytes => kicks.Add(new PK_NOTIFY_KICKOUT(bytes)));
            }

            public override void BeginConnect()
            {
                Interlocked.Increment(ref connects);
                base.BeginConnect();
            }

            public override void DoReconnect()
            {
                Interlocked.Increment(ref connects);
                base.DoReconnect();
            }

            /// <summary>
            /// Does not call base.OnFailConnect; it only signals the test.
            /// </summary>
            public override void OnFailConnect()
            {
                failed.Set();
            }
        }

        public ClientTests()
        {
            TestSettings.Use();
        }

        [Fact]
        public void ConnectedClientSendsKeepAliveOnItsOwn()
        {
            using (var server = new Server())
            using (var client = new HeartBeatClient(server.port, 200))
            {
                client.BeginConnect();
                Assert.True(server.packets.TryTake(out var packet, 5000), "no heartbeat");
                // Item2 holds the packet bytes of each entry the server recorded.
                Assert.Equal(PK_KEEPALIVE.CMD, new PacketNew(packet.Item2).cmd);
                Assert.True(server.packets.TryTake(out _, 5000), "no second heartbeat");
                client.socket.Close();
            }
        }

        [Fact]
        public void HandsEachPacketToItsHandlerAndLogsAnUnknownOne()
        {
            var lines = new ConcurrentQueue<string>();
            EventHandler<LogEventArgs> onLog = (s, e) => lines.Enqueue(e.message);
            // Log.OnLog is static, so the handler is removed in finally to keep other tests from
            // feeding this queue.
            Log.OnLog += onLog;
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                using (var client = new TableClient(((IPEndPoint)server.LocalEndpoint).Port, -1))
                {
                    client.BeginConnect();
                    using (var peer = server.AcceptTcpClient())
                    {
                        var info = new PK_CLIENT_INFO { reserved = new byte[8], nickname = "ally" };
                        var kick = new PK_NOTIFY_KICKOUT { reason = PK_NOTIFY_KICKOUT.Reason.Operator };
                        // TableClient has no handler for PK_CLIENT_INFO, so that packet must be
                        // logged and skipped while the kickout behind it still reaches its
                        // handler.
                        peer.GetStream().Write(info.ToBytes(), 0, (int)info.size);
                        peer.GetStream().Write(kick.ToBytes(), 0, (int)kick.size);

                        Assert.True(client.kicks.TryTake(out var got, 5000), "no kickout");
                        Assert.Equal(PK_NOTIFY_KICKOUT.Reason.Operator, got.reason);
                        Assert.Contains("[Error] Receive unauthorized packet: " + info.GetHeaderInfo(), lines);
                    }
                    client.socket.Close();
                }
            }
            finally
            {
                Log.OnLog -= onLog;
                server.Stop();
            }
        }

        [Fact]
        public void ReconnectsUpToMaxReconnectCountThenFails()
        {
            // Server.FreePort gives a port nothing listens on, so every attempt fails.
            using (var client = new TableClient(Server.FreePort(), 2))
            {
                client.BeginConnect();
                Assert.True(client.failed.Wait(10000), "no OnFailConnect");
                // The first connect and two reconnects, then the failure that calls OnFailConnect.
                Assert.Equal(4, client.connects);
                // With a limit of 2, reconnectCount ends at 3, one past maxReconnectCount, by the
                // time the failure is reported.
                Assert.Equal(3, client.reconnectCount);
            }
        }
    }
}
