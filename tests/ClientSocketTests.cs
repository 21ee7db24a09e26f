/*
 * Tests ClientSocket against a real loopback peer. Link wires the socket's callbacks to a queue of
 * received packets and a failure event, then connects. It also accepts the server end, so tests
 * can write raw bytes to the socket and read what it sends. The cases cover a packet split across
 * writes, two packets in one write, sending, a dropped peer, IPv6, a connect timeout and headers
 * with an unusable size.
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
    /// A ClientSocket and the server end of its link, on a free loopback port.
    /// </summary>
    public sealed class Link : IDisposable
    {
        public readonly TcpListener listener;
        public readonly ClientSocket socket;
        /// <summary>
        /// Filled by onDoPacket; TryTake with a timeout lets a test wait for the next whole packet.
        /// </summary>
        public readonly BlockingCollection<byte[]> packets = new BlockingCollection<byte[]>();
        public readonly ManualResetEventSlim failed = new ManualResetEventSlim();
        public TcpClient peer;

        public Link(int bufferSize = 0x20000, IPAddress address = null)
        {
            TestSettings.Use();
            listener = new TcpListener(address ?? IPAddress.Loopback, 0);
            listener.Start();
            socket = new ClientSocket((IPEndPoint)listener.LocalEndpoint, bufferSize, 1000);
            var connected = new ManualResetEventSlim();
            // All three callbacks are set before BeginConnect, so an early connect or failure is
            // not missed.
            socket.onConnect = () => connected.Set();
            socket.onDoPacket = bytes => packets.Add(bytes);
            socket.onFailConnect = () => failed.Set();
            socket.BeginConnect();
            Assert.True(connected.Wait(5000), "no connect");
            // Accepted only after the client reports the connect; the listener holds the pending
            // connection until then.
            peer = listener.AcceptTcpClient();
        }

        public void Write(byte[] bytes, int offset, int count)
        {
            peer.GetStream().Write(bytes, offset, count);
        }

        public void Dispose()
        {
            socket.Dispose();
            peer.Close();
            listener.Stop();
        }
    }

    public class ClientSocketTests
    {
        [Fact]
        public void ReceivesWholePacketsSendsAndReportsADroppedLink()
        {
            using (var link = new Link())
            {
                var login = new PK_CLIENT_LOGIN { name = "alice", sig = new byte[16], ver = 7 };
                var bytes = login.ToBytes();
                link.Write(bytes, 0, PacketNew.headerSize);
                // The pause makes the header arrive on its own, so the socket must hold it until
                // the body follows.
                Thread.Sleep(200);
                // One write carries the end of the login and only the header of a keep-alive. It
                // must still yield two packets, so a keep-alive with nothing past its header is
                // whole.
                var rest = bytes.Skip(PacketNew.headerSize).Take((int)login.size - PacketNew.headerSize).Concat(new PK_KEEPALIVE().ToBytes().Take(PacketNew.headerSize)).ToArray();
                link.Write(rest, 0, rest.Length);

                Assert.True(link.packets.TryTake(out var first, 5000));
                Assert.Equal(("alice", 7u), (new PK_CLIENT_LOGIN(first).name, new PK_CLIENT_LOGIN(first).ver));
                Assert.True(link.packets.TryTake(out var second, 5000));
                Assert.Equal(PK_KEEPALIVE.CMD, new PacketNew(second).cmd);

                link.socket.Send(new PK_CLIENT_RESULT { cmdRequest = PK_CLIENT_LOGIN.CMD, code = C.ERR.ok });
                var sent = new byte[PacketNew.headerSize + 8];
                // Read may return fewer bytes than asked, so it loops until the header and eight
                // body bytes are in.
                for (int got = 0; got < sent.Length;) got += link.peer.GetStream().Read(sent, got, sent.Length - got);
                Assert.Equal(PK_CLIENT_LOGIN.CMD, new PK_CLIENT_RESULT(sent).cmdRequest);

                link.peer.Close();
                // Closing the peer shows up as the server closing the link, reported through
                // onFailConnect.
                Assert.True(link.failed.Wait(5000), "the dropped link was not reported");
                Assert.Equal(ClientSocket.ErrorFlag.serverClosed, link.socket.flag);
            }
        }

        [Fact]
        public void ConnectsToAnIPv6Endpoint()
        {
            using (var link = new Link(address: IPAddress.IPv6Loopback))
            {
                Assert.True(link.socket.connected);
            }
        }

        [Fact]
        public void ConnectThatNeverCompletesIsReportedAsATimeout()
        {
            TestSettings.Use();
            using (var socket = new ClientSocket(new IPEndPoint(IPAddress.Loopback, Server.FreePort()), 1024, 300))
            {
                var failed = new ManualResetEventSlim();
                socket.onFailConnect = () => failed.Set();
                socket.BeginConnect();
                Assert.True(failed.Wait(5000));
                Assert.Equal(ClientSocket.ErrorFlag.timeout, socket.flag);
                Assert.False(socket.connected);
            }
        }

        [Fact]
        public void HeaderWithNoSizeOrASizePastTheBufferIsDropped()
        {
            using (var link = new Link(bufferSize: 1024))
            {
                var empty = new PacketNew(0x50001).ToBytes();
                // The first copy gets a size of zero and the second a size past the 1024-byte
                // buffer; only the third, unchanged header becomes a packet.
                var zero = empty.Take(PacketNew.headerSize).ToArray();
                zero[7] = 0;
                var tooLarge = empty.Take(PacketNew.headerSize).ToArray();
                tooLarge[6] = 0x08;
                link.Write(zero, 0, zero.Length);
                link.Write(tooLarge, 0, tooLarge.Length);
                link.Write(empty, 0, PacketNew.headerSize);

                Assert.True(link.packets.TryTake(out var packet, 5000));
                Assert.Equal((0x50001u, (uint)PacketNew.headerSize), (new PacketNew(packet).cmd, new PacketNew(packet).size));
                // Nothing else arrives within 300 ms, so neither bad header was held back as a
                // partial packet.
                Assert.False(link.packets.TryTake(out _, 300));
            }
        }
    }
}
