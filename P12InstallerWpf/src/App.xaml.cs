/*
 * Shows a splash window at startup, then after a one-second wait on a background task switches to
 * the real main window on the UI thread and closes the splash.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var splashScreen = new SplashScreen();

            MainWindow = splashScreen;
            splashScreen.Show();

            Task.Factory.StartNew(() => {
                Thread.Sleep(1000);

                Dispatcher.Invoke(new Action(() => {
                    var mainWindow = new MainWindow();

                    // The main window is assigned and shown before the splash closes, so an open
                    // main window exists throughout the switch.
                    MainWindow = mainWindow;
                    mainWindow.Show();
                    splashScreen.Close();
                }));
            });
        }
    }
}
