using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using WelsaRa.Common;
using WelsaRa.Common.Enums;
using WelsaRa.Common.Interfaces;

namespace WelsaRa.Forms
{
    /// <summary>
    /// Shows the sign-up window on its own thread and notifies its observers with a
    /// NewSubscriberWindowInfo when the user signs up.
    /// Stand-in: the Facebook sign-in that gives the Facebook ID and access token is a sign-in
    /// service and is not rebuilt here; the window takes both as the user types them.
    /// </summary>
    public class NewSubscriberWindowDecorator : WelsaRaThread, IObservable
    {
        private Hashtable m_observersCollection = new Hashtable();
        private Form m_window;
        private bool m_displayWindow = false;

        public NewSubscriberWindowDecorator()
            : base("NewSubscriberWindow")
        {
        }

        public void Register(IObserver anObserver)
        {
            m_observersCollection.Add(anObserver, anObserver);
        }

        public void UnRegister(IObserver anObserver)
        {
            m_observersCollection.Remove(anObserver);
        }

        /// <summary>
        /// Asks this thread to show the window; it stays up until the user signs up or closes it,
        /// and a request while it is up shows no second one.
        /// </summary>
        public void DisplayWindow(object item)
        {
            m_displayWindow = true;
            KickThread();
        }

        public void CloseWindow()
        {
            Form window = m_window;
            if (window != null && window.IsHandleCreated)
            {
                window.BeginInvoke(new Action(window.Close));
            }

            Stop();
        }

        protected override void Run()
        {
            if (m_displayWindow && m_window == null)
            {
                m_window = CreateWindow();
                Application.Run(m_window);
                m_window = null;
                m_displayWindow = false;
            }
        }

        protected override void EndRun()
        {
        }

        private Form CreateWindow()
        {
            Form window = new Form { Name = "NewSubscriberWindow", Text = "Get Started", ClientSize = new Size(320, 150), FormBorderStyle = FormBorderStyle.FixedDialog };
            TextBox facebookID = new TextBox { Name = "facebookID", Location = new Point(110, 12), Width = 195 };
            TextBox accessToken = new TextBox { Name = "accessToken", Location = new Point(110, 42), Width = 195 };
            CheckBox optIn = new CheckBox { Name = "optIn", Text = "Send me news", Location = new Point(110, 72), Width = 195 };
            Button signUp = new Button { Name = "signUp", Text = "Sign Up", Location = new Point(110, 105) };

            signUp.Click += delegate
            {
                if (facebookID.Text.Trim() != string.Empty && accessToken.Text.Trim() != string.Empty)
                {
                    NewSubscriberWindowInfo info = new NewSubscriberWindowInfo();
                    info.FacebookID = facebookID.Text.Trim();
                    info.AccessToken = accessToken.Text.Trim();
                    info.OptIn = optIn.Checked ? YesNo.yes : YesNo.no;
                    NotifyObservers(info);
                    window.Close();
                }
            };

            window.Controls.AddRange(new Control[] {
                new Label { Text = "Facebook ID", Location = new Point(10, 15), Width = 95 }, facebookID,
                new Label { Text = "Access token", Location = new Point(10, 45), Width = 95 }, accessToken,
                optIn, signUp });
            window.AcceptButton = signUp;

            return window;
        }

        private void NotifyObservers(NewSubscriberWindowInfo info)
        {
            foreach (IObserver observer in m_observersCollection.Values)
            {
                observer.Notify(ObservableTypes.newSubscriberWindow, info);
            }
        }
    }
}
