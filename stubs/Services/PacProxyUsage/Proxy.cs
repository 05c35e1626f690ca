// Stand-in for the PacProxyUsage package: runs a PAC script's FindProxyForURL with Jint.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Jint;

namespace PacProxyUsage
{
    public static class Proxy
    {
        // The usual PAC helpers that need no DNS, in JavaScript; the DNS ones are set from C#.
        private const string Helpers = @"
function isPlainHostName(h) { return h.indexOf('.') < 0; }
function dnsDomainIs(h, d) { return h.length >= d.length && h.substring(h.length - d.length) == d; }
function localHostOrDomainIs(h, d) { return h == d || (h.indexOf('.') < 0 && d.indexOf(h + '.') == 0); }
function isResolvable(h) { return dnsResolve(h) != null; }
function dnsDomainLevels(h) { return h.split('.').length - 1; }
function shExpMatch(s, p) { return new RegExp('^' + p.replace(/[.+^${}()|[\]\\]/g, '\\$&').replace(/\*/g, '.*').replace(/\?/g, '.') + '$').test(s); }
function pacIp(a) { var p = a.split('.'); return ((p[0] << 24) | (p[1] << 16) | (p[2] << 8) | p[3]) >>> 0; }
function isInNet(h, p, m) { var a = /^\d+\.\d+\.\d+\.\d+$/.test(h) ? h : dnsResolve(h); return a != null && ((pacIp(a) & pacIp(m)) >>> 0) == ((pacIp(p) & pacIp(m)) >>> 0); }
";

        // Returns "host:port" of the first PROXY entry of the script's answer ("host" alone if it
        // names no port), or "" when the answer has no PROXY entry (DIRECT).
        public static string GetProxyForUrlUsingPac(string url, string pacScriptAddress)
        {
            string script;
            if (pacScriptAddress.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || pacScriptAddress.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                using (var client = new WebClient { Proxy = null })
                {
                    script = client.DownloadString(pacScriptAddress);
                }
            }
            else
            {
                script = File.ReadAllText(pacScriptAddress.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(pacScriptAddress).LocalPath : pacScriptAddress);
            }

            var engine = new Engine();
            engine.SetValue("dnsResolve", new Func<string, string>(DnsResolve));
            engine.SetValue("myIpAddress", new Func<string>(MyIpAddress));
            // The standard PAC runtime also gives scripts weekdayRange, dateRange, timeRange and
            // alert, but this stub defines none of them, so a script that calls one fails here
            // instead of getting an answer.
            engine.Execute(Helpers);
            engine.Execute(script);
            string answer = engine.Invoke("FindProxyForURL", url, new Uri(url).Host).ToString();

            foreach (string entry in answer.Split(';').Select(e => e.Trim()))
            {
                if (entry.StartsWith("PROXY ", StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Substring(6).Trim();
                }
            }
            return "";
        }

        private static string DnsResolve(string host)
        {
            try
            {
                return Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
            }
            catch (SocketException)
            {
                return null;
            }
        }

        private static string MyIpAddress()
        {
            return DnsResolve(Dns.GetHostName()) ?? "127.0.0.1";
        }
    }
}
