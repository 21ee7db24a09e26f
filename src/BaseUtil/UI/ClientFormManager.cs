/*
 * A static controller that runs the application's cycle between a login form and a main form on
 * one message loop. Start checks that both form types are set, creates the login form and runs
 * Application.Run without a main form, so closing a form does not end the loop. ToMainForm and
 * ToLoginForm record a state and a state object, then close the current form. Its FormClosed
 * handler reads that state to create and show the other form, or otherwise exits the application.
 */
using System;
using System.Windows.Forms;

namespace Cytanor.Com.BaseUtil.UI
{
    public static class ClientFormManager
    {
        /// <summary>
        /// Instances are created with Activator.CreateInstance, so each type needs a public
        /// parameterless constructor.
        /// </summary>
        public static Type LOGIN_FORM = null;
        public static Type MAIN_FORM = null;

        static ClientFormManager()
        {
            state = ClientFormManagerState.Init;
        }

        public static DebugForm debugForm { get; private set; }

        private static Form m_loginForm;

        public static Form loginForm
        {
            get { return m_loginForm; }
            set
            {
                // The previous form is unhooked, so closing it later does not drive the switch
                // logic.
                if (m_loginForm != null)
                {
                    m_loginForm.FormClosed -= LoginFormClosed;
                }

                m_loginForm = value;
                // A null value throws a NullReferenceException here.
                m_loginForm.FormClosed += LoginFormClosed;

            }
        }

        private static Form m_mainForm;

        public static Form mainForm
        {
            get { return m_mainForm; }
            set
            {
                if (m_mainForm != null)
                {
                    m_mainForm.FormClosed -= MainFormClosed;
                }

                m_mainForm = value;
                m_mainForm.FormClosed += MainFormClosed;
            }
        }

        private static object m_stateObject;

        /// <summary>
        /// Holds whatever was passed to ToMainForm or ToLoginForm, so that the next form can read
        /// it.
        /// </summary>
        public static object stateObject
        {
            get { return m_stateObject; }
            set { m_stateObject = value; }
        }

        public static ClientFormManagerState state { get; private set; }

        public static void Start()
        {
            if (MAIN_FORM == null || LOGIN_FORM == null)
            {
                Log.Error("ClientFormManager.LOGIN_FROM and ClientFormManager.MAIN_FORM should be initialzed frist before start.");
                return;
            }

            state = ClientFormManagerState.Started;

            loginForm = (Form)Activator.CreateInstance(LOGIN_FORM);
            loginForm.Show();

            // The loop ends only on Application.Exit, which the close handlers or Quit call.
            Application.Run();
        }

        public delegate void FormSwitchDelegate(object obj);

        /// <summary>
        /// Runs on the login form's UI thread; the state is set before Close because
        /// LoginFormClosed reads it to decide between opening the main form and exiting.
        /// </summary>
        public static void ToMainForm(object in_stateObject)
        {
            if (loginForm.InvokeRequired)
            {
                // Invoke blocks the caller until the switch has run on the login form's thread.
                loginForm.Invoke(new FormSwitchDelegate(ToMainForm), in_stateObject);
            }
            else
            {
                state = ClientFormManagerState.Logined;
                stateObject = in_stateObject;
                loginForm.Hide();
                loginForm.Close();
            }
        }

        public static void ToLoginForm(object in_stateObject)
        {
            // This mirrors ToMainForm. The Logouted state makes MainFormClosed open a new login
            // form.
            if (mainForm.InvokeRequired)
            {
                mainForm.Invoke(new FormSwitchDelegate(ToLoginForm), in_stateObject);
            }
            else
            {
                state = ClientFormManagerState.Logouted;
                stateObject = in_stateObject;
                mainForm.Hide();
                mainForm.Close();
            }
        }

        public static void Quit()
        {
            // The state is set first, so any FormClosed handler that runs during the exit takes
            // its exit branch.
            state = ClientFormManagerState.Quit;
            Application.Exit();
        }

        private static void LoginFormClosed(object sender, FormClosedEventArgs e)
        {
            if (state == ClientFormManagerState.Logined)
            {
                mainForm = (Form)Activator.CreateInstance(MAIN_FORM);
                mainForm.Show();
            }
            else
            {
                // A login form closed without a prior ToMainForm ends the application.
                Application.Exit();
            }
        }

        private static void MainFormClosed(object sender, FormClosedEventArgs e)
        {
            if (state == ClientFormManagerState.Logouted)
            {
                loginForm = (Form)Activator.CreateInstance(LOGIN_FORM);
                loginForm.Show();
            }
            else
            {
                Application.Exit();
            }
        }

        private static void DebugFormClosed(object sender, FormClosedEventArgs e)
        {
            // 保证debugForm只能通过Application.Exit()退出
            if (state == ClientFormManagerState.Init)
            {
                // After Start the state is no longer Init, so closing the debug form then leaves
                // the application running.
                Application.Exit();
            }
        }
    }
}
