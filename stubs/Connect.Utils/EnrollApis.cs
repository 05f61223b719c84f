// Stand-in for Connect.Utils.EnrollApis of the maker's Connect.Utils library: downloads the region
// XML and the network mapper JSON (the host list of the connectivity check) from the addresses in
// Connect.Utils.json, through the proxy saved by ProxyFramework.
using System;
using System.IO;
using System.Net;
using ProxyFramework.Helpers;

namespace Connect.Utils
{
    /// <summary>
    /// Result of GetNetworkMapperJsonTextFromUrl.
    /// </summary>
    public class NetworkMapperJsonResult
    {
        /// <summary>
        /// The downloaded JSON, the cached copy when the download failed, or null when neither
        /// exists.
        /// </summary>
        public string JsonText { get; set; }
        public bool LoadedFromApi { get; set; }
        public bool CacheUpdated { get; set; }
        /// <summary>
        /// Why the download or the cache write failed; null when both worked.
        /// </summary>
        public string ErrorMessage { get; set; }
    }

    public static class EnrollApis
    {
        /// <summary>
        /// Downloads the region XML; empty text when it cannot.
        /// </summary>
        public static string GetRegionXmlText()
        {
            try
            {
                return Download(UtilsSettings.Get("RegionXmlUrl"));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Downloads {apiUri}?environment=..&amp;region=.. and keeps it in the cache file. When the
        /// download fails, the last good copy from the cache is returned.
        /// </summary>
        public static NetworkMapperJsonResult GetNetworkMapperJsonTextFromUrl(string apiUri, string environment, string regionCode)
        {
            var result = new NetworkMapperJsonResult();
            // The wizard's uninstall removes the cache from this folder.
            string cacheFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Oblerel Dorvinia", "Connect", "config", "networkmapper_cache.json");

            try
            {
                result.JsonText = Download(apiUri + "?environment=" + Uri.EscapeDataString(environment ?? string.Empty)
                    + "&region=" + Uri.EscapeDataString(regionCode ?? string.Empty));
                result.LoadedFromApi = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                if (File.Exists(cacheFile))
                {
                    result.JsonText = File.ReadAllText(cacheFile);
                }
                return result;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
                File.WriteAllText(cacheFile, result.JsonText);
                result.CacheUpdated = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        private static string Download(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 10000;
            ProxyHelper.ApplySavedProxyToHttpWebRequest(request);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
