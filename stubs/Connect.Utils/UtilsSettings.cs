// Stand-in for the maker's Connect.Utils library: its addresses. They come from
// Connect.Utils.json beside Connect.Utils.dll, read on each call, with the keys RegionXmlUrl,
// UpdateServerUri and TechnicalUrl ({0} = language id).
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Connect.Utils
{
    internal static class UtilsSettings
    {
        internal static string Get(string key)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(UtilsSettings).Assembly.Location), "Connect.Utils.json");
            return (string)JObject.Parse(File.ReadAllText(path))[key];
        }
    }

    public static class ApiUris
    {
        /// <summary>
        /// The update server address, used as a probe target for proxy and connectivity tests.
        /// </summary>
        public static string GetUpdateServerUri()
        {
            return UtilsSettings.Get("UpdateServerUri");
        }
    }

    public static class TechnicalUrls
    {
        /// <summary>
        /// The welcome page address for a UI language such as en-US.
        /// </summary>
        public static string GetUrl(string languageId)
        {
            return string.Format(UtilsSettings.Get("TechnicalUrl"), languageId);
        }
    }
}
