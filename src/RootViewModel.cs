/*
 * Top-level view model that holds the detection and installation states and the canceled and
 * failed flags, creates the three child view models with a reference to itself, and exposes close
 * and cancel commands. The Canceled, Failed, DetectState and InstallState setters change their
 * field under a lock, then log and raise notifications outside it, including for the visibility
 * properties computed from the state. The progress view model subscribes to these notifications
 * and reads Failed and Canceled to answer engine callbacks with Cancel.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ConnectBA
{
    public class RootViewModel : PropertyNotifyBase
    {
        /// <summary>
        /// Both commands are created on first access of their properties and reused afterwards.
        /// </summary>
        private ICommand _closeCommand;
        private ICommand _cancelCommand;
        private bool _canceled;
        private bool _failed;
        private DetectionState _detectState;
        private InstallationState _installState;
        private InstallationState _preApplyState;
        
        public RootViewModel()
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, Properties.Resources.LogConstructRootModel);

            // Each child receives this instance before the constructor ends, and the progress view
            // model subscribes to its PropertyChanged inside its own constructor.
            PanelViewModel = new PanelViewModel(this);
            InstallationViewModel = new InstallationViewModel(this);
            ProgressViewModel = new ProgressViewModel(this);
            
            // Ensure button visibility updates when InstallationViewModel properties change
            InstallationViewModel.PropertyChanged += (s, e) =>
            {
                // IsCloseVisible reads Downgrade, and the cancel and result properties derive from
                // it, so they are raised together with CancelEnabled.
                if (e.PropertyName == nameof(InstallationViewModel.Downgrade) || 
                    e.PropertyName == nameof(InstallationViewModel.IsDowngrade))
                {
                    OnPropertyChanged(nameof(IsCloseVisible));
                    OnPropertyChanged(nameof(IsCancelVisible));
                    OnPropertyChanged(nameof(IsResultViewVisible));
                    OnPropertyChanged(nameof(CancelEnabled));
                }
            };
        }

        //---------------------------------------------------------------------
        // Child View-Models
        //---------------------------------------------------------------------

        public PanelViewModel PanelViewModel { get; }

        public InstallationViewModel InstallationViewModel { get; }

        public ProgressViewModel ProgressViewModel { get; }

        //---------------------------------------------------------------------
        // Close Button
        //---------------------------------------------------------------------

        public ICommand CloseCommand => _closeCommand ?? (_closeCommand = new RelayCommand(
            param => ConnectBootstrapper.View.Close(),
            null));

        /// <summary>
        /// Example: while Applying with Downgrade true, Close is shown and Cancel hidden; with
        /// Downgrade false or null, only the Applied or Failed state shows it.
        /// </summary>
        public bool IsCloseVisible => InstallState == InstallationState.Applied || 
                                         InstallState == InstallationState.Failed ||
                                         (InstallationViewModel?.Downgrade == true);

        //---------------------------------------------------------------------
        // Cancel Button
        //---------------------------------------------------------------------

        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(
            param => Canceled = AskCancel(),
            null));

        public bool CancelEnabled
        {
            // CancelCommand is built with a null predicate, so this is always true, and the
            // notifications raised for it only make bindings re-read it.
            get{ return CancelCommand.CanExecute(this); }
        }

        public bool IsCancelVisible => !IsCloseVisible;

        public bool IsResultViewVisible => IsCloseVisible;

        /// <summary>
        /// Returns true only for Yes. The cancel command assigns the result, so answering No after
        /// an earlier Yes sets Canceled back to false.
        /// </summary>
        public static bool AskCancel()
        {
            var result = MessageBox.Show(ConnectBootstrapper.View, GetResource("CancelQuery"), GetResource("ApplicationTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            return MessageBoxResult.Yes == result;
        }

        private static string GetResource(string key)
        {
            // A missing key makes the indexer return null, and ToString then throws
            // NullReferenceException.
            return ConnectBootstrapper.View.Resources[key].ToString();
        }

        public bool Canceled
        {
            get { lock (this) { return _canceled; } }
            set
            {
                // The lock covers only the compare and store, and logging and notification run
                // after it is released. An unchanged value returns early, so nothing is logged or
                // raised twice.
                lock (this)
                {
                    if (_canceled == value) return;
                    _canceled = value;
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogSetCanceled, value));
                OnPropertyChanged(nameof(Canceled));
            }
        }

        public bool Failed
        {
            get { lock (this) { return _failed; } }
            set
            {
                lock (this)
                {
                    if (_failed == value) return;
                    _failed = value;
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogSetFailed, value));
                OnPropertyChanged(nameof(Failed));
            }
        }

        public DetectionState DetectState
        {
            get { lock (this) { return _detectState; } }
            set
            {
                lock (this)
                {
                    if (_detectState == value) return;
                    _detectState = value;
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogSetDetectState, value));
                OnPropertyChanged(nameof(DetectState));
            }
        }

        public InstallationState InstallState
        {
            get { lock (this) { return _installState; } }
            set
            {
                lock (this)
                {
                    if (_installState == value) return;
                    _installState = value;
                }

                // Besides InstallState itself, the four button and result properties computed from
                // it are raised, and the progress view model listens for InstallState to raise its
                // own visibility.
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogSetInstallState, value));
                OnPropertyChanged(nameof(InstallState));
                OnPropertyChanged(nameof(CancelEnabled));
                OnPropertyChanged(nameof(IsCancelVisible));
                OnPropertyChanged(nameof(IsCloseVisible));
                OnPropertyChanged(nameof(IsResultViewVisible));
            }
        }
        public InstallationState PreApplyState
        {
            get { lock (this) { return _preApplyState; } }
            set
            {
                // Unlike the other state setters, this one neither compares, logs nor notifies.
                lock (this) { _preApplyState = value; }
            }
        }

        //---------------------------------------------------------------------
        // General Properties
        //---------------------------------------------------------------------

        public string InstallDirectory
        {
            // Reads the model's engine variable, so it is null when the variable is undefined, and
            // the model is used here without a null check.
            get { lock (this) { return ConnectBootstrapper.Model.InstallDirectory; } }
            set
            {
                lock (this)
                {
                    // An equal value returns early, skipping the engine write, the log and the
                    // notification.
                    if (ConnectBootstrapper.Model.InstallDirectory == value) return;
                    ConnectBootstrapper.Model.InstallDirectory = value;
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogSetInstallDirectory, value));
                OnPropertyChanged(nameof(InstallDirectory));
            }
        }
    }
}
