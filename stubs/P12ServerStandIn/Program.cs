// Stand-in for the three servers that the installer talks to and that can't be had here, all on
// one port of 127.0.0.1:
// - the office proxy: answers "CONNECT host:443" with 200 and serves TLS for that host on the
//   tunnel; started with a user and a password, it answers a CONNECT without the matching
//   "Proxy-Authorization: Basic ..." with 407. Over plain HTTP it serves /proxy.pac, a PAC file
//   that points at itself.
// - the issuing server (issue.p12-issuer.example/issue/): a licence server, so it refuses every
//   install key with the record "0,1".
// - the checking server (p12-issuer.example/9/conntest.php): asks for a client certificate and
//   answers with its serial number (as .NET writes SerialNumber), or "NG" without one.
// Its TLS certificates come from a CA of its own, made at each start and written as PEM to the
// file it is given; trust it with `cert-sync --user FILE`.
//
//   mono P12ServerStandIn.exe PORT CA_FILE [PROXY_USER PROXY_PASSWORD]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Mono.Security.X509.Extensions;
using MonoX509 = Mono.Security.X509;

namespace P12ServerStandIn
{
    public static class Program
    {
        public const string ISSUE_HOST = "issue.p12-issuer.example";
        public const string VERIFY_HOST = "p12-issuer.example";

        private static int _port;
        private static string _proxyAuth;
        private static readonly Dictionary<string, X509Certificate2> _serverCerts = new Dictionary<string, X509Certificate2>();

        public static int Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 4)
            {
                Console.Error.WriteLine("usage: P12ServerStandIn.exe PORT CA_FILE [PROXY_USER PROXY_PASSWORD]");
                return 2;
            }
            _port = int.Parse(args[0]);
            if (args.Length == 4)
            {
                _proxyAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes(args[2] + ":" + args[3]));
            }

            // Each start's CA has a name of its own: Mono's trust store files a CA under its name.
            string caName = "CN=P12ServerStandIn CA " + DateTime.UtcNow.Ticks;
            var caKey = new RSACryptoServiceProvider(2048);
            byte[] ca = MakeCertificate(caName, caKey, caName, caKey, true, null);
            foreach (string host in new[] { ISSUE_HOST, VERIFY_HOST })
            {
                RSA key = MakeKey();
                byte[] der = MakeCertificate("CN=" + host, key, caName, caKey, false, host);
                _serverCerts[host] = new X509Certificate2(MakePkcs12(der, key, "standin"), "standin");
            }

            var listener = new TcpListener(IPAddress.Loopback, _port);
            listener.Start();
            // Written once the port listens, so the file's presence means the stand-in is up.
            File.WriteAllText(args[1], "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(ca, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            Console.WriteLine("ready on 127.0.0.1:" + _port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// A 2048-bit RSA key none of whose private parameters D, DP, DQ and InverseQ starts with
        /// a zero byte: Mono's TLS loses the private key of some keys that do (mono-notes).
        /// </summary>
        public static RSA MakeKey()
        {
            while (true)
            {
                var key = new RSACryptoServiceProvider(2048);
                RSAParameters p = key.ExportParameters(true);
                if (p.D[0] != 0 && p.DP[0] != 0 && p.DQ[0] != 0 && p.InverseQ[0] != 0)
                {
                    return key;
                }
                key.Dispose();
            }
        }

        /// <summary>A DER certificate for subject's key, signed with the issuer's key.</summary>
        public static byte[] MakeCertificate(string subject, RSA subjectKey, string issuer, RSA issuerKey, bool isCa, string dnsName)
        {
            var serial = new byte[8];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(serial);
            }
            serial[0] &= 0x7F;
            var builder = new MonoX509.X509CertificateBuilder(3)
            {
                SerialNumber = serial,
                SubjectName = subject,
                IssuerName = issuer,
                NotBefore = DateTime.UtcNow.AddDays(-1),
                NotAfter = DateTime.UtcNow.AddYears(1),
                SubjectPublicKey = subjectKey,
                Hash = "SHA256"
            };
            if (isCa)
            {
                builder.Extensions.Add(new BasicConstraintsExtension { CertificateAuthority = true });
            }
            if (dnsName != null)
            {
                builder.Extensions.Add(new SubjectAltNameExtension(null, new[] { dnsName }, null, null));
            }
            return builder.Sign(issuerKey);
        }

        /// <summary>A PKCS#12 file holding the certificate and its private key.</summary>
        public static byte[] MakePkcs12(byte[] der, RSA key, string password)
        {
            var p12 = new MonoX509.PKCS12 { Password = password };
            p12.AddCertificate(new MonoX509.X509Certificate(der));
            p12.AddPkcs8ShroudedKeyBag(key);
            return p12.GetBytes();
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream net = client.GetStream())
                {
                    string head = ReadHead(net);
                    string[] request = head.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    Console.WriteLine(request.Length > 1 ? request[0] + " " + request[1] : head);
                    if (request.Length > 1 && request[0] == "CONNECT")
                    {
                        Tunnel(net, head, request[1].Split(':')[0]);
                    }
                    else if (request.Length > 1 && request[0] == "GET" && request[1] == "/proxy.pac")
                    {
                        Answer(net, "200 OK", "application/x-ns-proxy-autoconfig",
                            "function FindProxyForURL(url, host) {\n" +
                            "    if (isPlainHostName(host) || dnsDomainIs(host, \".local\")) return \"DIRECT\";\n" +
                            "    return \"PROXY 127.0.0.1:" + _port + "; DIRECT\";\n" +
                            "}\n");
                    }
                    else
                    {
                        Answer(net, "404 Not Found", "text/plain", "not found\n");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("connection ended: " + ex.Message);
            }
        }

        private static void Tunnel(NetworkStream net, string head, string host)
        {
            if (_proxyAuth != null && head.IndexOf("\r\nProxy-Authorization: Basic " + _proxyAuth + "\r\n", StringComparison.OrdinalIgnoreCase) < 0)
            {
                Write(net, "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"P12ServerStandIn\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            X509Certificate2 cert;
            if (!_serverCerts.TryGetValue(host, out cert))
            {
                Write(net, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            Write(net, "HTTP/1.1 200 Connection established\r\n\r\n");

            bool askClientCert = host == VERIFY_HOST;
            using (var tls = new SslStream(net, false, (sender, certificate, chain, errors) => true))
            {
                tls.AuthenticateAsServer(cert, askClientCert, SslProtocols.Tls12, false);
                string[] request = ReadHead(tls).Split(' ');
                string path = request.Length > 1 ? request[1] : string.Empty;
                Console.WriteLine("  " + host + " " + path);
                if (host == ISSUE_HOST && path.StartsWith("/issue/"))
                {
                    // A licence server's stand-in: every install key is wrong.
                    Answer(tls, "200 OK", "text/plain", "0,1\n");
                }
                else if (host == VERIFY_HOST && path == "/9/conntest.php")
                {
                    Answer(tls, "200 OK", "text/plain", tls.RemoteCertificate != null ? "OK " + new X509Certificate2(tls.RemoteCertificate).SerialNumber + "\n" : "NG\n");
                }
                else
                {
                    Answer(tls, "404 Not Found", "text/plain", "not found\n");
                }
            }
        }

        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                head.Append((char)b);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                {
                    break;
                }
            }
            return head.ToString();
        }

        private static void Answer(Stream stream, string status, string type, string body)
        {
            Write(stream, "HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + Encoding.ASCII.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
