/*
 * Static helpers shared by the apps: build dates decoded from version numbers, culture setup,
 * creating, copying and deleting folders, the path roots that AppNamespace builds on, fiscal-year
 * arithmetic, salted SHA-256 stretching, and a 32-bit scrambling function together with the
 * modular-inverse math CommonVar uses to derive its inverse constants. Helpers that read the entry
 * assembly fall back to the executing assembly when there is none, so they still answer when this
 * library is loaded by such a host. CreateDir is the single point through which AppNamespace makes
 * folders, and CopyDir uses it for every destination folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using jp.co.obronex.clientApp.foundation.logger;
using Logger = jp.co.obronex.clientApp.foundation.logger.Logger;

namespace jp.co.obronex.clientApp.common
{
    /// <summary>アプリ間共通関数</summary>
    public class CommonFunc
    {
        /// <summary>アセンブリ作成日を取得</summary>
        public static DateTime GetAssemblyCreationDate()
        {
            // Without an entry assembly the version of this library is used instead.
            var version = (Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().GetName().Version : Assembly.GetExecutingAssembly().GetName().Version);
            var creationDate = new DateTime(2000, 1, 1);
            // Build counts days from 2000-01-01 and MinorRevision counts two-second steps, e.g.
            // Build 10 and MinorRevision 30 add 10 days and 60 seconds; the ushort cast keeps
            // revision values above 32767 positive.
            creationDate = creationDate.AddDays(version.Build);
            return creationDate.AddSeconds((ushort)version.MinorRevision * 2);
        }

        /// <summary>自身のファイルバージョン(指定された実行ファイル名)の更新日を返す</summary>
        public static object GetAppVersion(string appPath, bool isDatetime = false)
        {
            var verInfo = FileVersionInfo.GetVersionInfo(appPath);
            if (isDatetime)
            {
                DateTime fileVersionDate = new DateTime(2000, 1, 1);
                fileVersionDate = fileVersionDate.AddDays(verInfo.FileBuildPart);
                // The same day and two-second rule is applied to the file version's third and
                // fourth parts.
                return fileVersionDate.AddSeconds(verInfo.FilePrivatePart * 2);
            }
            else {
                DateTime fileVersionDate = new DateTime(2000, 1, 1);
                fileVersionDate = fileVersionDate.AddDays(verInfo.FileBuildPart);
                fileVersionDate = fileVersionDate.AddSeconds(verInfo.FilePrivatePart * 2);
                // The return type is object, so callers must cast to DateTime or string according
                // to isDatetime; the text uses two-digit year, month and day.
                return fileVersionDate.ToString("yy.MM.dd");
            }
        }

        /// <summary>日付表示フォーマットを西暦にする</summary>
        public static void SetDateFormatAsAD()
        {
            //和暦を使わない書式を設定
            var culture = new CultureInfo("ja-JP", false);
            //カレントスレッドのカルチャ情報を設定
            Thread.CurrentThread.CurrentCulture = culture;
            //カレントスレッドのUIカルチャ情報を設定
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        /// <summary>n項から最大値を取得する</summary>
        public static T Max<T>(params T[] nums) where T : IComparable
        {
            // データ無し
            if (nums.Length == 0)
            {
                // With no arguments the result is default(T), such as 0 or null, which cannot be
                // told apart from a real value of 0.
                return default(T);
            }

            var max = nums[0];
            for (int i = 1; i < nums.Length; i++)
            {
                // On a tie the earlier element is kept; Max(3, 7, 5) returns 7.
                max = max.CompareTo(nums[i]) >= 0 ? max : nums[i];
            }
            return max;
        }

        /// <summary>
        /// 指定のディレクトリを作成する
        /// 二階層になる場合は一階層の生成に失敗するときがあるため
        /// </summary>
        public static void CreateDir(string dirName)
        {
            if (Directory.Exists(dirName))
            {
                return;
            }
            // CreateDirectory makes all missing parents; the Exists check then decides between
            // returning and logging plus throwing InvalidOperationException.
            DirectoryInfo dirInfo = Directory.CreateDirectory(dirName);
            if (dirInfo.Exists)
            {
                return;
            }
            var message = $"フォルダ `{dirName}` を作成できません。";
            Logger.Output.Error(message);
            throw new InvalidOperationException(message);
        }

        /// <summary>ディレクトリを削除する</summary>
        public static void DeleteDir(System.IO.DirectoryInfo hDirectoryInfo)
        {
            //ディレクトリ内のファイルの読み取り専用属性を解除する
            foreach (System.IO.FileInfo f in hDirectoryInfo.GetFiles())
            {
                //(ファイルの属性)
                if (((f.Attributes) & (System.IO.FileAttributes.ReadOnly))
                    == (System.IO.FileAttributes.ReadOnly))
                {
                    //(ReadOnly属性が付加されている場合は削除出来ないので、)
                    f.Attributes = System.IO.FileAttributes.Normal;
                }
            }

            //(各サブディレクトリを再帰的に削除する)
            foreach (System.IO.DirectoryInfo subDirectory in hDirectoryInfo.GetDirectories())
                CommonFunc.DeleteDir(subDirectory);

            //(ディレクトリの読み取り専用属性を解除する)
            if (((hDirectoryInfo.Attributes) & (System.IO.FileAttributes.ReadOnly))
                        == (System.IO.FileAttributes.ReadOnly))
            {
                // Setting only the Directory attribute drops ReadOnly so the final Delete can
                // remove the folder.
                hDirectoryInfo.Attributes = System.IO.FileAttributes.Directory;
            }

            // Runs after the file attributes are cleared and every subfolder has been removed by
            // the recursive calls above.
            hDirectoryInfo.Delete(true);
        }

        /// <summary>ファイルをコピーする</summary>
        public static void CopyFile(string srcDirFileName, string dstDirFileName)
        {
            // Copies in 2 KB chunks.
            const int BUFSIZE = (2 * 1024);
            int size;

            //(同一ファイルは何もしない)
            if (srcDirFileName == dstDirFileName)
            {
                // Only an exact string match returns early; copying a file onto itself would
                // otherwise truncate it through FileMode.Create before it is read.
                return;
            }

            byte[] buffer = new byte[BUFSIZE];
            // FileShare.ReadWrite lets the source be read while another process holds it open for
            // writing.
            using (System.IO.FileStream fsr = new System.IO.FileStream(srcDirFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
            {
                // FileMode.Create overwrites an existing destination file.
                using (System.IO.FileStream fsw = new System.IO.FileStream(dstDirFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    // 読み込んだバイト数がゼロの時、ループを抜け出す
                    while ((size = fsr.Read(buffer, 0, BUFSIZE)) > 0)
                    {
                        // Only the bytes actually read are written, so the last, shorter chunk is
                        // copied exactly.
                        fsw.Write(buffer, 0, size);
                    }
                }
            }
        }

        /// <summary>ディレクトリをコピーする</summary>
        public static void CopyDir(string srcDir, string dstDir)
        {
            //(同一ディレクトリは何もしない)
            if (srcDir == dstDir)
            {
                return;
            }

            // コピー先のディレクトリがなければ作成（複数階層にも対応）
            CommonFunc.CreateDir(dstDir);

            // コピー元直下のファイルコピー
            foreach (var file in Directory.GetFiles(srcDir))
            {
                var fileName = Path.GetFileName(file);
                // Existing files in the destination are overwritten by CopyFile.
                CommonFunc.CopyFile(Path.Combine(srcDir, fileName), Path.Combine(dstDir, fileName));
            }
            // コピー元以下のディレクトリコピー（再帰）
            foreach (var dir in Directory.GetDirectories(srcDir))
            {
                var dirName = Path.GetFileName(dir);
                var subDstDir = Path.Combine(dstDir, dirName);
                // Each call creates its destination first, so empty subfolders are copied as well.
                CommonFunc.CopyDir(dir, subDstDir);
            }
        }

        /// <summary>このアプリが存在するルートディレクトリを取得する</summary>
        public static string GetAppRootDir()
        {
            // BaseDirectory normally ends with a backslash; trimming it lets callers add their own
            // separator.
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        }

        /// <summary>アプリケーション毎のデータ格納ルート（絶対パス）を返す</summary>
        public static string GetAbsoluteBaseDirName()
        {
            // A folder named Obronex under the current user's local application data folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + "Obronex";
        }

        /// <summary>アプリケーション毎のデータ格納ルート（ネットワークで運用の場合の.property の相対パス）を返す</summary>
        public static string GetRelativeBaseDirName()
        {
            // This is the parent of the executable's folder plus ".property", e.g. an executable
            // in X\.program gives X\.property.
            return Path.GetDirectoryName(GetThisDirName()) + @"\" + Config.NW_DIR_PROPERTY;
        }

        /// <summary>AppNamespace：アプリ用サブディレクトリ名（メジャーバージョン番号込）</summary>
        public static string GetAppSubDir()
        {
            // The major version is part of the path, so each major version keeps its own settings
            // and data.
            return @"ObronexConverter\" + (Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().GetName().Version.Major.ToString() : Assembly.GetExecutingAssembly().GetName().Version.Major.ToString());
        }

        /// <summary>AppNamespace：バックアップ用のディレクトリ名</summary>
        public static string GetDefaultBackupSubDir()
        {
            return "bkup";
        }

        /// <summary>AppNamespace：共通ディレクトリ名</summary>
        public static string GetCommonSubDir()
        {
            return "Common";
        }

        /// <summary>AppNamespace：デスクトップディレクトリを取得</summary>
        public static string GetDesktopDir(bool attachDirectorySeparator = false)
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return attachDirectorySeparator ? path + @"\" : path;
        }

        /// <summary>AppNamespace：このアプリが存在する絶対パス</summary>
        public static string GetThisDirFileName()
        {
            // Without an entry assembly, ObronexConverter.exe is assumed to be next to this
            // library.
            return Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().Location : Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Config.APP_EXE_NAME_KAERU);
        }

        /// <summary>AppNamespace：このアプリ名を取得</summary>
        public static string GetThisFileName()
        {
            return Path.GetFileName(GetThisDirFileName());
        }
        /// <summary>AppNamespace：このアプリが存在するディレクトリ名</summary>
        public static string GetThisDirName(bool attachDirectorySeparator = false)
        {
            var path = Path.GetDirectoryName(GetThisDirFileName());
            return attachDirectorySeparator ? path + @"\" : path;
        }

        /// <summary>対象年月の年度を偶数年度始まりの2年単位にそろえる</summary>
        public static int ToRecever(int ym)
        {
            // ToFy gives the fiscal year, then odd years step back one: 202303 gives 2022, 202405
            // gives 2024, 202505 gives 2025 and then 2024.
            var fy = CommonFunc.ToFy(ym);

            // 奇数年度なら前年度（偶数年度）にする
            if (fy % 2 != 0)
            {
                return fy - 1;
            }
            return fy;
        }

        /// <summary>TO_FY 対象年月から年度を算出する</summary>
        public static int ToFy(int ym)
        {
            // ym is yyyymm; January to March belong to the fiscal year that began the previous
            // April, e.g. 202402 gives 2023 and 202404 gives 2024.
            var mm = ym % 100;
            var yyyy = ym / 100;

            // 対象年月の月が 4月以降は対象年月の年度は対象年月が属する年と等しい
            if (mm >= 4)
            {
                return yyyy;
            }
            return yyyy - 1;
        }

        /// <summary>C# 文字列に SHA256ストレッチ [1,000] 回のハッシュ化したデータを取得する</summary>
        public static string GetHashed(string password, string salt = "", int stretchCount = 1000)
        {
            if (string.IsNullOrEmpty(salt))
            {
                // With no salt given, the Windows user name is mixed in, so the same password
                // hashes differently for each user.
                salt = Environment.UserName + "+" + Config.EncSalt;
            }
            // The salt is hashed once; each round hashes that value followed by the previous
            // round's output, and a stretchCount of 0 returns the password unchanged.
            string saltedPassword = CommonFunc.ComputeHash(salt);
            string hashed = password;
            foreach (var i in Enumerable.Repeat(0, stretchCount))
            {
                hashed = CommonFunc.ComputeHash(saltedPassword + hashed);
            }

            return hashed;
        }

        /// <summary>C# 文字列を SHA256 ハッシュ化したデータを取得する</summary>
        public static string ComputeHash(string input)
        {
            // Hashes the UTF-8 bytes and returns the 32-byte digest as a 44-character Base64
            // string.
            return Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(input)));
        }

        /// <summary>UInt32の値をハッシュ化し、難読化するメソッド</summary>
        public static uint UInt32Encode(uint v, uint salt = 480754779u, uint inv = 1801393107u)
        {
            // Multiplication wraps modulo 2^32 in the default unchecked context.
            v *= salt;
            // These five steps swap neighbouring bits, then pairs, nibbles, bytes and halves,
            // which reverses the order of all 32 bits.
            v = v >> 1 & 0x5555_5555 | (v & 0x5555_5555) << 1;
            v = v >> 2 & 0x3333_3333 | (v & 0x3333_3333) << 2;
            v = v >> 4 & 0x0F0F_0F0F | (v & 0x0F0F_0F0F) << 4;
            v = v >> 8 & 0x00FF_00FF | (v & 0x00FF_00FF) << 8;
            v = v >> 16 | v << 16;
            v *= inv;
            return v;
        }

        /// <summary>m を法とする逆元を求める（存在しなければ 0）</summary>
        public static uint GenModInv(uint a, ulong m = 0x1_0000_0000)
        {
            // _egcd returns (g, x, y) with a·x + m·y = g, where g is the greatest common divisor.
            var res = _egcd(a, m);
            // Without a common divisor of 1 there is no inverse and 0 is returned; with the
            // default modulus 2^32 every even a gives 0.
            if (res.Item1 != 1)
            {
                return 0;
            }
            // A negative coefficient wraps in ulong arithmetic; because 2^32 divides 2^64 the
            // reduction still gives the right result for the default modulus, e.g. a = 3 gives
            // 2863311531, since 3 × 2863311531 = 2·2^32 + 1.
            return (uint)(res.Item2 % m);
        }

        /// <summary>拡張ユークリッド互除法</summary>
        public static Tuple<ulong, ulong, ulong> _egcd(ulong a, ulong b)
        {
            if (a == 0)
                return Tuple.Create(b, (ulong)0, (ulong)1);
            var tmp = CommonFunc._egcd(b % a, a);
            // From b%a·x' + a·y' = g it follows that a·(y' − (b/a)·x') + b·x' = g, which gives the
            // coefficients returned here.
            return Tuple.Create(tmp.Item1, tmp.Item3 - (b / a) * tmp.Item2, tmp.Item2);
        }

        /// <summary>指定フォルダ配下にある指定拡張子の一覧を取得する</summary>
        public static void FolderInsiteSearch(string folderPath, List<string> list, string[] extensions)
        {
            foreach (var originFilePath in Directory.EnumerateFiles(folderPath))
            {
                foreach (var extension in extensions)
                {
                    // The match is a case-sensitive suffix test, so a file that ends with two of
                    // the given extensions is added twice.
                    if (originFilePath.EndsWith(extension))
                    {
                        list.Add(originFilePath);
                    }
                }
            }

            var dirList = Directory.EnumerateDirectories(folderPath);
            // Count() enumerates the folders once; a folder with no subfolders ends the recursion
            // here.
            if (dirList.Count() == 0)
            {
                return;
            }
            foreach (var subPath in dirList)
            {
                // Search is depth-first, so the list holds a folder's files before those of its
                // subfolders.
                CommonFunc.FolderInsiteSearch(subPath, list, extensions);
            }
        }
    }
}
