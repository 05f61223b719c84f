using System;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ConnectBA
{
    /// <summary>
    /// Maps Burn engine events and calls from RootViewModel onto one progress bar. Download and
    /// execute fill 0-70%, post-install or post-uninstall tasks fill 70-100%, and Complete pins it
    /// at 100. Fields are read and written under lock(this) because engine callbacks arrive off the
    /// UI thread.
    /// </summary>
    public class ProgressViewModel : PropertyNotifyBase
    {
        /// <summary>
        /// Package id to the order in which planning scheduled it. It is rebuilt on every
        /// PlanBegin.
        /// </summary>
        private readonly Dictionary<string, int> _executingPackageOrderIndex;
        private int _progressPhases;
        private int _cacheProgress;
        private int _executeProgress;
        private ProgressPhase _currentPhase;
        private int _postInstallProgress; // Track post-install/uninstall actions progress
        private bool _suppressMsiMessages; // Flag to suppress MSI messages during post-MSI phases
        private bool _isUninstallOperation; // Track if this is an uninstall operation
        /// <summary>
        /// Exact-match keys come first in GetPackageFriendlyName. The same keys are then tried as
        /// case-insensitive substrings, in insertion order.
        /// </summary>
        private readonly Dictionary<string, string> _packageFriendlyNames; // Mapping of package IDs to user-friendly names
        private string _currentPackage = string.Empty;

        // Constants for progress split between MSI and post-MSI actions
        private const int MAIN_INSTALL_PERCENT = 70;  // MSI installation gets 70% of total progress
        /// <summary>
        /// Must sum with MAIN_INSTALL_PERCENT to 100, or Complete (100) would jump from the last
        /// post-phase value.
        /// </summary>
        private const int POST_INSTALL_PERCENT = 30;  // Post-install actions get remaining 30%

        /// <summary>
        /// Subscribes to engine events only when a model exists. Without one, the view model still
        /// builds but only reacts to direct calls from RootViewModel.
        /// </summary>
        public ProgressViewModel(RootViewModel root)
        {
            Root = root;
            Root.PropertyChanged += RootPropertyChanged;

            if (ConnectBootstrapper.Model != null)
            {
                ConnectBootstrapper.Model.Bootstrapper.PlanBegin += PlanBegin;
                ConnectBootstrapper.Model.Bootstrapper.PlanPackageComplete += PlanPackageComplete;
                ConnectBootstrapper.Model.Bootstrapper.ExecuteMsiMessage += ExecuteMsiMessage;
                ConnectBootstrapper.Model.Bootstrapper.ApplyBegin += ApplyBegin;
                ConnectBootstrapper.Model.Bootstrapper.ApplyPhaseCount += ApplyPhaseCount;
                ConnectBootstrapper.Model.Bootstrapper.Progress += ApplyProgress;
                ConnectBootstrapper.Model.Bootstrapper.CacheAcquireProgress += CacheAcquireProgress;
                ConnectBootstrapper.Model.Bootstrapper.CacheComplete += CacheComplete;
                ConnectBootstrapper.Model.Bootstrapper.ExecuteProgress += ExecuteProgress;
                ConnectBootstrapper.Model.Bootstrapper.ApplyComplete += ApplyComplete;
            }

            _executingPackageOrderIndex = new Dictionary<string, int>();
            
            // Initialize package name mappings
            _packageFriendlyNames = new Dictionary<string, string>
            {
                { "ConnectBA", "OblerelConnect Setup" },
                { "SyncClient", "Sync Client" },
                { "RDS", "Remote Desktop Services" },
                { "SystemPatchClient", "System Patch Client" },
                { "OblerelConnect", "OblerelConnect" }
            };
        }

        // The root-level view model.
        private RootViewModel Root { get; }

        // The progress view is visible when installation is applying.
        public bool IsProgressViewVisible => Root.InstallState == InstallationState.Applying;

        //---------------------------------------------------------------------
        // Progress Bar Properties
        //---------------------------------------------------------------------

        private int _progress;
        public int Progress
        {
            // Setters raise PropertyChanged outside the lock. This lets a handler read the
            // property back without holding this lock while the UI runs.
            get { lock (this) { return _progress; } }
            set
            {
                lock (this)
                {
                    if (_progress == value) return;
                    _progress = value;
                }
                OnPropertyChanged(nameof(Progress));
            }
        }

        private string _message;
        public string Message
        {
            get { lock (this) { return _message; } }
            set
            {
                lock (this)
                {
                    if (_message == value) return;
                    _message = value;
                }
                OnPropertyChanged(nameof(Message));
            }
        }

        //---------------------------------------------------------------------
        // Private Methods
        //---------------------------------------------------------------------

        private void RootPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (nameof(RootViewModel.InstallState) == e.PropertyName)
            {
                OnPropertyChanged(nameof(IsProgressViewVisible));
            }
        }

        /// <summary>
        /// Resets state for a fresh plan. The uninstall flag is captured here, and every later
        /// message and phase choice depends on it.
        /// </summary>
        private void PlanBegin(object sender, PlanBeginEventArgs e)
        {
            lock (this)
            {
                // There could be some network resiliency here, but really, if we've
                // started over, we should clear out the package order index because
                // we're presumably starting the whole plan over completely.
                _executingPackageOrderIndex.Clear();

                _currentPhase = ProgressPhase.Initializing;
                _progress = 0;
                // A null model counts as install, not uninstall.
                _isUninstallOperation = ConnectBootstrapper.Model?.PlannedAction == LaunchAction.Uninstall;
            }

            Message = _isUninstallOperation ?
                InstallationViewModel.GetResource("PlanningUninstallation") :
                InstallationViewModel.GetResource("PlanningInstallation");
            // _progress was zeroed above, so the setter would see no change; the bar is told here.
            OnPropertyChanged(nameof(Progress));
        }

        /// <summary>
        /// Only packages that will actually execute get an order slot. Index values are 0, 1, 2...
        /// in plan order.
        /// </summary>
        private void PlanPackageComplete(object sender, PlanPackageCompleteEventArgs e)
        {
            // Planning for new packages must have happened, there is nothing to do if the action state is none.
            if (ActionState.None == e.Execute)
            {
                return;
            }

            lock (this)
            {
                // Track this package in the same order that packages were executed and provide progress bar unities.
                _executingPackageOrderIndex.Add(e.PackageId, _executingPackageOrderIndex.Count);
            }
        }

        /// <summary>
        /// ActionStart text is shown only when suppression is off and the phase is Installing.
        /// Every caller here sets suppression to true, so this text is never shown.
        /// </summary>
        private void ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            if (e.MessageType == InstallMessage.ActionStart && !_suppressMsiMessages && _currentPhase == ProgressPhase.Installing)
            {
                Message = e.Message;
            }

            // The engine polls this result. Answering Cancel is how a user cancel or a failure
            // stops the running MSI.
            e.Result = Root.Failed || Root.Canceled ? Result.Cancel : Result.Ok;
        }

        /// <summary>
        /// Burn reports how many phases (cache, execute) the apply has. CalculateProgress divides
        /// the summed percentages by this count.
        /// </summary>
        private void ApplyPhaseCount(object sender, ApplyPhaseCountArgs e)
        {
            lock (this)
            {
                // This should be sent before download and install progress (in that order).
                _progressPhases = e.PhaseCount;
                _currentPhase = _isUninstallOperation ? ProgressPhase.Uninstalling : ProgressPhase.Installing;
                _suppressMsiMessages = true; // Suppress MSI messages until post-phases
            }

            Message = _isUninstallOperation ?
                InstallationViewModel.GetResource("StartingUninstallationProcess") :
                InstallationViewModel.GetResource("StartingInstallationProcess");
        }

        /// <summary>
        /// No UI update here. This handler only relays cancel/failure back to the engine.
        /// </summary>
        private void ApplyProgress(object sender, ProgressEventArgs e)
        {
            e.Result = Root.Failed || Root.Canceled ? Result.Cancel : Result.Ok;
        }

        /// <summary>
        /// Zeroes every partial counter so a second apply in the same session cannot start from
        /// stale percentages.
        /// </summary>
        private void ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            lock (this)
            {
                _currentPhase = _isUninstallOperation ? ProgressPhase.Uninstalling : ProgressPhase.Installing;
                _suppressMsiMessages = true; // Suppress MSI messages at beginning
                _progress = 0; // Reset progress
                _cacheProgress = 0;
                _executeProgress = 0;
                _postInstallProgress = 0;
                _currentPackage = string.Empty;
            }
            Message = _isUninstallOperation ?
                InstallationViewModel.GetResource("PreparingUninstallation") :
                InstallationViewModel.GetResource("PreparingInstallation");
            OnPropertyChanged(nameof(Progress)); // Ensure we start at 0: _progress was zeroed above
        }

        private void CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            // The field assignment runs inside CalculateProgress's lock, so the update and the
            // recomputation are atomic.
            Progress = CalculateProgress(() => { _cacheProgress = e.OverallPercentage; });
            
            if (_currentPhase == ProgressPhase.Installing)
            {
                var friendlyName = GetPackageFriendlyName(e.PackageOrContainerId);
                Message = string.Format(InstallationViewModel.GetResource("DownloadingPackage"), friendlyName, e.OverallPercentage);
            }
            else if (_currentPhase == ProgressPhase.Uninstalling)
            {
                var friendlyName = GetPackageFriendlyName(e.PackageOrContainerId);
                Message = string.Format(InstallationViewModel.GetResource("PreparingPackageForRemoval"), friendlyName, e.OverallPercentage);
            }
            e.Result = Root.Failed || Root.Canceled ? Result.Cancel : Result.Ok;
        }

        private void CacheComplete(object sender, CacheCompleteEventArgs e)
        {
            // Forces the cache share to full even if the last acquire-progress callback reported
            // less than 100.
            Progress = CalculateProgress(() => { _cacheProgress = 100; });
            
            if (_currentPhase == ProgressPhase.Installing)
            {
                Message = InstallationViewModel.GetResource("DownloadComplete");
            }
            else if (_currentPhase == ProgressPhase.Uninstalling)
            {
                Message = InstallationViewModel.GetResource("PreparationComplete");
            }
        }

        private void ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            Progress = CalculateProgress(() => { _executeProgress = e.OverallPercentage; });
            
            if (_currentPhase == ProgressPhase.Installing)
            {
                if (!string.IsNullOrEmpty(_currentPackage))
                {
                    var friendlyName = GetPackageFriendlyName(_currentPackage);
                    Message = string.Format(InstallationViewModel.GetResource("InstallingPackage"), friendlyName, e.OverallPercentage);
                }
                else
                {
                    Message = string.Format(InstallationViewModel.GetResource("InstallingComponents"), e.OverallPercentage);
                }
            }
            else if (_currentPhase == ProgressPhase.Uninstalling)
            {
                if (!string.IsNullOrEmpty(_currentPackage))
                {
                    var friendlyName = GetPackageFriendlyName(_currentPackage);
                    Message = string.Format(InstallationViewModel.GetResource("UninstallingPackage"), friendlyName, e.OverallPercentage);
                }
                else
                {
                    Message = string.Format(InstallationViewModel.GetResource("UninstallingComponents"), e.OverallPercentage);
                }
            }
            e.Result = Root.Failed || Root.Canceled ? Result.Cancel : Result.Ok;

            // Only send embedded progress when running embedded
            if (ConnectBootstrapper.Model.Command.Display == Display.Embedded)
            {
                // Passes the engine's per-package percentage and this view's overall percentage to
                // the parent process.
                ConnectBootstrapper.Model?.Engine?.SendEmbeddedProgress(e.ProgressPercentage, Progress);
            }
        }

        // Calculates the overall progress considering MSI and post-MSI phases
        private int CalculateProgress(Action callback)
        {
            // Runs the callback and computes the result under one lock. The returned value is
            // assigned to Progress after the lock is released.
            lock (this)
            {
                callback();

                switch (_currentPhase)
                {
                    case ProgressPhase.Installing:
                        // MSI installation phase: 0-70% (downloading + installing packages)
                        if (_progressPhases > 0)
                        {
                            return (int)((_cacheProgress + _executeProgress) / _progressPhases * MAIN_INSTALL_PERCENT / 100.0);
                        }
                        // No phases, just use the max progress
                        return (int)(Math.Max(_cacheProgress, _executeProgress) * MAIN_INSTALL_PERCENT / 100.0);
                        
                    case ProgressPhase.Uninstalling:
                        // Uninstall phase: 0-70% (same as install phase)
                        if (_progressPhases > 0)
                        {
                            return (int)((_cacheProgress + _executeProgress) / _progressPhases * MAIN_INSTALL_PERCENT / 100.0);
                        }
                        // No phases, just use the max progress
                        return (int)(Math.Max(_cacheProgress, _executeProgress) * MAIN_INSTALL_PERCENT / 100.0);
                        
                    case ProgressPhase.PostInstall:
                        // Post-install phase: 70-100% (post-install/uninstall actions)
                        return MAIN_INSTALL_PERCENT + (int)(_postInstallProgress * POST_INSTALL_PERCENT / 100.0);
                        
                    case ProgressPhase.PostUninstall:
                        // Post-uninstall phase: 70-100% (same as post-install)
                        return MAIN_INSTALL_PERCENT + (int)(_postInstallProgress * POST_INSTALL_PERCENT / 100.0);
                        
                    case ProgressPhase.Complete:
                        return 100;
                        
                    default:
                        // Initializing and any unknown phase show 0.
                        return 0;
                }
            }
        }

        /// <summary>
        /// Moves to the post phase right after the engine's apply finishes. CalculateProgress then
        /// yields exactly 70 because _postInstallProgress is reset first.
        /// </summary>
        private void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            lock (this)
            {
                if (_isUninstallOperation)
                {
                    _currentPhase = ProgressPhase.PostUninstall;
                    _postInstallProgress = 0;
                    _suppressMsiMessages = true; // Keep suppressing MSI messages during post-uninstall
                }
                else
                {
                    _currentPhase = ProgressPhase.PostInstall;
                    _postInstallProgress = 0;
                    _suppressMsiMessages = true; // Keep suppressing MSI messages during post-install
                }
            }
            
            // Show the end of the MSI part (70%)
            Progress = CalculateProgress(() => { });
            
            Message = _isUninstallOperation ?
                InstallationViewModel.GetResource("StartingPostUninstallTasks") :
                InstallationViewModel.GetResource("StartingPostInstallTasks");

            // Even at apply completion, a pending cancel or failure is reported back as Cancel.
            e.Result = Root.Failed || Root.Canceled ? Result.Cancel : Result.Ok;
        }

        // Called by RootViewModel during custom action progress
        public void UpdatePostInstallProgress(int percentage, string statusMessage)
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"ProgressViewModel: UpdatePostInstallProgress called - {percentage}%, {statusMessage}");
            
            lock (this)
            {
                if (_currentPhase != ProgressPhase.PostInstall && _currentPhase != ProgressPhase.PostUninstall)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"ProgressViewModel: Not in post-install/uninstall phase, current phase: {_currentPhase}");
                    return; // Don't update if not in post-install/uninstall phase
                }
                
                // Clamped to 0-100, so the bar stays within 70-100. An input of 150 gives 100,
                // which shows 100%; -5 gives 0, which shows 70%.
                _postInstallProgress = Math.Min(100, Math.Max(0, percentage));
                _suppressMsiMessages = true; // Ensure MSI messages stay suppressed
            }
            
            Progress = CalculateProgress(() => { });
            
            // A null or empty status keeps the previous message, so percentage-only updates are
            // allowed.
            if (!string.IsNullOrEmpty(statusMessage))
            {
                Message = statusMessage;
            }
            
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"ProgressViewModel: Updated to {Progress}%, message: {Message}");
        }

        // Called by RootViewModel when custom actions start
        public void StartPostInstallPhase()
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "ProgressViewModel: Starting post-install/uninstall phase");
            
            lock (this)
            {
                if (_isUninstallOperation)
                {
                    _currentPhase = ProgressPhase.PostUninstall;
                }
                else
                {
                    _currentPhase = ProgressPhase.PostInstall;
                }
                _postInstallProgress = 0;
                _suppressMsiMessages = true;
            }
            
            // Ensure we're at 70%
            Progress = CalculateProgress(() => { });
            Message = _isUninstallOperation ?
                InstallationViewModel.GetResource("StartingPostUninstallTasks") :
                InstallationViewModel.GetResource("StartingPostInstallTasks");
                
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"ProgressViewModel: Post-install/uninstall phase started, progress: {Progress}%, message: {Message}");
        }

        // Called by RootViewModel when installation completes
        public void CompleteProgress(string finalMessage = null)
        {
            lock (this)
            {
                _currentPhase = ProgressPhase.Complete;
                _suppressMsiMessages = true;
            }
            
            Progress = 100;
            if (string.IsNullOrEmpty(finalMessage))
            {
                Message = _isUninstallOperation ?
            InstallationViewModel.GetResource("UninstallationCompletedSuccessfully") :
            InstallationViewModel.GetResource("InstallationCompletedSuccessfully");
            }
            else
            {
                Message = finalMessage;
            }
        }

        // Called to reset to installing phase (for upgrade scenarios)
        public void SetInstallingPhase()
        {
            lock (this)
            {
                _currentPhase = ProgressPhase.Installing;
                _suppressMsiMessages = true; // Suppress MSI messages when resetting to installing phase
            }
        }

        // Method to handle package begin events
        public void OnPackageBegin(string packageId)
        {
            lock (this)
            {
                _currentPackage = packageId;
            }
            
            // Phase is read outside the lock. Per-package text is shown for installs only;
            // uninstall messages come from ExecuteProgress.
            if (_currentPhase == ProgressPhase.Installing)
            {
                var friendlyName = GetPackageFriendlyName(packageId);
                Message = string.Format(InstallationViewModel.GetResource("InstallingPackageSimple"), friendlyName);
            }
        }

        // Method to handle package complete events
        public void OnPackageComplete(string packageId)
        {
            lock (this)
            {
                // Clears only when the completing package is the current one. A completion for an
                // earlier package does not wipe a newer one.
                if (_currentPackage == packageId)
                {
                    _currentPackage = string.Empty;
                }
            }
            
            if (_currentPhase == ProgressPhase.Installing)
            {
                var friendlyName = GetPackageFriendlyName(packageId);
                Message = string.Format(InstallationViewModel.GetResource("CompletedPackage"), friendlyName);
            }
        }

        // Convert package ID to user-friendly name
        private string GetPackageFriendlyName(string packageId)
        {
            if (string.IsNullOrEmpty(packageId))
                return "component";

            // Check if we have a predefined mapping
            if (_packageFriendlyNames.TryGetValue(packageId, out var friendlyName))
                return friendlyName;

            // Check if packageId contains any of our known packages (case-insensitive)
            foreach (var kvp in _packageFriendlyNames)
            {
                if (packageId.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return kvp.Value;
                }
            }

            // If it's a GUID, return generic text
            if (Guid.TryParse(packageId, out _))
                return "component";

            // Otherwise, clean up the package ID
            var cleanName = packageId;
            
            // Replace separators with spaces
            cleanName = cleanName.Replace("_", " ").Replace("-", " ");
            
            // Capitalize first letter of each word
            var words = cleanName.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                // Doubled separators produce empty words. They are skipped here, so "a__b" becomes
                // "A  B".
                if (!string.IsNullOrEmpty(words[i]))
                {
                    words[i] = char.ToUpper(words[i][0]) + words[i].Substring(1).ToLower();
                }
            }
            
            return string.Join(" ", words);
        }
    }
}
