using System.Globalization;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ConnectBA
{
    /// <summary>
    /// A set of static utility methods to determine the installation status.
    /// Call Decode() to decode the current installation status using the following sources:
    /// - the model's InstallState and PlannedAction properties
    /// - both View and MainView resources anytime an InstallState is matched
    ///
    /// The InstallState and PlannedAction properties are set in model events (model.DetectInformation,
    /// model.ApplyInstall, model.Applied, etc.) Some InstallStates have an associated PlannedAction.
    /// That's not the case for all InstallStates. Thus, for some models you may want to expand on this
    /// class to include more use cases (e.g., model.State | model.PlannedAction).
    /// </summary>
    static class InstallStatus
    {
        /// <summary>
        /// Gets a basic status message
        /// </summary>
        /// <param name="root">RootViewModel</param>
        /// <returns></returns>
        public static string Decode(RootViewModel root)
        {
            // Every branch below assigns status, so the log call and return always see a value; an
            // unlisted state falls to the default message.
            string status;

            switch (root.InstallState)
            {
                case InstallationState.Initializing:
                    status = GetResource("InitializingStatus");
                    break;

                case InstallationState.Waiting:
                    status = DecodeWaitingInstallStateStatus(root);
                    break;

                case InstallationState.Applying:
                    status = DecodeApplyingInstallStateStatus;
                    break;

                case InstallationState.Applied:
                    status = DecodeAppliedInstallStateStatus;
                    break;

                case InstallationState.Failed:
                    status = DecodeFailInstallStateStatus(root);
                    break;

                // Detecting and Planning are transient states the status is not expected to be
                // asked for, so they get a distinct message from truly unknown values.
                case InstallationState.Detecting:
                case InstallationState.Planning:
                    status = GetResource("UnexpectedModelStateStatus");
                    break;

                default:
                    status = GetResource("UnknownModelStateStatus");
                    break;
            }
            // Model may be null (for example before the bootstrapper is set up), so logging is
            // skipped rather than failing after the status is already resolved.
            var model = ConnectBootstrapper.Model;
            // The log text is formatted with the invariant culture so log lines do not change with
            // the selected UI language, while the status itself stays localized.
            model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogInstallationStatus, status));
            return status;
        }

        /// <summary>
        /// Throws if the key is missing from the view's resources, because the indexer returns null
        /// and ToString is called on it; every key used here must exist in the view's dictionaries.
        /// </summary>
        private static string GetResource(string key)
        {
            // Look in nested (derived), MainView resources
            return  ConnectBootstrapper.View.Resources[key].ToString();
        }

        /// <summary>
        /// Gets a status message from a model event where the InstallState is Waiting
        /// </summary>
        /// <param name="root">RootViewModel</param>
        /// <returns></returns>
        private static string DecodeWaitingInstallStateStatus(RootViewModel root)
        {
            // Only the detect result is used while waiting; the planned action is not consulted
            // because nothing has been planned yet.
            switch (root.DetectState)
            {
                // Execute detect phase completes
                case DetectionState.Present:
                    return GetResource("InstalledStatus");
                    
                case DetectionState.Newer:
                    return GetResource("NewerVersionStatus");

                case DetectionState.Absent:
                    return GetResource("NotInstalledStatus");

                default:
                    return GetResource("UnknownDetectStateStatus");
            }
        }

        /// <summary>
        /// Gets a status message from a model event where the InstallState is Applying
        /// </summary>
        /// <returns></returns>
        private static string DecodeApplyingInstallStateStatus
        {
            get
            {
                // Reads the planned action from the bootstrapper model rather than from root, so
                // both must refer to the same install session.
                switch (ConnectBootstrapper.Model.PlannedAction)
                {
                    case LaunchAction.Layout:
                        return GetResource("LayingOutStatus");

                    case LaunchAction.Install:
                        return GetResource("InstallingStatus");

                    case LaunchAction.Repair:
                        return GetResource("RepairingStatus");

                    case LaunchAction.Uninstall:
                        return GetResource("UninstallingStatus");

                    // Both update actions share one message because the user sees the same
                    // operation either way.
                    case LaunchAction.UpdateReplace:
                    case LaunchAction.UpdateReplaceEmbedded:
                        return GetResource("UpdatingStatus");

                    case LaunchAction.Modify:
                        return GetResource("ModifyStatus");

                    // These actions are not expected while applying, so they map to one
                    // "unexpected" message, kept apart from values outside the enum.
                    case LaunchAction.Help:
                    case LaunchAction.Cache:
                    case LaunchAction.Unknown:
                        return GetResource("UnexpectedActionStateStatus");

                    default:
                        return GetResource("UnknownActionStateStatus");
                }
            }
        }

        /// <summary>
        /// Gets a status message from a model event where the InstallState is Applied
        /// </summary>
        /// <returns></returns>
        private static string DecodeAppliedInstallStateStatus
        {
            get
            {
                switch (ConnectBootstrapper.Model.PlannedAction)
                {
                    case LaunchAction.Layout:
                        return GetResource("LayoutSuccessStatus");

                    case LaunchAction.Install:
                        return GetResource("InstallSuccessStatus");

                    case LaunchAction.Repair:
                        return GetResource("RepairSuccessStatus");

                    case LaunchAction.Uninstall:
                        return GetResource("UninstallSuccessStatus");

                    case LaunchAction.UpdateReplace:
                    case LaunchAction.UpdateReplaceEmbedded:
                        return GetResource("UpdateSuccessStatus");

                    case LaunchAction.Modify:
                        return GetResource("ModifySuccessStatus");

                    case LaunchAction.Help:
                    case LaunchAction.Cache:
                    case LaunchAction.Unknown:
                        // The key spelling "UnexpectedPlanStatStatus" must match the resource key
                        // exactly; the same key is used in the failure path.
                        return GetResource("UnexpectedPlanStatStatus");

                    default:
                        return GetResource("UnknownPlanStateStatus");
                }
            }
        }

        /// <summary>
        /// Gets a status message from a model event where the InstallState is Failed
        /// </summary>
        /// <param name="root">RootViewModel</param>
        /// <returns></returns>
        private static string DecodeFailInstallStateStatus(RootViewModel root)
        {
            // Cancellation is checked first so a user cancel shows as cancelled, not as a failure
            // of the planned action.
            if (root.Canceled)
            {
                return GetResource("CanceledStatus");
            }

            // Model event Applied indicates failure result
            if (ConnectBootstrapper.Model.PlannedAction == LaunchAction.Unknown)
            {
                // Unknown is caught here before the switch, so its switch case below is never
                // reached from this method.
                return GetResource("UnexpectedFailStatus");
            }

            switch (ConnectBootstrapper.Model.PlannedAction)
            {
                case LaunchAction.Layout:
                    return GetResource("LayoutFailStatus");

                case LaunchAction.Install:
                    return GetResource("InstallFailStatus");

                case LaunchAction.Repair:
                    return GetResource("RepairFailStatus");

                case LaunchAction.Uninstall:
                    return GetResource("UninstallFailStatus");

                case LaunchAction.UpdateReplace:
                case LaunchAction.UpdateReplaceEmbedded:
                    return GetResource("UpdateFailStatus");

                case LaunchAction.Modify:
                    return GetResource("ModifyFailStatus");

                case LaunchAction.Help:
                case LaunchAction.Cache:
                case LaunchAction.Unknown:
                    return GetResource("UnexpectedPlanStatStatus");

                default:
                    return GetResource("UnknownPlanStateStatus");
            }
        }
    }
}
