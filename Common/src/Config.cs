/*
 * Constants shared by the apps: settings and system file names (the multiple-ID Issued file name
 * is built as "Issued_MultipleIdSupport"), the one-letter namespace keys that AppNamespace turns
 * into data folder names, network-mode folder names such as the .property folder used by
 * CommonFunc.GetRelativeBaseDirName, executable names, hashing inputs, file extensions,
 * command-line switches and a page-size limit. The executable name ObronexConverter.exe is also
 * what CommonFunc assumes when there is no entry assembly. Because these are const, their values
 * are copied into other assemblies when those are compiled, so a change reaches them only after
 * they are rebuilt.
 */
namespace jp.co.obronex.clientApp.common
{
    /// <summary>アプリ間設定値</summary>
    public class Config
    {
        #region 定数定義（設定ファイル）

        /// <summary>アプリケーションの設定ファイル名</summary>
        public const string APP_SETTING_FILE_NAME = @"Config";
        /// <summary>アプリケーション毎の設定ファイル名</summary>
        public const string APP_SETTING_OF_MINE_FILE_NAME = @"Config.local";

        #endregion

        #region 定数定義（ファイル名）

        /// <summary>使用可能な端末番号が登録されているシステムファイル名</summary>
        public const string ISSUED_FILE_NAME = "Issued";
        /// <summary>使用可能な端末番号が登録されているシステムファイル名 [多重ID対応]</summary>
        public const string MULTIPLE_ID_ISSUED_FILE_NAME = ISSUED_FILE_NAME + "_" + "MultipleIdSupport";
        /// <summary>サイズファイル名</summary>
        public const string ISSUED_SIZE_FILE_NAME = "Size";
        /// <summary>ログフォルダ名</summary>
        public const string LOG_FOLDER_NAME = "log";
        /// <summary>過去バージョンのアプリを格納するフォルダ名</summary>
        public const string PAST_VERSION_APP_FOLDER_NAME = "archive";

        #endregion

        #region 定数定義（キー）

        /// <summary>患者ID</summary>
        public const string PATIENT_ID_PREFIX = "p";
        /// <summary>医師ID</summary>
        public const string DOCTOR_ID_PREFIX = "d";
        /// <summary>遷移ID</summary>
        public const string TRANSITION_PREFIX = "t";
        /// <summary>再特定患者ID</summary>
        public const string DECODE_PATIENT_PREFIX = "x";
        /// <summary>再特定医師ID</summary>
        public const string DECODE_DOCTOR_PREFIX = "y";
        /// <summary>90歳以上の名寄せID</summary>
        public const string OVER_90_AGE_PREFIX = "o";
        /// <summary>匿名化病院患者扱い患者ID</summary>
        public const string HOSPCLI_PATIENT_PREFIX = "z";

        /// <summary>90歳以上の名寄せIDのキャッシュファイル名 接頭辞</summary>
        public const string OVER_90_AGE_CACHE_FILE_PREFIX = "FF1";

        /// <summary>ネットワーク運用時のディレクトリ名</summary>
        public const string NW_DIR_OBRONEX = ".obronex";
        /// <summary>ネットワーク運用時のプログラム格納ディレクトリ名</summary>
        public const string NW_DIR_PROGRAM = ".program";
        /// <summary>ネットワーク運用時のデータ格納ディレクトリ名</summary>
        public const string NW_DIR_PROPERTY = ".property";

        #endregion

        #region 定数定義（実行ファイル名）

        /// <summary>かえるたん ファイル名</summary>
        public const string APP_NAME_KAERU = "かえるたん";
        /// <summary>ペリカンたん ファイル名</summary>
        public const string APP_NAME_PERIKAN = "ペリカンたん";
        /// <summary>さシカえたん ファイル名</summary>
        public const string APP_NAME_SASHIKAE = "さシカえたん";

        /// <summary>かえるたん 実行ファイル名</summary>
        public const string APP_EXE_NAME_KAERU = "ObronexConverter.exe";
        /// <summary>さシカえたん 実行ファイル名</summary>
        public const string APP_EXE_NAME_SASHIKAE = "ReplaceAge.exe";
        /// <summary>ペリカンたん 実行ファイル名</summary>
        public const string APP_EXE_NAME_PERIKAN = "ObronexDeConv.exe";
        /// <summary>アップデートマネージャ 実行ファイル名</summary>
        public const string APP_EXE_NAME_UPDATE_MANAGER = "AppUpdateManager.exe";
        /// <summary>P12 インストーラ 実行ファイル名</summary>
        public const string APP_EXE_NAME_P12_INSTALLER = "obronex証明書インストール.exe";

        #endregion

        #region 定数定義（ハッシュ化）

        /// <summary>暗号化に使用する文字列</summary>
        public const string EncPassword = "<ENC_PASSWORD>";

        /// <summary>暗号化に使用する salt</summary>
        public const string EncSalt = "<ENC_SALT>";

        /// <summary>EncPassword の SHA256ハッシュ値</summary>
        public static string EncSaltedPassword {
            get
            {
                // Recomputed on every read with 1000 SHA-256 rounds through CommonFunc.GetHashed;
                // EncSalt is passed explicitly, so the result does not depend on the Windows user
                // name the way the default salt does.
                return CommonFunc.GetHashed(EncPassword, EncSalt, 1000);
            }
        }

        /// <summary>暗号化に使用する文字列</summary>
        public const string BkupPassword = "<BACKUP_PASSWORD>";

        /// <summary>BkupPassword の SHA256ハッシュ値</summary>
        public static string BkupSaltedPassword {
            get
            {
                // Same salt and round count as EncSaltedPassword but a different password, so the
                // two results differ; this is also recomputed on every read.
                return CommonFunc.GetHashed(BkupPassword, EncSalt, 1000);
            }
        }

        /// <summary>UInt32 の暗号化 salt</summary>
        public const uint UInt32Enc1Salt = 3307007477u;

        /// <summary>UInt32 の暗号化 salt</summary>
        public const uint UInt32Enc2Salt = 2583857505u;

        #endregion

        #region 定数定義（拡張子）

        /// <summary>バックアップファイルの拡張子</summary>
        public const string BACKUP_EXT = ".bkup";

        /// <summary>zipファイルの拡張子</summary>
        public const string ZIP_EXT = ".zip";

        /// <summary>Microsoft EXCEL 2007 or 365[ブック] ファイルの拡張子</summary>
        public const string XLSX_EXT = ".xlsx";

        #endregion

        #region 定数定義（起動時のコマンドライン引数）

        /// <summary>低スペックでの実行</summary>
        public const string COMMAND_ARG_LOWSPEC = "/s";

        /// <summary>高速ネットワークでの実行</summary>
        public const string COMMAND_ARG_HIGHSPEED_NW = "/hs";

        /// <summary>多重IDをサポートする・しない</summary>
        public const string COMMAND_ARG_MULTIPLE_ID_SUPPORT = "/mi";
        
        /// <summary>開発者モードでの実行</summary>
        public const string COMMAND_ARG_DEVELOPERS_MODE = "/dev";

        #endregion

        #region 定数定義（アップデータ起動時のコマンドライン引数）

        /// <summary>Version Up 強制実行の，「かえるたん」起動を意味する起動時のコマンドライン引数</summary>
        public const string COMMAND_ARG_VERSIONUP_KAERU = @"/ka";

        /// <summary>Version Up 強制実行の，「ペリカンたん」起動を意味する起動時のコマンドライン引数</summary>
        public const string COMMAND_ARG_VERSIONUP_PERIKAN = @"/pe";

        /// <summary>Version Up 強制実行の，「さシカえたん」起動を意味する起動時のコマンドライン引数</summary>
        public const string COMMAND_ARG_VERSIONUP_SASHIKAE = @"/sa";

        /// <summary>Version Up 強制実行を「ネットワーク運用モード」で動作させるための起動時のコマンドライン引数</summary>
        public const string COMMAND_ARG_VERSIONUP_NETWORK = @"/net";

        /// <summary>Version Up 終了後にアプリを起動する場合に設定される起動時のコマンドライン引数</summary>
        public const string COMMAND_ARG_VERSIONUP_SELF_STARTUP = @"/ssu";

        /// <summary>Version Up 終了を意味する起動時のコマンドライン引数</summary>
        public const string COMMAND_ARG_VERSIONUP_FINISH  = @"/fin";

        #endregion

        #region 定数定義（画面項目）

        /// <summary>ページサイズ 最大値</summary>
        public const int MAX_PAGE_SIZE = 10000;

        #endregion
    }
}
