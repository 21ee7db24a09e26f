/*
 * Runs one login round trip inside a single process. A PortListener on the configured serverPort
 * parses each incoming login and writes back a success reply that echoes the login name with the
 * current time. LoginClient sends its login from OnConnect, so nothing goes out before the link is
 * up. The reply handler prints the reply and sets replied. Main waits on that event for at most
 * five seconds, closes both ends, and returns 0 if the reply came or 1 if it did not.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Cytanor.Com;
using Cytanor.Com.BaseUtil;
using Cytanor.Com.Packet;
using Cytanor.Com.Tcp;

namespace LoginExample
{
    /// <summary>
    /// Reads serverAddress and serverPort from App.config, logs in with the name it is given and
    /// prints the server's reply.
    /// </summary>
    class LoginClient : Client
    {
        readonly string m_name;
        public readonly ManualResetEvent replied = new ManualResetEvent(false);

        public LoginClient(string name)
        {
            m_name = name;
            // Registered in the constructor, before BeginConnect can run, so a quick reply never
            // arrives with no handler for it.
            AddHandler(PK_CLIENT_LOGIN_R.CMD, OnLoginReply);
        }

        public override void OnConnect()
        {
            base.OnConnect();
            socket.Send(new PK_CLIENT_LOGIN { name = m_name, sig = new byte[16], ver = 1 });
        }

        void OnLoginReply(byte[] bytes)
        {
            var reply = new PK_CLIENT_LOGIN_R(bytes);
            Console.WriteLine("Login reply: code {0}, username {1}, server time {2:yyyy-MM-dd HH:mm:ss}", (C.ERR)reply.code, reply.username, reply.svr_time);
            replied.Set();
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "guest";

            // The server answers each PK_CLIENT_LOGIN with a PK_CLIENT_LOGIN_R.
            var server = new PortListener(Config.Get<int>("serverPort"), null, null, (sender, e) =>
            {
                var login = new PK_CLIENT_LOGIN(e.buffer);
                var reply = new PK_CLIENT_LOGIN_R { code = (uint)C.ERR.ok, token = new UID_TOKEN(), productid = "", username = login.name, svr_time = DateTime.Now };
                ((TcpClient)sender).GetStream().Write(reply.ToBytes(), 0, (int)reply.size);
            });
            server.Start();

            using (var client = new LoginClient(name))
            {
                client.BeginConnect();
                bool ok = client.replied.WaitOne(5000);
                client.socket.Close();
                server.Dispose();
                return ok ? 0 : 1;
            }
        }
    }
}
