namespace ConnectBA.NetworkChecker.Models
{
    /// <summary>
    /// Immutable per-host result with IP, network, SSL and connection codes, an expected fail code
    /// and how DNS was resolved.
    /// </summary>
    public class TestResult
    {
        public string IP { get; }
        public string Network { get; }
        public string SSL { get; }
        public string Connection { get; }
        public string ExpectedFailCode { get; }
        public string DnsResolutionMethod { get; }

        /// <summary>
        /// The defaults describe a host that failed outright: "DNS FAILED" as the IP, "CONN FAIL",
        /// "N/A" for SSL and connection, no fail code and "None" as the resolution method, so new
        /// TestResult() is a full failure record.
        /// </summary>
        public TestResult(string ip = NetworkStatus.DnsFailed, string network = NetworkStatus.Failed, string ssl = SSLStatus.NotApplicable, string connection = ConnectionStatus.NotApplicable, string expectedFailCode = null, string dnsResolutionMethod = "None")
        {
            IP = ip;
            Network = network;
            SSL = ssl;
            Connection = connection;
            ExpectedFailCode = expectedFailCode;
            DnsResolutionMethod = dnsResolutionMethod;
        }
    }
}
