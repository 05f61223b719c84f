/*
 * String codes for the SSL column of a host test.
 */
namespace ConnectBA.NetworkChecker.Models
{
    public static class SSLStatus
    {
        public const string Ok = "OK";
        public const string NotApplicable = "N/A";
        public const string CertFailed = "CERT FAIL";
        public const string SslProtocolFailed = "SSL PROTO";
    }
}
