/*
 * SaveSettings writes five wizard values as strings under one LocalMachine key, and LoadSettings
 * reads them back into an InstallationViewModel. LoadSettings also copies the bundle version from
 * the engine's WixBundleVersion variable, but only when the model and engine exist. Both sides use
 * the 64-bit registry view on 64-bit Windows (LoadSettings through Utils.GetRegistryValue), so
 * LoadSettings finds what SaveSettings wrote.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace ConnectBA
{
    /// <summary>
    /// Keeps what the wizard collected at install and modify in the registry, so modify, repair
    /// and uninstall can enroll and unenroll the same instrument without asking again.
    /// </summary>
    internal static class InstallSettings
    {
        private const string SettingsKeyPath = @"SOFTWARE\Oblerel Dorvinia\ConnectSetup";
        private const string BundleVersionVariable = "WixBundleVersion";

        public static void SaveSettings(InstallationViewModel viewModel)
        {
            try
            {
                // Any exception here, such as missing write access to LocalMachine, is caught
                // below and only logged, so a failed save does not stop the caller.
                using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (var key = hive.CreateSubKey(SettingsKeyPath))
                {
                    // Null becomes an empty string because SetValue rejects null. Each value is
                    // named after its view model property, and LoadSettings reads it back under
                    // the same nameof.
                    key.SetValue(nameof(viewModel.InstrumentId), viewModel.InstrumentId ?? string.Empty);
                    key.SetValue(nameof(viewModel.SerialNumber), viewModel.SerialNumber ?? string.Empty);
                    key.SetValue(nameof(viewModel.LanguageId), viewModel.LanguageId ?? string.Empty);
                    key.SetValue(nameof(viewModel.SelectedCountryAbbr), viewModel.SelectedCountryAbbr ?? string.Empty);
                    // Stored as the text True or False, which bool.TryParse in LoadSettings reads
                    // back.
                    key.SetValue(nameof(viewModel.AllowComponentView), viewModel.AllowComponentView.ToString());
                }
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Failed to save install settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Values that were never saved keep what the view model already holds.
        /// </summary>
        public static void LoadSettings(InstallationViewModel viewModel)
        {
            var engine = ConnectBootstrapper.Model?.Engine;
            if (engine != null && engine.StringVariables.Contains(BundleVersionVariable))
            {
                viewModel.BundleVersion = engine.StringVariables[BundleVersionVariable];
            }

            string Read(string name) => Utils.GetRegistryValue(RegistryHive.LocalMachine, SettingsKeyPath, name, string.Empty);

            var instrumentId = Read(nameof(viewModel.InstrumentId));
            // Read gives an empty string for a missing key or value. An empty InstrumentId is
            // therefore taken to mean nothing was saved, and the other fields are left as they
            // are.
            if (!string.IsNullOrEmpty(instrumentId))
            {
                viewModel.InstrumentId = instrumentId;
                viewModel.SerialNumber = Read(nameof(viewModel.SerialNumber));
                viewModel.SelectedCountryAbbrFromRegistry = Read(nameof(viewModel.SelectedCountryAbbr));
                // A missing value or one that is not a boolean gives false: an empty string fails
                // TryParse, and && then yields false.
                viewModel.AllowComponentView = bool.TryParse(Read(nameof(viewModel.AllowComponentView)), out var allow) && allow;
                var languageId = Read(nameof(viewModel.LanguageId));
                // An empty saved language keeps the view model's current LanguageId. SerialNumber,
                // by contrast, is overwritten even when it is empty.
                if (!string.IsNullOrEmpty(languageId))
                {
                    viewModel.LanguageId = languageId;
                }
            }
        }
    }
}
