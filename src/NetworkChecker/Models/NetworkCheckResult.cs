using System.Net;

namespace ConnectBA.NetworkChecker.Models
{
    /// <summary>
    /// Immutable bundle of the text output of a check, whether a proxy was seen, and the
    /// credentials in use.
    /// </summary>
    public class NetworkCheckResult
    {
        public string Output { get; }
        public bool ProxyDetected { get; }
        public NetworkCredential Credentials { get; }

        public NetworkCheckResult(string output, bool proxyDetected, NetworkCredential credentials)
        {
            Output = output;
            ProxyDetected = proxyDetected;
            Credentials = credentials;
        }
    }
}
