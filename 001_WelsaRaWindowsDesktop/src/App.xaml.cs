/*
 * Partial application class whose constructor loads the XAML-defined startup window.
 */
namespace WelsaRa.WindowsDesktop
{
    public partial class App
    {
        public App()
        {
            InitializeComponent();
        }
    }
}
