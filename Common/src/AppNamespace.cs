/*
 * Maps each ID kind (patient, doctor, transition, decode, over-90, hospital patient, temporary) to
 * its own data folder and builds the folder paths the apps use. GetInstance keeps one object per
 * namespace string and absolute-path flag in the static _instances map, so the typed factories
 * share objects, while GetTmpInstance builds a fresh one each time. Every path starts from a base
 * folder: the user's local app-data folder, or the .property folder next to the program folder
 * when AppSettings.Instance.IsNetwork is true and absolute paths are not forced. Each path method
 * first builds its parent path without creating it, then creates the whole path, parents included,
 * when createDir is true, and appends a backslash on request.
 */
using System.Collections.Generic;
using System.IO;

namespace jp.co.obronex.clientApp.common
{
    /// <summary>アプリケーション毎の名前空間（患者ID/医師ID等）</summary>
    public class AppNamespace
    {
        /// <summary>
        /// パスの末尾にディレクトリ区切り文字を付加することを指定する
        /// </summary>
        public const bool ATTACH_DS = true;

        /// <summary>
        /// パスの末尾にディレクトリ区切り文字を付加しないことを指定する
        /// </summary>
        public const bool WITHOUT_DS = false;

        /// <summary>
        /// CreateDir の呼び出し時にディレクトリも作成するかどうかを指定する
        /// </summary>
        public const bool CREATE_DIR = true;

        /// <summary>
        /// CreateDir の呼び出し時にディレクトリを作成しないかどうかを指定する
        /// </summary>
        public const bool NOT_CREATE_DIR = false;

        /// <summary>
        /// CreateDir の呼び出し時に AppSettings.IsNetwork の値に左右されないかどうかを指定する
        /// </summary>
        public const bool FORCE_ABSOLUTE_DIR = true;

        /// <summary>名前空間名</summary>
        public string Namespace;

        /// <summary>AppSettings.IsNetwork の値に左右されないかどうか</summary>
        public bool ForceAbsolutePath;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        private AppNamespace(string appNs, bool forceAbsolutePath = false)
        {
            this.Namespace = appNs;
            this.ForceAbsolutePath = forceAbsolutePath;
        }

        /// <summary>ファクトリメソッド（インスタンスの取得）</summary>
        public static AppNamespace GetInstance(string appNs, bool forceAbsolutePath = false)
        {
            // The flag is part of the key, so the same namespace asked with and without forced
            // absolute paths gives two objects: "p" with false becomes "p+f", with true "p+t".
            var key = appNs + (forceAbsolutePath ? "+t" : "+f");
            // Only the first call for a key creates an object; later calls return that same
            // object, so a change to its public fields is seen by every caller.
            if (!_instances.ContainsKey(key))
            {
                _instances.Add(key, new AppNamespace(appNs, forceAbsolutePath));
            }
            return _instances[key];
        }

        /// <summary>ファクトリメソッド（患者IDの取得）</summary>
        public static AppNamespace GetPatientIdInstance()
        {
            // PATIENT_ID_PREFIX is "p", so this resolves to key "p+f" and to a folder named p
            // under the app folder.
            return GetInstance(Config.PATIENT_ID_PREFIX);
        }

        /// <summary>ファクトリメソッド（医師IDの取得）</summary>
        public static AppNamespace GetDoctorIdInstance()
        {
            return GetInstance(Config.DOCTOR_ID_PREFIX);
        }

        /// <summary>ファクトリメソッド（遷移IDの取得）</summary>
        public static AppNamespace GetTransitionInstance()
        {
            return GetInstance(Config.TRANSITION_PREFIX);
        }

        /// <summary>ファクトリメソッド（テンポラリ）</summary>
        public static AppNamespace GetTmpInstance()
        {
            // This result is not cached. GetRandomFileName makes no file, and its name gives a
            // new namespace on every call. The path is forced absolute, so this work area stays
            // on this PC even in network mode.
            return new AppNamespace(Path.GetFileNameWithoutExtension(Path.GetRandomFileName()), true);
        }

        /// <summary>ファクトリメソッド（再特定患者IDの取得）</summary>
        public static AppNamespace GetDecodePatientIdInstance()
        {
            return GetInstance(Config.DECODE_PATIENT_PREFIX);
        }

        /// <summary>ファクトリメソッド（再特定医師IDの取得）</summary>
        public static AppNamespace GetDecodeDoctorIdInstance()
        {
            return GetInstance(Config.DECODE_DOCTOR_PREFIX);
        }

        /// <summary>ファクトリメソッド（90歳以上の名寄せIDの取得）</summary>
        public static AppNamespace GetOver90Instance()
        {
            return GetInstance(Config.OVER_90_AGE_PREFIX);
        }

        /// <summary>ファクトリメソッド（匿名化病院患者扱い患者IDの取得）</summary>
        public static AppNamespace GetHospcliPatientInstance()
        {
            return GetInstance(Config.HOSPCLI_PATIENT_PREFIX);
        }

        /// <summary>アプリケーション毎のデータ格納ルート（絶対パス）</summary>
        private string GetBaseDirName(bool attachDirectorySeparator = false, bool createDir = true)
        {
            // A forced absolute path wins over network mode; otherwise IsNetwork picks the shared
            // .property folder over the local app-data folder, so AppSettings should be loaded
            // before any path is built.
            var path =
                this.ForceAbsolutePath || !AppSettings.Instance.IsNetwork ?
                CommonFunc.GetAbsoluteBaseDirName() : CommonFunc.GetRelativeBaseDirName();
            if (createDir)
            {
                // CreateDir goes through Directory.CreateDirectory, which also makes every missing
                // parent folder.
                CommonFunc.CreateDir(path);
            }
            // The backslash is added by plain concatenation, so callers append file names directly
            // to the result.
            return attachDirectorySeparator ? path + "\\" : path;
        }

        /// <summary>アプリケーション毎のデータ格納ルート（絶対パス）</summary>
        public static string GetBaseDirName(bool attachDirectorySeparator = false, bool createDir = true, bool forceAbsolutePath = false)
        {
            // Same choice as the instance overload, but the absolute-path flag comes from the
            // caller; the static path helpers below all start here.
            var path =
                forceAbsolutePath || !AppSettings.Instance.IsNetwork ?
                CommonFunc.GetAbsoluteBaseDirName() : CommonFunc.GetRelativeBaseDirName();
            if (createDir)
            {
                CommonFunc.CreateDir(path);
            }
            return attachDirectorySeparator ? path + "\\" : path;
        }

        /// <summary>共通ディレクトリのパスを返す</summary>
        public static string GetCommonDirName(bool attachDirectorySeparator = false, bool createDir = true, bool forceAbsolutePath = false)
        {
            // The base is asked for with a separator and without creating it, so a single
            // CreateDir below makes the full <base>\Common path.
            var path = GetBaseDirName(true, false, forceAbsolutePath) + CommonFunc.GetCommonSubDir();
            if (createDir)
            {
                CommonFunc.CreateDir(path);
            }
            return attachDirectorySeparator ? path + "\\" : path;
        }

        /// <summary>アプリケーション毎のデータ格納ルートの下位にある、名前空間毎のデータ格納ルートを返す</summary>
        public string GetAppDirName(bool attachDirectorySeparator = false, bool createDir = true)
        {
            // Layout is <base>\ObronexConverter\<major version>\<Namespace>, e.g.
            // ...\Obronex\ObronexConverter\3\p for patient IDs.
            var path = this.GetBaseDirName(true, false) + CommonFunc.GetAppSubDir() + "\\" + this.Namespace;
            if (createDir)
            {
                CommonFunc.CreateDir(path);
            }
            return attachDirectorySeparator ? path + "\\" : path;
        }

        /// <summary>各アプリケーション用ルート</summary>
        public static string GetAppDir(bool attachDirectorySeparator = false, bool createDir = true, bool forceAbsolutePath = false)
        {
            // Gives <base>\ObronexConverter\<major version>; AppSettings keeps its Config file
            // here, so in network mode that file is on the shared folder.
            var path = GetBaseDirName(true, false, forceAbsolutePath) + CommonFunc.GetAppSubDir();
            if (createDir)
            {
                CommonFunc.CreateDir(path);
            }
            return attachDirectorySeparator ? path + "\\" : path;
        }

        /// <summary>各アプリケーション用ルート内ファイル（テンポラリ）</summary>
        public static string GetAppTmpDirFileName()
        {
            // Only a random file name is taken; no file is made in the temp folder, and the
            // returned path is always in the local app folder.
            return GetAppDir(true, true, true) + Path.GetFileName(Path.GetRandomFileName());
        }

        /// <summary>バックアップ出力ディレクトリ</summary>
        public static string GetDefaultBackupDirName(bool attachDirectorySeparator, bool createDir, bool forceAbsolutePath)
        {
            // Gives <base>\ObronexConverter\<major version>\bkup, the folder
            // AppSettings.AutoBackupDir falls back to when no backup folder is set.
            var path = GetBaseDirName(true, false, forceAbsolutePath) + CommonFunc.GetAppSubDir() + "\\" + CommonFunc.GetDefaultBackupSubDir();
            if (createDir)
            {
                CommonFunc.CreateDir(path);
            }
            return attachDirectorySeparator ? path + "\\" : path;
        }

        /// <summary>Issued ファイル，Issued_MultipleIdSupport ファイルの格納先ディレクトリを返す</summary>
        public string GetIssuedDirName(bool attachDirectorySeparator = false, bool createDir = true)
        {
            // The Issued files live in the namespace folder itself; createDir is passed through,
            // so the CreateDir below only repeats the existence check.
            var path = GetAppDirName(false, createDir) ?? "";
            if (createDir)
            {
                CommonFunc.CreateDir(path);
            }
            return attachDirectorySeparator ? path + "\\" : path;
        }

        /// <summary>作業ファイルの格納場所を削除する</summary>
        public void DropDir()
        {
            // GetAppDirName creates the folder when it is missing, so Delete(true) finds it and
            // removes it with all its contents; the cached object stays in _instances, and the
            // next path call makes the folder again.
            var workDir = new DirectoryInfo(this.GetAppDirName(false));
            workDir.Delete(true);
        }

        /// <summary>名前空間から Namespace インスタンスを得られるマップ</summary>
        static private Dictionary<string, AppNamespace> _instances = new Dictionary<string, AppNamespace>();
    }
}
