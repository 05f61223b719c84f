/*
 * Holds one connection record; the nested object is created at construction, so OblerelConnect is
 * non-null unless a caller assigns null.
 */
namespace ConnectBA.Models
{
    public class InstrumentInfo
    {
        public OblerelConnectInfo OblerelConnect { get; set; } = new OblerelConnectInfo();
    }

    public class OblerelConnectInfo
    {
        public string OblerelConnectId { get; set; }

        public string TenantId { get; set; }

        public string SerialNumber { get; set; }

        public string Product { get; set; }

        public string BrokerUrl { get; set; }

        public string PrimaryConnString { get; set; }

        /// <summary>
        /// Stored as given, with no conversion.
        /// </summary>
        public string AesString { get; set; }
    }
}
