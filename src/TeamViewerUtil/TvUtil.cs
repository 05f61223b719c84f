/*
 * Detects, version-checks, reassigns, reconfigures and uninstalls TeamViewer for a WiX
 * bootstrapper, with the bootstrapper engine as the only log sink. Installed state, version and
 * ownership come from the TeamViewer key and the Uninstall branch, read in the default registry
 * view and then the explicit 64-bit view. Proxy and assignment data go to helper executables next
 * to the assembly through XOR-transformed JSON temp files, which each caller deletes in a finally
 * block once the helper has exited or failed. Uninstalling runs in order: kill processes,
 * uninstall every registry entry found, optionally run a legacy uninstaller, then confirm through
 * IsTeamViewerInstalled. Failures are logged and returned as false rather than thrown, except
 * where a catch is limited to SecurityException.
 */
#region

using System;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Threading;
using System.Security.Principal;
using System.Web.Script.Serialization;

#endregion

namespace ConnectBA.TeamViewerUtil
{
    /// <summary>
    /// All members are static and the class keeps no mutable state beyond the LogFileName property.
    /// Registry, file system and bootstrapper variables are read fresh on every call, so results
    /// can change between calls while an uninstall is in progress.
    /// </summary>
    internal static class TvUtil
    {
        #region API String Constants

        /// <summary>
        /// IsTeamViewerServerReachableAsync sends a GET here and counts only an HTTP 200 response
        /// as reachable.
        /// </summary>
        private const string TV_PING_API_URI_V1 = "https://webapi.teamviewer.com/api/v1/ping";

        // Registry branches
        private const string TEAMVIEWER_BRANCH = @"Software\TeamViewer";
        /// <summary>
        /// Each subkey under this branch describes one installed product.
        /// FindAllTeamViewerInstallations stores the subkey name as the product code, and
        /// FindTeamViewerRegistryValue can return that name.
        /// </summary>
        private const string UNINSTALL_BRANCH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// A TeamViewer key that has a Version value but no InstallationRev counts as installed
        /// only when its major version is above this number. For example "13.2.1" gives major 13
        /// and is not counted, while "15.76.6" gives 15 and is.
        /// </summary>
        private const int TeamViewerRegistryLegacyVersion = 13;

        #endregion

        #region Static Fields

        /// <summary>
        /// The version this installer deploys, compared with the installed version after
        /// FormatVersionNumber pads it. It must stay parsable by System.Version, because each
        /// comparison builds a Version from it.
        /// </summary>
        internal const string TeamViewerVersion = "15.76.6.0";
        public static string LogFileName { get; set; }
        /// <summary>
        /// Helper executables are looked up in this folder, so they must ship beside the assembly.
        /// </summary>
        private static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                // UriBuilder.Path keeps URI escaping, so unescaping turns sequences such as %20
                // back into spaces before the folder name is taken from the path.
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        /// <summary>
        /// XORs each input byte with the key byte at the same index modulo the key length. The
        /// output has the same length as the input, and applying the function twice returns the
        /// original bytes, so recovering the JSON from a temp file needs the same key bytes.
        /// </summary>
        private static byte[] XorEncrypt(byte[] data)
        {
            string key = "XOR_KEY_PLACEHOLDER";
            // The UTF-8 byte length of the key sets how often the key pattern repeats across the
            // data.
            byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] result = new byte[data.Length];
            
            // An empty input skips the loop and returns an empty array.
            for (int i = 0; i < data.Length; i++)
            {
                // With a 4-byte key, index 5 uses key byte 1 (5 % 4 = 1), so the key wraps around
                // every four data bytes.
                result[i] = (byte)(data[i] ^ keyBytes[i % keyBytes.Length]);
            }
            
            return result;
        }

        /// <summary>
        /// On a 64-bit OS this picks the x86 Program Files folder, otherwise the normal one, so
        /// both cases resolve to the 32-bit Program Files folder. ReAssignTvAssignment and
        /// CopyTvLogsToInstallerLogDirectory both build their paths from it.
        /// </summary>
        private static string TvInstallDirectory => Path.Combine(Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles), "TeamViewer");

        /// <summary>
        /// Only phase 3 of UninstallAllTeamViewerInstallations uses this path, and only after
        /// File.Exists confirms it.
        /// </summary>
        private const string TeamViewerUninstallExePath = @"C:\Program Files (x86)\TeamViewer\uninstall.exe";

        #endregion       

        /// <summary>
        /// Represents a TeamViewer installation found in the registry.
        /// </summary>
        public class TeamViewerInstallation
        {
            /// <summary>
            /// Trimmed DisplayName from the Uninstall subkey. It always contains "TeamViewer" in
            /// some letter case, because that is the filter used to build these objects.
            /// </summary>
            public string DisplayName { get; set; }
            public string UninstallString { get; set; }
            /// <summary>
            /// Holds the Uninstall subkey name. For MSI entries this is the product GUID passed to
            /// msiexec /x; for other entries it is whatever name the subkey has.
            /// </summary>
            public string ProductCode { get; set; }
            /// <summary>
            /// True when UninstallString contains "msiexec" in any letter case. This chooses the
            /// msiexec branch during uninstall.
            /// </summary>
            public bool IsMsiInstall { get; set; }
            /// <summary>
            /// Used only when UninstallString is empty, as the folder in which to look for
            /// uninstall.exe.
            /// </summary>
            public string InstallLocation { get; set; }
        }

        #region TeamViewer service

        /// <summary>
        /// The result comes from ExecuteServiceRestarter with no arguments. It is true only if
        /// ServiceRestarter.exe exists and exits with code 0 within two minutes.
        /// </summary>
        public static bool RestartTeamViewerService()
        {
            Log(LogLevel.Verbose, Properties.Resources.LogRestartTvServiceBegin);
            
            // Use ServiceRestarter.exe to avoid quote mangling during installation
            bool success = ExecuteServiceRestarter(string.Empty, "restart TeamViewer service");

            // This log line is written even when the restart failed; the returned value carries
            // the outcome.
            Log(LogLevel.Verbose, Properties.Resources.LogRestartTvServiceComplete);
            
            return success;
        }

        /// <summary>
        /// Serializes the proxy settings to JSON, XORs them into a uniquely named temp file, and
        /// runs ServiceRestarter.exe with that file and a restart flag. The finally block removes
        /// the file on every path once it has been created.
        /// </summary>
        public static bool UpdateTeamViewerProxyRegistryAndRestart(ProxyFramework.Models.ProxySettings proxySettings)
        {
            Log(LogLevel.Verbose, "Updating TeamViewer proxy registry and restarting service");
            
            // The guard returns false before any file is written or process started, so a null
            // settings object or a blank address never reaches the helper.
            if (proxySettings == null || string.IsNullOrWhiteSpace(proxySettings.ProxyAddress))
            {
                Log(LogLevel.Error, "UpdateTeamViewerProxyRegistryAndRestart called with null/empty proxy settings - aborting to prevent registry modification");
                return false;
            }
            
            // Declared outside the try so the finally block can see it. It stays null if anything
            // fails before the path is built, and then cleanup is skipped.
            string proxyFilePath = null;
            try
            {
                // ProxyType is fixed at 2, and Port is passed as stored. Address "proxy.local"
                // with port 8080 serializes to something like
                // {"ProxyType":2,"ProxyAddress":"proxy.local","Port":8080}.
                var proxyData = new Dictionary<string, object>
                {
                    { "ProxyType", 2 },
                    { "ProxyAddress", proxySettings.ProxyAddress },
                    { "Port", proxySettings.Port }
                };
                
                // Logs only address and port through SecureLogger under the "TeamViewer" category;
                // the JSON itself is not logged.
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose,
                    $"ServiceRestarter will update TeamViewer registry: Proxy_Type=2, ProxyAddress={proxySettings.ProxyAddress}:{proxySettings.Port}",
                    "TeamViewer");
                
                var serializer = new JavaScriptSerializer();
                string jsonContent = serializer.Serialize(proxyData);
                
                byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(jsonContent);
                // The temp file receives the XOR-transformed bytes, not the readable JSON text.
                byte[] encryptedBytes = XorEncrypt(jsonBytes);
                
                // A new GUID in the name gives each call its own file, so overlapping calls do not
                // overwrite each other's settings.
                proxyFilePath = Path.Combine(Path.GetTempPath(), $"tv_proxy_{Guid.NewGuid()}.tmp");
                File.WriteAllBytes(proxyFilePath, encryptedBytes);
                Log(LogLevel.Verbose, $"Created encrypted proxy settings file: {proxyFilePath}");
                
                // The path is quoted because the temp folder can contain spaces, which would
                // otherwise split it into separate arguments.
                string restarterArgs = $"--proxy-file \"{proxyFilePath}\" --restart-teamviewer";
                bool success = ExecuteServiceRestarter(restarterArgs, "update TeamViewer proxy registry and restart");
                
                Log(LogLevel.Verbose, $"UpdateTeamViewerProxyRegistryAndRestart completed: {success}");
                return success;
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed temp write or serialization error, returns
                // false, and the finally block still runs cleanup.
                Log(LogLevel.Error, $"Error creating proxy settings file: {ex.Message} ({ex.GetType()})");
                return false;
            }
            finally
            {
                // Cleanup: delete temp proxy settings file
                if (!string.IsNullOrEmpty(proxyFilePath))
                {
                    // Delete errors are logged and swallowed so they cannot replace the value the
                    // try or catch already returned.
                    try
                    {
                        if (File.Exists(proxyFilePath))
                        {
                            File.Delete(proxyFilePath);
                            Log(LogLevel.Verbose, $"Cleanup: Deleted temp proxy file {proxyFilePath}");
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        Log(LogLevel.Error, $"Cleanup failed: Unable to delete temp file {proxyFilePath}. Error: {cleanupEx.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Execute ServiceRestarter.exe with specified arguments
        /// </summary>
        private static bool ExecuteServiceRestarter(string arguments, string operation)
        {
            // Resolves ServiceRestarter.exe beside the assembly and returns false without starting
            // anything if it is missing. The operation text only shapes log messages.
            try
            {
                string restarterPath = Path.Combine(AssemblyDirectory, "ServiceRestarter.exe");
                if (!File.Exists(restarterPath))
                {
                    Log(LogLevel.Error, string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.LogFailedToFindServiceRestarter, restarterPath));
                    return false;
                }

                // The last argument is minutes: ExecuteProcess waits 60000 × 2 = 120000 ms before
                // treating the helper as timed out.
                return ExecuteProcess(restarterPath, arguments, $"Failed to {operation}", 2);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Error during {operation}: {ex.Message} ({ex.GetType()})");
                return false;
            }
        }

        #endregion

        #region TeamViewer assignment

        /// <summary>
        /// Gathers the API token and any saved Manual or Internet proxy into a parameter
        /// dictionary, then lets ExecuteTeamViewerAssignment pass it to TeamViewerAssigner.exe. It
        /// returns false early when TeamViewer.exe is not in TvInstallDirectory.
        /// </summary>
        public static bool ReAssignTvAssignment()
        {
            Log(LogLevel.Verbose, Properties.Resources.LogTvReassign);

            var proxySettings = ProxyFramework.Helpers.ProxyHelper.GetSavedProxySettings();
            // If the bootstrapper model or engine is null, the token is null, and it is still
            // added to the parameters and serialized as a JSON null.
            string apiToken = ConnectBootstrapper.Model?.Engine?.StringVariables["TVAPITOKEN"];
            string tvExePath = Path.Combine(TvInstallDirectory, "TeamViewer.exe");

            if (!File.Exists(tvExePath))
            {
                Log(LogLevel.Error, Properties.Resources.LogMissTvExe);
                return false;
            }

            Log(LogLevel.Verbose,
                string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.LogTvExeFound,
                    tvExePath));

            // Keys become JSON property names for the assigner. teamViewerPath is not added here;
            // BuildTeamViewerParametersJson adds it.
            var parameters = new Dictionary<string, string>
            {
                { "apiToken", apiToken },
                { "reassign", "true" }
            };

            // Add proxy parameters if proxy is configured
            if (proxySettings != null &&
                (proxySettings.ProxyType == ProxyFramework.Models.ProxyType.Manual || 
                 proxySettings.ProxyType == ProxyFramework.Models.ProxyType.Internet) &&
                !string.IsNullOrWhiteSpace(proxySettings.ProxyAddress))
            {
                // Extract host from proxy address (may include protocol)
                string proxyHost = proxySettings.ProxyAddress;
                if (proxyHost.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    proxyHost = proxyHost.Substring(7);
                }
                else if (proxyHost.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    proxyHost = proxyHost.Substring(8);
                }
                
                parameters.Add("proxyAddress", proxyHost);
                parameters.Add("proxyPort", proxySettings.Port.ToString());
                
                // A password is sent only together with a username; a password without a username
                // is dropped.
                if (!string.IsNullOrWhiteSpace(proxySettings.Username))
                {
                    parameters.Add("proxyUser", proxySettings.Username);
                    
                    if (!string.IsNullOrWhiteSpace(proxySettings.Password))
                    {
                        // The password is UTF-8 encoded and then Base64 encoded, so "pa" becomes
                        // "cGE=". The assigner has to reverse both steps to use it.
                        byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(proxySettings.Password);
                        string base64Password = Convert.ToBase64String(passwordBytes);
                        parameters.Add("proxyPasswordBase64", base64Password);
                    }
                }
                
                // Logs the raw address and port and says whether credentials are present, without
                // their values.
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose,
                    $"TeamViewer assignment will use proxy: {proxySettings.ProxyAddress}:{proxySettings.Port}" +
                    (string.IsNullOrWhiteSpace(proxySettings.Username) ? "" : " with credentials"),
                    "TeamViewer");
            }
            else
            {
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose,
                    "No proxy settings available for TeamViewer assignment",
                    "TeamViewer");
            }

            // The logged command line is a fixed template; no real token or proxy values are
            // placed in it.
            ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose,
                $"Executing TeamViewer assignment command: {tvExePath} assign --api-token [REDACTED] --reassign [PROXY-REDACTED]",
                "TeamViewer");

            // The result is the assigner's outcome from ExecuteTeamViewerAssignment.
            return ExecuteTeamViewerAssignment(tvExePath, parameters);
        }

        /// <summary>
        /// Writes the XOR-transformed parameter JSON to a temp file and runs TeamViewerAssigner.exe
        /// with runas, passing the file path as its only argument. It waits up to two minutes and
        /// returns true only for exit code 0; the inner finally deletes the file.
        /// </summary>
        private static bool ExecuteTeamViewerAssignment(string teamViewerPath, Dictionary<string, string> parameters)
        {
            // Start time for the total and elapsed-time figures in the success and error logs.
            DateTime startTime = DateTime.Now;
            string tempParamsFile = null;
            
            try
            {
                string parametersJson = BuildTeamViewerParametersJson(teamViewerPath, parameters);
                
                byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(parametersJson);
                byte[] encryptedBytes = XorEncrypt(jsonBytes);
                
                tempParamsFile = Path.Combine(Path.GetTempPath(), $"tv_assign_{Guid.NewGuid()}.tmp");
                File.WriteAllBytes(tempParamsFile, encryptedBytes);
                Log(LogLevel.Verbose, $"Created encrypted parameters file: {tempParamsFile}");

                // The inner try starts only after the file is written, so its finally removes the
                // file whether the assigner is missing, fails, or throws.
                try
                {
                    string assignerPath = Path.Combine(AssemblyDirectory, "TeamViewerAssigner.exe");
                    
                    if (!File.Exists(assignerPath))
                    {
                        Log(LogLevel.Error, $"TeamViewerAssigner.exe not found at: {assignerPath}");
                        return false;
                    }
                    
                    Log(LogLevel.Verbose, $"Executing TeamViewerAssigner.exe: {assignerPath}");
                    
                    var processStartTime = DateTime.Now;
                    
                    // Verb "runas" with shell execute asks Windows to start the assigner elevated,
                    // which can show a UAC prompt when the installer is not already elevated.
                    var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = assignerPath,
                        Arguments = $"\"{tempParamsFile}\"",
                        UseShellExecute = true,
                        Verb = "runas",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });

                    // Waits at most 120000 ms. If the assigner is still running, reading ExitCode
                    // throws InvalidOperationException, and the generic catch turns that into
                    // false.
                    process?.WaitForExit(120000);

                    var processTime = DateTime.Now - processStartTime;
                    // A null process produces -1 here, which fails the exit-code check below.
                    int? exitCode = process?.ExitCode ?? -1;
                    
                    Log(LogLevel.Verbose, 
                        $"TeamViewerAssigner.exe completed with exit code: {exitCode} " +
                        $"(Execution time: {processTime.TotalSeconds:F2}s)");

                    // Any exit code other than 0, including -1 for a process that never started,
                    // counts as failure.
                    if (exitCode != 0)
                    {
                        Log(LogLevel.Error, $"TeamViewer reassignment failed. Exit code: {exitCode}");
                        return false;
                    }

                    var totalTime = DateTime.Now - startTime;
                    Log(LogLevel.Verbose, $"TeamViewer assignment completed successfully (Total time: {totalTime.TotalSeconds:F2}s)");
                    return true;
                }
                finally
                {
                    // Ensure temp file is always deleted, even if process fails
                    if (!string.IsNullOrEmpty(tempParamsFile))
                    {
                        try
                        {
                            if (File.Exists(tempParamsFile))
                            {
                                File.Delete(tempParamsFile);
                                Log(LogLevel.Verbose, $"Cleanup: Deleted temp file {tempParamsFile}");
                            }
                            else
                            {
                                Log(LogLevel.Verbose, $"Cleanup: Temp file already removed {tempParamsFile}");
                            }
                        }
                        catch (Exception cleanupEx)
                        {
                            Log(LogLevel.Error, $"Cleanup failed: Unable to delete temp file {tempParamsFile}. Error: {cleanupEx.Message}");
                        }
                    }
                }
            }
            catch (Win32Exception ex)
            {
                // Win32Exception covers start-up failures such as a declined elevation prompt;
                // elapsed time is logged to show how far the attempt got.
                var errorTime = DateTime.Now - startTime;
                Log(LogLevel.Error, 
                    $"Win32Exception during TeamViewer assignment: {ex.Message} " +
                    $"(Time elapsed: {errorTime.TotalSeconds:F2}s)");
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception, including the one from reading ExitCode on a process still
                // running, also ends as false.
                var errorTime = DateTime.Now - startTime;
                Log(LogLevel.Error, 
                    $"Unexpected error during TeamViewer assignment: {ex.Message} " +
                    $"(Time elapsed: {errorTime.TotalSeconds:F2}s)");
                return false;
            }
        }

        /// <summary>
        /// Copies the caller's dictionary so adding teamViewerPath does not modify it. The
        /// initializer uses Add, so an existing "teamViewerPath" key throws ArgumentException,
        /// which the caller's generic catch turns into false.
        /// </summary>
        private static string BuildTeamViewerParametersJson(string teamViewerPath, Dictionary<string, string> parameters)
        {
            var dataToSerialize = new Dictionary<string, string>(parameters)
            {
                { "teamViewerPath", teamViewerPath }
            };
            
            var serializer = new JavaScriptSerializer();
            // The output is a flat JSON object of string values, for example
            // {"reassign":"true","teamViewerPath":"C:\\…\\TeamViewer.exe"} alongside the other
            // keys.
            return serializer.Serialize(dataToSerialize);
        }

        #endregion
        /// <summary>
        /// Sends a GET to the ping endpoint through the saved proxy and returns true only for HTTP
        /// 200. Timeouts, network errors and non-success statuses raised by GetResponseAsync are
        /// caught and yield false, logged at Error level.
        /// </summary>
        public static async Task<bool> IsTeamViewerServerReachableAsync(int timeoutSeconds = 40)
        {
            bool checkResult = false;
            Exception requestException = null;

            try
            {
                // ServicePointManager is process-wide, so this assignment sets TLS 1.2 as the only
                // protocol for later HttpWebRequest calls in the same process too.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TV_PING_API_URI_V1);
                ProxyFramework.Helpers.ProxyHelper.ApplySavedProxyToHttpWebRequest(request);
                // The default of 40 seconds becomes 40000 ms.
                request.Timeout = timeoutSeconds * 1000; // Convert to milliseconds
                request.Method = "GET";
                using HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync();
                checkResult = response.StatusCode == HttpStatusCode.OK;
            }
            catch (Exception ex)
            {
                requestException = ex; // Capture any exceptions that occur during the request
            }

            // Success logs at Verbose and failure at Error, so an unreachable server stands out in
            // the installer log.
            LogLevel logLevel = checkResult ? LogLevel.Verbose : LogLevel.Error;

            if (requestException != null)
            {
                // When the request threw, the exception goes to SecureLogger along with the
                // result, so the failure cause is recorded.
                ConnectBA.Logging.SecureLogger.LogException(logLevel, requestException, "TeamViewer", $"TeamViewer server reachability check result: {checkResult}");
            }
            else
            {
                ConnectBA.Logging.SecureLogger.Log(logLevel, $"TeamViewer server reachability check result: {checkResult}", "TeamViewer");
            }

            return checkResult;
        }

        /// <summary>
        /// Copies every TeamViewer*.log file from the install directory into the temp folder under
        /// a timestamped prefix, then logs the source list and outcome. The first exception stops
        /// copying, but files already copied stay and are listed.
        /// </summary>
        public static void CopyTvLogsToInstallerLogDirectory()
        {
            string result = "Succeeded";
            string tvlogFiles = string.Empty;

            try
            {
                Log(LogLevel.Verbose, Properties.Resources.LogCopyTvLogBegin);
                string tempPath = Path.GetTempPath();
                // The prefix is a fixed word, a 14-digit local timestamp (yyyyMMddHHmmss) and an
                // underscore, so the copied name is that prefix followed by the original file
                // name.
                string prefix = string.Format("OblerelConnect_{0:yyyyMMddHHmmss}_", DateTime.Now);
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                // If the install directory is missing, GetFiles throws and the outcome becomes
                // "Failed:" followed by the message.
                string[] logFiles = Directory.GetFiles(TvInstallDirectory, "TeamViewer*.log");
                foreach (string logFile in logFiles)
                {
                    FileInfo logFileInfo = new FileInfo(logFile);
                    string destinationFilePath = Path.Combine(tempPath, prefix + logFileInfo.Name);
                    // Overwrite is allowed, so running twice within the same second replaces the
                    // earlier copies.
                    File.Copy(logFile, destinationFilePath, true);
                    // Builds a comma-separated list of source paths with a trailing comma, for
                    // example "a.log,b.log,".
                    tvlogFiles += logFile + ",";
                }

            }
            catch (Exception ex)
            {
                result = "Failed:" + ex.Message;
            }
            // Logged in both cases; on failure tvlogFiles holds only the files copied before the
            // exception.
            Log(LogLevel.Verbose, string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.LogCopyTvLogComplete, tvlogFiles, result));
        }

        /// <summary>
        /// The bool result of the full uninstall is discarded, so callers of this method cannot
        /// tell whether it succeeded.
        /// </summary>
        public static void UninstallTeamViewer()
        {
            // Delegate to the comprehensive uninstall implementation.
            Log(LogLevel.Standard, "UninstallTeamViewer: Delegating to UninstallAllTeamViewerInstallations for comprehensive cleanup...");
            UninstallAllTeamViewerInstallations();
        }

        /// <summary>
        /// Finds ALL installed TeamViewer variants in the registry (not just the first match).
        /// Searches both Registry32 and Registry64 views.
        /// </summary>
        /// <returns>List of TeamViewerInstallation objects for each found installation.</returns>
        public static List<TeamViewerInstallation> FindAllTeamViewerInstallations()
        {
            // Entries are unique by subkey name across both registry views.
            var installations = new List<TeamViewerInstallation>();
            
            Log(LogLevel.Standard, "FindAllTeamViewerInstallations: Searching for all TeamViewer variants...");
            
            // Search both Registry32 and Registry64 views to catch all installations
            RegistryView[] views = { RegistryView.Registry32, RegistryView.Registry64 };
            
            // Both views are read because 32-bit and 64-bit uninstall entries live in different
            // places on a 64-bit OS. On a 32-bit OS both views resolve to the same data, and the
            // duplicate check collapses the repeats.
            foreach (RegistryView view in views)
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey uninstallRegKey = baseKey.OpenSubKey(UNINSTALL_BRANCH, false))
                    {
                        // A missing Uninstall branch in one view skips only that view.
                        if (uninstallRegKey == null)
                        {
                            Log(LogLevel.Verbose, $"FindAllTeamViewerInstallations: Uninstall branch not found for {view}");
                            continue;
                        }
                        
                        // Each subkey is read inside its own try, so one unreadable entry does not
                        // stop the scan.
                        foreach (string subKeyName in uninstallRegKey.GetSubKeyNames())
                        {
                            try
                            {
                                using (RegistryKey tvSoftwareKey = uninstallRegKey.OpenSubKey(subKeyName, false))
                                {
                                    if (tvSoftwareKey == null) continue;
                                    
                                    // A missing or blank DisplayName skips the subkey, because the
                                    // name is the only match criterion.
                                    string displayName = tvSoftwareKey.GetValue("DisplayName")?.ToString()?.Trim();
                                    if (string.IsNullOrEmpty(displayName)) continue;
                                    
                                    // Match any TeamViewer installation (case-insensitive)
                                    if (displayName.IndexOf("TeamViewer", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        // Any DisplayName containing "TeamViewer" in any letter
                                        // case reaches here, so entries such as "TeamViewer Host"
                                        // and "TeamViewer 15" are both collected.
                                        string uninstallString = tvSoftwareKey.GetValue("UninstallString")?.ToString()?.Trim();
                                        string installLocation = tvSoftwareKey.GetValue("InstallLocation")?.ToString()?.Trim();
                                        
                                        // Check if this is an MSI install
                                        bool isMsi = !string.IsNullOrEmpty(uninstallString) && 
                                                     uninstallString.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0;
                                        
                                        // The subkey name becomes ProductCode whether or not the
                                        // entry is an MSI install.
                                        var installation = new TeamViewerInstallation
                                        {
                                            DisplayName = displayName,
                                            UninstallString = uninstallString,
                                            ProductCode = subKeyName, // The subkey IS the product code/GUID for MSI
                                            IsMsiInstall = isMsi,
                                            InstallLocation = installLocation
                                        };
                                        
                                        // Avoid duplicates (same product code from different views)
                                        if (!installations.Exists(i => i.ProductCode == installation.ProductCode))
                                        {
                                            // Registry32 is scanned first, so when both views hold
                                            // the same subkey name, the 32-bit entry's values are
                                            // kept.
                                            installations.Add(installation);
                                            Log(LogLevel.Standard, 
                                                $"FindAllTeamViewerInstallations: Found '{displayName}' (ProductCode: {subKeyName}, IsMsi: {isMsi}, View: {view})");
                                        }
                                    }
                                }
                            }
                            catch (Exception subEx)
                            {
                                Log(LogLevel.Verbose, $"FindAllTeamViewerInstallations: Error reading subkey {subKeyName}: {subEx.Message}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure opening one view is logged, and the other view is still searched.
                    Log(LogLevel.Error, $"FindAllTeamViewerInstallations: Error accessing registry ({view}): {ex.Message}");
                }
            }
            
            Log(LogLevel.Standard, $"FindAllTeamViewerInstallations: Found {installations.Count} TeamViewer installation(s)");
            // The list is empty, never null, when nothing matches.
            return installations;
        }

        /// <summary>
        /// Comprehensively uninstalls ALL TeamViewer variants found on the system.
        /// This method:
        /// 1. Kills all TeamViewer processes
        /// 2. Removes standard installations (MSI or EXE-based)
        /// 3. Falls back to the legacy uninstall.exe path and verifies removal
        /// </summary>
        /// <returns>True if no errors occurred and TeamViewer is no longer detected; otherwise false.</returns>
        public static bool UninstallAllTeamViewerInstallations()
        {
            // Runs phases in order: kill processes, uninstall each found entry, run the legacy
            // uninstaller if TeamViewer is still detected, then verify. It returns true only when
            // no step failed and IsTeamViewerInstalled is false at the end.
            Log(LogLevel.Standard, "UninstallAllTeamViewerInstallations: Starting comprehensive TeamViewer uninstall...");
            
            // Set by any failed entry uninstall, exception, fallback exception or a final positive
            // detection. It is never reset once set.
            bool hasErrors = false;
            
            // ========================================
            // PHASE 1: Kill ALL TeamViewer processes
            // ========================================
            Log(LogLevel.Standard, "UninstallAllTeamViewerInstallations: Killing all TeamViewer processes...");
            try
            {
                // GetProcessesByName takes names without the .exe extension.
                string[] processNames = { "TeamViewer", "TeamViewer_Service", "tv_w32", "tv_x64", "TeamViewer_Desktop" };
                int killedCount = 0;
                
                foreach (string procName in processNames)
                {
                    try
                    {
                        Process[] processes = Process.GetProcessesByName(procName);
                        foreach (Process proc in processes)
                        {
                            try
                            {
                                Log(LogLevel.Verbose, $"UninstallAllTeamViewerInstallations: Killing process '{procName}' (PID: {proc.Id})");
                                // Kill is followed by up to 5 seconds of waiting. The process is
                                // counted once Kill returns without throwing, whether or not it
                                // has exited by then.
                                proc.Kill();
                                proc.WaitForExit(5000);
                                killedCount++;
                            }
                            catch (Exception killEx)
                            {
                                Log(LogLevel.Error, $"UninstallAllTeamViewerInstallations: Failed to kill process {procName} (PID: {proc.Id}): {killEx.Message}");
                            }
                            finally
                            {
                                // Each Process object is disposed even when killing it failed.
                                proc.Dispose();
                            }
                        }
                    }
                    catch (Exception procEx)
                    {
                        Log(LogLevel.Verbose, $"UninstallAllTeamViewerInstallations: Error getting processes '{procName}': {procEx.Message}");
                    }
                }
                
                Log(LogLevel.Standard, $"UninstallAllTeamViewerInstallations: Killed {killedCount} TeamViewer process(es)");
                
                // Allow handles to release
                if (killedCount > 0)
                {
                    // The 2-second pause runs only if at least one process was killed, giving file
                    // handles time to close before the uninstallers start.
                    Thread.Sleep(2000);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"UninstallAllTeamViewerInstallations: Error during process termination phase: {ex.Message}");
            }
            
            // ========================================
            // PHASE 2: Find and uninstall ALL installations
            // ========================================
            var installations = FindAllTeamViewerInstallations();
            
            // With no Uninstall entries the method returns true at once, without phase 3 or the
            // IsTeamViewerInstalled verification.
            if (installations.Count == 0)
            {
                Log(LogLevel.Standard, "UninstallAllTeamViewerInstallations: No TeamViewer installations found. Nothing to uninstall.");
                // This is not an error - might have been previously uninstalled
                return true;
            }
            
            foreach (var installation in installations)
            {
                Log(LogLevel.Standard, $"UninstallAllTeamViewerInstallations: Uninstalling '{installation.DisplayName}'...");
                
                try
                {
                    bool success = false;
                    
                    // The branches are tried in order: msiexec with the product code, then the
                    // parsed UninstallString, then uninstall.exe under InstallLocation. If none
                    // applies, success stays false.
                    if (installation.IsMsiInstall && !string.IsNullOrEmpty(installation.ProductCode))
                    {
                        // MSI-based uninstall
                        Log(LogLevel.Verbose, $"UninstallAllTeamViewerInstallations: Using MSI uninstall for '{installation.DisplayName}' (ProductCode: {installation.ProductCode})");
                        
                        // /x removes the product, /qn runs it without UI, and /norestart prevents
                        // a reboot. The subkey name is used as the product code.
                        success = ExecuteUninstallProcess(
                            "msiexec.exe",
                            $"/x {installation.ProductCode} /qn /norestart",
                            timeoutMs: 120000); // 2 minutes for MSI
                    }
                    else if (!string.IsNullOrEmpty(installation.UninstallString))
                    {
                        // EXE-based uninstall
                        Log(LogLevel.Verbose, $"UninstallAllTeamViewerInstallations: Using EXE uninstall for '{installation.DisplayName}' (UninstallString: {installation.UninstallString})");
                        
                        // Parse UninstallString - it may contain the EXE path and arguments
                        ParseUninstallString(installation.UninstallString, out string exePath, out string arguments);
                        
                        // Ensure we have the /S flag for silent uninstall
                        if (string.IsNullOrEmpty(arguments) || arguments.IndexOf("/S", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // Adds the silent switch when absent: "" becomes "/S", and "/X"
                            // becomes "/X /S". The check is a substring match, so arguments such
                            // as "/SILENT" already count as containing it.
                            arguments = (arguments + " /S").Trim();
                        }
                        
                        // A parsed path that does not exist only logs an error, leaving success
                        // false and hasErrors set.
                        if (File.Exists(exePath))
                        {
                            success = ExecuteUninstallProcess(exePath, arguments, timeoutMs: 120000);
                        }
                        else
                        {
                            Log(LogLevel.Error, $"UninstallAllTeamViewerInstallations: Uninstall executable not found: {exePath}");
                        }
                    }
                    else if (!string.IsNullOrEmpty(installation.InstallLocation))
                    {
                        // No UninstallString - try uninstall.exe from install location
                        string uninstallExe = Path.Combine(installation.InstallLocation, "uninstall.exe");
                        if (File.Exists(uninstallExe))
                        {
                            Log(LogLevel.Verbose, $"UninstallAllTeamViewerInstallations: Using uninstall.exe from install location for '{installation.DisplayName}'");
                            success = ExecuteUninstallProcess(uninstallExe, "/S", timeoutMs: 120000);
                        }
                        else
                        {
                            Log(LogLevel.Error, $"UninstallAllTeamViewerInstallations: No uninstall method available for '{installation.DisplayName}'");
                        }
                    }
                    else
                    {
                        Log(LogLevel.Error, $"UninstallAllTeamViewerInstallations: No uninstall method available for '{installation.DisplayName}'");
                    }
                    
                    // Success follows ExecuteUninstallProcess, which also accepts exit codes 3010
                    // and 1605.
                    if (success)
                    {
                        Log(LogLevel.Standard, $"UninstallAllTeamViewerInstallations: Successfully uninstalled '{installation.DisplayName}'");
                    }
                    else
                    {
                        Log(LogLevel.Error, $"UninstallAllTeamViewerInstallations: Failed to uninstall '{installation.DisplayName}'");
                        hasErrors = true;
                    }
                    
                    // Allow registry to update between uninstalls
                    Thread.Sleep(1000);
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Error, $"UninstallAllTeamViewerInstallations: Exception uninstalling '{installation.DisplayName}': {ex.Message}");
                    hasErrors = true;
                }
            }
            
            // ========================================
            // PHASE 3: Legacy fallback - try old uninstall.exe path if exists
            // ========================================
            if (File.Exists(TeamViewerUninstallExePath) && IsTeamViewerInstalled())
            {
                // This runs only when the fixed uninstall.exe exists and the TeamViewer key still
                // reports an installation after phase 2.
                Log(LogLevel.Standard, $"UninstallAllTeamViewerInstallations: Fallback - trying standard TeamViewer uninstall.exe path...");
                try
                {
                    // The return value is not used; the verification below decides the outcome,
                    // with a 60-second limit here instead of two minutes.
                    ExecuteUninstallProcess(TeamViewerUninstallExePath, "/S", timeoutMs: 60000);
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Error, $"UninstallAllTeamViewerInstallations: Fallback uninstall failed: {ex.Message}");
                    hasErrors = true;
                }
            }
            
            // ========================================
            // VERIFICATION: Re-check if TeamViewer is still present
            // ========================================
            if (IsTeamViewerInstalled())
            {
                // Verification reads the TeamViewer key, not the Uninstall entries, so leftover
                // InstallationRev or post-13 Version values still count as installed.
                Log(LogLevel.Error, "UninstallAllTeamViewerInstallations: TeamViewer is still detected after uninstall attempts");
                hasErrors = true;
            }
            else
            {
                Log(LogLevel.Standard, "UninstallAllTeamViewerInstallations: Verification complete - no TeamViewer installations detected");
            }
            
            Log(LogLevel.Standard, $"UninstallAllTeamViewerInstallations: Completed with {(hasErrors ? "errors" : "success")}");
            // True only when no errors were recorded.
            return !hasErrors;
        }

        /// <summary>
        /// Parses an uninstall string to extract the executable path and arguments.
        /// </summary>
        /// <param name="uninstallString">Raw UninstallString from registry</param>
        /// <param name="exePath">Extracted executable path</param>
        /// <param name="arguments">Extracted arguments</param>
        private static void ParseUninstallString(string uninstallString, out string exePath, out string arguments)
        {
            // Empty or null input yields two empty strings, and the caller's File.Exists("") check
            // then fails.
            if (string.IsNullOrEmpty(uninstallString))
            {
                exePath = string.Empty;
                arguments = string.Empty;
                return;
            }
            
            // Trim whitespace
            uninstallString = uninstallString.Trim();
            
            // Handle quoted paths like "C:\path\uninstall.exe" /S
            if (uninstallString.StartsWith("\""))
            {
                int closeQuote = uninstallString.IndexOf('"', 1);
                if (closeQuote > 0)
                {
                    exePath = uninstallString.Substring(1, closeQuote - 1);
                    // A closing quote as the last character leaves arguments empty instead of
                    // calling Substring past the end.
                    arguments = closeQuote < uninstallString.Length - 1 
                        ? uninstallString.Substring(closeQuote + 1).Trim() 
                        : string.Empty;
                }
                else
                {
                    // Without a closing quote the whole string, leading quote included, becomes
                    // exePath, and the caller's File.Exists check then fails.
                    exePath = uninstallString;
                    arguments = string.Empty;
                }
            }
            else
            {
                // Unquoted path - find first space for arguments
                int firstSpace = uninstallString.IndexOf(' ');
                if (firstSpace > 0)
                {
                    exePath = uninstallString.Substring(0, firstSpace);
                    arguments = uninstallString.Substring(firstSpace + 1).Trim();
                }
                else
                {
                    exePath = uninstallString;
                    arguments = string.Empty;
                }
            }
        }

        /// <summary>
        /// Checks if the current process is running with administrator privileges.
        /// </summary>
        private static bool IsProcessElevated()
        {
            // Any failure while reading the token returns false, which makes
            // ExecuteUninstallProcess request elevation through runas.
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Executes an uninstall process and waits for completion.
        /// If the process is already elevated, uses CreateNoWindow approach for better WiX bootstrapper compatibility.
        /// If not elevated, requests UAC elevation via ShellExecute.
        /// </summary>
        private static bool ExecuteUninstallProcess(string fileName, string arguments, int timeoutMs)
        {
            // Returns true for exit codes 0, 3010 and 1605. A timeout, a null process, a declined
            // UAC prompt or any exception returns false, and a timed-out process is killed on a
            // best-effort basis.
            try
            {
                bool isElevated = IsProcessElevated();
                Log(LogLevel.Verbose, $"ExecuteUninstallProcess: Starting '{fileName}' with arguments '{arguments}' (elevated={isElevated})");
                
                ProcessStartInfo psi;
                
                // When already elevated, the uninstaller starts directly without the shell and
                // with no window, so no UAC prompt is involved.
                if (isElevated)
                {
                    // Already elevated - use hidden window approach (better for WiX and auto-pilot)
                    // This method doesn't trigger UAC prompts even if some edge case causes re-elevation
                    psi = new ProcessStartInfo(fileName, arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                }
                else
                {
                    // Not elevated - request UAC elevation
                    Log(LogLevel.Verbose, "ExecuteUninstallProcess: Process is not elevated. Requesting elevation via UAC.");
                    // Shell execute with "runas" is the only way here to ask for elevation, and
                    // the user may decline it.
                    psi = new ProcessStartInfo(fileName, arguments)
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                }
                
                using (var process = Process.Start(psi))
                {
                    // Process.Start can return null when no new process is started for the
                    // request.
                    if (process == null)
                    {
                        Log(LogLevel.Error, "ExecuteUninstallProcess: Failed to start process");
                        return false;
                    }
                    
                    // On timeout the kill attempt ignores its own errors, and false is returned
                    // whether or not the kill worked.
                    if (!process.WaitForExit(timeoutMs))
                    {
                        Log(LogLevel.Error, $"ExecuteUninstallProcess: Process timed out after {timeoutMs}ms");
                        try { process.Kill(); } catch { }
                        return false;
                    }
                    
                    int exitCode = process.ExitCode;
                    Log(LogLevel.Verbose, $"ExecuteUninstallProcess: Process completed with exit code {exitCode}");
                    
                    // 0 = success, 3010 = success but reboot required, 1605 = product not installed
                    return exitCode == 0 || exitCode == 3010 || exitCode == 1605;
                }
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // User cancelled UAC prompt
                Log(LogLevel.Error, "ExecuteUninstallProcess: User declined UAC elevation prompt. Cannot uninstall TeamViewer without admin rights.");
                return false;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"ExecuteUninstallProcess: Exception - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Starts the program elevated through the shell and waits up to 20000 ms. Neither the wait
        /// result nor the exit code is checked.
        /// </summary>
        private static void ProcessRunAs(string fileName, string arguments)
        {
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Verb = "runas"
            };

            using var process = Process.Start(psi);
            process.WaitForExit(20000);
        }

        /// <summary>
        /// Tries the default registry view first, which depends on process bitness, and then the
        /// explicit 64-bit view. It returns the first Version found, trimmed but not padded, or
        /// null when neither view has one.
        /// </summary>
        public static string GetInstalledTeamViewerVersion()
        {   
            using RegistryKey tvKey = Registry.LocalMachine.OpenSubKey(TEAMVIEWER_BRANCH, false);
            if (tvKey?.GetValue("Version") != null)
            {
                return tvKey?.GetValue("Version")?.ToString().Trim();
            }

            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey tv64BitKey = baseKey.OpenSubKey(TEAMVIEWER_BRANCH, false);
            if (tv64BitKey?.GetValue("Version") != null)
            {
                return tv64BitKey?.GetValue("Version")?.ToString().Trim();
            }
            return null;
        }

        /// <summary>
        /// Requires a key with a Version value; CheckTeamViewerInstalled guarantees this before
        /// calling. A version with no digits makes the Version constructor throw.
        /// </summary>
        private static bool IsNewerThanTeamViewerRegistryLegacyVersion(RegistryKey key)
        {
            var installedVersion = new Version(FormatVersionNumber(key?.GetValue("Version")?.ToString().Trim()));

            return installedVersion.Major > TeamViewerRegistryLegacyVersion;
        }

        /// <summary>
        /// Helper function to ensure version string has all 4 numbers needed for proper comparison
        /// </summary>
        /// <param name="version">Version you would like to format</param>
        /// <returns>Version formatted to include zeros</returns>
        public static string FormatVersionNumber(string version)
        {
            var match = Regex.Match(version, @"(\d+\.){0,3}\d+");
            if (match.Success)
            {
                string extractedVersion = match.Value;
                if (!Regex.Match(extractedVersion, @"(\d+\.){3}\d+").Success)
                {
                    extractedVersion += ".0";
                }
                return extractedVersion;
            }
            else
            {
                // Input with no digits is returned unchanged, so a later new Version call on it
                // throws FormatException.
                return version;
            }
        }

        /// <summary>
        /// Checks the default view first and falls back to the 64-bit view only when the first
        /// check is false, so one positive view is enough.
        /// </summary>
        public static bool IsTeamViewerInstalled()
        {
            bool result = false;

            using (RegistryKey tvKey = Registry.LocalMachine.OpenSubKey(TEAMVIEWER_BRANCH, false))
            {
                result = CheckTeamViewerInstalled(tvKey);
            }

            if (!result)
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey tv64BitKey = baseKey.OpenSubKey(TEAMVIEWER_BRANCH, false);
                result = CheckTeamViewerInstalled(tv64BitKey);
            }
            return result;
        }

        /// <summary>
        /// Returns false when TeamViewer is absent, or when this product is installed and the
        /// TeamViewer install carries the owning-company prefix. Otherwise, any parsable installed
        /// version is either at least the target or below it, so the result is true; only a missing
        /// Version value leads to false.
        /// </summary>
        public static bool CheckOtherOrTeamViewerInstalled(bool isOblerelConnectInstalled)
        {
            try
            {
                if (!IsTeamViewerInstalled()) return false;
                // Both checks run before the ownership exit, so their version log lines appear
                // even when that exit is taken.
                var isHigherVersionInstalled = IsInstalledTeamViewerHigherVersion();
                var isInstalledTvOwnedByUs = IsInstalledTeamViewerOwnedByUs();
                if (isOblerelConnectInstalled && isInstalledTvOwnedByUs) return false;
                if (isHigherVersionInstalled || IsLowerTeamViewerInstalled(isOblerelConnectInstalled)) return true;
                return false;
            }
            catch (System.Security.SecurityException)
            {
                // Only SecurityException is caught here; a FormatException from
                // IsLowerTeamViewerInstalled propagates to the caller.
                return false;
            }
        }

        /// <summary>
        /// True when the installed version, padded by FormatVersionNumber, is below
        /// TeamViewerVersion; false when no version is found. The bool parameter does not affect
        /// the result.
        /// </summary>
        public static bool IsLowerTeamViewerInstalled(bool isOblerelConnectInstalled)
        {
            try
            {
                var installedVersionString = GetInstalledTeamViewerVersion();
                if (installedVersionString != null)
                {
                    // An unparsable version throws FormatException, which this method's
                    // SecurityException-only catch does not handle.
                    Version installedVersion = new Version(FormatVersionNumber(installedVersionString));
                    Version versionToInstall = new Version(TeamViewerVersion);
                    if (installedVersion != null && installedVersion < versionToInstall)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }

        }

        /// <summary>
        /// Scans only the default-view Uninstall branch for the first entry whose DisplayName is
        /// exactly "TeamViewer Host" or "TeamViewer 13 Host" and whose Publisher is exactly
        /// "TeamViewer". Both comparisons are case-sensitive.
        /// </summary>
        public static string FindTeamViewerRegistryValue(string valueToRetrieve)
        {
            const string displayName = "TeamViewer Host";
            const string publisherToMatch = "TeamViewer";
            const string displayName13 = "TeamViewer 13 Host";
            using (RegistryKey uninstallRegKey = Registry.LocalMachine.OpenSubKey(UNINSTALL_BRANCH, false))
            {
                if (uninstallRegKey == null)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Registry key not found.");
                    return null;
                }

                foreach (string subKeyName in uninstallRegKey.GetSubKeyNames())
                {
                    using RegistryKey tvSoftwareKey = uninstallRegKey.OpenSubKey(subKeyName, false);
                    if (tvSoftwareKey == null) continue;
                    // Entries without a DisplayName are skipped before any logging.
                    string displayNameValue = tvSoftwareKey.GetValue("DisplayName")?.ToString().Trim();
                    if (string.IsNullOrEmpty(displayNameValue)) continue; ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Debug, $"DisplayName: {displayNameValue}");
                    if (displayNameValue == displayName || displayNameValue == displayName13)
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"displayNameValue '{displayNameValue}' for TeamViewer.");
                        string publisherValue = tvSoftwareKey.GetValue("Publisher")?.ToString().Trim(); ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Debug, $"Publisher: {publisherValue}");
                        if (publisherValue == publisherToMatch)
                        {
                            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Debug, $"subKeyName: {subKeyName}");
                            // "subKeyName" in any letter case returns the subkey name itself. Any
                            // other name returns that value; if the first matching entry lacks it,
                            // null is returned without checking later entries.
                            string result = valueToRetrieve.Equals("subKeyName", StringComparison.OrdinalIgnoreCase) ? subKeyName : tvSoftwareKey.GetValue(valueToRetrieve)?.ToString().Trim();
                            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Debug, $"{valueToRetrieve}: {result}");
                            return result;
                        }
                    }
                }
            }
            // Reached only when no subkey matched both the name and the publisher.
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Value '{valueToRetrieve}' not found for TeamViewer.");
            return null;
        }

        /// <summary>
        /// Returns the matching Uninstall subkey name, which for an MSI entry is its product code.
        /// </summary>
        public static string FindTeamViewerInstaller()
        {
            return FindTeamViewerRegistryValue("subKeyName");
        }

        /// <summary>
        /// Returns the InstallSource value of the matching entry, or null.
        /// </summary>
        public static string FindTeamViewerInstallSource()
        {
            return FindTeamViewerRegistryValue("InstallSource");
        }

        private static bool IsInstalledTeamViewerHigherVersion(bool trueHigherVersion = false)
        {
            try
            {
                var installedVersionString = GetInstalledTeamViewerVersion();
                if (installedVersionString != null)
                {
                    Version installedVersion = new Version(FormatVersionNumber(installedVersionString));
                    Version versionToInstall = new Version(TeamViewerVersion);
                    Log(LogLevel.Verbose, $"Installed TeamViewer Version: {installedVersion}");
                    Log(LogLevel.Verbose, $"TeamViewer Version to Install: {versionToInstall}");
                    return trueHigherVersion ? installedVersion > versionToInstall : installedVersion >= versionToInstall;
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged and reported as false, the same result as a missing
                // version.
                Log(LogLevel.Error, "Exception occurred while comparing versions: " + ex.Message);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Reads OwningManagerCompanyName and checks whether it starts with the fixed publisher
        /// prefix, ignoring case. If the default view has the value, its answer is final even when
        /// false; the 64-bit view is read only when the default view lacks it.
        /// </summary>
        public static bool IsInstalledTeamViewerOwnedByUs()
        {
            const string owningCompanyNameValue = "OwningManagerCompanyName";
            const string publisherName = "Oblerel";
            using (RegistryKey tvKey = Registry.LocalMachine.OpenSubKey(TEAMVIEWER_BRANCH, false))
            {
                if (tvKey?.GetValue(owningCompanyNameValue) != null)
                {
                    string owningCompanyName = tvKey?.GetValue(owningCompanyNameValue)?.ToString().Trim(); ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Debug, $"OwningManagerCompanyName (default): {owningCompanyName}");
                    // The value has already been checked for non-null above, so owningCompanyName
                    // here comes from a present registry value.
                    return owningCompanyName.StartsWith(publisherName, StringComparison.OrdinalIgnoreCase);
                }
            }

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey tv64BitKey = baseKey.OpenSubKey(TEAMVIEWER_BRANCH, false))
            {
                if (tv64BitKey?.GetValue(owningCompanyNameValue) != null)
                {
                    string owningCompanyName = tv64BitKey?.GetValue(owningCompanyNameValue)?.ToString().Trim(); ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Debug, $"OwningManagerCompanyName (x64): {owningCompanyName}");
                    return owningCompanyName.StartsWith(publisherName, StringComparison.OrdinalIgnoreCase);
                }
            }
            // False when neither view has the value, treating an unmarked installation as not
            // owned.
            return false;
        }

        private static bool CheckTeamViewerInstalled(RegistryKey key)
        {
            // A null key gives false. InstallationRev alone counts as installed; otherwise a
            // Version value must exist and have a major version above 13.
            return key?.GetValue("InstallationRev") != null || 
                   (key?.GetValue("Version") != null && IsNewerThanTeamViewerRegistryLegacyVersion(key));
        }
        private static void Log(LogLevel logLevel, string message)
        {
            // When the bootstrapper model or engine is null, messages are dropped without error.
            ConnectBootstrapper.Model?.Engine?.Log(logLevel, message);
        }
        /// <summary>
        /// Starts the program elevated through the shell and waits up to timeOutInMin minutes. It
        /// returns true only when a process started and exited with code 0; every failure path, a
        /// null process included, is logged and returns false.
        /// </summary>
        private static bool ExecuteProcess(string fileName, string arguments, string errorMessage, int timeOutInMin = 1)
        {
            try
            {
                using Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                });

                // With timeOutInMin = 2 the wait is 60000 × 2 = 120000 ms. A timed-out process is
                // left running.
                if (process != null && !process.WaitForExit(60000 * timeOutInMin))
                {
                    Log(LogLevel.Error, $"{errorMessage} Timed out after {timeOutInMin} min.");
                    return false;
                }

                if (process?.ExitCode != 0)
                {
                    // The exit code is logged together with the caller's message so the failing
                    // operation can be told apart.
                    Log(LogLevel.Error, $"{errorMessage} Exit code: {process.ExitCode}");
                    return false;
                }

                return true;
            }
            catch (Win32Exception ex)
            {
                Log(LogLevel.Error, "Win32Exception: " + ex.Message);
                return false;
            }
            catch (InvalidOperationException ex)
            {
                Log(LogLevel.Error, "InvalidOperationException: " + ex.Message);
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                Log(LogLevel.Error, "UnauthorizedAccessException: " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "General Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Converts text to the comma-separated byte list that .reg files use for hex(1) string
        /// values: "A" becomes "41,00," and then the terminator.
        /// </summary>
        public static string ToHex1(string input)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in input)
            {

                // hex(1) holds UTF-16LE: the low byte, then the high byte.
                sb.AppendFormat("{0:x2},{1:x2},", c & 0xFF, c >> 8);
            }
            // Appends the two-byte UTF-16 null terminator, so "A" ends as "41,00,00,00" and an
            // empty string as "00,00".
            sb.Append("00,00");

            return sb.ToString();
        }

        /// <summary>
        /// Copies the input .reg file line by line, notes which proxy values already exist under
        /// the HKLM TeamViewer section, and inserts only the missing ones right after that section
        /// header. Existing values are kept unchanged, and the result is written as UTF-16.
        /// </summary>
        public static void AddProxyDetailsToTvoptReg(string inputRegPath, string outputRegPath, string proxyType, string proxyIpPort, string proxyUsername, string proxyPassword)
        {
            // Read the existing .reg file
            var lines = File.ReadAllLines(inputRegPath);
            // Every input line is kept, so the output is the input plus any inserted entries.
            var modifiedLines = new StringBuilder();

            bool isInSection = false;
            bool hasProxyType = false;
            bool hasProxyIp = false;
            bool hasProxyUsername = false;
            bool hasProxyPassword = false;

            foreach (var line in lines)
            {
                modifiedLines.AppendLine(line);

                // The section starts only on an exact header match after trimming; other letter
                // cases or spellings are not recognized.
                if (line.Trim() == @"[HKEY_LOCAL_MACHINE\SOFTWARE\TeamViewer]")
                {
                    isInSection = true;
                }
                else if (line.StartsWith("[") & isInSection)
                {
                    // Any later line starting with "[" ends the section, so proxy values under
                    // other keys are not counted.
                    isInSection = false;
                }

                if (isInSection)
                {
                    // Value names are matched with their quotes at the start of the trimmed line,
                    // so "Proxy_Type" is not confused with a longer name that only begins with it.
                    if (line.Trim().StartsWith("\"Proxy_Type\""))
                    {
                        hasProxyType = true;
                    }
                    if (line.Trim().StartsWith("\"Proxy_IP\""))
                    {
                        hasProxyIp = true;
                    }
                    if (line.Trim().StartsWith("\"ProxyUsername\""))
                    {
                        hasProxyUsername = true;
                    }
                    if (line.Trim().StartsWith("\"ProxyPassword\""))
                    {
                        hasProxyPassword = true;
                    }
                }
            }

            // Prepare new entries to add
            var newEntries = new StringBuilder();
            if (!hasProxyType)
            {
                // proxyType must be an integer string, or int.Parse throws: "2" becomes
                // dword:00000002.
                newEntries.AppendLine($"\"Proxy_Type\"=dword:{int.Parse(proxyType):x8}");
            }
            if (!hasProxyIp)
            {
                // Proxy_IP is added whenever it is missing, even for an empty string, which
                // encodes as just the "00,00" terminator.
                newEntries.AppendLine($"\"Proxy_IP\"=hex(1):" + ToHex1(proxyIpPort));
            }
            // Username and password entries are added only when a non-empty value is given.
            if (!hasProxyUsername && !string.IsNullOrEmpty(proxyUsername))
            {
                newEntries.AppendLine($"\"ProxyUsername\"=hex(1):" + ToHex1(proxyUsername));
            }
            if (!hasProxyPassword && !string.IsNullOrEmpty(proxyPassword))
            {
                newEntries.AppendLine($"\"ProxyPassword\"=hex(1):" + ToHex1(proxyPassword));
            }

            // Ensure new entries are added right after the [HKEY_LOCAL_MACHINE\SOFTWARE\TeamViewer] line
            var finalContent = modifiedLines.ToString();
            if (newEntries.Length > 0)
            {
                // If the header text is not found, the new entries are not inserted and the copy
                // is written without them.
                int insertPosition = finalContent.IndexOf(@"[HKEY_LOCAL_MACHINE\SOFTWARE\TeamViewer]");
                if (insertPosition != -1)
                {
                    // Adding 1 moves past the '\n' that AppendLine placed after the header, so the
                    // entries start on the next line.
                    int lineEndPosition = finalContent.IndexOf('\n', insertPosition) + 1; // Position after the section header line
                    finalContent = finalContent.Insert(lineEndPosition, newEntries.ToString());
                }
            }

            // Write the modified content to a new file
            File.WriteAllText(outputRegPath, finalContent, Encoding.Unicode);
        }
    }
}
