/*
 * Drives the installer wizard for the WiX bootstrapper: it decides which wizard buttons are shown
 * and enabled for each InstallPhase, and turns Install, Repair, Uninstall and Modify clicks into
 * engine plans. Every operation that plans uses the _isPlanning flag to ignore repeat clicks while
 * it is working. Install, repair and uninstall start a log session and then call
 * ConnectBootstrapper.Plan, and repair and uninstall first check the proxy credentials. Modify
 * reloads region data, retries when the proxy asks for authentication, and then moves to the
 * Component page. Registry snapshots taken before an operation let the result screen report each
 * component separately after the bundle finishes.
 */
using Connect.Utils;
using ConnectBA.Helpers;
using ConnectBA.Logging;
using ConnectBA.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using ProxyFramework.Helpers;
using ProxyFramework.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Management;
using ConnectBA.TeamViewerUtil;
using ConnectBA.Regions;
using ConnectBA.Validator;
using System.Net;
using System.Threading;
using System.Net.Http;

namespace ConnectBA
{
    public partial class InstallationViewModel : PropertyNotifyBase, IDisposable
    {
        /// <summary>
        /// Each command field is created on first access by the ??= in its property, so later reads
        /// return the same RelayCommand instance.
        /// </summary>
        private ICommand _nextCommand;
        private ICommand _backCommand;
        private ICommand _installCommand;
        private ICommand _repairCommand;
        private ICommand _uninstallCommand;
        private ICommand _modifyCommand;
        private ICommand _restartCommand;
        private ICommand _runConnectivityCheckCommand;

        private const string SYNCCLIENTINSTALLER_PKG = "SyncClientInstaller";
        private const string NOTIFICATIONCLIENTINSTALLER_PKG = "NotificationClientInstaller";
        private bool _isRDSChosen = false;
        private bool _isSyncClientChosen = false;
        private bool _allowComponentView;
        private bool _isDataCollectionSupported;
        /// <summary>
        /// True only while OnModify reloads the countries and the token.
        /// </summary>
        private bool _isOnModifying = false;
        /// <summary>
        /// Snapshots of what is installed, refreshed by UpdateInstallFlags and RepairCommand. The
        /// status and result properties read these values and not the live registry, so they
        /// describe the machine as it was at the last refresh.
        /// </summary>
        private bool _isOblerelConnectTeamViewerInstalled = false;
        private bool _isOblerelConnectSyncClientInstalled = false;

        // Connectivity check properties
        private CancellationTokenSource _connectivityCheckCts;
        private bool _isConnectivityCheckInProgress;
        private string _connectivityCheckProgressText = "Running connectivity checks...";
        private bool _allConnectivityChecksPassed = false;
        private bool _iotHubConnectivityStatus = false;
        private bool _teamViewerConnectivityStatus = false;
        private bool _oblerelDomainConnectivityStatus = false;
        private bool _registryWriteAccessStatus = false;
        private bool _serviceInstallationAccessStatus = false;
        private bool _appInstallStatus = false;
        private bool _isInstallerNeededRunAsAdmin = false;
        private string _ioTHubError = string.Empty;
        private string _teamViewerError = string.Empty;
        private string _oblerelDomainError = string.Empty;
        private string _registryWriteError = string.Empty;
        private string _serviceInstallError = string.Empty;
        private string _appInstallError = string.Empty;

        // Data Sync Only mode
        private bool _isDataSyncOnlyMode = false;

        private bool _isRunCheckEnabled = false;
        private bool _isConnectivityResultVisible = false;

        private const uint SC_MANAGER_CREATE_SERVICE = 2u;
        private readonly Dictionary<string, int> _downloadRetries = new Dictionary<string, int>();
        private DateTime _executePackageStart;
        private string _enrollmentServer;
        private bool _disposed;
        private bool _teamViewerConfigurationExecuted;
        private string _teamViewerSettingsFilePath;

        private bool _isCountriesInitialized;
        private bool _isModifying;
        private string _message;
        private bool _downgrade;
        private string _instrumentId;
        private string _serialNumber;
        private string _languageId;
        private CountryInformation _selectedCountry;
        private string _selectedCountryAbbrFromRegistry;
        private string _contactName;
        private string _contactEmail;
        private string _welcomeLink;
        private bool _acceptEula;
        private bool _acceptRequirements;
        private bool _isRequirementConsentCkEnabled;
        private string _token;
        private string _appsettingJsonContent;
        private string _productLine;
        private string _license;
        private string _eulaLicense;
        private bool _isIvdProduct;
        private string _bundleVersion;
        private InstallPhase _installPhase;
        private bool _isRequestCompleted;
        private bool _isPlanning;
        private bool _isContactViewDisplayed;
        private bool _propertyChangesSuppressed;
        private Dictionary<string, int> _propertyChangeTracker;

        /// <summary>
        /// ThreadStatic gives each thread its own copy of this field. The field has no initializer,
        /// so it starts as null on every thread and must be created before each thread first uses
        /// it.
        /// </summary>
        [ThreadStatic]
        private static StringBuilder _stringBuilder;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a call failed. A non-zero handle
        /// returned here has to be released with CloseServiceHandle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true)]
        private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        #region Commands

        /// <summary>
        /// Contact counts as a Next page only when the component view is allowed. Without that
        /// view, Contact is the last page and Install takes Next's place there (see
        /// IsInstallVisible).
        /// </summary>
        public ICommand NextCommand => _nextCommand
            ??= new RelayCommand(
                OnNextCommandExecuted,
                param => IsWaitingState
                         && (InstallPhase == InstallPhase.LanguageSelection
                             || InstallPhase == InstallPhase.Eula
                             || InstallPhase == InstallPhase.ConnectivityCheck
                             || InstallPhase == InstallPhase.Instrument
                             || InstallPhase == InstallPhase.License
                             || (AllowComponentView && InstallPhase == InstallPhase.Contact)
                             ));

        /// <summary>
        /// Visibility follows CanExecute, while IsNextEnabled decides separately whether the
        /// visible button can be pressed.
        /// </summary>
        public bool IsNextVisible => NextCommand.CanExecute(this);

        public bool IsNextEnabled
        {
            get
            {
                // Each phase has its own gate: ConnectivityCheck needs every check passed and a
                // country chosen, Instrument needs a non-blank id, a serial number and a country,
                // Eula needs AcceptEula, and License needs AcceptRequirements. Any other phase
                // returns true. For example, Contact returns true, and Instrument with
                // SerialNumber set to "  " returns false.
                if (InstallPhase == InstallPhase.ConnectivityCheck)
                {
                    return AllConnectivityChecksPassed && SelectedCountry != null;
                }
                else if (InstallPhase == InstallPhase.Instrument)
                {
                    return !string.IsNullOrWhiteSpace(InstrumentId) && !string.IsNullOrWhiteSpace(SerialNumber) && SelectedCountry != null;
                }
                else if (InstallPhase == InstallPhase.Eula)
                    return AcceptEula;
                else
                    return !(InstallPhase == InstallPhase.License) || AcceptRequirements;

            }
        }

        /// <summary>
        /// Back is refused on Component while modifying, because ModifyCommand jumps straight from
        /// the modify view to Component and no wizard page comes before it in that flow.
        /// </summary>
        public ICommand BackCommand => _backCommand
            ??= new RelayCommand(GoBack,
                param => IsWaitingState
                         && (InstallPhase == InstallPhase.Eula
                             || InstallPhase == InstallPhase.ConnectivityCheck
                             || InstallPhase == InstallPhase.Instrument
                             || InstallPhase == InstallPhase.License
                             || InstallPhase == InstallPhase.Contact
                             || (InstallPhase == InstallPhase.Component && !_isModifying)));

        public bool IsBackVisible => BackCommand.CanExecute(this);

        /// <summary>
        /// CanExecute needs the install page to be showing and at least one component to be chosen.
        /// The body then checks customer info, saves settings, waits in OnInstall for any competing
        /// installer, and plans either Modify or Install.
        /// </summary>
        public ICommand InstallCommand => _installCommand ??= new RelayCommand(async param =>
        {
            using (new WaitCursor())
            {
                try
                {
                    ConnectBootstrapper.View?.UpdateSources();
                    if (_isPlanning)
                        return;

                    // When the component view is off, the customer-info check and consent post
                    // happen here. A false result returns before _isPlanning is set, so the user
                    // stays on the page and can correct the input.
                    if (!AllowComponentView && !SaveCustomerInfo())
                        return;

                    Message = string.Empty;

                    LogZipHelper.InitializeSession();
                    InstallSettings.SaveSettings(this);
                    // _isPlanning is set before OnInstall is awaited, so a click while it waits
                    // for competing installers returns above. An exception clears it below, so the
                    // user can try again.
                    _isPlanning = true;
                    await OnInstall();
                    // ModifyCommand sets _isModifying, and that flag decides whether the engine
                    // plans a modify or a fresh install.
                    if (_isModifying)
                        ConnectBootstrapper.Plan(LaunchAction.Modify);
                    else
                        ConnectBootstrapper.Plan(LaunchAction.Install);
                }
                catch (Exception e)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error,
                        $"InstallCommand unhandled exception: {e}");
                    _isPlanning = false;
                }
            }
        }, param => IsInstallVisible && IsAtLeastOneComponentChosen);

        /// <summary>
        /// Install sits on Component, or on Contact when there is no component view. It disappears
        /// once planning starts, which also disables InstallCommand.
        /// </summary>
        public bool IsInstallVisible
        {
            get
            {
                return IsWaitingState &&
                      ((InstallPhase == InstallPhase.Component)
                          || (AllowComponentView == false && InstallPhase == InstallPhase.Contact)) &&
                       !_isPlanning;
            }
        }

        /// <summary>
        /// Runs only from the modify view. _isPlanning is set before the proxy check is awaited, so
        /// a second click during the await returns at the guard. A cancelled proxy check clears the
        /// flag again.
        /// </summary>
        public ICommand RepairCommand => _repairCommand ??= new RelayCommand(async param =>
        {
            using (new WaitCursor())
            {
                if (_isPlanning) return;
                _isPlanning = true;

                // Check proxy authentication before planning
                if (!await ValidateProxyCredentialsForOperationAsync())
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Modify operation cancelled - proxy credentials not provided");
                    _isPlanning = false;
                    return;
                }

                _isOblerelConnectTeamViewerInstalled = IsOblerelConnectTeamViewerInstalled();
                _isOblerelConnectSyncClientInstalled = IsOblerelConnectSyncClientInstalled();
                // The options are written as "1" or "0" from the fresh registry snapshot so the
                // repair plan covers exactly the components found on the machine. If the engine
                // model is absent, the options are not written.
                var stringVariables = ConnectBootstrapper.Model?.Engine?.StringVariables;
                if (stringVariables != null)
                {
                    stringVariables["TEAMVIEWER_INSTALL_OPTION"] = _isOblerelConnectTeamViewerInstalled ? "1" : "0";
                    stringVariables["SYNCCLIENT_INSTALL_OPTION"] = _isOblerelConnectSyncClientInstalled ? "1" : "0";
                }
                LogZipHelper.InitializeSession();

                ConnectBootstrapper.Plan(LaunchAction.Repair);
            }
        }, param => IsModifyViewVisible);

        public bool IsRepairVisible => RepairCommand.CanExecute(this);

        public ICommand UninstallCommand => _uninstallCommand ??= new RelayCommand(async param =>
        {
            if (_isPlanning)
                return;

            // The wait cursor is set on the dispatcher thread. The failure and cancel paths go
            // through ResetUiState, which sets the arrow cursor again.
            ConnectBootstrapper.Dispatcher.Invoke(() => Mouse.OverrideCursor = Cursors.Wait);
            try
            {
                SetBusyUiState();
                ConnectBootstrapper.Dispatcher.Invoke(() =>
                    Root.ProgressViewModel.Message = GetResource("PreparingToUninstall"));
                Root.ProgressViewModel.Progress = 0;
                // Set before the proxy await, so a repeat click returns at the guard at the top.
                _isPlanning = true;

                // Check proxy authentication before planning
                if (!await ValidateProxyCredentialsForOperationAsync())
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Uninstall operation cancelled - proxy credentials not provided");
                    ResetUiState();
                    _isPlanning = false;
                    return;
                }

                // Snapshots the installed components just before planning, so the result screen
                // can compare against them.
                UpdateInstallFlags();
                LogZipHelper.InitializeSession();
                ConnectBootstrapper.Plan(LaunchAction.Uninstall);
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Error in UninstallCommand: " + ex.Message);
                ResetUiState();
                _isPlanning = false;
            }
        }, param => IsModifyViewVisible);

        public bool IsUninstallVisible => UninstallCommand.CanExecute(this);

        /// <summary>
        /// TV_GROUP_DELAY is also used by OnInstall as a 1000 ms pause after competing installer
        /// processes are terminated.
        /// </summary>
        private const int MAX_TV_GROUP_RETRY_COUNT = 120;
        private const int MAX_TV_GROUP_RETRY_COUNT_MANUAL_PROXY = 60;
        private const int TV_GROUP_DELAY = 1000;
        private const int MAX_TV_GROUP_ASSIGN_TRY_COUNT = 3;
        private const int RETRY_TV_GROUP_LOOKUP_COUNT = 10;
        private const int FAILED_TO_INSTALL_TEAMVIEWER_CLIENT = 2;
        private const int FAILED_TO_ASSIGN_TEAMVIEWER_GROUP = 3;
        private string _tvApiToken = string.Empty;
        private string _tvInstallerId = string.Empty;

        /// <summary>
        /// Reloads the region data through OnModify and opens the Component page. A WebException
        /// that IsProxyAuthError recognises shows the proxy dialog and retries. Any other exception
        /// shows a network error and keeps the modify view.
        /// </summary>
        public ICommand ModifyCommand => _modifyCommand ??= new RelayCommand(param =>
        {
            if (_isModifying)
                return;

            // Taken before the modify runs, so IsRDSApplied and the related properties can tell
            // components that were already there from ones added now.
            UpdateInstallFlags();

            // Each proxy failure whose dialog the user confirms adds one to attempt. Three
            // failures in a row leave attempt at 3 with retry still true, so the loop stops after
            // three OnModify tries and the NetworkError box below is shown.
            int attempt = 0;
            bool retry;

            do
            {
                retry = false;
                try
                {
                    SetBusyUiState();
                    InstallSettings.SaveSettings(this);

                    using (new WaitCursor())
                    {
                        if (!OnModify())
                            return;
                    }

                    break;
                }
                catch (WebException webEx) when (IsProxyAuthError(webEx))
                {
                    retry = HandleProxyAuthError(webEx, ref attempt, 2);
                    if (!retry) return;
                }
                catch (Exception ex)
                {
                    LogAndShowError(ex);
                    return;
                }
                finally
                {
                    // Runs for break, return and the retry path alike, so the UI is re-enabled
                    // after every try.
                    ResetUiState();
                }

            } while (retry && attempt <= 2);

            // Still retrying after the last proxy dialog: the proxy keeps refusing, so the wizard
            // stays on the modify view.
            if (retry)
            {
                ShowErrorMessageBox(GetResource("NetworkError"));
                return;
            }

            // _isModifying hides the modify view (IsModifyViewVisible) and changes how Back,
            // Install and the result flags behave.
            _isModifying = true;
            InstallPhase = InstallPhase.Component;

        }, param => IsModifyViewVisible && AllowComponentView && IsAtLeastOneComponentCanBeChosen);

        /// <summary>
        /// False only when both components are already installed, which is when Modify has nothing
        /// left to add. The registry is read again on every evaluation.
        /// </summary>
        public bool IsAtLeastOneComponentCanBeChosen
        {
            get
            {
                return !IsOblerelConnectTeamViewerInstalled() || !IsOblerelConnectSyncClientInstalled();
            }
        }

        /// <summary>
        /// The modify view appears only for a detected existing install with the engine idle. It
        /// hides once a modify or any planning has started.
        /// </summary>
        public bool IsModifyViewVisible =>
            Root.DetectState == DetectionState.Present && Root.InstallState == InstallationState.Waiting
                && !_isModifying && !_isPlanning;

        public bool IsModifyVisible => ModifyCommand.CanExecute(this);

        private void UpdateInstallFlags()
        {
            _isOblerelConnectTeamViewerInstalled = IsOblerelConnectTeamViewerInstalled();
            _isOblerelConnectSyncClientInstalled = IsOblerelConnectSyncClientInstalled();
        }

        private void SetBusyUiState()
        {
            ToggleUiState(false);
        }

        /// <summary>
        /// Marshals to the dispatcher because it is called from background continuations. Failures
        /// are logged and not rethrown, so the call is safe inside finally blocks and catch
        /// handlers.
        /// </summary>
        private void ResetUiState()
        {
            try
            {
                ConnectBootstrapper.Dispatcher.Invoke(() =>
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                    ToggleUiState(true);
                });
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Error,
                    "ResetUiState failed to run on UI thread: " + ex.Message
                );
            }
        }

        /// <summary>
        /// Returns true when the user confirmed new proxy settings. In that case it applies them
        /// and increments attempt, which the caller's retry limit counts. A cancelled dialog sets
        /// Message, shows the network error and returns false.
        /// </summary>
        private bool HandleProxyAuthError(WebException ex, ref int attempt, int maxProxyRetries)
        {
            // Reset cursor BEFORE showing modal dialog (prevents permanent wait cursor)
            ConnectBootstrapper.Dispatcher.Invoke(() => Mouse.OverrideCursor = Cursors.Arrow);

            SecureLogger.Log(LogLevel.Error,
                "Proxy authentication required (HTTP 407) during modify operation. Showing proxy configuration dialog.",
                "Proxy");

            bool proxyDialogSuccess = false;

            try
            {
                // Clearing the override during the modal dialog gives the dialog the normal
                // cursor. The finally block then sets the arrow cursor again whether the dialog
                // succeeded or threw.
                ConnectBootstrapper.Dispatcher.Invoke(() => Mouse.OverrideCursor = null);

                proxyDialogSuccess = ProxyHelper.ShowProxySettingsDialogWithSystemProxy(ConnectBootstrapper.View, true);
            }
            finally
            {
                // Always restore the arrow cursor after dialog closes
                ConnectBootstrapper.Dispatcher.Invoke(() => Mouse.OverrideCursor = Cursors.Arrow);
            }

            if (proxyDialogSuccess)
            {
                SecureLogger.Log(LogLevel.Verbose,
                    "Proxy credentials updated by user, retrying modify operation",
                    "Proxy");
                // Applied before returning, so the next OnModify try already uses the new
                // credentials.
                ApplySavedProxySettings();
                attempt++;
                return true;
            }

            SecureLogger.Log(LogLevel.Error, "User cancelled proxy configuration.", "Proxy");
            Message = GetResource("NetworkError");
            ShowErrorMessageBox(Message);

            return false;
        }

        /// <summary>
        /// Logs the full exception text through the LogAzureException format but shows the user
        /// only the generic network error.
        /// </summary>
        private void LogAndShowError(Exception ex)
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error,
                string.Format(CultureInfo.InvariantCulture,
                    Resources.LogAzureException, ex));

            ShowErrorMessageBox(GetResource("NetworkError"));
        }

        /// <summary>
        /// The window is closed before the restart starts. The arguments -r -t 0 tell shutdown.exe
        /// to reboot with no delay.
        /// </summary>
        public ICommand RestartCommand => _restartCommand ??= new RelayCommand(param =>
        {
            ConnectBootstrapper.View?.Close();
            System.Diagnostics.Process.Start("shutdown.exe", "-r -t 0");
        }, null);

        /// <summary>
        /// The in-progress check stops a second connectivity run from starting while one is still
        /// running.
        /// </summary>
        public ICommand RunConnectivityCheckCommand => _runConnectivityCheckCommand ??=
            new RelayCommand(
                OnRunConnectivityCheckCommandExecuted,
                param => IsRunCheckEnabled && !IsConnectivityCheckInProgress);

        #endregion COmmands

        #region Install

        /// <summary>
        /// Returns false, with an error box already shown, when the region data is empty or cannot
        /// be parsed into countries. On success the country list, the selected country and the
        /// token are refreshed for the current language.
        /// </summary>
        bool OnModify()
        {
            this._isOnModifying = true;

            // The region XML is cached in _regionXmlText, so it is fetched only while the cache is
            // still empty.
            if (string.IsNullOrEmpty(this._regionXmlText))
                this._regionXmlText = global::Connect.Utils.EnrollApis.GetRegionXmlText();
            if (string.IsNullOrEmpty(this._regionXmlText))
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogAzureFileEmpty));

                ShowErrorMessageBox(GetResourceWithZipPath("InstallationFailed"));
                return false;
            }

            // Country names depend on LanguageId, so the list is rebuilt from the cached XML every
            // time.
            this.Countries = RegionConfigHelper.GetAllCountries(this._regionXmlText, this.LanguageId);
            if (this.Countries == null)
            {
                ShowErrorMessageBox(GetResourceWithZipPath("InstallationFailed"));
                return false;
            }

            // Matches the stored abbreviation case-insensitively, so "de" and "DE" select the same
            // country.
            this.SelectedCountry = this.Countries.Find(c => c.Abbreviation.Equals(this.SelectedCountryAbbrFromRegistry, StringComparison.OrdinalIgnoreCase));
            RefreshToken();
            this._isOnModifying = false;
            return true;
        }

        /// <summary>
        /// Returns true straight away if the contact page was never shown. Otherwise it checks the
        /// name first and then the email, and stops at the first failure with a warning and Message
        /// set. Only valid input reaches PostConsent, whose result is returned.
        /// </summary>
        public bool SaveCustomerInfo()
        {
            if (!_isContactViewDisplayed)
                return true;

            bool result;

            if (!CustomerInfoValidator.ValidateCustomerName(this.ContactName))
            {
                Message = GetResource("NeedValidContactNameError");
                ShowWarningMessageBox(Message);
                return false;
            }
            if (!CustomerInfoValidator.ValidateCustomerEmail(this.ContactEmail))
            {
                Message = GetResource("NeedValidContactEmailError");
                ShowWarningMessageBox(Message);
                return false;
            }

            using (new WaitCursor())
            {
                result = this.PostConsent();
            }

            return result;
        }

        public void PostCancelEvent()
        {
            using (new WaitCursor())
            {
                // Cancelling while the engine is applying is recorded as
                // USER_CANCELED_INSTALLATION (2). Earlier cancels keep the existing Failure value.
                if (Root.InstallState == InstallationState.Applying)
                {
                    // If spinner is visible and a back, then the user has canceled the installation
                    Failure = USER_CANCELED_INSTALLATION;
                }

                // The failure event is posted only while an install is being planned, with
                // FAILURE_STATUS (2) and the current Failure code.
                if (IsPlanningInstall)
                {
                    PostEvent(FAILURE_STATUS, Failure, "Installation canceled");
                }
            }

            // Refreshes the snapshots so the completion screen reflects what is installed after
            // the cancel.
            UpdateInstallFlags();
            IsRequestCompleted = true;
            Root.ProgressViewModel.CompleteProgress("Installation was cancelled");
        }

        /// <summary>
        /// Before anything is written, it checks for another Windows Installer run. It first tries
        /// to terminate the competing processes and then pauses for one second. If termination
        /// throws, it polls every two seconds until none is detected. Component choices and the
        /// configuration files follow afterwards.
        /// </summary>
        protected virtual async Task OnInstall()
        {
            if (IsMsiInstallationRunning())
            {
                // Notify user
                string message = GetResource("AnotherMsiRunningTerminating");
                ConnectBootstrapper.Dispatcher.Invoke(() => Message = message);

                // Try to stop competing msiexec processes
                try
                {
                    // The returned count is only logged. The run continues whether it is zero or
                    // more.
                    int killed = MsiProcessKiller.TerminateCompetingMsiProcesses(ConnectBootstrapper.Model?.Engine);
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"Terminated {killed} competing MSI processes");
                    await Task.Delay(TV_GROUP_DELAY);
                }
                catch (Exception ex)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Failed to terminate competing MSI processes: " + ex.Message);
                    message = GetResource("AnotherMsiRunningWaiting");
                    ConnectBootstrapper.Dispatcher.Invoke(() => Message = message);

                    // wait until that install is finished
                    while (IsMsiInstallationRunning())
                    {
                        await Task.Delay(2000);
                    }
                }
                ConnectBootstrapper.Dispatcher.Invoke(() => Message = string.Empty);
            }

            // Chosen components are posted only when the component view exists. Without that view
            // the user never picks components.
            if (AllowComponentView)
                PostUserChosenComponents();

            InstallAppSettingsAndInstrumentFile();
        }

        /// <summary>
        /// The UI is disabled for the whole token request and re-enabled in finally on success,
        /// failure or exception. An exception is turned into a readable message with
        /// NeedValidIdsError as the fallback, shown as a warning, and the method returns false.
        /// </summary>
        private async Task<bool> PostCreateTokenAsync()
        {
            try
            {
                await ToggleUiStateAsync(false);
                return await RefreshTokenAsync();
            }
            catch (Exception ex)
            {
                string error = Enrollment.DecodeException(ex, "enrollment", GetResource("NeedValidIdsError"));
                ShowWarningMessageBox(error);
                return false;
            }
            finally
            {
                await ToggleUiStateAsync(true);
            }
        }
        #endregion

        #region Private
        /// <summary>
        /// Returns whether an msiexec process is running that might interfere with our installation.
        /// </summary>
        private bool IsMsiInstallationRunning()
        {
            try
            {
                return MsiProcessKiller.IsCompetingMsiRunning();
            }
            catch (System.Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Failed to check for running MSI installations: " + ex.Message);
                // Reporting false on error lets installation go ahead rather than blocking on a
                // check that cannot run.
                return false;
            }
        }

        /// <summary>
        /// With Data Sync Only on, RDS is unchecked and locked in both fresh-install and modify
        /// mode. With it off, only a fresh install re-enables and re-checks RDS and sets the engine
        /// variable DataSyncOnly to "0". In modify mode with it off, the RDS state and the variable
        /// are left as they are.
        /// </summary>
        private void ApplyDataSyncOnlyRDSState(bool isDataSyncOnlyEnabled, bool isModifyMode)
        {
            if (isDataSyncOnlyEnabled)
            {
                IsRDSChoosed = false;
                IsRDSEnabled = false;
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                    (isModifyMode ? "Modify" : "Fresh install") + ": Data Sync Only enabled - RDS disabled/unchecked");
                return;
            }

            if (!isModifyMode)
            {
                IsRDSEnabled = true;
                IsRDSChoosed = true;
                var stringVariables = ConnectBootstrapper.Model?.Engine?.StringVariables;
                if (stringVariables != null)
                    stringVariables["DataSyncOnly"] = "0";
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "Data Sync Only disabled - RDS re-enabled and registry cleared");
            }
        }

        #endregion Private
        #region Properties

        /// <summary>
        /// Each flag property reads and writes its field under lock(this) and returns early on an
        /// unchanged value, so setting the same value raises no notification.
        /// </summary>
        public bool IsRDSChoosed
        {
            get
            {
                lock (this)
                {
                    return this._isRDSChosen;
                }
            }
            set
            {
                lock (this)
                {
                    if (this._isRDSChosen == value)
                    {
                        return;
                    }

                    this._isRDSChosen = value;
                }
                // Notifications are raised outside the lock, so handlers that read other locked
                // properties do not run while this lock is held. IsRDSStatusVisible depends on
                // this flag, so it is notified too.
                OnPropertyChanged("IsRDSChoosed");
                OnPropertyChanged("IsRDSStatusVisible");
            }
        }

        public bool IsSyncClientChoosed
        {
            get
            {
                lock (this)
                {
                    // Always reads false while AllowComponentView is off, whatever was stored, so
                    // the sync client counts as chosen only when the component page exists.
                    return AllowComponentView && this._isSyncClientChosen;
                }
            }
            set
            {
                lock (this)
                {
                    if (this._isSyncClientChosen == value)
                    {
                        return;
                    }

                    this._isSyncClientChosen = value;
                }
                OnPropertyChanged("IsSyncClientChoosed");
                OnPropertyChanged("IsSyncClientStatusVisible");
            }
        }

        public bool IsRDSEnabled
        {
            get
            {
                lock (this)
                {
                    return _isRDSEnabled;
                }
            }
            set
            {
                lock (this)
                {
                    if (_isRDSEnabled == value)
                        return;
                    _isRDSEnabled = value;
                }
                OnPropertyChanged(nameof(IsRDSEnabled));
            }
        }

        public bool IsSyncClientEnabled
        {
            get
            {
                lock (this)
                {
                    return _isSyncClientEnabled;
                }
            }
            set
            {
                lock (this)
                {
                    if (_isSyncClientEnabled == value)
                        return;
                    _isSyncClientEnabled = value;
                }
                OnPropertyChanged(nameof(IsSyncClientEnabled));
            }
        }

        public bool AllowComponentView
        {
            get
            {
                lock (this)
                {
                    return this._allowComponentView;
                }
            }
            set
            {
                lock (this)
                {
                    if (this._allowComponentView == value)
                    {
                        return;
                    }

                    this._allowComponentView = value;
                }
                OnPropertyChanged("AllowComponentView");
                // ModifyCommand's CanExecute depends on AllowComponentView, so IsModifyVisible is
                // notified as well.
                OnPropertyChanged("IsModifyVisible");
            }
        }

        public bool IsDataCollectionSupported
        {
            get
            {
                lock (this)
                {
                    return this._isDataCollectionSupported;
                }
            }
            set
            {
                lock (this)
                {
                    if (this._isDataCollectionSupported == value)
                    {
                        return;
                    }

                    this._isDataCollectionSupported = value;
                }
                OnPropertyChanged("IsDataCollectionSupported");
            }
        }

        /// <summary>
        /// While a change is being planned, this follows the user's checkbox. Otherwise it follows
        /// the installed snapshot. For example, with no change planned and the remote-support
        /// client found at the last refresh, it returns true even if the checkbox is clear.
        /// </summary>
        public bool IsRDSStatusVisible => (IsPlanningChange && IsRDSChoosed) || (!IsPlanningChange && _isOblerelConnectTeamViewerInstalled);

        public bool IsSyncClientStatusVisible => (IsPlanningChange && IsSyncClientChoosed) || (!IsPlanningChange && _isOblerelConnectSyncClientInstalled);

        public bool IsApplied => Root.InstallState == InstallationState.Applied;

        public bool IsFailed => Root.InstallState == InstallationState.Failed;

        /// <summary>
        /// For a failed modify, a component counts as applied if it was there before, or if it was
        /// chosen and is now present and passes the ownership check. For a failed fresh install,
        /// the machine is checked directly, so one component can show success while the bundle
        /// failed. In all other cases the result follows the overall Applied state.
        /// </summary>
        public bool IsRDSApplied
        {
            get
            {
                if (_isModifying && IsFailed)
                {
                    return _isOblerelConnectTeamViewerInstalled || (IsRDSChoosed && IsTeamViewerInstalledForResultScreen());
                }
                else if (!_isModifying && IsFailed)
                {
                    return IsRDSStatusVisible && IsTeamViewerInstalledForResultScreen();
                }
                else
                {
                    return IsRDSStatusVisible && IsApplied;
                }
            }
        }

        /// <summary>
        /// The counterpart of IsRDSApplied. A failed modify marks RDS failed only if it was chosen,
        /// was missing before and is still missing now, so a component that was already installed
        /// never shows as failed.
        /// </summary>
        public bool IsRDSFailed
        {
            get
            {
                if (_isModifying && IsFailed)
                {
                    return IsRDSChoosed && !_isOblerelConnectTeamViewerInstalled && !IsTeamViewerInstalledForResultScreen();
                }
                else if (!_isModifying && IsFailed)
                {
                    return IsRDSStatusVisible && !IsTeamViewerInstalledForResultScreen();
                }
                else
                {
                    return IsRDSStatusVisible && IsFailed;
                }
            }
        }
        /// <summary>
        /// Uses the same three cases as IsRDSApplied, with the SyncClient registry key as the
        /// presence check.
        /// </summary>
        public bool IsSyncClientApplied
        {
            get
            {
                if (_isModifying && IsFailed)
                {
                    return _isOblerelConnectSyncClientInstalled || (IsSyncClientChoosed && IsSyncClientInstalled());
                }
                else if (!_isModifying && IsFailed)
                {
                    return IsSyncClientStatusVisible && IsSyncClientInstalled();
                }
                else
                {
                    return IsSyncClientStatusVisible && IsApplied;
                }
            }
        }
        /// <summary>
        /// For example, in a failed modify where the sync client was chosen, was not installed
        /// before and its key is still missing, this returns true.
        /// </summary>
        public bool IsSyncClientFailed
        {
            get
            {
                if (_isModifying && IsFailed)
                {
                    return IsSyncClientChoosed && !_isOblerelConnectSyncClientInstalled && !IsSyncClientInstalled();
                }
                else if (!_isModifying && IsFailed)
                {
                    return IsSyncClientStatusVisible && !IsSyncClientInstalled();
                }
                else
                {
                    return IsSyncClientStatusVisible && IsFailed;
                }
            }
        }
        #endregion Properties

        #region consts

        /// <summary>
        /// Both branches are checked under HKEY_LOCAL_MACHINE. A component counts as present as
        /// long as its key exists, whatever values the key holds.
        /// </summary>
        private const string OBLEREL_CONNECT_BRANCH = @"Software\Oblerel Dorvinia\OblerelConnect";
        private const string OBLEREL_SYNCCLIENT_BRANCH = @"Software\Oblerel Dorvinia\SyncClient";
        private const string ENROLLMENT_SERVER_VAR = "ENROLLMENTSERVER";
        private const string OblerelDorvinia = "Oblerel Dorvinia";
        private const string Connect = "Connect";
        public const string SyncClientStatusFileName = "meldalin.connect.status";
        private const string DefaultConfigFolder = "config";
        private const string DefaultLogFolder = "log";
        private const string AppsettingsFileName = "appsettings.sync.json";
        private const string InstrumentJsonFileName = "instrument.json";
        private const string EnrollmentServerApiVersion = "v3";
        /// <summary>
        /// Status codes passed to PostEvent. The failure codes below go into Failure to say why an
        /// install stopped.
        /// </summary>
        private const int SUCCESS_STATUS = 1;
        private const int FAILURE_STATUS = 2;
        private const int UNKNOWN_FAILURE = -1;
        private const int FAILED_TO_CONSENT = 1;
        private const int USER_CANCELED_INSTALLATION = 2;
        private const int PACKAGE_EXECUTION_FAILED = 3;
        private const int CACHE_ACQUIRE_FAILED = 4;
        private const int TEAMVIEWER_PACKAGE_FAILED = 5;

        /// <summary>
        /// OpenSubKey returns null for a missing key, and using accepts null, so an absent key
        /// simply yields false.
        /// </summary>
        private static bool IsOblerelConnectInstalled()
        {
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(OBLEREL_CONNECT_BRANCH))
            {
                return subKey != null;
            }
        }

        private static bool IsTeamViewerInstalled()
        {
            return TvUtil.IsTeamViewerInstalled();
        }

        /// <summary>
        /// The result screen also needs TvUtil.IsInstalledTeamViewerOwnedByUs to pass, so a client
        /// that fails that check is not reported as applied.
        /// </summary>
        private static bool IsTeamViewerInstalledForResultScreen()
        {
            if (!TvUtil.IsTeamViewerInstalled())
            {
                return false;
            }

            return TvUtil.IsInstalledTeamViewerOwnedByUs();
        }

        private static bool IsSyncClientInstalled()
        {
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(OBLEREL_SYNCCLIENT_BRANCH))
            {
                return subKey != null;
            }
        }

        /// <summary>
        /// Needs both the product key and the remote-support client. The client alone does not
        /// count as an install made by this product.
        /// </summary>
        private static bool IsOblerelConnectTeamViewerInstalled()
        {
            return IsOblerelConnectInstalled() && IsTeamViewerInstalled();
        }

        /// <summary>
        /// Needs the product key as well as the SyncClient key.
        /// </summary>
        public static bool IsOblerelConnectSyncClientInstalled()
        {
            return IsOblerelConnectInstalled() && IsSyncClientInstalled();
        }

        #endregion consts

        #region Modify admin token

        /// <summary>
        /// Region XML cached by OnModify, and reused on later modify runs as long as it is not
        /// empty.
        /// </summary>
        private string _regionXmlText = string.Empty;
        private string _tvGroupName = string.Empty;
        private string _regionName = string.Empty;

        #endregion Modify admin token

        #region Post message to server

        private bool _unenrollBeginAttempted;
        private ProxySettings _savedProxySettingsForUnenroll = null;

        #endregion Post message to server
    }
}
