/*
 * Declares the members client types share: server address and port, the socket, reconnect
 * counters, and the connect, reconnect, heartbeat, packet and keep-alive entry points.
 */
namespace Cytanor.Com
{
    /// <summary>
    /// What BaseUtil.Client and BaseUtil.UI.ClientForm both offer.
    /// </summary>
    public interface IClient
    {
        int maxReconnectCount { get; }
        int reconnectCount { get; }
        string serverAddress { get; }
        int serverPort { get; }
        Tcp.ClientSocket socket { get; }

        void BeginConnect();
        void DoReconnect();
        void OnConnect();
        void OnFailConnect();
        void OnHeartBeat(MxTimer timer);
        void OnDoPacket(byte[] data);
        void SendKeepAlivePacket();
        void Dispose();
    }
}
