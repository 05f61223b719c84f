/*
 * Reply data for an instrument: a token, a consent URL and expiry text, version and model support
 * flags, identifiers, connection strings and data-collection options.
 */
namespace ConnectBA.Models
{
    public class TokenReply
    {
        public string Token;
        public string ConsentUrl;
        public string ExpiredTime;
        /// <summary>
        /// An integer status with no named values here.
        /// </summary>
        public int LastEnrollStatus;
        public bool IsModelOnOsVersionSupported { get; set; }
        public bool IsVersionSupported { get; set; }
        public bool IsInstrumentExisted { get; set; }
        public string ProductLine { get; set; }
        public string OblerelConnectId { get; set; }
        public string TenantId { get; set; }
        /// <summary>
        /// Created up front so the options object is non-null even when nothing assigns it.
        /// </summary>
        public CollectionOptions CollectionOptions { get; set; } = new CollectionOptions();
        public bool IsComponentPageLoad { get; set; }
        public string DeviceConnString { get; set; }
        public int Id { get; set; }
        public string Message { get; set; }
        public string TvInstallerId { get; set; }
        public string TvInstallerApiToken { get; set; }
        public string AesString { get; set; }
    }

    /// <summary>
    /// Six independent flags; all default to false until set.
    /// </summary>
    public class CollectionOptions
    {
        public bool IsQcDataCollected { get; set; }

        public bool IsMaintenanceLogCollected { get; set; }

        public bool IsSoftwareVersionCollected { get; set; }

        public bool IsDiagnosticLogCollected { get; set; }

        public bool IsInstrumentLogCollected { get; set; }

        public bool IsDataCollectionSupported { get; set; }
    }
}
