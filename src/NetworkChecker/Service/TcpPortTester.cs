using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.IO;
using ProxyFramework.Helpers;
using ProxyFramework.Models;

namespace ConnectBA.NetworkChecker.Service
{
    /// <summary>
    /// Reachability test that uses the saved proxy settings and, through a proxy, requires an
    /// accepted CONNECT tunnel.
    /// </summary>
    public static class TcpPortTester
    {
        /// <summary>
        /// Test a TCP port. If a proxy is detected, connects to the proxy first,
        /// and then explicitly checks the proxy response for a 200 OK via CONNECT with optional Auth.
        /// </summary>
        /// <param name="targetHost">The host that the TCP test ultimately verifies (the trusted proxy host or direct target)</param>
        /// <param name="port">Port to check (typically 443)</param>
        /// <param name="timeoutSeconds">Connection timeout, and the wait for the proxy's reply to CONNECT</param>
        /// <param name="proxyCredential">Credentials to use for authentication if proxy is requesting it</param>
        /// <param name="originalHost">The original host client was trying to reach (for proper bypass resolution)</param>
        /// <param name="logger">Optional logger for debugging (receives detailed connection messages)</param>
        public static bool TestPortWithSmartProxy(string targetHost, int port = 443, int timeoutSeconds = 10, NetworkCredential proxyCredential = null, string originalHost = null, Action<string> logger = null)
        {
            bool portReachable = false;
            bool useProxy = false;
            string proxyHost = "";
            int proxyPort = 0;

            // Bypass checks and the CONNECT target use originalHost, so it defaults to the host
            // being tested.
            if (string.IsNullOrWhiteSpace(originalHost)) originalHost = targetHost;

            try
            {
                // Read the saved proxy settings.
                ProxySettings savedSettings = ProxyHelper.GetSavedProxySettings();
                // Missing saved settings behave as no proxy, giving a direct connection.
                ProxyType proxyMode = savedSettings?.ProxyType ?? ProxyType.NoProxy;

                if (proxyMode == ProxyType.TrustedProxy && !string.IsNullOrWhiteSpace(savedSettings?.ProxyAddress))
                {
                    // Config says: Trusted Proxy; use the configured proxy immediately
                    useProxy = true;
                    proxyHost = savedSettings.ProxyAddress;
                    // A port of zero or less falls back to 8080.
                    proxyPort = savedSettings.Port > 0 ? savedSettings.Port : 8080;
                }
                else if (proxyMode == ProxyType.UseSystemProxy)
                {
                    // Config says: Use System Proxy; check if system proxy actually redirects this host
                    var testUri = new Uri($"https://{originalHost}:{port}");

                    // 1. Registry check
                    // This overrides system proxy when the host is actually bypassed.
                    bool regEnabled = false;
                    // If the registry proxy is enabled, its bypass list decides, and the
                    // WebRequest fallback is skipped even when the host is bypassed.
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                    {
                        if (key != null)
                        {
                            var proxyEnable = key.GetValue("ProxyEnable");
                            var proxyServer = key.GetValue("ProxyServer") as string;

                            if (proxyEnable is int enabled && enabled == 1 && !string.IsNullOrWhiteSpace(proxyServer))
                            {
                                regEnabled = true;
                                var proxyOverride = key.GetValue("ProxyOverride") as string;

                                // Evaluate if the original host is bypassed using our manual evaluator
                                if (!EvaluateBypassList(originalHost, proxyOverride))
                                {
                                    useProxy = true;
                                    string target = proxyServer;

                                    // Parse standard proxy format e.g. http=127.0.0.1:8080;https=...
                                    var match = System.Text.RegularExpressions.Regex.Match(target, @"https=([^;]+)");
                                    // In "http=a:1;https=b:2" the https entry "b:2" is used; a
                                    // plain "host:port" has no '=' and is used as is.
                                    if (match.Success)
                                    {
                                        target = match.Groups[1].Value;
                                    }
                                    else if (target.Contains("="))
                                    {
                                        // Protocol-specific format without an https entry
                                        useProxy = false;
                                    }

                                    if (useProxy)
                                    {
                                        var hostAndPort = target.Split(':');
                                        proxyHost = hostAndPort[0];
                                        // Falls back to 8080 when no port is given; a port part
                                        // that is not a number, e.g. after a scheme, turns the
                                        // proxy off, so the test runs direct.
                                        useProxy = int.TryParse(hostAndPort.Length > 1 ? hostAndPort[1] : "8080", out proxyPort);
                                    }
                                }
                            }
                        }
                    }

                    // 2. WebRequest fallback
                    if (!regEnabled)
                    {
                        var systemProxyUri = WebRequest.GetSystemWebProxy().GetProxy(testUri);

                        // The system proxy reports the target itself when bypassed; the host
                        // comparison treats that as direct.
                        if (!string.IsNullOrWhiteSpace(systemProxyUri.Host)
                            && !systemProxyUri.Host.Equals(originalHost, StringComparison.OrdinalIgnoreCase)
                            && systemProxyUri.Port > 0)
                        {
                            useProxy = true;
                            proxyHost = systemProxyUri.Host;
                            proxyPort = systemProxyUri.Port;
                        }
                    }
                }
            }
            catch { }

            TcpClient client = null;
            try
            {
                client = new TcpClient();

                // If proxy exists, we connect to the proxy. If direct, we connect to the target.
                string connectToHost = useProxy ? proxyHost : targetHost;
                int connectToPort = useProxy ? proxyPort : port;

                if (logger != null)
                    logger($"[TCP] {originalHost ?? targetHost} → {connectToHost}:{connectToPort} (useProxy={useProxy}, timeout={timeoutSeconds}s)");

                // Connect runs on a worker so the wait can time out; a socket that connects late
                // is closed in finally.
                var connectTask = Task.Run(() => client.Connect(connectToHost, connectToPort));
                // Observes the fault so a connect failure after a timeout does not go unobserved.
                connectTask.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);

                // Waits timeoutSeconds * 1000 ms, e.g. 10 s for the default.
                if (connectTask.Wait(timeoutSeconds * 1000) && client.Connected)
                {
                    if (useProxy)
                    {
                        // Since we used a proxy, we must perform an HTTP CONNECT handshake and validate a 200 OK
                        client.ReceiveTimeout = timeoutSeconds * 1000;
                        portReachable = PerformProxyConnect(client, originalHost ?? targetHost, port, proxyCredential);
                        if (logger != null)
                            logger($"[TCP] CONNECT tunnel → {(portReachable ? "SUCCESS" : "FAIL (CONNECT rejected)")}");
                    }
                    else
                    {
                        portReachable = true; // Direct socket connected perfectly
                        if (logger != null)
                            logger($"[TCP] Direct {connectToHost}:{connectToPort} → SUCCESS");
                    }
                }
                else
                {
                    if (logger != null)
                        logger($"[TCP] {connectToHost}:{connectToPort} → TIMEOUT after {timeoutSeconds}s");
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger($"[TCP] {(useProxy ? proxyHost : targetHost)}:{(useProxy ? proxyPort : port)} → EXCEPTION: {ex.GetBaseException().Message}");
                portReachable = false;
            }
            finally
            {
                try { if (client != null) client.Close(); } catch { }
            }

            return portReachable;
        }

        /// <summary>
        /// Checks whether a given host would be bypassed by the current system proxy settings.
        /// This includes support for loopback, wildcards and <local> rules.
        /// </summary>
        public static bool IsHostBypassed(string hostName)
        {
            // Blank names are reported as not bypassed.
            if (string.IsNullOrWhiteSpace(hostName)) return false;

            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (key == null) return false;

                    var proxyOverride = key.GetValue("ProxyOverride") as string;
                    return EvaluateBypassList(hostName, proxyOverride);
                }
            }
            catch { }

            return false;
        }

        private static bool EvaluateBypassList(string hostName, string proxyOverride)
        {
            // An empty bypass list bypasses nothing, not even loopback names.
            if (string.IsNullOrWhiteSpace(proxyOverride)) return false;

            // Rules may be separated by semicolons or spaces; runs of separators give no empty
            // rules except at the ends, which the loop below skips.
            var bypasses = System.Text.RegularExpressions.Regex.Split(proxyOverride, @"[; ]+");
            bool hasLoopback = false;
            foreach (var bypass in bypasses)
            {
                if (bypass.Trim().Equals("<-loopback>", StringComparison.OrdinalIgnoreCase))
                {
                    hasLoopback = true;
                    break;
                }
            }

            if (!hasLoopback)
            {
                // Windows default loopback logic when <-loopback> is omitted
                if (hostName.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                    hostName == "127.0.0.1" ||
                    hostName == "[::1]")
                {
                    return true;
                }
            }

            foreach (var bypass in bypasses)
            {
                var rule = bypass.Trim();
                if (string.IsNullOrWhiteSpace(rule)) continue;

                if (rule.Equals("<-loopback>", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (rule.Equals("<local>", StringComparison.OrdinalIgnoreCase))
                {
                    // "<local>" covers only dotless names such as "intranet".
                    if (!hostName.Contains("."))
                        return true;
                    continue;
                }

                if (rule.Contains("*"))
                {
                    if (MatchesWildcard(hostName, rule))
                        return true;
                }
                else if (hostName.Equals(rule, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool MatchesWildcard(string hostname, string pattern)
        {
            if (string.IsNullOrWhiteSpace(hostname) || string.IsNullOrWhiteSpace(pattern)) return false;

            // Only '*' is a wildcard; everything else is literal, e.g. "*.corp" matches "a.corp"
            // but not "corp".
            string regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*") + "$";

            return System.Text.RegularExpressions.Regex.IsMatch(hostname, regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private static bool PerformProxyConnect(TcpClient tcpClient, string originalHost, int port, NetworkCredential credential)
        {
            try
            {
                var stream = tcpClient.GetStream();
                var writer = new StreamWriter(stream);
                var reader = new StreamReader(stream);

                string authHeader = "";
                // Basic auth is sent up front with the first request, not in reply to a 407.
                if (credential != null)
                {
                    string username = credential.UserName;
                    string password = credential.Password;
                    string authToken = username + ":" + password;
                    // ASCII encoding turns non-ASCII characters in the user name or password into
                    // '?'.
                    string authString = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(authToken));
                    authHeader = "Proxy-Authorization: Basic " + authString + "\r\n";
                }

                string connectRequest = $"CONNECT {originalHost}:{port} HTTP/1.1\r\n" +
                                         $"Host: {originalHost}:{port}\r\n" +
                                         authHeader +
                                         "\r\n";

                writer.Write(connectRequest);
                writer.Flush();

                // Only the status line is read; any code other than 200, e.g. 407, fails the test.
                string response = reader.ReadLine();
                // Accepts "HTTP/1.0 200" and "HTTP/1.1 200".
                if (response != null && System.Text.RegularExpressions.Regex.IsMatch(response, @"HTTP/1\.. 200"))
                {
                    return true; // Proxy accepted the tunnel with 200 OK
                }
            }
            catch { }
            return false;
        }
    }
}
