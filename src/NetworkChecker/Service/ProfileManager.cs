/*
 * Loads host rules from JSON and answers host queries against them, using the profile chosen with
 * SetProfile. LoadConfig must run first: GetHosts throws without it, and the other lookups return
 * their fallbacks. GetExpectedResult, GetCategory and GetStatus share one matching rule, with
 * exact keys or keys holding a single '*', walked in dictionary order, where the first match wins.
 * Expected results start from a full-failure TestResult and take each non-null field from the
 * matched profile block.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectBA.NetworkChecker.Interfaces;
using ConnectBA.NetworkChecker.Models;

namespace ConnectBA.NetworkChecker.Service
{
    public class ProfileManager : IConfigLoader
    {
        /// <summary>
        /// Null until LoadConfig runs; each call to LoadConfig replaces it.
        /// </summary>
        private Config config;
        /// <summary>
        /// Only "NoProxy" and "ExplicitTrustedProxy" pick a profile block; any other name leaves
        /// expected results at the failure defaults.
        /// </summary>
        private string selectedProfile;

        public delegate void Logger(string message);

        public ProfileManager()
        {
            selectedProfile = "NoProxy";
        }

        public void LoadConfig(string jsonContent)
        {
            // Json.NET throws on malformed JSON, and the JSON text "null" leaves config null, so
            // later lookups fall back.
            this.config = JsonConvert.DeserializeObject<Config>(jsonContent);
        }

        public List<string> GetHosts()
        {
            // GetHosts is the only lookup that throws when nothing is loaded; the others quietly
            // return defaults.
            if (config == null)
            {
                throw new InvalidOperationException("Config not loaded.");
            }
            // A missing status or a null entry counts as enabled, and the comparison ignores
            // case, so "Disabled" also drops a host. Wildcard keys are returned as written.
            return config.Hosts
                .Where(h => (h.Value?.Status?.ToLower() ?? "enabled") != "disabled")
                .Select(h => h.Key)
                .ToList();
        }

        /// <summary>
        /// Returns the failure baseline, overlaid by the matched host's block for the current
        /// profile.
        /// </summary>
        public TestResult GetExpectedResult(string hostName)
        {
            // Baseline equals the TestResult defaults, so a host with no matching key is expected
            // to fail DNS and connection.
            TestResult expected = new TestResult("DNS FAILED", "CONN FAIL", "N/A", "N/A", null);
            if (config != null && config.Hosts != null)
            {
                // Keys are checked in dictionary order, and the first key that matches ends the
                // search, so an earlier wildcard can shadow a later exact key.
                foreach (var key in config.Hosts.Keys)
                {
                    if (key.Contains("*"))
                    {
                        string[] parts = key.Split('*');
                        // A key with one '*' splits into prefix and suffix: "*.example.com" gives
                        // "" and ".example.com", so "api.example.com" matches. A key with two
                        // stars splits into three parts and never matches, and the comparison is
                        // case-sensitive.
                        if (parts.Length == 2 && hostName.StartsWith(parts[0]) && hostName.EndsWith(parts[1]))
                        {
                            var hostConfig = config.Hosts[key];
                            // A null entry, or a missing block for the selected profile, keeps the
                            // baseline.
                            if (hostConfig != null && ((selectedProfile == "NoProxy" && hostConfig.NoProxy != null) || (selectedProfile == "ExplicitTrustedProxy" && hostConfig.ExplicitTrustedProxy != null)))
                            {
                                var profileExpectations = selectedProfile == "NoProxy" ? hostConfig.NoProxy : hostConfig.ExplicitTrustedProxy;
                                expected = ApplyConfigToExpected(expected, profileExpectations);
                            }
                            // The break runs even when no block was applied, so a matched key
                            // without data still stops later keys from being tried.
                            break;
                        }
                    }
                    else if (key == hostName)
                    {
                        var hostConfig = config.Hosts[key];
                        if (hostConfig != null && ((selectedProfile == "NoProxy" && hostConfig.NoProxy != null) || (selectedProfile == "ExplicitTrustedProxy" && hostConfig.ExplicitTrustedProxy != null)))
                        {
                            var profileExpectations = selectedProfile == "NoProxy" ? hostConfig.NoProxy : hostConfig.ExplicitTrustedProxy;
                            expected = ApplyConfigToExpected(expected, profileExpectations);
                        }
                        break;
                    }
                }
            }

            return expected;
        }

        /// <summary>
        /// Uses the same first-match rule; a matched entry with a null category, or no match at
        /// all, gives the fallback category.
        /// </summary>
        public string GetCategory(string hostName)
        {
            if (config != null && config.Hosts != null)
            {
                foreach (var key in config.Hosts.Keys)
                {
                    if (key.Contains("*"))
                    {
                        string[] parts = key.Split('*');
                        if (parts.Length == 2 && hostName.StartsWith(parts[0]) && hostName.EndsWith(parts[1]))
                        {
                            return config.Hosts[key]?.Category ?? "teamviewer";
                        }
                    }
                    else if (key == hostName)
                    {
                        return config.Hosts[key]?.Category ?? "teamviewer";
                    }
                }
            }
            return "teamviewer"; // Fallback
        }

        /// <summary>
        /// Unlike GetHosts, this resolves wildcard keys against a concrete host name and returns
        /// the status lowercased, or "enabled" when it is unset or nothing matches.
        /// </summary>
        public string GetStatus(string hostName)
        {
            if (config != null && config.Hosts != null)
            {
                foreach (var key in config.Hosts.Keys)
                {
                    if (key.Contains("*"))
                    {
                        string[] parts = key.Split('*');
                        if (parts.Length == 2 && hostName.StartsWith(parts[0]) && hostName.EndsWith(parts[1]))
                        {
                            return config.Hosts[key]?.Status?.ToLower() ?? "enabled";
                        }
                    }
                    else if (key == hostName)
                    {
                        return config.Hosts[key]?.Status?.ToLower() ?? "enabled";
                    }
                }
            }
            return "enabled"; // Fallback
        }

        /// <summary>
        /// The name is not checked, and it affects only later GetExpectedResult calls.
        /// </summary>
        public void SetProfile(string profile)
        {
            selectedProfile = profile;
        }

        /// <summary>
        /// Each null field in the block keeps the baseline value, while IP is always kept.
        /// ExpectedFailCode is copied as is, even when null, and DnsResolutionMethod resets to
        /// "None". Example: Network "CONN OK" with SSL null gives "CONN OK" and "N/A".
        /// </summary>
        private TestResult ApplyConfigToExpected(TestResult baseExpected, ProfileExpectations expectations)
        {
            return new TestResult(
                baseExpected.IP,
                expectations.Network ?? baseExpected.Network,
                expectations.SSL ?? baseExpected.SSL,
                expectations.Connection ?? baseExpected.Connection,
                expectations.ExpectedFailCode
            );
        }
    }
}
