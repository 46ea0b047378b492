/*
 * Runs a certificate installation wizard in one window. An install key is typed into five boxes,
 * and the proxy and install panels appear only once every box validates. The install handler then
 * runs a fixed chain of blocking calls on background tasks: check the key, set the proxy, fetch
 * one combined payload, register the personal certificate and then the root certificate cut from
 * it, confirm the personal certificate by serial number, and test a connection. Every step works
 * through the object in _p, which the constructor creates and Window_Loaded initialises; _isProc
 * blocks closing while the chain runs. A second tab opens or zips the log folder and can start an
 * older executable, after which this window closes.
 */
using jp.co.obronex.clientApp.foundation.logger;
using ICSharpCode.SharpZipLib.Zip;
using jp.co.obronex.clientApp.common;
using Microsoft.Win32;
using System;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        // 接続先ホストおよびページ
        public const string INIT_INST_KEY = "";
        /// <summary>
        /// Public host and page pairs, one for issuing and one for verifying, readable from outside
        /// the window as constants.
        /// </summary>
        public const string ISSUE_HOST = "issue.obronex.example";
        public const string ISSUE_PAGE = "/issue/";
        public const string VERIFY_HOST = "obronex.example";
        public const string VERIFY_PAGE = "/9/conntest.php";

        #region プロパティ


        /// <summary>
        /// Result codes 1 to 9 share one numbering, and the last one, 9, reports a successful
        /// removal, so a nonzero code on its own does not mean failure.
        /// </summary>
        public const int ERR_LICENSE_NO_IS_NOT_MATCH = 1;      // ライセンスNoが一致しません
        public const int ERR_INSTALL_KEY_IS_NOT_ACTIVATED = 2; // インストールキーが有効化されていません
        public const int ERR_ALREADY_INSTALLED = 3;            // インストールされています
        public const int ERR_P12FILE_IS_NOT_READABLE = 4;      // p12ファイルが読み込めない
        public const int ERR_MAC_ADDR_IS_NOT_MATCH = 5;        // MACアドレスが一致しない
        public const int ERR_INVALID_SERIAL_NO = 6;            // シリアル番号が不正です
        public const int ERR_NOT_FIND_TARGET_CERT = 7;         // 指定されたシリアルNoの証明書が見つからない
        public const int ERR_CANT_REMOVE_TARGET_CERT = 8;      // 指定されたシリアルNoの証明書の削除に失敗
        public const int OK_REMOVE_TARGET_CERT = 9;            // 指定されたシリアルNoの証明書削除に成功

        /// <summary> 処理モジュール </summary>
        Protocol _p;

        /// <summary> メッセージ </summary>
        StringBuilder _msg;

        /// <summary> メッセージ文字列 </summary>
        string _strMsg;

        /// <summary> 処理中フラグ </summary>
        bool _isProc;
        #endregion

        public MainWindow()
        {
            // Each handler brackets its work with start and end log lines; the end line is written
            // from finally, so it also appears when an exception was logged.
            Logger.Output.Info("start.");


            // Exceptions are logged as fatal and not rethrown, so the window is still created;
            // fields assigned after the failing line keep their defaults, and _p stays null if the
            // failure comes before it is created.
            try
            {
                InitializeComponent();
                // Runs right after InitializeComponent so all step panels start hidden and the key
                // boxes empty; clearing the boxes raises TextChanged, but that handler does
                // nothing until IsLoaded is true.
                InitializeControls();

                // ウィンドウ移動
                this.MouseLeftButtonDown += (sender, e) => this.DragMove();
                string strAppRootDir = CommonFunc.GetAppRootDir();      // アプリケーションのrootパスを取得

                // Writes a diagnostic header to the log: OS details, runtime version, domain and
                // user with their group type, the build-date version, and the name of each file
                // directly in the application root.
                Logger.Output.Info("====================================================================================================");
                Logger.Output.Info("[SystemInfo]");
                Logger.Output.Info("OS/version:" + OsMng.Ver);
                Logger.Output.Info("OS/version name:" + OsMng.VerName);
                Logger.Output.Info("Platform:" + OsMng.Platform);
                Logger.Output.Info("OS/major version:" + OsMng.MajorVer);
                Logger.Output.Info("OS/minor version:" + OsMng.MinorVer);
                Logger.Output.Info("OS/build version:" + OsMng.BuildVer);
                Logger.Output.Info("OS/revision:" + OsMng.RevisionVer);
                Logger.Output.Info("OS/service pack:" + OsMng.ServicePack);
                Logger.Output.Info("OS/major revision version:" + OsMng.MajorRevisionVer);
                Logger.Output.Info("OS/minor revision version:" + OsMng.MinorRevisionVer);
                Logger.Output.Info(".NET version:" + Environment.Version.ToString());
                Logger.Output.Info("DomainName:" + UserMng.Domain);
                Logger.Output.Info("UserName:" + UserMng.Name);
                Logger.Output.Info("UserType:" + UserMng.getUserType()); 
                Logger.Output.Info("AdminMemberType:" + UserMng.getAdminMemberType());
                // The version is the assembly creation date formatted yy.MM.dd, that is year,
                // month and day each as two digits separated by dots; Window_Loaded and the second
                // tab show the same text.
                Logger.Output.Info("AppVersion:" + CommonFunc.GetAssemblyCreationDate().ToString("yy.MM.dd"));
                Logger.Output.Info("AppRootDir:" + strAppRootDir);
                // Directory.GetFiles with only a path lists the top level, so files in subfolders
                // such as the log folder are not logged here.
                string[] files = Directory.GetFiles(strAppRootDir);        // アプリケーションのルートパスのファイル一覧
                foreach (string file in files)
                {
                    Logger.Output.Info("AppFiles:" + Path.GetFileName(file));
                }
                Logger.Output.Info("====================================================================================================");

                // The fields are set last, after the logging; an exception in the logging leaves
                // _p null and Window_Loaded then fails on its first use of _p.
                _msg = null;
                _strMsg = String.Empty;
                _p = new Protocol();
                _isProc = false;
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
            }
            finally
            {
                Logger.Output.Info("end.");
            }
        }

        #region イベント処理

        /// <summary>
        /// ウィンドウロードイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Output.Info("start.");

            try
            {
                // The checks below run in a fixed order: protocol init, proxy detection, runtime
                // version, administrator warning. Only a failed init or a missing runtime closes
                // the window.
                TitleVersion.Text = "Ver " + CommonFunc.GetAssemblyCreationDate().ToString("yy.MM.dd");

                // 初期化
                if (!_p.Init(this))
                {
                    // When _p.Init returns false, the window closes at once and none of the later
                    // checks run.
                    Logger.Output.Info("Close.");
                    this.Close();
                    return;
                }

                //プロキシ情報を取得
                if (!_p.InitProxy())
                {
                    // 失敗
                    _msg = new StringBuilder();
                    // A proxy detection failure is not fatal: the text is appended to TxtStatus
                    // with a trailing new line and shown in a dialog, and loading goes on with
                    // empty proxy fields.
                    _msg.AppendLine("プロキシの設定を自動で読み込めませんでした。").Append("手動でのプロキシ設定が必要になる可能性があります。");
                    TxtStatus.Text += GetMessage(_msg.ToString(), true);
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, _msg.ToString(),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // 成功の場合、情報をコントロールに表示する
                    if (_p.UseAutoConfig())
                    {
                        // Setting IsChecked to true raises the Checked event. If
                        // ChkUseAutoConfig_Checked handles it, it shows TxtPacUrl and disables the
                        // manual fields; the next lines hide the URL again, and ShowProxyInfo
                        // brings it back with the panel.
                        ChkUseAutoConfig.IsChecked = true;
                        TxtPacUrl.Text = _p.GetPacUrl();
                        TxtPacUrl.Visibility = Visibility.Hidden;
                    }
                    else if (_p.IsProxyEnable())
                    {
                        // Address and port are filled in only when no auto-config script was found
                        // and a proxy is enabled; otherwise the manual fields stay empty.
                        TxtProxyAddr.Text = _p.GetProxyAddr();
                        TxtProxyPort.Text = _p.GetProxyPort().ToString();
                    }
                }

                // .NET Framework 4.6.2 以降のバージョンがインストールされていない場合、
                // 正しく動作しないモジュールがあるため、インストールを促す
                if (!NetFrameworkMng.HasSupportedVersion())
                {
                    // This check comes after proxy detection, so a proxy warning dialog can appear
                    // before this one. After it, the window closes and the administrator check
                    // never runs.
                    _msg = new StringBuilder();
                    _msg.AppendLine("このアプリケーションを起動するには、").Append(".NET Framework 4.6.2 以降のバージョンをインストールしてください。");
                    TxtStatus.Text += _msg.ToString();
                    Logger.Output.Info(_msg.ToString());
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, _msg.ToString(),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                    return;
                }

                // ユーザがローカルのAdministratorsグループに属する場合、管理者アカウントでログインしていると思われる
                if (UserMng.IsAdmin() || UserMng.IsAdminMember())
                {
                    // Administrator users get two informational dialogs one after the other.
                    // Neither stops the tool; after they are closed, setup continues as for any
                    // other user.
                    _msg = new StringBuilder();
                    _msg.AppendLine("このツールは")
                        .AppendLine("　実際にobronexを利用するユーザさんのWindowsアカウントで起動してください。")
                        .AppendLine()
                        .AppendLine("異なるWindowsアカウントでサインインしている場合は")
                        .AppendLine("　一度サインアウトしてから、正しいアカウントでサインイン後、本ツールを起動してください。")
                        .AppendLine()
                        .Append("正しければこのままインストール作業を進めてください。");
                    MessageForm.ShowDialog(this, "確認１", _msg.ToString(),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    _msg = new StringBuilder();
                    _msg.AppendLine("このツールを 「右クリック -> 管理者として実行」 すると証明書が正しくインストールされません。")
                        .AppendLine("実際にobronexを利用するユーザさんのWindowsアカウントでそのまま起動してください。")
                        .AppendLine()
                        .Append("※このメッセージは 「右クリック -> 管理者として実行」 していない方にも表示されます。");
                    MessageForm.ShowDialog(this, "確認２", _msg.ToString(),
                        MessageBoxButton.OK, MessageBoxImage.Information);

                }

                // Focusing the first key box raises its GotFocus handler, which re-runs
                // VerifyAllLicenseText and selects the box's content.
                TxtInstKey1.Focus();
                TxtInstKey1.SelectAll();
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                // An exception here is reported but does not close the window, so later parts of
                // loading, such as the focus move, may be skipped.
                MessageForm.ShowDialog(this, MessageForm.TITLE_E, ex.Message,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Logger.Output.Info("end.");
            }
        }

        // 最小化
        private void WindowSizeMinimize_Click(object sender, RoutedEventArgs e)
        {
            // Like the other title-bar and tab handlers, this logs and rethrows instead of showing
            // a dialog, so the exception reaches the dispatcher.
            try
            {
                this.WindowState = WindowState.Minimized;
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                throw;
            }
        }

        // 閉じる
        private void WindowClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A click on close is ignored silently while the install chain runs; ControlsLock
                // also disables the button in that time.
                if (!_isProc)
                { this.Close(); }
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                throw;
            }
        }

        /// <summary>
        /// Mainタブの表示が変わったときに発生します。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnChangeMainTab(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The test reads MainTab.SelectedIndex, not the event arguments, so a
                // SelectionChanged bubbling up from a nested selector refreshes only while the
                // second tab is selected.
                if (MainTab.SelectedIndex == 1)
                {
                    AboutVersion.Text = "Ver " + CommonFunc.GetAssemblyCreationDate().ToString("yy.MM.dd");
                    // The older-version link is shown only if its executable exists at the moment
                    // the tab is selected; the check is repeated on each selection.
                    BtnPrevVersionLink.Visibility = IsExistsPrevVersionApp() ? Visibility.Visible : Visibility.Hidden;
                    // This path is the only place AboutLogDir.Text is filled, and both OpenLogDir
                    // and the log download read it, so neither has a folder until this tab has
                    // been shown.
                    AboutLogDir.Text = Path.Combine(CommonFunc.GetAppRootDir(), Config.LOG_FOLDER_NAME);
                }
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                throw;
            }
        }

        /// <summary>
        /// ログフォルダを開くボタンのクリック時に発生するイベントハンドラです。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenLogDir(object sender, RoutedEventArgs e)
        {
            // The folder path is handed to Process.Start, which opens it through the shell. An
            // empty or missing path throws, and the exception is logged and rethrown.
            try
            {
                // ログフォルダを開く
                Process.Start(AboutLogDir.Text);
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                throw;
            }
        }

        /// <summary>
        /// ログダウンロードボタンのクリック時に発生するイベントハンドラです。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void DownloadLogButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Output.Info("DownloadLogButton_Click start.");

            // hasDirectory becomes true only when a destination is confirmed. On cancel nothing is
            // zipped, and finally just restores the button and the ring.
            bool hasDirectory = false;  // ダウンロード先ディレクトリの存在（存在する場合True、存在しない場合False）
            string selectedPath = String.Empty;     // ダウンロード先ディレクトリのパス
            // The default zip name is used as the file inside a chosen folder, or as the suggested
            // name in the save dialog.
            string zipFileName = "obronex証明書インストーラーログ.zip";

            // ディレクトリ選択ダイアログ
            try
            {
                // A shared flag picks the dialog. The folder picker always writes zipFileName into
                // the chosen folder, while the save dialog lets the user name the file and prompts
                // before overwriting.
                if (CommonVar.Instance.IsOldFolderDialog)
                {
                    // ディレクトリ選択ダイアログ
                    FolderBrowserDialog fd = new FolderBrowserDialog()
                    {
                        Description = "フォルダの選択",
                        RootFolder = Environment.SpecialFolder.Desktop,
                        SelectedPath = CommonFunc.GetDesktopDir(false),
                        ShowNewFolderButton = true
                    };

                    // ディレクトリ選択ダイアログを表示
                    if (fd.ShowDialog(this) == true)
                    {
                        hasDirectory = true;
                        selectedPath = Path.Combine(fd.SelectedPath, zipFileName);
                    }
                }
                else
                {
                    SaveFileDialog sf = new SaveFileDialog()
                    {
                        Title = "ファイル名の指定",
                        Filter = "Zip File|*.zip",
                        DefaultExt = ".zip",
                        AddExtension = true,
                        InitialDirectory = CommonFunc.GetDesktopDir(false),
                        FileName = zipFileName,
                        OverwritePrompt = true
                    };

                    if (sf.ShowDialog() == true)
                    {
                        // The save dialog's result is used only if its folder exists; otherwise
                        // hasDirectory stays false and the click does nothing further.
                        if (Directory.Exists(Path.GetDirectoryName(sf.FileName)))
                        {
                            hasDirectory = true;
                            selectedPath = sf.FileName;
                        }
                    }
                }

                if (hasDirectory)
                {
                    // The ring replaces the button for the whole operation, and finally swaps them
                    // back on every path, including errors.
                    ProgRingLogDownload.Visibility = Visibility.Visible;
                    DownloadLogButton.Visibility = Visibility.Hidden;

                    // A fixed 2000 ms pause runs with the ring visible, before any file work
                    // starts.
                    await Task.Delay(2000);

                    // A random file name, which makes no file, gives a work folder name unlikely
                    // to clash, for example "w143kxnu.idb" becomes "w143kxnu_log".
                    string workDirName =
                        Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) +
                        "_log";

                    // The zip is built from a copy placed under the application root rather than
                    // from the live log folder. The copy is removed afterwards, also when copying or
                    // zipping fails.
                    string tempDir = Path.Combine(CommonFunc.GetAppRootDir(), workDirName);
                    // Control values are copied into locals before Task.Run, because the
                    // background lambda must not read WPF controls, which belong to the UI thread.
                    string zipDirFileName = selectedPath;
                    string srcPath = AboutLogDir.Text;

                    await Task.Run(() =>
                    {
                        try
                        {
                            // 一時ディレクトリ作成
                            CommonFunc.CreateDir(tempDir);

                            // ログディレクトリを一時ディレクトリにコピー
                            CommonFunc.CopyDir(srcPath, tempDir);

                            // ダウンロード先に同名でzipファイルが存在する場合は削除
                            if (File.Exists(zipDirFileName))
                            {
                                // An existing file with the same name is deleted first, so the zip
                                // is always written fresh, whichever dialog chose the path.
                                File.Delete(zipDirFileName);
                            }

                            // zipディレクトリファイル
                            StringBuilder zipExt = new StringBuilder();
                            zipExt.Append(".log");
                            FastZip zip = new FastZip();
                            // recurse is true, so subfolders of the copy are included. SharpZipLib
                            // reads the file filter ".log" as a regular expression matched against
                            // names, and null means no directory filter.
                            zip.CreateZip(zipDirFileName, tempDir, true, zipExt.ToString(), null);
                        }
                        finally
                        {
                            // コピーしたディレクトリ削除（失敗した場合も）
                            if (Directory.Exists(tempDir))
                            {
                                // Cleanup runs inside the task's finally. An exception from
                                // copying or zipping still propagates through the await to the
                                // outer catch after the copy is removed.
                                CommonFunc.DeleteDir(new DirectoryInfo(tempDir));
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, including dialog or copy errors, is logged and shown; the partially
                // written zip, if any, is left where it is.
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                MessageForm.ShowDialog(this, MessageForm.TITLE_E, ex.Message,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ProgRingLogDownload.Visibility = Visibility.Hidden;
                DownloadLogButton.Visibility = Visibility.Visible;

                // This completion line is written from finally, so it also appears after a cancel
                // or an error.
                Logger.Output.Info("VersionUpDownloadLogButton_ClickLink_Click complete.");
            }
        }

        /// <summary>
        /// 旧バージョンリンクのクリック時に発生するイベントハンドラです。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnPrevVersionLink_Click(object sender, RoutedEventArgs e)
        {
            Logger.Output.Info("BtnPrevVersionLink_Click start.");
            try
            {
                // The ring replaces the link while the launch is attempted; finally restores the
                // link even after Close.
                ProgRingPrevVersion.Visibility = Visibility.Visible;
                BtnPrevVersionLink.Visibility = Visibility.Hidden;

                // A fixed 1000 ms pause runs with the ring visible before the path is checked.
                await Task.Delay(1000);

                string strPrevVersionAppPath = GetPrevVersionAppPath();

                // 前バージョンの「renvavia.exe」がない場合エラー
                StringBuilder msg = new StringBuilder();
                // The file is checked again here, since it may have been removed after the tab
                // showed the link; if it is missing, an error dialog appears and nothing is
                // started.
                if (!File.Exists(strPrevVersionAppPath))
                {
                    msg = new StringBuilder();
                    msg.Append("旧バージョンの「obronex証明書インストーラー」が見つからないため起動できません。");
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, msg.ToString(),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Process proc = new Process();
                proc.StartInfo.FileName = strPrevVersionAppPath;

                try
                {
                    // Process.Start runs on a background task. Any exception it throws is caught
                    // by the inner catch, which shows a retry and support message instead of the
                    // raw exception text.
                    Logger.Output.Info("PreviousVersion Path:" + strPrevVersionAppPath);

                    // 旧バージョンの「renvavia.exe」を起動する
                    await Task.Run(() => proc.Start());
                }
                catch (Exception ex)
                {
                    msg = new StringBuilder();
                    msg.AppendLine("旧バージョンの「obronex証明書インストーラー」を起動できませんでした。")
                        .AppendLine()
                        .AppendLine("何度かお試しいただき、それでも起動しない場合は、")
                        .Append("大変お手数をお掛けしますが、obronexサポートデスクまでご連絡ください。");
                    Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, msg.ToString(),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // This window closes only after the older executable started, so the two are not
                // left running side by side; the finally block still runs after Close.
                Close();
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                MessageForm.ShowDialog(this, MessageForm.TITLE_E, ex.Message,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ProgRingPrevVersion.Visibility = Visibility.Hidden;
                BtnPrevVersionLink.Visibility = Visibility.Visible;

                Logger.Output.Info("BtnPrevVersionLink_Click complete.");
            }
        }

        /// <summary>
        /// 旧バージョンのアプリのパスを取得
        /// </summary>
        /// <returns></returns>
        private string GetPrevVersionAppPath()
        {
            // カレントからアーカイブフォルダのパスを取得
            string strArchiveDir = Path.Combine(CommonFunc.GetAppRootDir(), Config.PAST_VERSION_APP_FOLDER_NAME);
            // アーカイブフォルダから旧バージョンの「renvavia.exe」のパスを取得
            string strPrevVersionApp = "renvavia.exe";
            // The old version is expected at "archive\renvavia.exe" under the application root.
            return Path.Combine(strArchiveDir, strPrevVersionApp);
        }

        /// <summary>
        /// 旧バージョンのアプリがあるかを判定する
        /// </summary>
        /// <returns>true:旧バージョンのアプリがある false:旧バージョンのアプリがない</returns>
        private bool IsExistsPrevVersionApp()
        {
            // Only existence is tested, not whether the file can be started;
            // BtnPrevVersionLink_Click handles a failed start.
            return File.Exists(GetPrevVersionAppPath());
        }

        #endregion イベント処理

        #region メッセージ処理

        /// <summary>
        /// 改行付きのメッセージを返す
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="isNewLine"></param>
        /// <returns></returns>
        private String GetMessage(String msg, Boolean isNewLine = false)
        {
            // Null or empty input gives an empty string even when isNewLine is true, so nothing at
            // all is appended to the status. For example, "abc" with true gives "abc" followed by
            // Environment.NewLine.
            if (String.IsNullOrEmpty(msg))
                return String.Empty;
            if (isNewLine)
                msg = msg + Environment.NewLine;
            return msg;
        }
        #endregion メッセージ処理

        #region Step1関連
        /// <summary>
        /// 全ステップの初期化処理
        /// </summary>
        private void InitializeControls()
        {
            // Resets all four steps to their hidden start state; steps 2 and 3 become visible only
            // through VerifyAllLicenseText.
            InitializeStep1Controls();
            InitializeStep2Controls();
            InitializeStep3Controls();
            InitializeStep4Controls();
        }

        /// <summary>
        /// Step1表示時初期化処理
        /// </summary>
        private void InitializeStep1Controls()
        {
            // The five boxes each hold one five-character group; GetLicenseStr joins them in this
            // order.
            TxtInstKey1.Text = String.Empty;
            TxtInstKey2.Text = String.Empty;
            TxtInstKey3.Text = String.Empty;
            TxtInstKey4.Text = String.Empty;
            TxtInstKey5.Text = String.Empty;
        }

        private void TxtInstKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set while the window loads, such as the clearing in InitializeStep1Controls, is
            // ignored here.
            if (this.IsLoaded)
            {
                try
                {
                    TextBox curText = (TextBox)sender;
                    // VerifyLicenseText may write normalised text back into the box. That raises
                    // TextChanged again re-entrantly, and the nested call sees the cleaned text.
                    if (VerifyLicenseText(curText))
                    {
                        // 次のテキストボックスにカーソルを移動する
                        switch (curText.Name)
                        {
                            // A box that reaches five valid characters moves focus to the next box
                            // and selects its content, so typing straight through fills all five
                            // boxes.
                            case "TxtInstKey1":
                                TxtInstKey2.Focus();
                                TxtInstKey2.SelectAll();
                                break;
                            case "TxtInstKey2":
                                TxtInstKey3.Focus();
                                TxtInstKey3.SelectAll();
                                break;
                            case "TxtInstKey3":
                                TxtInstKey4.Focus();
                                TxtInstKey4.SelectAll();
                                break;
                            case "TxtInstKey4":
                                TxtInstKey5.Focus();
                                TxtInstKey5.SelectAll();
                                break;
                            case "TxtInstKey5":
                                // On the last box, every box is verified again; the proxy and
                                // install panels appear only if all five pass, and focus then goes
                                // to the install button either way.
                                VerifyAllLicenseText();
                                BtnInstExec.Focus();
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // Any edit that leaves a box incomplete or rewritten hides steps 2 and 3,
                        // so the install button is reachable only with five complete boxes.
                        HideProxyInfo();
                        HideInstallButton();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, ex.Message,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void TxtInstKey_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Verifying all boxes on each focus change lets the panels reappear when the user
                // returns to a box after completing the others out of order.
                VerifyAllLicenseText();

                // フォーカスを得たテキストボックスの内容を全選択する
                switch (((TextBox)sender).Name)
                {
                    // Selecting the focused box's whole content means the next keystroke replaces
                    // its group instead of inserting into it.
                    case "TxtInstKey1":
                        TxtInstKey1.Focus();
                        TxtInstKey1.SelectAll();
                        break;
                    case "TxtInstKey2":
                        TxtInstKey2.Focus();
                        TxtInstKey2.SelectAll();
                        break;
                    case "TxtInstKey3":
                        TxtInstKey3.Focus();
                        TxtInstKey3.SelectAll();
                        break;
                    case "TxtInstKey4":
                        TxtInstKey4.Focus();
                        TxtInstKey4.SelectAll();
                        break;
                    case "TxtInstKey5":
                        TxtInstKey5.Focus();
                        TxtInstKey5.SelectAll();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                MessageForm.ShowDialog(this, MessageForm.TITLE_E, ex.Message,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// １つのインストールキーのテキストボックスの書式を検証する
        /// </summary>
        /// <param name="curText"></param>
        /// <returns></returns>
        private Boolean VerifyLicenseText(TextBox curText)
        {
            // 無効な文字列が入力された場合は、有効な文字数分は残して、残りを空にして返す
            string tmpStr = curText.Text;
            // The caret position is taken before normalisation, because assigning Text moves the
            // caret.
            var selectIdx = curText.SelectionStart;
            // 指定された文字列を認証キーの正規形に処理変更する
            if (MyEncode.NormalizeLicenseText(ref tmpStr))
            {
                // When NormalizeLicenseText reports a change, the cleaned text is written back and
                // the caret put one place before where it was; for example a rejected third
                // character with the caret at 3 leaves it at 2. The box then counts as incomplete.
                curText.Text = tmpStr;
                curText.SelectionStart = selectIdx - 1;
                return false;
            }
            else if (tmpStr.Length == 5)
            {
                // Only unchanged text of exactly five characters counts as complete: four
                // characters, or text just rewritten, return false.
                return true;
            }
            return false;
        }

        /// <summary>
        /// 全体のインストールキーのテキストボックスの書式を検証する
        /// </summary>
        /// <returns></returns>
        private Boolean VerifyAllLicenseText()
        {
            // && stops at the first incomplete box, so later boxes are neither checked nor
            // normalised. This method only shows the panels; hiding them is left to TextChanged.
            if (VerifyLicenseText(TxtInstKey1) &&
                VerifyLicenseText(TxtInstKey2) &&
                VerifyLicenseText(TxtInstKey3) &&
                VerifyLicenseText(TxtInstKey4) &&
                VerifyLicenseText(TxtInstKey5))
            {
                ShowProxyInfo();
                ShowInstallButton();
                return true;
            }
            return false;
        }
        #endregion Step1関連

        #region Step2関連
        /// <summary>
        /// Step2表示時初期化処理
        /// </summary>
        private void InitializeStep2Controls()
        {
            // Clears the proxy inputs and resets the checkbox and its note text as well as hiding
            // the panels, unlike HideProxyInfo, which only hides.
            Step2Msg.Visibility = Visibility.Hidden;
            UseAutoConfigPanel.Visibility = Visibility.Hidden;
            AddrPortPanel.Visibility = Visibility.Hidden;
            UserPasswdPanel.Visibility = Visibility.Hidden;
            NoteProxyPanel.Visibility = Visibility.Hidden;
            ChkUseAutoConfig.IsChecked = false;
            TxtPacUrl.Text = string.Empty;
            TxtPacUrl.Visibility = Visibility.Hidden;
            GetUseAutoConfigNote().Text = "自動構成スクリプトを使う";
            TxtProxyAddr.Text = String.Empty;
            TxtProxyPort.Text = String.Empty;
            TxtProxyUser.Text = String.Empty;
            TxtProxyPasswd.Password = String.Empty;
        }

        /// <summary>
        /// chkUseAutoConfigのNoteを取得
        /// </summary>
        /// <returns></returns>
        private TextBlock GetUseAutoConfigNote()
        {
            // The note is looked up by name through the checkbox's name scope and cast to
            // TextBlock; the Checked and Unchecked handlers swap its text.
            return (TextBlock)ChkUseAutoConfig.FindName("TxbUseAutoConfigNote");
        }

        /// <summary>
        /// プロキシ情報入力項目を非表示
        /// </summary>
        private void HideProxyInfo()
        {
            // Only visibility changes: the typed proxy values, the checkbox state and TxtPacUrl's
            // own visibility are kept for when the panels reappear.
            Step2Msg.Visibility = Visibility.Hidden;
            UseAutoConfigPanel.Visibility = Visibility.Hidden;
            AddrPortPanel.Visibility = Visibility.Hidden;
            UserPasswdPanel.Visibility = Visibility.Hidden;
            NoteProxyPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// プロキシ情報入力項目を表示
        /// </summary>
        private void ShowProxyInfo()
        {
            Step2Msg.Visibility = Visibility.Visible;
            UseAutoConfigPanel.Visibility = Visibility.Visible;
            // The PAC URL box follows the checkbox each time the panels are shown, undoing the
            // hide that Window_Loaded applied after auto-detection.
            if ((bool)ChkUseAutoConfig.IsChecked)
            {
                TxtPacUrl.Visibility = Visibility.Visible;
            }
            else
            {
                TxtPacUrl.Visibility = Visibility.Hidden;
            }
            AddrPortPanel.Visibility = Visibility.Visible;
            UserPasswdPanel.Visibility = Visibility.Visible;
            NoteProxyPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// プロキシ情報入力項目を有効化
        /// </summary>
        private void EnableProxy()
        {
            // Only IsEnabled changes; the values stay in the boxes, and BtnInstExec_Click still
            // reads them from disabled fields.
            TxtProxyAddr.IsEnabled = true;
            TxtProxyPort.IsEnabled = true;
            TxtProxyUser.IsEnabled = true;
            TxtProxyPasswd.IsEnabled = true;
        }

        /// <summary>
        /// プロキシ情報入力項目を無効化
        /// </summary>
        private void DisableProxy()
        {
            // Disabling keeps the typed values; it only stops editing while the auto-config script
            // is selected.
            TxtProxyAddr.IsEnabled = false;
            TxtProxyPort.IsEnabled = false;
            TxtProxyUser.IsEnabled = false;
            TxtProxyPasswd.IsEnabled = false;
        }

        /// <summary>
        /// 自動構成スクリプトを使うチェック時処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChkUseAutoConfig_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Ticking the box shows the script URL and switches off manual proxy entry;
                // BtnInstExec_Click later decides from the script's result whether the manual
                // values are used.
                if ((bool)ChkUseAutoConfig.IsChecked)
                {
                    TxtPacUrl.Visibility = Visibility.Visible;
                    GetUseAutoConfigNote().Text = "自動構成スクリプト：";
                    // 自動構成スクリプト使用時はプロキシ設定は使わない(新規ユーザー用)
                    DisableProxy();
                }
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                MessageForm.ShowDialog(this, MessageForm.TITLE_E, ex.Message,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 自動構成スクリプトを使うチェック解除時処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChkUseAutoConfig_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unticking restores the original note text and re-enables manual entry; the
                // script URL stays in TxtPacUrl but is hidden.
                if (!((bool)ChkUseAutoConfig.IsChecked))
                {
                    TxtPacUrl.Visibility = Visibility.Hidden;
                    GetUseAutoConfigNote().Text = "自動構成スクリプトを使う";
                    EnableProxy();
                }
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                MessageForm.ShowDialog(this, MessageForm.TITLE_E, ex.Message,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion Step2関連

        #region Step3関連
        /// <summary>
        /// Step3表示時初期化処理
        /// </summary>
        private void InitializeStep3Controls()
        {
            // TxtStatus is cleared only here and by BtnClearMsg_Click, so status lines from
            // earlier install attempts pile up.
            Step3Msg.Visibility = Visibility.Hidden;
            BtnInstExec.Visibility = Visibility.Hidden;
            TxtStatus.Visibility = Visibility.Hidden;
            TxtStatus.Text = String.Empty;
            BtnClearMsg.Visibility = Visibility.Hidden;
            ProgRingInstExec.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// ステップ3のコントロールを非表示
        /// </summary>
        private void HideInstallButton()
        {
            // The progress ring is not touched here; BtnInstExec_Click's finally hides it.
            Step3Msg.Visibility = Visibility.Hidden;
            BtnInstExec.Visibility = Visibility.Hidden;
            TxtStatus.Visibility = Visibility.Hidden;
            BtnClearMsg.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// ステップ3のコントロールを表示
        /// </summary>
        private void ShowInstallButton()
        {
            // TxtStatus becomes visible together with the install button, so messages appended
            // earlier, such as the proxy detection warning, first show up now.
            Step3Msg.Visibility = Visibility.Visible;
            BtnInstExec.Visibility = Visibility.Visible;
            TxtStatus.Visibility = Visibility.Visible;
            BtnClearMsg.Visibility = Visibility.Visible;
        }


        /// <summary>
        /// インストールキーを取得します。
        /// </summary>
        /// <returns></returns>
        private String GetLicenseStr()
        {
            // The groups are joined without separators, for example five groups of five characters
            // give a 25-character key for ChkLicenseString and GetP12.
            StringBuilder licenseStr = new StringBuilder();
            licenseStr.Append(TxtInstKey1.Text)
                .Append(TxtInstKey2.Text)
                .Append(TxtInstKey3.Text)
                .Append(TxtInstKey4.Text)
                .Append(TxtInstKey5.Text);
            return licenseStr.ToString();
        }

        /// <summary>
        ///  「Step3.証明書をインストール」ボタンのクリックイベントハンドラです。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnInstExec_Click(object sender, RoutedEventArgs e)
        {
            Logger.Output.Info("start.");

            // These locals carry values into and out of the Task.Run lambdas, which capture them;
            // each checkResult is reset to false before it is reused.
            var licenseStr = String.Empty;
            var pacUrl = String.Empty;
            var checkResult = false;
            var finFlag = false;
            try
            {
                // _isProc and ControlsLock block closing and clearing until finally reverses them,
                // which happens on every early return as well.
                _isProc = true;
                ControlsLock();
                BtnInstExec.Visibility = Visibility.Hidden;
                ProgRingInstExec.Visibility = Visibility.Visible;

                // ライセンスチェック
                Logger.Output.Info("インストールキーを検証しています。");
                // Each step follows one pattern: append a status line, await 100 ms, then run the
                // blocking call on the thread pool, so the UI thread never blocks.
                TxtStatus.Text += GetMessage("インストールキーを検証しています。", true);
                TxtStatus.ScrollToEnd();

                // The key is read on the UI thread before Task.Run, because the lambda must not
                // touch the text boxes.
                licenseStr = GetLicenseStr();

                await Task.Delay(100);
                await Task.Run(() =>
                {
                    checkResult = MyEncode.ChkLicenseString(licenseStr);
                });

                // A rejected key stops the chain before any proxy or network call, and the install
                // button returns through finally.
                if (!checkResult)
                {
                    Logger.Output.Info("check LicenseKey failed.");
                    _strMsg = "インストールキーを正しく入力してください。";
                    TxtStatus.Text += GetMessage(_strMsg, true);
                    TxtStatus.ScrollToEnd();
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, _strMsg,
                        MessageBoxButton.OK, MessageBoxImage.Error);

                    return;
                }

                Logger.Output.Info("check LicenseKey success.");

                // プロキシ設定
                if ((bool)ChkUseAutoConfig.IsChecked)
                {
                    // With the auto-config script ticked, the URL is read on the UI thread and
                    // tried on a background task.
                    Logger.Output.Info("use auto config checked.");
                    Logger.Output.Info("自動構成スクリプトを検証しています。");
                    TxtStatus.Text += GetMessage("自動構成スクリプトを検証しています。", true);
                    TxtStatus.ScrollToEnd();
                    pacUrl = TxtPacUrl.Text;

                    checkResult = false;

                    await Task.Delay(100);
                    await Task.Run(() =>
                    {
                        checkResult = _p.SetAutoProxyInfo(pacUrl);
                    });

                    // When the script works, the manual fields are re-enabled and overwritten with
                    // the address and port _p now holds, and the typed user and password are
                    // passed along with them. When it fails, the fields are disabled, SetProxyInfo
                    // is not called, and the chain still goes on.
                    if (checkResult)
                    {
                        // 自動構成スクリプトが動いた場合、PCのプロキシ設定も使用する(既存ユーザー用)
                        EnableProxy();
                        TxtProxyAddr.Text = _p.GetProxyAddr();
                        TxtProxyPort.Text = _p.GetProxyPort().ToString();
                        Logger.Output.Info("enable proxy.");
                        Logger.Output.Info("ProxyAddr:" + TxtProxyAddr.Text);
                        Logger.Output.Info("ProxyPort:" + TxtProxyPort.Text);
                        // Proxy credentials are logged only as a presence marker, never as their
                        // values.
                        Logger.Output.Info("ProxyUser:" + (String.IsNullOrEmpty(TxtProxyUser.Text.Trim()) ? "" : "----- (with input)"));
                        Logger.Output.Info("ProxyPasswd:" + (String.IsNullOrEmpty(TxtProxyPasswd.Password.Trim()) ? "" : "***** (with input)"));
                        Logger.Output.Info("プロキシ設定を検証しています。");
                        TxtStatus.Text += GetMessage("プロキシ設定を検証しています。", true);
                        TxtStatus.ScrollToEnd();
                        _p.SetProxyInfo(TxtProxyAddr.Text, TxtProxyPort.Text, TxtProxyUser.Text, TxtProxyPasswd.Password);
                    }
                    else
                    {
                        DisableProxy();
                        Logger.Output.Info("disable proxy.");
                    }
                }
                else
                {
                    // 自動構成スクリプトを使う指定なしの場合は　下記の設定を利用する
                    Logger.Output.Info("use auto config unchecked.");
                    // Without the script, the manual fields go to SetProxyInfo exactly as typed,
                    // empty strings included.
                    Logger.Output.Info("ProxyAddr:" + TxtProxyAddr.Text);
                    Logger.Output.Info("ProxyPort:" + TxtProxyPort.Text);
                    Logger.Output.Info("ProxyUser:" + (String.IsNullOrEmpty(TxtProxyUser.Text.Trim()) ? "" : "----- (with input)"));
                    Logger.Output.Info("ProxyPasswd:" + (String.IsNullOrEmpty(TxtProxyPasswd.Password.Trim()) ? "" : "***** (with input)"));
                    Logger.Output.Info("プロキシ設定を検証しています。");
                    TxtStatus.Text += GetMessage("プロキシ設定を検証しています。", true);
                    TxtStatus.ScrollToEnd();
                    _p.SetProxyInfo(TxtProxyAddr.Text, TxtProxyPort.Text, TxtProxyUser.Text, TxtProxyPasswd.Password);
                }

                //P12ファイル取得
                var errMsg = String.Empty;
                // GetP12 returns one string holding both the p12 data and the root certificate;
                // errMsg comes back by ref.
                var strP12andCA = String.Empty;
                Logger.Output.Info("証明書を取得しています。(数秒かかります)");
                TxtStatus.Text += GetMessage("証明書を取得しています。(数秒かかります)", true);
                TxtStatus.ScrollToEnd();

                await Task.Delay(100);
                await Task.Run(() =>
                {
                    strP12andCA = _p.GetP12(licenseStr, ref errMsg, false);
                });

                // A non-empty errMsg stops the chain even if data was returned, so it takes
                // priority over the payload check below.
                if (!String.IsNullOrEmpty(errMsg))
                {
                    Logger.Output.Info("_p.GetP12:" + errMsg);
                    ShowRegistFailedMsg(errMsg);
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, errMsg,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    // Focus moves to the proxy user box only when the message contains this exact
                    // text, so it depends on GetP12's wording.
                    if (errMsg.Contains("ユーザとパスワードを正しく設定してください"))
                    {
                        // プロキシユーザー名、パスワードの値が不正な場合ユーザー名(ネットワーク認証)入力枠に飛ぶ
                        TxtProxyUser.Focus();
                    }
                    return;
                }

                // An empty payload with no error text gives error 10-1; ShowRegistFailedMsg then
                // receives the empty errMsg and adds only the generic failure line.
                if (String.IsNullOrEmpty(strP12andCA))
                {
                    Logger.Output.Info("p12andCA Data is blank.");
                    Logger.Output.Info("[エラー10-1] 通信エラー。p12証明書が取得できません。");
                    _strMsg = "[エラー10-1] 通信エラー。p12証明書が取得できません。";
                    TxtStatus.Text += GetMessage(_strMsg, true);
                    TxtStatus.ScrollToEnd();
                    ShowRegistFailedMsg(errMsg);
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, _strMsg,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 取得したデータからp12証明書のバイトデータの切り出し
                Int32 offset = 0;
                // offset starts at 0 and goes by ref to both GetFileData calls on the same string.
                // The first reads the p12 part and the second continues from the offset it leaves,
                // so the two calls must stay in this order.
                Byte[] p12Data = null;

                Logger.Output.Info("証明書を登録しています。");
                TxtStatus.Text += GetMessage("証明書を登録しています。", true);
                TxtStatus.ScrollToEnd();

                await Task.Delay(100);
                await Task.Run(() =>
                {
                    p12Data = _p.GetFileData(strP12andCA, ref offset, ref errMsg);
                });

                if (p12Data == null)
                {
                    Logger.Output.Info("p12Data is null." + errMsg);
                    ShowRegistFailedMsg(errMsg);
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, errMsg,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }


                // P12ファイルを証明書ストアに登録する。
                var serialNumber = String.Empty;

                await Task.Delay(100);
                await Task.Run(() =>
                {
                    // The p12 is registered with the password from _p.GetPasswd(). The serial
                    // number it returns names the certificate for the store check and the
                    // connection test.
                    serialNumber = P12Util.RegistP12(p12Data, _p.GetPasswd(), ref errMsg);
                });

                // Only null counts as failure here; any other returned string, empty included,
                // lets the chain continue.
                if (serialNumber == null)
                {
                    Logger.Output.Info("serialNumber is null." + errMsg);
                    ShowRegistFailedMsg(errMsg);
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, errMsg,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 取得したデータからルート証明書のバイトデータの切り出し
                Byte[] certData = null;

                await Task.Delay(100);
                await Task.Run(() =>
                {
                    // Reads the root certificate from the offset the p12 extraction left, out of
                    // the same combined string.
                    certData = _p.GetFileData(strP12andCA, ref offset, ref errMsg);
                });

                if (certData == null)
                {
                    Logger.Output.Info("certData is null." + errMsg);
                    Logger.Output.Info("[エラー10-2] 通信エラー。ルート証明書が取得できません。");
                    _strMsg = "[エラー10-2] 通信エラー。ルート証明書が取得できません。";
                    TxtStatus.Text += GetMessage(_strMsg, true);
                    TxtStatus.ScrollToEnd();
                    ShowRegistFailedMsg(errMsg);
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, _strMsg,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // ルート証明書を信頼された証明書ストアに登録する。

                checkResult = false;

                await Task.Delay(100);
                await Task.Run(() =>
                {
                    // The root certificate is registered only after the personal certificate
                    // succeeded, so a failure here leaves the personal certificate already in the
                    // store.
                    checkResult = P12Util.RegistRootCer(certData, ref errMsg);
                });

                if (!checkResult)
                {
                    Logger.Output.Info("P12Util.RegistRootCer's checkResult is false." + errMsg);
                    Logger.Output.Info("[エラー09.2] 証明書ストアに自分の鍵が登録できません。");
                    _strMsg = "[エラー09.2] 証明書ストアに自分の鍵が登録できません。";
                    TxtStatus.Text += GetMessage(_strMsg, true);
                    TxtStatus.ScrollToEnd();
                    ShowRegistFailedMsg(errMsg);
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, _strMsg,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }


                // 登録した証明書が証明書ストアに存在することを確認する
                Logger.Output.Info("登録した証明書を検証しています。");
                TxtStatus.Text += GetMessage("登録した証明書を検証しています。", true);
                TxtStatus.ScrollToEnd();

                checkResult = false;

                await Task.Delay(100);
                await Task.Run(() =>
                {
                    // The personal certificate is looked up again by its serial number to confirm
                    // that registration took effect before the network test.
                    checkResult = P12Util.HasMyCert(serialNumber);
                });

                if (!checkResult)
                {
                    Logger.Output.Info("P12Util.HasMyCert's checkResult is false.");
                    Logger.Output.Info("[エラー09] 証明書ストアに自分の鍵を登録できません。");
                    _strMsg = "[エラー09] 証明書ストアに自分の鍵を登録できません。";
                    TxtStatus.Text += GetMessage(_strMsg, true);
                    TxtStatus.ScrollToEnd();
                    ShowRegistFailedMsg(errMsg);
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, _strMsg,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Logger.Output.Info("obronexとの接続を検証しています。(数秒かかる場合があります)");
                TxtStatus.Text += GetMessage("obronexとの接続を検証しています。(数秒かかる場合があります)", true);
                TxtStatus.ScrollToEnd();

                checkResult = false;

                await Task.Delay(100);
                await Task.Run(() =>
                {
                    // The connection test uses the installed certificate, selected by serial
                    // number.
                    checkResult = _p.ConnSslToObronex(serialNumber, false);
                });

                if (!checkResult)
                {
                    _strMsg = "[エラー08] obronexに接続できません。";
                    Logger.Output.Info("_p.ConnSslToObronex's checkResult is false.");
                    Logger.Output.Info(_strMsg);
                    // The dialog gets a three-line explanation, but only the first line goes to
                    // TxtStatus.
                    _msg = new StringBuilder();
                    _msg.AppendLine(_strMsg)
                        .AppendLine("インストールした証明書を使用して接続を試みましたが、認証プロセスのエラーにより正常に完了できませんでした。")
                        .Append("この問題の原因のほとんどが、プロキシまたはファイアウォールなどのネットワーク構成によるものです。");
                    TxtStatus.Text += GetMessage(_strMsg, true);
                    TxtStatus.ScrollToEnd();
                    ShowRegistFailedMsg(errMsg);
                    MessageForm.ShowDialog(this, MessageForm.TITLE_E, _msg.ToString(),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Success is reported only after every step, including the connection test, has
                // passed.
                Logger.Output.Info("証明書のインストールが完了しました。");
                _strMsg = "証明書のインストールが完了しました。";
                TxtStatus.Text += GetMessage(_strMsg, true);
                TxtStatus.ScrollToEnd();
                MessageForm.ShowDialog(this, MessageForm.TITLE_I, _strMsg,
                    MessageBoxButton.OK, MessageBoxImage.Information);

                // finFlag is set before the layout switch, so finally keeps the install button
                // hidden after success and shows it again after any failure.
                finFlag = true;

                //-----------------------------------------------------
                // 成功時コントロール表示切替
                //-----------------------------------------------------
                TxtInstKey1.Text = String.Empty;
                TxtInstKey2.Text = String.Empty;
                TxtInstKey3.Text = String.Empty;
                TxtInstKey4.Text = String.Empty;
                TxtInstKey5.Text = String.Empty;
                // Clearing the key boxes above raises TextChanged, which hides steps 2 and 3. The
                // lines here then hide step 1 and show the finish panel, leaving TxtStatus visible
                // with its log.
                Step1Msg.Visibility = Visibility.Hidden;
                TxtInstKey1.Visibility = Visibility.Hidden;
                TxtInstKey2.Visibility = Visibility.Hidden;
                TxtInstKey3.Visibility = Visibility.Hidden;
                TxtInstKey4.Visibility = Visibility.Hidden;
                TxtInstKey5.Visibility = Visibility.Hidden;
                InstKeyNotePanel.Visibility = Visibility.Hidden;
                Step3Msg.Visibility = Visibility.Hidden;
                BtnInstExec.Visibility = Visibility.Hidden;
                BtnClearMsg.Visibility = Visibility.Hidden;
                TxtStatus.Visibility = Visibility.Visible;
                FinPanel.Visibility = Visibility.Visible;
                Step4Msg.Visibility = Visibility.Visible;
                BtnFin.Visibility = Visibility.Visible;
                BtnFin.Focus();

            }
            catch (Exception ex)
            {
                // An unexpected exception in any step is shown with its raw message; finally still
                // unlocks the controls.
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                MessageForm.ShowDialog(this, MessageForm.TITLE_E, ex.Message,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // After a failure, the install button comes back with all inputs kept, so the user
                // can retry straight away; Activate brings the window to the front after the
                // dialogs.
                _isProc = false;
                BtnInstExec.Visibility = (finFlag ? Visibility.Hidden : Visibility.Visible);
                ProgRingInstExec.Visibility = Visibility.Hidden;
                ControlsUnlock();
                this.Activate();

                Logger.Output.Info("end.");
            }
        }

        private void ControlsLock()
        {
            // Only the close and clear buttons are disabled; the key boxes and proxy fields stay
            // editable while the chain runs.
            BtnClose.IsEnabled = false;
            BtnClearMsg.IsEnabled = false;
        }

        private void ControlsUnlock()
        {
            BtnClose.IsEnabled = true;
            BtnClearMsg.IsEnabled = true;
        }

        private void ShowRegistFailedMsg(String msg)
        {
            // The detail line, if any, is set off by a blank line, and the fixed failure line
            // always follows. For example "A" plus new line, with msg "X", becomes A, blank, X,
            // blank, failure line.
            if (!String.IsNullOrEmpty(msg))
                TxtStatus.Text = TxtStatus.Text + Environment.NewLine + msg
                    + Environment.NewLine;
            TxtStatus.Text = TxtStatus.Text + Environment.NewLine + "[エラー] 証明書のインストールに失敗しました。"
                + Environment.NewLine;
            TxtStatus.ScrollToEnd();
        }

        /// <summary>
        /// 確認ログクリアボタンのクリックイベントハンドラです。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnClearMsg_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This button is disabled while installing, so the log cannot be cleared halfway
                // through a run.
                TxtStatus.Text = String.Empty;
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                MessageForm.ShowDialog(this, MessageForm.TITLE_E, ex.Message,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion Step3関連

        #region Step4関連
        private void InitializeStep4Controls()
        {
            // Step 4 is hidden at start and shown only by a successful BtnInstExec_Click.
            FinPanel.Visibility = Visibility.Hidden;
        }

        private void BtnFin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Closing here is not gated by _isProc, since the finish button appears only after
                // the chain has completed.
                this.Close();
            }
            catch (Exception ex)
            {
                Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
                MessageForm.ShowDialog(this, MessageForm.TITLE_E, ex.Message,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion Step4関連

    }
}
