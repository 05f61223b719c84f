using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using Connect.Utils;
using ConnectBA.Helpers;
using ConnectBA.Logging;
using ConnectBA.NetworkChecker.Models;
using ConnectBA.NetworkChecker.Service;
using ConnectBA.Regions;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ProxyFramework.Helpers;
using HostConfig = ConnectBA.NetworkChecker.Models.HostConfig;
using LogLevel = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel;
using Newtonsoft.Json;
using ProxyFramework.Models;

namespace ConnectBA
{
    /// <summary>
    /// ViewModel for the Installation view and installation management
    /// </summary>
    public partial class InstallationViewModel : PropertyNotifyBase, IDisposable
    {
        /// <summary>
        /// Gets or sets a value indicating whether Data Sync Only mode is enabled.
        /// </summary>
        public bool IsDataSyncOnlyMode
        {
            get => _isDataSyncOnlyMode;
            set
            {
                if (_isDataSyncOnlyMode != value)
                {
                    _isDataSyncOnlyMode = value;
                    OnPropertyChanged(nameof(IsDataSyncOnlyMode));
                    
                    // Update Burn engine variable instead of direct registry write
                    ConnectBootstrapper.Model.Engine.StringVariables["DATASYNCONLY"] = value ? "1" : "0";
                    
                    // Log the change
                    SecureLogger.Log(LogLevel.Standard, "Set DATASYNCONLY registry to: " + (value ? "1" : "0"), "Connectivity");
                    
                    // Reset connectivity check results so Run setup button gets enabled
                    // If checkbox is checked: requires IoT Hub + Oblerel
                    // If checkbox is unchecked: requires IoT Hub + Oblerel + TeamViewer
                    ResetConnectivityCheckResults();
                    IsConnectivityResultVisible = false; // Hide previous results
                    UpdateSuccessNoticeVisibility(); // Ensure success message is hidden on mode change
                    
                    // Apply or revert RDS state: if checkbox is checked, remote support should be disabled
                    // Skip if the app is already installed - RDS toggle only applies to new installations.
                    if (Root?.DetectState != DetectionState.Present)
                    {
                        ApplyDataSyncOnlyRDSState(value, isModifyMode: false);
                    }
                    
                    SecureLogger.Log(LogLevel.Standard, $"Data Sync Only Mode changed to: {value}", "Connectivity");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Run check button should be enabled.
        /// </summary>
        public bool IsRunCheckEnabled
        {
            get => _isRunCheckEnabled;
            set
            {
                // Change notification and command requery are raised even when the value is the
                // same, so the button state is re-evaluated on every assignment.
                if (_isRunCheckEnabled != value)
                {
                    _isRunCheckEnabled = value;
                }
                OnPropertyChanged(nameof(IsRunCheckEnabled));
                CommandManager.InvalidateRequerySuggested();
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether the connectivity result should be kept visible.
        /// </summary>
        public bool IsConnectivityResultVisible
        {
            get => _isConnectivityResultVisible;
            set
            {
                if (_isConnectivityResultVisible != value)
                {
                    _isConnectivityResultVisible = value;
                }
                
                // Always notify UI that the property changed so bindings update
                OnPropertyChanged(nameof(IsConnectivityResultVisible));
            }
        }

        private string LocalizeOrDefault(string resourceKey, string defaultMessage)
        {
            try
            {
                // A missing key or a lookup error falls back to the built-in English text, so an
                // error message is never left empty.
                return HasResource(resourceKey) ? GetResource(resourceKey) : defaultMessage;
            }
            catch
            {
                return defaultMessage;
            }
        }
        
        /// <summary>
        /// Performs connectivity check to ensure the PC can reach required endpoints.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> RunConnectivityCheckAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                InstallationTracker.Instance.BeginPhase("Connectivity Check");

                // Hide UI results so the status message is visible during checks
                IsConnectivityResultVisible = false;
                
                // Reset all individual check statuses in a single batch via PropertyChangeSuppressor
                // No Yield needed here because there are no awaits between these changes and subsequent calls
                using (SuppressPropertyChanges())
                {
                    IotHubConnectivityStatus = false;
                    TeamViewerConnectivityStatus = false;
                    OblerelDomainConnectivityStatus = false;
                    RegistryWriteAccessStatus = false;
                    ServiceInstallationAccessStatus = false;
                    AppInstallStatus = false;
                    IsInstallerNeededRunAsAdmin = false;
                }
                
                // Start custom status display
                IsConnectivityCheckInProgress = true;
                ConnectivityCheckProgressText = GetResource("InitializingConnectivityCheck");
                
                // Without this yield, the synchronous proxy initialisation that follows would keep
                // the progress text from painting.
                await Dispatcher.Yield();  // Yield to UI thread to ensure the checkbox name and progress text are visible before continuing
                
                // Check if operation has been cancelled
                cancellationToken.ThrowIfCancellationRequested();
                
                await InitializeProxySettingsAsync(cancellationToken);
                
                // 1. Validate environment and country selection
                var environmentValidation = await ValidateEnvironmentAndCountryAsync(cancellationToken);
                // A null result means no country was selected or the region lookup failed. The
                // reason has already been logged, so the check stops quietly: the progress
                // indicator goes off and the results stay hidden.
                if (environmentValidation == null)
                {
                    IsConnectivityCheckInProgress = false;
                    ConnectivityCheckProgressText = string.Empty;
                    return false;
                }
                
                string environment = environmentValidation.Environment;
                string regionCode = environmentValidation.RegionCode;
                
                // 2. Load network mapper configuration
                string jsonConfig = await LoadNetworkMapperJsonAsync(environment, regionCode, cancellationToken);
                // Null means the mapper load threw an exception; the check stops as above. When
                // the API fails but the cache succeeds, the JSON is still returned and the check
                // goes on with cached hosts.
                if (jsonConfig == null)
                {
                    IsConnectivityCheckInProgress = false;
                    ConnectivityCheckProgressText = string.Empty;
                    return false;
                }
                
                // 2. Check and configure proxy authentication
                var proxyAuthResult = await 
                    CheckAndConfigureProxyAuthenticationAsync(jsonConfig, cancellationToken);
                var enabledHosts = proxyAuthResult.EnabledHosts;
                var proxyCredentials = proxyAuthResult.ProxyCredentials;
                
                // 3. Execute network connectivity checks
                var results = await RunNetworkCheck(jsonConfig, proxyCredentials, cancellationToken, enabledHosts);
                
                // 4. Categorize results and generate detailed logs
                var networkCategorization = CategorizeNetworkResults(results);
                bool azureAccess = networkCategorization.IotHubAccess;
                bool teamViewerAccess = networkCategorization.TeamViewerIsAccessible;
                bool oblerelDomainAccess = networkCategorization.OblerelDomainIsAccessible;
                StringBuilder connectivityLogs = networkCategorization.ConnectivityLogs;
                
                connectivityLogs.AppendLine("Starting permission checks");
                
                // 5. Perform system permission checks
                var permissionResults = await ExecutePermissionChecksAsync(connectivityLogs, cancellationToken);
                bool registryWritable = permissionResults.RegistryWritable;
                bool appInstallable = permissionResults.AppInstallable;
                bool serviceInstallable = permissionResults.ServiceInstallable;
                
                // 6. Update UI with results - reduce property change notifications by suppressing during updates
                using (SuppressPropertyChanges())
                {
                    ConnectivityCheckProgressText = GetResource("FinalizingResults");

                    IotHubConnectivityStatus = azureAccess;
                    IoTHubError = azureAccess ? String.Empty : LocalizeOrDefault("IoTHubConnectivityError", "Please verify this PC allows connections to *.azure-devices.net (and *.azure-devices.cn for China).");
                    
                    TeamViewerConnectivityStatus = teamViewerAccess;
                    TeamViewerError = teamViewerAccess ? String.Empty : LocalizeOrDefault("TeamViewerConnectivityError", "Please verify this PC allows connections to *.teamviewer.com (and *.teamviewer.cn for China).");
                    
                    OblerelDomainConnectivityStatus = oblerelDomainAccess;
                    OblerelDomainError = oblerelDomainAccess ? String.Empty : LocalizeOrDefault("OblerelDomainConnectivityError", "Please verify this PC allows connections to *.oblerel.com (and *.myOblerel.cn for China).");
                    
                    RegistryWriteAccessStatus = registryWritable;
                    RegistryWriteError = registryWritable ? String.Empty : LocalizeOrDefault("RegistryWriteAccessError", "Please verify you have permission to write to the Registry.");

                    AppInstallStatus = appInstallable;
                    AppInstallError = appInstallable ? String.Empty : LocalizeOrDefault("ApplicationInstallAccessError", "Please verify you have permission to install applications and services.");
                    
                    ServiceInstallationAccessStatus = serviceInstallable;
                    ServiceInstallError = serviceInstallable ? String.Empty : LocalizeOrDefault("ServiceInstallAccessError", "Please verify you have permission to install Windows services.");
                    
                    // For DataSyncOnly mode: IoT Hub and Oblerel are critical (TeamViewer is not used)
                    // For normal mode: IoT Hub, TeamViewer and Oblerel are critical
                    bool networkChecksPassed = IsDataSyncOnlyMode 
                        ? (azureAccess && oblerelDomainAccess) 
                        : (azureAccess && teamViewerAccess && oblerelDomainAccess);
                    
                    AllConnectivityChecksPassed = networkChecksPassed &&
                                                   registryWritable && appInstallable && serviceInstallable;
                    
                    // Set flag for "Run as Administrator" button if registry, service, or app install fails
                    if (!appInstallable || !serviceInstallable || !registryWritable)
                    {
                        IsInstallerNeededRunAsAdmin = true;
                    }
                    
                    // Clear DataSyncOnly registry value after successful network check
                    if (AllConnectivityChecksPassed && !IsDataSyncOnlyMode)
                    {
                        ClearDataSyncOnlyRegistry();
                    }
                }
                
                // Hide progress indicator
                IsConnectivityCheckInProgress = false;
                ConnectivityCheckProgressText = string.Empty;
                
                // Only show results if not cancelled
                if (!cancellationToken.IsCancellationRequested)
                {
                    IsConnectivityResultVisible = true;
                    await Task.Delay(100, cancellationToken);  // Delay configured to accommodate rendering all log output in view before rendering the results window.
                }
                
                // Show proxy dialog AFTER results are visible if network checks failed
                // Only show if network connectivity checks failed (IoT Hub, Oblerel, or TeamViewer outside Data Sync Only mode)
                // Permission failures (registry, service, app install) should NOT trigger proxy dialog
                bool shouldShowProxyDialog = !azureAccess || !oblerelDomainAccess;
                if (!IsDataSyncOnlyMode)
                {
                    shouldShowProxyDialog = shouldShowProxyDialog || !teamViewerAccess;
                }
                
                if (shouldShowProxyDialog)
                {
                    // Show proxy dialog on UI thread with results visible
                    MainView parentWindow = ConnectBootstrapper.View;
                    // BeginInvoke is not awaited, so this method returns before the dialog
                    // appears. Its result is handled only inside this callback.
                    ConnectBootstrapper.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        try
                        {
                            await Task.Delay(200); // Allow results panel to render first
                            
                            // Get the WixBundleLog path from the engine for the error dialog
                            string wixBundleLogPath = ConnectBootstrapper.Model?.Engine?.StringVariables["WixBundleLog"];
                            
                            // Create the log zip for the error dialog
                            string logZipPath = LogZipHelper.CreateLogZipOnError();
                            
                            var dialogResult = ProxyHelper.ShowNoConnectionWindowDetailed(
                                parentWindow, 
                                wixBundleLogPath, 
                                logZipPath,
                                IsDataSyncOnlyMode);
                            
                            // Flipping the mode through the property setter resets the results and
                            // updates the engine variable. Any re-check that follows comes from
                            // that setter's side effects, not from this method.
                            if (dialogResult.RemoteSupportDisabled)
                            {
                                SecureLogger.Log(LogLevel.Standard, $"User toggled Remote Support mode from dialog. Current: {IsDataSyncOnlyMode}, New: {!IsDataSyncOnlyMode}", "Connectivity");
                                
                                // Toggle the checkbox to trigger the connectivity re-check automatically
                                await ConnectBootstrapper.Dispatcher.InvokeAsync(() =>
                                {
                                    // This runs on the dispatcher because the setter raises
                                    // property changes and writes the engine variable.
                                    IsDataSyncOnlyMode = !IsDataSyncOnlyMode;
                                });
                            }
                        }
                        catch (Exception dialogEx)
                        {
                            SecureLogger.LogException(LogLevel.Error, dialogEx, "Connectivity", "Error showing proxy dialog");
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                
                SecureLogger.Log(LogLevel.Verbose, connectivityLogs.ToString(), "Connectivity");

                return AllConnectivityChecksPassed;
            }
            catch (OperationCanceledException)
            {
                IsConnectivityCheckInProgress = false;
                ConnectivityCheckProgressText = string.Empty;
                // Don't show any UI changes on cancellation - let the UI handle it gracefully
                SecureLogger.Log(LogLevel.Verbose, "RunConnectivityCheckAsync cancelled", "Connectivity");
                // If the cancellation came from the Task.Delay after the results were shown, the
                // results panel stays visible.
                return AllConnectivityChecksPassed;
            }
            catch (Exception ex)
            {
                IsConnectivityCheckInProgress = false;
                ConnectivityCheckProgressText = string.Empty;
                // Don't show results at all on exceptions - would be confusing UX
                SecureLogger.LogException(LogLevel.Error, ex, "Connectivity", "Unexpected error in connectivity check");
                return AllConnectivityChecksPassed;
            }
        }
        
        /// <summary>
        /// Initializes proxy settings on first run and applies saved settings.
        /// </summary>
        private void InitializeProxySettings()
        {
            // Only write AutoDetect if registry is empty (first run scenario)
            // Don't overwrite existing proxy configurations
            if (!ProxyHelper.HasSavedProxySettings())
            {
                SecureLogger.Log(LogLevel.Verbose, "No saved proxy settings found (first run). Initializing registry with AutoDetect mode.", "Connectivity");
                ProxyHelper.SaveProxySettings(new ProxySettings
                {
                    ProxyType = ProxyType.AutoDetect,
                    DetectionMethod = ProxyDetectionMethod.AutoDetectionMode
                });
                SecureLogger.Log(LogLevel.Verbose, "AutoDetect mode saved to registry.", "Connectivity");
            }

            // Apply saved proxy settings to trigger system proxy detection/update if settings changed
            ApplySavedProxySettings();
            SecureLogger.Log(LogLevel.Verbose, "Proxy settings applied", "Connectivity");
        }
        
        /// <summary>
        /// Initializes proxy settings and applies them for connectivity check.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeProxySettingsAsync(CancellationToken cancellationToken)
        {
            // Initialize proxy settings - synchronous system call
            // No await needed; InitializeProxySettings is synchronous and doesn't benefit from Task.Run
            InitializeProxySettings();
        }
        
        /// <summary>
        /// Validates the environment and country selection.
        /// </summary>
        private async System.Threading.Tasks.Task<EnvironmentValidationResult> 
            ValidateEnvironmentAndCountryAsync(CancellationToken cancellationToken)
        {
            // Network connectivity test always uses production endpoints
            string environment = "prod"; // Always production for network endpoint checking
            SecureLogger.Log(LogLevel.Verbose, "Environment determined: " + environment, "Connectivity");
            
            // Step 2: Validate country selection
            if (SelectedCountry == null)
            {
                SecureLogger.Log(LogLevel.Error, "No country selected for network check", "Connectivity");
                return null;
            }
            
            string countryAbbr = SelectedCountry.Abbreviation;
            SecureLogger.Log(LogLevel.Verbose, "Country selected: " + countryAbbr, "Connectivity");
            
            // Step 3: Parse region using ConnectBA.Regions
            SecureLogger.Log(LogLevel.Verbose, "Starting region validation", "Connectivity");
            
            RegionInformation regionInfo = await Task.Run(() =>
                RegionConfigHelper.GetRegionInfo(_regionXmlText, countryAbbr), cancellationToken);
            
            SecureLogger.Log(LogLevel.Verbose, "Region validation completed", "Connectivity");
            
            if (regionInfo == null || string.IsNullOrEmpty(regionInfo.Name))
            {
                SecureLogger.Log(LogLevel.Error, "Invalid country abbreviation: " + countryAbbr, "Connectivity");
                return null;
            }
            
            string countryName = regionInfo.Name;
            SecureLogger.Log(LogLevel.Verbose, "Country validated: " + countryName, "Connectivity");
            
            // Step 3.5: Map region name to proper code for cache lookup
            string regionCode = RegionNameToCodeMap.ContainsKey(countryName) 
                ? RegionNameToCodeMap[countryName] 
                : countryName; // Fallback to as-is if no mapping exists
            
            if (countryName != regionCode)
            {
                SecureLogger.Log(LogLevel.Verbose, $"Mapped region '{countryName}' to code '{regionCode}' for cache lookup", "Connectivity");
            }
            
            // Step 4: Set Enrollment.Server
            SetEnrollmentServerVariables();
            
            return new EnvironmentValidationResult 
            { 
                Environment = environment, 
                RegionCode = regionCode
            };
        }
        
        /// <summary>
        /// Loads the network mapper JSON configuration.
        /// </summary>
        private async System.Threading.Tasks.Task<string> LoadNetworkMapperJsonAsync(string environment, 
            string regionCode, CancellationToken cancellationToken)
        {
            try
            {
                // Use new batched endpoint with enrollments/iothubUrl path
                string apiUri = _enrollmentServer + "/enrollments/iothubUrl";
                
                SecureLogger.Log(LogLevel.Verbose, "Loading network mapper from: " + apiUri, "Connectivity");
                
                // Fetch network mapper JSON from API with caching support
                var result = await Task.Run(() => 
                    EnrollApis.GetNetworkMapperJsonTextFromUrl(apiUri, environment, regionCode), cancellationToken);
                
                string json = result.JsonText;
                bool loadedFromApi = result.LoadedFromApi;
                bool cacheUpdated = result.CacheUpdated;
                
                if (loadedFromApi)
                {
                    SecureLogger.Log(LogLevel.Verbose, "Network mapper JSON loaded from API", "Connectivity");
                    if (cacheUpdated)
                    {
                        SecureLogger.Log(LogLevel.Verbose, "Cache file updated with fresh API data", "Connectivity");
                    }
                    else
                    {
                        SecureLogger.Log(LogLevel.Error, $"Cache file NOT updated: {result.ErrorMessage ?? "Unknown reason"}", "Connectivity");
                    }
                }
                else
                {
                    SecureLogger.Log(LogLevel.Error, $"Network mapper JSON loaded from CACHE - API failed: {result.ErrorMessage ?? "Unknown error"}", "Connectivity");
                }
                
                // If JsonText is null, this throws, and the catch below turns the error into a
                // null return.
                SecureLogger.Log(LogLevel.Verbose, $"JSON loaded, length: {json.Length}", "Connectivity");
                
                return json;
            }
            catch (Exception ex)
            {
                SecureLogger.Log(LogLevel.Error, "Failed to load network mapper data: " + ex.Message, "Connectivity");
                return null;
            }
        }
        
        /// <summary>
        /// Checks proxy authentication requirements and configures credentials.
        /// </summary>
        private async System.Threading.Tasks.Task<ProxyAuthenticationResult> 
            CheckAndConfigureProxyAuthenticationAsync(string jsonConfig, CancellationToken cancellationToken)
        {
            // Load the host profile from the configuration
            var profileManager = new ProfileManager();
            profileManager.LoadConfig(jsonConfig);
            
            // The first host listed becomes the probe for the proxy test. When the profile lists
            // no hosts, the update server host is used instead.
            List<string> enabledHosts = profileManager.GetHosts();
            
            // Log proxy settings for debugging
            ProxySettings savedProxySettings = ProxyHelper.GetSavedProxySettings();
            if (!string.IsNullOrEmpty(savedProxySettings.ProxyAddress))
            {
                SecureLogger.Log(LogLevel.Verbose, $"Proxy configured: {savedProxySettings.ProxyAddress}:{savedProxySettings.Port}", "Connectivity");
            }
            else
            {
                SecureLogger.Log(LogLevel.Verbose, "No saved proxy configured; using system proxy settings", "Connectivity");
            }
            
            // Proactively test if proxy requires authentication BEFORE running full connectivity checks
            if (string.IsNullOrEmpty(savedProxySettings.Username))
            {
                // Test proxy with a known host to see if proxy needs authentication
                string testHost = enabledHosts.Count > 0 ? enabledHosts[0] : new Uri(ApiUris.GetUpdateServerUri()).Host;
                SecureLogger.Log(LogLevel.Verbose, $"Testing proxy authentication with: {testHost}", "Connectivity");
                
                ConnectivityCheckProgressText = GetResource("TestingProxyAuthentication");
                await Dispatcher.Yield();
                
                try
                {
                    bool requiresAuth = await Task.Run(() => 
                        ConnectBA.NetworkChecker.Service.NetworkTester.TestProxyNeedsAuthentication(
                            testHost,
                            msg => SecureLogger.Log(LogLevel.Verbose, msg, "Connectivity")), 
                        cancellationToken);
                    
                    if (requiresAuth)
                    {
                        SecureLogger.Log(LogLevel.Verbose, "Proxy requires authentication (HTTP 407 detected). Showing proxy configuration dialog.", "Connectivity");
                        
                        // Temporarily hide the status text during dialog interaction
                        IsConnectivityCheckInProgress = false;
                        ConnectivityCheckProgressText = string.Empty;
                        
                        MainView parentWindow = ConnectBootstrapper.View;
                        bool settingsChanged = false;
                        
                        // Ensure cursor is visible and arrow-shaped for dialog interaction
                        await ConnectBootstrapper.Dispatcher.InvokeAsync(() => 
                        {
                            // Save current cursor state and force to default arrow
                            var previousCursor = System.Windows.Input.Mouse.OverrideCursor;
                            try
                            {
                                System.Windows.Input.Mouse.OverrideCursor = null; // Use window's default cursor
                                settingsChanged = ProxyHelper.ShowProxySettingsDialogWithSystemProxy(parentWindow, true);
                            }
                            finally
                            {
                                // Always restore cursor state even if dialog throws
                                System.Windows.Input.Mouse.OverrideCursor = previousCursor;
                            }
                        });
                        
                        SecureLogger.Log(LogLevel.Verbose, $"Proxy dialog closed. Settings changed: {settingsChanged}", "Connectivity");
                        
                        if (settingsChanged)
                        {
                            SecureLogger.Log(LogLevel.Verbose, "Proxy credentials configured by user", "Connectivity");
                            // Re-apply proxy settings to capture authenticated system proxy
                            ApplySavedProxySettings();
                            // Reload to get updated credentials
                            savedProxySettings = ProxyHelper.GetSavedProxySettings();
                        }
                        else
                        {
                            SecureLogger.Log(LogLevel.Verbose, "User cancelled proxy configuration. Continuing test without credentials.", "Connectivity");
                        }
                        
                        // Resume connectivity check with status text visible
                        IsConnectivityCheckInProgress = true;
                        ConnectivityCheckProgressText = GetResource("ResumingConnectivityCheck");
                        await Dispatcher.Yield();
                    }
                    else
                    {
                        SecureLogger.Log(LogLevel.Verbose, "Proxy test succeeded without credentials. No auth prompt needed.", "Connectivity");
                    }
                }
                catch (Exception proxyEx)
                {
                    // If the probe fails, the check continues with no credentials rather than
                    // stopping the whole check.
                    SecureLogger.LogException(LogLevel.Error, proxyEx, "Connectivity", $"Proxy auth test failed: {proxyEx.Message}. Assuming no credentials needed.");
                }
            }
            
            // Prepare credentials for the full connectivity check
            NetworkCredential proxyCredentials = null;
            // Credentials are only built when both the username and the password are set. A
            // username alone leads to unauthenticated checks.
            if (!string.IsNullOrEmpty(savedProxySettings.Username) && !string.IsNullOrEmpty(savedProxySettings.Password))
            {
                proxyCredentials = new NetworkCredential(savedProxySettings.Username, savedProxySettings.Password);
                SecureLogger.Log(LogLevel.Verbose, "Proxy credentials prepared", "Connectivity");
            }
            else
            {
                SecureLogger.Log(LogLevel.Verbose, "No proxy credentials configured", "Connectivity");
            }
            
            return new ProxyAuthenticationResult 
            { 
                EnabledHosts = enabledHosts,
                ProxyCredentials = proxyCredentials
            };
        }
        
        /// <summary>
        /// Disables TeamViewer domains in the JSON configuration for DataSyncOnly mode.
        /// </summary>
        private string DisableTeamViewerDomainsInConfig(string jsonConfig)
        {
            try
            {
                var config = Newtonsoft.Json.JsonConvert.DeserializeObject<ConnectBA.NetworkChecker.Models.Config>(jsonConfig);
                // If the config or its hosts are null, or deserialisation fails, the original JSON
                // is returned with nothing disabled.
                if (config?.Hosts != null)
                {
                    int disabledCount = 0;
                    foreach (var kvp in config.Hosts)
                    {
                        var categoryLower = kvp.Value.Category?.ToLower();
                        
                        // Disable hosts with no category AND TeamViewer hosts
                        if (string.IsNullOrEmpty(categoryLower) || categoryLower == "teamviewer")
                        {
                            kvp.Value.Status = "disabled";
                            disabledCount++;
                        }
                    }
                    
                    SecureLogger.Log(LogLevel.Standard, $"Disabled {disabledCount} TeamViewer domains in configuration", "Connectivity");
                    
                    // Re-serialize to JSON
                    return Newtonsoft.Json.JsonConvert.SerializeObject(config);
                }
            }
            catch (Exception ex)
            {
                SecureLogger.LogException(LogLevel.Error, ex, "Connectivity", "Failed to disable TeamViewer domains in config");
            }
            
            return jsonConfig;
        }
        
        /// <summary>
        /// Clears the DataSyncOnly registry value after successful network check.
        /// </summary>
        private void ClearDataSyncOnlyRegistry()
        {
            try
            {
                // Set DATASYNCONLY to 0 in Burn engine
                ConnectBootstrapper.Model.Engine.StringVariables["DATASYNCONLY"] = "0";
                SecureLogger.Log(LogLevel.Standard, "Cleared DataSyncOnly registry value (set to 0) after successful network check", "Connectivity");
            }
            catch (Exception ex)
            {
                SecureLogger.LogException(LogLevel.Error, ex, "Connectivity", "Failed to clear DataSyncOnly registry");
            }
        }
        
        /// <summary>
        /// Categorizes network check results and generates connectivity logs.
        /// </summary>
        private NetworkCategorizationResult 
            CategorizeNetworkResults(List<HostCheckResult> results)
        {
            var connectivityLogs = new StringBuilder();
            connectivityLogs.AppendLine("=== Connectivity Check Details ===");
            
            // Add Data Sync Only mode indicator
            if (IsDataSyncOnlyMode)
            {
                connectivityLogs.AppendLine("*** Data Sync Only Mode: ENABLED - TeamViewer domains will be ignored ***");
                SecureLogger.Log(LogLevel.Standard, "Network categorization running in Data Sync Only mode - TeamViewer checks will be ignored", "Connectivity");
            }
            
            // Group host results by category for proper presentation
            bool azureAccess = true;
            // All three access flags start true, so an empty result list reports every domain as
            // reachable. A flag only becomes false when a matching host fails.
            bool teamViewerAccess = true; // Assume true until a Teamviewer check fails
            bool oblerelDomainAccess = true;
            
            // Track individual teamviewer tunnel hosts to support domain fallback
            bool routerTunnelSuccess = false;
            bool routerTunnelFailed = false;
            bool masterTunnelSuccess = false;
            bool masterTunnelFailed = false;
            bool routerCNTunnelSuccess = false;
            bool routerCNTunnelFailed = false;

            foreach (var result in results)
            {
                // The status must be exactly "OK", with matching case, for the host to count as a
                // success.
                bool isSuccess = result.Status == "OK";
                // An "ignored" host never clears an access flag, but an ignored host that reports
                // "OK" still counts as a tunnel success. A host that is both failed and ignored
                // sets neither the success flag nor the failure flag.
                bool isIgnored = result.HostStatus?.ToLower() == "ignored";
                // Only hosts that start with "router" and end in ".teamviewer.com" count as .com
                // router tunnels. A host that matches neither tunnel pattern falls through to the
                // strict check, where any single failure clears TeamViewer access.
                bool isRouterTunnel = result.Host.StartsWith("router") && result.Host.EndsWith(".teamviewer.com");
                bool isMasterTunnel = result.Host.StartsWith("master") && result.Host.EndsWith(".teamviewer.com");
                // The .cn router tunnel is matched on its suffix alone. It gets its own success
                // and failure pair, so a .cn success never makes up for a failed .com router
                // tunnel, and a .com success never makes up for a failed .cn one.
                bool isRouterCNTunnel = result.Host.EndsWith(".rlb.router.teamviewer.cn");
                
                switch (result.Category?.ToLower())
                {
                    case "azure":
                        if (!isSuccess && !isIgnored)
                            azureAccess = false;
                        continue;
                        
                    case "oblerel":
                        if (!isSuccess && !isIgnored)
                            oblerelDomainAccess = false;
                        continue;
                        
                    case "teamviewer":
                    // Hosts with a missing or unknown category fall through to the TeamViewer
                    // rules. In Data Sync Only mode they are skipped together with the TeamViewer
                    // hosts.
                    default:
                        // Skip TeamViewer checks in Data Sync Only mode
                        if (IsDataSyncOnlyMode)
                        {
                            connectivityLogs.AppendLine("  Skipping TeamViewer check: " + result.Host + " (Data Sync Only mode)");
                            continue;
                        }
                        // Handle TeamViewer checks or hosts without category
                        // Track individual teamviewer tunnel hosts for domain fallback
                        if (isRouterTunnel)
                        {
                            if (isSuccess)
                                routerTunnelSuccess = true;
                            if (!isSuccess && !isIgnored)
                                routerTunnelFailed = true;
                        }
                        else if (isMasterTunnel)
                        {
                            if (isSuccess)
                                masterTunnelSuccess = true;
                            if (!isSuccess && !isIgnored)
                                masterTunnelFailed = true;
                        }
                        else if (isRouterCNTunnel)
                        {
                            if (isSuccess)
                                routerCNTunnelSuccess = true;
                            if (!isSuccess && !isIgnored)
                                routerCNTunnelFailed = true;
                        }
                        else if (!isSuccess && !isIgnored)
                        {
                            // Other teamviewer hosts (ends/queue/push/etc.) - strict check
                            teamViewerAccess = false;
                        }
                        continue;
                }
            }
            
            // Domain fallback: a failed tunnel host is tolerated as long as another
            // tunnel host of the same kind succeeded.
            // Only applies when not in Data Sync Only mode (TV checks are already skipped).
            if (!IsDataSyncOnlyMode)
            {
                // .com domain: if one router tunnel failed but another succeeded, TV domain is accessible
                if (routerTunnelFailed && !routerTunnelSuccess)
                    teamViewerAccess = false; // No success proof within .com domain
                // Master tunnel: if it failed and another master succeeded, domain is accessible
                if (masterTunnelFailed && !masterTunnelSuccess)
                    teamViewerAccess = false;
                // .cn domain: if a router .cn tunnel failed but another succeeded, TV domain is accessible
                if (routerCNTunnelFailed && !routerCNTunnelSuccess)
                    teamViewerAccess = false;
            }

            // In Data Sync Only mode the TeamViewer flag is still returned as true because no
            // TeamViewer check ran. The log line shows SKIPPED so that this true is not read as a
            // passed check.
            string tvAccessLog = IsDataSyncOnlyMode ? "SKIPPED (Data Sync Only)" : (teamViewerAccess ? "OK" : "FAIL");
            connectivityLogs.AppendLine($"Result categorization completed: IoT Hub: {(azureAccess ? "OK" : "FAIL")}, TeamViewer: {tvAccessLog}, Oblerel: {(oblerelDomainAccess ? "OK" : "FAIL")}");
            
            connectivityLogs.AppendLine(FormatConnectivityResultsTable(results));
            connectivityLogs.AppendLine($"Connectivity check completed: {results.Count} endpoints tested");
            
            return new NetworkCategorizationResult 
            { 
                IotHubAccess = azureAccess,
                TeamViewerIsAccessible = teamViewerAccess,
                OblerelDomainIsAccessible = oblerelDomainAccess,
                ConnectivityLogs = connectivityLogs 
            };
        }
        
        /// <summary>
        /// Executes permission checks for registry and installation access.
        /// </summary>
        private async System.Threading.Tasks.Task<PermissionCheckResult> 
            ExecutePermissionChecksAsync(StringBuilder connectivityLogs, CancellationToken cancellationToken)
        {
            ConnectivityCheckProgressText = GetResource("CheckingSystemPermissions");
            
            // Execute all permission checks in parallel
            var checkTasks = new[]
            {
                CheckRegistryWriteAccess(cancellationToken),
                CanInstallInstallerAsync(cancellationToken),
                CanInstallServiceAsync(cancellationToken)
            };

            // Execute all checks in parallel - much faster
            var results = await Task.WhenAll(checkTasks);
            
            connectivityLogs.AppendLine("Permission checks completed");
            
            // Check again after async operations
            cancellationToken.ThrowIfCancellationRequested();
            
            bool registryWritable = results[0];
            bool appInstallable = results[1];
            bool serviceInstallable = results[2];

            // If any normal permission checks failed, perform elevated checks
            // to determine the actual cause.
            if (!appInstallable || !serviceInstallable || !registryWritable)
            {
                // Perform elevated checks to diagnose actual failure cause
                var adminResult = await Task.Run(() => 
                    CheckAdminAccess(), cancellationToken);

                bool prevRegistryWritable = registryWritable;
                bool prevAppInstallable = appInstallable;
                bool prevServiceInstallable = serviceInstallable;

                // A check passes if either the normal or the elevated check succeeded
                registryWritable = registryWritable || adminResult.RegistryWriteSuccess;
                appInstallable = appInstallable || adminResult.SoftwareInstallSuccess;
                serviceInstallable = serviceInstallable || adminResult.ServiceInstallSuccess;

                // Log elevated permission check details to help diagnose permission issues
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[Admin Check] Registry Access Results: Core={adminResult.RegistryWriteSuccess}, Service={adminResult.ServiceInstallSuccess}, Software={adminResult.SoftwareInstallSuccess}, HKLM_Proxy={adminResult.HKLMProxyAccessSuccess}, HKCU_Proxy={adminResult.HKCUProxyAccessSuccess}");
                
                // Check HKCU access before installation (proxy settings write to HKCU)
                if (!adminResult.HKCUProxyAccessSuccess)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, 
                        "[Proxy Access] CRITICAL: Cannot write to HKCU\\SOFTWARE\\OblerelConnect\\ProxySettings - proxy configuration will fail during installation. User may need to run as Administrator or check antivirus/security software.");
                }
                
                // Check HKLM access (MSI will write here during elevated installation, not during BA phase)
                if (!adminResult.HKLMProxyAccessSuccess)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, 
                        "[Proxy Access] WARNING: Cannot write to HKLM\\SOFTWARE\\OblerelConnect\\ProxySettings during BA phase (non-elevated). This is expected behavior - MSI will handle HKLM write during elevated installation phase.");
                }
                else
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, 
                        "[Proxy Access] SUCCESS: Can write to both HKLM and HKCU proxy registry paths");
                }
                
                // Reduce UI flickering by batching property changes during state update
                // Use PropertyChangeSuppressor to group notifications into single batch update
                using (SuppressPropertyChanges())
                {
                    // First-attempt statuses may have been false, 
                    // but elevated check confirms it's actually possible
                    if (!prevRegistryWritable && registryWritable) RegistryWriteAccessStatus = true;
                    if (!prevAppInstallable && appInstallable) AppInstallStatus = true;
                    if (!prevServiceInstallable && serviceInstallable) ServiceInstallationAccessStatus = true;
                }
            }
            
            return new PermissionCheckResult 
            { 
                RegistryWritable = registryWritable,
                AppInstallable = appInstallable,
                ServiceInstallable = serviceInstallable
            };
        }
    }
}
