namespace ConnectBA.NetworkChecker.Models
{
    /// <summary>
    /// Immutable record of one host test that pairs the actual and expected results with the host's
    /// category, configured status and a status string.
    /// </summary>
    public class HostCheckResult
    {
        public string Host { get; }
        public string Category { get; }
        public string HostStatus { get; }
        public TestResult Actual { get; }
        public TestResult Expected { get; }
        public string Status { get; }

        /// <summary>
        /// All values are stored as given; null is accepted for any of them.
        /// </summary>
        public HostCheckResult(string host, string category, string hostStatus, TestResult actual, TestResult expected, string status)
        {
            Host = host;
            Category = category;
            HostStatus = hostStatus;
            Actual = actual;
            Expected = expected;
            Status = status;
        }
    }
}
