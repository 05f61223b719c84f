using System;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace ConnectBA
{
    /// <summary>
    /// Registry and WMI reads used for machine identification.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Reads a value from the hive's 64-bit view on a 64-bit Windows (so a 32-bit process
        /// sees the same keys as 64-bit programs), else from its default view. Returns
        /// defaultValue when the key or the value is missing.
        /// </summary>
        public static string GetRegistryValue(RegistryHive hive, string keyPath, string valueName, string defaultValue = null)
        {
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (var key = baseKey.OpenSubKey(keyPath))
            {
                return key?.GetValue(valueName)?.ToString() ?? defaultValue;
            }
        }

        /// <summary>
        /// Returns a property of the first instance of a WMI class (for example
        /// win32_processor.ProcessorId), or defaultValue when it cannot be read.
        /// </summary>
        public static string GetDeviceInfo(string wmiClass, string property, string defaultValue)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
                using (var results = searcher.Get())
                {
                    var first = results.Cast<ManagementBaseObject>().FirstOrDefault();
                    return first?[property]?.ToString() ?? defaultValue;
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
