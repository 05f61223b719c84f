using System.Collections.Generic;

namespace ConnectBA.NetworkChecker.Models
{
    /// <summary>
    /// Collects the pass or fail outcome for a check, with a reason list and separate pass flags
    /// and first failures for the routers and masters groups.
    /// </summary>
    public class NetworkCheckSummary
    {
        public bool OverallPassed { get; set; }
        public List<string> FailureReasons { get; set; }
        public bool RoutersGroupPassed { get; set; }
        public string RoutersFirstFailure { get; set; }
        public bool MastersGroupPassed { get; set; }
        public string MastersFirstFailure { get; set; }
        public List<string> FailedNonWildcardHosts { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them straight away.
        /// </summary>
        public NetworkCheckSummary()
        {
            FailureReasons = new List<string>();
            FailedNonWildcardHosts = new List<string>();
        }

        public string GetFormattedResult()
        {
            if (OverallPassed)
            {
                return "PASS";
            }
            else
            {
                // With reasons ["DNS", "SSL"] this gives "FAIL (DNS; SSL)"; with an empty list it
                // gives "FAIL ()".
                return $"FAIL ({string.Join("; ", FailureReasons)})";
            }
        }
    }
}
