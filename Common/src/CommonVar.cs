/*
 * Holds app-wide runtime state in one shared object reached through Instance: flags for login,
 * first-run notes, sync and conversion cancelling, the current file-name parts for the
 * reward-month processing, the last registration time, and the set of zip files already opened. It
 * also keeps two static salts for CommonFunc.UInt32Encode, each with an inverse computed once by
 * CommonFunc.GenModInv when the type is first used.
 */
using System;
using System.Collections.Generic;

namespace jp.co.obronex.clientApp.common
{
    /// <summary>特殊なグローバル型変数</summary>
    public class CommonVar
    {
        #region プロパティ定義

        public bool IsAuth;
        public bool ReadWelcomeNoteOn1stAccess;
        public int WelcomeNoteCurrentSeq;
        public bool SyncDone;
        public string DownloadZipDirFileName;

        /// <summary>変換中に中止ボタンを押したか</summary>
        public bool StopConvertProcFlag;

        public bool CheckIssuedIdsDoneFlag;
        public bool IsOldFolderDialog;
        public bool NetInstDone;

        /// <summary>報酬月日ごと処理 ファイル名に使用する 9桁の値</summary>
        public int Hosp9OnFileName;

        /// <summary>報酬月日ごと処理 ファイル名に使用する 対象年月の yymm形式の値</summary>
        public int YmOnFileName;

        /// <summary>報酬月日ごと処理 ファイル名に使用する 対象年月の yyyymm形式の値</summary>
        public int YyyyMmOnFileName {
            get
            {
                // YmOnFileName is yymm, so 2405 becomes 202405; only years 2000 to 2099 can be
                // expressed.
                return 200000 + this.YmOnFileName;
            }
        }

        /// <summary>報酬月日ごと処理 ファイル名に使用する 対象年月の yyyymm形式の yyyymm を yyyymm00 と認識できる値</summary>
        public int DateFromOnFileName {
            get
            {
                // 2405 gives 20240500, a value below every real day of that month.
                return 20000000 + (this.YmOnFileName * 100);
            }
        }

        /// <summary>報酬月日ごと処理 ファイル名に使用する 対象年月の yyyymm形式の yyyymm を yyyymm99 と認識できる値</summary>
        public int DateToOnFileName {
            get
            {
                // 2405 gives 20240599, a value above every real day of that month, so both values
                // bound a yyyymmdd range.
                return 20000099 + (this.YmOnFileName * 100);
            }
        }

        /// <summary>報酬月日ごと処理 ファイル名に使用する Hosp9OnFileName を 9桁の文字列に 変換した値</summary>
        public string Hosp9OnFileNameStr {
            get
            {
                // Pads with zeros to nine digits, e.g. 12345 becomes "000012345".
                return String.Format("{0:D9}", this.Hosp9OnFileName);
            }
        }

        /// <summary>Issued登録の日時</summary>
        public string GenDateTimeStr {
            get
            {
                // An empty LastRegStr means the current local time is used, formatted
                // year-month-day hour:minute:second.
                return this.LastRegStr == "" ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : this.LastRegStr;
            }
        }

        /// <summary>最終登録日時の文字列（未設定なら空文字）</summary>
        public string LastRegStr = "";

        /// <summary>ファクトリメソッド</summary>
        public static CommonVar Instance {
            get
            {
                return CommonVar._instance;
            }
        }

        #endregion

        #region メンバ変数
        /// <summary>
        /// Starts true; code elsewhere clears it to leave the first-run path.
        /// </summary>
        public bool IsInitialProc = true;

        public bool IsInitialProcForWelcomeForm = true;

        /// <summary>同一フォルダ選択・解凍抑止用</summary>
        public HashSet<string> ZipDirFileNames = new HashSet<string>();
        
        #endregion

        #region メソッド定義

        #region encodeSalt / encodeInv

        /// <summary>
        /// UInt32Encode の処理に使用する Salt
        /// </summary>
        public static uint encodeSalt = Config.UInt32Enc1Salt;
        /// <summary>encodeSalt で Invert した値</summary>
        public static uint encodeInv = CommonFunc.GenModInv(CommonVar.encodeSalt);

        #endregion

        #region issuedSalt / issuedInv
        /// <summary>
        /// UInt32Encode の処理に使用する Salt
        /// </summary>
        public static uint issuedSalt = Config.UInt32Enc2Salt;
        /// <summary>issuedSalt で Invert した値</summary>
        public static uint issuedInv = CommonFunc.GenModInv(CommonVar.issuedSalt);
        #endregion

        #endregion

        /// <summary>
        /// Created when the type is first used and never replaced, unlike AppSettings.Instance.
        /// </summary>
        private static CommonVar _instance = new CommonVar();
    }
}
