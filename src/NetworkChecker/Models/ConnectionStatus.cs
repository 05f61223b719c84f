namespace ConnectBA.NetworkChecker.Models
{
    /// <summary>
    /// String codes for the connection column of a host test, compared as text.
    /// </summary>
    public static class ConnectionStatus
    {
        public const string Ok = "OK";
        public const string NotApplicable = "N/A";
        public const string Blocked = "BLOCK";
        public const string AnyFail = "ANY-FAIL";
        public const string ProxyDown = "PROXY DOWN";
        public const string ConnectionError = "CONN ERR";
        public const string AppError = "APP ERR";
    }
}
