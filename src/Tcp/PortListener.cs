/*
 * Accepts TCP clients on one port across all local interfaces, reads each client's bytes
 * asynchronously, cuts them into packets and reports connect, data and disconnect through events.
 * Start creates a cancellation source and launches the accept loop. Each accepted client gets a
 * source linked to that one, plus its own read loop and idle timer, so Stop reaches the accept
 * loop and every client. Bytes that do not yet form a whole packet wait in a per-client
 * ClientSendBuffer, kept in a concurrent dictionary keyed by the TcpClient. DisconnectClient
 * raises the disconnect event, drops that buffer and closes the socket; it is reached when a read
 * ends or fails, on idle timeout, or from outside callers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cytanor.Com.Tcp
{
    public class PortListener : IDisposable
    {
        public delegate void OnClientDisconnectCallBack(TcpClient socket, C.CLIENT_DISCONNECT_FLAG flag);
        public delegate void OnClientSendDataCallBack(TcpClient socket, byte[] buffer);

        private int m_port;
        private int m_bufferSize;
        private TcpListener m_listener;
        private CancellationTokenSource m_cts;
        /// <summary>
        /// Holds each client's leftover bytes. An entry is created on the client's first data in
        /// HandlerBuffer and removed in DisconnectClient.
        /// </summary>
        private ConcurrentDictionary<TcpClient, ClientSendBuffer> m_clientBuffer;

        /// <summary>
        /// Read once when a client's read loop starts, so a change applies only to clients accepted
        /// afterwards. It is used as both the timer's due time and its period, and defaults to
        /// 20000.
        /// </summary>
        public int idleCheckingPeriod
        { 
            get;
            set; 
        }

        public int bufferSize
        {
            get
            {
                return m_bufferSize;
            }
        }

        public bool isRunning
        {
            get
            {
                // False before the first Start, because the source is still null, and false after
                // Stop or a failed Start, because both cancel the source.
                return m_cts != null && !m_cts.IsCancellationRequested;
            }
        }

        public int port
        {
            get
            {
                return m_port;
            }
            private set
            {
                m_port = value;
            }
        }

        public event EventHandler<ConnectEventArgs> OnClientConnected;
        public event EventHandler<DisconnectEventArgs> OnClientDisconnected;
        public event EventHandler<SendEventArgs> OnClientSendData;

        public static string GetClientAddress(TcpClient socket)
        {
            // Returns only the remote IP address as text, without the port.
            return ((IPEndPoint)socket.Client.RemoteEndPoint).Address.ToString();
        }
        /// <param name="in_port">소켓 포트번호</param>
        /// <param name="in_bufferSize">버퍼 사이즈</param>
        /// <param name="in_onClientConnected">Connect 콜백 이벤트</param>
        /// <param name="in_onClientDisconnected">Disconnect 콜백 이벤트</param>
        /// <param name="in_onClientSendData">Send 콜백 이벤트</param>
        public PortListener(int in_port, int in_bufferSize, EventHandler<ConnectEventArgs> in_onClientConnected, EventHandler<DisconnectEventArgs> in_onClientDisconnected, EventHandler<SendEventArgs> in_onClientSendData)
        {
            m_port = in_port;
            m_bufferSize = in_bufferSize;

            this.OnClientConnected += in_onClientConnected;
            this.OnClientDisconnected += in_onClientDisconnected;
            this.OnClientSendData += in_onClientSendData;

            // The port is not opened until Start calls m_listener.Start.
            m_listener = new TcpListener(IPAddress.Any, m_port);
            idleCheckingPeriod = 20000;
            m_clientBuffer = new ConcurrentDictionary<TcpClient, ClientSendBuffer>();
        }
        /// <param name="in_port">소켓 포트번호</param>
        /// <param name="in_onClientConnected">Connect 콜백 이벤트</param>
        /// <param name="in_onClientDisconnected">Disconnect 콜백 이벤트</param>
        /// <param name="in_onClientSendData">Send 콜백 이벤트</param>
        public PortListener(int in_port, EventHandler<ConnectEventArgs> in_onClientConnected, EventHandler<DisconnectEventArgs> in_onClientDisconnected, EventHandler<SendEventArgs> in_onClientSendData) : this(in_port, 1024, in_onClientConnected, in_onClientDisconnected, in_onClientSendData)
        {
        }

        ~PortListener()
        {
            // Runs only when Dispose was never called. It still stops the listener but leaves
            // m_cts undisposed.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Runs on both paths, so the listener and every client's linked source are cancelled
            // before anything is disposed.
            Stop();

            if (disposing)
            {
                if (m_cts != null)
                {
                    m_cts.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);

            System.GC.SuppressFinalize(this);
        }

        public void Start()
        {
            try
            {
                // A fresh source is created on each Start. It is the parent of every client's
                // linked source, so cancelling it reaches all clients.
                m_cts = new CancellationTokenSource();

                m_listener.Start();
                // Not awaited: the method is async void, so errors inside the accept loop are
                // logged there and never reach Start's caller.
                StartListenForClientsAsync(m_cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A listener that could not start is not running.
                m_cts.Cancel();
                Log.Exception(ex);
            }
        }
        public void Stop()
        {
            if (m_cts != null)
            {
                m_cts.Cancel();
            }
            // Stopping the listener is what ends a pending AcceptTcpClientAsync; the accept loop
            // checks the token only between accepts.
            m_listener.Stop();
        }

        private async void StartListenForClientsAsync(CancellationToken cts)
        {
            try
            {
                while (cts.IsCancellationRequested == false)
                {
                    TcpClient socket = await m_listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // The client's source lives as long as its reads, so that Stop cancels them;
                    // the client's handler disposes it.
                    var cts_client = CancellationTokenSource.CreateLinkedTokenSource(cts);
                    // Not awaited, so the loop goes straight back to accepting. Because reads are
                    // already running, data events can arrive before the connect event below.
                    StartHandleClientCommAsync(socket, cts_client);
                    IPAddress addr = AddressConverter.GetIPAddress(socket);
                    if (OnClientConnected != null)
                        OnClientConnected(socket, new ConnectEventArgs(addr));
                }

                // Reached only when cancellation is seen between two accepts.
                if (m_listener != null)
                    m_listener.Stop();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        private async void StartHandleClientCommAsync(TcpClient socket, CancellationTokenSource cts_client)
        {
            var cts = cts_client.Token;
            var stream = socket.GetStream();
            // Sized by bufferSize, which is 1024 through the shorter constructor, and reused for
            // every read of this client.
            var buffer = new Byte[bufferSize];
            // OnIdleForTooLong casts the timer's stateObject back to a TcpClient, so the socket is
            // passed to Start here.
            var timer = new MxTimer(OnIdleForTooLong, idleCheckingPeriod, idleCheckingPeriod);
            timer.Start(socket);
            try
            {
                while (cts.IsCancellationRequested == false && socket != null && socket.Connected)
                {
                    int byteRead = await stream.ReadAsync(buffer, 0, buffer.Length, cts).ConfigureAwait(false);
                    // A read of zero bytes means the peer closed its side; leaving the loop leads
                    // to a disconnect with serverClosed.
                    if (byteRead == 0) break;
                    timer.Start();
                    if (byteRead != 0 && OnClientSendData != null && socket != null)
                    {
                        HandlerBuffer(socket, buffer, byteRead);
                    }
                }

                // Reached after a zero-byte read, cancellation or a lost connection.
                // DisconnectClient returns at once if the socket is no longer connected.
                DisconnectClient(socket, C.CLIENT_DISCONNECT_FLAG.serverClosed);
            }
            catch (IOException)
            {
                // A read that fails with IOException is reported with logOut instead of
                // serverClosed.
                DisconnectClient(socket, C.CLIENT_DISCONNECT_FLAG.logOut);
            }
            catch (ObjectDisposedException)
            {

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                // The idle check ends with the client's reads.
                timer.Dispose();
                // Disposing the linked source detaches it from the listener's source.
                cts_client.Dispose();
            }
        }

        private void OnIdleForTooLong(MxTimer timer)
        {
            timer.Stop();
            TcpClient socket = (TcpClient)timer.stateObject;
            // Socket.Connected reflects the last socket operation, so a peer that went silent
            // without closing still counts as connected and is closed here with idleSocket.
            if (socket != null && socket.Client.Connected == true)
            {
                DisconnectClient(socket, C.CLIENT_DISCONNECT_FLAG.idleSocket);
            }
            // Clears only the parameter; the timer is disposed in the read loop's finally once the
            // closed socket ends that loop.
            timer = null;
        }

        private void HandlerBuffer(TcpClient socket, byte[] writeData, int byteSize)
        {
            var clientBuffer = m_clientBuffer.GetOrAdd(socket, new ClientSendBuffer());
            // Trims the copy to the bytes actually read: a 1024-byte buffer holding 300 read bytes
            // gives a 300-byte array.
            Array.Resize(ref writeData, byteSize);
            clientBuffer.Write(writeData);

            // Every whole packet is handed on in order; the bytes after the last one wait for more.
            while (clientBuffer.ms.Length >= PacketNew.headerSize)
            {
                var writeBuffer = clientBuffer.ms.ToArray();
                var convert = new PacketNew(writeBuffer);
                // convert.size counts the whole packet, header included, from the buffer's start.
                // With 10 bytes buffered and a header saying 14, the loop stops and waits for more
                // data.
                if (convert.size > writeBuffer.Length) break;
                Log.Print("packet size: {0}", convert.size);
                // At least a header is taken, so a header whose size is 0 cannot stop the loop.
                int used = Math.Max((int)convert.size, PacketNew.headerSize);
                // Reset, then write back the tail. With 30 bytes buffered and a 20-byte packet,
                // the last 10 bytes become the start of the new buffer.
                clientBuffer.Reset();
                clientBuffer.bw.Write(writeBuffer, used, writeBuffer.Length - used);
                // Cuts the copy to exactly one packet; a size of 0 yields an empty array.
                Array.Resize(ref writeBuffer, (int)convert.size);
                // Invoked without a null check because the read loop checks OnClientSendData
                // before calling HandlerBuffer.
                OnClientSendData(socket, new SendEventArgs(writeBuffer));
            }
        }

        public void DisconnectClient(TcpClient socket, C.CLIENT_DISCONNECT_FLAG flag)
        {
            // A socket that is missing, or is already closed or disconnected, leaves here, so
            // later calls for a closed client do nothing more.
            if (socket == null || socket.Client == null || !socket.Client.Connected) return;
            IPAddress addr = AddressConverter.GetIPAddress(socket);
            if (OnClientDisconnected != null)
            {
                // Raised before the socket closes, so handlers still see it connected and get its
                // address.
                OnClientDisconnected(socket, new DisconnectEventArgs(flag, addr));
            }
            ClientSendBuffer removeClient;
            m_clientBuffer.TryRemove(socket, out removeClient);
            socket.Close();
            socket = null;
            if (removeClient != null)
            {
                removeClient.Dispose();
            }
        }
    }
}
