/*
 * Talks to the enrollment server for the installer's view model and wires the view model to the
 * bootstrapper's detect, plan, apply and error events, unhooking them again on dispose. Token
 * requests validate the server's reply in a fixed order of checks and, on success, fill Token,
 * License, ProductLine and InstrumentInfo.OblerelConnect. Consent, event and unenroll posts then
 * reuse that Token, mostly through WithTokenRefresh, which asks for a new token once after an
 * unauthorized failure and re-prompts for proxy settings on proxy authentication failures.
 * SetEnrollmentServerVariables must run before any URL is built, because it sets _enrollmentServer
 * and _regionName from the selected country. Message is shared state that most of these paths
 * overwrite with user-facing error text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ConnectBA.Models;
using ConnectBA.Regions;
using ConnectBA.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Action = System.Action;
using MessageBox = System.Windows.MessageBox;
using ProxyFramework.Helpers;

namespace ConnectBA
{
    /// <summary>
    /// Installation view model.
    /// </summary>
    public partial class InstallationViewModel : PropertyNotifyBase, IDisposable
    {
        /// <summary>
        /// Create an instance of <see cref="InstallationViewModel"/>.
        /// </summary>
        public InstallationViewModel(RootViewModel root)
        {
            // Subscribes to Root first so that later changes to InstallState, DetectState and
            // Canceled re-raise this view model's own property notifications.
            SecureLogger.Log(LogLevel.Verbose, "Initializing InstallationViewModel", "Installation");
            Root = root;
            Root.PropertyChanged += RootPropertyChanged;
            
            // Without a bootstrapper model no engine events are hooked, so detect, plan and apply
            // callbacks never reach this instance; the constructor only logs that case and carries
            // on.
            if (ConnectBootstrapper.Model != null)
            {
                // This set of handlers must match the set removed in Dispose(bool) exactly; a
                // handler added here but not removed there keeps this instance alive through the
                // bootstrapper's event list.
                ConnectBootstrapper.Model.Bootstrapper.ApplyBegin += ApplyBegin;
                ConnectBootstrapper.Model.Bootstrapper.ApplyComplete += ApplyComplete;
                ConnectBootstrapper.Model.Bootstrapper.DetectBegin += DetectBegin;
                ConnectBootstrapper.Model.Bootstrapper.DetectComplete += DetectComplete;
                ConnectBootstrapper.Model.Bootstrapper.DetectRelatedBundle += DetectRelatedBundle;
                ConnectBootstrapper.Model.Bootstrapper.PlanRelatedBundle += PlanRelatedBundle;
                ConnectBootstrapper.Model.Bootstrapper.Error += ExecuteError;
                ConnectBootstrapper.Model.Bootstrapper.ExecutePackageBegin += ExecutePackageBegin;
                ConnectBootstrapper.Model.Bootstrapper.ExecutePackageComplete += ExecutePackageComplete;
                ConnectBootstrapper.Model.Bootstrapper.PlanComplete += PlanComplete;
                ConnectBootstrapper.Model.Bootstrapper.PlanPackageBegin += PlanPackageBegin;
                ConnectBootstrapper.Model.Bootstrapper.PlanPackageComplete += PlanPackageComplete;
                ConnectBootstrapper.Model.Bootstrapper.ResolveSource += ResolveSource;
            }
            else
            {
                SecureLogger.Log(LogLevel.Error, "ConnectBootstrapper.Model is null during initialization", "Installation");
            }

            // Emptied again at the start of every apply in ApplyBegin and when the object is
            // disposed.
            _downloadRetries = new Dictionary<string, int>();

            // The third argument is the value passed as fallback when the processor id cannot be
            // read; CpuId is later sent as MachineIdentifier in both token requests.
            CpuId = Utils.GetDeviceInfo("win32_processor", "ProcessorId", "~Undefined~");
            SecureLogger.Log(LogLevel.Verbose, "InstallationViewModel initialization completed", "Installation");
        }

        #region Properties

        /// <summary>
        /// Root object containing all of the view models for this application.
        /// </summary>
        RootViewModel Root { get; }

        private bool _isRDSEnabled = true;
        private bool _isSyncClientEnabled = true;
        /// <summary>
        /// Starts at 1 and, through the Failure setter, can only be changed while it still holds 1.
        /// </summary>
        private int _failure = 1;

        // Lock tools for proprery Failure.
        private int Failure
        {
            // Reads and writes lock on this, the same monitor ApplyBegin uses, so both share one
            // lock.
            get { lock (this) { return _failure; } }
            // Only the first value written while the field still holds 1 is kept: setting 3 and
            // then 5 leaves 3, so the earliest failure reason wins over later ones.
            set { lock (this) { if (_failure == 1) { _failure = value; } } }
        }

        /// <summary>
        /// Created up front so that InstrumentInfo.OblerelConnect can be filled by
        /// ProcessRefreshTokenResponse without a null check.
        /// </summary>
        private InstrumentInfo _instrumentInfo = new InstrumentInfo();

        private readonly HashSet<string> _pendingPropertyChanges = new HashSet<string>();
        private readonly object _propertyChangeLock = new object();
        /// <summary>
        /// Keys compare case-insensitively, so "Install" and "install" refer to the same timing
        /// entry.
        /// </summary>
        private readonly Dictionary<string, DateTime> _phaseStartTimes = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        #endregion


        #region IDisposable Support
        /// <summary>
        /// Standard dispose pattern: all cleanup happens in Dispose(true), and the finalizer is
        /// suppressed because nothing is left for it to do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path passes disposing false and so does nothing here; once _disposed
            // is set, later calls also skip the block, so repeated Dispose calls are harmless.
            if (!_disposed && disposing)
            {
                // Cancel connectivity check CTS
                _connectivityCheckCts?.Cancel();
                // Cancel comes before Dispose so that any work still observing the token sees
                // cancellation; the field is then nulled so later null-conditional calls become
                // no-ops.
                _connectivityCheckCts?.Dispose();
                _connectivityCheckCts = null;
                
                if (Root != null)
                {
                    Root.PropertyChanged -= RootPropertyChanged;
                }
                // Removes exactly the handlers the constructor added; if the model was null at
                // construction, nothing was added and nothing is removed.
                if (ConnectBootstrapper.Model?.Bootstrapper != null)
                {
                    ConnectBootstrapper.Model.Bootstrapper.ApplyBegin -= ApplyBegin;
                    ConnectBootstrapper.Model.Bootstrapper.ApplyComplete -= ApplyComplete;
                    ConnectBootstrapper.Model.Bootstrapper.DetectBegin -= DetectBegin;
                    ConnectBootstrapper.Model.Bootstrapper.DetectComplete -= DetectComplete;
                    ConnectBootstrapper.Model.Bootstrapper.DetectRelatedBundle -= DetectRelatedBundle;
                    ConnectBootstrapper.Model.Bootstrapper.PlanRelatedBundle -= PlanRelatedBundle;
                    ConnectBootstrapper.Model.Bootstrapper.Error -= ExecuteError;
                    ConnectBootstrapper.Model.Bootstrapper.ExecutePackageBegin -= ExecutePackageBegin;
                    ConnectBootstrapper.Model.Bootstrapper.ExecutePackageComplete -= ExecutePackageComplete;
                    ConnectBootstrapper.Model.Bootstrapper.PlanComplete -= PlanComplete;
                    ConnectBootstrapper.Model.Bootstrapper.PlanPackageBegin -= PlanPackageBegin;
                    ConnectBootstrapper.Model.Bootstrapper.PlanPackageComplete -= PlanPackageComplete;
                    ConnectBootstrapper.Model.Bootstrapper.ResolveSource -= ResolveSource;
                }
                _downloadRetries?.Clear();

                ClearPropertyChangeTrackers();
                ClearTimingData();

                // Set only after every step above has run, so ThrowIfDisposed starts failing only
                // once cleanup is complete.
                _disposed = true;
            }
        }

        /// <summary>
        /// Calls Dispose(false), which skips all cleanup, so finalization only runs when Dispose
        /// was never called.
        /// </summary>
        ~InstallationViewModel()
        {
            Dispose(false);
        }

        /// <summary>
        /// Guard for members that must not run after Dispose has unhooked events and cleared state.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(InstallationViewModel));
            }
        }
        #endregion


        #region REST

        /// <summary>
        /// Invokes a callback and preserves the existing value when done.
        /// </summary>
        ///
        private void PreservingMessage(Action callback)
        {
            // Captures Message before the callback and writes it back after, so error text set
            // inside the callback (for example by WithTokenRefresh) does not replace what the user
            // was already shown.
            var message = Message;
            callback();
            Message = message;
        }

        /// <summary>
        /// Invokes a callback; if it fails due to unauthorized, then the token will be refreshed and
        /// another attempt will occur.  Any other exceptions are treated as fatal errors with the
        /// provided message.
        /// </summary>
        ///
        /// <param name="callback">The function to be asynchronously invoked.</param>
        /// <param name="phase">Name of the installation phase to write into the log.</param>
        /// <param name="message">Error message to display if the error is some other fatal error.</param>
        ///
        /// <returns>True iff the callback completed successfully.</returns>
        ///
        private bool WithTokenRefresh(Func<bool> callback, string phase, string message)
        {
            // The counter bounds every pass of the loop, proxy-dialog retries included: the sixth
            // pass fails with the supplied message, so the callback runs at most five times.
            var retries = 0;
            var refresh = false;
            do
            {
                // Pre-increment means passes 1 to 5 proceed and pass 6 stops.
                if (++retries > 5)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"WithTokenRefresh: Exceeded 5 retries for phase '{phase}'");
                    Message = message;
                    return false;
                }
                try
                {
                    // A token is requested when none exists yet or when the previous pass failed
                    // as unauthorized; RefreshToken sits inside the try, so its own exceptions are
                    // handled by the same catch.
                    if (refresh || string.IsNullOrEmpty(Token))
                    {
                        RefreshToken();
                        Message = string.Empty;
                    }
                    // The callback's result is returned as is; a false result ends the loop
                    // without any retry, so only thrown exceptions lead to a refresh or a proxy
                    // prompt.
                    return callback();
                }
                catch (Exception e)
                {
                    // Proxy authentication failures are handled before the general path, so they
                    // never count as unauthorized and never set refresh.
                    if (Enrollment.IsProxyAuthenticationRequired(e))
                    {
                        SecureLogger.Log(LogLevel.Error, "Proxy authentication required (HTTP 407). Showing proxy configuration dialog.", "Proxy");

                        bool cred = false;
                        // The override cursor (such as a wait cursor) is cleared while the dialog
                        // is open and restored in finally even if the dialog throws.
                        var savedCursor = System.Windows.Input.Mouse.OverrideCursor;
                        try
                        {
                            System.Windows.Input.Mouse.OverrideCursor = null;
                            cred = ProxyHelper.ShowProxySettingsDialogWithSystemProxy(ConnectBootstrapper.View, true);
                        }
                        finally
                        {
                            System.Windows.Input.Mouse.OverrideCursor = savedCursor;
                        }

                        // When the user supplies credentials, the saved proxy settings are applied
                        // and the loop repeats with the same refresh flag, using up one of the
                        // five passes.
                        if (cred)
                        {
                            SecureLogger.Log(LogLevel.Verbose, "Proxy credentials updated by user, retrying enrollment", "Proxy");
                            ApplySavedProxySettings();
                            continue;
                        }

                        SecureLogger.Log(LogLevel.Error, "User cancelled proxy configuration.", "Proxy");
                        // A cancelled proxy dialog ends with the uninstall-specific network
                        // message only for the "uninstall" phase; every other phase gets the
                        // generic one.
                        Message = GetResource(phase == "uninstall" ? "UninstallNetworkError" : "NetworkError");
                        return false;
                    }

                    // For all other exceptions the decoded text is stored in Message and shown as
                    // a warning before deciding whether to retry.
                    Message = Enrollment.DecodeException(e, phase, message);
                    ShowWarningMessageBox(Message);
                    // A retry happens only for an unauthorized error on a pass that has not
                    // refreshed yet; a second unauthorized error after a refresh, or any other
                    // error, returns false.
                    if (refresh || !Enrollment.IsUnauthorized(e)) return false;
                    refresh = true;
                }
            } while (true);
        }

        /// <summary>
        /// Refreshes the authentication token from the ECOS backend server, which must be done
        /// before posting events to the server.
        /// </summary>
        ///
        private void RefreshToken()
        {
            // Sets _enrollmentServer and _regionName, which the URL below and TokenParameters
            // depend on.
            SetEnrollmentServerVariables();

            var url = $"{_enrollmentServer}/enrollments/token";
            var parameters = TokenParameters;

            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "RefreshToken: URL=" + url);
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"RefreshToken: Parameters={parameters}");

            // No bearer token is passed, since this call is what obtains one; the typed overload
            // yields the parsed TokenReply.
            var response = Enrollment.PostEnrollmentServer<TokenReply>(url, null, parameters);

            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"RefreshToken: Response received - Token is {( string.IsNullOrEmpty(response?.Token) ? "empty" : "present" )}");

            // The bool result is discarded here: failures surface through the error box and by
            // Token staying as it was.
            ProcessRefreshTokenResponse(response);
        }

        /// <summary>
        /// Async counterpart of RefreshToken; it reports success through its result and shows
        /// errors with rootFailed set to false.
        /// </summary>
        private async Task<bool> RefreshTokenAsync()
        {
            SetEnrollmentServerVariables();

            var response = await Enrollment.PostEnrollmentServerAsync<TokenReply>($"{_enrollmentServer}/enrollments/token", null, TokenParameters);
            return ProcessRefreshTokenResponse(response, rootFailed: false);
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, each logging and showing a
        /// resource-based error before returning false; Token and the other outputs are written
        /// only after every check passes.
        /// </summary>
        private bool ProcessRefreshTokenResponse(TokenReply response, bool rootFailed = true)
        {
            // The combined id is checked locally before anything in the reply is used: a
            // 40-character InstrumentId with a 10-character SerialNumber gives 40 + 1 + 10 = 51
            // characters and is rejected.
            var composedId = $"{InstrumentId}-{SerialNumber}";
            if (composedId.Length > 50)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, string.Format(CultureInfo.InvariantCulture, Properties.Resources.CharacterLimitError, BundleVersion));
                ShowErrorMessageBox(GetResource("CharacterLimitExceeds"), rootFailed);
                return false;
            }

            // A positive Id with a message marks a server error code; for Id 7 the key
            // CreateTokenErrorCode_7 is looked up, and the server's raw message is shown only when
            // no such resource exists.
            if (response.Id > 0 && !string.IsNullOrEmpty(response.Message))
            {
                // Special case for known error code
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, response.Message);
                var errorKey = $"CreateTokenErrorCode_{response.Id}";
                var errorMessageToDisplay = HasResource(errorKey) ? GetResource(errorKey) : response.Message;
                ShowErrorMessageBox(errorMessageToDisplay, rootFailed);
                return false;
            }

            if (!response.IsVersionSupported)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogVersionIsNotSupported, BundleVersion));
                ShowErrorMessageBox(GetResource("VersionNotSupportedError"), rootFailed);
                return false;
            }

            if (!response.IsInstrumentExisted)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogSystemIDSNNotExisted, BundleVersion));
                ShowErrorMessageBox(GetResource("NeedValidIdsError"), rootFailed);
                return false;
            }

            if (!response.IsModelOnOsVersionSupported)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogIVDOnNonWin10));
                ShowErrorMessageBox(GetResource("VersionNotSupportedBySystemIdError"), rootFailed);
                return false;
            }

            // Validate options in mode/options based on server response
            if (IsDataSyncOnlyMode && !response.CollectionOptions.IsDataCollectionSupported)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, string.Format(CultureInfo.InvariantCulture, "Data Sync Only mode selected but instrument does not support data collection. InstrumentId: {0}, SerialNumber: {1}", InstrumentId, SerialNumber));
                ShowErrorMessageBox(GetResource("DataSyncOnlyNoInstallationOption"), rootFailed);
                return false;
            }

            // Token and License are replaced only here, after all checks passed, so a rejected
            // reply leaves any earlier token in place.
            Token = response.Token;
            License = response.ConsentUrl;

            // Decrypt AES string using OblerelConnectId and store in config
            if (!string.IsNullOrWhiteSpace(response.AesString))
            {
                // The decrypted AesString replaces the encrypted value on the reply itself, and
                // the two decrypt calls below use that decrypted value as their key.
                response.AesString = global::Connect.Utils.DecryptionUtils.DecryptStringWithAesV2(
                    response.OblerelConnectId.Replace("-", string.Empty),
                    response.AesString);

                if (!string.IsNullOrWhiteSpace(response.TvInstallerId))
                {
                    // Each secondary value is decrypted only when the server sent it; an absent
                    // value leaves the property unchanged.
                    TvInstallerId = global::Connect.Utils.DecryptionUtils.DecryptStringWithAes(response.AesString, response.TvInstallerId);
                }

                if (!string.IsNullOrWhiteSpace(response.TvInstallerApiToken))
                {
                    TvApiToken = global::Connect.Utils.DecryptionUtils.DecryptStringWithAes(response.AesString, response.TvInstallerApiToken);
                    // TvUtil.ReAssignTvAssignment reads the token from this Burn variable.
                    ConnectBootstrapper.Model.Engine.StringVariables["TVAPITOKEN"] = TvApiToken;
                }

                // The decrypted string is encrypted again with DPAPI under the machine scope and
                // stored Base64-encoded, so the stored value can be read back only through DPAPI
                // on this machine.
                var aesBytes = System.Text.Encoding.UTF8.GetBytes(response.AesString);
                InstrumentInfo.OblerelConnect.AesString = Convert.ToBase64String(ProtectedData.Protect(aesBytes, null, DataProtectionScope.LocalMachine));
            }
            ProductLine = response.ProductLine;
            Message = string.Empty;
            // The component page may show when the server asks for it or when data collection is
            // supported; IsDataCollectionSupported is set next, before UpdateComponentCheckBox
            // reads state.
            AllowComponentView = response.IsComponentPageLoad || response.CollectionOptions.IsDataCollectionSupported;
            IsDataCollectionSupported = response.CollectionOptions.IsDataCollectionSupported;
            UpdateComponentCheckBox();
            InstrumentInfo.OblerelConnect.OblerelConnectId = response.OblerelConnectId;
            // An empty TenantId from the server is stored as the string form of Guid.Empty instead
            // of an empty string.
            InstrumentInfo.OblerelConnect.TenantId = !string.IsNullOrEmpty(response.TenantId) ? response.TenantId : Guid.Empty.ToString();
            InstrumentInfo.OblerelConnect.PrimaryConnString = response.DeviceConnString;
            InstrumentInfo.OblerelConnect.Product = ProductLine;
            InstrumentInfo.OblerelConnect.SerialNumber = SerialNumber;
            return true;
        }

        /// <summary>
        /// Builds a new JObject on each read, so values such as InstrumentId or _regionName are
        /// taken at the moment the request is made.
        /// </summary>
        private JObject TokenParameters => new JObject
        {
            ["InstanceId"] = InstrumentId,
            ["SerialNumber"] = SerialNumber,
            ["MachineIdentifier"] = CpuId,
            ["Language"] = LanguageIdForEnrollmentServer,
            ["Country"] = SelectedOracleInstalledAtCountryName,
            ["Version"] = BundleVersion,
            ["MachineOsVersion"] = GetOsVersionNumber(),
            ["ConsentVersion"] = Properties.Settings.Default.ConsentVersion,
            ["Region"] = _regionName,
            ["IsNewInstaller"] = true,
        };

        /// <summary>
        /// Three locales keep the full culture name; every other one is reduced to the part before
        /// the first hyphen, so "fr-FR" becomes "fr", "pt-PT" becomes "pt", and a value with no
        /// hyphen is returned unchanged.
        /// </summary>
        private string LanguageIdForEnrollmentServer
        {
            get
            {
                if (LanguageId.Equals("zh-CN", StringComparison.OrdinalIgnoreCase))
                {
                    return LanguageId;
                }
                if (LanguageId.Equals("pt-BR", StringComparison.OrdinalIgnoreCase))
                {
                    return LanguageId;
                }
                if (LanguageId.Equals("es-MX", StringComparison.OrdinalIgnoreCase))
                {
                    return LanguageId;
                }
                // Split on '-' always yields at least one element, so index 0 is always valid
                // here.
                return LanguageId.Split('-')[0];
            }
        }

        /// <summary>
        /// Body of the consent post: the contact name and email are the only fields sent.
        /// </summary>
        private JObject ConsentParameters => new JObject
        {
            ["Name"] = ContactName,
            ["Email"] = ContactEmail,
        };

        /// <summary>
        /// A subset of TokenParameters without version, OS, consent or region fields.
        /// </summary>
        private JObject UnenrollTokenParameters => new JObject
        {
            ["InstanceId"] = InstrumentId,
            ["SerialNumber"] = SerialNumber,
            ["MachineIdentifier"] = CpuId,
            ["Language"] = LanguageIdForEnrollmentServer,
            ["Country"] = SelectedOracleInstalledAtCountryName,
        };

        /// <summary>
        /// Only major and minor are reported, so a version of 10.0.19045 is sent as "10.0".
        /// </summary>
        private static string GetOsVersionNumber()
        {
            var os = Environment.OSVersion;
            return os.Version.Major + "." + os.Version.Minor;
        }

        /// <summary>
        /// Attaches the consent form to the enrollment server in order to generate a unique
        /// identifier containing the customer's name and email address.  Failure to attach
        /// a consent form will cause the FDA enrollment procedure to fail.
        /// </summary>
        ///
        private bool PostConsent()
        {
            // Runs through WithTokenRefresh, so an unauthorized failure is retried once with a new
            // token and an exception shows the decoded message with NeedValidContactInfoError as
            // the fallback.
            return WithTokenRefresh(() =>
            {
                using var response = Enrollment.PostEnrollmentServer($"{_enrollmentServer}/enrollments/customerinfo", Token, ConsentParameters);
                // Non-OK statuses return without throwing, so they do not trigger a token refresh;
                // BadRequest maps to a contact-info error, any other non-OK status to a failed
                // installation.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        ShowErrorMessageBox(GetResource("NeedValidContactInfoError"), rootFailed: false);
                        return false;
                    }
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogCallStartEnrollApiFailed));
                    ShowErrorMessageBox(GetResourceWithZipPath("InstallationFailed"), true);
                    return false;
                }
                // Clears any error left from an earlier failed attempt.
                Message = string.Empty;
                return true;
            }, "consent", GetResource("NeedValidContactInfoError"));
        }

        /// <summary>
        /// Sends events to the enrollment server.
        /// </summary>
        ///
        /// <param name="status">The type of event; see <see cref="EventStatus"/></param>
        /// <param name="failure">The type of failure; see <see cref="FailureReason"/></param>
        /// <param name="detail">Detail message about whatever is being posted, or null</param>
        ///
        private void PostEvent(int status, int failure, string detail)
        {
            // Events are sent only after a token exists; before a successful token request, calls
            // return silently.
            if (string.IsNullOrEmpty(Token))
            {
                return;
            }
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Sending enrollment event to server: Status={status}, Failure={failure}, Detail={detail}");
            // The detail text is also written to the engine log at Error level on every call.
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, detail);
            // PreservingMessage restores Message afterwards, so a failed event post does not
            // replace the text on screen.
            PreservingMessage(() =>
            {
                WithTokenRefresh(() =>
                {
                    // The reply is disposed straight away and its status is not checked; only a
                    // thrown exception counts as a failure.
                    using (var response = Enrollment.PostEnrollmentServer($"{_enrollmentServer}/enrollments/events", Token, EventParameters(status, failure, detail)))
                    {
                    }
                    return true;
                }, "event", GetResource("EnrollmentServerError"));
            });
        }

        /// <summary>
        /// Gets an unenroll token from the enrollment server.
        /// </summary>
        /// <returns>True if token was acquired successfully, false otherwise</returns>
        private bool PostUnenrollBegin()
        {
            try
            {
                // Sets _enrollmentServer from the selected country before the URL below is built.
                SetEnrollmentServerVariables();
                
                // Capture current proxy settings BEFORE any disruption
                _savedProxySettingsForUnenroll = ProxyFramework.Helpers.ProxyHelper.GetSavedProxySettings();
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Saved proxy settings for unenroll: " + 
                    (_savedProxySettingsForUnenroll?.GetDisplaySummary() ?? "None"));
                
                // Like the enrollment token request, this call sends no bearer token.
                var response = Enrollment.PostEnrollmentServer<UnenrollTokenReply>(
                    $"{_enrollmentServer}/unenrollments/token",
                    null,
                    UnenrollTokenParameters);
                    
                // Token is overwritten only on success; PostUnenrollEnd relies on an empty Token
                // to detect a failed begin.
                Token = response.Token;
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are decoded only for the log; no message box or Message change
                // happens here, and the caller learns of the failure from the false result.
                var errorDetails = Enrollment.DecodeException(ex, "uninstall", GetResource("MissingRegistration"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"PostUnenrollBegin failed: {errorDetails}");
                return false;
            }
        }

        /// <summary>
        /// Notifies the enrollment server that unenrollment is completed, but only if we have a token.
        /// </summary>
        private void PostUnenrollEnd()
        {
            // An empty Token has two meanings here: with an attempted begin the user gets the
            // UnenrollFailed warning, otherwise the method returns quietly.
            if (string.IsNullOrEmpty(Token))
            {
                // If we don't have a token, it means unenroll begin failed due to network error
                // Check if we attempted unenroll (to distinguish from when unenroll wasn't needed)
                if (_unenrollBeginAttempted)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "PostUnenrollEnd: Unenroll token was not acquired due to network error - showing UnenrollFailed message to user");
                    Root.ProgressViewModel.UpdatePostInstallProgress(95, "Unenrollment failed");
                    
                    // Show the user the UnenrollFailed message explaining data may persist on server
                    Message = GetResourceWithZipPath("UnenrollFailed");
                    ShowWarningMessageBox(Message);
                    
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "PostUnenrollEnd: Showed UnenrollFailed message to user");
                }
                return;
            }
            
            // The server is told whether the uninstall succeeded, taken from the root install
            // state, together with the current Message.
            var success = Root.InstallState != InstallationState.Failed;
            try
            {
                // Progress moves from 80 to 95 on both the success and the error path, so the bar
                // ends at the same point either way.
                Root.ProgressViewModel.UpdatePostInstallProgress(80, "Unenrolling from server...");
                
                // Restore saved proxy settings for unenroll operation to reduce connection issues
                if (_savedProxySettingsForUnenroll != null)
                {
                    // The settings captured in PostUnenrollBegin are saved and applied again
                    // before the final post, because proxy settings may have changed since then.
                    ProxyFramework.Helpers.ProxyHelper.SaveProxySettings(_savedProxySettingsForUnenroll);
                    ApplySavedProxySettings();
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, 
                        "Restored proxy settings for unenroll completion: " + _savedProxySettingsForUnenroll.GetDisplaySummary());
                }
                else
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, 
                        "No saved proxy settings available for unenroll completion - may fail behind proxy");
                }
                
                // Reaching the end of the using block without an exception counts as success; the
                // reply is not inspected.
                using (var response = Enrollment.PostEnrollmentServer($"{_enrollmentServer}/unenrollments", Token, UnenrollInstrumentParameters(success, Message)))
                {
                    // Success - no additional processing needed
                }
                
                Root.ProgressViewModel.UpdatePostInstallProgress(95, "Unenrollment completed");
            }
            catch (Exception ex)
            {
                // Exception type, inner exception and stack trace are logged separately;
                // DecodeException's text goes only to the log, while the user sees the
                // UnenrollFailed resource.
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"PostUnenrollEnd exception: {ex.GetType().Name}: {ex.Message}");
                if (ex.InnerException != null)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Inner exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                }
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"PostUnenrollEnd stack trace: {ex.StackTrace}");
                
                var errorDetails = Enrollment.DecodeException(ex, "unenroll completion", GetResourceWithZipPath("UnenrollFailed"));
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"PostUnenrollEnd error details: {errorDetails}");
                
                Message = GetResourceWithZipPath("UnenrollFailed");
                ShowWarningMessageBox(Message);
                Root.ProgressViewModel.UpdatePostInstallProgress(95, "Unenrollment completed with errors");
            }
        }

        /// <summary>
        /// Resolves the region for SelectedCountryAbbr from _regionXmlText; when no region matches,
        /// _regionName, _tvGroupName and _enrollmentServer keep their previous values.
        /// </summary>
        public void SetEnrollmentServerVariables()
        {
            var regionInformation = RegionConfigHelper.GetRegionInfo(_regionXmlText, SelectedCountryAbbr);
            if (regionInformation != null)
            {
                _regionName = regionInformation.Name;
                _tvGroupName = regionInformation.TvGroupName;
                var vars = ConnectBootstrapper.Model?.Engine?.StringVariables;
                // Only the entry whose EnvName is exactly "Prod" (ordinal, case-sensitive) is
                // used.
                var prodServer = regionInformation.EnrollServerUrls.Find(env => env.EnvName.Equals("Prod"));

                // The engine variable is written first and read back, so the stored Burn variable
                // and _enrollmentServer start from the same URL.
                vars[ENROLLMENT_SERVER_VAR] = prodServer.EnvUrl;

                var enrollmentServerFull = vars[ENROLLMENT_SERVER_VAR];
                // A URL ending in /api/v1 loses its last two characters and gets
                // EnrollmentServerApiVersion appended, so …/api/v1 becomes …/api/ followed by that
                // version; any other ending is used unchanged.
                if (enrollmentServerFull.EndsWith("/api/v1"))
                {
                    enrollmentServerFull = enrollmentServerFull.Substring(0, enrollmentServerFull.Length - 2) + EnrollmentServerApiVersion;
                }

                _enrollmentServer = enrollmentServerFull;
            }
        }
        #endregion

        /// <summary>
        /// Invoked when the root view model property changes.
        /// </summary>
        void RootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An InstallState change raises both notification groups below, while a DetectState
            // change raises only the second group.
            if (nameof(RootViewModel.InstallState) == e.PropertyName)
            {
                OnPropertyChanged(nameof(IsCloseVisible), nameof(IsRestartVisible),
                                        nameof(IsInstructionText3Visible), nameof(AllowComponentView),
                                        nameof(IsResultViewVisible), nameof(IsComponentResultViewVisible),
                                        nameof(IsPlanningUninstall), nameof(IsNotPlanningUninstall),
                                        nameof(IsRDSChoosed), nameof(IsSyncClientChoosed),
                                        nameof(IsRDSStatusVisible), nameof(IsSyncClientStatusVisible),
                                        nameof(IsRDSApplied), nameof(IsRDSFailed),
                                        nameof(IsSyncClientApplied), nameof(IsSyncClientFailed));
            }
            // Canceled is checked only in the else branch, so it is handled only when the changed
            // property is neither InstallState nor DetectState, and only when Canceled is true.
            if (nameof(RootViewModel.InstallState) == e.PropertyName || nameof(RootViewModel.DetectState) == e.PropertyName)
            {
                OnPropertyChanged(nameof(Status), nameof(IsRepairVisible), nameof(IsInstallVisible), nameof(IsUninstallVisible),
                                        nameof(IsNextVisible), nameof(IsBackVisible), nameof(IsLanguageSelectionViewVisible),
                                        nameof(IsSetupImageVisible), nameof(IsInstrumentViewVisible), nameof(IsLicenseViewVisible),
                                        nameof(IsConnectivityCheckViewVisible), nameof(IsEulaViewVisible), nameof(IsConsentWarningVisible), nameof(IsStatusVisible),
                                        nameof(IsContactViewVisible), nameof(AllowComponentView), nameof(IsComponentViewVisible), nameof(IsErrorViewVisible),
                                        nameof(IsModifyViewVisible), nameof(IsModifyVisible), nameof(IsRDSChoosed), nameof(IsSyncClientChoosed),
                                        nameof(IsRDSStatusVisible), nameof(IsSyncClientStatusVisible),
                                        nameof(IsRDSApplied), nameof(IsRDSFailed),
                                        nameof(IsSyncClientApplied), nameof(IsSyncClientFailed));
            }
            else if (nameof(RootViewModel.Canceled) == e.PropertyName && Root.Canceled)
            {
                // Must close the wizard on the UI thread.
                ConnectBootstrapper.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Send cancel event, then close the window.
                    PostCancelEvent();
                    // View may be null, in which case the cancel event is still posted but no
                    // window is closed.
                    ConnectBootstrapper.View?.Close();
                }));
            }
        }

        /// <summary>
        /// Called when the bootstapper has started applying changes.
        /// </summary>
        void ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            // Starts timing of the package install phase before any package runs.
            InstallationTracker.Instance.BeginPhase("Package Install");
            // Locks on this, the same monitor as the Failure property, so clearing these fields
            // cannot overlap a Failure read or write.
            lock (this)
            {
                // Retry counts start from zero on each apply, so counts from an earlier apply do
                // not carry over.
                _downloadRetries.Clear();
                _teamViewerConfigurationExecuted = false;
            }
        }
    }
}
