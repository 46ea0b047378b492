using System.Windows;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    /// <summary>
    /// The window that App shows for a second before MainWindow.
    /// </summary>
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
        }
    }
}
