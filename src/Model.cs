/*
 * Wraps the bootstrapper application passed in and exposes its command and engine. The two
 * directory properties map onto engine string variables: the getters return null when the variable
 * is undefined, and the setters write straight through. Result and PlannedAction are plain values
 * that other code sets and reads.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ConnectBA
{
    public class Model
    {
        private const string BURN_BUNDLE_INSTALL_DIRECTORY_VARIABLE = "InstallFolder";
        private const string BURN_BUNDLE_LAYOUT_DIRECTORY_VARIABLE = "WixBundleLayoutDirectory";

        public Model(BootstrapperApplication bootstrapper)
        {
            // A null bootstrapper skips the log call and is still stored, so Command, Engine and
            // both directory properties would then throw on access.
            bootstrapper?.Engine.Log(LogLevel.Verbose, Properties.Resources.LogConstructModel);

            Bootstrapper = bootstrapper;
        }

        public BootstrapperApplication Bootstrapper { get; }

        public Command Command => Bootstrapper.Command;

        public Engine Engine => Bootstrapper.Engine;

        public int Result { get; set; }

        public string InstallDirectory
        {
            get
            {
                // Checking Contains first returns null for an undefined variable instead of
                // indexing it.
                if (!Engine.StringVariables.Contains(BURN_BUNDLE_INSTALL_DIRECTORY_VARIABLE))
                {
                    return null;
                }

                return Engine.StringVariables[BURN_BUNDLE_INSTALL_DIRECTORY_VARIABLE];
            }

            set { Engine.StringVariables[BURN_BUNDLE_INSTALL_DIRECTORY_VARIABLE] = value; }
        }

        public string LayoutDirectory
        {
            get
            {
                if (!Engine.StringVariables.Contains(BURN_BUNDLE_LAYOUT_DIRECTORY_VARIABLE))
                {
                    return null;
                }

                return Engine.StringVariables[BURN_BUNDLE_LAYOUT_DIRECTORY_VARIABLE];
            }

            set { Engine.StringVariables[BURN_BUNDLE_LAYOUT_DIRECTORY_VARIABLE] = value; }
        }

        public LaunchAction PlannedAction { get; set; }
    }
}
