using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using jp.co.obronex.clientApp.presentation.p12Installer;
using Microsoft.Win32;
using Xunit;

// The tests share Mono's registry, certificate stores and Windows Forms: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Mono's registry, as a Windows PC holds the values that the installers read.</summary>
    static class Reg
    {
        const string NDP = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        const string INET = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>The .NET release under HKLM; null removes the key.</summary>
        public static void NetRelease(int? release)
        {
            Registry.LocalMachine.DeleteSubKeyTree(NDP, false);
            if (release != null)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(NDP))
                {
                    key.SetValue("Release", release.Value, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>HKCU Internet Settings with only the values given (null leaves one out).</summary>
        public static void InternetSettings(int? proxyEnable, string proxyServer, string autoConfigUrl)
        {
            Registry.CurrentUser.DeleteSubKeyTree(INET, false);
            using (var key = Registry.CurrentUser.CreateSubKey(INET))
            {
                if (proxyEnable != null) key.SetValue("ProxyEnable", proxyEnable.Value, RegistryValueKind.DWord);
                if (proxyServer != null) key.SetValue("ProxyServer", proxyServer);
                if (autoConfigUrl != null) key.SetValue("AutoConfigURL", autoConfigUrl);
            }
        }
    }

    static class Log
    {
        /// <summary>The *.log files in log/ beside the running exe, as the About tab zips them; empty before the first line is logged.</summary>
        public static string Read()
        {
            var sb = new StringBuilder();
            string dir = Path.Combine(jp.co.obronex.clientApp.common.CommonFunc.GetAppRootDir(), "log");
            if (!Directory.Exists(dir))
            {
                return string.Empty;    // nothing logged yet
            }
            foreach (string file in Directory.GetFiles(dir, "*.log"))
            {
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    sb.Append(reader.ReadToEnd());
                }
            }
            return sb.ToString();
        }
    }

    static class Priv
    {
        public static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }
    }

    /// <summary>P12ServerStandIn on a free port of 127.0.0.1, its CA trusted by Mono.</summary>
    public sealed class StandIn : IDisposable
    {
        public readonly int Port;
        private readonly Process _process;
        private readonly string _caFile;

        public StandIn() : this(null, null) { }

        /// <summary>As an office proxy that asks for Basic auth with this user and password.</summary>
        public static StandIn WithProxyAuth(string user, string password)
        {
            return new StandIn(user, password);
        }

        private StandIn(string user, string password)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // A file of this stand-in's own, empty until the stand-in listens and writes its CA.
            _caFile = Path.GetTempFileName();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "P12ServerStandIn.exe");
            _process = Start("mono", exe + " " + Port + " " + _caFile + (user != null ? " " + user + " " + password : ""));
            for (int i = 0; i < 150 && new FileInfo(_caFile).Length == 0; i++) Thread.Sleep(200);
            Start("cert-sync", "--quiet --user " + _caFile).WaitForExit();
        }

        private static Process Start(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            p.OutputDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            return p;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            File.Delete(_caFile);
        }
    }

    /// <summary>
    /// Certificates as the issuing server hands them out, and its records: "size,data\n" with
    /// the data encoded so that MyEncode.ReadFile decodes it with the Protocol's password.
    /// </summary>
    static class Issued
    {
        public const string CA = "CN=obronex_2048bit_ca";
        public static readonly RSA CaKey = new RSACryptoServiceProvider(2048);
        public static readonly byte[] Root = P12ServerStandIn.Program.MakeCertificate(CA, CaKey, CA, CaKey, true, null);

        /// <summary>A client certificate issued by the CA as PKCS#12 with the password.</summary>
        public static byte[] P12(string password)
        {
            RSA key = P12ServerStandIn.Program.MakeKey();
            byte[] der = P12ServerStandIn.Program.MakeCertificate("CN=obronex client", key, CA, CaKey, false, null);
            return P12ServerStandIn.Program.MakePkcs12(der, key, password);
        }

        public static string Record(byte[] data, string password)
        {
            var sb = new StringBuilder();
            int n = 0;
            for (int i = 0; i < data.Length; i += 3)
            {
                int b0 = data[i], b1 = i + 1 < data.Length ? data[i + 1] : 0, b2 = i + 2 < data.Length ? data[i + 2] : 0;
                foreach (int v in new[] { b0 >> 2, (b0 & 3) << 4 | b1 >> 4, (b1 & 15) << 2 | b2 >> 6, b2 & 63 })
                {
                    sb.Append(MyEncode.NumToBase64Char((v + MyEncode.Base64CharToNum(password[n++ % password.Length])) % 64));
                }
            }
            return data.Length + "," + sb + "\n";
        }

        /// <summary>
        /// Puts the registered certificate's private key where Mono's stores keep it, as
        /// Windows' store does after the PersistKeySet import (mono-notes).
        /// </summary>
        public static void ArrangeKey(byte[] p12, string password)
        {
            var pkcs = new Mono.Security.X509.PKCS12(p12, password);
            var cert = pkcs.Certificates[0];
            cert.RSA = (RSA)pkcs.Keys[0];
            Mono.Security.X509.X509StoreManager.CurrentUser.Personal.Import(cert);
        }
    }
}
