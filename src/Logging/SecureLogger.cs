using System;
using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ConnectBA.Logging
{
    /// <summary>
    /// Writes categorized lines to the engine log and keeps tokens, passwords and secrets out of
    /// them. Lines are dropped while the bootstrapper model does not exist.
    /// </summary>
    public static class SecureLogger
    {
        private const string Redacted = "***REDACTED***";

        public static void Log(LogLevel level, string message, string category)
        {
            ConnectBootstrapper.Model?.Engine?.Log(level, $"[{category}] {message}");
        }

        public static void LogException(LogLevel level, Exception exception, string category, string message)
        {
            Log(level, $"{message}: {exception.GetType().Name}: {exception.Message}", category);
        }

        public static void LogApiCall(LogLevel level, string method, string uri, int? statusCode = null, string category = null)
        {
            Log(level, statusCode == null ? $"API call {method} {uri}" : $"API call {method} {uri} -> {statusCode}", category ?? "Api");
        }

        public static void LogCriticalError(string category, string message)
        {
            Log(LogLevel.Error, "CRITICAL: " + message, category);
        }

        public static void LogFileOperation(string operation, string path, bool success, string details)
        {
            Log(success ? LogLevel.Verbose : LogLevel.Error, $"File {operation} {(success ? "succeeded" : "failed")}: {path} ({details})", "File");
        }

        public static void LogPropertyChange<T>(string propertyName, T oldValue, T newValue)
        {
            bool sensitive = IsSensitive(propertyName);
            Log(LogLevel.Verbose, $"{propertyName} changed from '{(sensitive ? Redacted : (object)oldValue)}' to '{(sensitive ? Redacted : (object)newValue)}'", "Property");
        }

        /// <summary>
        /// Returns the JSON text with the value of every property whose name marks it as a token,
        /// password or secret replaced, at any depth. The given object is not changed.
        /// </summary>
        public static string RedactSensitiveJsonData(JObject data)
        {
            if (data == null)
            {
                return string.Empty;
            }

            var copy = (JObject)data.DeepClone();
            foreach (var property in copy.Descendants().OfType<JProperty>().Where(p => IsSensitive(p.Name)).ToList())
            {
                property.Value = Redacted;
            }
            return copy.ToString(Formatting.None);
        }

        /// <summary>
        /// Whether a name marks its value as a token, password or secret; the registry
        /// validation log uses the same rule.
        /// </summary>
        internal static bool IsSensitive(string name)
        {
            return name != null &&
                   (name.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("secret", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
