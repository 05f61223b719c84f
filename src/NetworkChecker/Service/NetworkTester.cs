using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using ConnectBA.NetworkChecker.Models;
using Microsoft.Win32;

#if NETFRAMEWORK
using System.Net.Http;
using System.Windows;
using ConnectBA.NetworkChecker.Interfaces;
using ProxyFramework.Helpers;
using System.Threading;
#endif

namespace ConnectBA.NetworkChecker.Service
{
    public class NetworkTester
    {
        /// <summary>
        /// Intelligent proxy authentication test - determines if proxy server itself requires authentication
        /// This tests the proxy server itself, not the final destination
        /// Uses HTTP HEAD request to the update server by default
        /// </summary>
        public static bool TestProxyNeedsAuthentication(string testUrl = null, Action<string> logger = null, string proxyAddress = null, int proxyPort = 8080, string proxyUsername = null, string proxyPassword = null)
        {
            if (string.IsNullOrEmpty(testUrl)) 
            {
                // Use the update server as connectivity validation endpoint
                testUrl = Connect.Utils.ApiUris.GetUpdateServerUri();
            }
            else if (!testUrl.StartsWith("http://") && !testUrl.StartsWith("https://")) 
            {
                 testUrl = "https://" + testUrl;
            }

            if (logger != null) logger("Detecting Proxy Auth Requirements...");

            var previousSecurityProtocol = ServicePointManager.SecurityProtocol;

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var request = (HttpWebRequest)WebRequest.Create(testUrl);
                request.Method = "HEAD";
                request.Timeout = 5000;
                request.KeepAlive = false;

                // Configure proxy without default credentials to test if authentication is required.
                // We must NOT use UseDefaultCredentials here, or we will never detect the 407 challenge.
                if (!string.IsNullOrEmpty(proxyAddress))
                {
                    var proxyUri = new UriBuilder("http", proxyAddress, proxyPort).Uri;
                    var proxy = new WebProxy(proxyUri)
                    {
                        BypassProxyOnLocal = true,
                        UseDefaultCredentials = false
                    };

                    if (!string.IsNullOrEmpty(proxyUsername))
                    {
                        proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                    }

                    request.Proxy = proxy;
                }
                else
                {
                    request.Proxy = WebRequest.GetSystemWebProxy();
                }

                // Try the request - if it succeeds, no auth required
                using (var response = (HttpWebResponse)request.GetResponse()) 
                { 
                    if (logger != null) logger(" -> No authentication needed.");
                    return false; // Request succeeded, no auth needed
                }
            }
            catch (WebException ex)
            {
                var statusCode = (ex.Response as HttpWebResponse)?.StatusCode;
                ex.Response?.Close();
                // Check if it's a proxy authentication error (HTTP 407)
                if (statusCode == HttpStatusCode.ProxyAuthenticationRequired)
                { 
                    if (logger != null) logger(" -> Proxy requires authentication (HTTP 407 detected)."); 
                    return true; // 407 response means auth is required
                }
                // Also check exception message for 407
                else if (ex.Message != null && (ex.Message.Contains("407") || ex.Message.Contains("Proxy Authentication Required")))
                {
                    if (logger != null) logger(" -> Proxy requires authentication (HTTP 407 detected in exception message).");
                    return true; // 407 indicator in exception means auth is required
                }
                else 
                { 
                    if (logger != null) logger(" -> No authentication needed (test completed with different result)."); 
                    // If it's a different error (host not found, etc.), assume no auth needed
                    return false; 
                }
            }
            catch
            { 
                if (logger != null) logger(" -> No authentication needed (test completed with different result)."); 
                return false; 
            }
            finally
            {
                ServicePointManager.SecurityProtocol = previousSecurityProtocol;
            }
        }

        /// <summary>
        /// Clear all network caches to force fresh connection attempts
        /// </summary>
        private static void ClearNetworkCaches(string hostName = null)
        {
            try
            {
                // Clear the .NET DNS cache if the runtime provides it
                var methodInfo = typeof(System.Net.Dns).GetMethod("FlushCache", 
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (methodInfo != null)
                {
                    methodInfo.Invoke(null, null);
                }
            }
            catch { /* Not all .NET versions support this */ }

            try
            {
                // Clear HttpWebRequest connection pool
                // Open a fresh connection for each test
                if (!string.IsNullOrEmpty(hostName))
                {
                    var uri = new Uri($"https://{hostName}");
                    var servicePoint = ServicePointManager.FindServicePoint(uri);
                    
                    servicePoint.CloseConnectionGroup(null);
                    servicePoint.ConnectionLeaseTimeout = 0;      // Disable connection leasing
                    servicePoint.MaxIdleTime = 0;                // Disable idle connection reuse
                }
            }
            catch { /* Cleanup may fail in some scenarios, that's OK */ }

            try
            {
                // Force garbage collection to clean up any orphaned connections
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch { /* GC failures are non-critical */ }
        }

        public static TestResult TestNetwork(string hostName, NetworkCredential proxyCredential = null, Action<string> logger = null)
        {
            string ipAddress = "DNS FAILED";
            string connectionResult = "CONN FAIL";
            string dnsMethod = "None";

            // UNIFIED DNS RESOLUTION: Use DnsResolver.ResolveWithFallback() for consistency
            // DnsResolver tries: WinAPI → Nslookup → DoH (Cloudflare) → ProxyDNS
            var dnsResult = ConnectBA.NetworkChecker.Service.DnsResolver.ResolveWithFallback(hostName, proxyCredential);
            string[] ipArray = dnsResult.IPs;
            dnsMethod = dnsResult.Method;

            // If DNS completely failed (no IPs found by any method)
            if (ipArray == null || ipArray.Length == 0)
            {
                if (logger != null) logger($"[NET] DNS FAILED for '{hostName}' (method={dnsMethod})");
                return new TestResult(ipAddress, connectionResult, "N/A", "N/A", null, dnsMethod);
            }

            // If proxy-side resolution (ProxyDNS), label as such
            if (dnsMethod == "ProxyDNS")
            {
                ipAddress = "Proxy-Side Resolution";
            }
            else
            {
                ipAddress = string.Join(", ", ipArray);
            }

            if (logger != null) logger($"[NET] DNS '{hostName}' → [{ipAddress}] via {dnsMethod}");

            // TCP port 443 connectivity check on each resolved address
            foreach (string ip in ipArray)
            {
                try
                {
                    // Try connection with TcpPortTester
                    if (TcpPortTester.TestPortWithSmartProxy(ip, 443, 10, proxyCredential, hostName, logger))
                    {
                        connectionResult = "CONN OK";
                        break;
                    }
                }
                catch
                {
                    // Connection failed, try next address
                }
            }

            if (logger != null) logger($"[NET] '{hostName}' → Network={connectionResult}");

            // Return DNS method used (WinAPI, Nslookup, DoH or ProxyDNS)
            return new TestResult(ipAddress, connectionResult, "N/A", "N/A", null, dnsMethod);
        }

        /// <summary>
        /// Test SSL trust chain with proxy bypass logic.
        /// </summary>
        public static TestResult TestSSL(string hostName, TestResult current, NetworkCredential proxyCredential = null, Action<string> logger = null)
        {
            string sslResult = "OK";
            var previousSecurityProtocol = ServicePointManager.SecurityProtocol;
            
            // SPECIAL CASE: master*.teamviewer.com - SSL is not tested
            // Return N/A for SSL and let Connection determine overall status
            if (hostName.StartsWith("master") && hostName.EndsWith(".teamviewer.com"))
            {
                sslResult = "N/A";
                return new TestResult(current.IP, current.Network, sslResult, current.Connection, current.ExpectedFailCode, current.DnsResolutionMethod);
            }

            var validFailures = new List<string> { "TrustFailure", "SecureChannelFailure" };

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var request = (HttpWebRequest)WebRequest.Create($"https://{hostName}");
                request.Method = "HEAD";
                request.Timeout = 8000;
                request.KeepAlive = false;
                
                // Disable auto-redirect for specific hosts
                request.AllowAutoRedirect = !ShouldDisableAutoRedirect(hostName);

                // Bypass proxy if directly accessible (consistent with TestConnection)
                var testUri = new Uri($"https://{hostName}");
                var savedProxySettings = ProxyFramework.Helpers.ProxyHelper.GetSavedProxySettings();
                var proxyMode = savedProxySettings?.ProxyType ?? ProxyFramework.Models.ProxyType.NoProxy;
                var webProxy = WebRequest.GetSystemWebProxy();
                bool bypassProxy;
                Uri proxyUri = null;
                string registryProxyServer = null;
                if (proxyMode == ProxyFramework.Models.ProxyType.Manual)
                {
                    bypassProxy = false; // Always route through manual proxy
                }
                else if (proxyMode == ProxyFramework.Models.ProxyType.AutoDetect)
                {
                    var manualProxyEnabled = false;
                    using (var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                    {
                        manualProxyEnabled = (regKey?.GetValue("ProxyEnable") is int enabled) && enabled == 1;
                        if (manualProxyEnabled)
                            registryProxyServer = regKey?.GetValue("ProxyServer") as string;
                    }
                    if (manualProxyEnabled)
                    {
                        bypassProxy = TcpPortTester.IsHostBypassed(hostName);
                    }
                    else
                    {
                        proxyUri = webProxy.GetProxy(testUri);
                        bypassProxy = (proxyUri == null || proxyUri.Host.Equals(testUri.Host, StringComparison.OrdinalIgnoreCase));
                    }
                }
                else
                {
                    bypassProxy = true;
                }

                if (bypassProxy)
                {
                    request.Proxy = null; // No proxy needed for this host
                    if (logger != null) logger($"[SSL] {hostName} → direct (bypassed)");
                }
                else
                {
                    // Prefer DefaultWebProxy, fall back to system proxy
                    var proxyToUse = WebRequest.DefaultWebProxy ?? webProxy;
                    if (proxyCredential != null)
                    {
                        proxyToUse.Credentials = proxyCredential;
                    }
                    request.Proxy = proxyToUse;
                    if (logger != null) logger($"[SSL] {hostName} → proxy={proxyUri?.ToString() ?? registryProxyServer ?? "configured"}");
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (logger != null) logger($"[SSL] {hostName} → HTTP {(int)response.StatusCode}");
                }
            }
            catch (WebException ex)
            {
                ex.Response?.Close();
                var status = ex.Status.ToString();
                if (logger != null) logger($"[SSL] {hostName} → WebException Status={status} Msg={ex.Message}");
                if (validFailures.Contains(status))
                {
                    sslResult = status == "TrustFailure" ? "CERT FAIL" : "SSL PROTO";
                }
            }
            catch (Exception ex)
            {
                if (logger != null) logger($"[SSL] {hostName} → {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                ServicePointManager.SecurityProtocol = previousSecurityProtocol;
            }

            return new TestResult(current.IP, current.Network, sslResult, current.Connection, current.ExpectedFailCode, current.DnsResolutionMethod);
        }

        public static TestResult TestConnection(string hostName, TestResult current, NetworkCredential proxyCredential = null, Action<string> logger = null)
        {
            string connResult = "OK";
            var previousSecurityProtocol = ServicePointManager.SecurityProtocol;
            
            // SPECIAL CASE: master*.teamviewer.com - Connection is not tested
            // Return N/A for connection
            if (hostName.StartsWith("master") && hostName.EndsWith(".teamviewer.com"))
            {
                connResult = "N/A";
                return new TestResult(current.IP, current.Network, current.SSL, connResult, current.ExpectedFailCode, current.DnsResolutionMethod);
            }

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var request = (HttpWebRequest)WebRequest.Create($"https://{hostName}");
                request.Method = "HEAD";
                request.Timeout = 8000;
                request.KeepAlive = false;
                
                // Disable auto-redirect for specific hosts
                request.AllowAutoRedirect = !ShouldDisableAutoRedirect(hostName);

                // Bypass proxy if directly accessible (DNS-exception test)
                var testUri = new Uri($"https://{hostName}");
                var savedProxySettings = ProxyFramework.Helpers.ProxyHelper.GetSavedProxySettings();
                var proxyMode = savedProxySettings?.ProxyType ?? ProxyFramework.Models.ProxyType.NoProxy;
                var webProxy = WebRequest.GetSystemWebProxy();
                bool bypassProxy;
                Uri proxyUri = null;
                string registryProxyServer = null;
                if (proxyMode == ProxyFramework.Models.ProxyType.Manual)
                {
                    bypassProxy = false; // Always route through manual proxy
                }
                else if (proxyMode == ProxyFramework.Models.ProxyType.AutoDetect)
                {
                    var manualProxyEnabled = false;
                    using (var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                    {
                        manualProxyEnabled = (regKey?.GetValue("ProxyEnable") is int enabled) && enabled == 1;
                        if (manualProxyEnabled)
                            registryProxyServer = regKey?.GetValue("ProxyServer") as string;
                    }
                    if (manualProxyEnabled)
                    {
                        bypassProxy = TcpPortTester.IsHostBypassed(hostName);
                    }
                    else
                    {
                        proxyUri = webProxy.GetProxy(testUri);
                        bypassProxy = (proxyUri == null || proxyUri.Host.Equals(testUri.Host, StringComparison.OrdinalIgnoreCase));
                    }
                }
                else
                {
                    bypassProxy = true;
                }

                if (bypassProxy)
                {
                    request.Proxy = null; // No proxy needed for this host - direct access allowed
                    if (logger != null) logger($"[CONN] {hostName} → direct (bypassed)");
                }
                else
                {
                    // Prefer DefaultWebProxy, fall back to system proxy
                    var proxyToUse = WebRequest.DefaultWebProxy ?? webProxy;
                    
                    // Note: No NTLM passthrough - use provided credentials only
                    if (proxyCredential != null)
                    {
                        proxyToUse.Credentials = proxyCredential;
                    }
                    
                    request.Proxy = proxyToUse;
                    if (logger != null) logger($"[CONN] {hostName} → proxy={proxyUri?.ToString() ?? registryProxyServer ?? "configured"}");
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (logger != null) logger($"[CONN] {hostName} → HTTP {(int)response.StatusCode}");
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    // Check for specific HTTP error codes that indicate proxy/access issues
                    var statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                    if (logger != null) logger($"[CONN] {hostName} → WebException HTTP={((int)statusCode)}");
                    
                    if (statusCode == HttpStatusCode.Forbidden || statusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        // HTTP 403 (Forbidden) or 407 (Proxy Auth) typically means blocked by firewall/proxy
                        connResult = "BLOCK";
                    }
                    else
                    {
                        // Other HTTP errors (404, 500, etc.)
                        connResult = $"HTTP {((int)statusCode)}";
                    }
                    ex.Response.Close();
                }
                else
                {
                    // Network-level error (no HTTP response)
                    var status = ex.Status.ToString();
                    if (logger != null) logger($"[CONN] {hostName} → WebException Status={status} Msg={ex.Message}");
                    
                    if (status.Contains("Failure") || status.Contains("Timeout"))
                    {
                        // Network unreachable or connection timeout
                        connResult = "PROXY/NET FAIL";
                    }
                    else
                    {
                        // Generic network error
                        connResult = "CONN ERR";
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null) logger($"[CONN] {hostName} → {ex.GetType().Name}: {ex.Message}");
                // Non-network exception (unexpected application error)
                connResult = "APP ERR";
            }
            finally
            {
                ServicePointManager.SecurityProtocol = previousSecurityProtocol;
            }

            return new TestResult(current.IP, current.Network, current.SSL, connResult, current.ExpectedFailCode, current.DnsResolutionMethod);
        }

        /// <summary>
        /// Perform all three network tests: Network (DNS+TCP), SSL trust, Connection (HTTP)
        /// </summary>
        public static TestResult GetHostTestResult(string hostName, NetworkCredential proxyCredential = null, System.Threading.CancellationToken cancellationToken = default, Action<string> logger = null)
        {
            // Clear network caches before testing to prevent cached errors from affecting results
            ClearNetworkCaches(hostName);

            // 1. Test Network (DNS + TCP connectivity)
            var result = TestNetwork(hostName, proxyCredential, logger);

            // CRITICAL: If network fails, stop testing and return early
            // This prevents wasting time on SSL/Connection tests and displaying confusing results
            if (result.Network != "CONN OK")
            {
                return result;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // 2. Test SSL only if Network was successful
            result = TestSSL(hostName, result, proxyCredential, logger);

            cancellationToken.ThrowIfCancellationRequested();

            // 3. Test Connection (HTTP/HTTPS response)
            result = TestConnection(hostName, result, proxyCredential, logger);

            // Clear caches after test completes to prevent cascading cached errors in next test
            ClearNetworkCaches(hostName);

            return result;
        }

        /// <summary>
        /// Determines if auto-redirect should be disabled for a given host.
        /// Some hosts respond with 302 to error pages, which we need to avoid following.
        /// </summary>
        private static bool ShouldDisableAutoRedirect(string hostName)
        {
            if (string.IsNullOrEmpty(hostName))
                return false;
            
            // Disable auto-redirect for download.* hosts (they redirect to error page)
            return hostName.StartsWith("download.", StringComparison.OrdinalIgnoreCase);
        }
    }
}
