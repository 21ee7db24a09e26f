using System.Linq;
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
                m_keepAliveTimer.delay = heartBeatPeriod;
                m_keepAliveTimer.period = heartBeatPeriod;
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
                Assert.Equal(PK_KEEPALIVE.CMD, new PacketNew(packet.Item2).cmd);
                Assert.True(server.packets.TryTake(out _, 5000), "no second heartbeat");
                client.socket.Close();
            }
        }
    }
}
