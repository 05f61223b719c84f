using System;
using System.IO;
using System.Windows.Threading;
using ConnectBA.Logging;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Serilog;

[assembly: BootstrapperApplication(typeof(ConnectBA.ConnectBootstrapper))]

namespace ConnectBA
{
    /// <summary>
    /// The class Burn creates and runs. It builds the model, the view models and the window,
    /// starts detection, pumps the UI thread until the window closes or the code shuts the
    /// dispatcher down, and then hands the result back to the engine.
    /// </summary>
    public class ConnectBootstrapper : BootstrapperApplication
    {
        public static Model Model { get; private set; }

        public static MainView View { get; private set; }

        public static Dispatcher Dispatcher { get; private set; }

        /// <summary>
        /// The planned action is recorded before planning, because the plan callbacks read it.
        /// </summary>
        public static void Plan(LaunchAction action)
        {
            Model.PlannedAction = action;
            Model.Engine.Plan(action);
        }

        /// <summary>
        /// A layout goes to the folder the model holds, or else to the one given on the command
        /// line.
        /// </summary>
        public static void PlanLayout()
        {
            if (string.IsNullOrEmpty(Model.LayoutDirectory) && !string.IsNullOrEmpty(Model.Command.LayoutDirectory))
            {
                Model.LayoutDirectory = Model.Command.LayoutDirectory;
            }
            Plan(LaunchAction.Layout);
        }

        protected override void Run()
        {
            // The model must exist before the view models, which subscribe to the engine's
            // events only when it does.
            Model = new Model(this);
            var proxyLogSink = new WixEngineSink(Engine);
            Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(proxyLogSink).CreateLogger();
            InstallationTracker.Instance.StartTracking();
            InstallationTracker.LogSystemEnvironment(Engine);

            try
            {
                Dispatcher = Dispatcher.CurrentDispatcher;
                var root = new RootViewModel();
                // The window is created in every display mode: status and error texts come from
                // its resources. It is published before its bindings run, since they read it.
                View = new MainView();
                View.DataContext = root;
                root.InstallationViewModel.LanguageId = View.LanguageSelection;
                View.Closed += (sender, e) => Dispatcher.InvokeShutdown();

                Engine.Detect();

                if (Command.Display != Display.None && Command.Display != Display.Embedded)
                {
                    View.Show();
                }

                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Error, "Bootstrapper application failed: " + ex);
                if (Hresult.Succeeded(Model.Result))
                {
                    Model.Result = ex.HResult;
                }
            }

            LogSummaries(proxyLogSink);
            Log.CloseAndFlush();
            Engine.Quit(Model.Result);
        }

        private void LogSummaries(WixEngineSink proxyLogSink)
        {
            InstallationTracker.Instance.LogTimingSummary(Engine);
            InstallationTracker.Instance.LogPackageSummary(Engine);
            InstallationTracker.Instance.LogApiCallSummary(Engine);
            InstallationTracker.LogServiceState(Engine, "SERVICE STATE AT EXIT");
            if (Model.PlannedAction == LaunchAction.Install && Hresult.Succeeded(Model.Result))
            {
                InstallationTracker.LogRegistryValidation(Engine);
                var mainLog = Engine.StringVariables.Contains("WixBundleLog") ? Engine.StringVariables["WixBundleLog"] : null;
                InstallationTracker.LogFileReference(Engine, Path.GetFileNameWithoutExtension(mainLog));
            }
            proxyLogSink.LogSuppressedSummary();
        }
    }
}
