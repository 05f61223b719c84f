/*
 * String codes for the network column of a host test.
 */
namespace ConnectBA.NetworkChecker.Models
{
    public static class NetworkStatus
    {
        public const string Ok = "CONN OK";
        public const string Failed = "CONN FAIL";
        public const string DnsFailed = "DNS FAILED";
    }
}
