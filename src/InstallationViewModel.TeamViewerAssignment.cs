/*
 * Assigns the local TeamViewer client to a TeamViewer group through the enrollment server during
 * installation, with user-confirmed retries and a rollback when assignment fails.
 * DoTeamViewerAssignmentWithUserRetry first builds the group parameters by polling the registry
 * for the TeamViewer ClientID. It then posts them through PostTvGroupSilent,
 * DoTvAssignmentWithRetry and EnrollTvGroupWithTokenRefresh, which refreshes the token once on an
 * unauthorized answer. GetTvId shares the same registry polling and restarts TeamViewer once if no
 * ID appears. Progress text goes to Root.ProgressViewModel, and dialogs run on the UI thread
 * through ConnectBootstrapper.Dispatcher.
 */
using Connect.Utils;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ProxyFramework;
using ProxyFramework.Models;
using Serilog;
using System;
using System.Linq;
using System.Globalization;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using ConnectBA.Helpers;
using ConnectBA.TeamViewerUtil;

namespace ConnectBA
{
    public partial class InstallationViewModel : PropertyNotifyBase, IDisposable
    {
        /// <summary>
        /// Gets the CPU identifier
        /// </summary>
        public string CpuId { get; }

        /// <summary>
        /// Do enrollment and TeamViewer ID retrieval assignment with up to five retry attempts
        /// This method prioritizes TeamViewer ID retrieval and only asks for retry once that fails
        /// </summary>
        bool DoTeamViewerAssignmentWithUserRetry()
        {
            // Two phases run in order: up to five ID reads, then, only if one succeeded, up to
            // five assignment posts with the parameters from that read, which are never read
            // again. Each failed attempt except the fifth asks the user whether to go on, so each
            // phase shows at most four dialogs, and a No ends the phase at once.
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Entering DoTeamViewerAssignmentWithUserRetry");
            string errorMessage = string.Empty;
            // Stays null unless GetTvGroupParameters returns, because that method either returns a
            // new object or throws; null after the loop therefore means every ID attempt that ran
            // threw.
            JObject tvGroupParams = null;

            for (int idRetryCount = 0; idRetryCount < 5; idRetryCount++)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"TeamViewer ID retrieval attempt {idRetryCount + 1} of {5}");
                // Setting the plain base text first lets the timer below recognise it and swap in
                // the countdown text for this attempt.
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("LookingForTeamViewerIdAndOrTask"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Getting TeamViewer group parameters");
                try
                {
                    int elapsedSec = 0;
                    // Copied per iteration so the timer lambda captures this attempt's number
                    // rather than the shared loop variable, which keeps changing.
                    int currentIdAttempt = idRetryCount;

                    // The timer first fires after TV_GROUP_DELAY milliseconds and then repeats at
                    // that period on a thread-pool thread. It only replaces the progress text
                    // while the plain base text is still shown, so it does not overwrite text set
                    // by other code, and disposing it at the end of the using block stops further
                    // scheduling.
                    using (var timer = new System.Threading.Timer(_ =>
                    {
                        if (Root.ProgressViewModel.Message == GetResource("LookingForTeamViewerIdAndOrTask"))
                        {
                            Root.ProgressViewModel.Message = string.Format(GetResource("LookingForTeamViewerIdAndOrTaskCountdown"), currentIdAttempt + 1, elapsedSec);
                        }
                        elapsedSec++;
                    }, null, TV_GROUP_DELAY, TV_GROUP_DELAY))
                    {
                        // Blocks for the whole registry poll; a missing ID throws, which jumps to
                        // the catch with tvGroupParams still null.
                        tvGroupParams = GetTvGroupParameters();
                    }
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Successfully retrieved TeamViewer group parameters");                    
                    break;
                }
                catch (Exception ex)
                {
                    // Kept across iterations so the text from the last failure is what the user
                    // sees if the phase gives up.
                    errorMessage = $"Failed to get TeamViewer ID: {ex.Message}";
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"GetTvGroupParameters failed: {ex.Message}");

                    // Check if this is the last attempt
                    if (idRetryCount >= 4)
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"TeamViewer ID retrieval failed after {5} attempts");
                        break;
                    }

                    // Ask user if they want to retry for ID retrieval failure
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Showing TeamViewer ID retry dialog. Attempt {idRetryCount + 1} of {5}");
                    
                    // Example: the first failure shows attempt 1 of 5 with 4 retries left; a
                    // failure on the fifth attempt (index 4) has already left the loop above
                    // without a dialog.
                    if (!ShowTeamViewerRetryDialog(idRetryCount + 1, 5, "id"))
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "User cancelled TeamViewer ID retrieval retry");
                        break;
                    }
                }
            }

            // If we still don't have tvGroupParams after all ID attempts, fail
            if (tvGroupParams == null)
            {
                // Every exit from the first phase without parameters ends here: the last error is
                // shown, TeamViewer is rolled back, and the caller gets false.
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Failed to retrieve TeamViewer ID after all retry attempts");
                // An empty text would skip the warning but not the rollback below.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Message = errorMessage;
                    ShowWarningMessageBox(errorMessage);
                }
                
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Exiting DoTeamViewerAssignmentWithUserRetry with failure (no TeamViewer ID).");
                HandleAssignmentFailureRollback();
                return false;
            }

            // Now try enrollment + assignment with the retrieved TeamViewer parameters
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "TeamViewer ID retrieved successfully. Starting assignment phase.");
            
            // errorMessage is reassigned by each PostTvGroupSilent call through its out parameter,
            // so after the loop it holds the error of the last attempt.
            for (int assignmentRetryCount = 0; assignmentRetryCount < 5; assignmentRetryCount++)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"TeamViewer assignment attempt {assignmentRetryCount + 1} of {5}");
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("LookingForTeamViewerIdAndOrTask"));

                // Silent call - no popup dialogs
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Calling PostTvGroupSilent with TeamViewer group parameters");
                var elapsedSeconds = 0;
                // Per-iteration copy for the timer lambda, for the same reason as in the ID phase.
                var currentAttempt = assignmentRetryCount; // loop variable
                using (var timer = new System.Threading.Timer(_ =>
                {
                    if (Root.ProgressViewModel.Message == GetResource("LookingForTeamViewerIdAndOrTask"))
                    {
                        Root.ProgressViewModel.Message = string.Format(GetResource("LookingForTeamViewerIdAndOrTaskCountdown"), currentAttempt + 1, elapsedSeconds);
                    }
                    elapsedSeconds++;
                }, null, TV_GROUP_DELAY, TV_GROUP_DELAY))
                {
                    // A true result returns from inside the using block, so the timer is still
                    // disposed on the way out.
                    if (PostTvGroupSilent(out errorMessage, tvGroupParams))
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "PostTvGroupSilent returned true. Exiting DoTeamViewerAssignmentWithUserRetry with success.");
                        return true; // Success
                    }
                }

                // Check if this is the last attempt
                if (assignmentRetryCount >= 5 - 1)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"TeamViewer assignment failed after {5} attempts");
                    break;
                }

                // Ask user if they want to retry for assignment failure
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Showing TeamViewer assignment retry dialog. Attempt {assignmentRetryCount + 1} of {5}");
                
                // The assignment wording is used because failureType is not "id"; declining jumps
                // straight to the shared failure handling below.
                if (!ShowTeamViewerRetryDialog(assignmentRetryCount + 1, 5, "assignment"))
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "User cancelled TeamViewer assignment retry");
                    break;
                }
            }

            // Handle final failure
            if (!string.IsNullOrEmpty(errorMessage))
            {
                // PostTvGroupSilent only returns false from its catch, where errorMessage comes
                // from Enrollment.DecodeException.
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"All assignment retries failed. Showing warning: {errorMessage}");
                Message = errorMessage;
                ShowWarningMessageBox(errorMessage);
            }

            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Exiting DoTeamViewerAssignmentWithUserRetry with failure (assignment failed).");
            // Same rollback as the ID phase; which kind of rollback runs is decided inside from
            // the SyncClient install option.
            HandleAssignmentFailureRollback();
            return false;
        }


        /// <summary>
        /// Uninstalls TeamViewer after a failed assignment; performs a full rollback unless SyncClient was selected as well.
        /// </summary>
        private void HandleAssignmentFailureRollback()
        {
            // Reads the bundle's SYNCCLIENT_INSTALL_OPTION variable; a null model, engine or
            // variable collection falls back to "0", which takes the full-rollback branch, as does
            // any value other than exactly "1".
            var installOption = ConnectBootstrapper.Model?.Engine?.StringVariables?["SYNCCLIENT_INSTALL_OPTION"] ?? "0";
            if (installOption == "1")
            {
                // SyncClient selected: uninstall TeamViewer, but keep the other installed components.
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("TeamViewerAssignmentFailedAfterRetriesRemovingPreserveOthers"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "TeamViewer assignment failed after all retry attempts. Performing selective TeamViewer uninstall while preserving other installed components (SyncClient selected).");
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Copying TeamViewer logs and creating ZIP before uninstall.");
                // Both branches copy TeamViewer's logs and build the error ZIP before
                // uninstalling, in the same order; they differ only in the progress text and in
                // whether Root.Failed is set.
                TeamViewerUtil.TvUtil.CopyTvLogsToInstallerLogDirectory();
                LogZipHelper.CreateLogZipOnError();
                TeamViewerUtil.TvUtil.UninstallTeamViewer();
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("TeamViewerRemovedOtherComponentsRemain"));
            }
            else
            {
                ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("TeamViewerAssignmentFailedAfterRetriesRollingBack"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "TeamViewer assignment failed after all retry attempts. Uninstalling TeamViewer and performing full rollback since only TeamViewer was selected for installation.");
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Copying TeamViewer logs and creating ZIP before uninstall.");
                TeamViewerUtil.TvUtil.CopyTvLogsToInstallerLogDirectory();
                LogZipHelper.CreateLogZipOnError();
                TeamViewerUtil.TvUtil.UninstallTeamViewer();
                // Only this branch marks the whole installation failed; the SyncClient branch
                // leaves Root.Failed untouched.
                Root.Failed = true;
            }
        }

        /// <summary>
        /// Show retry dialog to user for TeamViewer ID retrieval or assignment failures
        /// </summary>
        bool ShowTeamViewerRetryDialog(int currentRetry, int maxRetries, string failureType)
        {
            // Builds one message from a title, a description, the proxy instructions and the retry
            // question, and shows it as a modal Yes/No dialog on the UI thread; only a Yes returns
            // true.
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Entering ShowTeamViewerRetryDialog: currentRetry={currentRetry}, maxRetries={maxRetries}, failureType={failureType}");
            // Example: currentRetry 1 of 5 leaves 4, currentRetry 4 leaves 1; the callers never
            // pass 5, because the fifth failure gives up without asking.
            var remainingRetries = maxRetries - currentRetry;
            var proxyInstructions = GetResource("TeamViewerRetryProxyInstructions");
            
            string title;
            string description;
            // Only the exact string "id" selects the ID wording; any other value, such as
            // "assignment", gets the assignment wording.
            if (failureType == "id")
            {
                title = string.Format(GetResource("TeamViewerIdRetrievalFailedAttempt"), currentRetry, maxRetries);
                description = GetResource("TeamViewerMayBeStarting");
            }
            else
            {
                title = string.Format(GetResource("TeamViewerAssignmentFailedAttempt"), currentRetry, maxRetries);
                description = GetResource("AssignmentCommandEncounteredError");
            }
            
            // The second format argument is a plural suffix: 4 remaining gives "s", exactly 1
            // gives an empty suffix.
            var remainingRetriesText = string.Format(GetResource("RetryAttemptsRemaining"), remainingRetries, remainingRetries > 1 ? "s" : "");

            var message = title + "\n\n" +
                         description + "\n\n" +
                         proxyInstructions + "\n\n" +
                         GetResource("WouldYouLikeToRetry") + "\n" +
                         "(" + remainingRetriesText + ")";

            // Starts as No so anything but a Yes from the dialog counts as declining;
            // Dispatcher.Invoke is synchronous, so result is set before it is read below.
            var result = MessageBoxResult.No;
            ConnectBootstrapper.Dispatcher.Invoke(() =>
            {
                // Activating the installer window first brings it to the front before the dialog
                // opens over it.
                ConnectBootstrapper.View.Activate();
                result = TeamViewerRetryDialog.ShowYesNo(ConnectBootstrapper.View, message, GetResource("ApplicationTitle"), GetResource("YesButton"), GetResource("NoButton")) ? MessageBoxResult.Yes : MessageBoxResult.No;
            });
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"ShowTeamViewerRetryDialog result: {result}");
            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Unlike PostTvGroupSilent, reads the ID itself and shows any error to the user right away
        /// instead of handing it back; it returns false only from its catch.
        /// </summary>
        bool PostTvGroup()
        {
            var errorMessage = GetResourceWithZipPath("TvEnrollmentError");
            try
            {
                var param = GetTvGroupParameters();
                return DoTvAssignmentWithRetry("tvgroups", errorMessage, param);
            }
            catch (Exception ex)
            {
                // The registry read and the post share this catch, so a missing ID and a failed
                // enrollment are reported the same way.
                Message = Enrollment.DecodeException(ex, "tvgroups", errorMessage);
                ShowWarningMessageBox(Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true on success; on any exception returns false with errorMessage set from
        /// Enrollment.DecodeException, leaving the dialog to DoTeamViewerAssignmentWithUserRetry.
        /// </summary>
        bool PostTvGroupSilent(out string errorMessage, JObject tvGroupParams)
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Entering PostTvGroupSilent");
            var initialError = GetResourceWithZipPath("TvEnrollmentError");
            // Cleared first because an out parameter must be assigned on every path, and a
            // successful call hands back no error.
            errorMessage = string.Empty;
            try
            {
                var result = DoTvAssignmentWithRetry("tvgroups", initialError, tvGroupParams);
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"DoTvAssignmentWithRetry in PostTvGroupSilent returned: {result}");
                return result;
            }
            catch (Exception ex)
            {
                errorMessage = Enrollment.DecodeException(ex, "tvgroups", initialError);
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Exception in PostTvGroupSilent: {errorMessage}");
                // Don't show popup - let the retry logic handle it
                return false;
            }
        }

        /// <summary>
        /// Perform TeamViewer assignment: ensure TeamViewer is configured as a managed client, then call TeamViewer API.
        /// </summary>
        bool DoTvAssignmentWithRetry(string phase, string errorMessage, JObject tvGroupParams)
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Entering DoTvAssignmentWithRetry: phase={phase}");

            // The result of ReAssignTvAssignment is only logged; the enrollment post below runs
            // whether it succeeded or not.
            bool tvUtilResult = TvUtil.ReAssignTvAssignment();
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"TvUtil.ReAssignTvAssignment executed, result: {tvUtilResult}");

            if (!tvUtilResult)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "ReAssignTvAssignment failed, but continuing to API call as previous assignment might have succeeded");
            }

            // The method therefore either returns true or throws; it never returns false.
            try
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Calling EnrollTvGroupWithTokenRefresh");
                EnrollTvGroupWithTokenRefresh(tvGroupParams);
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "EnrollTvGroupWithTokenRefresh succeeded");
                return true;
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"DoTvAssignmentWithRetry: API call failed with exception: {ex.Message}");
                // Rethrown unchanged so PostTvGroup or PostTvGroupSilent can decode it for the
                // user.
                throw;
            }
        }

        void EnrollTvGroupWithTokenRefresh(JObject tvGroupParams)
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Entering EnrollTvGroupWithTokenRefresh");
            // Logs only whether a token is present, not its value.
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"EnrollTvGroupWithTokenRefresh: Token is {(string.IsNullOrEmpty(Token) ? "empty" : "present")}, EnrollmentServer={_enrollmentServer}");
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"EnrollTvGroupWithTokenRefresh: tvGroupParams={tvGroupParams}");

            // refreshed marks that the one refresh after an unauthorized answer has been spent; it
            // limits the loop to at most two posts.
            var refreshed = false;
            while (true)
            {
                try
                {
                    // A token is fetched up front when none is held, and again on the pass after a
                    // 401. Example: an empty Token refreshes, posts, gets 401, sets refreshed,
                    // refreshes again and posts once more; a second 401 then throws.
                    if (refreshed || string.IsNullOrEmpty(Token))
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Refreshing TeamViewer OAuth token");
                        RefreshToken();
                    }

                    var resp = Enrollment.PostEnrollmentServer($"{_enrollmentServer}/enrollments/tvgroups", Token, tvGroupParams);
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Enrollment server response status: {resp.StatusCode}");

                    // A 401 returned as a status code is handled here; a 401 that surfaces as an
                    // exception is handled in the catch through Enrollment.IsUnauthorized.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (refreshed)
                        {
                            // Already refreshed once, still unauthorized - this is a real failure
                            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Token still unauthorized after refresh");
                            throw new Exception("Unauthorized after token refresh");
                        }

                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Token unauthorized, will refresh and retry");
                        refreshed = true;
                        continue; // retry with fresh token
                    }

                    // Only 200 counts as success; any other non-401 status, including other 2xx
                    // codes, is logged and thrown.
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "EnrollTvGroupWithTokenRefresh succeeded with OK status");
                        return;
                    }

                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogCallAssignTvApiFailed));
                    throw new Exception($"Enrollment server returned {resp.StatusCode}");
                }
                catch (Exception ex)
                {
                    // Exceptions thrown above, including this method's own, also land here; once
                    // refreshed is set every one is rethrown, so the loop cannot spin.
                    if (!refreshed && Enrollment.IsUnauthorized(ex))
                    {
                        // e.g., WebException wrapping 401
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Token unauthorized (WebException), will refresh and retry");
                        refreshed = true;
                        continue;
                    }

                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Exception in EnrollTvGroupWithTokenRefresh: {ex.Message}");
                    throw;
                }
            }
        }


        /// <summary>
        /// Get the TeamViewer group parameters
        /// </summary>
        /// <returns></returns>
        JObject GetTvGroupParameters()
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Entering GetTvGroupParameters");
            //get TeamViewer ID from registry for enrollment, using a shorter 10 second timeout for assignment
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Reading TeamViewer ID from registry with {RETRY_TV_GROUP_LOOKUP_COUNT} second timeout");
            // The wait here is RETRY_TV_GROUP_LOOKUP_COUNT polls of TV_GROUP_DELAY each, plus one
            // final read. Unlike GetTvId, it never restarts the client.
            var tvId = GetTvIdFromRegistry(RETRY_TV_GROUP_LOOKUP_COUNT, "Checking TeamViewer ID");
            
            // An empty result means no ClientID appeared within the wait; throwing instead of
            // returning lets the caller's catch count this as a failed ID attempt.
            if (string.IsNullOrEmpty(tvId))
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Failed to read TeamViewer ID from registry during assignment");
                throw new InvalidOperationException("TeamViewer ID not found in registry. TeamViewer may not be running.");
            }
            
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"TeamViewer ID: {tvId}, _tvGroupName: {_tvGroupName}");
            // The body holds the ClientID as read and _tvGroupName under TeamViewerGroupRegion;
            // the caller reuses this same object for every assignment post.
            return new JObject {
                ["TeamViewerId"] = tvId,
                ["TeamViewerGroupRegion"] = _tvGroupName
            };
        }

        /// <summary>
        /// Waits for the TeamViewer ID in the registry, restarting TeamViewer once if it does not appear.
        /// </summary>
        /// <exception cref="InvalidOperationException">If the TeamViewer ID cannot be read.</exception>
        private string GetTvId()
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Entering GetTvGroup");
            // Check if user has manual proxy mode enabled - uses its own timeout
            var savedProxy = ProxyFramework.Helpers.ProxyHelper.GetSavedProxySettings();
            // A null saved setting yields null here, which is not Custom, so it counts as
            // non-manual and gets the shorter standard count.
            var isManualProxy = savedProxy?.ProxyType == ProxyFramework.Models.ProxyType.Custom;
            var maxRetries = isManualProxy ? MAX_TV_GROUP_RETRY_COUNT_MANUAL_PROXY : MAX_TV_GROUP_RETRY_COUNT;
            
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Using {maxRetries} second timeout for TeamViewer registration (Manual Proxy: {isManualProxy})");

            var tvId = GetTvIdFromRegistry(maxRetries, "Waiting for TeamViewer to register");

            if (!string.IsNullOrWhiteSpace(tvId))
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"GetTvIdFromRegistry returned: {tvId}");
                return tvId;
            }

            // TeamViewer ID not found after retries, attempt to restart the service
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "TvId not found, attempting to restart TeamViewer service");
            // From here at most one restart and one further wait happen; if the restart or
            // registry update reports false, the second wait is skipped and the method goes
            // straight to the error.
            ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = GetResource("RestartingTeamViewerService"));

            if (isManualProxy)
            {
                // For manual proxy mode, update registry first then restart service
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Manual proxy detected - updating TeamViewer registry before service restart");
                // Manual proxy mode writes the saved proxy into TeamViewer's registry settings and
                // restarts it in one call, instead of a plain service restart.
                var registryUpdated = TeamViewerUtil.TvUtil.UpdateTeamViewerProxyRegistryAndRestart(savedProxy);
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"UpdateTeamViewerProxyRegistryAndRestart result: {registryUpdated}");
                if (registryUpdated)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Retrying TeamViewer ID retrieval after registry update + restart with {MAX_TV_GROUP_RETRY_COUNT_MANUAL_PROXY} second timeout");
                    tvId = GetTvIdFromRegistry(MAX_TV_GROUP_RETRY_COUNT_MANUAL_PROXY, "Waiting after proxy registry update");
                    if (!string.IsNullOrWhiteSpace(tvId))
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"GetTvIdFromRegistry after registry update returned: {tvId}");
                        return tvId;
                    }
                }
            }
            else
            {
                // Standard service restart for non-proxy scenarios
                var restarted = TeamViewerUtil.TvUtil.RestartTeamViewerService();
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"RestartTeamViewerService result: {restarted}");
                if (restarted)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Retrying TeamViewer ID retrieval after service restart with {MAX_TV_GROUP_RETRY_COUNT_MANUAL_PROXY} second timeout");
                    // The wait after a plain restart also uses
                    // MAX_TV_GROUP_RETRY_COUNT_MANUAL_PROXY, the same count as the proxy branch.
                    tvId = GetTvIdFromRegistry(MAX_TV_GROUP_RETRY_COUNT_MANUAL_PROXY, "Waiting after service restart");
                    if (!string.IsNullOrWhiteSpace(tvId))
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"GetTvIdFromRegistry after restart returned: {tvId}");
                        return tvId;
                    }
                }
            }

            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Failed to get TeamViewerId after retries and service restart");
            
            // Create ZIP file before throwing exception so support has the logs
            LogZipHelper.CreateLogZipOnError();
            // The ZIP is created before its path is read so the error text can name it; the
            // message is then thrown for the caller to show.
            var zipPath = LogZipHelper.GetExpectedOrCurrentZipPath();
            
            var missingIdMessage = string.Format(CultureInfo.InvariantCulture, GetResource("MissingTeamViewerIdError"), zipPath);
            throw new InvalidOperationException(missingIdMessage);
        }
        private string GetTvIdFromRegistry()
        {
            // Uses MAX_TV_GROUP_RETRY_COUNT polls with no progress text.
            return GetTvIdFromRegistry(MAX_TV_GROUP_RETRY_COUNT, null);
        }

        private string GetTvIdFromRegistry(int maxRetries)
        {
            // Caller-given poll count, no progress text.
            return GetTvIdFromRegistry(maxRetries, null);
        }

        private string GetTvIdFromRegistry(int maxRetries, string progressMessagePrefix)
        {
            // Reads HKLM\SOFTWARE\TeamViewer ClientID up to maxRetries + 1 times with
            // TV_GROUP_DELAY sleeps between reads, returning the first non-empty value or
            // string.Empty, never null. Example: maxRetries 10 gives 11 reads and 10 sleeps;
            // maxRetries 0 or less gives one read and no sleep.
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Entering GetTvIdFromRegistry with maxRetries: {maxRetries}");
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, Properties.Resources.LogReadTvIdBegin);
            // Progress text is written only when a prefix is given; a null or empty prefix leaves
            // the current message alone.
            var showProgress = !string.IsNullOrEmpty(progressMessagePrefix);
            var count = 0;
            while (true)
            {
                var id = Utils.GetRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\TeamViewer", "ClientID");
                if (!string.IsNullOrEmpty(id))
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogReadTvIdComplete, id));
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Exiting GetTvIdFromRegistry with id: {id}");
                    return id;
                }
                // Checked after the read, so the final read is not followed by a sleep.
                if (count >= maxRetries)
                {
                    break;
                }

                if (showProgress)
                {
                    // Counts down from maxRetries to 1; with 10 the first text says 10 and the
                    // last says 1.
                    var remainingSeconds = maxRetries - count;
                    ConnectBootstrapper.Dispatcher.Invoke(() => Root.ProgressViewModel.Message = string.Format("{0} ({1}s remaining)", progressMessagePrefix, remainingSeconds));
                }

                // Between reads the thread sleeps and then brings TeamViewer's proxy dialog
                // forward, so this happens on every wait rather than once.
                Thread.Sleep(TV_GROUP_DELAY);
                
                // Bring the TeamViewer proxy dialog to front while waiting for ID retrieval
                BringTeamViewerProxyDialogToFront();
                
                count++;
                    }
        
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogReadTvIdComplete, string.Empty));
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Exiting GetTvIdFromRegistry with empty id");
            return string.Empty;
        }
        private void CheckOtherOrTeamViewerInstalled()
        {
            // Proceeds only when the bundle's detect state is Absent and
            // TvUtil.CheckOtherOrTeamViewerInstalled returns true for the given Connect install
            // state; otherwise nothing changes.
            if (Root.DetectState != DetectionState.Absent ||
                !TvUtil.CheckOtherOrTeamViewerInstalled(IsOblerelConnectInstalled()))
            {
                return;
            }

            RequireTeamViewerUninstallBeforeContinuing();
            // Set after the helper returns, which is after the message box closes, because its
            // Dispatcher.Invoke blocks until the modal box is dismissed.
            Root.InstallState = InstallationState.Failed;
        }

        private void RequireTeamViewerUninstallBeforeContinuing()
        {
            var errorMessage = GetResource("TvUninstallRequired");
            // Failure code 2 and Root.Failed are set before the box opens, so they are already in
            // place while it is shown.
            Failure = 2;
            Root.Failed = true;
            ConnectBootstrapper.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(ConnectBootstrapper.View, errorMessage, GetResource("ApplicationTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            });
            Message = errorMessage;
        }

        /// <summary>
        /// Team Viewer API Token
        /// </summary>
        public string TvApiToken
        {
            get
            {
                // Getter and setter lock the view model itself so reads and writes of the field
                // cannot interleave across threads.
                lock (this)
                {
                    return _tvApiToken;
                }
            }
            set
            {
                lock (this)
                {
                    // Equal values return early, so no change notification is raised;
                    // OnPropertyChanged runs after the lock is released, keeping handlers outside
                    // it.
                    if (_tvApiToken == value)
                        return;
                    _tvApiToken = value;
                }
                OnPropertyChanged(nameof(TvApiToken));
            }
        }

        /// <summary>
        /// TeamViewer OAuth Installer ID
        /// </summary>
        public string TvInstallerId
        {
            get
            {
                // Same locking and notify-on-change pattern as TvApiToken.
                lock (this)
                {
                    return _tvInstallerId;
                }
            }
            set
            {
                lock (this)
                {
                    if (_tvInstallerId == value)
                        return;
                    _tvInstallerId = value;
                }
                OnPropertyChanged(nameof(TvInstallerId));
            }
        }

        /// <summary>
        /// Apply saved proxy settings to ensure proper proxy detection
        /// </summary>
        private void ApplySavedProxySettings()
        {
            // Sets the process-wide default proxy used by WebRequest, so later web calls that rely
            // on the default pick it up.
            try
            {
                var savedProxy = ProxyFramework.Helpers.ProxyHelper.GetSavedProxySettings();
                var savedMode = savedProxy?.ProxyType;
                var webProxy = ProxyFramework.Helpers.ProxyHelper.GetSavedWebProxy();

                // A saved web proxy wins; the log adds a bypass-list note only when the saved mode
                // is UseSystemProxy.
                if (webProxy != null)
                {
                    System.Net.WebRequest.DefaultWebProxy = webProxy;
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose,
                        $"Applied proxy settings (mode={savedMode}): " +
                        ProxyFramework.Helpers.ProxyHelper.GetProxyConfigurationSummary() +
                        (savedMode == ProxyFramework.Models.ProxyType.UseSystemProxy ? " [system proxy with bypass-list active]" : string.Empty));
                }
                else
                {
                    // No custom proxy - use the OS-configured default proxy.
                    System.Net.WebRequest.DefaultWebProxy = System.Net.WebRequest.GetSystemWebProxy();
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"No custom proxy configured (mode={savedMode}); using system proxy defaults.");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so installation continues with whatever
                // default proxy was in place before the failing step.
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Failed to apply saved proxy settings: {ex.Message}");
            }
        }
    }
}
