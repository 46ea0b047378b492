/*
 * Starts the Windows Forms application. UI-thread exceptions go to a handler that logs them, shows
 * a message and exits. MainForm is then built and run, and start and end are logged. The constants
 * hold host and page names and numeric result codes.
 */
using System;
using System.Windows.Forms;
using jp.co.obronex.clientApp.foundation.logger;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    public static class Program
    {
        public const string INIT_INST_KEY = "";
        public const string ISSUE_HOST = "issue.certportal.example";
		public const string ISSUE_PAGE = "/issue/";
		
		public const string VERIFY_HOST = "certportal.example";
		public const string VERIFY_PAGE = "/9/conntest.php";

        // General error
        public const int ERR_LICENSE_NO_IS_NOT_MATCH = 1;
        public const int ERR_INSTALL_KEY_IS_NOT_ACTIVATED = 2;
        /// <summary>
        /// Codes 1 to 3 are general errors, 4 to 6 import errors and 7 to 9 outcomes of removing a
        /// certificate.
        /// </summary>
        public const int ERR_ALREADY_INSTALLED = 3;
        
        // Import error
        public const int ERR_P12FILE_IS_NOT_READABLE = 4;
        public const int ERR_MAC_ADDR_IS_NOT_MATCH = 5;
        public const int ERR_INVALID_SERIAL_NO = 6;

        // Remove target cert
        public const int ERR_NOT_FIND_TARGET_CERT = 7;
        public const int ERR_CANT_REMOVE_TARGET_CERT = 8;
        /// <summary>
        /// Although it sits with the error codes, 9 reports a successful removal.
        /// </summary>
        public const int OK_REMOVE_TARGET_CERT = 9;

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must be called before any window is created, or it throws
            // InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);

            // ハンドルされていない例外発生時処理
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            // CatchException sends UI-thread exceptions to the ThreadException handler whatever
            // the configuration file says; it too must come before any window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            try
            {
                Logger.Output.Info("start.");
                // An exception thrown while constructing MainForm is caught below. A form that
                // closed itself while being constructed is already disposed and is not run.
                MainForm form = new MainForm();
                if (!form.IsDisposed)
                {
                    // Blocks until the form closes; exceptions in the message loop go to
                    // Application_ThreadException, so the catch below mostly sees construction
                    // failures.
                    Application.Run(form);
                }
            }
            catch (Exception e)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, e);
                System.Console.Error.Write("A thread exception occurred!");
            }
            finally
            {
                // In a finally block, "end." is logged after both a normal close and a caught
                // exception.
                Logger.Output.Info("end.");
            }
        }

        // 未補足エラー ハンドラー
        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            try
            {
                if( e.Exception != null )
                {
                    Logger.Output.Fatal( Logger.EXCEPTION_DETECTED, e.Exception );
                }

                MessageBox.Show( e.Exception.Message, "エラー" );
            }
            finally
            {
                // Exit sits in finally so the application shuts down even if logging or the
                // message box throws; Run then returns and Main logs its end.
                Application.Exit();
            }
        }

    }
}
