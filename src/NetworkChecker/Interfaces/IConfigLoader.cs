/*
 * Contract for loading host rules from JSON text and answering per-host queries for the list of
 * hosts, expected results, category and status under a chosen profile.
 */
using ConnectBA.NetworkChecker.Models;
using System.Collections.Generic;

namespace ConnectBA.NetworkChecker.Interfaces
{
    public interface IConfigLoader
    {
        void LoadConfig(string jsonContent);
        List<string> GetHosts();
        TestResult GetExpectedResult(string hostName);
        string GetCategory(string hostName);
        string GetStatus(string hostName);
        void SetProfile(string profile);
    }
}
