using System.Net;

namespace ConnectBA.NetworkChecker.Models
{
    /// <summary>
    /// Immutable outcome of proxy detection: a found flag, the credentials passed in, and the proxy
    /// address.
    /// </summary>
    public class ProxyInfo
    {
        public bool IsProxyDetected { get; }
        public NetworkCredential Credentials { get; }
        public string ProxyAddress { get; }

        /// <summary>
        /// The address is optional and stays null when no proxy was found.
        /// </summary>
        public ProxyInfo(bool isProxyDetected, NetworkCredential credentials, string proxyAddress = null)
        {
            IsProxyDetected = isProxyDetected;
            Credentials = credentials;
            ProxyAddress = proxyAddress;
        }
    }
}
