using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Jint;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    /// <summary>
    /// Finds the proxy for a URL through a proxy auto-config (PAC) script.
    /// </summary>
    public static class Proxy
    {
        /// <summary>
        /// The PAC helper functions that scripts commonly call; dnsResolve and myIpAddress are
        /// set from .NET.
        /// </summary>
        private const string PAC_HELPERS = @"
function isPlainHostName(host) { return host.indexOf('.') < 0; }
function dnsDomainIs(host, domain) { return host.length >= domain.length && host.substring(host.length - domain.length) === domain; }
function localHostOrDomainIs(host, hostdom) { return host === hostdom || hostdom.lastIndexOf(host + '.', 0) === 0; }
function shExpMatch(str, shexp) { return new RegExp('^' + shexp.replace(/[.+^${}()|[\]\\]/g, '\\$&').replace(/\*/g, '.*').replace(/\?/g, '.') + '$').test(str); }
function isResolvable(host) { return dnsResolve(host) !== null; }
function isInNet(host, pattern, mask) {
    var ip = dnsResolve(host); if (ip === null) return false;
    var a = ip.split('.'), p = pattern.split('.'), m = mask.split('.');
    for (var i = 0; i < 4; i++) { if ((a[i] & m[i]) !== (p[i] & m[i])) return false; }
    return true;
}";

        /// <summary>
        /// Fetches the script at pacUrl and runs its FindProxyForURL(url, host). Returns the PROXY
        /// entries of the answer as "host:port;host:port", or an empty string when it names none
        /// (DIRECT alone).
        /// </summary>
        public static string GetProxyForUrlUsingPac(string destUrl, string pacUrl)
        {
            string script;
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                script = client.DownloadString(pacUrl);
            }

            var engine = new Engine();
            engine.SetValue("dnsResolve", new Func<string, string>(_DnsResolve));
            engine.SetValue("myIpAddress", new Func<string>(() => _DnsResolve(Dns.GetHostName()) ?? "127.0.0.1"));
            engine.Execute(PAC_HELPERS);
            engine.Execute(script);
            string answer = engine.Invoke("FindProxyForURL", destUrl, new Uri(destUrl).Host).AsString();

            var proxies = new List<string>();
            foreach (string entry in answer.Split(';'))
            {
                string[] parts = entry.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && parts[0].ToUpper() == "PROXY")
                {
                    proxies.Add(parts[1]);
                }
            }
            return string.Join(";", proxies);
        }

        private static string _DnsResolve(string host)
        {
            try
            {
                foreach (IPAddress addr in Dns.GetHostAddresses(host))
                {
                    if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return addr.ToString();
                    }
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
            return null;
        }
    }
}
