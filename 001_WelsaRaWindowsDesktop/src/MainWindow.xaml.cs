using System.Windows;

using WelsaRa.Common;
using WelsaRa.Common.Enums;
using WelsaRa.Common.Utilities;

namespace WelsaRa.WindowsDesktop
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private WindowsDesktopClient m_desktopClient;

        public MainWindow()
        {
            LogException.s_useEventLog = false;

            // THis will prevent multiple instance of this application.
            if (ProcessCheck.ThisProcessAlreadyExistsForThisUser() == false)
            {
                InitializeComponent();

                // Only the first instance for this user builds the window and client; a duplicate
                // shuts down with neither created.
                m_desktopClient = new WindowsDesktopClient(this);
            }
            else
            {
                // Shutdown this instance.
                Application.Current.Shutdown();
            }
        }
    }
}
