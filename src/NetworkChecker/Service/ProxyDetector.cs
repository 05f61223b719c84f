/*
 * Finds out whether traffic goes through a proxy, trying the current user's Internet Settings
 * registry key first and the system web proxy second. It reports each proxy it finds through the
 * given logger callback and returns a ProxyInfo that carries the caller's credentials unchanged.
 */
using ConnectBA.NetworkChecker.Models;
using System;
using System.Net;

using Microsoft.Win32;

namespace ConnectBA.NetworkChecker.Service
{
    public class ProxyDetector
    {
        public delegate void Logger(string message);

        /// <summary>
        /// An exception at any step is logged rather than thrown, and the flags reached so far are
        /// returned.
        /// </summary>
        public static ProxyInfo DetectProxy(Logger logger, NetworkCredential credentials = null)
        {
            bool isProxyDetected = false;
            string foundProxyAddress = null;

            try
            {
                // Check HKCU Internet Settings first
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (key != null)
                    {
                        // ProxyEnable counts only when stored as an integer equal to 1; a value of
                        // another type fails the pattern test below.
                        var proxyEnable = key.GetValue("ProxyEnable");
                        var proxyServer = key.GetValue("ProxyServer") as string;
                        var proxyOverride = key.GetValue("ProxyOverride") as string;

                        // Both an enabled flag and a non-blank server are needed; the server
                        // string is reported as read, including any "http=...;https=..." form.
                        if (proxyEnable is int enabled && enabled == 1 && !string.IsNullOrWhiteSpace(proxyServer))
                        {
                            isProxyDetected = true;
                            foundProxyAddress = proxyServer;
                            logger($"Active Proxy: {proxyServer}");
                            // The bypass list is only logged here and not used to change the
                            // result.
                            if (!string.IsNullOrWhiteSpace(proxyOverride))
                            {
                                logger($"Bypass Rules Found: {proxyOverride}");
                            }
                        }
                    }
                }

                // Fallback to WebRequest.GetSystemWebProxy if registry didn't find an explicit proxy
                if (!isProxyDetected)
                {
                    // This runs only when the registry gave no enabled proxy, and it can pick up
                    // proxies from sources such as automatic configuration.
                    var systemProxy = WebRequest.GetSystemWebProxy();
                    // The update server address is used as the probe target for the system proxy.
                    var testTargetUri = new Uri(Connect.Utils.ApiUris.GetUpdateServerUri());
                    if (!systemProxy.IsBypassed(testTargetUri))
                    {
                        var proxyUri = systemProxy.GetProxy(testTargetUri);
                        // GetProxy returns the target itself when no proxy applies, so a host
                        // equal to the target means a direct connection.
                        if (proxyUri != null && proxyUri.Host != testTargetUri.Host)
                        {
                            isProxyDetected = true;
                            // Authority holds host and port, for example "proxy.local:8080".
                            foundProxyAddress = proxyUri.Authority;
                            logger($"Active Proxy: {foundProxyAddress}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If the registry step already found a proxy before an exception, that result is
                // kept; an exception in the fallback leaves it reported as not found.
                logger($"Warning: Error detecting system proxy - {ex.Message}");
            }

            return new ProxyInfo(isProxyDetected, credentials, foundProxyAddress);
        }
    }
}
