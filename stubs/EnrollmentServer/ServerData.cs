// Reader of the enrollment server stand-in's data file, EnrollmentServerData.json: the classes its
// JSON is read into.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace EnrollmentStandIn
{
    /// <summary>
    /// Contents of EnrollmentServerData.json, the file shipped beside the program.
    /// </summary>
    public class ServerData
    {
        /// <summary>
        /// Lowest installer version (the token request's Version) the server still accepts.
        /// </summary>
        public string MinimumVersion { get; set; }

        public int TokenLifetimeMinutes { get; set; } = 60;

        public List<RegionData> Regions { get; set; } = new List<RegionData>();

        /// <summary>
        /// Network-mapper host list, in the shape the connectivity check reads (host name to
        /// Status, Category, NoProxy and ExplicitTrustedProxy expectations).
        /// </summary>
        public JObject Hosts { get; set; } = new JObject();

        public List<InstrumentData> Instruments { get; set; } = new List<InstrumentData>();
    }

    public class RegionData
    {
        /// <summary>
        /// Region name as the wizard knows it (NA, EU, China, Africa).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Region code the network-mapper request carries (NA, EU, CN, AF).
        /// </summary>
        public string Code { get; set; }

        public string TvGroupName { get; set; }

        public List<CountryData> Countries { get; set; } = new List<CountryData>();
    }

    public class CountryData
    {
        public string Abbreviation { get; set; }

        /// <summary>
        /// The name the server expects as Country in token requests.
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Display name per UI language id (en-US, de-DE, ...).
        /// </summary>
        public Dictionary<string, string> Names { get; set; } = new Dictionary<string, string>();
    }

    public class InstrumentData
    {
        public string InstanceId { get; set; }

        public string SerialNumber { get; set; }

        public string ProductLine { get; set; }

        /// <summary>
        /// Windows versions ("major.minor", as the wizard sends MachineOsVersion) this model runs on.
        /// </summary>
        public List<string> SupportedOsVersions { get; set; } = new List<string>();

        /// <summary>
        /// Sent as the token reply's CollectionOptions; IsDataCollectionSupported among them.
        /// </summary>
        public JObject CollectionOptions { get; set; } = new JObject();

        /// <summary>
        /// Remote-support installer id and API token; empty when the instrument has no remote support.
        /// </summary>
        public string RemoteSupportInstallerId { get; set; }

        public string RemoteSupportApiToken { get; set; }

        /// <summary>
        /// Connect id (a GUID); without its dashes it is the key of the reply's AesString.
        /// </summary>
        public string ConnectId { get; set; }

        public string TenantId { get; set; }
    }
}
