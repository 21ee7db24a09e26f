/*
 * Connects asynchronously to one TCP endpoint and reassembles length-prefixed packets from the
 * stream. Each receive asks for exactly the bytes still missing: first a header, then the rest of
 * the total size the header declares, after which the whole packet goes to onDoPacket. A timer
 * ends a connect attempt that does not finish within connectionTimeout, and a checker started
 * after connecting reports serverClosed once the connected probe turns false. Every failure goes
 * through OnFailConnect, which closes, records the ErrorFlag, logs and calls onFailConnect.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;


namespace Cytanor.Com.Tcp {
	public class ClientSocket : IDisposable {
	    public enum ErrorFlag {
	        noError = 0,
	        rejected = 1,
	        timeout = 2,
	        serverClosed = 3,
	        alreadyConnected = 4,
	    }

	    public static readonly int socketBufferSize = 0;
	    public static readonly int socketConnectionTimeout = 0;
		static ClientSocket()
		{
			ClientSocket.socketBufferSize = Config.Get<int>("socketBufferSize", 131072);
			// A configured value below 1024 makes the static constructor throw, so every later use
			// of the type fails with a TypeInitializationException.
			if (socketBufferSize < 1024)
			{
				throw new Exception("socketBufferSize must be larger than 1024. 131072 is recommented.");
			}
			// The default is 3000 milliseconds, MxTimer's unit.
			ClientSocket.socketConnectionTimeout = Config.Get<int>("socketConnectionTimeout", 3000);
		}

		public ClientSocket(string host) {
			IPEndPoint in_ipep = AddressConverter.GetIPEndPoint(host, false);
	        
	        InitClientSocket(in_ipep, socketBufferSize, socketConnectionTimeout);
		}
		public ClientSocket(string address, int port) : this(address, port, socketBufferSize, socketConnectionTimeout)
		{		
		}

		public ClientSocket(string address, int port, int in_bufferSize, int in_connectionTimeout)
		{
			IPAddress ip;
			IPEndPoint in_ipep;

			// A literal IP address is used directly; anything else, such as a host name, goes
			// through AddressConverter.
			if (!IPAddress.TryParse(address, out ip))
			{
				in_ipep = AddressConverter.GetIPEndPoint(address, port, false);
			}else
			{
				in_ipep = new IPEndPoint(ip, port);
			}

			InitClientSocket(in_ipep, in_bufferSize, in_connectionTimeout);
		}

		public ClientSocket(IPEndPoint in_hostEndPoint) : this(in_hostEndPoint, socketBufferSize, socketConnectionTimeout)
		{
		}

		public ClientSocket(IPEndPoint in_hostEndPoint, int in_bufferSize, int in_connectionTimeout)
		{
			InitClientSocket(in_hostEndPoint, in_bufferSize, in_connectionTimeout);
		}


		~ClientSocket() {
			this.Dispose(false);
		}
		public void Dispose()
		{
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Close runs on both paths, including the finalizer; the timers and socket are disposed
		/// only when disposing is true.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			Close();
			if (disposing)
			{
				if (this.m_timeOutTimer != null)
				{
					this.m_timeOutTimer.Dispose();
				}
				if (this.m_connectionChecker != null)
				{
					this.m_connectionChecker.Dispose();
				}
				if (this.m_socket != null)
				{
					this.m_socket.Dispose();
				}
			}
		}

	    /// <summary>
	    /// Every constructor ends here, so the 1024 minimum applies to explicit sizes too. The
	    /// stream's initial capacity is bufferSize, and the first read is sized to the header
	    /// alone. Both timers are created but not started: BeginConnect starts the timeout timer
	    /// and OnConnect starts the checker.
	    /// </summary>
	    private void InitClientSocket(IPEndPoint in_hostEndPoint, int in_bufferSize, int in_connectionTimeout) {
	        if (in_bufferSize < 1024) {
	            throw new Exception("Bufer size is too small");
	        }

	        this.bufferSize = in_bufferSize;
	        this.connectionTimeout = in_connectionTimeout;

	        this.m_flag = ErrorFlag.noError;
	        this.m_ms = new MemoryStream(bufferSize);
	        this.m_remainBytes = PacketNew.headerSize;
	        this.hostEndPoint = in_hostEndPoint;

	        this.m_connectionChecker = new MxTimer(OnCheckConnection, 1000, 1000);
	        this.m_timeOutTimer = new MxTimer(OnTimeOut, connectionTimeout, -1);
	    }

	    public void ResetBuffer() {
	        // SetLength(0) keeps the allocated capacity, so the next packet reuses the same
	        // buffer.
	        this.m_ms.SetLength(0);
	        this.m_remainBytes = PacketNew.headerSize;
	    }

	    public void SocketExceptionHandler(SocketException e) {
	        // Once the probe is false, socket errors pass without being logged.
	        if (!this.connected) {
	            return;
	        }
	        Log.Exception(e);
	    }

	    public void Close() {
			
			// Stopping the checker before disconnecting keeps it from seeing the dropped link and
			// reporting serverClosed after a deliberate close.
			if (m_connectionChecker != null && m_connectionChecker.isStart)
			{
				m_connectionChecker.Stop();
			}

			if (m_timeOutTimer != null  && m_timeOutTimer.isStart)
			{
				m_timeOutTimer.Stop();
			}

	        try {
	            if (this.connected) {
					// Disconnect(false) leaves the socket unusable for another connect, which is
					// why BeginConnect creates a fresh one.
					m_socket.Disconnect(false);
	            }
	        } catch (SocketException e) {
	            this.SocketExceptionHandler(e);
	        } catch (Exception e) {
	            Log.Exception(e);
	        }
	        
	    }

	    public void Send(PacketNew packet) {
			Send(packet.ToBytes(), (int)packet.size);
		}

	    public void Send(byte[] bytes, int size, int beginIndex = 0)
	    {
	        try {
	            // While not connected the bytes are dropped without any callback; otherwise
	            // completion goes to OnSend.
	            if (!this.connected) {
	                return;
	            }
				
	            m_socket.BeginSend(bytes, beginIndex, size, SocketFlags.None, this.OnSend, null);
	        } catch (SocketException e) {
	            this.SocketExceptionHandler(e);
	        } catch (Exception e) {
	            Log.Exception(e);
	        }
	      
	    }

	    public void BeginConnect() {
	        try {
	            if (this.connected) {
	                // OnFailConnect calls Close first, so this path also disconnects the
	                // connection that already exists.
	                this.OnFailConnect(ErrorFlag.alreadyConnected);
	                return;
	            }

				if (m_socket != null){
					m_socket.Dispose();	
				}

	            this.ResetBuffer();

	            this.m_flag = ErrorFlag.noError;
	            this.m_socket = new Socket(this.hostEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
										
				// Starting the timer before BeginConnect means an attempt that never completes
				// still ends in OnTimeOut.
				m_timeOutTimer.Start();
				
	            m_socket.BeginConnect(this.hostEndPoint, this.OnConnect, null);
	        } catch (SocketException e) {
	            this.SocketExceptionHandler(e);
	        } catch (Exception e) {
	            Log.Exception(e);
	        }
	    }

	    private void OnConnect(IAsyncResult ar) {
	        try {
	            if (!this.connected) {
	                return;
	            }
				
				// The timeout timer stops before the receive loop and the checker start, and
				// onConnect is called last.
				m_timeOutTimer.Stop();
				
	            m_socket.EndConnect(ar);

	            this.BeginReceive();

	            m_connectionChecker.Start();
				
	            if (this.onConnect != null) {
	                this.onConnect();
	            }
	        } catch (SocketException e) {
	            this.SocketExceptionHandler(e);
	        } catch (Exception e) {
	            Log.Exception(e);
	        }
	    }

	    private void OnFailConnect(ErrorFlag in_flag) {
	        this.Close();
	        this.m_flag = in_flag;

			switch (m_flag)
			{
				case ErrorFlag.rejected: {
					Log.Error("Connection is rejected by the server.");
					break;
				}
				case ErrorFlag.timeout: {
					Log.Error("Connection times out.");
					break;
				}
				case ErrorFlag.serverClosed: {
					Log.Error("Server discconnected");
					break;
				}
				case ErrorFlag.alreadyConnected: {
					Log.Error("Connection already existed.");
					break;
				}

			}

	        if (this.onFailConnect != null) {
	            this.onFailConnect();
	        }
	    }

	    private void BeginReceive() {
	        try {
	            if (!this.connected) {
	                return;
	            }
	            // The buffer is sized to the missing bytes, so a read never runs into the next
	            // packet. For a header of H bytes declaring size 100, the first read asks for H
	            // and the next for 100 minus H.
	            var buffer = new byte[m_remainBytes];
	            m_socket.BeginReceive(buffer, 0, (int)this.m_remainBytes, SocketFlags.None, this.OnReceive, buffer);
	        } catch (SocketException e) {
	            this.SocketExceptionHandler(e);
	        } catch (Exception e) {
	            Log.Exception(e);
	        }
	    }

	    private void OnReceive(IAsyncResult ar) {
	        try {
	            if (!this.connected) {
	                return;
	            }

	            // The buffer travels as the async state, so each completion writes exactly the
	            // array it posted.
	            var buffer = ((byte[])ar.AsyncState);
	            var cursor = m_socket.EndReceive(ar);
	            
	            m_ms.Write(buffer, 0, cursor);
	            // EndReceive can return fewer bytes than asked, and the shortfall is requested by
	            // the next BeginReceive. A zero-byte read on an orderly shutdown leaves the count
	            // unchanged, and the loop stops once connected turns false.
	            m_remainBytes -= cursor;

	            if (m_remainBytes == 0) {
	                this.Flush();
	            }

	            this.BeginReceive();
	        } catch (SocketException e) {
	            this.SocketExceptionHandler(e);
	        } catch (Exception e) {
	            Log.Exception(e);
	        }
	    }

	    /// <summary>
	    /// Runs each time the missing count reaches zero: first with only the header buffered, then
	    /// with the full packet. The declared size counts the header, so a size of 100 with H bytes
	    /// buffered asks for 100 minus H more.
	    /// </summary>
	    private void Flush() {
	        if (!this.connected) {
	            return;
	        }

	        byte[] bytes = m_ms.GetBuffer();
	        PacketNew header = new PacketNew(bytes);

			if (header.size == 0) {
				Log.Error("zero packet size: {0}", header.GetHeaderInfo());
				this.ResetBuffer();
				return;
			}
			
			// An oversized packet is discarded by resetting to a fresh header read, and receiving
			// continues.
			if (header.size > m_ms.Capacity) {
				Log.Error("pakcet size is too large: {0}", header.GetHeaderInfo());
				this.ResetBuffer();
				return;
			}

	        if (header.size > m_ms.Length) {
	            this.m_remainBytes = header.size - m_ms.Length;
	            
	            return;
	        }
			
	        if (this.onDoPacket != null) {
	            // GetBuffer returns the stream's whole backing array, so the clone can be longer
	            // than the packet and the header's size marks where it ends.
	            this.onDoPacket((byte[])bytes.Clone());
	        }

	        this.ResetBuffer();
	    }
		

	    private void OnSend(IAsyncResult ar) {
	        try {
	            m_socket.EndSend(ar);
	            
	            if (this.onSend != null) {
	                this.onSend();
	            }

	        } catch (SocketException e) {
	            this.SocketExceptionHandler(e);
	        } catch (Exception e) {
	            Log.Exception(e);
	        }
	    }

	    private void OnTimeOut(MxTimer timer) {
	        if (timer != null) {
	            // Stopping the timer makes it fire only once; if the connection succeeded in the
	            // meantime, nothing is reported.
	            timer.Stop();
	        }

	        if (this.connected) {
	            return;
	        }
	        this.OnFailConnect(ErrorFlag.timeout);
	    }

	    private void OnCheckConnection(MxTimer timer) {
			
			if (this.connected)
			{
				return;
			}

			// The isStop check followed by Stop means serverClosed is reported once per
			// connection, even if the timer fires again before stopping.
			if (timer.isStop)
			{
				return;
			}

			timer.Stop();

	        Log.Error("Socket disconnected unexpectly.");

	        this.OnFailConnect(ErrorFlag.serverClosed);
	    }

	    public delegate void OnSocketCallBack();
	    public delegate void DoPacketCallBack(byte[] bytes);

	    public int bufferSize { get; private set; }
	    public int connectionTimeout { get; private set; }
	    public int connectionInterval { get; private set; }

	    public bool connected {
	        get {
	            try {
	                if (m_socket == null || !m_socket.Connected) {
	                    return false;
	                }
	                // Poll with a one-microsecond wait is true for readable data, a closed peer or
	                // an error; together with zero available bytes it means the peer has gone. Any
	                // exception, such as from a disposed socket, reads as not connected.
	                return !(m_socket.Poll(1, SelectMode.SelectRead) && m_socket.Available == 0);
	            } catch (Exception) {
	                return false;
	            }
	           
	        }
	    }

	    public ErrorFlag flag {
	        get {
				return m_flag;
	        }
	    }

	    public IPEndPoint hostEndPoint { get; set; }

	    public DoPacketCallBack onDoPacket { get; set; }

	    public OnSocketCallBack onConnect { get; set; }

	    public OnSocketCallBack onFailConnect { get; set; }

	    public OnSocketCallBack onSend { get; set; }

	    private MxTimer m_connectionChecker;
	    private MxTimer m_timeOutTimer;

	    private Socket m_socket;

	    private ErrorFlag m_flag;

	    private MemoryStream m_ms;

	    /// <summary>
	    /// Bytes still missing to finish the current header or packet; BeginReceive sizes each read
	    /// from it.
	    /// </summary>
	    private long m_remainBytes;
	}

}
