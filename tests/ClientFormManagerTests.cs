/*
 * Drives ClientFormManager through a login, main, login sequence. Each window, once shown, logs
 * the manager's stateObject and then moves on, quits or closes itself. steps and closeByHand are
 * static because the manager builds the windows from their types. The windows collection keeps
 * this test from running beside other window tests.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Cytanor.Com.BaseUtil.UI;
using Xunit;

namespace Cytanor.Com.Tests
{
    [Collection("windows")]
    public class ClientFormManagerTests
    {
        static readonly List<string> steps = new List<string>();
        static bool closeByHand;

        public class LoginWindow : Form
        {
            public LoginWindow()
            {
                // BeginInvoke runs the step after the Shown event has finished, from the message
                // loop.
                Shown += (s, e) => BeginInvoke((Action)(() =>
                {
                    steps.Add("login " + ClientFormManager.stateObject);
                    if (closeByHand) Close();
                    else if (steps.Count == 1) ClientFormManager.ToMainForm("alice");
                    else ClientFormManager.Quit();
                }));
            }
        }

        public class MainWindow : Form
        {
            public MainWindow()
            {
                Shown += (s, e) => BeginInvoke((Action)(() =>
                {
                    steps.Add("main " + ClientFormManager.stateObject);
                    ClientFormManager.ToLoginForm("bye");
                }));
            }
        }

        [Fact]
        public void SwapsLoginAndMainWindowsUntilQuitOrAWindowIsClosedByHand()
        {
            ClientFormManager.LOGIN_FORM = typeof(LoginWindow);
            ClientFormManager.Start();
            // With MAIN_FORM unset, Start logs no step and leaves the state at Init.
            Assert.Equal(ClientFormManagerState.Init, ClientFormManager.state);

            ClientFormManager.MAIN_FORM = typeof(MainWindow);

            ClientFormManager.Start();
            Assert.Equal(new[] { "login ", "main alice", "login bye" }, steps);
            Assert.Equal(ClientFormManagerState.Quit, ClientFormManager.state);

            steps.Clear();
            closeByHand = true;
            ClientFormManager.Start();
            // stateObject keeps "bye" from the earlier run, and a window closed by hand ends Start
            // in Started, not Quit.
            Assert.Equal(new[] { "login bye" }, steps);
            Assert.Equal(ClientFormManagerState.Started, ClientFormManager.state);
        }
    }
}
