/*
 * Holds the installer view model's bindable state and the configuration step for the client
 * managed through TvUtil. Each public property guards its field with lock (this) and returns early
 * on an unchanged value. It may write a verbose engine log line, then raises change notifications
 * outside the lock, including those for derived flags that are computed from InstallPhase, Root's
 * detect and install states, and IsRequestCompleted. Every notification passes through
 * OnPropertyChanged(string), which queues names while suppression is on so that
 * FlushPendingPropertyChanges can raise them later in one pass. ExecuteTeamViewerConfiguration
 * updates the progress message through the dispatcher, branches on the planned action and the
 * install result, and calls DoTeamViewerGroupEnrollment, which on failure either removes only that
 * client or marks the whole run failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ConnectBA.Models;
using ConnectBA.Properties;
using ProxyFramework.Helpers;
using TvUtil =  ConnectBA.TeamViewerUtil.TvUtil;
using ConnectBA.Logging;

namespace ConnectBA
{
    public partial class InstallationViewModel : PropertyNotifyBase, IDisposable
    {
        public string ContactName
        {
            // The getter takes the same lock (this) as the setter, so a read never sees a value
            // halfway through the compare-and-set below.
            get { lock (this) { return _contactName; } }
            set
            {
                lock (this)
                {
                    // The compare and the write sit under one lock, so two threads setting the
                    // same value cannot both pass. An unchanged value returns here and skips both
                    // the log line and the notification.
                    if (_contactName == value)
                        return;
                    _contactName = value;
                }

                // The log runs after the lock is released. When Model or Engine is null, the
                // null-conditional calls skip logging without failing the setter.
                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogSetContactName, value));

                // The single-argument call resolves to the string overload below, so the
                // notification is queued instead of raised while suppression is on.
                OnPropertyChanged(nameof(ContactName));
            }
        }

        public string ContactEmail
        {
            get { lock (this) { return _contactEmail; } }
            set
            {
                lock (this)
                {
                    if (_contactEmail == value)
                        return;
                    // Unlike ContactName, this setter writes no log line before notifying.
                    _contactEmail = value;
                }
                OnPropertyChanged(nameof(ContactEmail));
            }
        }

        public string WelcomeLink
        {
            get { lock (this) { return _welcomeLink; } }
            set
            {
                lock (this)
                {
                    if (_welcomeLink == value)
                        return;
                    _welcomeLink = value;
                }

                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogWelcomeLink, value));

                OnPropertyChanged(nameof(WelcomeLink));
            }
        }

        public bool AcceptEula
        {
            get { lock (this) { return _acceptEula; } }
            set
            {
                lock (this)
                {
                    if (_acceptEula == value)
                        return;
                    _acceptEula = value;
                }

                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogSetAcceptEula, value));

                // IsNextEnabled is notified as well because its value is re-read whenever the EULA
                // acceptance changes.
                OnPropertyChanged(nameof(AcceptEula), nameof(IsNextEnabled));
            }
        }

        public bool AcceptRequirements
        {
            get { lock (this) { return _acceptRequirements; } }
            set
            {
                lock (this)
                {
                    if (_acceptRequirements == value)
                        return;
                    _acceptRequirements = value;
                }

                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogSetAcceptRequirements, value));

                // As with AcceptEula, a change here also makes bindings re-evaluate IsNextEnabled.
                OnPropertyChanged(nameof(AcceptRequirements), nameof(IsNextEnabled));
            }
        }

        public bool IsRequirementConentCkEnabled
        {
            get { lock (this) { return _isRequirementConsentCkEnabled;} }
            // This setter uses the same lock, early return and notify-after-lock pattern as the
            // others in compact form, without logging.
            set { lock (this) {if(_isRequirementConsentCkEnabled == value) return; _isRequirementConsentCkEnabled = value; }
            OnPropertyChanged(nameof(IsRequirementConentCkEnabled));
            }
        }

        public string Token
        {
            get { lock (this) { return _token; } }
            set
            {
                lock (this)
                {
                    if (_token == value)
                        return;
                    _token = value;
                }
                OnPropertyChanged(nameof(Token));
            }
        }

        /// <summary>
        /// This value is read without taking the lock and raises no notification of its own.
        /// </summary>
        public string AppsettingJsonContent => _appsettingJsonContent;

        public InstrumentInfo InstrumentInfo
        {
            get { lock (this) { return _instrumentInfo; } }
            set
            {
                lock (this)
                {
                    if (_instrumentInfo == value)
                        return;
                    _instrumentInfo = value;
                }
                OnPropertyChanged(nameof(InstrumentInfo));
            }
        }

        public string ProductLine
        {
            get { lock (this) { return _productLine; } }
            set
            {
                lock (this)
                {
                    if (_productLine == value)
                        return;
                    _productLine = value;
                }

                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogSetProductline, value));

                OnPropertyChanged(nameof(ProductLine));
            }
        }

        public string License
        {
            get { lock (this) { return _license; } }
            // The setter is private, so only this class can set the license, and each change
            // triggers a navigation.
            private set
            {
                lock (this)
                {
                    if (_license == value)
                        return;
                    _license = value;
                }

                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogSetLicense, value));

                OnPropertyChanged(nameof(License));
                // BeginInvoke queues the navigation without waiting for it. The lambda reads
                // _license when it runs rather than when it is queued, so two quick changes can
                // both navigate to the newer value. new Uri needs an absolute URI string; a null
                // or relative value throws inside the queued callback.
                ConnectBootstrapper.Dispatcher.BeginInvoke(
                    () => ConnectBootstrapper.View?.Navigate(new Uri(_license)));
            }
        }

        public string EulaLicense
        {
            get { lock (this) { return _eulaLicense; } }
            private set
            {
                lock (this)
                {
                    if (_eulaLicense == value)
                        return;
                    _eulaLicense = value;
                }

                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogSetEulaLicense, value));

                OnPropertyChanged(nameof(EulaLicense));
                // The navigation is queued the same way as for License, but NavigateToEula
                // receives no argument.
                ConnectBootstrapper.Dispatcher.BeginInvoke(
                    () => ConnectBootstrapper.View?.NavigateToEula());
            }
        }

        public bool IsIvdProduct
        {
            get { lock (this) { return _isIvdProduct; } }
            set
            {
                lock (this)
                {
                    if (_isIvdProduct == value)
                        return;
                    _isIvdProduct = value;
                }
                OnPropertyChanged(nameof(IsIvdProduct));
            }
        }

        public string BundleVersion
        {
            get { lock (this) { return _bundleVersion; } }
            set
            {
                lock (this)
                {
                    if (_bundleVersion == value)
                        return;
                    _bundleVersion = value;
                }
                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogSetBundleVersion, value));
                // AppTitle is notified together with BundleVersion because bindings re-read the
                // title when the version changes.
                OnPropertyChanged(nameof(BundleVersion), nameof(AppTitle));
            }
        }

        public InstallPhase InstallPhase
        {
            get { lock (this) { return _installPhase; } }
            set
            {
                lock (this)
                {
                    if (_installPhase == value)
                        return;
                    _installPhase = value;
                }
                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogSetInstallPhase, value));

                // InstallPhase is notified first, then every flag derived from it, so a phase
                // change refreshes each view's visibility and the navigation buttons in one pass.
                OnPropertyChanged(nameof(InstallPhase));

                OnPropertyChanged(
                    nameof(IsInstallVisible),
                    nameof(IsNextVisible),
                    nameof(IsNextEnabled),
                    nameof(IsBackVisible),
                    nameof(IsLanguageSelectionViewVisible),
                    nameof(IsSetupImageVisible),
                    nameof(IsInstrumentViewVisible),
                    nameof(IsLicenseViewVisible),
                    nameof(IsConnectivityCheckViewVisible),
                    nameof(IsEulaViewVisible),
                    nameof(IsConsentWarningVisible),
                    nameof(IsStatusVisible),
                    nameof(IsContactViewVisible),
                    nameof(IsComponentViewVisible),
                    nameof(IsModifyViewVisible));
            }
        }

        /// <summary>
        /// A view is shown only when both conditions hold. For example, with InstallPhase set to
        /// Eula but Root.InstallState not Waiting, IsEulaViewVisible is false.
        /// </summary>
        private bool IsInstallPhase(InstallPhase phase)
        {
            return IsWaitingState && InstallPhase == phase;
        }

        /// <summary>
        /// _isModifying chooses which detection state counts as waiting. A fresh install with
        /// Absent and Waiting gives true, but the same states with _isModifying set give false,
        /// because modifying expects Present. No lock is taken and the property has no notification
        /// of its own.
        /// </summary>
        public bool IsWaitingState
        {
            get { return _isModifying ?
                    Root.DetectState == DetectionState.Present && Root.InstallState == InstallationState.Waiting :
                    Root.DetectState == DetectionState.Absent && Root.InstallState == InstallationState.Waiting; }
        }

        public bool IsLanguageSelectionViewVisible
        {
            // This flag and the six like it below hold no state. They are recomputed on each read
            // and refreshed by the notification list in the InstallPhase setter.
            get { return IsInstallPhase(InstallPhase.LanguageSelection); }
        }

        public bool IsInstrumentViewVisible
        {
            get { return IsInstallPhase(InstallPhase.Instrument); }
        }

        public bool IsLicenseViewVisible
        {
            get { return IsInstallPhase(InstallPhase.License); }
        }

        public bool IsEulaViewVisible
        {
            get { return IsInstallPhase(InstallPhase.Eula); }
        }

        public bool IsContactViewVisible
        {
            get { return IsInstallPhase(InstallPhase.Contact); }
        }

        public bool IsComponentViewVisible
        {
            get { return IsInstallPhase(InstallPhase.Component); }
        }

        public bool IsConnectivityCheckViewVisible
        {
            get { return IsInstallPhase(InstallPhase.ConnectivityCheck); }
        }

        public bool IsRequestCompleted
        {
            get { lock (this) { return _isRequestCompleted; } }
            set
            {
                lock (this)
                {
                    if (_isRequestCompleted == value)
                        return;
                    _isRequestCompleted = value;
                }
                // Completing the request changes the close button, the result views and the
                // uninstall-planning flags, so all of them are notified with it.
                OnPropertyChanged(
                    nameof(IsRequestCompleted),
                    nameof(IsCloseVisible),
                    nameof(IsResultViewVisible),
                    nameof(IsComponentResultViewVisible),
                    nameof(IsPlanningUninstall),
                    nameof(IsNotPlanningUninstall));
            }
        }
        
        public PropertyChangeSuppressor SuppressPropertyChanges()
        {
            // Each call creates a new PropertyChangeSuppressor that receives this view model.
            return new PropertyChangeSuppressor(this);
        }
        
        /// <summary>
        /// Raises the queued notifications in one pass and turns suppression off. The copy and
        /// clear happen under _propertyChangeLock, and the events fire after the lock is released.
        /// </summary>
        public void FlushPendingPropertyChanges()
        {
            List<string> propertiesToNotify;
            
            lock (_propertyChangeLock)
            {
                // Returns early when suppression is off or nothing is queued. In the second case
                // the suppression flag is left set.
                if (!_propertyChangesSuppressed || _pendingPropertyChanges.Count == 0)
                    return;
                    
                // Convert to list and clear the pending set
                propertiesToNotify = new List<string>(_pendingPropertyChanges);
                _pendingPropertyChanges.Clear();
                // Suppression is turned off in the same locked block as the clear, so a name added
                // from now on is raised right away instead of being lost between the copy and the
                // flag change.
                _propertyChangesSuppressed = false;
            }
            
            // Fire all pending PropertyChanged events outside the lock to prevent deadlocks
            foreach (var propertyName in propertiesToNotify)
            {
                // Calls the base class directly, skipping this class's suppression check for names
                // that were already queued.
                base.OnPropertyChanged(propertyName);
            }
        }
        
        /// <summary>
        /// Every notification in this class passes through this gate. While suppression is on, the
        /// name is only recorded; otherwise the base event fires after the lock is released.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            lock (_propertyChangeLock)
            {
                if (_propertyChangesSuppressed)
                {
                    _pendingPropertyChanges.Add(propertyName);
                    return; // Don't fire event while suppressed
                }
            }
            
            // Fire event outside the lock to prevent deadlocks and excessive lock time
            base.OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged(IEnumerable<string> propertyNames)
        {
            foreach(var propertyName in propertyNames)
                OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Fans out to the single-name overload in argument order, so each name is checked against
        /// suppression on its own.
        /// </summary>
        protected void OnPropertyChanged(params string[] propertyNames)
        {
            foreach (var name in propertyNames)
            {
                OnPropertyChanged(name);
            }
        }

        /// <summary>
        /// Unlike the thread-safe setters below, this takes no lock. It compares with
        /// EqualityComparer&lt;T&gt;.Default, raises the notification and returns true only when
        /// the field actually changed.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
                
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        
        protected bool SetProperty<T>(ref T field, T value, Action onChanged, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
                
            field = value;
            // The onChanged callback runs after the field is written and before the notification,
            // so handlers already see side effects that the callback performs.
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
        
        protected T GetThreadSafeProperty<T>(ref T field)
        {
            // Uses the same lock (this) as the hand-written property getters, so reads through
            // this helper line up with their writes.
            lock (this)
            {
                return field;
            }
        }
        
        protected bool SetThreadSafeProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            bool changed;
            lock (this)
            {
                if (EqualityComparer<T>.Default.Equals(field, value))
                    return false;
                    
                field = value;
                // changed can only be true at this point, because an equal value already returned
                // false inside the lock.
                changed = true;
            }
            
            // Fire event outside the lock
            if (changed)
            {
                OnPropertyChanged(propertyName);
            }
            
            return changed;
        }
        
        protected bool SetThreadSafePropertyWithLogging<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            bool changed;
            T oldValue;
            lock (this)
            {
                if (EqualityComparer<T>.Default.Equals(field, value))
                    return false;
                    
                // The old value is captured under the lock so that the log pairs it with the new
                // value from the same swap.
                oldValue = field;
                field = value;
                changed = true;
            }
            
            // Fire event outside the lock
            if (changed)
            {
                // Log with sensitive data masking
                SecureLogger.LogPropertyChange(propertyName, oldValue, value);
                // Logging and notification both run after the lock is released, with the log
                // written first.
                OnPropertyChanged(propertyName);
            }
            
            return changed;
        }
        
        // Thread-safe notification that minimizes lock time
        protected void OnPropertyChangedWithDependencies(string propertyName)
        {
            // Fire the main property change
            OnPropertyChanged(propertyName);
            
            // Handle dependencies efficiently
            if (PropertyDependencies.TryGetValue(propertyName, out var dependencies))
            {
                // Dependents are raised after the main name, each through the suppression-aware
                // overload. A name with no entry in PropertyDependencies raises only itself.
                foreach (var dependency in dependencies)
                {
                    OnPropertyChanged(dependency);
                }
            }
        }
        
        // Performance tracking methods (Debug builds only)
        [Conditional("DEBUG")]
        private void TrackPropertyChange(string propertyName)
        {
            if (_propertyChangeTracker == null)
                _propertyChangeTracker = new Dictionary<string, int>();
                
            if (_propertyChangeTracker.ContainsKey(propertyName))
                _propertyChangeTracker[propertyName]++;
            else
                _propertyChangeTracker[propertyName] = 1;
        }
        
        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from non-DEBUG builds. It logs one
        /// verbose line per tracked name, highest count first, and does nothing when no tracker
        /// exists.
        /// </summary>
        [Conditional("DEBUG")]
        public void LogPropertyChangeStatistics()
        {
            if (_propertyChangeTracker == null)
                return;
                
            foreach (var kvp in _propertyChangeTracker.OrderByDescending(kvp => kvp.Value))
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, 
                    $"Property '{kvp.Key}' changed {kvp.Value} times");
            }
        }
        
        internal void ClearPropertyChangeTrackers()
        {
            // Empties the pending queue and drops the tracker under _propertyChangeLock. The
            // suppression flag is not touched, so changes made afterwards still queue if
            // suppression is on.
            lock (_propertyChangeLock)
            {
                _pendingPropertyChanges?.Clear();
                _propertyChangeTracker?.Clear();
                _propertyChangeTracker = null;
            }
        }
        
        public void OptimizeMemoryUsage()
        {
            lock (_propertyChangeLock)
            {
                if (_pendingPropertyChanges.Count == 0 && _pendingPropertyChanges.Comparer != null)
                {
                    GC.Collect(0, GCCollectionMode.Optimized);
                }
            }
        }

        private static void BringTeamViewerProxyDialogToFront()
        {
            try
            {
                IntPtr tvProxyHwnd = IntPtr.Zero;
                // Walks the top-level windows through a callback. Returning true continues the
                // enumeration, and returning false stops it at the first match.
                TvNativeMethods.EnumWindows((hWnd, _) =>
                {
                    if (!TvNativeMethods.IsWindowVisible(hWnd)) return true; // skip non-visible
                    // Titles are read into a 256-character buffer, so only that much of a long
                    // title is searched.
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
                    TvNativeMethods.GetWindowText(hWnd, sb, 256);
                    string title = sb.ToString();
                    // Both substrings must appear, compared ignoring case. A title containing only
                    // one of them does not match.
                    if (title.IndexOf("TeamViewer", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        title.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        tvProxyHwnd = hWnd;
                        return false; // stop enumeration
                    }
                    return true;
                }, IntPtr.Zero);

                if (tvProxyHwnd != IntPtr.Zero)
                {
                    // Makes the matched window topmost and shows it while keeping its position and
                    // size. When no window matched, the handle stays IntPtr.Zero and nothing is
                    // changed.
                    TvNativeMethods.SetWindowPos(tvProxyHwnd, TvNativeMethods.HWND_TOPMOST, 0, 0, 0, 0, TvNativeMethods.SWP_NOMOVE | TvNativeMethods.SWP_NOSIZE | TvNativeMethods.SWP_SHOWWINDOW);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the configuration step after the bundle's install. Progress messages go through
        /// Dispatcher.Invoke, which waits for the UI update before continuing. The outcome is
        /// recorded in Failure, Root.Failed and the progress message.
        /// </summary>
        private void ExecuteTeamViewerConfiguration()
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Entering ExecuteTeamViewerConfiguration");
            
            // Update progress message to reflect TeamViewer configuration
            ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("ConfiguringTeamViewer"));
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "ProgressViewModel: Updated message to 'Configuring TeamViewer...'");

            // When IsRDSChoosed is false, only a completion message is shown. When it is true, the
            // repair, not-installed and enrollment paths below are tried in that order.
            if (IsRDSChoosed) // This needs to be false only when a TeamViewer is selected to uninstall
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, 
                    $"IsRDSChoosed is true. PlannedAction: {ConnectBootstrapper.Model?.PlannedAction}");
                    
                // IMPORTANT: Check PlannedAction FIRST before checking if TeamViewer is installed
                // During repair, TeamViewer might be temporarily uninstalled but still needs post-installation steps
                if (ConnectBootstrapper.Model.PlannedAction == LaunchAction.Repair)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, 
                        "PlannedAction is Repair. WiX Bundle will handle TeamViewer repair automatically.");
                    // Repair finishes here with success, before the install check and enrollment,
                    // and CompleteTeamViewerInstallation marks the request complete.
                    ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("TeamViewerRepairCompleted"));
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose,
                        "TeamViewer repair handled by WiX Bundle. Proceeding with post-repair configuration.");
                    
                    // Skip assignment for repair scenarios since TeamViewer should already be configured
                    // and will be uninstalled again anyway
                    CompleteTeamViewerInstallation(true);
                    return;
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, 
                    $"TeamViewer installation handled by WiX Bundle. Proceeding with post-installation assignment.");
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("ConfiguringTeamViewerAssignment"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "ProgressViewModel: Updated message to 'Configuring TeamViewer assignment...'");

                // If the client is not found, the method shows a warning, records
                // FAILED_TO_INSTALL_TEAMVIEWER_CLIENT, sets Root.Failed and completes with the
                // failure text before returning.
                if (!TvUtil.IsTeamViewerInstalled())
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, 
                        "TeamViewer installation failed - not found after WiX Bundle installation.");
                    ShowWarningMessageBox(GetResource("TeamViewerInstallationFailed"));
                    Failure = FAILED_TO_INSTALL_TEAMVIEWER_CLIENT;
                    Root.Failed = true;
                    CompleteTeamViewerInstallation(false, "TeamViewer installation failed");
                    return;
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose,
                    "TeamViewer successfully installed by WiX Bundle. Starting assignment process.");

                // Overlay hint: if proxy credentials stored bring main window out of way so TV dialog appears in free space
                var tvProxySettings = ProxyHelper.GetSavedProxySettings();
                // The window is moved only when the saved proxy settings have a non-empty
                // Username. A null settings object or an empty name leaves the window where it is.
                if (!string.IsNullOrEmpty(tvProxySettings?.Username))
                {
                    ConnectBootstrapper.Dispatcher.Invoke(() =>
                    {
                        // Temporarily move the engine window to top-left
                        ConnectBootstrapper.View.Left = 20;
                        ConnectBootstrapper.View.Top = 20;
                    });
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose,
                        "Proxy credentials detected – moved main window to top-left to expose TeamViewer proxy auth dialog.");
                }

                // Determine if this is a re-assignment scenario (TeamViewer might be already configured)
                bool forceReAssign = true; // Always force re-assignment since WiX Bundle just installed TeamViewer

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, 
                    $"Setting forceReAssign = {forceReAssign} for post-WiX Bundle assignment");

                // Proceed with TeamViewer/group assignment
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Calling DoTeamViewerGroupEnrollment");
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("EnrollingTeamViewerInGroup"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "ProgressViewModel: Updated message to 'Enrolling TeamViewer in group...'");
                // The enrollment's result alone decides between the failure and success paths that
                // follow.
                bool enrollmentSuccess = DoTeamViewerGroupEnrollment(forceReAssign);
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, 
                    $"DoTeamViewerGroupEnrollment result: {enrollmentSuccess}");

                // Neither the failure path nor the success path below calls
                // CompleteTeamViewerInstallation, so IsRequestCompleted is not set by them here.
                if (!enrollmentSuccess)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error,
                        "TeamViewer group enrollment failed. WiX Bundle will handle rollback.");
                    Failure = 2;
                    Root.Failed = true;
                    ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("TeamViewerGroupEnrollmentFailed"));
                    // WiX Bundle rollback will handle this automatically
                    return;
                }

                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("TeamViewerConfigurationCompleted"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                    "TeamViewer configuration completed successfully");
            }
            else
            {
                // User didn't choose TeamViewer - WiX Bundle will handle the uninstallation
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose,
                    "IsRDSChoosed is false. TeamViewer will be uninstalled by WiX Bundle.");
                // Only the progress message changes on this path. No install check, enrollment or
                // completion call is made.
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("InstallationCompletedSuccessfullySimple"));
            }
            
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Exiting ExecuteTeamViewerConfiguration");
        }

        /// <summary>
        /// Finishes the step. It deletes the temporary settings file once, updates the install
        /// flags, marks the request complete, then writes the final progress text.
        /// </summary>
        private void CompleteTeamViewerInstallation(bool success, string errorMessage = null)
        {
            // Clean up temporary settings file
            if (!string.IsNullOrEmpty(_teamViewerSettingsFilePath))
            {
                CleanupTeamViewerSettingsFile(_teamViewerSettingsFilePath);
                // Clearing the path makes a second call skip the cleanup instead of trying to
                // delete the same file again.
                _teamViewerSettingsFilePath = null; // Clear the path after cleanup
            }

            UpdateInstallFlags();
            // Setting this raises notifications for the close button, the result views and the
            // uninstall flags, as listed in its setter.
            IsRequestCompleted = true;
            
            if (success)
            {
                Root.ProgressViewModel.CompleteProgress("Installation completed successfully");
            }
            else
            {
                // When no error text is passed, a generic "completed with errors" message is used.
                Root.ProgressViewModel.CompleteProgress(errorMessage ?? "Installation completed with errors");
            }
        }

        /// <summary>
        /// Tries to read the client ID, then runs the assignment with user retry whether or not the
        /// ID was found. It returns true only when that retry flow succeeds; otherwise it collects
        /// logs, records the failure and chooses between a selective removal and a full failure.
        /// </summary>
        private bool DoTeamViewerGroupEnrollment(bool forceReAssign)
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, 
                $"Entering DoTeamViewerGroupEnrollment, forceReAssign: {forceReAssign}");
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, Resources.LogAssignTvGroupBegin);

            // First, wait for TeamViewer to have a valid DeviceID before attempting assignment
            ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("WaitingForTeamViewerToRegister"));
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Waiting for TeamViewer ID to become available before assignment");

            // First, try to get the TeamViewer ID with retries. If not available, skip assignment for now
            // and proceed to the retry UI so the user can manually try later once registration completes.
            string teamViewerId = null;
            try
            {
                // GetTvId can throw; the exception is caught below and does not stop the
                // assignment attempt.
                teamViewerId = GetTvId();
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "TeamViewer ID successfully retrieved: " + teamViewerId);
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = "TeamViewer registered (ID: " + teamViewerId + "). Starting assignment...");
            }
            catch (Exception idEx)
            {
                // A missing ID is logged and the client's logs are copied, then execution falls
                // through to the same retry flow as the success path.
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Failed to get TeamViewer ID after initial attempts: " + idEx.Message);
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "TeamViewer ID not available. Skipping assignment and proceeding to user retry flow.");
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("TeamViewerIdNotAvailableYet"));

                // Copy TeamViewer logs to installer log directory for debugging
                ConnectBA.TeamViewerUtil.TvUtil.CopyTvLogsToInstallerLogDirectory();
                // Skip group assignment and go directly to user retry flow
                // The retry flow will allow the user to retry assignment after TeamViewer registers
            }

            // Attempt group assignment - this will include the retry UI if the initial attempt fails
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Calling DoTeamViewerAssignmentWithUserRetry");

            // Only the retry flow's result decides the return value; the ID read above is used
            // only for logging and the progress text.
            if (DoTeamViewerAssignmentWithUserRetry())
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, 
                    "DoTeamViewerAssignmentWithUserRetry returned true. Exiting DoTeamViewerGroupEnrollment with success.");
                return true;
            }

            // Copy TeamViewer logs to installer log directory for debugging
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Copying TeamViewer logs to installer log directory before rollback.");
            // Logs are copied first and then zipped, so the zip includes the copied files and is
            // built before any removal below.
            ConnectBA.TeamViewerUtil.TvUtil.CopyTvLogsToInstallerLogDirectory();

            // Create log zip before uninstalling TeamViewer ((Avoid Crash after removing TeamViewer)
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Creating log ZIP before TeamViewer uninstall.");
            // The zip is created before the client is uninstalled in the branch below.
            ConnectBA.Helpers.LogZipHelper.CreateLogZipOnError();

            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, Resources.LogAssignTvGroupFailed);
            Failure = FAILED_TO_ASSIGN_TEAMVIEWER_GROUP;
            
            // Check if SyncClient was selected for installation
            var syncClientSelected = ConnectBootstrapper.Model?.Engine?.StringVariables?["SYNCCLIENT_INSTALL_OPTION"] ?? "0";
            
            // The engine variable is compared as a string. "1" keeps the other components and
            // removes only the client; any other value, including the "0" used when Model, Engine
            // or the variables are null, takes the full-failure branch.
            if (syncClientSelected == "1")
            {
                // If SyncClient was selected, perform selective TeamViewer uninstall instead of full rollback
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("TeamViewerAssignmentFailedRemovingPreserveOthers"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, 
                    "TeamViewer assignment failed. Performing selective TeamViewer uninstall while preserving other installed components (SyncClient selected).");
                
                // On this branch Root.Failed is not set, so the run is not marked as failed even
                // though Failure was recorded.
                ConnectBA.TeamViewerUtil.TvUtil.UninstallTeamViewer();
                
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("TeamViewerRemovedOtherComponentsRemain"));
            }
            else
            {
                // Full rollback for other scenarios
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("TeamViewerAssignmentFailedRollingBack"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, 
                    "TeamViewer assignment failed. Performing full rollback since only TeamViewer was selected for installation.");
                
                // Mark as failed to trigger WiX Bundle's built-in rollback
                Root.Failed = true;
                // WiX Bundle will automatically roll back all installed components
            }
            
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Exiting DoTeamViewerGroupEnrollment with failure.");
            // Both failure branches reach here and return false, which makes
            // ExecuteTeamViewerConfiguration set Root.Failed and its own Failure code.
            return false;
        }
    }
}
