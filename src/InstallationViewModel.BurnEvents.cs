/*
 * Handles the Burn bootstrapper engine's callbacks for the installer view model: detection,
 * planning, per-package execution, errors and apply completion. Detection records related bundles,
 * and once it completes it starts planning by itself for uninstall, layout or non-interactive
 * runs. A successful plan saves the pre-apply state and starts Apply. During apply, the package
 * begin and complete handlers share a start timestamp under a lock, back up and restore config
 * files around GUID-named packages, and configure or verify the TeamViewerHost package. Failures
 * go into Root.Failed and Failure, which the error and apply-complete handlers later read to
 * cancel the run and choose the final UI state and window behaviour.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ConnectBA.Logging;
using ConnectBA.TeamViewerUtil;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using MessageBox = System.Windows.MessageBox;
using ErrorEventArgs = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs;

#pragma warning disable CA1416

namespace ConnectBA
{
    public partial class InstallationViewModel : PropertyNotifyBase, IDisposable
    {
        #region Uninstall Handling

        /// <summary>
        /// Called only from ApplyComplete after a successful non-uninstall apply. It never throws:
        /// every failure is caught and logged, so the upgrade assignment and CompleteInstallation
        /// still run afterwards.
        /// </summary>
        private void CleanupPreviousBundleRegistration()
        {
            string toRemove = PreviousVersionBundleId;
            // PreviousVersionBundleId is set only by DetectRelatedBundle for a major upgrade, so
            // fresh installs return here without touching the disk.
            if (string.IsNullOrEmpty(toRemove)) return;

            // NOTE: MSI now handles Bootstrapper Application Data cleanup natively 
            // via RemoveBundleRegistrations custom action. This method is kept for
            // backwards compatibility but the primary cleanup is in the MSI.
            // Do NOT run reg.exe or sc.exe from CWi as they can cripple TeamViewer.
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Standard,
                $"CleanupPreviousBundleRegistration: backup cleanup check for previous bundle {toRemove} (primary cleanup handled by MSI)");

            // Optional: File-based backup cleanup if MSI's WiX cleanup didn't catch 
            // stubborn cached executables in Package Cache.
            try
            {
                var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrEmpty(commonAppData))
                {
                    // Builds the cache folder for the old bundle id, e.g. CommonApplicationData
                    // "C:\ProgramData" plus "Package Cache" plus "{old-id}" gives
                    // "C:\ProgramData\Package Cache\{old-id}".
                    var pkgCache = Path.Combine(commonAppData, $"Package Cache", toRemove);
                    if (Directory.Exists(pkgCache))
                    {
                        // The inner try logs failures at Standard level because they are expected,
                        // while the outer catch logs unexpected errors at Error level.
                        try
                        {
                            // Remove read-only attributes before deleting
                            foreach (var file in Directory.GetFiles(pkgCache, "*", SearchOption.AllDirectories))
                            {
                                // Recursive Directory.Delete fails on read-only files, so
                                // attributes are reset first. A file that cannot be reset is
                                // skipped here and surfaces as a Delete failure instead.
                                try { File.SetAttributes(file, FileAttributes.Normal); }
                                catch { } // Ignore individual file attribute issues
                            }

                            // The recursive flag removes subfolders too. If any file is locked,
                            // the whole delete throws and falls into the catch below.
                            Directory.Delete(pkgCache, true);
                            ConnectBootstrapper.Model?.Engine?.Log(
                                LogLevel.Standard,
                                $"CleanupPreviousBundleRegistration: deleted package cache '{pkgCache}'");
                        }
                        catch (Exception ex)
                        {
                            // Don't fail the upgrade if this cleanup fails - MSI handles it
                            ConnectBootstrapper.Model?.Engine?.Log(
                                LogLevel.Standard,
                                $"CleanupPreviousBundleRegistration: package cache cleanup skipped (likely already handled by MSI): {ex.Message}");
                        }
                    }
                    else
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(
                            LogLevel.Standard,
                            $"CleanupPreviousBundleRegistration: package cache folder not found (already cleaned by MSI)");
                    }
                }
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Error,
                    $"CleanupPreviousBundleRegistration: backup cleanup failed: {ex.Message}");
            }
        }
        #endregion

        // Delegates plan package begin handling
        private void PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // All plan-package logic lives in HandlePlanPackageBegin; this handler only adapts the
            // event signature.
            HandlePlanPackageBegin(e);
        }

        private void ExecuteError(object sender, ErrorEventArgs e)
        {
            // Once the run has been marked failed or canceled, every later error is answered with
            // Cancel without prompting, so no further dialogs appear.
            if (Root.Failed || Root.Canceled)
            {
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
            }

            else if (InstallationState.Applying == Root.InstallState && (int)EngineError.UserCanceled == e.ErrorCode)
            {
                // A user cancel during apply restores the state saved in PlanComplete.
                // ApplyComplete later sees InstallState equal to PreApplyState and only clears
                // _isPlanning instead of running the result flow.
                Root.InstallState = Root.PreApplyState;
            }

            else
            {
                Message = e.ErrorMessage;
                // Failure and Message are read later by PostEvent and by ApplyComplete's
                // error-message choice.
                Failure = 4;
                // Only a full UI prompts the user; in passive or silent modes e.Result is left
                // unchanged.
                if (Display.Full == ConnectBootstrapper.Model.Command.Display)
                {
                    if (ErrorType.HttpServerAuthentication == e.ErrorType ||
                        ErrorType.HttpProxyAuthentication == e.ErrorType)
                    {
                        // Proxy or server authentication errors are answered with TryAgain without
                        // showing a dialog, so the engine retries the download.
                        e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.TryAgain;
                    }

                    else
                    {
                        // The low four bits of UIHint select the buttons. For example, hint 0x31
                        // masks to 1 and gives OKCancel, while an unlisted value such as 5 falls
                        // back to OK.
                        MessageBoxButton button = (e.UIHint & 0xF) switch {
                        0 =>
                            MessageBoxButton.OK,
                        1 =>
                            MessageBoxButton.OKCancel,
                        3 =>
                            MessageBoxButton.YesNoCancel,
                        4 =>
                            MessageBoxButton.YesNo,
                        _ =>
                            MessageBoxButton.OK
                        };

                        MessageBoxResult result = MessageBoxResult.None;
                        // Invoke blocks this engine callback until the user closes the dialog, so
                        // the answer is available before the handler returns.
                        ConnectBootstrapper.Dispatcher.Invoke(new Action(() =>
                            result = MessageBox.Show(Message, GetResource("ApplicationTitle"), button, MessageBoxImage.Error)
                        ));
                        // The answer is passed back only when the mask matched a listed case: 0,
                        // 1, 3 and 4 equal the numeric values of OK, OKCancel, YesNoCancel and
                        // YesNo. A fallback hint such as 5 compares against 0 and leaves e.Result
                        // unchanged.
                        if ((e.UIHint & 0xF) == (int) button)
                        {
                            // The numeric cast maps OK=1, Cancel=2, Yes=6 and No=7 onto the
                            // engine's result values with the same numbers.
                            e.Result = (Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result) result;
                        }
                    }
                }
            }
        }

        private void PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // Planning counts as successful only if the status HRESULT succeeded and nothing
            // earlier set Failed or Canceled.
            if (!Root.Failed && !Root.Canceled && Hresult.Succeeded(e.Status))
            {
                // The state saved here is what ExecuteError restores on a user cancel and what
                // ApplyComplete compares against.
                Root.PreApplyState = Root.InstallState;
                Root.InstallState = InstallationState.Applying;
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                    $"PlanComplete: planning succeeded. PreApplyState={Root.PreApplyState}, starting Apply. PlannedAction={ConnectBootstrapper.Model?.PlannedAction}");
                // A zero window handle is passed as the parent for any elevation prompt the engine
                // shows.
                ConnectBootstrapper.Model?.Engine?.Apply(IntPtr.Zero);
                // Returning here skips the failure path below; the rest of the run continues in
                // the execute and ApplyComplete handlers.
                return;
            }

            Root.InstallState = InstallationState.Failed;

            if (IsPlanningUninstall)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error,
                    $"PlanComplete: planning failed during uninstall. status=0x{e.Status:X8}");
                // A failed uninstall plan still sends the unenroll-end notification so that side
                // sees the attempt finish. An install plan that fails posts nothing.
                PostUnenrollEnd();
            }
            else if (IsPlanningChange)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error,
                    $"PlanComplete: planning failed during change. status=0x{e.Status:X8}");
                PostEvent(FAILURE_STATUS, Failure, Message);
            }

            UpdateInstallFlags();
            // Invoke runs the flag change synchronously on the UI thread before the progress text
            // is set.
            ConnectBootstrapper.Dispatcher.Invoke(() => IsRequestCompleted = true);
            Root.ProgressViewModel.CompleteProgress("Installation failed during planning");
        }

        private void ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            lock (this)
            {
                // DateTime.MinValue marks a package that will not run. ExecutePackageComplete uses
                // it to skip all result handling for that package.
                _executePackageStart = e.ShouldExecute ? DateTime.Now : DateTime.MinValue;
            }


            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                $"ExecutePackageBegin: PackageId={e.PackageId}, ShouldExecute={e.ShouldExecute}, PlannedAction={ConnectBootstrapper.Model?.PlannedAction}");

            // Update unified progress with package begin
            Root.ProgressViewModel.OnPackageBegin(e.PackageId);

            // CRON-1304: Inject proxy settings IMMEDIATELY before TeamViewer MSI executes
            // This ensures the TeamViewer_Proxy.reg file contains correct values when MSI imports it
            if (e.PackageId == "TeamViewerHost" && e.ShouldExecute && IsRDSChoosed)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                    "ExecutePackageBegin: Injecting proxy settings into TeamViewer before execution (RDS chosen)");
                InjectProxySettingsIntoTeamViewerSettings();
            }

            // Back up the config files; they are restored after the package has executed
            if (Guid.TryParse(e.PackageId, out _))
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"ExecutePackageBegin: Detected component package (GUID) {e.PackageId} - performing backup of config files");
                BackUpRestoreConfigFiles(true);
            }
        }

        private void ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            // _executePackageStart is read and written only inside this lock, in the begin and
            // complete handlers.
            lock (this)
            {
                // A package that did not execute, or whose completion was already handled, returns
                // here before logging, progress, failure checks or the config restore.
                if (DateTime.MinValue >= _executePackageStart)
                {
                    return;
                }
                // The start is reset before processing so that a repeated completion for the same
                // run returns early.
                _executePackageStart = DateTime.MinValue;
            }

            // Record package result for logging
            var packageAction = ConnectBootstrapper.Model?.PlannedAction == LaunchAction.Uninstall ? "Uninstall" : "Install";
            InstallationTracker.Instance.RecordPackageResult(e.PackageId, packageAction, e.Status, false);

            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                $"ExecutePackageComplete: PackageId={e.PackageId}, Status=0x{e.Status:X8}, PlannedAction={ConnectBootstrapper.Model?.PlannedAction}");

            // Update unified progress with package complete
            Root.ProgressViewModel.OnPackageComplete(e.PackageId);

            // Handle TeamViewer MSI package completion
            if (e.PackageId == "TeamViewerHost")
            {
                // Uninstall is checked in two steps: first the status helper, then whether
                // TeamViewerUtil.TvUtil still detects an installation.
                if (ConnectBootstrapper.Model?.PlannedAction == LaunchAction.Uninstall)
                {
                    // For uninstall operations, be more lenient with success status
                    // MSI uninstall can return non-zero values even when successful due to NSIS issues
                    if (IsTeamViewerInstallationSuccessful(e.Status))
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                            $"TeamViewer uninstall completed successfully with status: 0x{e.Status:X8}");
                        // TeamViewer uninstall succeeded - no further action needed
                    }
                    else
                    {
                        // Check if TeamViewer is actually gone (uninstall may have succeeded despite non-zero status)
                        if (!TeamViewerUtil.TvUtil.IsTeamViewerInstalled())
                        {
                            // Because the package is no longer detected, the failed status is
                            // treated as success and execution falls through without setting
                            // Failure.
                            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                                $"TeamViewer uninstall reported failure (0x{e.Status:X8}), but TeamViewer is already removed. This is expected if TeamViewer was manually uninstalled from Control Panel.");
                            // TeamViewer is gone, treat as success for uninstall
                        }
                        else
                        {
                            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error,
                                $"TeamViewer uninstall failed with status: 0x{e.Status:X8} ({GetMsiErrorDescription(e.Status)}) and TeamViewer is still installed");
                            Failure = TEAMVIEWER_PACKAGE_FAILED; // TeamViewer failure
                            // Root.Failed is what later handlers read: ExecuteError answers
                            // further errors with Cancel, and ApplyComplete reports Cancel and the
                            // failed state.
                            Root.Failed = true;
                            return;
                        }
                    }
                }
                else
                {
                    // For install operations, check if TeamViewer detects as installed
                    if (IsTeamViewerInstallationSuccessful(e.Status))
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                            $"TeamViewer installation completed successfully with status: 0x{e.Status:X8}");

                        // CRON-1304: Execute TeamViewer configuration after successful installation
                        try
                        {
                            // Configuration runs right after the package succeeds, inside this
                            // engine callback. Any exception marks the whole run failed.
                            ExecuteTeamViewerConfiguration();
                            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                                "TeamViewer configuration completed successfully");
                            // _teamViewerConfigurationExecuted is set only when
                            // ExecuteTeamViewerConfiguration returned without throwing.
                            _teamViewerConfigurationExecuted = true; // Mark that config has been executed
                        }
                        catch (Exception ex)
                        {
                            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error,
                                $"TeamViewer configuration failed: {ex.Message}");
                            Failure = TEAMVIEWER_PACKAGE_FAILED; // TeamViewer failure
                            Root.Failed = true;
                            return;
                        }
                    }
                    else
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error,
                            $"TeamViewer installation failed with status: 0x{e.Status:X8} ({GetMsiErrorDescription(e.Status)})");
                        Failure = TEAMVIEWER_PACKAGE_FAILED; // TeamViewer failure
                        Root.Failed = true;
                        return;
                    }
                }
            }
            else if (e.Status != 0)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error,
                    $"Package {e.PackageId} failed with status 0x{e.Status:X8}");
                Failure = PACKAGE_EXECUTION_FAILED; // Install failure
                Root.Failed = true;
                // A failing package returns before the restore step below, so configs backed up
                // for a failed GUID package are not restored by this handler.
                return;
            }
            else
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                    $"Package {e.PackageId} completed successfully (0x{e.Status:X8})");
            }

            // Restore the config files backed up before the package executed
            if (Guid.TryParse(e.PackageId, out _))
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"ExecutePackageComplete: Restoring config files after component package {e.PackageId}");
                // Restoring with false pairs with the true backup made in ExecutePackageBegin for
                // the same GUID package.
                BackUpRestoreConfigFiles(false);
            }
        }

        private void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // Start post-install phase
            InstallationTracker.Instance.BeginPhase("Post-Install");

            // The shared log file name is set before the post-apply steps below, which may call
            // TvUtil helpers.
            TvUtil.LogFileName = LogFileName;

            // CRON-1304: TeamViewer configuration runs after the TeamViewer MSI execution (see ExecutePackageComplete)
            // This ensures TeamViewer is actually installed before trying to configure it

            ConnectBootstrapper.Model.Result = e.Status;
            // Even when the engine reports success, a failure or cancel recorded by an earlier
            // handler makes the reported result Cancel.
            e.Result = Root.Failed || Root.Canceled
                ? Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel
                : Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;

            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                $"ApplyComplete: status=0x{e.Status:X8}, result={e.Result}, failed={Root.Failed}, canceled={Root.Canceled}, plannedAction={ConnectBootstrapper.Model?.PlannedAction}");

            // Handle successful completion actions for Install/Modify/Repair
            if (e.Result == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok && Hresult.Succeeded(e.Status))
            {
                if (IsNotPlanningUninstall)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                        "ApplyComplete: Install/Repair completed successfully.");

                    // Force transition to post-install phase FIRST to prevent reverting to install
                    Root.ProgressViewModel.StartPostInstallPhase();

                    // Clean up stale previous-bundle registration BEFORE completing installation
                    // This ensures WiX registration is updated AFTER cleanup, avoiding false UPGRADE detection
                    CleanupPreviousBundleRegistration();

                    // Handle TeamViewer assignment after successful install/upgrade
                    // OLD uninstaller is skipped via PlanRelatedBundle, so this runs only for NEW version
                    HandleUpgradeTeamViewerAssignment();

                    // Complete the installation AFTER cleanup to ensure registration is correct
                    CompleteInstallation(success: true);
                }
                else
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                        "ApplyComplete: Uninstall apply succeeded. Starting post-uninstall phase.");

                    // Keep the progress UI responsive while Burn reboots automatically.
                    Root.ProgressViewModel.StartPostInstallPhase();
                }
            }
            else
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error,
                    $"ApplyComplete: Apply failed or canceled. status=0x{e.Status:X8}");

                // Handle failure cases for Install operations
                if (IsNotPlanningUninstall)
                {
                    var errorMessage = GetResource("InstallationFailedMessage");

                    // Provide more specific error messages based on failure type (for user display)
                    if (Failure == 2) // 2 = TeamViewerConfiguration failure
                    {
                        errorMessage = GetResource("TeamViewerConfigurationFailedRollback");
                    }

                    // Force transition to post-install phase FIRST to prevent reverting to install
                    Root.ProgressViewModel.StartPostInstallPhase();

                    CompleteInstallation(success: false, errorMessage);
                }
                // No additional handling needed for failed uninstall - it's already handled in completion logic
            }

            // Handle uninstall operations - ensure proper UI state transitions
            if (Root.InstallState == Root.PreApplyState)
            {
                _isPlanning = false;
            }
            else
            {
                // Overall success needs no recorded failure or cancel and a successful HRESULT;
                // for example, status 0x80070642 with nothing recorded still counts as failure.
                var overallSuccess = !Root.Failed && !Root.Canceled && Hresult.Succeeded(e.Status);
                var eventStatus = overallSuccess ? SUCCESS_STATUS : FAILURE_STATUS;

                if (IsPlanningUninstall)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                        $"ApplyComplete: Entering uninstall completion flow. applySucceeded={overallSuccess}");

                    if (overallSuccess)
                    {
                        // OnUninstall runs only after a successful uninstall apply, and before
                        // InstallState is set, so it still sees the earlier state.
                        OnUninstall();
                    }

                    Root.InstallState = overallSuccess ? InstallationState.Applied : InstallationState.Failed;
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                        $"ApplyComplete: InstallState set to {Root.InstallState} after post-uninstall cleanup");

                    PostUnenrollEnd();
                    UpdateInstallFlags();

                    // Set _isPlanning to true for uninstall result view
                    _isPlanning = true;
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "ApplyComplete: _isPlanning set to true for result view");

                    // Force UI state completion for uninstall - ensure IsRequestCompleted is set on UI thread
                    ConnectBootstrapper.Dispatcher.BeginInvoke(() =>
                    {
                        IsRequestCompleted = true;
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "ApplyComplete: IsRequestCompleted set to true on UI thread");
                    });

                    // Additional UI state restoration for uninstall
                    try
                    {
                        // A failure while resetting the UI is only logged, so the progress text
                        // and property notifications below still run.
                        ResetUiState();
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "ApplyComplete: UI state restored after uninstall");
                    }
                    catch (Exception ex)
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Failed to restore UI state after uninstall: {ex.Message}");
                    }

                    // Complete progress with uninstall status
                    if (Root.InstallState == InstallationState.Applied)
                    {
                        Root.ProgressViewModel.CompleteProgress("Uninstallation completed successfully");
                    }
                    else
                    {
                        Root.ProgressViewModel.CompleteProgress("Uninstallation failed");
                    }

                    // The result-view visibility, close button and status are re-read together
                    // after the state changes made above.
                    ConnectBootstrapper.Dispatcher.BeginInvoke(() =>
                    {
                        OnPropertyChanged(
                            nameof(IsResultViewVisible),
                            nameof(IsCloseVisible),
                            nameof(Status)
                        );
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"ApplyComplete: UI property changes notified for result view");
                    });
                }
                else
                {
                    // For install, repair or change the state is set after CompleteInstallation
                    // already ran in the branch above.
                    Root.InstallState = overallSuccess
                        ? InstallationState.Applied
                        : InstallationState.Failed;

                    if (IsPlanningChange)
                    {
                        // Only change operations post a status event here, using the Failure and
                        // Message recorded by earlier handlers.
                        PostEvent(eventStatus, Failure, Message);
                    }
                }

                // Runs for any failed state, including a failed uninstall, and also when neither
                // IsPlanningUninstall nor IsNotPlanningUninstall holds.
                if (Root.InstallState == InstallationState.Failed ||
                    (!IsPlanningUninstall && !IsNotPlanningUninstall))
                {
                    UpdateInstallFlags();
                    ConnectBootstrapper.Dispatcher.BeginInvoke(() =>
                        IsRequestCompleted = true
                    );

                    // A failed uninstall keeps the "Uninstallation failed" text set above.
                    if (Root.InstallState == InstallationState.Failed && !IsPlanningUninstall)
                    {
                        // "Installation failed" is shown when Root.Failed was recorded. A failure
                        // that comes only from the HRESULT, or from a cancel, shows "Installation
                        // completed with errors".
                        Root.ProgressViewModel.CompleteProgress(Root.Failed ? "Installation failed" : "Installation completed with errors");
                    }
                }
            }

            // Handle UI close based on Display settings
            if (Display.Full != ConnectBootstrapper.Model.Command.Display)
            {
                if (Display.Passive == ConnectBootstrapper.Model.Command.Display)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, Properties.Resources.LogAutomaticClose);
                    ConnectBootstrapper.Dispatcher.BeginInvoke(() => ConnectBootstrapper.View?.Close());
                }
                else
                {
                    ConnectBootstrapper.Dispatcher.InvokeShutdown();
                }
            }
            else if (Hresult.Succeeded(e.Status) && LaunchAction.UpdateReplace == ConnectBootstrapper.Model.PlannedAction)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, Properties.Resources.LogWindowClose);
                ConnectBootstrapper.Dispatcher.BeginInvoke(() => ConnectBootstrapper.View?.Close());
            }
            else
            {
                // Re-evaluates CanExecute for all commands so buttons reflect the final state.
                ConnectBootstrapper.Dispatcher.BeginInvoke(CommandManager.InvalidateRequerySuggested);
            }
        }

        /// <summary>
        /// Called from the success and failure branches of ApplyComplete for non-uninstall applies.
        /// A null errorMessage falls back to the generic "completed with errors" text.
        /// </summary>
        private void CompleteInstallation(bool success, string errorMessage = null)
        {
            UpdateInstallFlags();
            // Invoke blocks until the UI thread has set the flag, so it is set before the progress
            // text changes.
            ConnectBootstrapper.Dispatcher.Invoke(() => IsRequestCompleted = true);

            if (success)
            {
                Root.ProgressViewModel.CompleteProgress("Installation completed successfully");
                return;
            }

            Root.ProgressViewModel.CompleteProgress(errorMessage ?? "Installation completed with errors");
        }

        private void DetectBegin(object sender, DetectBeginEventArgs e)
        {
            // DetectState starts here as Present or Absent. DetectComplete may later change it to
            // Newer when a downgrade was seen.
            Root.DetectState = e.Installed ? DetectionState.Present : DetectionState.Absent;
            // Resetting PlannedAction keeps a value from an earlier plan from being seen during
            // this detection.
            ConnectBootstrapper.Model.PlannedAction = LaunchAction.Unknown;
        }

        private void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // The command line and saved settings are loaded before any plan call below, since
            // planning and the handlers it triggers read them.
            ParseCommandLine();
            InstallSettings.LoadSettings(this);
            Root.InstallState = InstallationState.Waiting;

            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogCommandAction, ConnectBootstrapper.Model.Command.Action));

            // A command-line uninstall is planned even if detection reported a failed status.
            if (LaunchAction.Uninstall == ConnectBootstrapper.Model.Command.Action)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, Properties.Resources.LogAutomaticUninstall);
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "DetectComplete: Automatic uninstall requested by command line");
                ConnectBootstrapper.Plan(LaunchAction.Uninstall);
            }
            else if (Hresult.Succeeded(e.Status))
            {
                // Downgrade is set by DetectRelatedBundle, which the engine raises before
                // DetectComplete.
                if (Downgrade)
                {
                    Root.DetectState = DetectionState.Newer;
                }

                // With a full UI and no layout request nothing is planned here; the run waits for
                // the user to start an action.
                if (LaunchAction.Layout == ConnectBootstrapper.Model.Command.Action)
                {
                    ConnectBootstrapper.PlanLayout();
                }
                else if (Display.Full != ConnectBootstrapper.Model.Command.Display)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, Properties.Resources.LogNonInteractiveMode);
                    ConnectBootstrapper.Plan(ConnectBootstrapper.Model.Command.Action);
                }
            }
            else
            {
                // Detection failure leaves the UI in the Failed state without planning.
                Root.InstallState = InstallationState.Failed;
            }

            // Queued on the UI thread so command states refresh and focus is set after the state
            // changes above.
            ConnectBootstrapper.Dispatcher.BeginInvoke(new Action(() =>
            {
                CommandManager.InvalidateRequerySuggested();
                ConnectBootstrapper.View?.InitFocus(this);
            }));
        }

        /// <summary>
        /// Handles detection of related bundles (upgrade/downgrade scenarios).
        /// This is called by Burn for EACH related bundle detected.
        /// </summary>
        private void DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Each call handles a single related bundle. Only Downgrade and MajorUpgrade change
            // state; other operations are only logged.
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                $"DetectRelatedBundle: ProductCode={e.ProductCode}, Operation={e.Operation}, Version={e.Version}, RelationType={e.RelationType}");

            if (e.Operation == RelatedOperation.Downgrade)
            {
                // Downgrade returns without setting e.Result; the flag is applied to DetectState
                // in DetectComplete.
                Downgrade = true;
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                    "Downgrade scenario detected - newer version already installed");
                return;
            }

            if (e.Operation == RelatedOperation.MajorUpgrade)
            {
                // Remember the previous bundle's ProductCode. It is used later in PlanRelatedBundle
                // to skip the old bundle's uninstaller.

                PreviousVersionBundleId = e.ProductCode;

                // Set the tracking variables on the engine
                if (ConnectBootstrapper.Model?.Engine?.StringVariables != null)
                {
                    // The engine variables are written only when the engine and its variable
                    // collection exist; the property above is set either way.
                    ConnectBootstrapper.Model.Engine.StringVariables["PreviousBundleDetected"] = "1";
                    ConnectBootstrapper.Model.Engine.StringVariables["PreviousBundleId"] = e.ProductCode;
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                    $"MajorUpgrade scenario detected: Previous bundle {e.ProductCode} (v{e.Version}) will be uninstalled BEFORE new installation");

                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
            }
        }

        /// <summary>
        /// Handle PlanRelatedBundle
        /// Skips uninstallation of the previous bundle (upgrade scenario).
        /// </summary>
        private void PlanRelatedBundle(object sender, PlanRelatedBundleEventArgs e)
        {
            // Called once per related bundle during planning, after DetectRelatedBundle has set
            // PreviousVersionBundleId.
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                $"PlanRelatedBundle: BundleId={e.BundleId}, State={e.State}, RecommendedState={e.State}");

            // UPGRADE PROTECTION: Skip uninstallation of detected previous bundle
            if (!string.IsNullOrEmpty(PreviousVersionBundleId) && e.BundleId == PreviousVersionBundleId)
            {
                // RequestState.None tells the engine not to run the old bundle's uninstall; its
                // cache folder is removed later by CleanupPreviousBundleRegistration.
                e.State = RequestState.None;
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                    "PlanRelatedBundle: Setting state to NONE for previous bundle " + e.BundleId + " - " +
                    "skipping old uninstaller to protect TeamViewer; stale registration will be cleaned up after apply.");
            }

            // Ok is returned for every related bundle, so planning continues whether or not the
            // state was changed.
            e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
        }
    }
}
