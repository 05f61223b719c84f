/*
 * Supports the installer's view model: it builds and orders the country list from region XML that
 * is fetched once and cached in _regionXmlText, gates wizard navigation, validates user input, and
 * resets state for error recovery and cleanup. Country loading runs in this order: fetch the
 * configuration, parse the countries, sort them by localized name, then push the sorted list to
 * the main window on the UI dispatcher. The selection is matched against
 * SelectedCountryAbbrFromRegistry. Navigation checks read InstallPhase and the values the user
 * entered, while PropertyDependencies records which computed properties derive from which source
 * properties. Small nested types cover buffered network-check logging, batched property-change
 * notifications, a scoped wait cursor and user32 window calls.
 */
using ConnectBA.Logging;
using ConnectBA.NetworkChecker.Interfaces;
using ConnectBA.NetworkChecker.Models;
using ConnectBA.Properties;
using ConnectBA.Regions;
using ConnectBA.Validator;
using Connect.Utils;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ProxyFramework.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Security.Cryptography;

namespace ConnectBA
{
    public partial class InstallationViewModel : PropertyNotifyBase, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Maps region display names to short codes; two entries map to themselves, while "China"
        /// becomes "CN" and "Africa" becomes "AF". Lookups use the default ordinal, case-sensitive
        /// comparer, so "china" has no entry.
        /// </summary>
        private static readonly Dictionary<string, string> RegionNameToCodeMap = new Dictionary<string, string>
        {
            { "NA", "NA" },
            { "EU", "EU" },
            { "China", "CN" },
            { "Africa", "AF" }
        };

        #region Property Dependencies

        // Defines which properties depend on others
        private static readonly Dictionary<string, string[]> PropertyDependencies = new Dictionary<string, string[]>
        {
            [nameof(InstallPhase)] = new[]
            {
                nameof(IsInstallVisible),
                nameof(IsNextVisible),
                nameof(IsNextEnabled),
                nameof(IsBackVisible),
                nameof(IsLanguageSelectionViewVisible),
                nameof(IsSetupImageVisible),
                nameof(IsInstrumentViewVisible),
                nameof(IsLicenseViewVisible),
                nameof(IsConnectivityCheckViewVisible),
                nameof(IsEulaViewVisible),
                nameof(IsConsentWarningVisible),
                nameof(IsStatusVisible),
                nameof(IsContactViewVisible),
                nameof(IsComponentViewVisible),
                nameof(IsModifyViewVisible)
            },
            [nameof(AllowComponentView)] = new[]
            {
                nameof(IsModifyVisible),
                nameof(IsResultViewVisible),
                nameof(IsComponentResultViewVisible)
            },
            [nameof(AllConnectivityChecksPassed)] = new[]
            {
                nameof(IsNextEnabled)
            },
            [nameof(SelectedCountry)] = new[]
            {
                nameof(IsNextEnabled)
            },
            [nameof(Message)] = new[]
            {
                nameof(IsErrorViewVisible)
            },
            [nameof(BundleVersion)] = new[]
            {
                nameof(AppTitle)
            }
        };
        #endregion

        #endregion

        #region Initialization and Helper Methods

        /// <summary>
        /// Builds a 16-character machine fingerprint from the processor name plus machine and
        /// domain names. If the registry value is absent, the literal "Unknown" takes the CPU's
        /// place, so the result still varies by machine name.
        /// </summary>
        private static string InitializeCpuId()
        {
            try
            {
                string cpu = Utils.GetRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "Unknown");
                string machineInfo = $"{Environment.MachineName}_{Environment.UserDomainName}";
                string combined = $"{cpu}_{machineInfo}";

                using (SHA256 sha256Hash = SHA256.Create())
                {
                    byte[] hashBytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(combined));
                    // SHA-256 yields 32 bytes, which encode to 44 Base64 characters; only the
                    // first 16 are kept, so the value is stable for the same inputs but cannot be
                    // reversed to the inputs.
                    return Convert.ToBase64String(hashBytes).Substring(0, 16);
                }
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Failed to get CPU ID: {ex.Message}");
                // Any failure yields a fixed marker string instead of throwing, so callers always
                // receive a non-null value.
                return "UNKNOWN_CPU_ID";
            }
        }



        /// <summary>
        /// Requires _regionXmlText and LanguageId to be set beforehand. On a null list it shows the
        /// error and returns before IsCountriesInitialized is set, so that flag only turns true
        /// after a successful load.
        /// </summary>
        private void InitializeCountries()
        {
            Countries = RegionConfigHelper.GetAllCountries(_regionXmlText, LanguageId);
            
            if (Countries == null)
            {
                ShowErrorMessageBox(GetResourceWithZipPath("InstallationFailed"), true);
                return;
            }

            // Sorting also refreshes the view's list, so it runs before restoring the selection,
            // and the selection then refers to an object in the final list.
            ReorderCountries();
            
            if (!string.IsNullOrWhiteSpace(SelectedCountryAbbrFromRegistry))
            {
                foreach (var country in Countries)
                {
                    // Matching here is ordinal and case-sensitive, so "us" does not select a
                    // country abbreviated "US". If nothing matches, SelectedCountry keeps its
                    // current value.
                    if (country.Abbreviation.Equals(SelectedCountryAbbrFromRegistry, StringComparison.Ordinal))
                    {
                        SelectedCountry = country;
                        break;
                    }
                }
            }
            
            IsCountriesInitialized = true;
        }

        private void ReorderCountries()
        {
            // OrderBy uses the default string comparer for the current culture and is stable, so
            // countries with equal localized names keep their relative order. It produces a new
            // list rather than sorting in place.
            Countries = Countries.OrderBy(country => country.LocalizedCountryName).ToList();

            // Invoke is synchronous: the caller blocks until the UI thread has handed the new list
            // to the window, so the view never holds an older list than Countries.
            ConnectBootstrapper.Dispatcher.Invoke(() =>
            {
                if (ConnectBootstrapper.View != null)
                {
                    // Tell the main window to refresh country list
                    ConnectBootstrapper.View.InitializeCountries(Countries);
                }
            });
        }

        /// <summary>
        /// Switching language changes each country's localized name and therefore its sort
        /// position, which is why the list is reordered after the language is applied. A null or
        /// empty list means there is nothing to relabel.
        /// </summary>
        private void RefreshCountries(string languageId)
        {
            if (Countries == null || !Countries.Any())
            {
                return;
            }
            
            foreach (var country in Countries)
            {
                country.SelectedLanguageId = languageId;
            }

            var previouslySelected = SelectedCountry;
            ReorderCountries();

            // Clearing and then restoring makes the final assignment a change from null instead of
            // a reassignment of the same object, so the previous country is selected again against
            // the reordered list.
            SelectedCountry = null;
            SelectedCountry = previouslySelected;
        }

        /// <summary>
        /// Enrollment path: it loads the configuration if it is not cached, rebuilds Countries and
        /// selects by abbreviation. Each failure is logged and returns false rather than throwing.
        /// Unlike InitializeCountries, it does not sort or notify the view, and it matches ignoring
        /// case, so "us" finds "US".
        /// </summary>
        private async Task<bool> SetSelectedCountryDuringEnrollmentAsync()
        {
            try
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"SetSelectedCountryDuringEnrollmentAsync: Starting. SelectedCountryAbbrFromRegistry='{SelectedCountryAbbrFromRegistry}'");

                // ConfigureAwait(false) lets the rest of the method continue off the UI thread,
                // and nothing after this point touches the window directly.
                if (!await ParseConfigurationFileAsync().ConfigureAwait(false))
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "SetSelectedCountryDuringEnrollmentAsync: ParseConfigurationFileAsync failed");
                    return false;
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, "SetSelectedCountryDuringEnrollmentAsync: Configuration parsed successfully");

                Countries = RegionConfigHelper.GetAllCountries(_regionXmlText, LanguageId);
                if (Countries == null)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "SetSelectedCountryDuringEnrollmentAsync: GetAllCountries returned null");
                    return false;
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"SetSelectedCountryDuringEnrollmentAsync: Loaded {Countries.Count} countries");

                SelectedCountry = Countries.Find(c => c.Abbreviation.Equals(SelectedCountryAbbrFromRegistry, StringComparison.OrdinalIgnoreCase));
                if (SelectedCountry == null)
                {
                    // Listing every available abbreviation in the log shows why the registry value
                    // failed to match, for example "XX" against "US, DE, FR".
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"SetSelectedCountryDuringEnrollmentAsync: No country found for abbreviation '{SelectedCountryAbbrFromRegistry}'. Available countries: {string.Join(", ", Countries.Select(c => c.Abbreviation))}");
                    return false;
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Standard, $"SetSelectedCountryDuringEnrollmentAsync: Selected country '{SelectedCountry.LocalizedCountryName}' ({SelectedCountry.Abbreviation})");
                return true;
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"SetSelectedCountryDuringEnrollmentAsync: Exception - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A non-empty cached _regionXmlText short-circuits to true, so the network is hit only
        /// until one fetch succeeds. Clearing the field (as AttemptErrorRecovery and PerformCleanup
        /// do) forces a new fetch.
        /// </summary>
        private async Task<bool> ParseConfigurationFileAsync()
        {
            if (!string.IsNullOrEmpty(_regionXmlText))
            {
                return true;
            }

            try
            {
                const int maxProxyRetries = 2;
                var attempt = 0;
                var succeeded = false;
                // The condition allows up to three passes (attempt 0 to 2). Within a pass, a
                // non-empty result sets succeeded and ends the loop, while an empty result or a
                // WebException returns false at once.
                while (attempt <= maxProxyRetries && !succeeded)
                {
                    try
                    {
                        _regionXmlText = EnrollApis.GetRegionXmlText();
                        // An empty result is still stored in _regionXmlText, but because the cache
                        // check tests for non-empty, the next call fetches again.
                        if (string.IsNullOrEmpty(_regionXmlText))
                            return LogAndShowError(Properties.Resources.LogAzureFileEmpty, "InstallationFailed");
                        succeeded = true;
                    }
                    catch (WebException ex) when (IsProxyAuthError(ex))
                    {
                        return LogAndShowError(string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogAzureException, ex), "NetworkError");
                    }
                    catch (WebException ex)
                    {
                        return LogAndShowError(string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogAzureException, ex), "NetworkError");
                    }
                }
                if (!succeeded)
                    return LogAndShowError("Failed to fetch region configuration after proxy retries.", "NetworkError");
            }
            catch (Exception ex)
            {
                return LogAndShowError(string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogAzureException, ex), "NetworkError");
            }

            return true;
        }

        /// <summary>
        /// Always returns false after logging twice: a fixed 407 message, then the formatted
        /// exception text.
        /// </summary>
        private async Task<bool> HandleProxyAuthErrorAsync(WebException ex)
        {
            // Do NOT show the proxy credentials dialog for uninstall/unenroll.
            ConnectBootstrapper.Model?.Engine?.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, "Enrollment fetch failed with 407 Proxy Authentication Required. Skipping proxy dialog for unenroll.");
            LogAndShowError(string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogAzureException, ex), "NetworkError");
            return false;
        }

        /// <summary>
        /// Writes logText at error level and returns false, so callers can end with a single
        /// "return LogAndShowError(...)".
        /// </summary>
        private bool LogAndShowError(string logText, string resourceKey)
        {
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, logText);
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, so the user sees exactly one
        /// warning. For example, a missing instrument ID hides a missing serial number until the ID
        /// is entered. The connectivity requirement applies only while the wizard is on that phase.
        /// </summary>
        public bool ValidateInstallationReadiness()
        {
            if (string.IsNullOrWhiteSpace(InstrumentId))
            {
                ShowWarningMessageBox(GetResource("NeedValidInstrumentIdError"));
                return false;
            }

            if (string.IsNullOrWhiteSpace(SerialNumber))
            {
                ShowWarningMessageBox(GetResource("NeedValidSerialNumberError"));
                return false;
            }

            if (SelectedCountry == null)
            {
                ShowWarningMessageBox(GetResource("NeedValidCountryError"));
                return false;
            }

            if (InstallPhase == InstallPhase.ConnectivityCheck && !AllConnectivityChecksPassed)
            {
                ShowWarningMessageBox(GetResource("ConnectivityCheckRequired"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts 3 to 50 characters of ASCII letters, digits, hyphen, underscore or dot. For
        /// example, "AB-12.x" passes, "AB 12" fails on the space, and "AB" fails on length.
        /// </summary>
        public static bool ValidateInstrumentIdFormat(string instrumentId)
        {
            if (string.IsNullOrWhiteSpace(instrumentId))
            {
                return false;
            }

            if (instrumentId.Length < 3 || 
                instrumentId.Length > 50)
            {
                return false;
            }

            const string pattern = @"^[A-Za-z0-9\-_\.]+$";
            return System.Text.RegularExpressions.Regex.IsMatch(instrumentId, pattern);
        }

        /// <summary>
        /// Stricter than the instrument rule: only ASCII letters and digits, 3 to 50 long. So
        /// "SN123" passes while "SN-123" fails.
        /// </summary>
        public static bool ValidateSerialNumberFormat(string serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return false;
            }

            if (serialNumber.Length < 3 || 
                serialNumber.Length > 50)
            {
                return false;
            }

            const string pattern = @"^[A-Za-z0-9]+$";
            return System.Text.RegularExpressions.Regex.IsMatch(serialNumber, pattern);
        }

        /// <summary>
        /// A component counts only when it is both enabled and chosen. RDS chosen while disabled
        /// does not satisfy this unless the sync client is enabled and chosen.
        /// </summary>
        public bool IsAtLeastOneComponentChosen => (IsRDSEnabled && IsRDSChoosed) || (IsSyncClientEnabled && IsSyncClientChoosed);

        /// <summary>
        /// Each phase has its own gate. Phases not listed, including any final or progress phases,
        /// fall to default and return false, so Next cannot advance from them through this check.
        /// </summary>
        public bool CanProceedToNextPhase()
        {
            switch (InstallPhase)
            {
                case InstallPhase.LanguageSelection:
                    return !string.IsNullOrEmpty(LanguageId);
                case InstallPhase.Eula:
                    return AcceptEula;
                case InstallPhase.ConnectivityCheck:
                    return AllConnectivityChecksPassed && SelectedCountry != null;
                case InstallPhase.Instrument:
                    return !string.IsNullOrWhiteSpace(InstrumentId) && 
                           !string.IsNullOrWhiteSpace(SerialNumber) && 
                           SelectedCountry != null;
                case InstallPhase.License:
                    return AcceptRequirements;
                case InstallPhase.Contact:
                    return CustomerInfoValidator.ValidateCustomerName(ContactName) &&
                           CustomerInfoValidator.ValidateCustomerEmail(ContactEmail);
                case InstallPhase.Component:
                    return IsAtLeastOneComponentChosen;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The key is lowercased with the invariant culture, so "Network" and "NETWORK" match; a
        /// null key becomes a null switch value and lands in default. True means the related state
        /// was reset, not that the underlying problem is gone.
        /// </summary>
        public bool AttemptErrorRecovery(string errorType)
        {
            try
            {
                switch (errorType?.ToLowerInvariant())
                {
                    case "network":
                        ProxyHelper.ClearProxySettings();
                        ApplySavedProxySettings();
                        return true;

                    case "registry":
                        // Clearing the cached XML makes the next ParseConfigurationFileAsync fetch
                        // again, and resetting the flag marks the country list as needing a
                        // reload.
                        _regionXmlText = null;
                        IsCountriesInitialized = false;
                        return true;

                    case "teamviewer":
                        TvApiToken = null;
                        TvInstallerId = null;
                        return true;

                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Error recovery failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Conditional("DEBUG") drops calls to this method from callers built without DEBUG, so
        /// timing costs nothing in release builds. Starting the same name twice overwrites the
        /// first start time.
        /// </summary>
        [Conditional("DEBUG")]
        public void StartTiming(string operationName)
        {
            if (string.IsNullOrEmpty(operationName))
                return;
                
            _phaseStartTimes[operationName] = DateTime.Now;
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"Started timing: {operationName}");
        }

        [Conditional("DEBUG")]
        public void StopTiming(string operationName)
        {
            if (string.IsNullOrEmpty(operationName))
                return;
                
            // An unknown or already stopped name does nothing. Removing the entry means a second
            // StopTiming for the same name logs nothing.
            if (_phaseStartTimes.TryGetValue(operationName, out DateTime startTime))
            {
                TimeSpan elapsed = DateTime.Now - startTime;
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, 
                    $"Operation '{operationName}' completed in {elapsed.TotalMilliseconds:F2}ms");
                _phaseStartTimes.Remove(operationName);
                
                if (_phaseStartTimes.Count == 0 && _phaseStartTimes.Comparer != null)
                {
                    // Once the last pending timing ends, a generation-0 collection is requested.
                    // Optimized mode lets the runtime skip it if it judges a collection
                    // unproductive.
                    GC.Collect(0, GCCollectionMode.Optimized);
                }
            }
        }

        internal void ClearTimingData()
        {
            _phaseStartTimes?.Clear();
            // The lifted comparison is false when the builder is null. Dropping a builder above
            // 1024 characters lets the next GetStringBuilder start small.
            if (_stringBuilder?.Capacity > 1024) // Only clear if it grew large
            {
                _stringBuilder = null;
            }
        }

        /// <summary>
        /// Returns one shared static builder, cleared on every call, so a caller must finish with
        /// it (call ToString) before any other call to this method, including ConcatenateStrings.
        /// </summary>
        private static StringBuilder GetStringBuilder(int capacity = 256)
        {
            if (_stringBuilder == null)
            {
                _stringBuilder = new StringBuilder(capacity);
            }
            else
            {
                _stringBuilder.Clear();
                // Shrinks an oversized builder when a small one is requested. After a
                // 10,000-character build, the next default call trims capacity back to 256.
                // Setting Capacity is valid here because Clear has made Length zero.
                if (_stringBuilder.Capacity > 4096 && capacity <= 256)
                {
                    _stringBuilder.Capacity = Math.Max(capacity, 256);
                }
            }
            return _stringBuilder;
        }

        internal static string FormatString(string format, params object[] args)
        {
            if (string.IsNullOrEmpty(format))
                return string.Empty;
                
            // With no arguments the format is returned untouched, so literal braces such as "{0}"
            // stay as text instead of raising a FormatException.
            if (args == null || args.Length == 0)
                return format;
                
            // The invariant culture keeps output stable across locales; for example, 1.5 always
            // formats as "1.5", never "1,5".
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        internal static string ConcatenateStrings(params string[] values)
        {
            if (values == null || values.Length == 0)
                return string.Empty;
                
            // A single value is returned directly, with null turned into empty and without using
            // the shared builder.
            if (values.Length == 1)
                return values[0] ?? string.Empty;
                
            var sb = GetStringBuilder();
            foreach (var value in values)
            {
                // Null and empty parts are skipped, so ("a", null, "b") yields "ab".
                if (!string.IsNullOrEmpty(value))
                    sb.Append(value);
            }
            return sb.ToString();
        }

        internal static string JoinStrings(string separator, params string[] values)
        {
            if (values == null || values.Length == 0)
                return string.Empty;
                
            if (values.Length == 1)
                return values[0] ?? string.Empty;
                
            // Empty values are filtered before joining to avoid doubled separators: (",", "a", "",
            // "b") yields "a,b". A null separator joins with nothing.
            return string.Join(separator ?? string.Empty, values.Where(v => !string.IsNullOrEmpty(v)));
        }

        public Dictionary<string, string> GetSystemInformation()
        {
            // Lookups ignore key case, so "machinename" finds "MachineName"; 16 is only the
            // starting capacity.
            var info = new Dictionary<string, string>(16, StringComparer.OrdinalIgnoreCase);
            
            try
            {
                info["OperatingSystem"] = Environment.OSVersion?.ToString() ?? "Unknown";
                info["MachineName"] = Environment.MachineName ?? "Unknown";
                info["UserName"] = Environment.UserName ?? "Unknown";
                info["Is64BitOS"] = Environment.Is64BitOperatingSystem.ToString();
                info["Is64BitProcess"] = Environment.Is64BitProcess.ToString();
                info["ProcessorCount"] = Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture);
                info["CLRVersion"] = Environment.Version?.ToString() ?? "Unknown";
                info["WorkingSet"] = Environment.WorkingSet.ToString(CultureInfo.InvariantCulture);
                info["SystemDirectory"] = Environment.SystemDirectory ?? "Unknown";
                info["CurrentDirectory"] = Environment.CurrentDirectory ?? "Unknown";
            }
            catch (Exception ex)
            {
                // If a read throws, the keys already written stay, the later ones are missing, and
                // this error entry is added; the method still returns a dictionary.
                info["SystemInfoError"] = ex.Message;
            }
            
            return info;
        }

        /// <summary>
        /// Debug-only like the timing methods; writes every GetSystemInformation pair between two
        /// marker lines at verbose level.
        /// </summary>
        [Conditional("DEBUG")]
        public void LogSystemInformation()
        {
            var sysInfo = GetSystemInformation();
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "=== System Information ===");
            foreach (var info in sysInfo)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"{info.Key}: {info.Value}");
            }
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "=== End System Information ===");
        }

        /// <summary>
        /// Drops the tokens and the cursor override, and clears the cached region XML so a later
        /// configuration load fetches again. Failures are logged, never thrown.
        /// </summary>
        public void PerformCleanup()
        {
            try
            {
                Token = null;
                TvApiToken = null;
                Mouse.OverrideCursor = null;
                _regionXmlText = null;
                
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Installation cleanup completed");
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"Cleanup error: {ex.Message}");
            }
        }
        #endregion
        #region NetworkCheck
        /// <summary>
        /// Buffers network-check messages in memory so they can be written in one batch later. The
        /// list is locked because Log may be called from several threads.
        /// </summary>
        private sealed class SimpleLogger : ILogger
        {
            private readonly List<string> _messages = new List<string>();

            public void Log(string message)
            {
                lock (_messages)
                {
                    _messages.Add(message);
                }
            }

            public void FlushToLogger()
            {
                List<string> messagesToFlush;
                lock (_messages)
                {
                    // The buffer is copied and cleared under the lock, then written outside it, so
                    // slow logging never blocks Log. Messages arriving during a flush wait for the
                    // next flush, and order is kept.
                    messagesToFlush = new List<string>(_messages);
                    _messages.Clear();
                }

                foreach (var message in messagesToFlush)
                {
                    SecureLogger.Log(LogLevel.Verbose, message, "NetworkCheck");
                }
            }
        }

        /// <summary>
        /// The next three result types carry values between network-check steps and only hold data.
        /// </summary>
        private class EnvironmentValidationResult
        {
            public string Environment { get; set; }
            public string RegionCode { get; set; }
        }
       
        private class ProxyAuthenticationResult
        {
            public List<string> EnabledHosts { get; set; }
            public NetworkCredential ProxyCredentials { get; set; }
        }
       

        private class NetworkCategorizationResult
        {
            public bool IotHubAccess { get; set; }
            public bool TeamViewerIsAccessible { get; set; }
            public bool OblerelDomainIsAccessible { get; set; }
            public StringBuilder ConnectivityLogs { get; set; }
        }

        private class PermissionCheckResult
        {
            public bool RegistryWritable { get; set; }
            public bool AppInstallable { get; set; }
            public bool ServiceInstallable { get; set; }
        }

        /// <summary>
        /// Outcome of the administrator-access probes: one flag per capability, covering registry,
        /// service and software install, and proxy settings under both HKLM and HKCU.
        /// </summary>
        public class AdminAccessResult
        {
            public bool RegistryWriteSuccess { get; set; }
            public bool ServiceInstallSuccess { get; set; }
            public bool SoftwareInstallSuccess { get; set; }
            public bool HKLMProxyAccessSuccess { get; set; }
            public bool HKCUProxyAccessSuccess { get; set; }
        }
       
        

        /// <summary>
        /// Batches property-change notifications for the lifetime of a using block. The constructor
        /// sets the view model's suppression flag under its _propertyChangeLock, and Dispose
        /// flushes the pending changes.
        /// </summary>
        public class PropertyChangeSuppressor : IDisposable
        {
            private readonly InstallationViewModel _viewModel;
            private bool _disposed;
            private readonly object _disposeLock = new object();

            internal PropertyChangeSuppressor(InstallationViewModel viewModel)
            {
                _viewModel = viewModel;
                lock (_viewModel._propertyChangeLock)
                {
                    _viewModel._propertyChangesSuppressed = true;
                }
            }

            public void Dispose()
            {
                // The lock and the _disposed flag make a repeated or concurrent Dispose flush only
                // once.
                lock (_disposeLock)
                {
                    if (!_disposed)
                    {
                        _viewModel.FlushPendingPropertyChanges();
                        _disposed = true;
                    }
                }
            }
        }
        #endregion NetworkCheck



        // Native methods for correct window placement
        private static class TvNativeMethods
        {
            /// <summary>
            /// Callback type for EnumWindows; returning false from the callback stops the
            /// enumeration.
            /// </summary>
            internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
            /// <summary>
            /// -1 is the Win32 topmost insert-after value, which keeps the window above non-topmost
            /// windows.
            /// </summary>
            internal static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
            /// <summary>
            /// SWP_NOMOVE and SWP_NOSIZE keep the current position and size, so SetWindowPos only
            /// changes z-order and visibility when combined with SWP_SHOWWINDOW (together 0x0043).
            /// </summary>
            internal const uint SWP_NOMOVE = 0x0002;
            internal const uint SWP_NOSIZE = 0x0001;
            internal const uint SWP_SHOWWINDOW = 0x0040;

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            internal static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);
            /// <summary>
            /// SetLastError lets Marshal.GetLastWin32Error report why a failed call returned false.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
            internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            internal static extern bool IsWindowVisible(IntPtr hWnd);
            /// <summary>
            /// Unicode charset matches the wide-character version. maxCount includes the
            /// terminator, so the StringBuilder needs capacity for at least that many characters.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder strText, int maxCount);
        }

        #region Cursor Management
        /// <summary>
        /// Disposable class to manage wait cursor in a using statement
        /// </summary>
        public class WaitCursor : IDisposable
        {
            private readonly Cursor _previousCursor;

            public WaitCursor()
            {
                // Saving the earlier override lets nested uses unwind correctly: the inner Dispose
                // restores Wait, and the outer one restores the original cursor.
                _previousCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
            }

            public void Dispose()
            {
                Mouse.OverrideCursor = _previousCursor;
            }
        }
        #endregion

        #region HTML Generation

        /// <summary>
        /// One display row of a connectivity result table, with each column already held as text.
        /// </summary>
        private sealed class FormattedRow
        {
            public string Host { get; set; }
            public string Ip { get; set; }
            public string Firewall { get; set; }
            public string Ssl { get; set; }
            public string Connection { get; set; }
            public string Result { get; set; }
        }

        #endregion

        #region Private Methods

        private void SetInitialFocus()
        {
            // Does nothing when no view is attached.
            ConnectBootstrapper.View?.InitFocus(this);
        }

        /// <summary>
        /// Each phase steps back to its predecessor. LanguageSelection and any phase not listed
        /// throw, so Back must be hidden there. The using block restores the cursor even when that
        /// exception propagates.
        /// </summary>
        private void GoBack(object param)
        {
            using (new WaitCursor())
            {
                if (InstallPhase == InstallPhase.ConnectivityCheck)
                {
                    // A running connectivity check is cancelled before leaving its phase so it
                    // cannot keep reporting into a page the user has left.
                    CancelConnectivityCheckIfRunning();
                }

                switch (InstallPhase)
                {
                    case InstallPhase.Eula:
                        InstallPhase = InstallPhase.LanguageSelection;
                        break;
                    case InstallPhase.ConnectivityCheck:
                        InstallPhase = InstallPhase.Eula;
                        break;
                    case InstallPhase.Instrument:
                        InstallPhase = InstallPhase.ConnectivityCheck;
                        break;
                    case InstallPhase.License:
                        InstallPhase = InstallPhase.Instrument;
                        break;
                    case InstallPhase.Contact:
                        InstallPhase = InstallPhase.License;
                        break;
                    case InstallPhase.Component:
                        InstallPhase = InstallPhase.Contact;
                        break;

                    default:
                        throw new InvalidOperationException("Back operation invalid for current installPhase.");
                }

                // Clearing Message also changes IsErrorViewVisible through PropertyDependencies,
                // so a stale error does not follow the user to the earlier page.
                this.Message = string.Empty;
                ConnectBootstrapper.View?.InitFocus(this);
            }
        }

       
        
       
        private string ShowRestartingTeamViewerServiceMessage()
        {
            var message = GetResource("RestartingTeamViewerService");
            // The assignment expression returns the value it stored, so callers get the same text
            // that the progress view now shows.
            return this.Root.ProgressViewModel.Message = message;
        }
        
        #endregion

    }
}
