using System.Collections.Generic;

namespace ConnectBA.Regions
{
    /// <summary>
    /// One region of the region XML: its name (NA, EU, China, Africa), the remote-support group
    /// name and the enrollment server address of each environment.
    /// </summary>
    public class RegionInformation
    {
        public string Name { get; set; }

        public string TvGroupName { get; set; }

        public List<EnrollServerUrl> EnrollServerUrls { get; set; } = new List<EnrollServerUrl>();
    }

    /// <summary>
    /// An enrollment server base address (EnvUrl) for one environment (EnvName, e.g. "Prod").
    /// </summary>
    public class EnrollServerUrl
    {
        public string EnvName { get; set; }

        public string EnvUrl { get; set; }
    }
}
