/*
 * Holds the run mode, output folder, auto-backup and data-handling options in one shared object
 * and stores it as Shift_JIS XML. Network mode is not taken from the XML: every construction and
 * load reads it again from ObronexConverterMode.ini next to the executable, and Save writes or
 * deletes that file to match. In network mode the settings file sits on the shared folder, so
 * OutputDir_ is kept per PC in a Config.local file under the forced-local app folder. The settings
 * file path itself depends on IsNetwork through AppNamespace, which is why the INI check runs
 * before any file is read.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace jp.co.obronex.clientApp.common
{
    /// <summary>「運用モードの違い」の「自由設定」に紐づくクラス</summary>
    public class AppSettings
    {
        #region 定数定義

        /// <summary>[Pxxxxxx用]TNIDの列名</summary>
        public const string TN_PATIENT_ID_DEFAULT_COL = "A";

        /// <summary>[R&S]PIDの列名</summary>
        public const string RS_PATIENT_ID_DEFAULT_COL = "B";

        /// <summary>ネットワーク運用モード環境 判定用 INI ファイル</summary>
        public const string NET_INST_MODE_FILE_NAME = "ObronexConverterMode.ini";

        /// <summary>ネットワーク運用モード環境 判定用 INI ファイル内の文字列</summary>
        public const string NET_INST_MODE_STR = "NetInst";

        #endregion

        #region プロパティ定義

        /// <summary>直近のログインバージョン</summary>
        public uint RecentLoginVersion;

        /// <summary>自動バックアップをするか（未設定は null）</summary>
        public bool? IsAutoBackupToObronex;

        /// <summary>「擬似ネットワーク運用モード」か</summary>
        public bool IsCowork;

        /// <summary>「ネットワーク運用モード」か</summary>
        public bool IsNetwork;

        /// <summary>「ネットワーク（高速）運用モード」か</summary>
        public bool IsHighSpeedNetwork;

        /// <summary>「多重ID対応」か</summary>
        public bool IsMultipleIdSupport;

        /// <summary>新生児の年齢を週数・月数とするか</summary>
        public bool? IsNewbornAgeAsWeekMonth;

        /// <summary>郵便番号を市区町村コードに変換する</summary>
        public bool? IsPostcodeToCitycode;

        /// <summary>コメント等レコードを抽出しない</summary>
        public bool? IsDeleteCommentReccord;

        /// <summary>医師コードを匿名化する</summary>
        public bool? IsAnonymizeDoctorCode;

        #endregion

        #region プロパティ定義

        /// <summary>
        /// An empty OutputDir_ stands for the current user's desktop, returned with a trailing
        /// backslash; the setter normalizes through SetOutputDir.
        /// </summary>
        public string OutputDir {
            get
            {
                return !string.IsNullOrEmpty(this.OutputDir_) ? this.OutputDir_ : CommonFunc.GetDesktopDir(true);
            }
            set 
            {
                this.SetOutputDir(value);
            }
        }

        public string OutputDirText
        {
            get
            {
                // SetOutputDir stores the desktop as empty, so a chosen folder shows as its path
                // and the default shows as the desktop label.
                return !string.IsNullOrEmpty(this.OutputDir_) ? this.OutputDir : "（このPC の デスクトップ上）";
            }
        }

        public bool HasAutoBackupToObronexSetting {
            get
            {
                // Null means no choice was ever made; false counts as a setting just like true.
                return this.IsAutoBackupToObronex != null;
            }
        }
        
        public string AutoBackupDir {
            get
            {
                // The fallback call creates the default bkup folder, so even reading this property
                // can create a folder.
                return !string.IsNullOrEmpty(this.AutoBackupDir_) ? this.AutoBackupDir_ : AppNamespace.GetDefaultBackupDirName(true, true, false);
            }
            set
            {
                this.SetAutoBackupDir(value);
            }
        }

        public string AutoBackupDirText
        {
            get
            {
                // Checks run in order: empty means unset, then a value equal to the desktop path
                // with backslash gets the desktop label, otherwise the stored path is shown.
                return this.IsAutoBackupSettingsDefault() ? "（未設定）" : this.AutoBackupDir_ == CommonFunc.GetDesktopDir(true) ? "（このPC の デスクトップ上）" : this.AutoBackupDir_;
            }
        }

        public string ModeNumStr
        {
            get
            {
                // Only "2" for network mode and "0" for every other case are produced here;
                // IsCowork and IsHighSpeedNetwork do not change it.
                return this.IsNetwork ? "2" : "0";
            }
        }

        public string ModeStr
        {
            get
            {
                return this.IsNetwork ? "ネットワークで運用モード" : "完全に1人だけモード";
            }
        }

        public string ModeStrDeconv
        {
            get
            {
                return this.IsNetwork ? "ネットワークで運用モード" : "ローカルPCで運用モード";
            }
        }

        public static AppSettings Instance
        {
            get
            {
                // Load replaces this object with a new one, so references kept from before a Load
                // keep the old values.
                return AppSettings.instance;
            }
        }

        #endregion

        #region メンバ変数

        /// <summary>アウトプットフォルダの指定</summary>
        public string OutputDir_ = string.Empty;

        /// <summary>自動バックアップの設定（Box/Drobo 等に自動保存する）</summary>
        public string AutoBackupDir_ = string.Empty;

        /// <summary>TNによる [TNID] 列が付与されているか</summary>
        public string TnPatientIdCol = string.Empty;

        /// <summary>TXによる [現状患者ID] 列が付与されているか</summary>
        public string TxPatientIdCol = string.Empty;

        /// <summary>YNによる [患者ID] 列が付与されているか</summary>
        public string YnPatientIdCol = string.Empty;

        /// <summary>RSによる [PID] 列が付与されているか</summary>
        public string RsPatientIdCol = string.Empty;

        #endregion

        #region メソッド定義

        /// <summary>コンストラクタ</summary>
        private AppSettings()
        {
            // Because the constructor reads the INI file, even the initial static object and the
            // fresh object made by LoadExec follow the PC's install mode.
            this.IsNetwork = IsNetworkByIniFile();
        }

        /// <summary>設定をクローンする</summary>
        private AppSettings Clone()
        {
            // A shallow copy is enough because every field is a value type, a nullable bool or a
            // string.
            return (AppSettings)this.MemberwiseClone();
        }

        /// <summary>設定ファイルを保存する</summary>
        public static void Save()
        {
            // XMLデータ格納クラス
            var xs = new XmlSerializer(typeof(AppSettings));

            // ファイル書き込み開始
            using (StreamWriter sw = new StreamWriter(GetDirFileName(), false, Encoding.GetEncoding("Shift_JIS")))
            {
                // XmlSerializer also reads the public read/write properties OutputDir and
                // AutoBackupDir, so saving can call AutoBackupDir's getter and create the default
                // backup folder.
                xs.Serialize(sw, AppSettings.instance);
            }

            if (AppSettings.instance.IsNetwork)
            {
                // 環境判定用 INI ファイルを作成
                CreateIsNetworkIniFile();

                // 作業フォルダは共同利用しない
                using (StreamWriter sw = new StreamWriter(GetLocalSettingFileName(), false, Encoding.GetEncoding("Shift_JIS")))
                {
                    // Only the output folder goes to the per-PC file; an empty value writes
                    // "OutputDir=", which reads back as the desktop.
                    sw.WriteLine("OutputDir=" + AppSettings.instance.OutputDir_);
                }
            }
            else
            {
                // 環境判定用 INI ファイルを削除
                File.Delete(GetInstModeDirFileName());
            }
        }

        /// <summary>設定ファイルを読み込む</summary>
        public static void Load()
        {
            // LoadExec returns null only when there is neither a settings file nor a network INI
            // file; the current object is then kept as it is.
            AppSettings space = LoadExec(GetDirFileName());

            if (space != null)
            {
                AppSettings.instance = space.Clone();
                AppSettings.instance.IsNetwork = IsNetworkByIniFile();
            }

            if (AppSettings.instance.IsNetwork)
            {
                // 作業フォルダは共同利用しない
                AppSettings.instance.OutputDir_ = string.Empty;

                // PC 固有の設定ファイルから OutputDir を読み込む
                var dirFileName = GetLocalSettingFileName();
                if (File.Exists(dirFileName))
                {
                    using (StreamReader sr = new StreamReader(dirFileName, Encoding.GetEncoding("Shift_JIS")))
                    {
                        while (sr.Peek() > -1)
                        {
                            string line = sr.ReadLine();
                            // Each line starting with "OutputDir=" overwrites the previous match,
                            // so the last such line wins.
                            if (line.Substring(0, "OutputDir=".Length) == "OutputDir=")
                            {
                                // Takes everything after the key, e.g. "OutputDir=D:\out\" gives
                                // "D:\out\".
                                AppSettings.instance.OutputDir_ = line.Substring("OutputDir=".Length, line.Length - "OutputDir=".Length);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>設定ファイルを読み込む（処理の実体）</summary>
        public static AppSettings LoadExec(string dirFileName)
        {
            // 設定ファイルが存在すれば読み込む
            if (File.Exists(dirFileName))
            {
                var xs = new XmlSerializer(typeof(AppSettings));
                using (StreamReader sr = new StreamReader(dirFileName, Encoding.GetEncoding("Shift_JIS")))
                {
                    var space = (AppSettings)xs.Deserialize(sr);
                    // The XML may hold a stale IsNetwork from another mode, so the INI file
                    // decides again after deserializing.
                    space.IsNetwork = IsNetworkByIniFile();
                    // 読み込んだAppSettings型の値（XMLシリアライズファイルの内容）をreturnする
                    return space;
                }
            }
            else
            {
                // ローカルで環境設定ファイルがない状態でも、ネットワーク運用モードが使用できるように
                if (IsNetworkByIniFile())
                {
                    // A new object has IsNetwork true from the INI file, empty folders, and null
                    // auto-backup and rule options, so HasRuleSettings reports false until they
                    // are chosen.
                    return new AppSettings();
                }
                return null;
            }
        }

        /// <summary>設定ファイルの格納場所を返す</summary>
        public static string GetDirFileName()
        {
            // Uses the current instance's IsNetwork to pick the base folder, giving
            // <base>\ObronexConverter\<major version>\Config.
            return AppNamespace.GetAppDir(true, true) + Config.APP_SETTING_FILE_NAME;
        }

        /// <summary>設定ファイルが存在するかどうか判定する</summary>
        public static bool HasConfig()
        {
            return File.Exists(GetDirFileName());
        }

        /// <summary>環境判定用 INI ファイルの判定</summary>
        public static bool IsNetworkByIniFile()
        {
            var ret = false;

            var dirFileName = GetInstModeDirFileName();
            if (File.Exists(dirFileName))
            {
                using (StreamReader sr = new StreamReader(dirFileName, Encoding.GetEncoding("Shift_JIS")))
                {
                    // Any file content containing "NetInst", compared case-sensitively, counts as
                    // network mode; an empty or missing file means local mode.
                    if (sr.ReadToEnd().Contains(AppSettings.NET_INST_MODE_STR))
                    {
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>環境判定用 INI ファイルを作成する</summary>
        public static void CreateIsNetworkIniFile(string instModeDirFileName = null)
        {
            // Without an argument the file goes next to the running executable, where
            // IsNetworkByIniFile looks for it.
            instModeDirFileName = instModeDirFileName ?? GetInstModeDirFileName();
            using (StreamWriter sw = new StreamWriter(instModeDirFileName, false, Encoding.GetEncoding("Shift_JIS")))
            {
                sw.WriteLine(AppSettings.NET_INST_MODE_STR);
            }
        }

        /// <summary>環境判定用 INI ファイルの絶対パスを取得する</summary>
        private static string GetInstModeDirFileName()
        {
            return CommonFunc.GetThisDirName(true) + AppSettings.NET_INST_MODE_FILE_NAME;
        }

        /// <summary>PC 固有の設定ファイル名を返す</summary>
        private static string GetLocalSettingFileName()
        {
            // Forced absolute, so each PC keeps its own file under local app data even in network
            // mode.
            return AppNamespace.GetAppDir(true, true, true) + Config.APP_SETTING_OF_MINE_FILE_NAME;
        }
        
        /// <summary>[OutputDir]と[〇〇の取り扱い（任意設定）]の初期化</summary>
        public void Reset()
        {
            // Auto-backup options and mode flags are left untouched.
            this.ResetOutputDir();
            this.ResetRuleSettings();
        }

        /// <summary>[OutputDir]初期化</summary>
        public void ResetOutputDir()
        {
            this.OutputDir_ = string.Empty;
        }

        /// <summary>出力先ディレクトリを変更する</summary>
        public void SetOutputDir(string dirName)
        {
            if (string.IsNullOrEmpty(dirName)) {
                this.OutputDir_ = string.Empty;
                return;
            }
            // A folder without a trailing backslash gets one, e.g. "C:\out" becomes "C:\out\", so
            // comparisons and file-name concatenation work.
            if (!Regex.IsMatch(dirName, @"\\$"))
            {
                dirName += @"\";
            }
            // Choosing the desktop stores empty, so the OutputDir getter resolves to the desktop
            // of whoever runs the app later.
            this.OutputDir_ = dirName == CommonFunc.GetDesktopDir(true) ? string.Empty : dirName;
        }

        /// <summary>[自動バックアップの設定]初期化</summary>
        public void ResetAutoBackupSettings()
        {
            this.AutoBackupDir_ = string.Empty;
            // This sets false, not null, so HasAutoBackupToObronexSetting becomes true after a
            // reset.
            this.IsAutoBackupToObronex = false;
        }

        /// <summary>自動バックアップするかどうか</summary>
        public bool HasAutoBackup()
        {
            // A chosen backup folder always means backup is on; otherwise the flag decides, and an
            // unset flag counts as off.
            return this.IsAutoBackupSettingsDefault() ? this.IsAutoBackupToObronex ?? false : true;
        }

        /// <summary>自動バックアップの設定が初期状態かどうか</summary>
        public bool IsAutoBackupSettingsDefault()
        {
            return string.IsNullOrEmpty(this.AutoBackupDir_);
        }

        /// <summary>「自動バックアップの設定」のディレクトリ変更</summary>
        public void SetAutoBackupDir(string dirName)
        {
            if (string.IsNullOrEmpty(dirName)) {
                this.AutoBackupDir_ = string.Empty;
                return;
            }
            if (!Regex.IsMatch(dirName, @"\\$"))
            {
                dirName += @"\";
            }
            // The default backup folder is stored as empty, like the desktop in SetOutputDir; the
            // comparison call also creates that default folder.
            this.AutoBackupDir_ = dirName == AppNamespace.GetDefaultBackupDirName(true, true, false) ? string.Empty : dirName;
        }

        /// <summary>「自動バックアップの設定」の自動バックアップ有無の変更</summary>
        public void SetAutoBackupToObronex(bool useBackupToObronex = true)
        {
            this.IsAutoBackupToObronex = useBackupToObronex;
        }

        /// <summary>[〇〇の取り扱い（任意設定）]初期化</summary>
        public void ResetRuleSettings()
        {
            // Defaults: newborn age stays in years (false), postcode conversion, comment-record
            // removal and doctor-code anonymizing are on.
            this.IsNewbornAgeAsWeekMonth = false;
            this.IsPostcodeToCitycode = true;
            this.IsDeleteCommentReccord = true;
            this.IsAnonymizeDoctorCode = true;
        }

        /// <summary>[〇〇の取り扱い（任意設定）]を未設定にする</summary>
        public void SetRuleSettingsAsNull()
        {
            // Null marks each option as not chosen, which HasRuleSettings reports as false.
            this.IsNewbornAgeAsWeekMonth = null;
            this.IsPostcodeToCitycode = null;
            this.IsDeleteCommentReccord = null;
            this.IsAnonymizeDoctorCode = null;
        }

        /// <summary>〇〇の取り扱い（任意設定）値がすべて設定済みか</summary>
        public bool HasRuleSettings()
        {
            // All four options must be set; a single null makes the result false.
            return this.IsNewbornAgeAsWeekMonth != null &&
                   this.IsPostcodeToCitycode != null &&
                   this.IsDeleteCommentReccord != null &&
                   this.IsAnonymizeDoctorCode != null;
        }
        #endregion

        /// <summary>唯一のインスタンス</summary>
        private static AppSettings instance = new AppSettings();
    }
}
