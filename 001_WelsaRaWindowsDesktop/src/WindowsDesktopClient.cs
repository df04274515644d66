/*
 * Runs the Windows tray client: a notification icon whose menu shows sign-in state, active and
 * completed uploads and the last library update. The constructor registers a MessageManager and a
 * WindowManager as observers of each other and of this class, then tries a stored sign-in. Their
 * events arrive through Notify and become menu, balloon and icon changes. Error events only set
 * the m_networkDown, m_restartMessageManager and m_sqsError flags, and Run acts on them by waiting
 * for the internet, rebuilding the MessageManager and signing in again. Credentials are read from
 * a per-user file on each sign-in and written back after success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

using System.Diagnostics;

using WelsaRa.Common;
using WelsaRa.Common.Utilities;
using WelsaRa.Playlist;
using WelsaRa.Common.Enums;
using WelsaRa.Forms;

using WelsaRa.Model;

namespace WelsaRa.WindowsDesktop
{
    /// <summary>
    /// Is both a WelsaRaThread, whose Run override does the recovery work, and an IObserver fed by
    /// the two managers.
    /// </summary>
    public class WindowsDesktopClient : WelsaRaThread, WelsaRa.Common.Interfaces.IObserver
    {
        /// <summary>
        /// Tray icon; its Text is the hover status, and it owns the context menu built in
        /// InitializeNotificationIcon.
        /// </summary>
        private System.Windows.Forms.NotifyIcon m_notificationIcon = new System.Windows.Forms.NotifyIcon();

        /// <summary>
        /// Ten reusable slots for in-progress uploads; an empty Text marks a free slot, and filled
        /// slots hang under m_statusUpload.
        /// </summary>
        private System.Windows.Forms.MenuItem m_lastUploadedFile1 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_lastUploadedFile2 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_lastUploadedFile3 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_lastUploadedFile4 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_lastUploadedFile5 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_lastUploadedFile6 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_lastUploadedFile7 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_lastUploadedFile8 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_lastUploadedFile9 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_lastUploadedFile10 = new System.Windows.Forms.MenuItem();
        /// <summary>
        /// The same ten slots in order, so AddInprogressUpload and MarkUploadDone can scan them by
        /// index.
        /// </summary>
        private System.Windows.Forms.MenuItem[] m_lastUploaded;

        /// <summary>
        /// Ten slots for finished uploads, reused as a ring by MarkUploadDone.
        /// </summary>
        private System.Windows.Forms.MenuItem m_completeUploadedFile1 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_completeUploadedFile2 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_completeUploadedFile3 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_completeUploadedFile4 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_completeUploadedFile5 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_completeUploadedFile6 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_completeUploadedFile7 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_completeUploadedFile8 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_completeUploadedFile9 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem m_completeUploadedFile10 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem[] m_completedUploaded;

        /// <summary>
        /// Reads and writes the stored FacebookID and AccessToken, keyed with the Windows user and
        /// domain names.
        /// </summary>
        private WelsaRaFileOperations<ClientAuthenticationItem> m_clientAuthFile = new WelsaRaFileOperations<ClientAuthenticationItem>();
        private System.Windows.Forms.MenuItem m_signIn = new System.Windows.Forms.MenuItem("&Sign In");
        private System.Windows.Forms.MenuItem m_changePassword = new System.Windows.Forms.MenuItem("&Change my password");

        /// <summary>
        /// Its child items are the active uploads, so its MenuItems.Count is the number shown in
        /// its own text.
        /// </summary>
        private System.Windows.Forms.MenuItem m_statusUpload = new System.Windows.Forms.MenuItem("Active Uploads: 0");
        private System.Windows.Forms.MenuItem m_statusComplete = new System.Windows.Forms.MenuItem("Completed Uploads:");
        private System.Windows.Forms.MenuItem m_playlistUpdate = new System.Windows.Forms.MenuItem("Library Updated:");
        /// <summary>
        /// Holds the last library update time; an empty Text means none is known, and the item is
        /// then not added under m_playlistUpdate.
        /// </summary>
        private System.Windows.Forms.MenuItem m_playlistDate = new System.Windows.Forms.MenuItem(String.Empty);

        private System.Windows.Forms.MenuItem m_help = new System.Windows.Forms.MenuItem("Help");
        private System.Windows.Forms.MenuItem m_quit = new System.Windows.Forms.MenuItem("&Quit");
        private System.Windows.Forms.MenuItem m_updates = new System.Windows.Forms.MenuItem("&Check For Updates");

        private System.Windows.Window m_mainForm ;

        /// <summary>
        /// Drives the icon animation; it is started and stopped only inside UpdateIcon.
        /// </summary>
        private System.Timers.Timer m_animationTimer = new System.Timers.Timer();
        private WindowManager m_windowManager = new WindowManager();
        private MessageManager m_messageManager;
        /// <summary>
        /// Credentials of the current attempt, set from the stored file or from the new-subscriber
        /// window, and written to disk on authOK.
        /// </summary>
        private string m_facebookID = String.Empty;
        private string m_accessToken = String.Empty;

        /// <summary>
        /// Frame counter for the animation, advanced on each timer tick and reduced modulo 4.
        /// </summary>
        private int m_iconNumber = 1;
        /// <summary>
        /// Position of the newest entry in the completed-upload ring; reset to 0 whenever the
        /// Completed menu is re-enabled.
        /// </summary>
        private int m_completedLocation;

        /// <summary>
        /// Recovery flags read by Run: m_networkDown makes it wait for connectivity,
        /// m_restartMessageManager makes it rebuild the MessageManager, and m_sqsError adds a 30
        /// second pause before signing in again.
        /// </summary>
        private bool m_restartMessageManager = false;
        private bool m_sqsError = false;
        private bool m_authenticated;
        private bool m_networkDown = false;

        /// <summary>
        /// The window is kept only so Quit can close it through its Dispatcher.
        /// </summary>
        public WindowsDesktopClient(System.Windows.Window mainForm)
            : base("Main Thread", 1000)
        {
            m_mainForm = mainForm;

            m_playlistDate.Text = String.Empty;
            InitializeNotificationIcon();
            InitializeMenuItems();

            try
            {
                // Puts the menu into its signed-out state before anything can report progress.
                UpdateNotificationStatus(false);

                // With AutoReset and a 300 ms interval, the icon changes frame about three times a
                // second while animating.
                m_animationTimer.AutoReset = true;
                m_animationTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_animationTimer_Elapsed);
                m_animationTimer.Interval = 300;
                UpdateIcon();

                // Creating or starting the MessageManager can throw AmazonSQSException, which
                // lands in the catch below.
                m_messageManager = new MessageManager();
                // Registration is two-way: each manager notifies this class and the other manager,
                // so window events such as sign-up reach the MessageManager, and its events reach
                // the windows.
                m_messageManager.Register(this);
                m_messageManager.Register(m_windowManager);

                m_messageManager.Start();

                m_windowManager.Register(this);
                m_windowManager.Register(m_messageManager);

                m_windowManager.Start();

                // Needs m_messageManager already created; otherwise it takes its no-connection
                // branch.
                DisplaySignInWindow();

                // This thread is started only after setup has succeeded, so Run never sees a
                // half-built client.
                Start();
            }
            catch (Amazon.SQS.AmazonSQSException)
            {
                // Without the service the client cannot work, so it shows why, keeps the balloon
                // up for seven seconds and shuts down.
                ShowBalloonTip("Music ValviRio must have an internet connection to run.", "No internet connection");

                System.Threading.Thread.Sleep(7000);
                Quit();
                Stop();
            }
        }

        /// <summary>
        /// Runs on the timer's thread-pool thread every 300 ms; each tick moves the animation one
        /// frame.
        /// </summary>
        void m_animationTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            m_iconNumber++;
            UpdateIconAnimate();
        }

        /// <summary>
        /// Launches the updater, blocks until it exits, then returns whether ProcessCheck finds an
        /// MWMUpdater process afterwards; m_updates_Click treats true as updates pending. A
        /// showDialog of false adds the -minuseractions switch.
        /// </summary>
        private bool CheckForUpdates(bool showDialog)
        {
            Process updater = null;
            if (showDialog)
                updater = Process.Start("MWMUpdater.exe", "/checknow");
            else
                updater = Process.Start("MWMUpdater.exe", "/checknow -minuseractions");

            updater.WaitForExit();
            return ProcessCheck.MWMUpdaterProcessExists();
        }

        #region Notification Icon

        /// <summary>
        /// Builds the context menu once. The AddRange order is the order users see, and an item
        /// whose text is "-" draws the separator. Upload entries are attached later as submenu
        /// items.
        /// </summary>
        private void InitializeNotificationIcon()
        {
            this.m_notificationIcon.Text = "WelsaRa";
            this.m_notificationIcon.Visible = true;
            this.m_notificationIcon.ContextMenu = new System.Windows.Forms.ContextMenu();

            System.Windows.Forms.MenuItem separator1 = new System.Windows.Forms.MenuItem();
            separator1.Text = "-";

            m_notificationIcon.ContextMenu.MenuItems.AddRange(
              new System.Windows.Forms.MenuItem[] { m_help, m_signIn, m_changePassword, m_statusUpload, m_statusComplete, m_playlistUpdate, separator1, m_updates, m_quit });
        }

        /// <summary>
        /// Hooks the click handlers and gathers the twenty slot items into their arrays; this must
        /// run before any upload event, since the upload methods index these arrays.
        /// </summary>
        private void InitializeMenuItems()
        {
            m_signIn.Click += new EventHandler(m_signIn_Click);
            m_quit.Click += new EventHandler(m_quit_Click);
            m_help.Click += new EventHandler(m_help_Click);
            m_updates.Click += new EventHandler(m_updates_Click);
            m_lastUploaded = new System.Windows.Forms.MenuItem[] { m_lastUploadedFile1, m_lastUploadedFile2, m_lastUploadedFile3,
                m_lastUploadedFile4, m_lastUploadedFile5, m_lastUploadedFile6, m_lastUploadedFile7, m_lastUploadedFile8, m_lastUploadedFile9, m_lastUploadedFile10 };

            m_completedUploaded = new System.Windows.Forms.MenuItem[] { m_completeUploadedFile1, m_completeUploadedFile2, m_completeUploadedFile3,
                m_completeUploadedFile4, m_completeUploadedFile5, m_completeUploadedFile6, m_completeUploadedFile7, m_completeUploadedFile8, m_completeUploadedFile9, m_completeUploadedFile10 };
        }

        private void UpdateIconAsError()
        {
            UpdateIcon(false, true);
        }

        private void UpdateIconAnimate()
        {
            UpdateIcon(true, false);
        }

        private void UpdateIcon()
        {
            UpdateIcon(false, false);
        }

        /// <summary>
        /// Animation wins over isError: while animating, the error flags are not consulted.
        /// Otherwise the timer is stopped, and the error icon is chosen when isError, m_sqsError or
        /// m_networkDown is set, so a plain UpdateIcon() still shows the error while recovery is
        /// pending.
        /// </summary>
        private void UpdateIcon(bool animate, bool isError)
        {
            // Any exception while starting the timer or setting the icon is swallowed, so icon
            // updates never fail their callers.
            try
            {
                if (animate)
                {
                    if (!m_animationTimer.Enabled)
                        m_animationTimer.Start();

                    // Example: m_iconNumber 6 gives frame 2, 7 gives 3 and 8 gives 0, so the four
                    // frames cycle.
                    int iconNumber = m_iconNumber % 4;

                    switch (iconNumber)
                    {
                        case 0: m_notificationIcon.Icon = Properties.Resources.mwm0; break;
                        case 1: m_notificationIcon.Icon = Properties.Resources.mwm1; break;
                        case 2: m_notificationIcon.Icon = Properties.Resources.mwm2; break;
                        case 3: m_notificationIcon.Icon = Properties.Resources.mwm3; break;
                        case 4: m_notificationIcon.Icon = Properties.Resources.mwm4; break;
                    }
                }
                else
                {
                    if (m_animationTimer.Enabled)
                        m_animationTimer.Stop();

                    // Assignment is skipped if the icon or either resource is null.
                    if (m_notificationIcon != null && Properties.Resources.mwm0 != null && Properties.Resources.mwn_error != null)
                    {
                        if (m_sqsError || m_networkDown || isError)
                        {
                            m_notificationIcon.Icon = Properties.Resources.mwn_error;
                        }
                        else
                        {
                            m_notificationIcon.Icon = Properties.Resources.mwm0;
                        }
                    }
                }
            }
            catch { }
        }


        private void UpdateNotificationStatus(bool authenticated)
        {
            UpdateNotificationStatus("", authenticated, false);
        }

        /// <summary>
        /// Records the state and rebuilds the menu for it. Signed in: text becomes the tooltip,
        /// sign-in is hidden, the active-upload label is recomputed from its child count, and the
        /// icon animates while uploads run. Signed out: submenus and the library date are cleared,
        /// and empty text falls back to the sign-in prompt.
        /// </summary>
        private void UpdateNotificationStatus(string text, bool authenticated, bool isError)
        {
            m_authenticated = authenticated;

            if (authenticated)
            {
                m_notificationIcon.Text = text;
                m_changePassword.Enabled = false;
                m_signIn.Enabled = false;
                m_signIn.Visible = false;

                // Example: two files under Active Uploads give "Active Uploads: 2", an enabled
                // menu and an animating icon, which also ignores isError.
                int uploadCount = m_statusUpload.MenuItems.Count;
                m_statusUpload.Text = String.Format("Active Uploads: {0}", uploadCount);

                // True only after a libraryUpdated event has set the date.
                if (m_playlistDate.Text != String.Empty)
                {
                    m_playlistUpdate.Enabled = true;
                    m_playlistUpdate.MenuItems.Add(m_playlistDate);
                }

                if (uploadCount > 0)
                {
                    UpdateIcon(true, isError);
                    m_statusUpload.Enabled = true;
                }
                else
                {
                    UpdateIcon(false, isError);
                    m_statusUpload.Enabled = false;
                }
            }
            else
            {
                m_signIn.Enabled = true;
                m_signIn.Visible = true;
                if (text == String.Empty)
                {
                    m_notificationIcon.Text = "Music ValviRio - Please Sign In";
                }
                else
                {
                    m_notificationIcon.Text = text;
                }
                m_statusComplete.Enabled = false;
                // Clearing these means a later sign-in starts with empty lists, and the completed
                // ring restarts at slot 0 because re-enabling m_statusComplete resets
                // m_completedLocation.
                m_statusComplete.MenuItems.Clear();
                m_statusUpload.Enabled = false;
                m_statusUpload.MenuItems.Clear();
                m_playlistUpdate.Enabled = false;
                m_playlistUpdate.MenuItems.Clear();
                m_playlistDate.Text = String.Empty;
                m_changePassword.Enabled = false;
                m_changePassword.Visible = false;
            }
        }

        /// <summary>
        /// An empty title gives just the product name as the balloon title; the balloon is
        /// requested for 5000 ms.
        /// </summary>
        private void ShowBalloonTip(string text, string title)
        {
            if (title != string.Empty)
            {
                m_notificationIcon.BalloonTipTitle = "Music ValviRio - " + title;
            }
            else
            {
                m_notificationIcon.BalloonTipTitle = "Music ValviRio";
            }
            m_notificationIcon.BalloonTipText = text;
            m_notificationIcon.ShowBalloonTip(5000);
        }

        private void ShowVerifyEmailBalloonTip(string text)
        {
            m_notificationIcon.Click += new System.EventHandler(m_notificationIcon_Click);
            ShowBalloonTip(text, "Uh Oh");
        }

        /// <summary>
        /// Removing with a new delegate works because delegates compare by target and method, so
        /// the handler detaches itself on the first click.
        /// </summary>
        void m_notificationIcon_Click(object sender, System.EventArgs e)
        {
            m_notificationIcon.Click -= new System.EventHandler(m_notificationIcon_Click);
        }
        #endregion Notification Icon


        /// <summary>
        /// Starts a sign-in from stored credentials, or opens the new-subscriber window when none
        /// are stored. The answer comes back later as an authenticationResponse event handled by
        /// HandleAuthenticationResponse.
        /// </summary>
        private void DisplaySignInWindow()
        {
            ClientAuthenticationItem loginInfo = LoadClientAuthentication();

            // A missing file, or an empty FacebookID or AccessToken, counts as no credentials.
            if (loginInfo == null || 
                loginInfo.FacebookID == String.Empty ||
                loginInfo.AccessToken == String.Empty)
            {
                m_signIn.Text = "Get Started";
                // The window's result arrives later as a newSubscriberWindow event handled by
                // HandleNewSubscriberWindowEvent.
                m_windowManager.DisplayNewSubscriberWindow();
            }
            else
            {
                m_signIn.Text = "Sign In";
                // Animates until the authentication response stops it with UpdateIcon.
                UpdateIconAnimate();

                // Kept so that HandleAuthOK can write them back to the file after success.
                m_facebookID = loginInfo.FacebookID;
                m_accessToken = loginInfo.AccessToken;

                // While the network is down there is no message manager to sign in with.
                if (m_messageManager != null && Network.HasInternetConnection())
                {
                    UpdateNotificationStatus("Signing In", false, false);
                    ShowBalloonTip("Signing In", "Signing In");
                    m_messageManager.Authenticate(loginInfo.FacebookID, loginInfo.AccessToken, YesNo.no);
                }
                else
                {
                    UpdateNotificationStatus("Music ValviRio: No Internet Connection", false, false);
                    ShowBalloonTip("Sorry, Music ValviRio cannot connect to the internet.", "No Internet");
                    // With m_sqsError set, the next restart by Run waits 30 seconds before signing
                    // in again.
                    m_sqsError = true;
                }
            }
        }

        void m_signIn_Click(object sender, System.EventArgs e)
        {
            DisplaySignInWindow();
        }

        /// <summary>
        /// Uses the minimal-interaction update check; if it reports updates, the client shows a
        /// notice, waits five seconds so it can be read, and exits.
        /// </summary>
        void m_updates_Click(object sender, System.EventArgs e)
        {
            if (CheckForUpdates(false))
            {
                ShowBalloonTip("Updates available!\n Please install the updates.\nMusic ValviRio will exit so you can get the latest version.", "Updates");
                System.Threading.Thread.Sleep(5000);
                Quit();
                Stop();
            }
            else
            {
                ShowBalloonTip("No updates available.\nPlease check again later.", "Updates");
            }
        }

        /// <summary>
        /// Quit tears down the managers and windows; Stop then stops this thread.
        /// </summary>
        void m_quit_Click(object sender, System.EventArgs e)
        {
            Quit();
            Stop();
        }

        /// <summary>
        /// Shutdown order: settle the icon, stop both managers with short pauses for their threads,
        /// remove the tray icon, close the main window, then close the managers' windows.
        /// </summary>
        private void Quit()
        {
            UpdateIcon();

            m_animationTimer.Stop();

            if (m_messageManager != null)
            {
                m_messageManager.Stop();
                System.Threading.Thread.Sleep(500);
            }

            if (m_windowManager != null)
            {
                m_windowManager.Stop();
                System.Threading.Thread.Sleep(500);
            }



            // Hidden and then disposed, so the icon leaves the tray now rather than when the
            // process ends.
            m_notificationIcon.Visible = false;
            m_notificationIcon.Dispose();

            // A WPF window may only be used from the thread that owns it, so Close is marshalled
            // through its Dispatcher, and Invoke waits for it to finish.
            m_mainForm.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                () => { m_mainForm.Close(); }
            ));

            if (m_windowManager != null)
            {
                m_windowManager.CloseWindows();
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Opens the help page with the system's default handler for the address.
        /// </summary>
        void m_help_Click(object sender, EventArgs e)
        {
            string url = "http://support.tunesync.example/entries/189072-general-help";
            Process.Start(url);
        }

        /// <summary>
        /// Only the new-subscriber window event is acted on, and its EventInfo is expected to be a
        /// NewSubscriberWindowInfo; other events are ignored.
        /// </summary>
        private void ProcessWindowManagerEvent(WindowManagerEvent windowEvent)
        {
            ObservableTypes observableType = windowEvent.ObservableType;
            switch (observableType)
            {
                case (ObservableTypes.newSubscriberWindow):
                    HandleNewSubscriberWindowEvent(windowEvent.EventInfo as NewSubscriberWindowInfo);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Maps each MessageManager notification to menu, balloon and icon changes. Error kinds set
        /// flags and leave the reconnect work to Run; upload and library kinds refresh the
        /// signed-in status and keep the current tooltip text.
        /// </summary>
        private void ProcessMessageManagerEvent(MessageManagerEvent messageEvent)
        {
            switch (messageEvent.NotificationType)
            {
                case (MessageManagerNotificationType.authenticationResponse):
                    AuthenticationResponseItem response = messageEvent.ManagerEvent as AuthenticationResponseItem;
                    HandleAuthenticationResponse(response);
                    break;
                case (MessageManagerNotificationType.restartMessageManager):
                    m_notificationIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
                    // A plain service error restarts the manager and signs in again at once; only
                    // amazonSQSError and serviceConnectionFailed also set the SQS flag for a 30
                    // second wait.
                    UpdateNotificationStatus("Music ValviRio: Service is currently Unavailable. Please wait.", false, true);
                    ShowBalloonTip("Music ValviRio encountered an error and must reconnect.", "Uh oh");
                    m_restartMessageManager = true;
                    UpdateIconAsError();
                    break;
                case (MessageManagerNotificationType.amazonSQSError):
                    // Sets both flags, so Run rebuilds the manager and waits 30 seconds before
                    // signing in again.
                    m_notificationIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
                    UpdateNotificationStatus("Music ValviRio: Service is currently Unavailable. Please wait.", false, true);
                    ShowBalloonTip("Music ValviRio services could not be reached.\n Waiting 30 seconds then trying again.", "Uh oh");
                    m_sqsError = true;
                    m_restartMessageManager = true;
                    UpdateIconAsError();
                    break;
                case (MessageManagerNotificationType.networkError):
                    // Network loss goes through HandleNetworkDown, which also makes Run wait for
                    // connectivity first.
                    HandleNetworkDown();
                    break;
                case (MessageManagerNotificationType.uploadFileStarted):
                    // Passing authenticated true recomputes the active count and animation, while
                    // the tooltip text stays as it was.
                    AddInprogressUpload(messageEvent);
                    UpdateNotificationStatus(m_notificationIcon.Text, true, false);
                    break;
                case (MessageManagerNotificationType.uploadFileComplete):
                    MarkUploadDone(messageEvent, true);
                    UpdateNotificationStatus(m_notificationIcon.Text, true, false);
                    break;
                case (MessageManagerNotificationType.uploadFileFailed):
                    MarkUploadDone(messageEvent, false);
                    UpdateNotificationStatus(m_notificationIcon.Text, true, false);
                    break;
                case (MessageManagerNotificationType.libraryUpdated):
                    // Stored in the date item, which the following status update attaches under
                    // Library Updated.
                    m_playlistDate.Text = DateTime.Now.ToString("MM/dd/yyyy HH:mm");
                    UpdateNotificationStatus(m_notificationIcon.Text, true, false);
                    break;
                case (MessageManagerNotificationType.noiTunesLibrary):
                    // The tooltip holds at most 63 characters; the balloon below asks the rest.
                    UpdateNotificationStatus("Music ValviRio: Can't find your iTunes Library.", false, true);
                    m_notificationIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
                    ShowBalloonTip("Can't find your iTunes Music Library.  Do you have iTunes installed?", "Uh oh");
                    // Both flags are cleared so Run does not reconnect; the error icon comes only
                    // from isError, so a later plain status update switches it back.
                    m_sqsError = false;
                    m_restartMessageManager = false;
                    UpdateIconAsError();
                    break;
                case (MessageManagerNotificationType.serviceConnectionFailed):
                    UpdateNotificationStatus("Music ValviRio: Service is currently Unavailable. Please wait.", false, true);
                    m_notificationIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
                    ShowBalloonTip("Cannot connect to ValviRio services.  Waiting 30 seconds then trying again.", "Uh oh");
                    m_sqsError = true;
                    m_restartMessageManager = true;
                    UpdateIconAsError();
                    break;
            }
        }

        /// <summary>
        /// Routes authOK by authentication type; requestFailed signs out and shows the server's
        /// failure message, and any other type only resets the icon. The final UpdateIcon stops the
        /// sign-in animation in every case.
        /// </summary>
        private void HandleAuthenticationResponse(AuthenticationResponseItem message)
        {
            switch (message.AuthenticationResponseType)
            {
                case AuthenticationResponseType.authOK:
                    HandleAuthOK(message);
                    break;

                case AuthenticationResponseType.requestFailed:
                    UpdateNotificationStatus(false);
                    ShowBalloonTip(message.AuthenticationFailureMessage, "Uh Oh");
                    break;

                default:
                    break;
            }

            UpdateIcon();
        }

        /// <summary>
        /// Both login and newUser save the current credentials, overwriting any stored ones. login
        /// marks the client signed in; newUser shows a welcome but leaves the status signed out
        /// with "Signing In". Other types do nothing.
        /// </summary>
        private void HandleAuthOK(AuthenticationResponseItem message)
        {
            switch (message.ClientAuthenticationType)
            {
                case ClientAuthenticationType.login:
                    WriteLoginFile(m_facebookID, m_accessToken, true);
                    UpdateNotificationStatus("Signed In", true, false);
                    UpdateIcon();
                    ShowBalloonTip("You are signed into Music ValviRio.", "Signed In");
                    break;

                case ClientAuthenticationType.newUser:
                    WriteLoginFile(m_facebookID, m_accessToken, true);
                    m_notificationIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    ShowBalloonTip("Welcome to Music ValviRio.", "Welcome");
                    UpdateNotificationStatus("Signing In", false, false);
                    UpdateIcon();
                    break;
            }
        }

        /// <summary>
        /// Keeps the new subscriber's credentials for HandleAuthOK to save, and animates the icon
        /// while sign-up runs.
        /// </summary>
        private void HandleNewSubscriberWindowEvent(NewSubscriberWindowInfo newInfo)
        {
            m_facebookID = newInfo.FacebookID;
            m_accessToken = newInfo.AccessToken;

            UpdateNotificationStatus("Signing Up", false, false);
            UpdateIconAnimate();
        }

        #region overrides
        /// <summary>
        /// Observer entry point for both managers; the sender type picks the handler, and anObject
        /// is cast to that manager's event class.
        /// </summary>
        public void Notify(ObservableTypes observableType, Object anObject)
        {
            switch (observableType)
            {
                case ObservableTypes.windowManager:
                    ProcessWindowManagerEvent(anObject as WindowManagerEvent);
                    break;

                case ObservableTypes.messageManager:
                    ProcessMessageManagerEvent(anObject as MessageManagerEvent);
                    break;

                default:
                    break;
            }
        }


        /// <summary>
        /// Takes one recovery step per call, with network loss first. While m_networkDown is set,
        /// the MessageManager is discarded and the internet is probed, with a one-second pause
        /// after each failed probe. Once the network is back, m_restartMessageManager, still set by
        /// HandleNetworkDown, sends the next call into the rebuild branch.
        /// </summary>
        protected override void Run()
        {
            // Processes pending Windows Forms messages for the current thread before the checks.
            System.Windows.Forms.Application.DoEvents();

            if (m_networkDown)
            {
                KillMessageManager();

                // IsInternetThere is true only if a byte was actually read.
                m_networkDown = !IsInternetThere();
                if (m_networkDown)
                    Thread.Sleep(1000);
            }
            else if (m_restartMessageManager)
            {
                // The old manager is dropped before the new one is built, so it stops sending
                // events.
                KillMessageManager();

                try
                {
                    // If construction throws, HandleNetworkDown sets m_networkDown and
                    // m_messageManager stays null, so the rebuild waits until a network probe
                    // passes.
                    m_messageManager = new MessageManager();
                }
                catch (Amazon.SQS.AmazonSQSException )
                {
                    HandleNetworkDown();
                }
                if (m_messageManager != null && !m_networkDown)
                {
                    // The new manager needs the same two-way registrations the constructor made.
                    m_messageManager.Register(this);
                    m_messageManager.Register(m_windowManager);
                    m_windowManager.Register(m_messageManager);
                    m_messageManager.Start();

                    if (m_sqsError)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        // Blocks this thread for 30 seconds; IsStop is checked afterwards, so a
                        // quit during the wait does not start a sign-in.
                        Thread.Sleep(30000);
                        if (!IsStop)
                            DisplaySignInWindow();
                        m_sqsError = false;
                    }
                    else
                    {
                        DisplaySignInWindow();
                    }
                    // Cleared only after a successful start, so a failed rebuild is retried on a
                    // later call.
                    m_restartMessageManager = false;
                }
            }
        }

        protected override void EndRun()
        {
        }
        #endregion overrides

        #region Uploading
        /// <summary>
        /// Adds the starting file's name, without folder or extension, to the first free slot
        /// unless it is already listed. The scan stops at the first empty slot, so only slots
        /// before it are checked for a match. With all ten slots filled and no match, index stays
        /// -1 and the file is not shown.
        /// </summary>
        private void AddInprogressUpload(MessageManagerEvent messageEvent)
        {
            DeviceControlItem item = messageEvent.ManagerEvent as DeviceControlItem;
            // The path arrives encoded and is decoded before the name is taken.
            string path = Utility.DecodeFilePath(item.FilePath.ToString());
            string fileName = Path.GetFileNameWithoutExtension(path);
            int index = -1;
            bool found = false;
            for (int i = 0; i < m_lastUploaded.Length; i++)
            {
                if (m_lastUploaded[i].Text == String.Empty)
                {
                    index = i;
                    break;
                }
                if (m_lastUploaded[i].Text.Equals(fileName))
                {
                    found = true;
                }
            }

            if (!found && index >= 0)
            {
                m_lastUploaded[index].Text = fileName;
                m_statusUpload.MenuItems.Add(m_lastUploaded[index]);
            }
        }


        /// <summary>
        /// Removes the file's first matching slot from Active Uploads and frees it; a completed
        /// upload is also added to the completed ring, while a failed one is only removed.
        /// </summary>
        private void MarkUploadDone(MessageManagerEvent messageEvent, bool complete)
        {
            ServerResponseItem item = messageEvent.ManagerEvent as ServerResponseItem;
            string path = Utility.DecodeFilePath(item.FilePath);
            string fileName = Path.GetFileNameWithoutExtension(path);

            for (int i = 0; i < m_lastUploaded.Length; i++)
            {
                if (m_lastUploaded[i].Text.Equals(fileName))
                {
                    m_statusUpload.MenuItems.Remove(m_lastUploaded[i]);
                    m_lastUploaded[i].Text = string.Empty;
                    break;
                }
            }

            if (complete)
            {
                // Ring of ten: the first completion after the menu is enabled goes to slot 0, and
                // each later one to m_completedLocation % 10. Example: the eleventh completion has
                // location 10, index 0, and overwrites the oldest name.
                int index = 0;
                if (!m_statusComplete.Enabled)
                {
                    m_statusComplete.Enabled = true;
                    m_completedLocation = 0;
                }
                else
                {
                    m_completedLocation++;
                    index = m_completedLocation % 10;
                }

                // Each slot item is attached to the menu once; a reused slot just gets new text.
                if(!m_statusComplete.MenuItems.Contains(m_completedUploaded[index]))
                {
                    m_statusComplete.MenuItems.Add(m_completedUploaded[index]);
                }
                m_completedUploaded[index].Text = fileName;
            }
        }
        #endregion Uploading

        #region Client authentication methods

        /// <summary>
        /// Credentials live in LocalApplicationData under WelsaRa\subscriber.cfg, read with the
        /// current user and domain names.
        /// </summary>
        private ClientAuthenticationItem LoadClientAuthentication()
        {
            
            string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            appDataFolder = Path.Combine(appDataFolder, "WelsaRa");
            string fileName = Path.Combine(appDataFolder, "subscriber.cfg");
            ClientAuthenticationItem clientAuthItem = m_clientAuthFile.ReadFromFile(fileName,
                System.Environment.UserName, System.Environment.UserDomainName);
            return clientAuthItem;

        }
        /// <summary>
        /// Deletes the stored credentials file if it exists; it uses the same path as
        /// LoadClientAuthentication.
        /// </summary>
        private void ClearLoginFile()
        {
            string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            appDataFolder = Path.Combine(appDataFolder, "WelsaRa");
            string fileName = Path.Combine(appDataFolder, "subscriber.cfg");

            FileInfo fileInfo = new FileInfo(fileName);

            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }
        }

        /// <summary>
        /// Creates the WelsaRa folder if needed, then writes the credentials for the current user
        /// and domain. With overwriteExisting false, an existing file is left untouched.
        /// </summary>
        private void WriteLoginFile(string facebookID, string accessToken, bool overwriteExisting)
        {
            string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            appDataFolder = Path.Combine(appDataFolder, "WelsaRa");
            DirectoryInfo directoryInfo = new DirectoryInfo(appDataFolder);
            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
            }
            string fileName = Path.Combine(appDataFolder, "subscriber.cfg");
            ClientAuthenticationItem clientAuthItem = new ClientAuthenticationItem();
            clientAuthItem.FacebookID = facebookID;
            clientAuthItem.AccessToken = accessToken;

            if (!overwriteExisting)
            {
                FileInfo fileInfo = new FileInfo(fileName);
                if (!fileInfo.Exists)
                {
                    m_clientAuthFile.WriteToFile(clientAuthItem, 
                        fileName, System.Environment.UserName, System.Environment.UserDomainName);
                }
            }
            else
            {
                m_clientAuthFile.WriteToFile(clientAuthItem, 
                    fileName, System.Environment.UserName, System.Environment.UserDomainName);
            }
        }
        #endregion Client authentication methods
        /// <summary>
        /// Stops the manager, removes its registrations and nulls the field, which is what
        /// DisplaySignInWindow and Run test for. It does nothing when the field is already null.
        /// </summary>
        private void KillMessageManager()
        {
            if (m_messageManager != null)
            {
                m_messageManager.Stop();
                m_messageManager.UnRegister(this);
                m_windowManager.UnRegister(m_messageManager);
                m_messageManager = null;
            }
        }
        /// <summary>
        /// Two-stage check: the system must report a connection, and then one byte must actually be
        /// read from the product site. A WebException or IOException means no connection.
        /// </summary>
        private bool IsInternetThere()
        {
            bool result = false;

            if (Network.HasInternetConnection())
            {
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    // Bypassing the cache keeps a cached page from passing as a live connection.
                    wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                    wc.Headers.Add("user-agent", "MusicValviRio/1.3(Windows;)");
                    try
                    {
                        using (Stream stream = wc.OpenRead("http://www.tunesync.example"))
                        {
                            // ReadByte returns -1 at end of stream, so result is true only when
                            // data arrived; the timeout limits a stalled read to one second.
                            stream.ReadTimeout = 1000;
                            int testByte = stream.ReadByte();
                            result = testByte >= 0;
                        }
                    }
                    catch (System.Net.WebException)
                    {
                    }
                    catch (IOException)
                    {
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Enters recovery: shows the signed-out error status and a warning, sets m_networkDown so
        /// Run waits for the internet, and sets m_restartMessageManager so Run then rebuilds the
        /// MessageManager.
        /// </summary>
        private void HandleNetworkDown()
        {
            m_notificationIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Warning;

            UpdateNotificationStatus("Music ValviRio: Network down.  Please wait.", false, true);
            ShowBalloonTip("Music ValviRio cannot connect to the Internet", "Uh oh");
            m_networkDown = true;
            m_restartMessageManager = true;
            UpdateIconAsError();
        }
    }
}
