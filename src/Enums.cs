/*
 * Named states for the installer: a package's detection result, the engine lifecycle, the wizard
 * page order, progress phases, and one engine error code for a user cancel.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ConnectBA
{
    public enum DetectionState
    {
        Absent = 0,
        Present = 1,
        Newer = 2
    }

    public enum InstallationState
    {
        Initializing = 0,
        Detecting = 1,
        Waiting = 2,
        Planning = 3,
        Applying = 4,
        Applied = 5,
        Failed = 6
    }

    public enum InstallPhase
    {
        /// <summary>
        /// Pages are numbered contiguously from 0 in the order listed.
        /// </summary>
        LanguageSelection = 0,
        Eula = 1,
        ConnectivityCheck = 2,
        Instrument = 3,
        License = 4,
        Contact = 5,
        Component = 6
    }

    public enum ProgressPhase
    {
        Initializing = 0,
        Installing = 1,
        Uninstalling = 2,
        PostInstall = 3,
        PostUninstall = 4,
        Complete = 5
    }

    public enum EngineError
    {
        UserCanceled = 1223
    }
}
