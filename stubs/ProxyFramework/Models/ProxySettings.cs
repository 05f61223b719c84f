// Stand-in for ProxyFramework.Models, the proxy settings types of the maker's ProxyFramework
// library. Only the members ConnectBA uses are here. The numbers of ProxyType are this stand-in's
// own; they are written into the saved settings file and into proxy_config.json.
namespace ProxyFramework.Models
{
    /// <summary>
    /// How the proxy is chosen. ManualProxy, Custom and TrustedProxy are other names of Manual,
    /// as ConnectBA's callers use them for the proxy the user entered; Manual and Internet use the
    /// saved address and port; AutoDetect, UseSystemProxy and PAC use the system proxy.
    /// </summary>
    public enum ProxyType
    {
        NoProxy = 0,
        AutoDetect = 1,
        Manual = 2,
        ManualProxy = Manual,
        Custom = Manual,
        TrustedProxy = Manual,
        UseSystemProxy = 4,
        PAC = 5,
        Internet = 7
    }

    public enum ProxyDetectionMethod
    {
        AutoDetectionMode = 0
    }

    /// <summary>
    /// The proxy settings saved for the current user.
    /// </summary>
    public class ProxySettings
    {
        public ProxyType ProxyType { get; set; }
        public ProxyDetectionMethod DetectionMethod { get; set; }
        public string ProxyAddress { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// One line for the log: type, address and port, and the user name if any. The password
        /// is never shown.
        /// </summary>
        public string GetDisplaySummary()
        {
            string summary = ProxyType.ToString();
            if (!string.IsNullOrWhiteSpace(ProxyAddress))
            {
                summary += $" {ProxyAddress}:{Port}";
            }
            if (!string.IsNullOrEmpty(Username))
            {
                summary += $" (user {Username})";
            }
            return summary;
        }
    }

    /// <summary>
    /// What the user chose in the no-connection window.
    /// </summary>
    public class NoConnectionWindowResult
    {
        /// <summary>
        /// True when the user chose to go on without remote support.
        /// </summary>
        public bool RemoteSupportDisabled { get; set; }
    }
}
