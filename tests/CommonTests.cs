/*
 * Exercises the common library through its public members: settings saved and loaded in local and
 * network mode, per-name data folders, copying and deleting folders, hashing and ID encoding, date
 * and version helpers, progress reporting and the logger. The tests share singletons such as
 * AppSettings.Instance and CommonVar.Instance, plus the network-mode file beside the assembly, so
 * a test that changes shared state puts it back. xUnit makes a new instance for each test and
 * calls Dispose after it. Dispose removes the network-mode file, clears IsNetwork and deletes that
 * test's temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using jp.co.obronex.clientApp.common;
using jp.co.obronex.clientApp.foundation.logger;
using Xunit;

namespace Tests
{
    /// <summary>The common library and the logger, under Mono with MONO_IOMAP=all.</summary>
    public class CommonTests : IDisposable
    {
        static readonly string INI = CommonFunc.GetThisDirName(true) + AppSettings.NET_INST_MODE_FILE_NAME;
        /// <summary>
        /// A new folder name for each test instance, so tests never see one another's files.
        /// Nothing creates the folder until a test does.
        /// </summary>
        readonly string _tmp = Path.Combine(Path.GetTempPath(), "p12-common-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            File.Delete(INI);
            AppSettings.Instance.IsNetwork = false;
            if (Directory.Exists(_tmp)) Directory.Delete(_tmp, true);
        }

        // ---- Settings ----

        [Fact]
        public void SettingsSavedInLocalModeLoadBack()
        {
            var settings = AppSettings.Instance;
            settings.TnPatientIdCol = "C";
            settings.OutputDir = _tmp;
            settings.IsAutoBackupToObronex = true;
            AppSettings.Save();
            // Saving in local mode must not create the network-mode file.
            Assert.False(File.Exists(INI));

            settings.TnPatientIdCol = "X";
            AppSettings.Load();
            Assert.Equal("C", AppSettings.Instance.TnPatientIdCol);
            // OutputDir_ comes back with a trailing backslash added to the path that was set.
            Assert.Equal(_tmp + "\\", AppSettings.Instance.OutputDir_);
            Assert.True(AppSettings.Instance.IsAutoBackupToObronex);
            Assert.False(AppSettings.Instance.IsNetwork);
        }

        [Fact]
        public void InNetworkModeTheIniDecidesAndTheOutputDirStaysPerPc()
        {
            AppSettings.CreateIsNetworkIniFile();
            var settings = AppSettings.Instance;
            settings.IsNetwork = true;
            settings.TnPatientIdCol = "N";
            settings.OutputDir = _tmp;
            AppSettings.Save();
            // In network mode the settings file lives under the relative base directory.
            Assert.StartsWith(CommonFunc.GetRelativeBaseDirName(), AppSettings.GetDirFileName());

            settings.TnPatientIdCol = "X";
            // Both values are spoiled before Load, so the asserts prove they come back from
            // storage.
            settings.OutputDir_ = string.Empty;
            AppSettings.Load();
            Assert.True(AppSettings.Instance.IsNetwork);
            Assert.Equal("N", AppSettings.Instance.TnPatientIdCol);
            Assert.Equal(_tmp + "\\", AppSettings.Instance.OutputDir_);

            // Turning network mode off and saving again removes the file that
            // CreateIsNetworkIniFile made.
            AppSettings.Instance.IsNetwork = false;
            AppSettings.Save();
            Assert.False(File.Exists(INI));
        }

        [Fact]
        public void LoadExecWithoutAFileGivesNullOrFreshSettingsInNetworkMode()
        {
            string missing = Path.Combine(_tmp, "Config");
            // With no settings file, LoadExec gives null in local mode. Once the network-mode file
            // exists, it gives a new settings object with IsNetwork set.
            Assert.Null(AppSettings.LoadExec(missing));
            AppSettings.CreateIsNetworkIniFile();
            var fresh = AppSettings.LoadExec(missing);
            Assert.NotNull(fresh);
            Assert.True(fresh.IsNetwork);
        }

        [Fact]
        public void OutputAndBackupDirsGetABackslashAndTheDefaultsAreStoredEmpty()
        {
            var settings = AppSettings.Instance;
            settings.OutputDir = _tmp;
            Assert.Equal(_tmp + "\\", settings.OutputDir_);
            // Setting the desktop folder stores an empty string, and the getter maps empty back to
            // GetDesktopDir(true). The default backup folder below behaves the same way.
            settings.OutputDir = CommonFunc.GetDesktopDir(false);
            Assert.Equal(string.Empty, settings.OutputDir_);
            Assert.Equal(CommonFunc.GetDesktopDir(true), settings.OutputDir);

            settings.AutoBackupDir = _tmp;
            Assert.Equal(_tmp + "\\", settings.AutoBackupDir_);
            settings.AutoBackupDir = AppNamespace.GetDefaultBackupDirName(false, true, false);
            Assert.Equal(string.Empty, settings.AutoBackupDir_);
            Assert.Equal(AppNamespace.GetDefaultBackupDirName(true, true, false), settings.AutoBackupDir);
        }

        [Fact]
        public void AutoBackupAndRuleSettingsFollowTheirFlags()
        {
            var settings = AppSettings.Instance;
            settings.AutoBackupDir = string.Empty;
            settings.IsAutoBackupToObronex = null;
            // Neither the flag nor a folder is set here, then the flag alone, then the folder
            // alone; in these cases either one is enough for HasAutoBackup.
            Assert.False(settings.HasAutoBackup());
            settings.IsAutoBackupToObronex = true;
            Assert.True(settings.HasAutoBackup());
            settings.IsAutoBackupToObronex = false;
            settings.AutoBackupDir = _tmp;
            Assert.True(settings.HasAutoBackup());

            // After a reset the backup settings count as default and the flag setting exists, yet
            // no backup is active.
            settings.ResetAutoBackupSettings();
            Assert.True(settings.IsAutoBackupSettingsDefault());
            Assert.True(settings.HasAutoBackupToObronexSetting);
            Assert.False(settings.HasAutoBackup());

            settings.SetRuleSettingsAsNull();
            Assert.False(settings.HasRuleSettings());
            settings.ResetRuleSettings();
            Assert.True(settings.HasRuleSettings());
            // The four rule flags after ResetRuleSettings, in this order: false, true, true, true.
            Assert.Equal(new bool?[] { false, true, true, true },
                new[] { settings.IsNewbornAgeAsWeekMonth, settings.IsPostcodeToCitycode, settings.IsDeleteCommentReccord, settings.IsAnonymizeDoctorCode });
        }

        // ---- Data folders ----

        [Fact]
        public void NamespacesKeepOneInstanceAndLayOutTheirFolders()
        {
            // GetInstance keeps one object per name, and passing true gives a different object for
            // the same name.
            Assert.Same(AppNamespace.GetInstance("q"), AppNamespace.GetInstance("q"));
            Assert.NotSame(AppNamespace.GetInstance("q"), AppNamespace.GetInstance("q", true));

            string app = CommonFunc.GetAbsoluteBaseDirName() + "\\" + CommonFunc.GetAppSubDir();
            string dir = AppNamespace.GetInstance("q").GetAppDirName();
            Assert.Equal(app + "\\q", dir);
            Assert.True(Directory.Exists(dir));
            Assert.Equal(dir + "\\", AppNamespace.GetInstance("q").GetIssuedDirName(true));
            Assert.Equal(CommonFunc.GetAbsoluteBaseDirName() + "\\Common", AppNamespace.GetCommonDirName());
            Assert.Equal(app + "\\bkup", AppNamespace.GetDefaultBackupDirName(false, true, false));
            Assert.True(Directory.Exists(AppNamespace.GetCommonDirName()));

            // With network mode on, the plain instance moves under the relative base, while the
            // instance got with true keeps the absolute folder.
            AppSettings.Instance.IsNetwork = true;
            Assert.Equal(CommonFunc.GetRelativeBaseDirName() + "\\" + CommonFunc.GetAppSubDir() + "\\q", AppNamespace.GetInstance("q").GetAppDirName());
            Assert.Equal(dir, AppNamespace.GetInstance("q", true).GetAppDirName());
        }

        [Fact]
        public void ATemporaryNamespaceIsNewEachTimeAndDropsItsFolder()
        {
            var tmp = AppNamespace.GetTmpInstance();
            // Each call makes a new name, and DropDir removes the folder that the instance
            // created.
            Assert.NotEqual(tmp.Namespace, AppNamespace.GetTmpInstance().Namespace);
            string dir = tmp.GetAppDirName();
            Assert.True(Directory.Exists(dir));
            tmp.DropDir();
            Assert.False(Directory.Exists(dir));
        }

        // ---- File utilities ----

        [Fact]
        public void FoldersAreMadeCopiedSearchedAndDeletedReadOnlyOrNot()
        {
            string src = Path.Combine(_tmp, "src"), dst = Path.Combine(_tmp, "dst");
            CommonFunc.CreateDir(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "new");
            File.WriteAllText(Path.Combine(src, "sub", "b.log"), "b");
            CommonFunc.CreateDir(dst);
            File.WriteAllText(Path.Combine(dst, "a.txt"), "old");
            File.WriteAllText(Path.Combine(dst, "keep.txt"), "keep");

            // CopyDir overwrites a file of the same name, copies subfolders and leaves files that
            // exist only in the destination alone.
            CommonFunc.CopyDir(src, dst);
            Assert.Equal("new", File.ReadAllText(Path.Combine(dst, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(dst, "sub", "b.log")));
            Assert.True(File.Exists(Path.Combine(dst, "keep.txt")));

            var found = new List<string>();
            // The search descends into subfolders and keeps only the listed extension. Both lists
            // are sorted because the order is not asserted.
            CommonFunc.FolderInsiteSearch(_tmp, found, new[] { ".log" });
            Assert.Equal(new[] { Path.Combine(dst, "sub", "b.log"), Path.Combine(src, "sub", "b.log") }.OrderBy(f => f), found.OrderBy(f => f));

            // Read-only files and folders must not stop DeleteDir from removing the whole tree.
            File.SetAttributes(Path.Combine(dst, "a.txt"), FileAttributes.ReadOnly);
            new DirectoryInfo(Path.Combine(dst, "sub")).Attributes |= FileAttributes.ReadOnly;
            CommonFunc.DeleteDir(new DirectoryInfo(_tmp));
            Assert.False(Directory.Exists(_tmp));
        }

        // ---- Hashes and ID obfuscation ----

        [Fact]
        public void HashesStretchOverTheSaltAndTheEmptySaltTakesTheUserName()
        {
            Assert.Equal("ungWv48Bz+pBQUDeXa4iI7ADYaOWF3qctBD/YfIAFa0=", CommonFunc.ComputeHash("abc"));
            // Zero rounds return the input unchanged.
            Assert.Equal("pw", CommonFunc.GetHashed("pw", "salt", 0));
            string salt = CommonFunc.ComputeHash("salt");
            // Worked for two rounds with s = H("salt"): round one gives H(s + "pw"), and round two
            // gives H(s + that result).
            Assert.Equal(CommonFunc.ComputeHash(salt + CommonFunc.ComputeHash(salt + "pw")), CommonFunc.GetHashed("pw", "salt", 2));
            // An empty salt is replaced by the user name, a plus sign and Config.EncSalt.
            Assert.Equal(CommonFunc.GetHashed("pw", Environment.UserName + "+" + Config.EncSalt, 3), CommonFunc.GetHashed("pw", "", 3));
        }

        [Fact]
        public void IdEncodingIsOneToOneAndTheInversesMatchTheirSalts()
        {
            // Edge values, including 0 and both ends of the signed and unsigned ranges, must
            // encode to distinct results with either salt pair.
            uint[] samples = { 0, 1, 2, 3, 255, 256, 12345678, 0x7FFFFFFF, 0x80000000, 0xFFFFFFFF };
            Assert.Equal(samples.Length, samples.Select(v => CommonFunc.UInt32Encode(v)).Distinct().Count());
            Assert.Equal(samples.Length, samples.Select(v => CommonFunc.UInt32Encode(v, CommonVar.issuedSalt, CommonVar.issuedInv)).Distinct().Count());

            // 3 × 2863311531 = 8589934593 = 2 × 2^32 + 1, which is 1 modulo 2^32. 4 is even and
            // has no such inverse, and GenModInv gives 0 for it.
            Assert.Equal(2863311531u, CommonFunc.GenModInv(3));
            Assert.Equal(0u, CommonFunc.GenModInv(4));
            // unchecked lets the product wrap modulo 2^32, where each salt times its inverse must
            // give 1.
            Assert.Equal(1u, unchecked(CommonVar.encodeSalt * CommonVar.encodeInv));
            Assert.Equal(1u, unchecked(CommonVar.issuedSalt * CommonVar.issuedInv));
        }

        // ---- Dates and versions ----

        [Fact]
        public void FiscalYearsStartInAprilAndReceiversOnEvenYears()
        {
            // March 2024 still belongs to fiscal 2023, whose receiver year is 2022. April 2024
            // starts fiscal 2024, which is itself even, so both results are 2024.
            Assert.Equal(2023, CommonFunc.ToFy(202403));
            Assert.Equal(2022, CommonFunc.ToRecever(202403));
            Assert.Equal(2024, CommonFunc.ToFy(202404));
            Assert.Equal(2024, CommonFunc.ToRecever(202404));
        }

        [Fact]
        public void FileNameValuesComeFromTheYearMonthAndTheHospitalNumber()
        {
            var v = CommonVar.Instance;
            // 2404 expands to 202404. The range 20240400 to 20240499 brackets every day of that
            // month, and the hospital number is zero-padded to nine digits.
            v.YmOnFileName = 2404;
            v.Hosp9OnFileName = 1234567;
            Assert.Equal(202404, v.YyyyMmOnFileName);
            Assert.Equal(20240400, v.DateFromOnFileName);
            Assert.Equal(20240499, v.DateToOnFileName);
            Assert.Equal("001234567", v.Hosp9OnFileNameStr);

            // An empty LastRegStr makes GenDateTimeStr give a current timestamp, and a set value
            // is returned as it is. The last line clears it again for the shared instance.
            v.LastRegStr = "";
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", v.GenDateTimeStr);
            v.LastRegStr = "2024-04-01 09:00:00";
            Assert.Equal("2024-04-01 09:00:00", v.GenDateTimeStr);
            v.LastRegStr = "";
        }

        [Fact]
        public void TheBuiltExeCarriesItsBuildDateInItsVersion()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obronex証明書インストール.exe");
            // With true, the build time comes back as a DateTime within ten minutes of the file's
            // write time. Without true, the same date comes back as yy.MM.dd.
            var built = (DateTime)CommonFunc.GetAppVersion(exe, true);
            Assert.InRange(built, File.GetLastWriteTime(exe).AddMinutes(-10), File.GetLastWriteTime(exe).AddMinutes(10));
            Assert.Equal(built.ToString("yy.MM.dd"), CommonFunc.GetAppVersion(exe));

            // The assembly version, which GetAssemblyCreationDate reads in the running exe, is
            // the same as the file version.
            var version = System.Reflection.AssemblyName.GetAssemblyName(exe).Version;
            // Build counts days from 2000-01-01 and Revision counts two-second steps. For example,
            // Build 1 with Revision 30 gives 2000-01-02 00:01:00.
            Assert.Equal(built, new DateTime(2000, 1, 1).AddDays(version.Build).AddSeconds(version.Revision * 2));
            // Without an entry assembly (as under the test runner) it reads this library's 1.0.0.0.
            Assert.Equal(new DateTime(2000, 1, 1), CommonFunc.GetAssemblyCreationDate());
        }

        /// <summary>
        /// Compares by Key alone, so two items with equal keys tie.
        /// </summary>
        class Item : IComparable
        {
            public int Key;
            public int CompareTo(object other) { return Key.CompareTo(((Item)other).Key); }
        }

        [Fact]
        public void MaxGivesTheDefaultForNothingAndKeepsTheFirstOfATie()
        {
            // With no arguments, Max gives default(T), which is 0 for int.
            Assert.Equal(0, CommonFunc.Max<int>());
            Assert.Equal(7, CommonFunc.Max(3, 7, 5));
            Item first = new Item { Key = 2 }, second = new Item { Key = 2 };
            // Between equal keys, the earlier argument wins.
            Assert.Same(first, CommonFunc.Max(new Item { Key = 1 }, first, second));
        }

        [Fact]
        public void DatesAreWrittenInTheWesternCalendar()
        {
            // SetDateFormatAsAD changes both thread cultures, so they are saved here and restored
            // in finally.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture, uiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                CommonFunc.SetDateFormatAsAD();
                Assert.Equal("ja-JP", Thread.CurrentThread.CurrentCulture.Name);
                Assert.Equal("ja-JP", Thread.CurrentThread.CurrentUICulture.Name);
                Assert.IsType<GregorianCalendar>(Thread.CurrentThread.CurrentCulture.Calendar);
                // The ja-JP short date with the Gregorian calendar is written as yyyy/MM/dd.
                Assert.Equal("2024/04/01", new DateTime(2024, 4, 1).ToString("d"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }

        // ---- Environment facts ----

        [Fact]
        public void TheSupportedNetFrameworkStartsAtRelease394802()
        {
            try
            {
                // Reg.NetRelease sets the release value that the check reads. One below the
                // threshold and a missing value both count as unsupported.
                Reg.NetRelease(394802);
                Assert.True(NetFrameworkMng.HasSupportedVersion());
                Reg.NetRelease(394801);
                Assert.False(NetFrameworkMng.HasSupportedVersion());
                Reg.NetRelease(null);
                Assert.False(NetFrameworkMng.HasSupportedVersion());
            }
            finally
            {
                // Runs even if an assert fails, so later tests see the same release value.
                Reg.NetRelease(528040);
            }
        }

        // ---- Progress ----

        class Recorder : IProgress<int>
        {
            public readonly List<int> Positions = new List<int>();
            public void Report(int value) { Positions.Add(value); }
        }

        [Fact]
        public void ProgressReportsEachPositionOnceOverStackedPhases()
        {
            var recorder = new Recorder();
            // A bar of 100 positions. Start(60, 30) maps 60 units onto the next 30 positions, so
            // Show(20) reaches 10 and Show() ends that phase at 30. Start(140) then spreads 140
            // units over the remaining 70, and Show(140) ends at 100, with each position reported
            // once and in order.
            var bar = new ProgressBarEx(recorder, 100);
            bar.Start(60, 30);
            bar.Show(20);
            Assert.Equal(Enumerable.Range(1, 10), recorder.Positions);
            bar.Show();
            Assert.Equal(Enumerable.Range(1, 30), recorder.Positions);
            bar.Start(140);
            bar.Show(140);
            Assert.Equal(Enumerable.Range(1, 100), recorder.Positions);
        }

        [Fact]
        public void TheStopFlagCancelsAtTheNextPosition()
        {
            var recorder = new Recorder();
            var bar = new ProgressBarEx(recorder, 100);
            bar.Start(100);
            // With the shared stop flag set, Show reports position 1 and then throws with
            // CANCEL_MSG. The finally block clears the flag for other tests.
            CommonVar.Instance.StopConvertProcFlag = true;
            try
            {
                Assert.Equal(ProgressBarEx.CANCEL_MSG, Assert.Throws<Exception>(() => bar.Show(50)).Message);
                Assert.Equal(new[] { 1 }, recorder.Positions);
            }
            finally
            {
                CommonVar.Instance.StopConvertProcFlag = false;
            }
        }

        [Fact]
        public void ShowProgressWritesTheScaleOneStepAtATime()
        {
            // Console output is captured in a StringWriter, and the original writer is restored
            // even on failure.
            TextWriter console = Console.Out;
            var written = new StringWriter();
            Console.SetOut(written);
            try
            {
                // Calls for steps 1 to 71 together must write the whole scale exactly once, with
                // no line break.
                for (int i = 1; i <= 71; i++) ProgressBarEx.ShowProgress(i);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal("0%....10%....20%....30%....40%....50%....60%....70%....80%....90%....100%", written.ToString());
        }

        // ---- Logging ----

        [Fact]
        public void TheLoggerWritesToLogBesideTheExe()
        {
            string marker = "marker " + Guid.NewGuid();
            Logger.Output.Info(marker);
            // Log.Read gives the log text, which must contain the unique marker just written.
            Assert.Contains(marker, Log.Read());
        }
    }
}
