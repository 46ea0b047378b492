/*
 * Reports whether the installed .NET Framework 4 release meets a minimum by reading the Release
 * value of the NDP\v4\Full key in the 32-bit view of the local machine registry, logging the value
 * it reads and the outcome.
 */
using System;
using jp.co.obronex.clientApp.foundation.logger;
using Logger = jp.co.obronex.clientApp.foundation.logger.Logger;
using Microsoft.Win32;

namespace jp.co.obronex.clientApp.common
{
    /// <summary>.Net Frameworkの実行環境を管理するクラス</summary>
    public class NetFrameworkMng
    {
        public static bool HasSupportedVersion()
        {
            bool hasSupportedVersion = false;
            
            // .Net Framework の導入性をチェック
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                // A missing key means no full .NET Framework 4.x install, so the check fails at
                // once.
                if (ndpKey == null)
                {
                    Logger.Output.Info("false");
                    return false;
                }

                // Convert.ToInt32 turns a missing Release value (null) into 0, which fails the
                // comparison below.
                int releaseKey = Convert.ToInt32(ndpKey.GetValue("Release"));
                Logger.Output.Info(releaseKey.ToString());
                //.NET Framework 4.6.2以降のバージョンがインストールされているかをチェック
                if (releaseKey >= 394802)
                {
                    Logger.Output.Info("true");
                    hasSupportedVersion = true;
                }
                else
                {
                    Logger.Output.Info("false");
                }
            }

            return hasSupportedVersion;
        }
    }
}
