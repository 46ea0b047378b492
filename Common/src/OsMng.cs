using System;

namespace jp.co.obronex.clientApp.common
{
    /// <summary>
    /// Version facts come from Environment.OSVersion. The public fields are captured once at type
    /// initialization, while IsWin32NT and IsWin32Windows query it again on each call.
    /// </summary>
    public class OsMng
    {
        // Win32DNT

        // Win10
        private static readonly string VER_WIN_10 = "10.0";

        // 8.1
        private static readonly string VER_WIN_81 = "6.3";

        // 8 / Server 2012
        private static readonly string VER_WIN_8 = "6.2";

        // 7 / Server 2008 R2
        private static readonly string VER_WIN_7 = "6.1";

        // VISTA / Server 2008
        private static readonly string VER_WIN_VISTA = "6.0";

        // XP Professional 64 / Server 2003
        private static readonly string VER_WIN_XP_PRO64 = "5.2";

        // XP
        private static readonly string VER_WIN_XP = "5.1";

        // 2000
        private static readonly string VER_WIN_2000 = "5.0";

        // Win32Windows

        // ME
        private static readonly string VER_WIN_ME = "4.90";


        /// <summary>
        /// OSのバージョンネーム
        /// </summary>
        /// <returns>OSのバージョン名</returns>
        private static OperatingSystem GetOs()
        {
            return Environment.OSVersion;
        }

        /// <summary>
        /// OSのバージョン取得
        /// </summary>
        /// <returns>バージョン</returns>
        private static string GetVer()
        {
            // The result has four dot-separated parts: major.minor.build.revision.
            return GetOs().Version.ToString();
        }

        /// <summary>
        /// OSのバージョンネーム
        /// </summary>
        /// <returns>OSのバージョン名</returns>
        private static string GetVerName()
        {
            return GetOs().VersionString;
        }

        /// <summary>
        /// OSのプラットフォーム
        /// </summary>
        /// <returns>プラットフォーム</returns>
        private static string GetPlatform()
        {
            return GetOs().Platform.ToString();
        }

        /// <summary>
        /// OSのメジャーバージョン
        /// </summary>
        /// <returns>メジャーバージョン</returns>
        private static string GetMajorVer()
        {
            return GetOs().Version.Major.ToString();
        }

        /// <summary>
        /// OSのマイナーバージョン
        /// </summary>
        /// <returns>マイナーバージョン</returns>
        private static string GetMinorVer()
        {
            return GetOs().Version.Minor.ToString();
        }

        /// <summary>
        /// OSのビルドバージョン
        /// </summary>
        /// <returns>ビルドバージョン</returns>
        private static string GetBuildVer()
        {
            return GetOs().Version.Build.ToString();
        }

        /// <summary>
        /// OSのリビジョンバージョン
        /// </summary>
        /// <returns>リビジョンバージョン</returns>
        private static string GetRevisionVer()
        {
            return GetOs().Version.Revision.ToString();
        }

        /// <summary>
        /// OSのサービスパック。
        /// </summary>
        /// <returns>OSのサービスパック</returns>
        private static string GetServicePack()
        {
            // This is an empty string when no service pack is installed.
            return GetOs().ServicePack;
        }

        /// <summary>
        /// OSの将来互換性のために予約されたメジャー リビジョン
        /// </summary>
        /// <returns>メジャー リビジョン</returns>
        private static string GetMajorRevisionVer()
        {
            // MajorRevision is the high 16 bits of Revision. For example, Revision 65537 gives
            // MajorRevision 1 and MinorRevision 1.
            return GetOs().Version.MajorRevision.ToString();
        }

        /// <summary>
        /// OSの将来互換性のために予約されたマイナー リビジョン
        /// </summary>
        /// <returns>マイナー リビジョン</returns>
        private static string GetMinorRevisionVer()
        {
            // MinorRevision is the low 16 bits of Revision.
            return GetOs().Version.MinorRevision.ToString();
        }

        /// <summary>
        /// OSのバージョン
        /// </summary>
        public static readonly string Ver = GetVer();

        /// <summary>
        /// OSのバージョンネーム
        /// </summary>
        public static readonly string VerName = GetVerName();

        /// <summary>
        /// OSのプラットフォーム
        /// </summary>
        public static readonly string Platform = GetPlatform();

        /// <summary>
        /// OSのメジャーバージョン
        /// </summary>
        public static readonly string MajorVer = GetMajorVer();

        /// <summary>
        /// OSのマイナーバージョン
        /// </summary>
        public static readonly string MinorVer = GetMinorVer();

        /// <summary>
        /// OSのビルドバージョン
        /// </summary>
        public static readonly string BuildVer = GetBuildVer();

        /// <summary>
        /// OSのリビジョンバージョン
        /// </summary>
        public static readonly string RevisionVer = GetRevisionVer();

        /// <summary>
        /// OSのサービスパック。
        /// </summary>
        public static readonly string ServicePack = GetServicePack();

        /// <summary>
        /// OSの将来互換性のために予約されたメジャー リビジョン
        /// </summary>
        public static readonly string MajorRevisionVer = GetMajorRevisionVer();

        /// <summary>
        /// OSの将来互換性のために予約されたマイナー リビジョン
        /// </summary>
        public static readonly string MinorRevisionVer = GetMinorRevisionVer();

        /// <summary>
        /// NT
        /// </summary>
        /// <returns></returns>
        public static bool IsWin32NT()
        {
            return GetOs().Platform == PlatformID.Win32NT;
        }

        /// <summary>
        /// Windows
        /// </summary>
        /// <returns></returns>
        public static bool IsWin32Windows()
        {
            // Of the versions listed above, only ME reports the Win32Windows platform; 2000 and
            // later report Win32NT.
            return GetOs().Platform == PlatformID.Win32Windows;
        }

        /// <summary>
        /// Windows 10
        /// </summary>
        /// <returns></returns>
        public static bool IsWin10()
        {
            // The key is built as "Major.Minor" from the integer parts. For example, Major 6 and
            // Minor 1 give "6.1", and ME's Minor 90 gives "4.90", matching VER_WIN_ME.
            return MajorVer + "." + MinorVer == VER_WIN_10;
        }

        /// <summary>
        /// Windows 10 以上
        /// </summary>
        /// <returns></returns>
        public static bool IsMoreThanWin10()
        {
            // This compares numbers, not strings. For example, "6.3" parses to 6.3, which is below
            // 10.0, so the result is false.
            return Convert.ToDouble(VER_WIN_10) <= Convert.ToDouble(MajorVer + "." + MinorVer);
        }


        /// <summary>
        /// Windows 8
        /// </summary>
        /// <returns></returns>
        public static bool IsWin8()
        {
            // Windows 8.1 (6.3) also counts as Windows 8 here, as does Server 2012, which shares
            // 6.2.
            return MajorVer + "." + MinorVer == VER_WIN_8 || MajorVer + "." + MinorVer == VER_WIN_81;
        }


        /// <summary>
        /// Windows 7
        /// </summary>
        /// <returns></returns>
        public static bool IsWin7()
        {
            return MajorVer + "." + MinorVer == VER_WIN_7;
        }


        /// <summary>
        /// Windows VISTA
        /// </summary>
        /// <returns></returns>
        public static bool IsWinVista()
        {
            return MajorVer + "." + MinorVer == VER_WIN_VISTA;
        }


        /// <summary>
        /// Windows XP
        /// </summary>
        /// <returns></returns>
        public static bool IsWinXP()
        {
            // Version 5.2 counts as XP, so XP Professional x64 and Server 2003 also return true.
            return MajorVer + "." + MinorVer == VER_WIN_XP_PRO64 || MajorVer + "." + MinorVer == VER_WIN_XP;
        }


        /// <summary>
        /// Windows 2000
        /// </summary>
        /// <returns></returns>
        public static bool IsWin2000()
        {
            return MajorVer + "." + MinorVer == VER_WIN_2000;
        }


        /// <summary>
        /// Windows ME
        /// </summary>
        /// <returns></returns>
        public static bool IsWinMe()
        {
            return MajorVer + "." + MinorVer == VER_WIN_ME;
        }
    }
}
