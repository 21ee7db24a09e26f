/*
 * A Windows Forms base class that owns a ClientSocket, sends each received packet to a handler
 * registered for its command number, and keeps the connection alive and retried. Every constructor
 * first runs the parameterless one, which creates the two handler maps and the keep-alive timer.
 * InitSocket then wires the socket's connect, packet and connect-failure callbacks to OnConnect,
 * OnDoPacket and DoReconnect. After BeginConnect, a connect starts the timer, whose OnHeartBeat
 * sends keep-alive packets until the socket is no longer connected. A failed connect retries until
 * the limit is reached, and then OnFailConnect runs. The protected Set helpers let any thread
 * update controls by re-posting themselves to the control's thread.
 */
using System;
using System.Windows.Forms;

using Cytanor.Com.Tcp;
using Cytanor.Com.Packet;

namespace Cytanor.Com.BaseUtil.UI
{
    public class ClientForm : Form, IClient
    {

        /// <summary>
        /// Upper bound on retries in DoReconnect; -1 means retry without limit.
        /// </summary>
        public int maxReconnectCount
        {
            get; protected set;
        }

        /// <summary>
        /// Retries made since the last BeginConnect; DoReconnect increments it.
        /// </summary>
        public int reconnectCount
        {
            get; protected set;
        }

        public string serverAddress
        {
            get; protected set;
        }

        public int serverPort
        {
            get; protected set;
        }

        public ClientSocket socket
        {
            get; protected set;
        }

        protected delegate void AppenTextCallBack(RichTextBox rtb, string text, System.Drawing.Color color);

        protected delegate void FocusCallBack(Control control);

        protected delegate void PacketHandler(byte[] bytes);

        protected delegate void SelectTabCallBack(TabControl control, TabPage tab);

        protected delegate void SetBoolCallBack(Control control, bool value);

        protected delegate void SetTextCallBack(Control control, string text);

        /// <summary>
        /// Command number to handler; m_packetInvokeMap holds the same keys, and AddHandler,
        /// RemoveHandler and ClearHandler change both together.
        /// </summary>
        protected System.Collections.Generic.Dictionary<uint, PacketHandler> m_packetHandlerMap;
        
        /// <summary>
        /// For each command, true means OnDoPacket runs the handler through PostMessage rather than
        /// on the receiving thread.
        /// </summary>
        protected System.Collections.Generic.Dictionary<uint, bool> m_packetInvokeMap;

        protected MxTimer m_keepAliveTimer;

        /// <summary>
        /// Init the client form
        /// </summary>
        /// <param name="address">the address of server</param>
        /// <param name="port">the port of server</param>
        public ClientForm(string address, int port):this()
        {
            // The chained this() has already built the maps and timer, so the new socket's
            // callbacks find them ready.
            this.InitSocket(address, port);
        }

        /// <summary>
        /// Init the client form
        /// </summary>
        /// <param name="socket">the client socket</param>
        public ClientForm(ClientSocket in_socket):this()
        {
            this.InitSocket(in_socket);
        }

        /// <summary>
        /// 构造函数，初始化默认值
        /// </summary>
        public ClientForm()
        {
            m_packetHandlerMap = new System.Collections.Generic.Dictionary<uint, PacketHandler>();
            m_packetInvokeMap = new System.Collections.Generic.Dictionary<uint, bool>();

            this.reconnectCount = 0;
            this.maxReconnectCount = -1;

            // The timer is only created here; OnConnect starts it.
            m_keepAliveTimer = new MxTimer(this.OnHeartBeat, 10000, 10000);
        }

        /// <summary>
        /// 释放Form使用的计时器，移除Socket事件。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The socket's callbacks are detached so it stops calling into a disposed form.
            if (m_keepAliveTimer != null)
            {
                m_keepAliveTimer.Dispose();
            }

            if (this.socket != null)
            {
                this.socket.onFailConnect -= this.DoReconnect;
                this.socket.onDoPacket -= this.OnDoPacket;
                this.socket.onConnect -= this.OnConnect;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException for a CMD already registered; the handler map is
        /// written first, so a duplicate throws before the invoke map is touched.
        /// </summary>
        protected void AddHandler(uint CMD, PacketHandler handler, bool invoke = true)
        {
            m_packetHandlerMap.Add(CMD, handler);
            m_packetInvokeMap.Add(CMD, invoke);
        }

        /// <summary>
        /// Removal is by CMD alone; a CMD that is not present leaves both maps unchanged.
        /// </summary>
        protected void RemoveHandler(uint CMD, PacketHandler handler)
        {
            m_packetHandlerMap.Remove(CMD);
            m_packetInvokeMap.Remove(CMD);
        }

        protected void ClearHandler()
        {
            m_packetHandlerMap.Clear();
            m_packetInvokeMap.Clear();
        }

        /// <summary>
        /// Init the clientSocket
        /// <param name="address">the address of server</param>
        /// <param name="port">the port of server</param>
        /// </summary>
        protected virtual void InitSocket(string address, int port)
        {
            this.serverAddress = address;
            this.serverPort = port;
            // The socket is built from the values just stored.
            this.InitSocket();
        }

        /// <summary>
        /// Init the clientSocket
        /// <param name="socket">the client socket</param>
        /// </summary>
        protected virtual void InitSocket(ClientSocket in_socket)
        {
            this.socket = in_socket;
            this.socket.onConnect = this.OnConnect;
            this.socket.onDoPacket = this.OnDoPacket;
            this.socket.onFailConnect = this.DoReconnect;

            // Address and port are taken from the adopted socket so that serverAddress and
            // serverPort match it.
            this.serverAddress = this.socket.hostEndPoint.Address.ToString();
            this.serverPort = this.socket.hostEndPoint.Port;
        }

        /// <summary>
        /// Init the clientSocket
        /// </summary>
        protected virtual void InitSocket()
        {
            // serverAddress and serverPort must already hold the target, from the other overload
            // or ReadAppSettings.
            this.socket = new ClientSocket(this.serverAddress, this.serverPort);
            this.socket.onConnect = this.OnConnect;
            this.socket.onDoPacket = this.OnDoPacket;
            this.socket.onFailConnect = this.DoReconnect;
        }

        /// <summary>
        /// Only stores the settings; InitSocket() must run afterwards for a new socket to use them.
        /// </summary>
        protected virtual void ReadAppSettings()
        {
            this.serverAddress = Config.Get<string>("serverAddress", "127.0.0.1");
            this.serverPort = Config.Get<int>("serverPort", 100);
            this.maxReconnectCount = Config.Get<int>("maxReconnectCount", -1);
        }

        public virtual void BeginConnect()
        {
            // Clearing the counter gives each explicit connect a fresh retry budget.
            this.reconnectCount = 0;
            this.socket.BeginConnect();
            Log.Print("Begin connect to server");
        }

        #region Form event

        /// <summary>
        /// 带计数的重连
        /// </summary>
        public virtual void DoReconnect()
        {
            // The old count is compared before it is incremented. With a limit of 3, calls seeing
            // 0, 1 and 2 retry, and the fourth call, seeing 3, gives up; a limit of 0 gives up on
            // the first failure.
            if ((this.reconnectCount++) >= this.maxReconnectCount && maxReconnectCount != -1)
            {
                this.OnFailConnect();
            }
            else
            {
                Log.Print("Reconnecting to server...{0}", this.reconnectCount);
                this.socket.BeginConnect();
            }
        }

        public virtual void OnConnect()
        {
            m_keepAliveTimer.Start();
            Log.Print("Server connected.");
        }

        public virtual void OnFailConnect()
        {
            Log.Print("Connection fail.");
        }

        /// <summary>
        /// 心跳计时器回调
        /// </summary>
        public virtual void OnHeartBeat(MxTimer timer)
        {
            // The timer stops itself once the socket is gone or disconnected; the next OnConnect
            // starts it again.
            if (this.socket != null && this.socket.connected)
            {
                SendKeepAlivePacket();
            }
            else
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// 处理数据包
        /// 根据数据包头部的CMD，调用指定的从m_packetHandlerMap字典里查找的委托方法。
        /// </summary>
        public virtual void OnDoPacket(byte[] data)
        {
            // The packet is parsed only to read its cmd; the handler receives the raw bytes.
            PacketNew pk = new PacketNew(data);

            if (m_packetHandlerMap.ContainsKey(pk.cmd))
            {
                // A command registered with a null handler drops the packet without logging,
                // unlike an unregistered command.
                if (m_packetHandlerMap[pk.cmd] == null) return;
                PacketHandler handler = m_packetHandlerMap[pk.cmd];
                // Exceptions from a handler are logged here, so they do not escape into the
                // socket's receive path or the form's message loop.
                Action call = () =>
                {
                    try
                    {
                        handler(data);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                };
                // A handler added with invoke runs on the form's thread, the others where the
                // packet arrived.
                if (m_packetInvokeMap[pk.cmd]) PostMessage(call);
                else call();
            }
            else
            {
                // Any command without an entry is logged with its header and otherwise ignored.
                Log.Error(string.Format("Receive unauthorized packet: {0}", pk.GetHeaderInfo()));
            }
        }

        /// <summary>
        /// 空数据包
        /// </summary>
        public virtual void SendKeepAlivePacket()
        {
            PK_KEEPALIVE pkt = new PK_KEEPALIVE();
            this.socket.Send(pkt);
        }
        #endregion 

        #region public UI Method
        
        /// <summary>
        /// Off the control's thread, BeginInvoke queues this same method on that thread and returns
        /// without waiting; the queued call then takes the else branch.
        /// </summary>
        protected void SetFocus(Control control)
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(new FocusCallBack(this.SetFocus), new object[] { control });
            }
            else
            {
                control.Focus();
            }
        }
        
        protected void SetEnable(Control control, bool enable)
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(new SetBoolCallBack(this.SetEnable), new object[] { control, enable });
            }
            else
            {
                control.Enabled = enable;
            }
        }

        protected void SetText(Control control, string text)
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(new SetTextCallBack(this.SetText), new object[] { control, text });
            }
            else
            {
                control.Text = text;
            }
        }

        protected void SetVisible(Control control, bool visible)
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(new SetBoolCallBack(this.SetVisible), new object[] { control, visible });
            }
            else
            {
                control.Visible = visible;
            }
        }

        protected void SelectTab(TabControl control, TabPage tab)
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(new SelectTabCallBack(this.SelectTab), new object[] { control, tab});
            }
            else
            {
                control.SelectedTab = tab;
            }
        }

        protected void PostMessage(Action callback)
        {
            // On the UI thread, or once the form is disposed, the callback runs at once on the
            // calling thread.
            if (!this.IsDisposed && this.InvokeRequired)
            {
                this.BeginInvoke(callback);
            }
            else
            {
                callback();
            }
        }

        protected void PostMessage(Delegate method, params object[] args)
        {
            if (!this.IsDisposed && this.InvokeRequired)
            {
                this.BeginInvoke(method, args);
            }
            else
            {
                // As in the Action overload, a disposed form runs the delegate directly.
                method.DynamicInvoke(args);
            }
        }
        #endregion
    }
}
