using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ConnectBA.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Security.Principal;
using ConnectBA.Logging;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Net.NetworkInformation;

namespace ConnectBA
{
    /// <summary>
    /// ViewModel for the Installation page that handles component selection and enrollment
    /// Manages the installation state, user choices, and enrollment communication
    /// </summary>
    public partial class InstallationViewModel : PropertyNotifyBase, IDisposable
    {
        #region Methods

        #region Component Installation Methods

        /// <summary>
        /// Updates component checkbox states based on installation status
        /// Manages IsRDSChoosed, IsSyncClientChoosed, IsRDSEnabled, and IsSyncClientEnabled properties
        /// Assumes both RDS and SyncClient are selected by default, meaning both will be installed
        /// </summary>
        private void UpdateComponentCheckBox()
        {
            // Change notifications are suppressed while the flags are set, so bindings do not see
            // intermediate combinations. A single notification for all six properties is raised at
            // the end.
            using (SuppressPropertyChanges())
            {
                // Initial installation manages the default selection state of checkboxes
                if (!_isOnModifying)
                {
                    // Default behavior: if no environment variables, select all by default assuming both are not installed
                    if (AllowComponentView)
                    {
                        IsRDSChoosed = true;
                        // SyncClient is preselected only when data collection is supported. RDS is
                        // always preselected on first install.
                        IsSyncClientChoosed = IsDataCollectionSupported;
                    }
                    else
                    {
                        IsRDSChoosed = true;
                        IsSyncClientChoosed = false;
                    }
                    
                    // DataSyncOnly: RDS is always toggled to OFF at preselection time.
                    if (IsDataSyncOnlyMode)
                    {
                        // DataSyncOnly preselection runs after the defaults, so it overrides the
                        // IsRDSChoosed value set just above.
                        ApplyDataSyncOnlyRDSState(isDataSyncOnlyEnabled: true, isModifyMode: false);
                    }
                }

                // If the bundle was modified, manages the default selection state of checkboxes
                else
                {
                    #region check for default selection state
                    // Check if respective install state variables are already installed
                    // If not installed, select all by default
                    if (AllowComponentView)
                    {
                        // On modify, each checkbox reflects whether that component is already
                        // installed, so the checkboxes start at the current state.
                        IsRDSChoosed = IsOblerelConnectTeamViewerInstalled();
                        IsSyncClientChoosed = IsOblerelConnectSyncClientInstalled();
                    }
                    
                    // Set if the components installed, that means its not editable
                    if (IsRDSChoosed)
                    {
                        // An installed component's box is locked. These flags are only ever
                        // cleared here, never set back to true.
                        IsRDSEnabled = false;
                    }
                    
                    if (IsSyncClientChoosed)
                    {
                        IsSyncClientEnabled = false;
                    }
                    #endregion
                    // Apply DataSyncOnly RDS state on modify when the engine variable is set
                    var bootstrapperVars = ConnectBootstrapper.Model?.Engine?.StringVariables;
                    // The engine variable must exist and equal exactly "1"; any other value skips
                    // the DataSyncOnly RDS handling on modify.
                    if (bootstrapperVars?.Contains("DataSyncOnly") == true && bootstrapperVars["DataSyncOnly"] == "1")
                    {
                        ApplyDataSyncOnlyRDSState(isDataSyncOnlyEnabled: true, isModifyMode: true);
                    }
                }

                // For data collection not supported, make sure the checkbox is not enabled
                if (!IsDataCollectionSupported)
                {
                    // This runs in both branches and last, so an unsupported data collection
                    // always leaves the SyncClient box disabled, whatever the earlier steps set.
                    IsSyncClientEnabled = false;
                }

                // Notify UI that component state and visibility properties have changed
                OnPropertyChanged("IsRDSChoosed", "IsSyncClientChoosed", "IsRDSStatusVisible", 
                                "IsSyncClientStatusVisible", "IsRDSEnabled", "IsSyncClientEnabled");
            }
        }

        /// <summary>
        /// Adjusts the requested state of packages while the engine plans them.
        /// Suppresses the package that MbaNetfxPackageId names, and requests the selected
        /// SyncClient and TeamViewer packages during an install or modify plan.
        /// </summary>
        public void HandlePlanPackageBegin(PlanPackageBeginEventArgs e)
        {
            // The package that this variable names (the managed host's .NET prerequisite) is
            // cleared to None; the other packages keep their plan.
            bool? hasNetfxPackageId = ConnectBootstrapper.Model?.Engine?.StringVariables.Contains("MbaNetfxPackageId");
            if (hasNetfxPackageId == true && e.PackageId == ConnectBootstrapper.Model.Engine.StringVariables["MbaNetfxPackageId"])
            {
                e.State = RequestState.None;
            }

            // Chosen packages are forced to Present only when the component view is shown and an
            // install or modify is being planned. Otherwise the engine's requested state is kept,
            // apart from the clearing above.
            if (AllowComponentView && IsPlanningChange)
            {
                if (e.PackageId == SYNCCLIENTINSTALLER_PKG)
                {
                    // An unchosen component is left at the engine's requested state, not forced to
                    // Absent.
                    if (IsSyncClientChoosed)
                    {
                        e.State = RequestState.Present;
                    }
                }

                if (e.PackageId == "TeamViewerHost")
                {
                    if (IsRDSChoosed)
                    {
                        e.State = RequestState.Present;
                        SecureLogger.Log(LogLevel.Verbose, "TeamViewer package planned for installation", "TeamViewer");
                    }
                }
            }
        }
        #endregion
        #region Component Enrollment Methods

        /// <summary>
        /// Creates JSON parameters for component selection API call
        /// </summary>
        /// <returns>JObject containing component parameters for WiX bundle system variables</returns>
        private JObject ComponentParameters
        {
            get
            {
                return new JObject
                {
                    ["IsRdsSelected"] = IsRDSChoosed,              // Controls IsRDSSelected bundle variable
                    ["IsDataCollectionSelected"] = IsSyncClientChoosed,  // Controls IsDataCollectorSelected bundle variable
                    ["InstanceId"] = InstrumentId                  // Links with Event API for comprehensive tracking
                };
            }
        }
        /// <summary>
        /// Posts user component choice to enrollment server
        /// </summary>
        private void PostUserChosenComponents()
        {
            WithTokenRefresh(() =>
            {
                // WithTokenRefresh wraps the call; the lambda returns false on a non-OK status and
                // true after the reply is stored.
                ComponentReply componentReply = Enrollment.PostEnrollmentServer<ComponentReply>($"{_enrollmentServer}/enrollments/components", Token, ComponentParameters);
                if (componentReply.StatusCode != HttpStatusCode.OK)
                {
                    SecureLogger.Log(LogLevel.Error, "Failed to start enrollment API call", "Component");
                    ShowErrorMessageBox(GetResourceWithZipPath("InstallationFailed"), true);
                    // On failure the error box is shown and neither the broker URL nor the app
                    // settings are updated.
                    return false;
                }

                // Save the broker URL to InstrumentInfo
                InstrumentInfo.OblerelConnect.BrokerUrl = componentReply.BrokerUrl;
                // The server sends the app settings as Base64 text of UTF-8 JSON. When it is
                // empty, the previously held content is kept.
                if (!string.IsNullOrEmpty(componentReply?.AppSettingString))
                {
                    // This content is written to disk later by
                    // InstallAppSettingsAndInstrumentFile, and only if SyncClient is chosen.
                    _appsettingJsonContent = Encoding.UTF8.GetString(Convert.FromBase64String(componentReply.AppSettingString));
                }
                return true;
            }, "compoent", string.Empty);
        }


        #endregion

        #region File Management Methods

        /// <summary>
        /// Writes appsettings.json and instrument.json files to the config folder
        /// Called during both install and modify operations
        /// </summary>
        public void InstallAppSettingsAndInstrumentFile()
        {
            // Source config folder (extracted bootstrapper ZIP)
            var sourceConfigsFolderPath = Path.Combine(ApplicationData, DefaultConfigFolder);
            // The folder is created first, so the writes below do not fail when the folder is
            // missing.
            if (!Directory.Exists(sourceConfigsFolderPath))
            {
                Directory.CreateDirectory(sourceConfigsFolderPath);
            }

            // Write appsettings.json if SyncClient is installed and JSON content is available
            if (IsSyncClientChoosed && !string.IsNullOrEmpty(_appsettingJsonContent))
            {
                var appsettingsJsonPath = Path.Combine(sourceConfigsFolderPath, AppsettingsFileName);
                // WriteAllText replaces any existing file, so a modify overwrites the previous
                // settings.
                File.WriteAllText(appsettingsJsonPath, _appsettingJsonContent);
            }

            // Write instrument.json if instrument info is available
            if (InstrumentInfo != null)
            {
                string instrumentInfoJson = JsonConvert.SerializeObject(InstrumentInfo);
                var instrumentInfoJsonPath = Path.Combine(sourceConfigsFolderPath, InstrumentJsonFileName);
                File.WriteAllText(instrumentInfoJsonPath, instrumentInfoJson);
            }

            // Write the saved proxy settings to proxy_config.json
            try
            {
                // The proxy file is written in its own try block, so a proxy failure is only
                // logged and does not undo the files written above.
                var proxySettings = ProxyFramework.Helpers.ProxyHelper.GetSavedProxySettings();
                if (proxySettings != null)
                {
                    // Only type, address and port are serialized; no credential fields go into
                    // proxy_config.json.
                    string proxyJson = JsonConvert.SerializeObject(new
                    {
                        ProxyType    = proxySettings.ProxyType,
                        ProxyAddress = proxySettings.ProxyAddress,
                        Port         = proxySettings.Port
                    });
                    string proxyFilePath = Path.Combine(sourceConfigsFolderPath, "proxy_config.json");
                    File.WriteAllText(proxyFilePath, proxyJson);
                    SecureLogger.Log(LogLevel.Verbose, "Installed proxy_config.json: " + proxyJson, "Proxy");
                }
            }
            catch (Exception ex)
            {
                SecureLogger.Log(LogLevel.Error, "Failed to write proxy_config.json on install: " + ex.Message, "Proxy");
            }
        }

        /// <summary>
        /// Removes configuration files during uninstall scenarios
        /// Deletes appsettings.json and instrument.json from the config folder with complete cleanup
        /// </summary>
        public void UninstallAppSettingsAndInstrumentFile()
        {
            // Define config folder path (source extracted in ZIP)
            string sourceConfigsFolderPath = Path.Combine(ApplicationData, DefaultConfigFolder);
            // A config folder that was never made or is already gone leaves nothing to remove.
            if (!Directory.Exists(sourceConfigsFolderPath))
                return;

            // Remove configuration files during cleanup
            File.Delete(Path.Combine(sourceConfigsFolderPath, AppsettingsFileName));
            // File.Delete does not throw when the file is absent.
            File.Delete(Path.Combine(sourceConfigsFolderPath, InstrumentJsonFileName));

            // Clean up network mapper cache file (optional - cache will be regenerated if deleted)
            var networkMapperCachePath = Path.Combine(sourceConfigsFolderPath, "networkmapper_cache.json");
            if (File.Exists(networkMapperCachePath))
                File.Delete(networkMapperCachePath);

            // Clean up proxy config file (written by InstallAppSettingsAndInstrumentFile)
            var proxyConfigPath = Path.Combine(sourceConfigsFolderPath, "proxy_config.json");
            if (File.Exists(proxyConfigPath))
                File.Delete(proxyConfigPath);
            
            // Remove empty configs folder if all files are deleted
            string[] remainingFiles = Directory.GetFileSystemEntries(sourceConfigsFolderPath);
            // The folder is removed only when it ends up empty, so files placed there by anything
            // else keep it in place.
            if (remainingFiles == null || remainingFiles.Length == 0)
                Directory.Delete(sourceConfigsFolderPath);
        }

        /// <summary>
        /// Removes SyncClient status file from the log folder during uninstall
        /// Only called when SyncClient component is being removed
        /// </summary>
        public void UninstallSyncClientStatusFile()
        {
            try
            {
                var logsFolderPath = Path.Combine(ApplicationData, DefaultLogFolder);
                string syncClientStatusFile = Path.Combine(logsFolderPath, SyncClientStatusFileName);
                
                // Delete status file if it exists
                if (File.Exists(syncClientStatusFile))
                {
                    // Any failure is logged and swallowed, so a leftover status file never
                    // interrupts the uninstall.
                    File.Delete(syncClientStatusFile);
                }
            }
            catch (Exception)
            {
                SecureLogger.Log(LogLevel.Error, "Failed to uninstall SyncClient status file", "Component");
            }
        }
        #endregion

        #region Event and Status Reporting Methods


        /// <summary>
        /// Builds event parameters describing the install/update/uninstall status
        /// </summary>
        /// <param name="status">Installation status code (1 = success)</param>
        /// <param name="failure">Failure type, included when not successful</param>
        /// <param name="detail">Detail message, included when not successful</param>
        /// <returns>JSON object with event parameters</returns>
        private JObject EventParameters(int status, int failure, string detail)
        {
            // Component status codes: 0 = not installed, 1 = installed, 2 = failed
            int GetInstalledStatus(bool isInstalled, bool isChosen, Func<bool> isActuallyInstalled, bool isModify, bool isSuccess)
            {
                // On modify, a component already present before the change counts as installed (1)
                // on success, as does one newly chosen.
                if (isModify)
                {
                    if (isSuccess)
                        return isInstalled || isChosen ? 1 : 0;
                    // Failure / cancel path
                    if (isInstalled || (isChosen && isActuallyInstalled()))
                        return 1;
                    // A component neither present nor chosen is reported as 0, so only the
                    // components the user asked for can be reported as failed.
                    return isChosen ? 2 : 0;
                }
                else
                {
                    // On a fresh install the prior state is ignored: success reports exactly the
                    // user's choice, so a chosen component is 1 and an unchosen one is 0.
                    if (isSuccess)
                        return isChosen ? 1 : 0;
                    // Failure / cancel path
                    if (isChosen)
                        return isActuallyInstalled() ? 1 : 2;
                    return 0;
                }
            }

            // build event parameters
            JObject eventParameters = new JObject()
            {
                ["Status"] = status,
                ["RdsInstalledStatus"] = GetInstalledStatus(_isOblerelConnectTeamViewerInstalled, IsRDSChoosed, IsTeamViewerInstalledForResultScreen, _isModifying, status == SUCCESS_STATUS),
                ["DataCollectorInstalledStatus"] = GetInstalledStatus(_isOblerelConnectSyncClientInstalled, IsSyncClientChoosed, IsSyncClientInstalled, _isModifying, status == SUCCESS_STATUS)
            };

            #region Debug
            // FailureType and DetailMessage are added only for non-success statuses, so a
            // successful event never carries these keys.
            if (status != SUCCESS_STATUS)
            {
                eventParameters["FailureType"] = failure;
                eventParameters["DetailMessage"] = detail;
            }

            if (eventParameters != null)
            {
                // The parameters are logged only through the redaction helper, never as raw JSON.
                string parameters = SecureLogger.RedactSensitiveJsonData(eventParameters);
                SecureLogger.Log(LogLevel.Verbose, "EventParameters: " + parameters, "Component");
            }
            #endregion

            return eventParameters;
        }

        /// <summary>
        /// Creates JSON parameters for unenroll instrument API call during uninstall
        /// Includes unenrollment status for both TeamViewer and SyncClient components
        /// </summary>
        /// <param name="success">Whether unenroll was successful</param>
        /// <param name="message">Error message to include if unsuccessful</param>
        /// <returns>JSON object with unenroll parameters</returns>
        private JObject UnenrollInstrumentParameters(bool success, string message)
        {
            return new JObject
            {
                ["RdsUninstalled"] = _isOblerelConnectTeamViewerInstalled ? (success ? 1 : 2) : 0,
                ["DataCollectorUninstalled"] = _isOblerelConnectSyncClientInstalled ? (success ? 1 : 2) : 0,
                ["ErrorMessage"] = message
            };
        }
        #endregion
        #region TeamViewer Settings Configuration Methods

        /// <summary>
        /// Injects proxy settings into TeamViewer settings file before installation
        /// Ensures TeamViewer uses the same proxy as the application for network access
        /// Used in scenarios where TeamViewer needs to operate through corporate proxy servers
        /// </summary>
        private void InjectProxySettingsIntoTeamViewerSettings()
        {
            try
            {
                if (ConnectBootstrapper.Model?.Engine != null)
                {
                    ConnectBootstrapper.Model.Engine.Log(LogLevel.Verbose, "Starting proxy injection into TeamViewer settings file");
                }

                // Step 1: Get TeamViewer settings file location
                string originalSettingsFile;
                try
                {
                    // A lookup failure ends the injection without an error, so TeamViewer then
                    // installs with the settings file it would have used anyway.
                    originalSettingsFile = GetTeamViewerSettingsFilePath();
                }
                catch (Exception pathEx)
                {
                    if (ConnectBootstrapper.Model?.Engine != null)
                    {
                        ConnectBootstrapper.Model.Engine.Log(LogLevel.Error, "Failed to locate TeamViewer settings file: " + pathEx.Message);
                    }
                    return; // Exit gracefully instead of failing installation
                }
                
                if (ConnectBootstrapper.Model?.Engine != null)
                {
                    ConnectBootstrapper.Model.Engine.Log(LogLevel.Verbose, "TeamViewer Settings File Path: " + originalSettingsFile);
                }
                
                // Verify original file exists
                if (!File.Exists(originalSettingsFile))
                {
                    if (ConnectBootstrapper.Model?.Engine != null)
                    {
                        ConnectBootstrapper.Model.Engine.Log(LogLevel.Error, "TeamViewer settings file not found at: " + originalSettingsFile);
                    }
                    return; // Exit gracefully instead of failing installation
                }
                
                // Step 2: Create working copy in writable location
                string tempDir = Path.Combine(Path.GetTempPath(), "OblerelConnect");
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }
                
                // A GUID-named copy in the temp folder is edited instead of the original, so the
                // packaged settings file is never modified. Each run produces its own file.
                string workingSettingsFile = Path.Combine(tempDir, string.Format("TeamViewer_Settings_{0}.tvopt", Guid.NewGuid()));
                
                // Copy the original settings file to writable location before modification
                File.Copy(originalSettingsFile, workingSettingsFile, true);
                if (ConnectBootstrapper.Model?.Engine != null)
                {
                    ConnectBootstrapper.Model.Engine.Log(LogLevel.Verbose, "Created working copy at: " + workingSettingsFile);
                }
                
                // Step 3: Inject proxy settings into the working copy
                var proxyConfig = ProxyFramework.Helpers.ProxyHelper.GetSavedProxySettings();
                
                // A missing proxy configuration is treated the same as NoProxy and writes type 0.
                if (proxyConfig == null || proxyConfig.ProxyType == ProxyFramework.Models.ProxyType.NoProxy)
                {
                    // No proxy
                    SecureLogger.Log(LogLevel.Verbose, "No proxy configured, setting TeamViewer proxy type to 0 (No proxy)", "TeamViewer");
                    // The same path is passed as both source and destination, so the working copy
                    // is updated in place.
                    TeamViewerUtil.TvUtil.AddProxyDetailsToTvoptReg(
                        workingSettingsFile,
                        workingSettingsFile,
                        "0", // NoProxy
                        "",
                        "",
                        "");
                }
                else if (proxyConfig.ProxyType == ProxyFramework.Models.ProxyType.AutoDetect)
                {
                    // Auto-detect proxy
                    SecureLogger.Log(LogLevel.Verbose, "Auto-detect proxy mode, setting TeamViewer proxy type to 1 (Auto-detect)", "TeamViewer");
                    TeamViewerUtil.TvUtil.AddProxyDetailsToTvoptReg(
                        workingSettingsFile,
                        workingSettingsFile,
                        "1", // AutoDetect
                        "",
                        "",
                        "");
                }
                else if (proxyConfig.ProxyType == ProxyFramework.Models.ProxyType.ManualProxy)
                {
                    // Manual mode is written as "address:port" with empty credential fields.
                    // Without an address it falls back to type 0 instead of writing an incomplete
                    // proxy.
                    if (!string.IsNullOrWhiteSpace(proxyConfig.ProxyAddress))
                    {
                        // Manual proxy without credentials
                        SecureLogger.Log(LogLevel.Verbose, $"Manual proxy mode, setting TeamViewer proxy type to 2 with address {proxyConfig.ProxyAddress}:{proxyConfig.Port} (no credentials)", "TeamViewer");
                        // For example, address proxy.local with port 8080 is written as
                        // "proxy.local:8080".
                        TeamViewerUtil.TvUtil.AddProxyDetailsToTvoptReg(
                            workingSettingsFile,
                            workingSettingsFile,
                            "2", // ManualProxy
                            $"{proxyConfig.ProxyAddress}:{proxyConfig.Port}",
                            "", // No credentials
                            ""); // No credentials
                    }
                    else
                    {
                        // Fallback for manual without address (use NoProxy)
                        SecureLogger.Log(LogLevel.Error, "Manual proxy mode selected but no proxy address configured, setting type to 0", "TeamViewer");
                        TeamViewerUtil.TvUtil.AddProxyDetailsToTvoptReg(
                            workingSettingsFile,
                            workingSettingsFile,
                            "0", // NoProxy
                            "",
                            "",
                            "");
                    }
                }
                
                // Step 4: Verify working copy was created and update reference for TeamViewer installation
                if (File.Exists(workingSettingsFile))
                {
                    SecureLogger.Log(LogLevel.Verbose, "Proxy type successfully configured in TeamViewer settings file", "TeamViewer");
                    SecureLogger.LogFileOperation("update", workingSettingsFile, true, "Proxy type configured");
                    
                    // Set TVSETTINGSFILEPATH to point to our working copy for TeamViewer installation
                    SetTeamViewerSettingsFilePath(workingSettingsFile);
                    // Kept so the working copy is removed once the TeamViewer installation completes.
                    _teamViewerSettingsFilePath = workingSettingsFile;
                }
                else
                {
                    SecureLogger.Log(LogLevel.Error, "TeamViewer settings file missing after proxy configuration attempt", "TeamViewer");
                }
            }
            catch (UnauthorizedAccessException uaEx)
            {
                SecureLogger.LogException(LogLevel.Error, uaEx, "TeamViewer", "Access denied - Failed to inject proxy settings into TeamViewer settings file");
                SecureLogger.LogCriticalError("TeamViewer", "Proxy injection failed due to insufficient permissions. TeamViewer may not work through proxy.");
                
                // Don't throw - allow TeamViewer installation to continue
                this.TeamViewerError = "Warning: TeamViewer proxy configuration failed. TeamViewer connection may not work through corporate proxy.";
            }
            catch (IOException ioEx)
            {
                SecureLogger.LogException(LogLevel.Error, ioEx, "TeamViewer", "File I/O error during proxy settings injection");
                SecureLogger.Log(LogLevel.Error, "TeamViewer proxy configuration failed due to file access issues", "TeamViewer");
                
                // Don't throw - allow TeamViewer installation to continue
            }
            catch (Exception ex)
            {
                SecureLogger.LogException(LogLevel.Error, ex, "TeamViewer", "Unexpected error during proxy settings injection");
                
                // Don't throw - allow TeamViewer installation to continue with default settings
            }
        }

        /// <summary>
        /// Locates the TeamViewer settings file
        /// Searches the BA directory, the Package Cache and the temp directories
        /// </summary>
        /// <returns>File path to TeamViewer settings file</returns>
        private static string GetTeamViewerSettingsFilePath()
        {
            try
            {
                SecureLogger.Log(LogLevel.Verbose, "Starting search for TeamViewer_Settings.tvopt file", "TeamViewer");
                
                // 0. PRIORITY: First check in BA extraction directory (where BA files are copied)
                string baSearchPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "TeamViewer_Settings.tvopt");
                SecureLogger.Log(LogLevel.Verbose, $"Checking BA extraction directory: {baSearchPath}", "TeamViewer");
                
                if (File.Exists(baSearchPath))
                {
                    SecureLogger.Log(LogLevel.Verbose, $"Found TeamViewer settings file in BA directory: {baSearchPath}", "TeamViewer");
                    return baSearchPath;
                }
                
                // 1. SECONDARY: Check WiX bundle Package Cache for TeamViewer package
                string packageCachePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Package Cache"
                );
                
                // Check specific TeamViewer package GUID first
                string teamViewerPackagePath = Path.Combine(packageCachePath, "{B0BF4A89-52E9-40EB-91CF-AC1E352F3A10}v15.70.6.0", "TeamViewer_Settings.tvopt");
                SecureLogger.Log(LogLevel.Verbose, $"Checking specific TeamViewer package cache: {teamViewerPackagePath}", "TeamViewer");
                
                if (File.Exists(teamViewerPackagePath))
                {
                    SecureLogger.Log(LogLevel.Verbose, $"Found TeamViewer settings file in specific package cache: {teamViewerPackagePath}", "TeamViewer");
                    return teamViewerPackagePath;
                }
                
                // 1b. Fallback: Search in all TeamViewer package cache directories
                SecureLogger.Log(LogLevel.Verbose, $"Fallback: Searching in all Package Cache directories: {packageCachePath}", "TeamViewer");
                
                if (Directory.Exists(packageCachePath))
                {
                    // Method 1: Search known TeamViewer payload locations
                    var packageCacheSearchPaths = Directory.GetDirectories(packageCachePath, "{*}v*", SearchOption.TopDirectoryOnly);
                    
                    foreach (var packageDir in packageCacheSearchPaths)
                    {
                        // Check the root of each package directory
                        var rootSearchPath = Path.Combine(packageDir, "TeamViewer_Settings.tvopt");
                        SecureLogger.Log(LogLevel.Verbose, $"Checking: {rootSearchPath}", "TeamViewer");
                        
                        if (File.Exists(rootSearchPath))
                        {
                            SecureLogger.Log(LogLevel.Verbose, $"Found TeamViewer settings file in package cache: {rootSearchPath}", "TeamViewer");
                            return rootSearchPath;
                        }
                    }
                    
                    // Method 2: Recursive search as last resort in Package Cache
                    var tvFiles = Directory.GetFiles(packageCachePath, "TeamViewer_Settings.tvopt", SearchOption.AllDirectories);
                    // The recursive search returns the first file found, in the order
                    // Directory.GetFiles lists them.
                    if (tvFiles.Length > 0)
                    {
                        var foundPath = tvFiles[0];
                        SecureLogger.Log(LogLevel.Verbose, $"Found TeamViewer settings file via recursive search: {foundPath}", "TeamViewer");
                        return foundPath;
                    }
                }
                
                // 2. Check user temp directory for extracted payloads
                string userTempDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Temp"
                );
                
                SecureLogger.Log(LogLevel.Verbose, $"Searching in user temp: {userTempDir}", "TeamViewer");
                
                if (Directory.Exists(userTempDir))
                {
                    // Look for WiX bootstrapper temp directories
                    var tempFiles = Directory.GetFiles(userTempDir, "TeamViewer_Settings.tvopt", SearchOption.AllDirectories);
                    foreach (var tempFile in tempFiles)
                    {
                        if (File.Exists(tempFile))
                        {
                            SecureLogger.Log(LogLevel.Verbose, $"Found TeamViewer settings file in user temp: {tempFile}", "TeamViewer");
                            return tempFile;
                        }
                    }
                }
                
                // 3. Check in system temp directory for extracted payloads
                string systemTempDir = Path.GetTempPath();
                SecureLogger.Log(LogLevel.Verbose, $"Searching in system temp: {systemTempDir}", "TeamViewer");
                
                if (Directory.Exists(systemTempDir))
                {
                    // Look for WiX bootstrapper temp directories
                    var tempFiles = Directory.GetFiles(systemTempDir, "TeamViewer_Settings.tvopt", SearchOption.AllDirectories);
                    foreach (var tempFile in tempFiles)
                    {
                        if (File.Exists(tempFile))
                        {
                            SecureLogger.Log(LogLevel.Verbose, $"Found TeamViewer settings file in system temp: {tempFile}", "TeamViewer");
                            return tempFile;
                        }
                    }
                }
                
                // Log all searched locations
                var allSearchedPaths = new[]
                {
                    $"Package Cache: {packageCachePath}",
                    $"User Temp: {userTempDir}",
                    $"System Temp: {systemTempDir}"
                };
                
                SecureLogger.LogCriticalError("TeamViewer", $"TeamViewer_Settings.tvopt not found in any expected locations. Searched: {string.Join(", ", allSearchedPaths)}");
                
                // This exception is caught just below and rethrown wrapped in
                // InvalidOperationException. Callers therefore see only InvalidOperationException.
                throw new FileNotFoundException(
                    "TeamViewer_Settings.tvopt not found in Package Cache or temp directories. This will prevent proxy settings injection into TeamViewer."
                );
            }
            catch (Exception ex)
            {
                SecureLogger.LogException(LogLevel.Error, ex, "TeamViewer", "Failed to locate TeamViewer settings file");
                throw new InvalidOperationException("Could not locate TeamViewer_Settings.tvopt file. Ensure it is properly embedded as a WiX Bundle payload and extracted correctly.", ex);
            }
        }

        /// <summary>
        /// Sets TeamViewer settings file path via WiX bundle environment variable
        /// </summary>
        /// <param name="settingsFilePath">Path to TeamViewer settings file</param>
        private static void SetTeamViewerSettingsFilePath(string settingsFilePath)
        {
            try
            {
                // Set the settings file path property for TeamViewer installer
                // Ensure absolute path to prevent file resolution issues during installation
                string absoluteSettingsPath = Path.GetFullPath(settingsFilePath);
                
                SecureLogger.Log(LogLevel.Verbose, $"Setting TVSETTINGSFILEPATH variable to: {absoluteSettingsPath}", "TeamViewer");
                
                // Also log to bootstrapper logs
                if (ConnectBootstrapper.Model?.Engine != null)
                {
                    ConnectBootstrapper.Model.Engine.Log(LogLevel.Standard, $"[TeamViewer] ABSOLUTE settings file path being set: {absoluteSettingsPath}");
                }
                
                // Model is dereferenced without a null check here; any exception is caught below,
                // so the variable is then simply not set.
                ConnectBootstrapper.Model.Engine.StringVariables["TVSETTINGSFILEPATH"] = absoluteSettingsPath;
                
                SecureLogger.Log(LogLevel.Verbose, "TVSETTINGSFILEPATH variable successfully set for TeamViewer installation", "TeamViewer");

            }
            catch (Exception ex)
            {
                SecureLogger.LogException(LogLevel.Error, ex, "TeamViewer", "Failed to set TVSETTINGSFILEPATH variable");
                // Don't throw - allow installation to continue even if environment variable setting fails
            }
        }

        /// <summary>
        /// Copies TeamViewer settings file to a persistent location
        /// Uses the TeamViewer package cache folder when present, otherwise a temp folder
        /// </summary>
        /// <param name="sourceFilePath">Path to source TeamViewer settings file</param>
        /// <returns>Path to copied file in persistent location</returns>
        private static string CopySettingsFileToPersistentLocation(string sourceFilePath)
        {
            try
            {
                if (!File.Exists(sourceFilePath))
                {
                    SecureLogger.Log(LogLevel.Error, $"Source settings file does not exist: {sourceFilePath}", "TeamViewer");
                    // Returns null for a missing source or any failure, never throws; callers must
                    // check for null.
                    return null;
                }

                // Create persistent location in WiX Package Cache directory
                string commonAppData = @"C:\ProgramData\Package Cache";

                // TeamViewer package cache id prefix
                const string TV_HEX_ID = "{696915BF-86BD-44FF-A4F5-F9025D20B378}";

                // Discover the actual TV package cache folder dynamically.
                // The version suffix changes with every TV MSI patch, so we cannot hardcode it.
                string teamViewerCacheFolder = null;
                if (Directory.Exists(commonAppData))
                {
                    // The cache folder's version suffix varies, so the folder is matched by its id
                    // prefix. When several match, the first one listed is used.
                    var tvCacheCandidates = Directory.GetDirectories(commonAppData, TV_HEX_ID + "*", SearchOption.TopDirectoryOnly);
                    if (tvCacheCandidates.Length > 0)
                    {
                        teamViewerCacheFolder = tvCacheCandidates[0]; // e.g. {GUID}v15.67.8.0
                    }
                }

                // Fall back to %TEMP%\OblerelConnect if TV cache folder not found
                string persistentDir = !string.IsNullOrEmpty(teamViewerCacheFolder)
                    ? teamViewerCacheFolder
                    : Path.Combine(Path.GetTempPath(), "OblerelConnect");

                if (!Directory.Exists(persistentDir))
                {
                    Directory.CreateDirectory(persistentDir);
                }
                
                // A GUID file name keeps each copy unique, so copying with overwrite never
                // replaces an earlier copy.
                string fileName = $"TeamViewer_Settings_{Guid.NewGuid()}.tvopt";
                string persistentFilePath = Path.Combine(persistentDir, fileName);
                
                // Copy file to persistent location
                File.Copy(sourceFilePath, persistentFilePath, true);
                
                SecureLogger.Log(LogLevel.Verbose, $"Copied TeamViewer settings file to persistent location: {persistentFilePath}", "TeamViewer");
                SecureLogger.LogFileOperation("copy", sourceFilePath, true, $"Copied to {persistentFilePath}");
                
                return persistentFilePath;
            }
            catch (Exception ex)
            {
                SecureLogger.LogException(LogLevel.Error, ex, "TeamViewer", "Failed to copy settings file to persistent location");
                return null;
            }
        }

        /// <summary>
        /// Cleans up TeamViewer settings file from temp location after installation
        /// Only cleans up files from temp directories, not from app directory
        /// </summary>
        /// <param name="settingsFilePath">Path to TeamViewer settings file to cleanup</param>
        private static void CleanupTeamViewerSettingsFile(string settingsFilePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(settingsFilePath) && File.Exists(settingsFilePath))
                {
                    // Only delete if file is in temp directory (not in app directory)
                    string systemTempDir = Path.GetTempPath();
                    string userTempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
                    string oblerelTempDir = Path.Combine(systemTempDir, "OblerelConnect");
                    
                    // The file is deleted only when its path starts with a temp root, with case
                    // ignored, so files in the BA folder or Package Cache are never removed.
                    if (settingsFilePath.StartsWith(systemTempDir, StringComparison.OrdinalIgnoreCase) || 
                        settingsFilePath.StartsWith(userTempDir, StringComparison.OrdinalIgnoreCase) || 
                        settingsFilePath.StartsWith(oblerelTempDir, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(settingsFilePath);
                        SecureLogger.Log(LogLevel.Verbose, $"Cleaned up temporary TeamViewer settings file: {settingsFilePath}", "TeamViewer");
                    }
                    else
                    {
                        SecureLogger.Log(LogLevel.Verbose, $"Skipped cleanup (file not in temp): {settingsFilePath}", "TeamViewer");
                    }
                }
            }
            catch (Exception ex)
            {
                // Log but don't throw - cleanup failure shouldn't break installation
                SecureLogger.LogException(LogLevel.Error, ex, "TeamViewer", "Failed to cleanup TeamViewer settings file");
            }
        }
        #endregion
        #endregion
        private string GetAssemblyDirectory()
        {
            // CodeBase is a file URI, so its path is unescaped before use; for example, "%20"
            // becomes a space.
            var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }

        #region Connectivity Check Properties

        /// <summary>
        /// Gets or sets whether connectivity checks are currently in progress
        /// </summary>
        public bool IsConnectivityCheckInProgress
        {
            get { return _isConnectivityCheckInProgress; }
            set
            {
                if (_isConnectivityCheckInProgress != value)
                {
                    _isConnectivityCheckInProgress = value;
                    // Logging failures are swallowed, so the state change and notifications always
                    // proceed.
                    try { ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, $"IsConnectivityCheckInProgress changed => {_isConnectivityCheckInProgress}", "Connectivity"); } catch { }
                    OnPropertyChanged(nameof(IsConnectivityCheckInProgress));
                    // Notify Run Check button state changes
                    RefreshRunCheckButtonState();
                }
            }
        }

        /// <summary>
        /// Gets or sets the connectivity check progress text
        /// </summary>
        public string ConnectivityCheckProgressText
        {
            get { return _connectivityCheckProgressText; }
            set
            {
                if (_connectivityCheckProgressText != value)
                {
                    _connectivityCheckProgressText = value;
                    OnPropertyChanged(nameof(ConnectivityCheckProgressText));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether all connectivity checks passed
        /// </summary>
        public bool AllConnectivityChecksPassed
        {
            get { return _allConnectivityChecksPassed; }
            set
            {
                // There is no equality check: every assignment re-raises the notice and
                // IsNextEnabled notifications, even when the value is the same.
                _allConnectivityChecksPassed = value;
                UpdateSuccessNoticeVisibility();
                OnPropertyChanged(nameof(AllConnectivityChecksPassed), nameof(IsNextEnabled));
            }
        }

        /// <summary>
        /// Gets whether to show the TeamViewer assignment notice
        /// Shown when all checks pass AND we're not in DataSyncOnly mode
        /// </summary>
        public bool ShowTeamViewerAssignmentNotice => 
            AllConnectivityChecksPassed && !IsDataSyncOnlyMode;

        /// <summary>
        /// Gets whether to show the DataSyncOnly success notice
        /// Shown when all checks pass AND we're in DataSyncOnly mode
        /// </summary>
        public bool ShowDataSyncOnlySuccessNotice => 
            AllConnectivityChecksPassed && IsDataSyncOnlyMode;

        /// <summary>
        /// Updates notice visibility properties
        /// </summary>
        private void UpdateSuccessNoticeVisibility()
        {
            // Both notices derive from AllConnectivityChecksPassed and IsDataSyncOnlyMode, so both
            // must be raised together. At most one of them is true at a time.
            OnPropertyChanged(nameof(ShowTeamViewerAssignmentNotice));
            OnPropertyChanged(nameof(ShowDataSyncOnlySuccessNotice));
        }

        /// <summary>
        /// Gets or sets the IoT Hub connectivity status
        /// </summary>
        public bool IotHubConnectivityStatus
        {
            get { return _iotHubConnectivityStatus; }
            set
            {
                // Assignments always raise PropertyChanged, even when the value is unchanged.
                _iotHubConnectivityStatus = value;
                OnPropertyChanged(nameof(IotHubConnectivityStatus));
            }
        }

        /// <summary>
        /// Gets or sets the TeamViewer connectivity status
        /// </summary>
        public bool TeamViewerConnectivityStatus
        {
            get { return _teamViewerConnectivityStatus; }
            set
            {
                _teamViewerConnectivityStatus = value;
                OnPropertyChanged(nameof(TeamViewerConnectivityStatus));
            }
        }

        /// <summary>
        /// Gets or sets the Oblerel Domain connectivity status
        /// </summary>
        public bool OblerelDomainConnectivityStatus
        {
            get { return _oblerelDomainConnectivityStatus; }
            set
            {
                _oblerelDomainConnectivityStatus = value;
                OnPropertyChanged(nameof(OblerelDomainConnectivityStatus));
            }
        }

        /// <summary>
        /// Gets or sets the Registry Write Access status
        /// </summary>
        public bool RegistryWriteAccessStatus
        {
            get { return _registryWriteAccessStatus; }
            set
            {
                _registryWriteAccessStatus = value;
                OnPropertyChanged(nameof(RegistryWriteAccessStatus));
            }
        }

        /// <summary>
        /// Gets or sets the Service Installation Access status
        /// </summary>
        public bool ServiceInstallationAccessStatus
        {
            get { return _serviceInstallationAccessStatus; }
            set
            {
                _serviceInstallationAccessStatus = value;
                OnPropertyChanged(nameof(ServiceInstallationAccessStatus));
            }
        }

        /// <summary>
        /// Gets or sets the App Install Status
        /// </summary>
        public bool AppInstallStatus
        {
            get { return _appInstallStatus; }
            set
            {
                _appInstallStatus = value;
                OnPropertyChanged(nameof(AppInstallStatus));
            }
        }

        /// <summary>
        /// Gets or sets whether the installer is needed to run as admin
        /// </summary>
        public bool IsInstallerNeededRunAsAdmin
        {
            get { return _isInstallerNeededRunAsAdmin; }
            set
            {
                _isInstallerNeededRunAsAdmin = value;
                OnPropertyChanged(nameof(IsInstallerNeededRunAsAdmin));
            }
        }

        /// <summary>
        /// Gets or sets the IoT Hub error message
        /// </summary>
        public string IoTHubError
        {
            get { return _ioTHubError; }
            set
            {
                // Notification is raised only on an actual change; the comparison is ordinal
                // string equality, so null and empty count as different.
                if (_ioTHubError != value)
                {
                    _ioTHubError = value;
                    OnPropertyChanged(nameof(IoTHubError));
                }
            }
        }

        /// <summary>
        /// Gets or sets the TeamViewer error message
        /// </summary>
        public string TeamViewerError
        {
            get { return _teamViewerError; }
            set
            {
                if (_teamViewerError != value)
                {
                    _teamViewerError = value;
                    OnPropertyChanged(nameof(TeamViewerError));
                }
            }
        }

        /// <summary>
        /// Gets or sets the Oblerel Domain error message
        /// </summary>
        public string OblerelDomainError
        {
            get { return _oblerelDomainError; }
            set
            {
                if (_oblerelDomainError != value)
                {
                    _oblerelDomainError = value;
                    OnPropertyChanged(nameof(OblerelDomainError));
                }
            }
        }

        /// <summary>
        /// Gets or sets the Registry Write error message
        /// </summary>
        public string RegistryWriteError
        {
            get { return _registryWriteError; }
            set
            {
                if (_registryWriteError != value)
                {
                    _registryWriteError = value;
                    OnPropertyChanged(nameof(RegistryWriteError));
                }
            }
        }

        /// <summary>
        /// Gets or sets the Service Install error message
        /// </summary>
        public string ServiceInstallError
        {
            get { return _serviceInstallError; }
            set
            {
                if (_serviceInstallError != value)
                {
                    _serviceInstallError = value;
                    OnPropertyChanged(nameof(ServiceInstallError));
                }
            }
        }

        /// <summary>
        /// Gets or sets the App Install error message
        /// </summary>
        public string AppInstallError
        {
            get { return _appInstallError; }
            set
            {
                if (_appInstallError != value)
                {
                    _appInstallError = value;
                    OnPropertyChanged(nameof(AppInstallError));
                }
            }
        }
        #endregion
    }
}
