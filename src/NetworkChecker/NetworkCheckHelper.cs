using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using ConnectBA.NetworkChecker.Interfaces;
using ConnectBA.NetworkChecker.Models;
using ConnectBA.NetworkChecker.Service;
using System.Net;
#if NETFRAMEWORK
using System.Windows;
#endif
using ProxyFramework.Helpers;
using ProxyFramework.Models;

namespace ConnectBA.NetworkChecker
{
    public class NetworkCheckHelper
    {
        public static IEnumerable<HostCheckResult> RunNetworkCheck(
            ILogger logger,
            string jsonConfig,
            IConfigLoader configLoader,
            NetworkCredential credentials = null,
            CancellationToken cancellationToken = default)
        {
            configLoader.LoadConfig(jsonConfig);
            
            // PROFILE SELECTION LOGIC:
            // 1. Check current proxy configuration from ProxyFramework
            var savedSettings = ProxyFramework.Helpers.ProxyHelper.GetSavedProxySettings();
            var configMode = savedSettings?.ProxyType ?? ProxyFramework.Models.ProxyType.NoProxy;

            ProxyInfo proxyInfo;
            
            // AUTO DETECT -> Always use DNS/WPAD Detection Logic
            if (configMode == ProxyFramework.Models.ProxyType.AutoDetect)
            {
                proxyInfo = ProxyDetector.DetectProxy(new ProxyDetector.Logger(s => logger.Log(s)), credentials);
            }
            // MANUAL -> Use the Configured Proxy directly (don't probe for others)
            else if (configMode == ProxyFramework.Models.ProxyType.Manual && !string.IsNullOrWhiteSpace(savedSettings?.ProxyAddress))
            {
                logger.Log($"Active Proxy (Manual): {savedSettings.ProxyAddress}:{savedSettings.Port}");
                proxyInfo = new ProxyInfo(true, credentials, $"{savedSettings.ProxyAddress}:{savedSettings.Port}");
            }
            // NO PROXY -> Direct
            else
            {
                proxyInfo = new ProxyInfo(false, credentials);
            }

            if (proxyInfo.IsProxyDetected) 
            {
                logger.Log("Loading 'ExplicitTrustedProxy' expectations.");
                configLoader.SetProfile("ExplicitTrustedProxy");
            } 
            else
            {
                logger.Log("Loading 'NoProxy' expectations.");
                configLoader.SetProfile("NoProxy");
            }
            
            logger.Log($"Selected Network Profile for Comparison: {(proxyInfo.IsProxyDetected ? "ExplicitTrustedProxy" : "NoProxy")}");

            var hostPatterns = configLoader.GetHosts();
            
            var expandedHosts = new List<string>();
            var sourcePatterns = new Dictionary<string, string>();
            foreach (var pattern in hostPatterns)
            {
                if (pattern.Contains("*"))
                {
                    // Check if this is the special rlb.router pattern (1-8)
                    if (pattern == "*.rlb.router.teamviewer.cn")
                    {
                        // Generate 1.rlb.router.teamviewer.cn through 8.rlb.router.teamviewer.cn
                        for (int i = 1; i <= 8; i++)
                        {
                            expandedHosts.Add($"{i}.rlb.router.teamviewer.cn");
                        }
                    }
                    else
                    {
                        // Strip known suffix to find base name
                        var suffix = ".teamviewer.com";
                        var baseName = pattern.Replace(suffix, "").TrimEnd('*');
                        
                        // Generate 1..15 for all other patterns
                        for (int i = 1; i <= 15; i++)
                        {
                            expandedHosts.Add($"{baseName}{i}.teamviewer.com");
                            sourcePatterns[$"{baseName}{i}.teamviewer.com"] = pattern;
                        }
                    }
                }
                else
                {
                    expandedHosts.Add(pattern);
                }
            }

            // Cluster tracking: any single pass in the cluster is sufficient
            bool routerClusterPassed = false;
            bool masterClusterPassed = false;
            bool rlbRouterCNClusterPassed = false;

            foreach (var host in expandedHosts)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Determine profile lookup key: cluster keys for any router/master pass, the
                // wildcard pattern for the other numbered hosts
                string profileKey = null;
                bool isRouter = false, isMaster = false, isRlbRouter = false;
                if (host.StartsWith("router") && host.EndsWith(".teamviewer.com"))
                {
                    profileKey = "router*.teamviewer.com";
                    isRouter = true;
                    if (routerClusterPassed) continue;
                }
                else if (host.StartsWith("master") && host.EndsWith(".teamviewer.com"))
                {
                    profileKey = "master*.teamviewer.com";
                    isMaster = true;
                    if (masterClusterPassed) continue;
                }
                else if (host.EndsWith(".rlb.router.teamviewer.cn"))
                {
                    profileKey = "*.rlb.router.teamviewer.cn";
                    isRlbRouter = true;
                    if (rlbRouterCNClusterPassed) continue;
                }
                else
                {
                    profileKey = sourcePatterns.TryGetValue(host, out var sourcePattern) ? sourcePattern : host;
                }

                if (!hostPatterns.Contains(profileKey))
                {
                    logger.Log($"Warning: Could not find expected profile for pattern '{profileKey}' (from host '{host}'). Skipping.");
                    continue;
                }

                var expected = configLoader.GetExpectedResult(profileKey);
                logger.Log($"--- Testing: {host} ---");

                var actual = NetworkTester.GetHostTestResult(host, proxyInfo.Credentials, cancellationToken,
                    new Action<string>(s => logger.Log(s)));

                // Determine status BEFORE logging
                var status = CalculateStatus(expected, actual);
                
                logger.Log($"--- Result:  {host} | IP={actual.IP} | Network={actual.Network} | SSL={actual.SSL} | Conn={actual.Connection} | Status={status} ---");

                string category = configLoader.GetCategory(profileKey);
                string statusType = configLoader.GetStatus(profileKey);

                var result = new HostCheckResult(host, category, statusType, actual, expected, status);

                if (status == "OK")
                {
                    if (isRouter) routerClusterPassed = true;
                    if (isMaster) masterClusterPassed = true;
                    if (isRlbRouter) rlbRouterCNClusterPassed = true;
                }

                yield return result;
            }
        }

        private static string CalculateStatus(TestResult expected, TestResult actual)
        {
            string status = "OK";

            // Network can be a single value or comma-separated list
            if (!string.IsNullOrEmpty(expected.Network))
            {
                var networkValues = expected.Network.Split(',').Select(s => s.Trim()).ToArray();
                if (!networkValues.Contains(actual.Network))
                {
                    status = "FAIL";
                    return status; // Network failure is critical
                }
            }

            // SSL can be a single value or comma-separated list
            if (!string.IsNullOrEmpty(expected.SSL))
            {
                var sslValues = expected.SSL.Split(',').Select(s => s.Trim()).ToArray();
                if (!sslValues.Contains(actual.SSL))
                {
                    status = "FAIL";
                }
            }

            // Connection can be a single value, comma-separated list, or special "ANY-FAIL"
            if (!string.IsNullOrEmpty(expected.Connection))
            {
                if (expected.Connection == "ANY-FAIL")
                {
                    // Connection may fail in different ways
                    if (actual.Connection == "OK")
                    {
                        status = "FAIL"; // Should have failed
                    }
                    // Any failure mode is acceptable
                }
                else
                {
                    var connValues = expected.Connection.Split(',').Select(s => s.Trim()).ToArray();
                    if (!connValues.Contains(actual.Connection))
                    {
                        status = "FAIL";
                    }
                }
            }
            return status;
        }
    }
}
