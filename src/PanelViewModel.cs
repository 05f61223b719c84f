/*
 * Writes a verbose engine-log line for each bootstrapper event the WiX engine raises here and for
 * each property change on the root view model. After a successful bundle removal that is not an
 * upgrade, it also removes the program that TvUtil manages. The constructor does all the wiring:
 * it always subscribes to the root view model, and attaches one static handler per engine event
 * only when ConnectBootstrapper.Model exists. Each handler reads fields from its event arguments,
 * formats them with a resource string and the invariant culture, and logs them through
 * ConnectBootstrapper.Model.Engine. ExecuteComplete is the only handler that does more than log,
 * and two handlers ask InstallationTracker.Instance whether to log at all.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Security.Principal;
using Connect.Utils;
using ConnectBA.Helpers;
using ConnectBA.Logging;
using ConnectBA.TeamViewerUtil;
using ConnectBA.Properties;

namespace ConnectBA
{
    /// <summary>
    /// This class logs the bootstrapper events and the root view model's property changes.
    /// </summary>
    public class PanelViewModel : PropertyNotifyBase
    {
        /// <summary>
        /// The root must not be null: its PropertyChanged event is accessed directly, so a null
        /// root throws NullReferenceException here. When ConnectBootstrapper.Model is null, only
        /// the root subscription is made and no engine event reaches this class.
        /// </summary>
        public PanelViewModel(RootViewModel root)
        {          
            // The ?. chain skips the call when Model or Engine is null, so construction never
            // fails for lack of a logging engine.
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, Resources.LogConstructPanelView);

            // Root is stored before the subscription below. The handler is static and never reads
            // Root, so the subscription holds no reference back to this instance.
            Root = root;
            // Each += adds a handler on top of any already attached. Constructing a second
            // PanelViewModel on the same root or Model therefore logs every change and event
            // twice.
            Root.PropertyChanged += RootPropertyChanged;

            // Wire up all the bootstrapper events to their logger functions
            if (ConnectBootstrapper.Model != null)
            {
                // From here on, each engine event gets the handler of the same name, except Error
                // and Progress further down.
                ConnectBootstrapper.Model.Bootstrapper.ApplyBegin += ApplyBegin;
                ConnectBootstrapper.Model.Bootstrapper.ApplyComplete += ApplyComplete;
                ConnectBootstrapper.Model.Bootstrapper.ApplyPhaseCount += ApplyPhaseCount;
                ConnectBootstrapper.Model.Bootstrapper.CacheAcquireBegin += CacheAcquireBegin;
                ConnectBootstrapper.Model.Bootstrapper.CacheAcquireComplete += CacheAcquireComplete;
                ConnectBootstrapper.Model.Bootstrapper.CacheAcquireProgress += CacheAcquireProgress;
                ConnectBootstrapper.Model.Bootstrapper.CacheBegin += CacheBegin;
                ConnectBootstrapper.Model.Bootstrapper.CacheComplete += CacheComplete;
                ConnectBootstrapper.Model.Bootstrapper.CachePackageBegin += CachePackageBegin;
                ConnectBootstrapper.Model.Bootstrapper.CachePackageComplete += CachePackageComplete;
                ConnectBootstrapper.Model.Bootstrapper.CacheVerifyBegin += CacheVerifyBegin;
                ConnectBootstrapper.Model.Bootstrapper.CacheVerifyComplete += CacheVerifyComplete;
                ConnectBootstrapper.Model.Bootstrapper.DetectBegin += DetectBegin;
                ConnectBootstrapper.Model.Bootstrapper.DetectCompatiblePackage += DetectCompatiblePackage;
                ConnectBootstrapper.Model.Bootstrapper.DetectComplete += DetectComplete;
                ConnectBootstrapper.Model.Bootstrapper.DetectForwardCompatibleBundle += DetectForwardCompatibleBundle;
                ConnectBootstrapper.Model.Bootstrapper.DetectMsiFeature += DetectMsiFeature;
                ConnectBootstrapper.Model.Bootstrapper.DetectPackageBegin += DetectPackageBegin;
                ConnectBootstrapper.Model.Bootstrapper.DetectPackageComplete += DetectPackageComplete;
                ConnectBootstrapper.Model.Bootstrapper.DetectPriorBundle += DetectPriorBundle;
                ConnectBootstrapper.Model.Bootstrapper.DetectRelatedBundle += DetectRelatedBundle;
                ConnectBootstrapper.Model.Bootstrapper.DetectRelatedMsiPackage += DetectRelatedMsiPackage;
                ConnectBootstrapper.Model.Bootstrapper.DetectTargetMsiPackage += DetectTargetMsiPackage;
                ConnectBootstrapper.Model.Bootstrapper.DetectUpdate += DetectUpdate;
                ConnectBootstrapper.Model.Bootstrapper.DetectUpdateBegin += DetectUpdateBegin;
                ConnectBootstrapper.Model.Bootstrapper.DetectUpdateComplete += DetectUpdateComplete;
                ConnectBootstrapper.Model.Bootstrapper.Elevate += Elevate;
                // The engine's Error event is routed to ExecuteError. Search by that handler name
                // when tracing error log lines.
                ConnectBootstrapper.Model.Bootstrapper.Error += ExecuteError;
                ConnectBootstrapper.Model.Bootstrapper.ExecuteBegin += ExecuteBegin;
                ConnectBootstrapper.Model.Bootstrapper.ExecuteComplete += ExecuteComplete;
                ConnectBootstrapper.Model.Bootstrapper.ExecuteFilesInUse += ExecuteFilesInUse;
                ConnectBootstrapper.Model.Bootstrapper.ExecuteMsiMessage += ExecuteMsiMessage;
                ConnectBootstrapper.Model.Bootstrapper.ExecutePackageBegin += ExecutePackageBegin;
                ConnectBootstrapper.Model.Bootstrapper.ExecutePackageComplete += ExecutePackageComplete;
                ConnectBootstrapper.Model.Bootstrapper.ExecutePatchTarget += ExecutePatchTarget;
                ConnectBootstrapper.Model.Bootstrapper.ExecuteProgress += ExecuteProgress;
                ConnectBootstrapper.Model.Bootstrapper.LaunchApprovedExeBegin += LaunchApprovedExeBegin;
                ConnectBootstrapper.Model.Bootstrapper.LaunchApprovedExeComplete += LaunchApprovedExeComplete;
                ConnectBootstrapper.Model.Bootstrapper.PlanBegin += PlanBegin;
                ConnectBootstrapper.Model.Bootstrapper.PlanCompatiblePackage += PlanCompatiblePackage;
                ConnectBootstrapper.Model.Bootstrapper.PlanComplete += PlanComplete;
                ConnectBootstrapper.Model.Bootstrapper.PlanMsiFeature += PlanMsiFeature;
                ConnectBootstrapper.Model.Bootstrapper.PlanPackageBegin += PlanPackageBegin;
                ConnectBootstrapper.Model.Bootstrapper.PlanPackageComplete += PlanPackageComplete;
                ConnectBootstrapper.Model.Bootstrapper.PlanRelatedBundle += PlanRelatedBundle;
                ConnectBootstrapper.Model.Bootstrapper.PlanTargetMsiPackage += PlanTargetMsiPackage;
                // Progress goes to ApplyProgress, which logs without filtering. ExecuteProgress is
                // a separate event with its own filter.
                ConnectBootstrapper.Model.Bootstrapper.Progress += ApplyProgress;
                ConnectBootstrapper.Model.Bootstrapper.RegisterBegin += RegisterBegin;
                ConnectBootstrapper.Model.Bootstrapper.RegisterComplete += RegisterComplete;
                ConnectBootstrapper.Model.Bootstrapper.ResolveSource += ResolveSource;
                ConnectBootstrapper.Model.Bootstrapper.RestartRequired += RestartRequired;
                ConnectBootstrapper.Model.Bootstrapper.Shutdown += Shutdown;
                ConnectBootstrapper.Model.Bootstrapper.Startup += Startup;
                ConnectBootstrapper.Model.Bootstrapper.UnregisterBegin += UnregisterBegin;
                ConnectBootstrapper.Model.Bootstrapper.UnregisterComplete += UnregisterComplete;
            }
        }

        /// <summary>
        /// Set once in the constructor. No method reads it afterwards, because the static handlers
        /// take all their data from event arguments and ConnectBootstrapper.Model.
        /// </summary>
        private RootViewModel Root { get; }

        /// <summary>
        /// Logs only the name of the changed property, not its new value. A null PropertyName is
        /// formatted as an empty string rather than throwing.
        /// </summary>
        private static void RootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The null-conditional call short-circuits its arguments. When Model or Engine is
            // null, string.Format is never evaluated, so a malformed resource string can only
            // throw when logging is actually possible. The same holds for every handler below.
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogRootPropertyChanged, e.PropertyName));
        }

        /// <summary>
        /// Arguments fill placeholders {0}, {1}, … in the order passed. A resource string with more
        /// placeholders than arguments throws FormatException, while extra arguments are ignored.
        /// Here only e.Result is supplied, so LogBeginApply may use {0} and nothing higher.
        /// </summary>
        private static void ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogBeginApply, e.Result));
        }
        
        /// <summary>
        /// Status, Result and Restart become {0}, {1} and {2}. InvariantCulture keeps any numeric
        /// text the same on every machine, whatever its regional settings.
        /// </summary>
        private static void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogApplyComplete, e.Status, e.Result, e.Restart));
        }

        /// <summary>
        /// PhaseCount is only logged. It is not stored, so no later progress line here is scaled by
        /// it.
        /// </summary>
        private static void ApplyPhaseCount(object sender, ApplyPhaseCountArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogApplyPhaseCount, e.PhaseCount));
        }

        /// <summary>
        /// Five values map to {0} through {4}. Source and Operation are written exactly as the
        /// engine supplies them.
        /// </summary>
        private static void CacheAcquireBegin(object sender, CacheAcquireBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogCacheAcquireBegin, e.PackageOrContainerId, e.PayloadId, e.Source, e.Operation, e.Result));
        }

        /// <summary>
        /// PackageOrContainerId and PayloadId let this line be paired with the matching
        /// CacheAcquireBegin entry in the log.
        /// </summary>
        private static void CacheAcquireComplete(object sender, CacheAcquireCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogCacheAcquireComplete, e.PackageOrContainerId, e.PayloadId, e.Status, e.Result));
        }

        /// <summary>
        /// Unlike ExecuteProgress, this handler has no filter, so a long acquisition writes a line
        /// for every progress callback.
        /// </summary>
        private static void CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogCacheAcquireProgress, e.PackageOrContainerId, e.PayloadId, e.Progress, e.Total, e.OverallPercentage));
        }

        /// <summary>
        /// Only the Result value held when the handler runs is recorded. No handler in this class
        /// assigns Result, so it passes back unchanged.
        /// </summary>
        private static void CacheBegin(object sender, CacheBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogCacheBegin, e.Result));
        }

        /// <summary>
        /// A failing Status is logged at Verbose like a successful one. This class takes no other
        /// action when caching ends.
        /// </summary>
        private static void CacheComplete(object sender, CacheCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogCacheComplete, e.Status));
        }

        /// <summary>
        /// CachePayloads and PackageCacheSize follow the package id as {1} and {2}.
        /// </summary>
        private static void CachePackageBegin(object sender, CachePackageBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogCachePackageBegin, e.PackageId, e.CachePayloads, e.PackageCacheSize));
        }

        /// <summary>
        /// Result is {1} and Status is {2} here, the reverse of ApplyComplete. Each resource string
        /// must be written against its own argument positions.
        /// </summary>
        private static void CachePackageComplete(object sender, CachePackageCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogCachePackageComplete, e.PackageId, e.Result, e.Status));
        }

        /// <summary>
        /// Pairs with CacheVerifyComplete through the same PackageId and PayloadId.
        /// </summary>
        private static void CacheVerifyBegin(object sender, CacheVerifyBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogCacheVerifyBegin, e.PackageId, e.PayloadId, e.Result));
        }

        /// <summary>
        /// Four values, with Status last at {3}.
        /// </summary>
        private static void CacheVerifyComplete(object sender, CacheVerifyCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogCacheVerifyComplete, e.PackageId, e.PayloadId, e.Result, e.Status));
        }

        /// <summary>
        /// Installed and PackageCount are the engine's figures at the start of detection, logged
        /// before any per-package event.
        /// </summary>
        private static void DetectBegin(object sender, DetectBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectBegin, e.Installed, e.PackageCount, e.Result));
        }

        /// <summary>
        /// Both the package id and the compatible package id are written as given.
        /// </summary>
        private static void DetectCompatiblePackage(object sender, DetectCompatiblePackageEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectCompatiblePackage, e.PackageId, e.CompatiblePackageId, e.Result));
        }

        /// <summary>
        /// Only Status is logged; detection completing triggers nothing else here.
        /// </summary>
        private static void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectComplete, e.Status));
        }

        /// <summary>
        /// Six values map to {0} through {5}. Version and the boolean PerMachine are formatted with
        /// the invariant culture.
        /// </summary>
        private static void DetectForwardCompatibleBundle(object sender, DetectForwardCompatibleBundleEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectForwardCompatibleBundle, e.BundleId, e.BundleTag, e.PerMachine, e.RelationType, e.Version, e.Result));
        }

        /// <summary>
        /// Logs the detected state of one feature of one package.
        /// </summary>
        private static void DetectMsiFeature(object sender, DetectMsiFeatureEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectMsiFeature, e.PackageId, e.FeatureId, e.State, e.Result));
        }

        /// <summary>
        /// Starts the per-package detection lines that DetectPackageComplete closes.
        /// </summary>
        private static void DetectPackageBegin(object sender, DetectPackageBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectPackageBegin, e.PackageId, e.Result));
        }

        /// <summary>
        /// State records what the engine detected for the package, and Status is the outcome of
        /// that detection.
        /// </summary>
        private static void DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectPackageComplete, e.PackageId, e.State, e.Status));
        }

        /// <summary>
        /// Only the bundle id and Result are written.
        /// </summary>
        private static void DetectPriorBundle(object sender, DetectPriorBundleEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectPriorBundle, e.BundleId, e.Result));
        }

        /// <summary>
        /// Seven arguments map to {0} through {6}. Appending a new field at the end keeps existing
        /// placeholder positions in LogDetectRelatedBundle valid.
        /// </summary>
        private static void DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(
                    CultureInfo.InvariantCulture,
                    Resources.LogDetectRelatedBundle,
                    e.BundleTag,
                    e.Operation,
                    e.PerMachine,
                    e.ProductCode,
                    e.RelationType,
                    e.Version,
                    e.Result));
        }

        /// <summary>
        /// Operation and PerMachine are only logged; nothing here acts on a related package.
        /// </summary>
        private static void DetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectRelatedMsiPackage, e.PackageId, e.Operation, e.PerMachine, e.ProductCode, e.Version, e.Result));
        }

        /// <summary>
        /// Product code and detected state are logged alongside the package id.
        /// </summary>
        private static void DetectTargetMsiPackage(object sender, DetectTargetMsiPackageEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectTargetMsiPackage, e.PackageId, e.ProductCode, e.State, e.Result));
        }

        /// <summary>
        /// Eight values map to {0} through {7}, with UpdateLocation last. Content is written in
        /// full, so a long update description makes this log line equally long.
        /// </summary>
        private static void DetectUpdate(object sender, DetectUpdateEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectUpdate, e.Title, e.Content, e.ContentType, e.Size, e.Summary, e.Version, e.Result, e.UpdateLocation));
        }

        /// <summary>
        /// UpdateLocation comes first here, unlike DetectUpdate where it is the final argument.
        /// </summary>
        private static void DetectUpdateBegin(object sender, DetectUpdateBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectUpdateBegin, e.UpdateLocation, e.Result));
        }

        /// <summary>
        /// Only the location and Status are written.
        /// </summary>
        private static void DetectUpdateComplete(object sender, DetectUpdateCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogDetectUpdateComplete, e.UpdateLocation, e.Status));
        }

        /// <summary>
        /// The handler does not touch Result, so it makes no elevation decision of its own.
        /// </summary>
        private static void Elevate(object sender, ElevateEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogElevate, e.Result));
        }

        /// <summary>
        /// Errors are logged at Verbose, the same level as routine events. No retry or UI choice is
        /// made here; Result keeps whatever value it held when the handler ran.
        /// </summary>
        private static void ExecuteError(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogExecuteError, e.PackageId, e.ErrorCode, e.ErrorMessage, e.ErrorType, e.UIHint, e.Result));
        }

        /// <summary>
        /// PackageCount is the engine's count for the execute phase.
        /// </summary>
        private static void ExecuteBegin(object sender, ExecuteBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogExecuteBegin, e.PackageCount, e.Result));
        }

        /// <summary>
        /// The only handler with side effects beyond logging: it may copy logs, create a ZIP and
        /// remove the program that TvUtil manages.
        /// </summary>
        private static void ExecuteComplete(object sender, ExecuteCompleteEventArgs e)
        {
            // The status line is written before any cleanup, so it precedes every cleanup message
            // in the log.
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogExecuteComplete, e.Status));

            // Check if we're doing an uninstall (not upgrade) that succeeded and ensure TeamViewer
            // gets uninstalled; a failed or cancelled removal leaves the bundle and the tool in place
            if (ConnectBootstrapper.Model?.PlannedAction == LaunchAction.Uninstall && Hresult.Succeeded(e.Status))
            {
                // Check if this is an upgrade scenario by examining the relation type
                if (ConnectBootstrapper.Model?.Command.Relation == RelationType.Upgrade)
                {
                    // Worked case: PlannedAction is Uninstall, the status succeeds and Relation is
                    // Upgrade. The method logs this line and returns, leaving the program in
                    // place; any other relation falls through to the cleanup.
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "Bundle uninstall detected, but this is part of an upgrade (RelationType=Upgrade). TeamViewer will NOT be uninstalled - the new bundle will manage it.");
                    // Returning here also skips the try block, so during an upgrade no logs are
                    // copied or zipped.
                    return;
                }

                // Every step from the install check to the final verification runs inside one try.
                // An exception at any step, including the first check, stops the cleanup at that
                // point and is logged rather than leaving this handler.
                try
                {
                    // Every step below runs only when the bundle was removed and the removal
                    // is not part of an upgrade; when the tool is not installed, nothing is
                    // copied, zipped or uninstalled and no cleanup message is written.
                    if (TvUtil.IsTeamViewerInstalled())
                    {
                        // Standard level makes these cleanup lines visible among the Verbose event
                        // lines.
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "Bundle uninstall detected (user-initiated removal). Ensuring TeamViewer is uninstalled...");
                        // Copy TeamViewer logs to installer log directory only for user-initiated uninstalls
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Copying TeamViewer logs and creating ZIP before user-initiated uninstall.");
                        // Copying and zipping come before UninstallTeamViewer. If either throws,
                        // control jumps to the catch and no uninstall is attempted.
                        TvUtil.CopyTvLogsToInstallerLogDirectory();
                        // Bundle the collected logs into a ZIP
                        LogZipHelper.CreateLogZipOnError();
                        // After this call the thread sleeps a fixed three seconds, blocking the
                        // thread that raised ExecuteComplete. A removal still in progress after
                        // that wait is reported through the error branch.
                        TvUtil.UninstallTeamViewer();

                        // Give it a moment to complete
                        System.Threading.Thread.Sleep(3000);

                        // Verify uninstallation
                        if (!TvUtil.IsTeamViewerInstalled())
                        {
                            // Reached only when the second check finds the program gone.
                            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "TeamViewer successfully uninstalled during bundle removal");
                        }
                        else
                        {
                            // Logged at Error level, but nothing is passed back to the engine, so
                            // the outcome of the bundle removal is unchanged.
                            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Failed to uninstall TeamViewer during bundle removal");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only ex.Message is written, without stack trace or inner exception. The
                    // exception is swallowed, so ExecuteComplete returns normally.
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Exception during bundle uninstall TeamViewer cleanup: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// No value is assigned to Result, so this handler makes no choice about the files in use.
        /// </summary>
        private static void ExecuteFilesInUse(object sender, ExecuteFilesInUseEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogExecuteFilesInUse, e.PackageId, e.Result));
        }

        /// <summary>
        /// The filter runs before any formatting, so a skipped message costs no string.Format. The
        /// decision comes from the shared InstallationTracker.Instance, given the message type and
        /// package id.
        /// </summary>
        private static void ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            // Filter MSI message logging to reduce log volume and prevent conolog corruption
            if (ConnectBA.Logging.InstallationTracker.Instance.ShouldLogMsiMessage(e.MessageType, e.PackageId))
            {
                // Message and DisplayParameters are logged as received; only messages the filter
                // lets through reach here.
                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogExecuteMsiMessage, e.PackageId, e.Message, e.MessageType, e.DisplayParameters, e.Result));
            }
        }

        /// <summary>
        /// ShouldExecute is logged as reported for the package about to run.
        /// </summary>
        private static void ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogExecutePackageBegin, e.PackageId, e.ShouldExecute, e.Result));
        }

        /// <summary>
        /// Restart, Result and Status are written for each finished package; a failing status gets
        /// no extra handling.
        /// </summary>
        private static void ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogExecutePackageComplete, e.PackageId, e.Restart, e.Result, e.Status));
        }

        /// <summary>
        /// Logs the product code that the patch package targets.
        /// </summary>
        private static void ExecutePatchTarget(object sender, ExecutePatchTargetEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogExecutePatchTarget, e.PackageId, e.TargetProductCode, e.Result));
        }

        /// <summary>
        /// The filter receives OverallPercentage, not ProgressPercentage, so throttling follows
        /// overall progress even though both values are written.
        /// </summary>
        private static void ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            // Log progress events for execution. however, filter to reduce log volume and prevent conolog corruption
            if (ConnectBA.Logging.InstallationTracker.Instance.ShouldLogProgress(e.PackageId, e.OverallPercentage))
            {
                // ProgressPercentage is {0} and PackageId is {1}, unlike most handlers here, where
                // the id comes first.
                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    string.Format(CultureInfo.InvariantCulture, Resources.LogExecuteProgress, e.ProgressPercentage, e.PackageId, e.OverallPercentage, e.Result));
            }
        }

        /// <summary>
        /// Only Result is recorded when an approved executable is about to launch.
        /// </summary>
        private static void LaunchApprovedExeBegin(object sender, LaunchApprovedExeBeginArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogLaunchApprovedExeBegin, e.Result));
        }

        /// <summary>
        /// Status and the ProcessId of the launched executable fill {0} and {1}.
        /// </summary>
        private static void LaunchApprovedExeComplete(object sender, LaunchApprovedExeCompleteArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LaunchApprovedExeComplete, e.Status, e.ProcessId));
        }

        /// <summary>
        /// PackageCount is the number the engine reports for the plan phase.
        /// </summary>
        private static void PlanBegin(object sender, PlanBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogPlanBegin, e.PackageCount, e.Result));
        }

        /// <summary>
        /// Logs the planned state for a compatible package.
        /// </summary>
        private static void PlanCompatiblePackage(object sender, PlanCompatiblePackageEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogPlanCompatiblePackage, e.PackageId, e.State, e.Result));
        }

        /// <summary>
        /// Only Status is logged when planning ends.
        /// </summary>
        private static void PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogPlanComplete, e.Status));
        }

        /// <summary>
        /// Logs the planned state of one feature of one package.
        /// </summary>
        private static void PlanMsiFeature(object sender, PlanMsiFeatureEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogPlanMsiFeature, e.PackageId, e.FeatureId, e.State, e.Result));
        }

        /// <summary>
        /// State is the planned request at the start of each package's planning.
        /// </summary>
        private static void PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogPlanPackageBegin, e.PackageId, e.State, e.Result));
        }

        /// <summary>
        /// Execute, Requested and Rollback are logged as the engine reports them. Status is last at
        /// {5}.
        /// </summary>
        private static void PlanPackageComplete(object sender, PlanPackageCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogPlanPackageComplete, e.PackageId, e.Execute, e.Requested, e.Rollback, e.State, e.Status));
        }

        /// <summary>
        /// Logs the planned state for a related bundle by its id.
        /// </summary>
        private static void PlanRelatedBundle(object sender, PlanRelatedBundleEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogPlanRelatedBundle, e.BundleId, e.State, e.Result));
        }

        /// <summary>
        /// Logs the product code and planned state for a target package.
        /// </summary>
        private static void PlanTargetMsiPackage(object sender, PlanTargetMsiPackageEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogPlanTargetMsiPackage, e.PackageId, e.ProductCode, e.State, e.Result));
        }

        /// <summary>
        /// No filter applies here, so every Progress callback produces a log line.
        /// </summary>
        private static void ApplyProgress(object sender, ProgressEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogApplyProgress, e.ProgressPercentage, e.OverallPercentage, e.Result));
        }

        /// <summary>
        /// Only Result is written when registration starts.
        /// </summary>
        private static void RegisterBegin(object sender, RegisterBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogRegisterBegin, e.Result));
        }

        /// <summary>
        /// Only Status is written when registration ends.
        /// </summary>
        private static void RegisterComplete(object sender, RegisterCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogRegisterComplete, e.Status));
        }

        /// <summary>
        /// Both DownloadSource and LocalSource are logged, so the log shows each location given for
        /// the payload.
        /// </summary>
        private static void ResolveSource(object sender, ResolveSourceEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogResolveSource, e.PackageOrContainerId, e.DownloadSource, e.LocalSource, e.PayloadId, e.Result));
        }

        /// <summary>
        /// Restart is only logged; this class makes no restart decision.
        /// </summary>
        private static void RestartRequired(object sender, RestartRequiredEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogRestartRequired, e.Restart));
        }

        /// <summary>
        /// Only Result is logged at shutdown.
        /// </summary>
        private static void Shutdown(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ShutdownEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogShutdown, e.Result));
        }

        /// <summary>
        /// Writes a fixed resource string; nothing from the event arguments is used.
        /// </summary>
        private static void Startup(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.StartupEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, Resources.LogStartup);
        }

        /// <summary>
        /// Like Startup, this logs a fixed string and ignores the event arguments.
        /// </summary>
        private static void UnregisterBegin(object sender, UnregisterBeginEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, Resources.LogUnregisterBegin);
        }

        /// <summary>
        /// Status is the only value recorded when unregistration ends.
        /// </summary>
        private static void UnregisterComplete(object sender, UnregisterCompleteEventArgs e)
        {
            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                string.Format(CultureInfo.InvariantCulture, Resources.LogUnregisterComplete, e.Status));
        }
    }
}
