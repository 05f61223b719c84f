using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using ConnectBA.NetworkChecker;
using ConnectBA.NetworkChecker.Interfaces;
using ConnectBA.NetworkChecker.Models;
using ConnectBA.NetworkChecker.Service;
using ProxyFramework.Helpers;

namespace ConnectBA.NetworkChecker.Service
{
    /// <summary>
    /// Result of DNS resolution containing IP addresses and resolution method used
    /// </summary>
    public class DnsResult
    {
        /// <summary>
        /// When Method is "ProxyDNS", this holds the host name itself rather than an address.
        /// </summary>
        public string[] IPs { get; set; }
        public string Method { get; set; }
        
        public DnsResult(string[] ips, string method)
        {
            IPs = ips;
            Method = method;
        }
    }

    /// <summary>
    /// Provides DNS resolution with multiple fallback mechanisms: WinAPI, Nslookup, and DNS-over-HTTPS
    /// </summary>
    public class DnsResolver
    {
        /// <summary>
        /// Resolves a host name to IPv4 addresses using a multi-step fallback process:
        /// 1. Direct .NET WinAPI DNS query
        /// 2. Nslookup command (bypasses some network restrictions)
        /// 3. DNS-over-HTTPS via Cloudflare (DoH) - attempts to route through proxy
        /// If no IPs could be resolved, the host name itself is returned with method "ProxyDNS" (proxy-side resolution).
        /// </summary>
        public static DnsResult ResolveWithFallback(string hostName, NetworkCredential credentials = null)
        {
            // 1. Try WinAPI (Standard Dns.GetHostAddresses)
            try
            {
                // Only IPv4 results are kept. A host with only IPv6 addresses gives an empty list
                // and falls through to nslookup.
                var addresses = Dns.GetHostAddresses(hostName);
                // Defensive: addresses might be null in some environments
                var ips = addresses?
                            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                            .Select(a => a.ToString())
                            .Distinct()
                            .ToArray();

                // An empty result is not returned, so the next resolver still gets a chance.
                if (ips != null && ips.Length > 0)
                    return new DnsResult(ips, "WinAPI");
            }
            catch
            {
                // ignore, proceed to nslookup
            }

            // 2. Fallback: Nslookup (External command, often bypasses restrictions)
            try
            {
                var nslookupIps = RunNslookup(hostName, null);
                if (nslookupIps.Length > 0)
                    return new DnsResult(nslookupIps, "Nslookup");
            }
            catch
            {
                // ignore, proceed to DoH
            }

            // 3. Fallback: DNS-over-HTTPS (Cloudflare) - query by hostname (proxy resolves it)
            try
            {
                var dohIps = ResolveViaDnsOverHttps(hostName, credentials);
                if (dohIps.Length > 0)
                    return new DnsResult(dohIps, "DoH");
            }
            catch
            {
                // ignore DoH failures
            }

            // 4. VERY FALLBACK: Let the proxy resolve it (return hostname itself)
            // This allows connections to proceed even if local DNS fails completely.
            // The caller must handle the case where IPs contain hostnames (likely a proxy test).
            return new DnsResult(new[] { hostName }, "ProxyDNS");
        }

        /// <summary>
        /// Executes nslookup command to resolve host name. Optionally uses custom DNS server.
        /// </summary>
        private static string[] RunNslookup(string hostName, string dnsServer)
        {
            // Both arguments end up on a process command line. A value must parse as a host name
            // or IP address and must not start with '-', so it cannot be read as an nslookup
            // option. An empty dnsServer skips the check and means nslookup's default server.
            if (!IsSafeNslookupArgument(hostName) || (!string.IsNullOrEmpty(dnsServer) && !IsSafeNslookupArgument(dnsServer)))
                return new string[0];

            try
            {
                // Output redirection requires UseShellExecute = false. CreateNoWindow keeps a
                // console from flashing up.
                var psi = new ProcessStartInfo
                {
                    FileName = "nslookup",
                    Arguments = string.IsNullOrEmpty(dnsServer) ? hostName : $"{hostName} {dnsServer}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var proc = Process.Start(psi))
                {
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.StandardError.ReadToEnd();
                    proc.WaitForExit(3000);

                    // Parse IPs from nslookup output
                    if (!string.IsNullOrEmpty(output))
                    {
                        var ips = ParseIPv4FromNslookup(output, dnsServer);
                        if (ips.Length > 0) return ips;
                    }
                }
            }
            catch { }
            return new string[0];
        }

        /// <summary>
        /// Accepts only plain host names or IP addresses as nslookup arguments
        /// </summary>
        private static bool IsSafeNslookupArgument(string value)
        {
            // A null or empty value gives Unknown, so the && stops before StartsWith and null is
            // rejected without throwing.
            return Uri.CheckHostName(value) != UriHostNameType.Unknown && !value.StartsWith("-");
        }

        /// <summary>
        /// Parses IPv4 addresses from nslookup command output
        /// </summary>
        private static string[] ParseIPv4FromNslookup(string nslookupOutput, string dnsServer)
        {
            var ips = new System.Collections.Generic.List<string>();
            // Matches dotted quads only, so IPv6 answers are skipped. Octets are not
            // range-checked.
            var ipRegex = new System.Text.RegularExpressions.Regex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");

            // Try to extract the server IP from output (to exclude it if dnsServer was null)
            string serverIp = dnsServer;
            if (string.IsNullOrEmpty(serverIp))
            {
                var serverMatch = System.Text.RegularExpressions.Regex.Match(
                    nslookupOutput,
                    @"(?sm)Server:.*?\r?\nAddress:\s*(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})"
                );
                if (serverMatch.Success) serverIp = serverMatch.Groups[1].Value;
            }

            foreach (System.Text.RegularExpressions.Match match in ipRegex.Matches(nslookupOutput))
            {
                string ip = match.Value;
                // Avoid the DNS server IP itself and duplicates
                if (ip != serverIp && ip != dnsServer && !ips.Contains(ip))
                {
                    ips.Add(ip);
                }
            }

            return ips.ToArray();
        }

        /// <summary>
        /// Resolves host via DNS-over-HTTPS using Cloudflare. This is the last-resort fallback that works even when system DNS is restricted.
        /// Queries https://cloudflare-dns.com/dns-query for A records (type 1). Blocks for at most 5 seconds.
        /// </summary>
        private static string[] ResolveViaDnsOverHttps(string hostName, NetworkCredential credentials)
        {
            try
            {
                // Running on the thread pool keeps the awaits off the caller's synchronization
                // context, so the blocking Wait below cannot hang a WPF UI thread.
                var task = System.Threading.Tasks.Task.Run(async () =>
                {
                    var handler = new HttpClientHandler
                    {
                        UseProxy = true,
                        Proxy = System.Net.WebRequest.GetSystemWebProxy(),
                        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                    };
                    
                    if (credentials != null && handler.Proxy != null)
                    {
                        handler.Proxy.Credentials = credentials;
                    }

                    using (var client = new HttpClient(handler))
                    {
                        // Set below the 5000 ms outer wait so the client normally times out and is
                        // cleaned up before the caller gives up.
                        client.Timeout = TimeSpan.FromSeconds(4);
                        client.DefaultRequestHeaders.Add("Accept", "application/dns-json");

                        // Build URL for Cloudflare DoH query using Hostname (Proxy should resolve this, even if IP is unreachable)
                        string queryUrl = $"https://cloudflare-dns.com/dns-query?name={hostName}&type=A";

                        var response = await client.GetAsync(queryUrl);
                        // A non-2xx reply throws here and ends in an empty array.
                        response.EnsureSuccessStatusCode();

                        string responseBody = await response.Content.ReadAsStringAsync();

                        // Parse JSON for A records (type:1) - extract "data" values
                        var aRecords = new System.Collections.Generic.List<string>();
                        // Takes an address only from objects where "type":1 comes before "data"
                        // with no closing brace between them. CNAME entries and other record types
                        // yield nothing.
                        var matches = System.Text.RegularExpressions.Regex.Matches(
                            responseBody,
                            @"""type""\s*:\s*1[^}]*""data""\s*:\s*""([0-9.]+)"""
                        );

                        foreach (System.Text.RegularExpressions.Match m in matches)
                        {
                            if (m.Success && m.Groups.Count > 1)
                                aRecords.Add(m.Groups[1].Value);
                        }

                        return aRecords.ToArray();
                    }
                });

                // Wait with timeout to avoid blocking app indefinitely
                task.Wait(5000);

                // Return IPs if resolved, empty array otherwise
                return task.IsCompleted ? task.Result : new string[0];
            }
            catch
            {
                // Every failure returns empty rather than throwing, so the caller moves on to the
                // ProxyDNS fallback.
                return new string[0];
            }
        }
    }
}
