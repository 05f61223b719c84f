/*
 * Shape of the host-rules JSON: a map from host name, possibly with a wildcard, to its status,
 * category and expectations per proxy profile.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ConnectBA.NetworkChecker.Models
{
    public class Config
    {
        [JsonProperty("hosts")]
        public Dictionary<string, HostConfig> Hosts { get; set; }
    }

    public class HostConfig
    {
        /// <summary>
        /// Defaults to "enabled" when the JSON omits the field; readers lowercase the value, so
        /// "Disabled" also turns a host off.
        /// </summary>
        public string Status { get; set; } = "enabled";
        public string Category { get; set; }
        /// <summary>
        /// Which of the two blocks is used depends on the profile name selected in the loader; a
        /// null block leaves the default failure expectations.
        /// </summary>
        public ProfileExpectations NoProxy { get; set; }
        public ProfileExpectations ExplicitTrustedProxy { get; set; }
    }

    public class ProfileExpectations
    {
        public string Network { get; set; }
        public string SSL { get; set; }
        public string Connection { get; set; }
        public string ExpectedFailCode { get; set; }
    }
}
