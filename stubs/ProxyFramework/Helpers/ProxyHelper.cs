// Stand-in for ProxyFramework.Helpers.ProxyHelper of the maker's ProxyFramework library, written
// from ConnectBA's calls. The settings are kept for the current user in one JSON file under the
// local application data folder (ProxyFramework\ProxySettings.json), so they last between the
// wizard's steps and between runs. The password is kept in that file as it was entered. Log lines
// go to Serilog's static Log, which ConnectBA's WixEngineSink forwards to the engine log.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using Newtonsoft.Json;
using ProxyFramework.Models;
using Serilog;

namespace ProxyFramework.Helpers
{
    public static class ProxyHelper
    {
        private static string SettingsFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProxyFramework", "ProxySettings.json");

        /// <summary>
        /// Returns the saved settings, or null when nothing is saved or the file cannot be read.
        /// </summary>
        public static ProxySettings GetSavedProxySettings()
        {
            try
            {
                if (!File.Exists(SettingsFilePath))
                {
                    Log.Debug("LoadProxySettings: no saved proxy settings");
                    return null;
                }
                var settings = JsonConvert.DeserializeObject<ProxySettings>(File.ReadAllText(SettingsFilePath));
                Log.Debug("LoadProxySettings: {Summary:l}", settings?.GetDisplaySummary() ?? "empty file");
                return settings;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "LoadProxySettings: cannot read {Path:l}", SettingsFilePath);
                return null;
            }
        }

        public static bool HasSavedProxySettings()
        {
            return GetSavedProxySettings() != null;
        }

        public static void SaveProxySettings(ProxySettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
            File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            Log.Information("Saved proxy settings: {Summary:l}", settings.GetDisplaySummary());
        }

        public static void ClearProxySettings()
        {
            if (File.Exists(SettingsFilePath))
            {
                File.Delete(SettingsFilePath);
            }
            Log.Information("Cleared proxy settings");
        }

        /// <summary>
        /// The proxy the saved settings describe: the saved address and port (with credentials
        /// when a user name is saved) for a manual type, the system proxy for an automatic or
        /// system type, and null for no proxy or when nothing is saved.
        /// </summary>
        public static IWebProxy GetSavedWebProxy()
        {
            var settings = GetSavedProxySettings();
            if (settings == null || settings.ProxyType == ProxyType.NoProxy)
            {
                return null;
            }

            if (settings.ProxyType == ProxyType.AutoDetect || settings.ProxyType == ProxyType.UseSystemProxy || settings.ProxyType == ProxyType.PAC)
            {
                Log.Debug("{Type} mode: returning system proxy", settings.ProxyType);
                return WebRequest.GetSystemWebProxy();
            }

            if (string.IsNullOrWhiteSpace(settings.ProxyAddress))
            {
                Log.Warning("{Type} proxy has no address; no proxy is used", settings.ProxyType);
                return null;
            }

            // UriBuilder takes the address with or without "http://".
            var proxy = new WebProxy(new UriBuilder(settings.ProxyAddress) { Port = settings.Port }.Uri);
            if (!string.IsNullOrEmpty(settings.Username))
            {
                proxy.Credentials = new NetworkCredential(settings.Username, settings.Password);
            }
            return proxy;
        }

        public static string GetProxyConfigurationSummary()
        {
            return GetSavedProxySettings()?.GetDisplaySummary() ?? "No proxy settings saved";
        }

        /// <summary>
        /// Sets the request's proxy from the saved settings. With nothing saved the request keeps
        /// its default proxy.
        /// </summary>
        public static void ApplySavedProxyToHttpWebRequest(HttpWebRequest request)
        {
            if (HasSavedProxySettings())
            {
                request.Proxy = GetSavedWebProxy();
            }
        }

        public static HttpClient CreateHttpClientWithSavedProxy()
        {
            var proxy = GetSavedWebProxy();
            var handler = new HttpClientHandler
            {
                Proxy = proxy,
                UseProxy = proxy != null
            };
            return new HttpClient(handler);
        }

        /// <summary>
        /// Shows the proxy settings window. OK saves the entered settings and returns true;
        /// Cancel returns false and keeps what was saved.
        /// </summary>
        public static bool ShowProxySettingsDialogWithSystemProxy(Window owner, bool offerSystemProxy)
        {
            var window = new ProxySettingsWindow(owner, GetSavedProxySettings(), offerSystemProxy);
            if (window.ShowDialog() != true)
            {
                Log.Information("Proxy settings dialog cancelled");
                return false;
            }
            SaveProxySettings(window.Settings);
            return true;
        }

        /// <summary>
        /// Tells the user that the connectivity check failed and where the log and its zip are.
        /// Outside Data Sync Only mode the user may choose to go on without remote support.
        /// </summary>
        public static NoConnectionWindowResult ShowNoConnectionWindowDetailed(Window owner, string wixBundleLogPath, string logZipPath, bool isDataSyncOnlyMode)
        {
            var window = new NoConnectionWindow(owner, wixBundleLogPath, logZipPath, !isDataSyncOnlyMode);
            window.ShowDialog();
            Log.Information("No-connection window closed. Remote support disabled: {Disabled}", window.RemoteSupportDisabled);
            return new NoConnectionWindowResult { RemoteSupportDisabled = window.RemoteSupportDisabled };
        }
    }
}
