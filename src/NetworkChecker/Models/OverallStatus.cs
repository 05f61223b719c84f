/*
 * Two strings for an overall result.
 */
namespace ConnectBA.NetworkChecker.Models
{
    public static class OverallStatus
    {
        public const string Ok = "OK";
        public const string Fail = "FAIL";
    }
}
