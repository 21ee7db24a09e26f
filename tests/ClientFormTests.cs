/*
 * Checks ClientForm with a small form holding a label, a button, a text box and tabs. A kickout
 * packet's handler writes the reason into the label. The control setters are called from a pool
 * thread, and the test awaits the results with PumpUntil on the thread that created the form. A
 * second test compares which thread each handler ran on, and a third posts to a form that is
 * already disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cytanor.Com.BaseUtil.UI;
using Cytanor.Com.Packet;
using Xunit;

namespace Cytanor.Com.Tests
{
    [Collection("windows")]
    public class ClientFormTests
    {
        class TableForm : ClientForm
        {
            public readonly Label status = new Label();
            public readonly Button deal = new Button();
            public readonly TextBox bet = new TextBox();
            public readonly TabControl tabs = new TabControl();
            public readonly TabPage history = new TabPage("history");
            /// <summary>
            /// Concurrent because the handler added with false writes to it from a thread other
            /// than the form's.
            /// </summary>
            public readonly ConcurrentDictionary<uint, bool> invokeRequired = new ConcurrentDictionary<uint, bool>();

            public TableForm()
            {
                tabs.TabPages.Add(new TabPage("table"));
                tabs.TabPages.Add(history);
                Controls.AddRange(new Control[] { status, deal, bet, tabs });
                AddHandler(PK_NOTIFY_KICKOUT.CMD, bytes =>
                {
                    invokeRequired[PK_NOTIFY_KICKOUT.CMD] = InvokeRequired;
                    SetText(status, new PK_NOTIFY_KICKOUT(bytes).reason.ToString());
                });
                // The false argument is what lets this handler run off the form's thread; the
                // second test expects InvokeRequired to be true here.
                AddHandler(PK_CLIENT_RESULT.CMD, bytes => invokeRequired[PK_CLIENT_RESULT.CMD] = InvokeRequired, false);
            }

            public TableForm(int port) : this()
            {
                InitSocket("127.0.0.1", port);
            }

            /// <summary>
            /// Lets the test call PostMessage from outside the form.
            /// </summary>
            public void Post(Delegate method, params object[] args)
            {
                PostMessage(method, args);
            }

            /// <summary>
            /// Run through Task.Run, so each setter is called off the form's thread; the test then
            /// checks that the controls changed.
            /// </summary>
            public void FromAnotherThread()
            {
                SetEnable(deal, false);
                SetVisible(deal, false);
                SelectTab(tabs, history);
                SetFocus(bet);
                PostMessage(() => Text = "posted");
            }
        }

        [Fact]
        public void HandlesPacketsAndChangesItsControlsFromOtherThreads()
        {
            TestSettings.Use();
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            using (var form = new TableForm(((IPEndPoint)server.LocalEndpoint).Port))
            {
                form.Show();
                form.BeginConnect();
                using (var peer = server.AcceptTcpClient())
                {
                    var kick = new PK_NOTIFY_KICKOUT { reason = PK_NOTIFY_KICKOUT.Reason.OtherLogin };
                    peer.GetStream().Write(kick.ToBytes(), 0, (int)kick.size);
                    // The kickout handler runs on this thread, which created the form, so the test
                    // waits through PumpUntil rather than blocking.
                    Assert.True(Windows.PumpUntil(() => form.status.Text == "OtherLogin"), "the handler's text never showed");

                    var other = Task.Run(() => form.FromAnotherThread());
                    // other.IsCompleted alone is not enough: the posted title change lands only
                    // when this thread handles its messages.
                    Assert.True(Windows.PumpUntil(() => other.IsCompleted && form.Text == "posted"));
                    Assert.False(form.deal.Enabled);
                    Assert.False(form.deal.Visible);
                    Assert.True(form.bet.Focused);
                    Assert.Same(form.history, form.tabs.SelectedTab);
                }
                form.socket.Close();
            }
            server.Stop();
        }

        [Fact]
        public void HandlersRunOnTheFormsThreadUnlessAddedWithoutInvoke()
        {
            TestSettings.Use();
            using (var server = new Server())
            {
                server.listener.OnClientConnected += (s, e) =>
                {
                    // Sent as soon as the form connects: one packet for each handler, both with
                    // default fields.
                    foreach (var packet in new PacketNew[] { new PK_NOTIFY_KICKOUT(), new PK_CLIENT_RESULT() })
                    {
                        ((TcpClient)s).GetStream().Write(packet.ToBytes(), 0, (int)packet.size);
                    }
                };
                using (var form = new TableForm(server.port))
                {
                    form.Show();
                    form.BeginConnect();
                    Assert.True(Windows.PumpUntil(() => form.invokeRequired.Count == 2), "a handler never ran");
                    // The kickout handler was marshalled to the form's thread, while the result
                    // handler, added with false, ran on another thread.
                    Assert.False(form.invokeRequired[PK_NOTIFY_KICKOUT.CMD]);
                    Assert.True(form.invokeRequired[PK_CLIENT_RESULT.CMD]);
                    form.socket.Close();
                }
            }
        }

        [Fact]
        public void PostMessageOnADisposedFormRunsTheDelegate()
        {
            var form = new TableForm();
            form.Show();
            form.Close();
            form.Dispose();

            string got = null;
            // No pumping follows Post, so on a disposed form the delegate has run with its
            // argument by the time Post returns.
            form.Post(new Action<string>(s => got = s), "ran");
            Assert.Equal("ran", got);
        }
    }
}
