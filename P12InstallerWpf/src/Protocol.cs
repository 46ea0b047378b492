/*
 * Fetches certificate data from an issuing server over TLS and tests a client-certificate TLS
 * connection against a second host, either directly or through an HTTP proxy. Proxy settings come
 * from one of three places: InitProxy reads the user's registry, SetAutoProxyInfo asks a PAC
 * script, and SetProxyInfo takes explicit values. The connection helpers then either open port 443
 * directly or tunnel with CONNECT through the proxy. GetP12 sends a fresh random password and the
 * license key in a GET query and returns the response body, which GetFileData parses record by
 * record and decodes with that same password.
 */
using jp.co.obronex.clientApp.foundation.logger;
using log4net;
using Microsoft.Win32;
using System;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    public partial class Protocol
    {
        /// <summary>
        /// P12イ変換に利用する発行サーバから取得した情報
        /// </summary>
        private String _macAddr = string.Empty;
        /// <summary>
        /// Generated again by _InitPswd on each GetP12 call and sent in the query. GetFileData
        /// later passes it to MyEncode.ReadFile through GetPasswd, so parsing must use the same
        /// instance and follow the GetP12 call that fetched the data.
        /// </summary>
        private String _pswd = string.Empty;

        // プロキシ設定情報
        private bool _proxyEnable;
        /// <summary>
        /// PAC script URL recorded by InitProxy. It stays empty when none is configured, and
        /// UseAutoConfig reports that as false.
        /// </summary>
        private String _pacUrl = string.Empty;
        /// <summary>
        /// Host and port that _GetConnIpAddr and _GetConnPort use instead of the target while
        /// _proxyEnable is true.
        /// </summary>
        private String _proxyAddr = string.Empty;
        private int _proxyPort;
        /// <summary>
        /// Only sent once a first tunnel attempt has met a Basic challenge and GetP12 or
        /// ConnSslToObronex retries with useProxyAuth.
        /// </summary>
        private String _proxyUser = string.Empty;
        private String _proxyPasswd = string.Empty;

        /// <summary>
        /// Static so that the static _SelectLocalCertificate callback can read it. SetSerialNumber
        /// overwrites it for every instance, and the value set last before a handshake is the one
        /// matched.
        /// </summary>
        private static string _serialNumber = string.Empty;


        public Protocol()
        {
        }

        /// <summary>
        /// Proxy情報を取得
        /// レジストリからユーザーのプロキシ情報を取得する
        /// </summary>
        public bool InitProxy()
        {
            // A manual proxy in the current user's Internet Settings takes precedence; otherwise a
            // PAC URL is recorded. Any exception disables the proxy and returns false, and the key
            // is closed in every case.
            Logger.Output.Info("start.");

            RegistryKey key = null;
            try
            {
                key = Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                        false);

                // A missing subkey or ProxyEnable value throws here, and the catch below handles
                // it.
                if ((int)key.GetValue("ProxyEnable") == 1)
                {
                    String proxy = (String)key.GetValue("ProxyServer");

                    // Example: ProxyServer "host:8080" gives address "host" and port 8080. A value
                    // without a colon makes proxys[1] throw, which the catch handles.
                    String[] proxys = proxy.Split(':');

                    this._proxyEnable = true;
                    this._proxyAddr = proxys[0];
                    this._proxyPort = int.Parse(proxys[1]);

                    Logger.Output.Info("---------- Proxy info from the registry.  ----------");
                    Logger.Output.Info("ProxyAddr:" + (!string.IsNullOrEmpty(this._proxyAddr) ? this._proxyAddr : string.Empty));
                    Logger.Output.Info("ProxyPort:" + this._proxyPort.ToString());
                }
                else
                {
                    // A PAC URL enables proxy use, but address and port stay unset until
                    // SetAutoProxyInfo resolves them from the script.
                    var autoConfigUrl = key.GetValue("AutoConfigURL");
                    if (autoConfigUrl != null)
                    {
                        this._pacUrl = (String)autoConfigUrl;
                        this._proxyEnable = true;
                        Logger.Output.Info("---------- Auto config url from the registry.  ----------");
                    }
                    else
                    {
                        this._pacUrl = string.Empty;
                        this._proxyEnable = false;
                        Logger.Output.Info("---------- Auto config url from the registry is nothing.  ----------");
                    }
                    Logger.Output.Info("PacUrl:" + this._pacUrl);
                }
            }
            catch (Exception ex)
            {
                this._proxyEnable = false;
                Logger.Output.Error("プロキシの設定が読み込めません。", ex);
                return false;
            }
            finally
            {
                // key is still null when OpenSubKey found nothing or threw.
                if (key != null)
                {
                    key.Close();
                    key.Dispose();
                    key = null;
                }

                Logger.Output.Info("end.");
            }
            return true;
        }


        /// <summary>
        /// 自動設定プロキシ情報を設定
        /// </summary>
        public bool SetAutoProxyInfo(string pacUrl)
        {
            // Asks Proxy.GetProxyForUrlUsingPac which proxy the script picks for the issuing host
            // and keeps the first entry only. Returns whether a proxy is now in use; an empty
            // result or any exception disables it. _pacUrl itself is not changed here.
            Logger.Output.Info("start.");
            Logger.Output.Info("PacUrl:" + pacUrl);

            try
            {
                // 目的のページ
                string destUrl = "https://issue.p12-issuer.example";
                Logger.Output.Info("DestUrl:" + destUrl);

                string proxy = Proxy.GetProxyForUrlUsingPac(destUrl, pacUrl);
                if (!string.IsNullOrEmpty(proxy))
                {
                    Logger.Output.Info("ProxyAddresForUrl:" + proxy);

                    // Example: a result "a:8080;b:3128" yields address "a" and port 8080, and the
                    // break stops after that entry. An entry without a colon throws and is handled
                    // by the catch.
                    string[] proxys = proxy.Split(';');
                    foreach (var p in proxys)
                    {
                        string[] proxyInfo = p.Split(':');

                        this._proxyEnable = true;
                        this._proxyAddr = proxyInfo[0];
                        this._proxyPort = int.Parse(proxyInfo[1]);
                        break;
                    }
                }
                else
                {
                    this._proxyEnable = false;
                }

            }
            catch (Exception ex)
            {
                this._proxyEnable = false;
                Logger.Output.Error("ProxyError", ex);
            }
            finally
            {
                Logger.Output.Info("end.");
            }

            return this._proxyEnable;
        }


        /// <summary>
        /// プロキシ設定情報を設定
        /// </summary>
        public bool SetProxyInfo(string proxyAddr, string proxyPort, string proxyUser = "", string proxyPasswd = "")
        {
            // Trims and stores explicit settings. A blank address or port disables the proxy and
            // returns false without touching the stored values. Null arguments throw at Trim. A
            // non-numeric port makes int.Parse throw to the caller after _proxyAddr has already
            // been replaced, with _proxyEnable left as it was.
            Logger.Output.Info("start.");

            if (proxyAddr.Trim().Length <= 0)
            {
                this._proxyEnable = false;
                Logger.Output.Info("end. disable proxy. 1");
                return false;
            }

            if (proxyPort.Trim().Length <= 0)
            {
                this._proxyEnable = false;
                Logger.Output.Info("end. disable proxy. 2");
                return false;
            }

            this._proxyAddr = proxyAddr.Trim();
            this._proxyPort = int.Parse(proxyPort.Trim());
            this._proxyUser = proxyUser.Trim();
            this._proxyPasswd = proxyPasswd.Trim();
            this._proxyEnable = true;

            Logger.Output.Info("end. enable proxy.");
            return true;
        }


        private void _InitPswd()
        {
            // Builds a 32-character password from 32 random bytes. Each byte keeps only its low 6
            // bits (0 to 63), and that value is mapped to one character by
            // MyEncode.NumToBase64Char. Example: byte 197 & 63 = 5.
            using (var rng = RandomNumberGenerator.Create())
            {
                byte[] buf = new byte[32];
                rng.GetBytes(buf);
                // Reset before appending, so each call yields a new password rather than extending
                // the previous one.
                _pswd = string.Empty;
                for (int i = 0; i < 32; i++)
                {
                    _pswd += MyEncode.NumToBase64Char(buf[i] & 63);
                }
            }
        }


        /// <summary>
        /// 明示的に証明書制御する機構
        /// </summary>
        private static bool _RemoteCertificateValidationCallback(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Logs the server certificate's details, then accepts it only when the platform found
            // no policy error. Chain errors, a name mismatch or a missing certificate are each
            // logged and rejected by returning false, which makes AuthenticateAsClient throw
            // AuthenticationException in the caller.
            Logger.Output.Info("callback execute.");
            Logger.Output.Info("Subject=" + certificate.Subject);
            Logger.Output.Info("Issuer=" + certificate.Issuer);
            Logger.Output.Info("Format=" + certificate.GetFormat());
            Logger.Output.Info("ExpirationDate=" + certificate.GetExpirationDateString());
            Logger.Output.Info("EffectiveDate=" + certificate.GetEffectiveDateString());
            Logger.Output.Info("KeyAlgorithm=" + certificate.GetKeyAlgorithm());
            Logger.Output.Info("PublicKey=" + certificate.GetPublicKeyString());
            Logger.Output.Info("SerialNumber=" + certificate.GetSerialNumberString());

            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                Logger.Output.Info("success. SslPolicyErrors.None");
                return true;
            }
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                Logger.Output.Info("error. ChainStatusが空でない配列を返却");
            }
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                // 接続したスクリプト名とサーバー証明書のコモンネームが異なる
                Logger.Output.Info("error. 証明書名が不一致");
            }
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) == SslPolicyErrors.RemoteCertificateNotAvailable)
            {
                // 証明書が利用不可
                Logger.Output.Info("error. 証明書が利用不可");
            }

            // サーバー証明書の制御
            return false;
        }


        /// <summary>
        /// 設定情報の登録からP12証明書イ取得まで一括実行
        /// </summary>
        public String GetP12(String licenseStr, ref String errMsg, bool useProxyAuth = false)
        {
            // Runs the whole exchange: new password, TCP connect, optional tunnel, TLS 1.2, one
            // GET, then read until the server closes, and strip the headers. Failures inside the
            // connection block return an empty string with errMsg set. A proxy asking for Basic
            // credentials causes exactly one recursive retry.
            Logger.Output.Info("start.");
            String retStr = string.Empty;
            var needProxyAuth = false;

            _InitPswd();
            String _hostName = "issue.p12-issuer.example";
            string page = "/issue/";
            // Uri.EscapeUriString percent-encodes characters such as spaces but leaves ?, & and =
            // in place, so the three parameters stay separate.
            string qstr = String.Format("?m={0}&p={1}&s={2}", _macAddr, _pswd, licenseStr);
            qstr = Uri.EscapeUriString(qstr);
            Logger.Output.Info("HostName:" + _hostName);
            Logger.Output.Info("Page:" + page);
            // The password is masked in the log. The request line logged after it is sent is
            // masked the same way.
            Logger.Output.Info("qstr:" + qstr.Replace(_pswd, "********"));

            try
            {
                using (TcpClient client = new TcpClient())
                {
                    Logger.Output.Info("TcpClient initialized sucessful.");

                    NetworkStream netStream = null;
                    try
                    {
                        Logger.Output.Info("Using TcpClient. Inner try-catch start.");
                        // Without a proxy this resolves the issuing host and uses port 443. With a
                        // proxy it resolves the proxy address and uses its port.
                        var connIpAddr = this._GetConnIpAddr(_hostName);
                        var connPort = this._GetConnPort();
                        Logger.Output.Info("IP/Port:" + connIpAddr.ToString() + ":" + connPort.ToString());
                        try
                        {
                            client.Connect(new IPEndPoint(connIpAddr, connPort));
                            Logger.Output.Info("TcpClient Connect sucessful.");
                        }
                        catch (SocketException ex)
                        {
                            // An InvalidArgument error becomes a plain Exception carrying user
                            // guidance. The inner catch below then receives it, so the guidance
                            // reaches the log but not errMsg.
                            OutputSocketExceptionLog(ex);
                            if (IsInvalidArgument(ex))
                            {
                                throw new Exception(GetInvalidArgumentMessage());
                            }
                            else
                            {
                                throw (ex);
                            }
                        }

                        // Process through proxy
                        netStream = this._GetNetworkStream(client, _hostName, ref errMsg, useProxyAuth);

                        if (string.IsNullOrEmpty(errMsg))
                        {
                            Logger.Output.Info("Get networkstream sucessful.");
                        }
                        else
                        {
                            Logger.Output.Info(errMsg);
                        }

                        // True only on a first attempt through a proxy whose reply asked for Basic
                        // credentials that are configured. TLS is then skipped, finally closes
                        // this stream, and the method calls itself with useProxyAuth set, which
                        // makes this false on that call.
                        needProxyAuth = this._proxyEnable && !useProxyAuth && errMsg == "NeedProxyAuth";
                        Logger.Output.Info("need proxy auth:" + (needProxyAuth ? "true" : "false"));

                        if (!needProxyAuth)
                        {
                            // Another proxy message in errMsg does not stop the TLS attempt. If
                            // the handshake then fails, the catch keeps that message, because it
                            // fills errMsg in only when empty.
                            using (SslStream sslStream = new SslStream(netStream, false, _RemoteCertificateValidationCallback))
                            {
                                Logger.Output.Info("using SslStream start.");

                                try
                                {
                                    // Only TLS 1.2 is allowed, no client certificates are sent,
                                    // and the final false turns off revocation checking. A
                                    // rejected server certificate surfaces as
                                    // AuthenticationException, which is logged and rethrown to the
                                    // outer catch.
                                    sslStream.AuthenticateAsClient(_hostName, null, SslProtocols.Tls12, false);
                                }
                                catch (AuthenticationException ex)
                                {
                                    Logger.Output.Info(ex.Source, ex);
                                    throw;
                                }

                                Logger.Output.Info("sslStream.AuthenticateAsClient execute.");
                                Logger.Output.Info("CanWrite. " + (sslStream.CanWrite ? "true" : "false"));
                                Logger.Output.Info("CanTimeout. " + (sslStream.CanTimeout ? "true" : "false"));
                                Logger.Output.Info("IsAuthenticated. " + (sslStream.IsAuthenticated ? "true" : "false"));
                                Logger.Output.Info("IsEncrypted. " + (sslStream.IsEncrypted ? "true" : "false"));
                                Logger.Output.Info("IsMutuallyAuthenticated. " + (sslStream.IsMutuallyAuthenticated ? "true" : "false"));
                                Logger.Output.Info("IsServer. " + (sslStream.IsServer ? "true" : "false"));
                                Logger.Output.Info("IsSigned. " + (sslStream.IsSigned ? "true" : "false"));
                                // Mono's SslStream does not implement CheckCertRevocationStatus; the
                                // handshake above turned the revocation check off.
                                Logger.Output.Info("CheckCertRevocationStatus. false");
                                Logger.Output.Info("ReadTimeout. " + sslStream.ReadTimeout.ToString());

                                // The query goes out unmasked; only the log line below masks the
                                // password.
                                byte[] req = Encoding.ASCII.GetBytes(String.Format("GET {0}{1} HTTP/1.1\r\nHost: {2}\r\n\r\n", page, qstr, _hostName));
                                sslStream.Write(req);
                                sslStream.Flush();
                                Logger.Output.Info("req:" + String.Format("GET {0}{1} HTTP/1.1\r\nHost: {2}\r\n\r\n", page, qstr.Replace(_pswd, "********"), _hostName));

                                Logger.Output.Info("sslStream.Write execute.");
                                Logger.Output.Info("sslStream.Flush execute.");

                                //Move to begining of secure stream data(response) and read it into byte array
                                byte[] rBytes = new byte[512];
                                int x;
                                Logger.Output.Info("CanRead. " + (sslStream.CanRead ? "true" : "false"));
                                // Reads 512-byte chunks until Read returns 0, which happens when
                                // the server closes the connection. The whole response, headers
                                // included, is accumulated.
                                while ((x = sslStream.Read(rBytes, 0, rBytes.Length)) > 0)
                                {
                                    retStr += Encoding.UTF8.GetString(rBytes, 0, x);
                                }
                                Logger.Output.Info("res:" + retStr);
                                // d_len is 4, because the escapes are carriage-return and
                                // line-feed characters with no backslash for Replace to remove.
                                // Example: "HTTP/1.1 200 OK\r\nX: y\r\n\r\n0,1\n" leaves "0,1\n".
                                // A response with no blank line yields an empty string.
                                string div = "\r\n\r\n";
                                var d_len = div.Replace("\\", string.Empty).Length;
                                int idx = retStr.IndexOf(div);
                                // P12変換データを返却
                                if (-1 < idx)
                                {
                                    retStr = retStr.Substring(idx + d_len);
                                }
                                else
                                {
                                    retStr = String.Empty;
                                }
                                Logger.Output.Info("retStr:" + retStr);

                                Logger.Output.Info("using SslStream end.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure inside the connection block ends here, including the
                        // rethrown handshake error and the converted socket error. A message
                        // already in errMsg is kept; otherwise the generic SSL message is set.
                        // Either way the caller gets an empty string.
                        Logger.Output.Error(errMsg, ex);
                        if (String.IsNullOrEmpty(errMsg))
                            errMsg = "[エラー01] ライセンス発行サーバにSSL接続できません。";

                        return String.Empty;
                    }
                    finally
                    {
                        Logger.Output.Info("Using TcpClient. Inner try-catch end.");
                        // This also closes the stream on the retry path, where no SslStream was
                        // created. The using disposes the TcpClient.
                        if (netStream != null)
                        {
                            netStream.Close();
                            netStream.Dispose();
                            netStream = null;
                        }
                    }
                }
            }
            catch (SocketException ex)
            {
                // Handles socket errors raised outside the inner try, with the same
                // InvalidArgument translation. Unlike the inner path, these propagate to the
                // caller.
                OutputSocketExceptionLog(ex);
                if (IsInvalidArgument(ex))
                {
                    throw new Exception(GetInvalidArgumentMessage());
                }
                else
                {
                    throw (ex);
                }
            }


            Logger.Output.Info("end.");
            if (needProxyAuth)
            {
                // errMsg still holds "NeedProxyAuth" here; _EstablishProxyTunnel clears it at the
                // start of the retry.
                return GetP12(licenseStr, ref errMsg, true);
            }

            return retStr;
        }

        private IPAddress _GetConnIpAddr(string hostName)
        {
            // Only the first address DNS returns is used; the others are never tried.
            if (_proxyEnable)
            {
                IPAddress[] ipList = Dns.GetHostAddresses(this._proxyAddr);
                Logger.Output.Info("Dns.GetHostAddresses. 1");
                return ipList[0];
            }

            IPAddress[] ipAddrList = Dns.GetHostAddresses(hostName);
            Logger.Output.Info("Dns.GetHostAddresses. 2");
            return ipAddrList[0];
        }

        private int _GetConnPort()
        {
            // Through a proxy the proxy's port is used, while the CONNECT request names 443 for
            // the target.
            if (!_proxyEnable)
            {
                return 443;
            }

            return this._proxyPort;
        }

        private NetworkStream _GetNetworkStream(TcpClient client, string hostName, ref String errMsg, bool useProxyAuth = false)
        {
            // Without a proxy the raw socket stream carries TLS directly.
            if (!_proxyEnable) {
                return client.GetStream();
            }
            
            return this._EstablishProxyTunnel(client, hostName, ref errMsg, useProxyAuth);
        }

        /// <summary>
        /// Proxyの場合はProxyトンネルを確立する。
        /// 認証済みかどうかなどをチェックする。
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        private NetworkStream _EstablishProxyTunnel(TcpClient client, string hostName, ref string errMsg, bool useProxyAuth = false)
        {
            // Sends a CONNECT for hostName:443 and inspects the proxy's first reply. On a first
            // attempt the stream counts as an open tunnel unless the reply carries a
            // Proxy-Authenticate header. If it does, errMsg either says why the tunnel is unusable
            // or holds "NeedProxyAuth" to request a retry on a new connection. With useProxyAuth
            // it sends credentials, reads one reply without checking its status and returns the
            // stream.
            Logger.Output.Info("start.");

            NetworkStream stream;
            var res = new byte[2048];
            int bytes;
            // Cleared on entry so that a "NeedProxyAuth" left by the previous attempt cannot
            // trigger another retry.
            errMsg = string.Empty;

            if (!useProxyAuth)
            {
                Logger.Output.Info("not use proxy auth.");
                stream = client.GetStream();
                var req = Encoding.UTF8.GetBytes(this._GetTunnelRequestString(hostName));
                stream.Write(req, 0, req.Length);
                stream.Flush();

                // Captures the scheme of a challenge that has a realm parameter.
                // "Proxy-Authenticate: Basic realm=\"x\"" captures "Basic"; a challenge without a
                // realm does not match and counts as no challenge.
                var regex = new Regex(@"\bProxy-Authenticate\:\s*(\S+)\s+[R|r]ealm=.*\b", RegexOptions.IgnoreCase);

                // Only the bytes from this single read, at most 2048, are examined.
                bytes = stream.Read(res, 0, res.Length);
                var resStr = Encoding.UTF8.GetString(res, 0, bytes);
                var mc = regex.Matches(resStr);

                Logger.Output.Info("---------- Try normal connect to " + hostName + ".  ----------");
                Logger.Output.Info("resStr:" + resStr);

                // With no challenge the reply is taken as an established tunnel, and its status
                // line is not checked.
                if (mc.Count == 0)
                {
                    Logger.Output.Info("mc.Count == 0");
                    Logger.Output.Info("end.");
                    return stream;
                }

                foreach (Match ma in mc)
                {
                    // Any scheme other than Basic, compared case-insensitively, fails the attempt
                    // with a message naming that scheme.
                    if (ma.Groups[1].Value.ToUpper() != "BASIC")
                    {
                        errMsg = string.Format("[エラー01] プロキシの認証プロトコル `{0}` には対応していません。このメッセージをobronexのサポート担当に連絡してください。", ma.Groups[1].Value);
                        Logger.Output.Info(errMsg);
                        Logger.Output.Info("end.");
                        return client.GetStream();
                    }
                }

                // Both user and password must be non-empty to request the authenticated retry.
                if (string.IsNullOrEmpty(this._proxyUser) || string.IsNullOrEmpty(this._proxyPasswd))
                {
                    errMsg = "[エラー01] プロキシ・サーバへの接続には認証が必要です。ユーザとパスワードを正しく設定してください。";
                    Logger.Output.Info(errMsg);
                    Logger.Output.Info("end.");
                    return client.GetStream();
                }

                // This sentinel is checked by GetP12 and ConnSslToObronex. The current connection
                // has already consumed the challenge, so the retry opens a new one.
                errMsg = "NeedProxyAuth";
                Logger.Output.Info(errMsg);
                Logger.Output.Info("end.");
                return client.GetStream();
            }
            else
            {
                Logger.Output.Info("use proxy auth.");
                stream = client.GetStream();
                var req = Encoding.UTF8.GetBytes(this._GetTunnelRequestString(hostName, true));
                stream.Write(req, 0, req.Length);
                stream.Flush();


                // The reply to the authenticated CONNECT is read once to consume it before TLS
                // starts; only its byte count is logged.
                bytes = stream.Read(res, 0, res.Length);
                Logger.Output.Info("bytes:" + bytes.ToString());

                Logger.Output.Info("end.");

                return stream;
            }
        }

        private string _GetTunnelRequestString(string hostName, bool useAuth = false)
        {
            // && binds tighter than ||, so the plain request is used when useAuth is false or when
            // both user and password are empty. With useAuth true and either one set, the Basic
            // header is added.
            if (!useAuth || string.IsNullOrEmpty(this._proxyUser) && string.IsNullOrEmpty(this._proxyPasswd))
            {
                return string.Format("CONNECT {0}:443  HTTP/1.1" + "\r\n" + "Host: {0}" + "\r\n" + "\r\n", hostName);
            }

            // "user:password" is converted to bytes with the encoding for code page 50220 and then
            // Base64-encoded for the header.
            var tunnelEncodedBasic = Convert.ToBase64String(Encoding.GetEncoding(50220).GetBytes(string.Format("{0}:{1}", this._proxyUser, this._proxyPasswd)));
            return string.Format("CONNECT {0}:443  HTTP/1.1" + "\r\n" + "Proxy-Authorization: Basic {1}" + "\r\n" + "Host: {0}" + "\r\n" + "\r\n", hostName, tunnelEncodedBasic);
        }

        /// <summary>
        /// P12情報から証明書を取得
        /// 取得に失敗の場合はnullを返す
        /// </summary>
        public byte[] GetFileData(String msg, ref int offset, ref String errMsg)
        {
            // Parses one record, a line "size,field", starting at offset. It moves offset to that
            // line's newline so the next call reads the following record. A positive size returns
            // what MyEncode.ReadFile decodes from field with the current password. A zero or
            // negative size turns field into an error code, and the method returns null with
            // errMsg set.
            Logger.Output.Info("start.");
            int ofs = msg.IndexOf(",", offset);
            if (ofs < 0)
            {
                errMsg = "[エラー10-3] 通信エラー。p12証明書が取得できません。";
                return null;
            }

            // Searches backwards from the comma, so the size starts just after the preceding
            // newline, or at index 0 on the first line.
            int ofs2 = msg.LastIndexOf("\n", ofs);
            int s;
            try
            {
                // Example: "1024,DATA\n" with offset 0 gives ofs 4, ofs2 -1 and s 1024. Then ofs3
                // is 9, f is "DATA", and offset becomes 9.
                s = ofs2 >= 0 ? int.Parse(msg.Substring(ofs2 + 1, ofs - ofs2 - 1)) : int.Parse(msg.Substring(0, ofs));
            }
            catch (Exception ex)
            {
                errMsg = "[エラー10-4] 通信エラー。p12証明書が取得できません。";
                Logger.Output.Error(errMsg, ex);
                return null;
            }

            int ofs3 = msg.IndexOf("\n", ofs);
            if (ofs3 < 0)
            {
                errMsg = "[エラー10-5] 通信エラー。p12証明書が取得できません。";
                return null;
            }

            string f = msg.Substring(ofs + 1, ofs3 - ofs - 1);
            offset = ofs3;
            // Example: "0,3,SERIAL\n" gives field "3,SERIAL" and code 3, and "SERIAL" goes to
            // P12Util.HasMyCert to pick one of the two already-installed messages. Codes other
            // than 1 to 4 get the generic message; a non-numeric code goes to the catch.
            if (s <= 0)
            {
                try
                {
                    int p = f.IndexOf(",");
                    int retCd = int.Parse(p >= 0 ? f.Substring(0, p) : f);
                    switch (retCd)
                    {
                        case 1:
                            errMsg = "[エラー03] インストールキーが間違っています。";
                            break;
                        case 2:
                            errMsg = "[エラー00] インストールキーがアクティベートされていません。" + Environment.NewLine + "obronexサポート ( 03-0000-0000 ) 平日9:30-18:00 までお電話ください。";
                            break;
                        case 3:
                            string x = f.Substring(p + 1);
                            errMsg = P12Util.HasMyCert(x) ? "[エラー04] このインストールキーの証明書は、既にこのPCにインストールされています。" : "[エラー04] このインストールキーは、他のPCにインストール済みです。";
                            break;
                        case 4:
                            errMsg = "[エラー05] 内部エラー：鍵ファイルが見つかりません。obronex社側の設定の問題の可能性が高いです。サポートデスクまで連絡ください。";
                            break;
                        default:
                            errMsg = "[エラー06] その他のエラー。";
                            break;
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    errMsg = "[エラー07] その他のエラー。";
                    Logger.Output.Error(errMsg, ex);
                    return null;
                }
            }
            Logger.Output.Info("size:" + s.ToString());
            Logger.Output.Info("end.");
            // GetPasswd returns the password of the latest GetP12 on this instance, so decoding
            // depends on that call.
            return MyEncode.ReadFile(s, f, GetPasswd());
        }


        private static X509Certificate _SelectLocalCertificate(
            Object sender, string targetHost,
            X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            // Client-certificate selection callback for ConnSslToObronex's handshake. It returns
            // the first offered certificate whose issuer contains the fixed CA common name and
            // whose serial string equals _serialNumber. Otherwise it returns null, and no client
            // certificate is sent.
            if (localCertificates != null && localCertificates.Count > 0)
            {
                foreach (X509Certificate lc in localCertificates)
                {
                    if ((lc.Issuer.Contains("CN=obronex_2048bit_ca")) && (lc.GetSerialNumberString() == _serialNumber))
                    {
                        return lc;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 接続確認サーバに対する SSL クライアント認証チェック
        /// </summary>
        public bool ConnSslToObronex(String serialNumber, bool useProxyAuth = false)
        {
            // Checks that the test host accepts a client certificate for the given serial number.
            // It offers P12Util.GetMyCertCollection over TLS 1.2, sends one GET and returns true
            // only when the response ends with the serial. Every exception is logged and gives
            // false. The proxy-authentication retry works as in GetP12.
            Logger.Output.Info("start.");
            String _hostName = "p12-issuer.example";
            string page = "/9/conntest.php";
            String retStr = String.Empty;
            bool retVal = false;
            string errMsg = string.Empty;
            var needProxyAuth = false;

            using (TcpClient client = new TcpClient())
            {
                NetworkStream netStream = null;
                try
                {
                    var connIpAddr = this._GetConnIpAddr(_hostName);
                    var connPort = this._GetConnPort();
                    client.Connect(new IPEndPoint(connIpAddr, connPort));

                    // Process through proxy
                    netStream = this._GetNetworkStream(client, _hostName, ref errMsg, useProxyAuth);
                    
                    needProxyAuth = this._proxyEnable && !useProxyAuth && errMsg == "NeedProxyAuth";

                    if (!needProxyAuth)
                    {
                        // Must run before AuthenticateAsClient, because the selection callback
                        // reads the static serial number during the handshake.
                        SetSerialNumber(serialNumber);
                        using (SslStream sslStream = new SslStream(
                            netStream,
                            false,
                            _RemoteCertificateValidationCallback,
                            _SelectLocalCertificate))
                        {

                            // クライアント認証実施
                            sslStream.AuthenticateAsClient(_hostName, P12Util.GetMyCertCollection(), SslProtocols.Tls12, false);

                            // 暗号化、および署名の確認
                            if ((sslStream.IsEncrypted) && (sslStream.IsSigned))
                            {
                                byte[] req = Encoding.ASCII.GetBytes(String.Format("GET {0} HTTP/1.1\r\nHost: {1}\r\n\r\n", page, _hostName));
                                sslStream.Write(req);
                                sslStream.Flush();

                                //Move to begining of secure stream data(response) and read it into byte array
                                byte[] rBytes = new byte[512];
                                int x;

                                while ((x = sslStream.Read(rBytes, 0, rBytes.Length)) > 0)
                                {
                                    retStr += Encoding.ASCII.GetString(rBytes, 0, x);
                                }

                                retStr = retStr.Trim();
                                // Keeping only the last serialNumber.Length characters discards
                                // the headers. Example: serial "A1B2" and a response ending
                                // "\r\n\r\nA1B2" reduce to "A1B2", which compares equal.
                                if (retStr.Length > serialNumber.Length)
                                    retStr = retStr.Substring(retStr.Length - serialNumber.Length, serialNumber.Length);

                            }
                            retVal = serialNumber.Equals(retStr);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are not rethrown, so retVal stays false.
                    Logger.Output.Error(errMsg, ex);
                }
                finally
                {
                    if (netStream != null)
                    {
                        netStream.Close();
                        netStream.Dispose();
                        netStream = null;
                    }
                }
            }

            Logger.Output.Info("end.");

            if (!needProxyAuth)
            {
                return retVal;
            }

            // Reached only after a first-attempt Basic challenge; on this call useProxyAuth makes
            // needProxyAuth false, so it recurses once at most.
            return this.ConnSslToObronex(serialNumber, true);
        }

        public string GetPasswd()
        {
            return _pswd;
        }

        public void SetSerialNumber(string serialNumber)
        {
            _serialNumber = serialNumber;
        }

        public bool IsProxyEnable()
        {
            return _proxyEnable;
        }

        public string GetPacUrl()
        {
            return _pacUrl;
        }

        public bool UseAutoConfig()
        {
            // Stays true once InitProxy recorded a PAC URL, even if SetProxyInfo later set a
            // manual proxy.
            return _pacUrl != string.Empty;
        }

        public string GetProxyAddr()
        {
            return _proxyAddr;
        }

        public int GetProxyPort()
        {
            return _proxyPort;
        }

        public string GetProxyUser()
        {
            return _proxyUser;
        }

        public string GetProxyPasswd()
        {
            return _proxyPasswd;
        }

        /// <summary>
        /// SocketException情報をログ出力
        /// </summary>
        private void OutputSocketExceptionLog(SocketException ex)
        {
            Logger.Output.Fatal(Logger.EXCEPTION_DETECTED, ex);
            Logger.Output.Info("SocketException.ErrorCode:" + ex.ErrorCode.ToString());
            Logger.Output.Info("SocketException.HelpLink:" + ex.HelpLink);
            Logger.Output.Info("SocketException.HResult:" + ex.HResult.ToString());
            Logger.Output.Info("SocketException.Message:" + ex.Message);
            Logger.Output.Info("SocketException.NativeErrorCode:" + ex.NativeErrorCode.ToString());
            Logger.Output.Info("SocketException.SocketErrorCode:" + ex.SocketErrorCode.ToString());
            Logger.Output.Info("SocketException.Source:" + ex.Source);
        }

        /// <summary>
        /// エラーコードが「インバリット引数」の場合はTrueを返却
        /// </summary>
        private bool IsInvalidArgument(SocketException ex)
        {
            // Only InvalidArgument triggers the guidance message; callers rethrow other socket
            // errors unchanged.
            return ex.SocketErrorCode.Equals(SocketError.InvalidArgument);
        }


        /// <summary>
        /// インバリット引数時のエラーメッセージ
        /// </summary>
        private string GetInvalidArgumentMessage()
        {
            // AppendLine ends the first two sentences with line breaks, giving a three-line
            // message.
            var builder = new StringBuilder();
            builder.AppendLine("ソケットはまだアドレスにバインドされていません。")
                .AppendLine("アンチウィルスソフト、ファイアウォール、仮想PCの設定などにより、")
                .Append("使用する通信プログラムがブロックされている可能性があります。");
            return builder.ToString();
        }
    }
}
