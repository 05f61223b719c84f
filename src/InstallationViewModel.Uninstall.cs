/*
 * Handles the uninstall side of the bootstrapper view model, along with shared helpers and
 * data-bound properties. During planning, PlanPackageComplete watches the sync and notification
 * client packages; when either is planned for removal under an uninstall, it loads a country and
 * then requests an unenroll token, blocking the engine thread, at most once per session through
 * _unenrollBeginAttempted. ResolveSource retries failed downloads with a backoff, and OnUninstall
 * runs post-removal cleanup while reporting progress from 10 to 70. Config backup and restore copy
 * two settings files to ".bkp" siblings and back. UI helpers marshal work to
 * ConnectBootstrapper.Dispatcher, and most bound properties guard their fields with lock(this) and
 * raise change notifications for the properties that depend on them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Threading;
using System.Linq;
using ConnectBA.Regions;
using ConnectBA.TeamViewerUtil;
using System.Net.Http.Headers;
using Serilog;
using System.Security.Principal;
using Newtonsoft.Json;
using System.Windows.Threading;
using System.IO.Compression;
using System.Security.Cryptography;
using ConnectBA.Helpers;

namespace ConnectBA
{
    public partial class InstallationViewModel : PropertyNotifyBase, IDisposable
    {
        #region Enrollment

        /// <summary>
        /// Engine callback that runs after each package is planned. Only the sync client and
        /// notification client packages can start unenroll, and only when the planned action is
        /// Uninstall and this package's Execute state is Uninstall. The async country load is
        /// waited on with GetAwaiter().GetResult(), and the token request is synchronous, so
        /// planning pauses until both finish. Neither failure sets Root.Failed, so the uninstall
        /// still proceeds.
        /// </summary>
        private void PlanPackageComplete(object sender, PlanPackageCompleteEventArgs e)
        {
            // Log all package completions for debugging
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"PlanPackageComplete: PackageId={e.PackageId}, Execute={e.Execute}, ActionState={e.Execute}");
            
            // Handle unenroll for sync or notification clients on uninstall
            if (e.PackageId == SYNCCLIENTINSTALLER_PKG || e.PackageId == NOTIFICATIONCLIENTINSTALLER_PKG)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"PlanPackageComplete: Relevant package for unenroll flow detected: {e.PackageId}");
                
                // Only start unenroll if we're actually planning an uninstall operation
                if (!IsPlanningUninstall)
                {
                    // A package can be planned for removal under other launch actions;
                    // PlannedAction must be Uninstall before any unenroll work begins.
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"PlanPackageComplete: Not planning uninstall, ignoring unenroll for {e.PackageId}");
                }
                else if (IsUninstalling(e.Execute))
                {
                    // Prevent multiple unenroll attempts within same uninstall operation
                    if (_unenrollBeginAttempted)
                    {
                        // The flag is set by StartOblerelConnectUnenroll, so when both client
                        // packages are planned for removal, only the first one to reach this point
                        // makes the request.
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"PlanPackageComplete: Unenroll already attempted, skipping for {e.PackageId}");
                    }
                    else
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"PlanPackageComplete: Package {e.PackageId} is planned for uninstall. Starting unenroll token acquisition.");
                    
                    // For uninstall, ensure we have a country loaded for unenroll requests
                    bool countrySet = SetSelectedCountryDuringEnrollmentAsync().GetAwaiter().GetResult();
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"PlanPackageComplete: SetSelectedCountryDuringEnrollmentAsync returned {countrySet}");
                    
                    // When the country load fails, _unenrollBeginAttempted stays false, so the
                    // other client package's callback retries the country load and the token
                    // request.
                    if (countrySet)
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "PlanPackageComplete: Country selection succeeded, attempting to start unenroll");
                        // Begin unenroll token acquisition and block until completion (or fail)
                        StartOblerelConnectUnenroll();
                    }
                    else
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "PlanPackageComplete: Failed to set selected country during enrollment - will allow uninstall to continue and report unenroll failure after uninstall completes.");
                        // Don't set Failed = true here - let uninstall continue
                    }
                    }
                }
                else
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"PlanPackageComplete: Package {e.PackageId} is not being uninstalled (Execute={e.Execute})");
                }
            }
        }

        // Handle source resolution failures (retry / give up)
        private void ResolveSource(object sender, ResolveSourceEventArgs e)
        {
            // TryGetValue leaves retryCount at 0 for an id that has not been seen yet, so the
            // first failure counts as attempt 0.
            int retryCount;
            // The read and the increment happen under the same lock, so two concurrent callbacks
            // for one id cannot both read the same count.
            lock (this)
            {
                _downloadRetries.TryGetValue(e.PackageOrContainerId, out retryCount);
                _downloadRetries[e.PackageOrContainerId] = retryCount + 1;
            }

            // Counts 0, 1 and 2 retry, and count 3 and above cancel. A missing download source
            // cancels at once. Trace for one id: call 1 (count 0) downloads immediately, call 2
            // (count 1) waits 1000 ms, call 3 (count 2) waits 2000 ms, and call 4 (count 3)
            // cancels. Nothing shown here resets the counter.
            if (retryCount < 3 && !string.IsNullOrEmpty(e.DownloadSource))
            {
                // First retry immediately; subsequent retries with exponential backoff
                if (retryCount > 0)
                {
                    int delayMs = 1000 * (1 << (retryCount - 1)); // 1000ms, 2000ms
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"ResolveSource: Retry {retryCount} for {e.PackageOrContainerId}, waiting {delayMs}ms");
                    // The wait blocks the engine's callback thread, so nothing else is processed
                    // for this callback until the delay ends.
                    Thread.Sleep(delayMs);
                }
                // Download tells the engine to try fetching the package or container again from
                // its download source.
                e.Result = Result.Download;
            }
            else
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "ResolveSource: Exhausted retries for " + e.PackageOrContainerId);
                // Cancel ends source resolution for this id once the retries run out or there is
                // no URL to download from.
                e.Result = Result.Cancel;
            }
        }
        
        // Helper methods for async backup/restore operations
        private static async Task BackUpRestoreConfigFilesAsync(bool isBackup)
        {
            // These wrappers run the synchronous file helpers on a thread-pool thread; an
            // exception they rethrow surfaces when the returned task is awaited.
            await Task.Run(() => BackUpRestoreConfigFiles(isBackup));
        }

        private static async Task BackupFileAsync(string originalFilePath, string backupFilePath)
        {
            await Task.Run(() => BackupFile(originalFilePath, backupFilePath));
        }

        private static async Task RestoreFileAsync(string backupFilePath, string originalFilePath)
        {
            await Task.Run(() => RestoreFile(backupFilePath, originalFilePath));
        }

        // Synchronous config file backup/restore
        private static void BackUpRestoreConfigFiles(bool isBackup)
        {
            // Both files and their backups sit in one folder under ApplicationData; each backup is
            // the original name plus ".bkp", so settings.json is backed up as settings.json.bkp.
            string appSettingsFolder = System.IO.Path.Combine(ApplicationData, DefaultConfigFolder);
            string originalAppSettingsFilePath = System.IO.Path.Combine(appSettingsFolder, AppsettingsFileName);
            string backupAppSettingsFilePath = System.IO.Path.Combine(appSettingsFolder, $"{AppsettingsFileName}.bkp");

            string originalInstrumentFilePath = System.IO.Path.Combine(appSettingsFolder, InstrumentJsonFileName);
            string backupInstrumentFilePath = System.IO.Path.Combine(appSettingsFolder, $"{InstrumentJsonFileName}.bkp");

            // The two files are handled in sequence; if the first BackupFile or RestoreFile
            // throws, the second file is not touched and the exception reaches the caller.
            if (isBackup)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "BackUpRestoreConfigFiles: Backing up config files from " + appSettingsFolder);
                BackupFile(originalAppSettingsFilePath, backupAppSettingsFilePath);
                BackupFile(originalInstrumentFilePath, backupInstrumentFilePath);
            }
            else
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "BackUpRestoreConfigFiles: Restoring config files into " + appSettingsFolder);
                // Restore deletes each backup after copying it back, so a second restore finds no
                // backup and only logs that it is missing.
                RestoreFile(backupAppSettingsFilePath, originalAppSettingsFilePath);
                RestoreFile(backupInstrumentFilePath, originalInstrumentFilePath);
            }
        }

        private static void BackupFile(string originalFilePath, string backupFilePath)
        {
            try
            {
                // A missing original is not treated as an error. It is logged, and any older
                // backup with the same name is left as it is.
                if (File.Exists(originalFilePath))
                {
                    // Creates the backup's folder first, because File.Copy does not create missing
                    // directories.
                    string directoryPath = Path.GetDirectoryName(backupFilePath);
                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }
                    // Overwrite is true, so an older backup from an earlier run is replaced
                    // instead of causing an IOException.
                    File.Copy(originalFilePath, backupFilePath, true);
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"BackupFile: Backed up {originalFilePath} to {backupFilePath}");
                }
                else
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"BackupFile: Original file not found: {originalFilePath}");
                }
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Failed to backup {originalFilePath}: {ex.Message}");
                // A bare throw rethrows the same exception after logging, keeping its stack trace
                // for the caller.
                throw;
            }
        }

        private static void RestoreFile(string backupFilePath, string originalFilePath)
        {
            try
            {
                if (File.Exists(backupFilePath))
                {
                    string directoryPath = Path.GetDirectoryName(originalFilePath);
                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }
                    // Copying comes before deleting: if the copy throws, the delete is never
                    // reached and the backup is kept for another attempt.
                    File.Copy(backupFilePath, originalFilePath, true);
                    File.Delete(backupFilePath);
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"RestoreFile: Restored {originalFilePath} from backup {backupFilePath}");
                }
                else
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"RestoreFile: Backup file not found: {backupFilePath}");
                }
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Failed to restore {backupFilePath}: {ex.Message}");
                throw;
            }
        }
        /// <summary>
        /// Sets the attempt flag before calling PostUnenrollBegin, so a throw from the request
        /// still stops PlanPackageComplete from trying again. The boolean result is only logged,
        /// and the uninstall continues either way.
        /// </summary>
        private void StartOblerelConnectUnenroll()
        {
            // Mark attempt up front so any exception still prevents repeats within this uninstall session
            _unenrollBeginAttempted = true;
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "StartOblerelConnectUnenroll: Beginning unenroll token acquisition");
            
            bool unenrollSuccess = PostUnenrollBegin();
            
            if (unenrollSuccess)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "StartOblerelConnectUnenroll: Unenroll token acquired successfully");
            }
            else
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Unenroll token retrieval failed — will allow uninstall to continue and report unenroll failure after uninstall completes.");
                // Don't set Failed = true here - let the uninstall continue and report unenroll failure at the end
            }
        }


        #endregion Enrollment

        #region Uninstall Cleanup Methods

        /// <summary>
        /// Runs cleanup after package removal in a fixed order, reporting progress at 10, 20, 25,
        /// 30, 60 and 70. The log copy and the product uninstall each have their own catch, so a
        /// failure in either still lets later steps run. A throw from settings or status-file
        /// removal falls to the outer catch instead, skipping the rest and reporting 70 with the
        /// "with errors" text. Virtual, so a subclass can replace the whole sequence.
        /// </summary>
        protected virtual void OnUninstall()
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "OnUninstall: Starting post-uninstall cleanup tasks");
            try
            {
                // Step 1: Remove application settings and local files
                Root.ProgressViewModel.UpdatePostInstallProgress(10, GetResource("UninstallRemovingAppSettings"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "OnUninstall: Removing application settings");
                UninstallAppSettingsAndInstrumentFile();
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "OnUninstall: Application settings removed");

                // Step 1.5: Remove sync client status file
                Root.ProgressViewModel.UpdatePostInstallProgress(20, GetResource("UninstallRemovingSyncClientStatus"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "OnUninstall: Removing sync client status file");
                UninstallSyncClientStatusFile();
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "OnUninstall: Sync client status file removed");

                // Step 2: Uninstall ALL TeamViewer instances
                Root.ProgressViewModel.UpdatePostInstallProgress(25, GetResource("UninstallPreservingTeamViewerLogs"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "OnUninstall: Copying TeamViewer logs before uninstall");
                try
                {
                    // Logs are copied before the uninstall step below; a failed copy is only
                    // logged and does not stop that step.
                    TvUtil.CopyTvLogsToInstallerLogDirectory();
                }
                catch (Exception ex)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"OnUninstall: Failed to copy TeamViewer logs: {ex.Message}");
                }

                // Complete ALL TeamViewer uninstalls regardless of how WiX bundle was removed
                Root.ProgressViewModel.UpdatePostInstallProgress(30, GetResource("UninstallUninstallingTeamViewer"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "OnUninstall: Checking for remaining TeamViewer installations after WiX bundle uninstall");
                try
                {
                    // A false result means some installations remained; it is logged as an error,
                    // but the progress and outcome reported to the user do not change.
                    bool uninstallTeamViewerReturn = TvUtil.UninstallAllTeamViewerInstallations();
                    Root.ProgressViewModel.UpdatePostInstallProgress(60, GetResource("UninstallTeamViewerComplete"));
                    if (uninstallTeamViewerReturn)
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "OnUninstall: TeamViewer uninstall completed successfully");
                    }
                    else
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "OnUninstall: Some TeamViewer installations could not be removed - manual cleanup may be required");
                    }
                }
                catch (Exception ex)
                {
                    // The exception path still reports 60, but with the error text, so the
                    // progress bar moves forward the same way as on success.
                    Root.ProgressViewModel.UpdatePostInstallProgress(60, GetResource("UninstallTeamViewerErrors"));
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"OnUninstall: Exception during TeamViewer uninstall: {ex.Message}");
                    // Don't throw - TeamViewer uninstall failure shouldn't prevent sync client removal
                }

                Root.ProgressViewModel.UpdatePostInstallProgress(70, GetResource("UninstallCleanupCompleted"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "OnUninstall: Post-uninstall cleanup completed successfully");
            }
            catch (Exception ex)
            {
                // The message is logged through the shared LogSetMessage format, and then the full
                // exception, including its stack trace, is logged below.
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, string.Format(CultureInfo.InvariantCulture, ConnectBA.Properties.Resources.LogSetMessage, ex.Message));
                Root.ProgressViewModel.UpdatePostInstallProgress(70, GetResource("UninstallCleanupCompletedWithErrors"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"OnUninstall: Exception during post-uninstall cleanup: {ex}");
            }
        }
        
        // Helper method to get MSI error description
        private static string GetMsiErrorDescription(int status)
        {
            // The unchecked cast reinterprets the bits, so a negative status such as -1 shows up
            // in the default text as 4294967295 instead of throwing.
            uint statusCode = unchecked((uint)status);
            switch (statusCode)
            {
                case 0: return "Success";
                case 1603: return "Fatal error during installation (ERROR_INSTALL_FAILURE)";
                case 1618: return "User cancelled installation (ERROR_INSTALL_USEREXIT)";
                case 1620: return "Installation package could not be opened (ERROR_INSTALL_PACKAGE)";
                case 1625: return "This installation package cannot be installed by Windows Installer (ERROR_INSTALL_PLATFORM_UNSUPPORTED)";
                case 1627: return "Installation transform could not be applied (ERROR_INSTALL_TRANSFORM_FAILURE)";
                case 1632: return "Installation suspended, incomplete (ERROR_INSTALL_SUSPEND)";
                case 1633: return "Installation operation completed successfully but reboot required (ERROR_SUCCESS_REBOOT_REQUIRED)";
                case 1638: return "A newer version of this product is already installed (ERROR_PRODUCT_VERSION)";
                case 3010: return "Success, reboot has been initiated (ERROR_SUCCESS_REBOOT_INITIATED)";
                case 3011: return "Success, reboot is required to complete installation (ERROR_SUCCESS_REBOOT_REQUIRED)";
                // Any code not listed above, including 3744, is reported with its numeric value.
                default: return $"Unknown MSI error code: {statusCode}";
            }
        }
        
        /// <summary>
        /// Classifies an install exit code. 0, 3010, 3011, 3744, 1638, 1 and 2 count as success;
        /// 1603, 1618, 1620, 1625, 1627, 1632 and 1633 count as failure; every other value also
        /// counts as failure. The same unchecked cast is used so that negative statuses fall into
        /// the default branch.
        /// </summary>
        private static bool IsTeamViewerInstallationSuccessful(int status)
        {
            uint statusCode = unchecked((uint)status);
            
            // Explicit success codes
            switch (statusCode)
            {
                case 0: // ERROR_SUCCESS
                    return true;
                    
                case 3010:
                case 3011:
                case 3744:
                    // X8 prints eight uppercase hex digits; for example, 3010 is logged as
                    // 0x00000BC2.
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"TeamViewer installation successful but requires reboot (0x{statusCode:X8})");
                    return true; // Installation succeeded, just needs reboot
                    
                case 1603: // ERROR_INSTALL_FAILURE - Fatal error during installation
                case 1618:
                case 1620:
                case 1625:
                case 1627:
                case 1632:
                case 1633:
                    return false;

                case 1638: // ERROR_PRODUCT_VERSION - Newer version already installed; treat as success to unblock enrollment
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard,
                        $"[TV_VERSION_SKIP] TeamViewer MSI returned ERROR_PRODUCT_VERSION (code={statusCode}, hex=0x{statusCode:X8}). " +
                        $"A newer version of TeamViewer is already installed. Skipping install and treating as success.");
                    return true;
                    
                // Some MSI return codes that could indicate "already installed with acceptable version"
                case 1:
                // Codes 1 and 2 share the success branch with a verbose log entry.
                case 2:
                    // These are error exit codes from msiexec.exe itself, not TeamViewer MSI
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"TeamViewer may already be installed with acceptable version (0x{statusCode:X8})");
                    return true;
                    
                // Unlisted codes are logged in both hex and decimal before returning false.
                default:
                    // For unknown codes, fail safe - don't assume success
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"Unknown TeamViewer MSI return code: 0x{statusCode:X8} ({statusCode}) - treating as failure for safety");
                    return false;
            }
        }
        #endregion Uninstall Cleanup Methods

        #region Helper Methods
        
        /// <summary>
        /// Compares a package's planned execute state from PlanPackageCompleteEventArgs.Execute
        /// with Uninstall.
        /// </summary>
        private static bool IsUninstalling(ActionState state)
        {
            return state == ActionState.Uninstall;
        }

        /// <summary>
        /// True only for Install, Modify, UpdateReplace and UpdateReplaceEmbedded; every other
        /// action, including values not named here, returns false. It reads
        /// ConnectBootstrapper.Model without a null check, so Model must already be set.
        /// </summary>
        private static bool IsPlanningChange
        {
            get
            {
                switch (ConnectBootstrapper.Model.PlannedAction)
                {
                    case LaunchAction.Unknown:
                    case LaunchAction.Help:
                    case LaunchAction.Layout:
                    case LaunchAction.Uninstall:
                    case LaunchAction.Cache:
                    case LaunchAction.Repair:
                        return false;

                    case LaunchAction.Install:
                    case LaunchAction.Modify:
                    case LaunchAction.UpdateReplace:
                    case LaunchAction.UpdateReplaceEmbedded:
                        return true;
                    default:
                        break;
                }

                return false;
            }
        }

        /// <summary>
        /// Runs the assignment only when three conditions all hold: configuration has not already
        /// run during package installation, PreviousVersionBundleId is non-empty (an upgrade), and
        /// TvUtil reports an installation. ExecuteTeamViewerConfiguration reports failure through
        /// Root.Failed rather than a return value. Any exception here also sets Root.Failed.
        /// </summary>
        private void HandleUpgradeTeamViewerAssignment()
        {
            try
            {
                // Check if TeamViewer was already configured during package installation
                if (_teamViewerConfigurationExecuted)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "TeamViewer configuration already executed during package installation, skipping upgrade assignment");
                    return;
                }

                // Only execute this logic for upgrade scenarios
                // We can detect an upgrade if PreviousVersionBundleId is not empty
                bool isUpgradeScenario = !string.IsNullOrEmpty(PreviousVersionBundleId);
                if (!isUpgradeScenario) 
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "Not an upgrade scenario, skipping upgrade-specific TeamViewer assignment check");
                    return;
                }

                // Check current TeamViewer version and determine if assignment should occur in upgrade scenario
                string installedTeamViewerVersion = TvUtil.GetInstalledTeamViewerVersion();
                // The expected version is written to the log next to the installed one; the
                // decision below depends only on IsTeamViewerInstalled.
                string expectedTeamViewerVersion = "15.76.6.0";
                
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"Upgrade scenario detected. Checking TeamViewer assignment status - Installed: {installedTeamViewerVersion}, Expected: {expectedTeamViewerVersion}");

                if (TvUtil.IsTeamViewerInstalled())
                {
                    // Always assign if TeamViewer is installed, regardless of version difference
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "TeamViewer is installed in upgrade scenario. Executing assignment configuration regardless of version.");
                    ExecuteTeamViewerConfiguration();
                    
                    // Root.Failed is read right after the call, because that flag is how the
                    // configuration step reports its outcome.
                    if (Root.Failed)
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "TeamViewer upgrade assignment configuration failed after retries. Installation will be rolled back.");
                    }
                    else
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "TeamViewer upgrade assignment configuration completed successfully");
                    }
                }
                else
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "TeamViewer is not installed, skipping upgrade assignment");
                }
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Failed to handle upgrade TeamViewer assignment: {ex.Message}");
                Root.Failed = true;
            }
        }
        #endregion

        #region UI Features
        
        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the UI thread has applied the change. The null
        /// check covers calls made before a view exists.
        /// </summary>
        internal void ToggleUiState(bool enableUi)
        {
            // This needs to run on UI thread as best here
            ConnectBootstrapper.Dispatcher.Invoke(() =>
            {
                if (ConnectBootstrapper.View != null)
                {
                    ConnectBootstrapper.View.IsEnabled = enableUi;
                }
            });
        }

        /// <summary>
        /// Awaits the queued DispatcherOperation, so the caller waits without blocking its thread
        /// until the UI thread has run the change.
        /// </summary>
        internal async Task ToggleUiStateAsync(bool enableUi)
        {
            await ConnectBootstrapper.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ConnectBootstrapper.View != null)
                {
                    ConnectBootstrapper.View.IsEnabled = enableUi;
                }
            }));
        }

        /// <summary>
        /// Matching is case-insensitive, and each matching argument overwrites InstallDirectory, so
        /// the last one wins. Split with a limit of 2 keeps any later '=' in the value.
        /// Path.Combine returns an absolute value unchanged, so "InstallFolder=C:\Apps" gives
        /// C:\Apps, while "InstallFolder=Apps" is resolved under the current directory.
        /// </summary>
        private void ParseCommandLine()
        {
            // Pick up the install folder from the command line
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, ConnectBA.Properties.Resources.LogParseCommandLine);
            Command cmd = ConnectBootstrapper.Model.Command;
            foreach (string arg in cmd.GetCommandLineArgs())
            {
                if (arg.StartsWith("InstallFolder=", StringComparison.OrdinalIgnoreCase))
                {
                    string[] cmdParts = arg.Split(new[] { '=' }, 2);
                    Root.InstallDirectory = System.IO.Path.Combine(Environment.CurrentDirectory, cmdParts[1]);
                }
            }
        }

        /// <summary>
        /// Root.Failed is set before the box appears, while InstallState becomes Failed only after
        /// the user closes the modal box, because ShowMessageBox blocks. With rootFailed false, it
        /// behaves like ShowWarningMessageBox.
        /// </summary>
        internal void ShowErrorMessageBox(string err, bool rootFailed= true)
        {
            if (rootFailed)
            {
                Root.Failed = true;
            }
            ShowMessageBox(err);
            if (rootFailed)
            {
                Root.InstallState = InstallationState.Failed;
            }
        }

        internal void ShowWarningMessageBox(string err)
        {
            ShowMessageBox(err);
        }

        /// <summary>
        /// Shows a modal box owned by the view on the UI thread, then stores the text in Message,
        /// which raises the change that shows the error view.
        /// </summary>
        internal void ShowMessageBox(string err)
        {
            // This needs to run on UI thread
            ConnectBootstrapper.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(ConnectBootstrapper.View, err, GetResource("ApplicationTitle"), MessageBoxButton.OK, MessageBoxImage.Hand);
            });
            Message = err;
        }

        /// <summary>
        /// Returns the key itself when there is no view or no resource under that key, so callers
        /// always get a non-null string.
        /// </summary>
        internal static string GetResource(string key)
        {
            return ConnectBootstrapper.View?.Resources[key]?.ToString() ?? key;
        }
        /// <summary>
        /// The resource is used as a composite format string whose {0} is filled with the log zip
        /// path, formatted with the invariant culture.
        /// </summary>
        internal static string GetResourceWithZipPath(string key)
        {
            string template = ConnectBootstrapper.View?.Resources[key].ToString();
            string zipPath = LogZipHelper.GetExpectedOrCurrentZipPath();
            return String.Format(CultureInfo.InvariantCulture, template, zipPath);
        }

        /// <summary>
        /// Returns false when no view exists yet, instead of throwing.
        /// </summary>
        internal static bool HasResource(string key)
        {
            return ConnectBootstrapper.View?.Resources.Contains(key) ?? false;
        }



        #endregion UI features

        #region Data binding

        /// <summary>
        /// Recomputed on every read through LogZipHelper; nothing raises a change notification for
        /// it here.
        /// </summary>
        public string LogFileName
        {
            get
            {
                // Generate standardized zip filename using LogZipHelper
                return ConnectBA.Helpers.LogZipHelper.GetExpectedOrCurrentZipPath();
            }
        }

        /// <summary>
        /// Derived from Root through InstallStatus.Decode; the Downgrade and LanguageId setters
        /// raise its change notification because the text depends on them.
        /// </summary>
        public string Status
        {
            get
            {
                return InstallStatus.Decode(Root);
            }
        }

        /// <summary>
        /// Guarded by the same lock as the other fields. It raises no notification, so it serves as
        /// internal state rather than a binding source.
        /// </summary>
        private bool IsCountriesInitialized
        {
            get
            {
                lock (this)
                {
                    return _isCountriesInitialized;
                }
            }
            set
            {
                lock (this)
                {
                    if (_isCountriesInitialized == value)
                    {
                        return;
                    }
                    _isCountriesInitialized = value;
                }
            }
        }

        /// <summary>
        /// A machine-wide folder built by appending two constants to CommonApplicationData; the
        /// config backup paths above are built from it.
        /// </summary>
        public static string ApplicationData {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    OblerelDorvinia,
                           Connect);
            }
        }

        /// <summary>
        /// Fills BundleVersion into the title resource's placeholder. string.Format is called
        /// without a culture argument, so the current culture applies.
        /// </summary>
        public string AppTitle
        {
            get
            {
                lock (this)
                {
                    return string.Format(GetResource("OblerelConnectSetupTitle"), BundleVersion);
                }
            }
        }

        /// <summary>
        /// Always false, so any restart control bound to it stays hidden.
        /// </summary>
        public bool IsRestartVisible
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The close control shows only when the install has ended (Applied or Failed) and
        /// _isRequestCompleted is also set.
        /// </summary>
        public bool IsCloseVisible
        {
            get
            {
                return ((Root.InstallState == InstallationState.Applied || Root.InstallState == InstallationState.Failed) && _isRequestCompleted);
            }
        }

        public bool IsInstructionText3Visible
        {
            get
            {
                return (Root.InstallState == InstallationState.Failed);
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as Downgrade || (!AllowComponentView
        /// &amp;&amp; IsCloseVisible &amp;&amp; _isPlanning). A downgrade alone shows it. Otherwise
        /// it and IsComponentResultViewVisible split on AllowComponentView.
        /// </summary>
        public bool IsResultViewVisible
        {
            get
            {
                return Downgrade || !AllowComponentView && IsCloseVisible && _isPlanning;
            }
        }

        public bool IsComponentResultViewVisible
        {
            get
            {
                return AllowComponentView && IsCloseVisible && _isPlanning;
            }
        }

        /// <summary>
        /// Hidden while either the license view or the EULA view is shown.
        /// </summary>
        public bool IsStatusVisible
        {
            get
            {
                return !IsLicenseViewVisible && !IsEulaViewVisible;
            }
        }

        /// <summary>
        /// Any non-empty Message shows the error view; setting Message to null or "" hides it.
        /// </summary>
        public bool IsErrorViewVisible
        {
            get
            {
                return !string.IsNullOrEmpty(Message);
            }
        }

        public bool IsSetupImageVisible
        {
            get
            {
                return !IsLanguageSelectionViewVisible && !IsModifyViewVisible;
            }
        }

        /// <summary>
        /// Tied to the license view, so the consent warning appears and disappears with it.
        /// </summary>
        public bool IsConsentWarningVisible
        {
            get
            {
                return IsLicenseViewVisible;
            }
        }

        /// <summary>
        /// Read by PlanPackageComplete to limit unenroll to a planned Uninstall; it dereferences
        /// Model without a null check.
        /// </summary>
        public bool IsPlanningUninstall
        {
            get
            {
                return LaunchAction.Uninstall == ConnectBootstrapper.Model.PlannedAction;
            }
        }

        public bool IsNotPlanningUninstall
        {
            get
            {
                return !IsPlanningUninstall;
            }
        }

        public bool IsPlanningInstall
        {
            get
            {
                return LaunchAction.Install == ConnectBootstrapper.Model.PlannedAction;
            }
        }

        /// <summary>
        /// The setter returns early when the value is unchanged, so no log entry or notification
        /// repeats. The notifications are raised outside the lock, and the second one updates the
        /// error-view visibility that depends on Message.
        /// </summary>
        public string Message
        {
            get
            {
                lock (this)
                {
                    return _message;
                }
            }
            set
            {
                lock (this)
                {
                    if (_message == value)
                    {
                        return;
                    }
                    _message = value;
                }
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, ConnectBA.Properties.Resources.LogSetMessage, value));
                OnPropertyChanged(nameof(Message));
                OnPropertyChanged(nameof(IsErrorViewVisible));
            }
        }

        /// <summary>
        /// The setter is private. On a change it raises Downgrade, IsDowngrade, IsResultViewVisible
        /// and Status, since all four are read from _downgrade.
        /// </summary>
        public bool Downgrade
        {
            get
            {
                lock (this)
                {
                    return _downgrade;
                }
            }
            private set
            {
                lock (this)
                {
                    if (_downgrade == value)
                    {
                        return;
                    }
                    _downgrade = value;
                }
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, ConnectBA.Properties.Resources.LogSetDowngrade, value));
                OnPropertyChanged(nameof(Downgrade));
                OnPropertyChanged(nameof(IsDowngrade));
                OnPropertyChanged(nameof(IsResultViewVisible));
                OnPropertyChanged(nameof(Status));
            }
        }

        public bool IsDowngrade
        {
            get
            {
                lock (this)
                {
                    return _downgrade;
                }
            }
        }

        /// <summary>
        /// A change also raises IsNextEnabled, because the next button's state depends on this
        /// value.
        /// </summary>
        public string InstrumentId
        {
            get
            {
                lock (this)
                {
                    return _instrumentId;
                }
            }
            set
            {
                lock (this)
                {
                    if (_instrumentId == value)
                    {
                        return;
                    }
                    _instrumentId = value;
                }
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, ConnectBA.Properties.Resources.LogSetInstrumentId, value));
                OnPropertyChanged(nameof(InstrumentId));
                OnPropertyChanged(nameof(IsNextEnabled));
            }
        }

        /// <summary>
        /// Same pattern as InstrumentId: an unchanged value is ignored, and a change refreshes
        /// IsNextEnabled.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                lock (this)
                {
                    return _serialNumber;
                }
            }
            set
            {
                lock (this)
                {
                    if (_serialNumber == value)
                    {
                        return;
                    }
                    _serialNumber = value;
                }
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, ConnectBA.Properties.Resources.LogSetSerialNumber, value));
                OnPropertyChanged(nameof(SerialNumber));
                OnPropertyChanged(nameof(IsNextEnabled));
            }
        }

        /// <summary>
        /// On a change, the setter logs the value and notifies LanguageId and Status. It then
        /// pushes the value to View.LanguageSelection with a blocking Invoke, and finally reloads
        /// the country list for the new language. An unchanged value returns before any of these
        /// steps.
        /// </summary>
        public string LanguageId
        {
            get
            {
                lock (this)
                {
                    return _languageId;
                }
            }
            set
            {
                lock (this)
                {
                    if (_languageId == value)
                    {
                        return;
                    }
                    _languageId = value;
                }
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, ConnectBA.Properties.Resources.LogSetLanguageId, value));
                OnPropertyChanged(nameof(LanguageId));
                OnPropertyChanged(nameof(Status));
                ConnectBootstrapper.Dispatcher.Invoke(() =>
                {
                    if (ConnectBootstrapper.View != null)
                    {
                        ConnectBootstrapper.View.LanguageSelection = value;
                    }
                });
                RefreshCountries(value);
            }
        }
        /// <summary>
        /// A plain auto-property with no change notification, so a binding sees a new list only if
        /// something else raises the event.
        /// </summary>
        public List<CountryInformation> Countries { get; set; }

        /// <summary>
        /// The equality check runs only when a country is already selected, so any assignment made
        /// while the current value is null, including null itself, goes through. A change clears
        /// earlier connectivity results and hides them. RefreshRunCheckButtonState is queued at
        /// ContextIdle on the calling thread's dispatcher, so it runs after the IsNextEnabled
        /// update above.
        /// </summary>
        public CountryInformation SelectedCountry
        {
            get
            {
                lock (this)
                {
                    return _selectedCountry;
                }
            }
            set
            {
                lock (this)
                {
                    if(_selectedCountry != null && _selectedCountry.Equals(value))
                    {
                        return;
                    }
                    _selectedCountry = value;
                }
                // Clear any previous connectivity check results when country changes
                ResetConnectivityCheckResults();
                IsConnectivityResultVisible = false;
                OnPropertyChanged(nameof(SelectedCountry));
                OnPropertyChanged(nameof(IsNextEnabled));
                // Update RunCheckButton state after OnPropertyChanged so it reflects IsNextEnabled
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshRunCheckButtonState();
                }), DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Stores the value and logs it under the lock; it raises no change notification.
        /// </summary>
        public string SelectedCountryAbbrFromRegistry
        {
            get 
            {
                lock (this)
                {
                    return _selectedCountryAbbrFromRegistry; 
                }
            }
            set
            {
                lock (this)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "SelectedCountryAbbrFromRegistry set to '" + value + "'");
                    _selectedCountryAbbrFromRegistry = value;
                }
            }
        }

        /// <summary>
        /// Prefers the abbreviation of the selected country and falls back to the registry value
        /// when no country object is set.
        /// </summary>
        public string SelectedCountryAbbr
        {
            get
            {
                lock (this)
                {

                    return _selectedCountry != null ? _selectedCountry.Abbreviation : SelectedCountryAbbrFromRegistry;
                }
            }
        }

        /// <summary>
        /// Returns an empty string instead of null when no country is selected.
        /// </summary>
        public string SelectedOracleInstalledAtCountryName
        {
            get
            {
                lock (this)
                {
                    return _selectedCountry != null ? _selectedCountry.OracleInstalledAtCountryName : string.Empty;
                }
            }
        }

        #endregion Data binding

    }
}
