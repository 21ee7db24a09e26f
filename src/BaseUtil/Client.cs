/*
 * Base TCP client that owns one Tcp.ClientSocket, wires that socket's connect, packet and
 * connect-failure callbacks to its own virtual methods, and passes each received packet to a
 * handler looked up by the packet's command id. BeginConnect starts a connection attempt. Each
 * failed attempt re-enters DoReconnect until the configured retry limit is reached. A successful
 * connect resets the retry counter and starts a keep-alive timer, which sends pings while the
 * socket stays connected.
 */
#define DEBUG_PACKET

using System;
using System.Collections.Generic;

namespace Cytanor.Com.BaseUtil
{
	#region Client Class
	public class Client : IClient, IDisposable
    {
		/// <summary>
		/// Handlers receive the full raw packet bytes, not the parsed PacketNew.
		/// </summary>
		protected delegate void PacketHandler(byte[] bytes);

        /// <summary>
        /// 패킷 핸들러 Map
        /// </summary>
        protected Dictionary<uint, Client.PacketHandler> m_packetHandlerMap;
		protected MxTimer m_keepAliveTimer;

		public int maxReconnectCount				{ get; protected set; }
		public int reconnectCount					{ get; protected set; }
		public string serverAddress					{ get; protected set; }
		public int serverPort						{ get; protected set; }
        public Tcp.ClientSocket socket              { get; protected set; }

		public Client(string address, int port) : this()
		{
			InitSocket(address, port);
		}

		public Client(Tcp.ClientSocket in_socket) : this()
		{
			InitSocket(in_socket);
		}

		/// <summary>
		/// The other two constructors chain here first, so a socket for the configured address is
		/// always built and then replaced by their own InitSocket call; overrides of
		/// ReadAppSettings run before a subclass constructor body.
		/// </summary>
		public Client()
		{
            m_packetHandlerMap = new Dictionary<uint, PacketHandler>();
			reconnectCount     = 0;
            // Only OnConnect starts the timer; creating it here does not.
            m_keepAliveTimer   = new MxTimer(OnHeartBeat, 10000, 10000);

			ReadAppSettings();
			InitSocket(serverAddress, serverPort);
		}
		
		protected virtual void Dispose(bool disposing) 
		{
			if (m_keepAliveTimer != null)
				m_keepAliveTimer.Dispose();

			if (socket != null)
			{
				// The InitSocket methods assign these delegates with =, so removing the same
				// method groups detaches this client.
				socket.onFailConnect -= DoReconnect;
				socket.onDoPacket    -= OnDoPacket;
				socket.onConnect     -= OnConnect;
			}
		}
		
		public void Dispose()
		{
		  // Dispose of unmanaged resources.
		  Dispose(true);
		  // Suppress finalization.
		  GC.SuppressFinalize(this);
		}
		
		protected void AddHandler(uint CMD, PacketHandler handler)
		{
			// Dictionary.Add throws on a duplicate command id, so each command has at most one
			// handler.
			m_packetHandlerMap.Add(CMD, handler);
		}

		protected void RemoveHandler(uint CMD, PacketHandler handler)
		{
			// Removal is by command id alone; the handler argument is not used.
			m_packetHandlerMap.Remove(CMD);
		}

		protected void ClearHandler()
		{
			m_packetHandlerMap.Clear();
		}

		protected virtual void InitSocket(string address, int port)
		{
			serverAddress = address;
			serverPort    = port;

			InitSocket();
		}

		protected virtual void InitSocket(Tcp.ClientSocket in_socket)
		{
			socket = in_socket;
			socket.onConnect     = OnConnect;
			socket.onDoPacket    = OnDoPacket;
			socket.onFailConnect = DoReconnect;

			// The socket's own endpoint overwrites the address and port read from settings.
			serverAddress = socket.hostEndPoint.Address.ToString();
			serverPort    = socket.hostEndPoint.Port;
		}

        protected virtual void InitSocket()
        {
            socket = new Tcp.ClientSocket(serverAddress, serverPort);
            socket.onConnect = OnConnect;
            socket.onDoPacket = OnDoPacket;
            socket.onFailConnect = DoReconnect;
        }

		#region Read Settings
		protected virtual void ReadAppSettings()
		{
			serverAddress   = Config.Get<string>("serverAddress", "127.0.0.1");
			serverPort      = Config.Get<int>("serverPort", 100);
			// A value of -1 means reconnecting never gives up.
			maxReconnectCount = Config.Get<int>("maxReconnectCount", -1);
		}
		#endregion

		#region Connect
		public virtual void BeginConnect()
		{
			reconnectCount = 0;

			socket.BeginConnect();
			Log.Print("Begin connect to server");
		}

		public virtual void DoReconnect()
		{
			// The check uses the count before the increment. With a limit of 3, failures at counts
			// 0, 1 and 2 retry; the fourth failure sees 3 >= 3 and calls OnFailConnect.
			if (reconnectCount++ >= maxReconnectCount && maxReconnectCount != -1)
			{
                OnFailConnect();
                return;
            }
			
            Log.Print("Reconnecting to server...{0}", reconnectCount);
            socket.BeginConnect();
		}

		public virtual void OnConnect()
		{
			// The reset gives a later drop a full retry budget again.
			reconnectCount = 0;
			m_keepAliveTimer.Start();
			Log.Print("Server connected.");
		}

		public virtual void OnFailConnect()
		{
			Log.Print("Connection fail.");
		}

		public virtual void OnHeartBeat(MxTimer timer)
		{
			if (socket != null && socket.connected)
				SendKeepAlivePacket();
			else
				timer.Stop();
		}
		#endregion

		#region Packet Processing		
		public virtual void OnDoPacket(byte[] data)
		{
			PacketNew t_packet = new PacketNew(data);

            if (m_packetHandlerMap.ContainsKey(t_packet.cmd))
            {
                // A command registered with a null handler is dropped silently, without the
                // unauthorized-packet error.
                if (m_packetHandlerMap[t_packet.cmd] == null)
                    return;

                // Handler exceptions are logged and swallowed here, so they do not propagate back
                // into the socket's packet callback.
                try
                {
                    Log.DebugPrint(m_packetHandlerMap[t_packet.cmd].Method.Name);
                    m_packetHandlerMap[t_packet.cmd](data);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
            else
            {
                Log.Error(string.Format("Receive unauthorized packet: {0}", t_packet.GetHeaderInfo()));
            }
		}

        /// <summary>
        /// 연결 유지용
        /// </summary>
        public virtual void SendKeepAlivePacket()
        {
            Packet.PK_KEEPALIVE t_ping = new Packet.PK_KEEPALIVE();
            socket.Send(t_ping);
        }
#endregion
	}
	#endregion
}
