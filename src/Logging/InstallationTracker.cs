/*
 * Collects diagnostics across a bootstrapper run in one shared instance and writes them to the
 * engine log as fixed-width text blocks. Callers feed it data as execution goes on. StartTracking
 * and BeginPhase drive stopwatches, and RecordPackageResult and RecordApiCall append rows. The
 * Log*Summary methods later render those lists, so records must be added before the matching
 * summary is logged. ShouldLogProgress and ShouldLogMsiMessage are filters that keep per-package
 * state between calls. The static Log* methods use none of that state and log an immediate
 * snapshot of the environment, services, registry values or log locations.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace ConnectBA.Logging
{
    /// <summary>
    /// Singleton that accumulates timing and diagnostic data throughout the bundle execution.
    /// Methods write to the Engine log at key moments.
    /// </summary>
    internal sealed class InstallationTracker
    {
        private static InstallationTracker _instance;
        /// <summary>
        /// Created on the first read of Instance and reused afterwards, so every caller shares the
        /// same lists and timers.
        /// </summary>
        public static InstallationTracker Instance => _instance ?? (_instance = new InstallationTracker());

        /// <summary>
        /// Runs from StartTracking until LogTimingSummary stops it; if StartTracking is never
        /// called, its elapsed time stays zero and the total prints as 0.0s.
        /// </summary>
        private readonly Stopwatch _totalTimer = new Stopwatch();
        /// <summary>
        /// Phases in the order BeginPhase created them; nothing here clears the list, so a second
        /// timing summary repeats all earlier phases.
        /// </summary>
        private readonly List<PhaseRecord> _phases = new List<PhaseRecord>();
        /// <summary>
        /// The phase whose stopwatch is still running, or null when none is open.
        /// </summary>
        private PhaseRecord _currentPhase;

        private readonly List<PackageResult> _packageResults = new List<PackageResult>();

        private readonly List<ApiCallRecord> _apiCalls = new List<ApiCallRecord>();

        /// <summary>
        /// Starts at -1 and, with the empty package id below, makes the first progress call for any
        /// non-empty package id log.
        /// </summary>
        private int _lastLoggedOverallPercent = -1;
        private string _lastLoggedPackageId = string.Empty;
        /// <summary>
        /// Package whose MSI messages are being counted; the count restarts at zero whenever a
        /// different package id arrives.
        /// </summary>
        private string _lastMsiPackageId = string.Empty;
        private int _msiMessageCount;

        private InstallationTracker()
        {
        }

        /// <summary>
        /// Starts the total installation timer. Call once at the very beginning of execution.
        /// </summary>
        public void StartTracking()
        {
            // Restart zeroes the timer and starts it, so a repeated call discards the time
            // measured so far instead of adding to it.
            _totalTimer.Restart();
        }

        /// <summary>
        /// Begins timing a named phase.
        /// </summary>
        public void BeginPhase(string phaseName)
        {
            // Closing the previous phase first keeps at most one phase stopwatch running, so
            // consecutive phases don't overlap in the summary.
            EndCurrentPhase();
            _currentPhase = new PhaseRecord
            {
                Name = phaseName,
                StartTime = DateTime.Now,
                Timer = Stopwatch.StartNew()
            };
            // The record is listed at once, so a phase that is never ended still appears; its
            // stopwatch is stopped by EndCurrentPhase or by the timing summary.
            _phases.Add(_currentPhase);
        }

        /// <summary>
        /// Ends the currently active phase and records its duration.
        /// </summary>
        public void EndCurrentPhase()
        {
            // With no open phase this does nothing, so it can be called repeatedly.
            if (_currentPhase != null)
            {
                _currentPhase.Timer.Stop();
                // Clearing the reference marks the phase closed; the record stays in the list with
                // its final elapsed time.
                _currentPhase = null;
            }
        }

        /// <summary>
        /// Logs the complete timing summary as a formatted table.
        /// </summary>
        public void LogTimingSummary(Engine engine)
        {
            // Closes any open phase and stops the total timer so the printed durations are final.
            EndCurrentPhase();
            _totalTimer.Stop();

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=== INSTALLATION TIMING SUMMARY ===");
            sb.AppendLine("Phase                          Duration");
            sb.AppendLine("───────────────────────────────────────");

            foreach (var phase in _phases)
            {
                // The name is left-aligned in 28 columns; longer names are not cut and push the
                // duration column to the right.
                sb.AppendLine($"  {phase.Name,-28} {FormatDuration(phase.Timer.Elapsed)}");
            }

            sb.AppendLine("───────────────────────────────────────");
            sb.AppendLine($"  {"Total",-28} {FormatDuration(_totalTimer.Elapsed)}");
            sb.AppendLine("═══════════════════════════════════════");

            engine.Log(LogLevel.Standard, sb.ToString());
        }

        /// <summary>
        /// Records the result of a package execution.
        /// </summary>
        public void RecordPackageResult(string packageId, string action, int status, bool restart)
        {
            // Rows are kept in call order; a repeated package id produces a separate row.
            _packageResults.Add(new PackageResult
            {
                PackageId = packageId,
                Action = action,
                Status = status,
                Restart = restart
            });
        }

        /// <summary>
        /// Logs the package installation results summary table.
        /// </summary>
        public void LogPackageSummary(Engine engine)
        {
            // With no recorded results the whole block is omitted rather than printing an empty
            // table.
            if (_packageResults.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=== PACKAGE INSTALLATION RESULTS ===");
            sb.AppendLine("Package                        Action     Exit Code  Status");
            sb.AppendLine("─────────────────────────────────────────────────────────────");

            foreach (var result in _packageResults)
            {
                // Only status 0 counts as success; any non-zero value, including a negative one,
                // is FAILED.
                string statusText = result.Status == 0 ? "OK" : "FAILED";
                // X8 prints the status as eight hex digits, e.g. 1603 becomes 0x00000643 and -1
                // becomes 0xFFFFFFFF.
                sb.AppendLine($"  {result.PackageId,-28} {result.Action,-10} 0x{result.Status:X8}  {statusText}");
            }

            // Both counts use the same zero test as the per-row status text, so succeeded plus
            // failed equals the row count.
            int succeeded = _packageResults.Count(p => p.Status == 0);
            int failed = _packageResults.Count(p => p.Status != 0);

            sb.AppendLine("─────────────────────────────────────────────────────────────");
            sb.AppendLine($"  Overall: {succeeded}/{_packageResults.Count} succeeded, {failed} failed");
            sb.AppendLine("═════════════════════════════════════════════════════════════");

            engine.Log(LogLevel.Standard, sb.ToString());
        }

        /// <summary>
        /// Records an API call (handles both GET and POST).
        /// </summary>
        public void RecordApiCall(string method, string uri, string statusCode, double durationSeconds, string context = null)
        {
            // A null context is stored as an empty string; Timestamp records when this call ran,
            // not when the request began.
            _apiCalls.Add(new ApiCallRecord
            {
                Method = method,
                Uri = uri,
                StatusCode = statusCode,
                DurationSeconds = durationSeconds,
                Context = context ?? string.Empty,
                Timestamp = DateTime.Now
            });
        }

        /// <summary>
        /// Logs the API call summary table.
        /// </summary>
        public void LogApiCallSummary(Engine engine)
        {
            // With no recorded calls no block is written.
            if (_apiCalls.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=== API CALL SUMMARY ===");
            sb.AppendLine("Method  URI                                                          Status   Duration");
            sb.AppendLine("────────────────────────────────────────────────────────────────────────────────────────");

            foreach (var call in _apiCalls)
            {
                // A URI over 55 characters keeps only its last 52 after a leading ellipsis, giving
                // exactly 55 characters; a 70-character URI loses its first 18.
                string uri = call.Uri.Length > 55 ? $"...{call.Uri.Substring(call.Uri.Length - 52)}" : call.Uri;
                // The duration is rounded to one decimal, e.g. 2.46 prints as 2.5s.
                sb.AppendLine($"  {call.Method,-6} {uri,-55} {call.StatusCode,-8} {call.DurationSeconds:F1}s");
            }

            // Failure is anything IsSuccessStatus rejects, so a null or empty status counts as
            // failed.
            int failed = _apiCalls.Count(c => !IsSuccessStatus(c.StatusCode));
            sb.AppendLine("────────────────────────────────────────────────────────────────────────────────────────");
            sb.AppendLine($"  Total: {_apiCalls.Count} calls, {failed} failed");
            sb.AppendLine("════════════════════════════════════════════════════════════════════════════════════════");

            engine.Log(LogLevel.Standard, sb.ToString());
        }

        /// <summary>
        /// Accepts either a numeric code or a status name. "201" passes by its leading 2 and
        /// "Created" by exact, case-sensitive name. "404", "NotFound" and "ok" fail.
        /// </summary>
        private static bool IsSuccessStatus(string status)
        {
            if (string.IsNullOrEmpty(status))
            {
                return false;
            }

            // Accept common success statuses
            if (status.StartsWith("2"))
            {
                return true;
            }

            // Also accept "OK" (from API responses)
            if (status == "OK" || status == "Created" || status == "Accepted" || status == "NoContent")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines whether a progress message should be logged based on meaningful deltas.
        /// Returns true for milestone events: first progress for a new package,
        /// 5% delta in overall progress, or 0% / 100%.
        /// </summary>
        public bool ShouldLogProgress(string packageId, int overallPercent)
        {
            // The checks run in order. The 0/100 test only matters when the package is unchanged
            // and the jump is under 5 points. After logging 97, a report of 100 still logs.
            // Because the comparison is with the last logged value, repeated reports of 0 or 100
            // each log.
            bool log = false;

            // Always log the first progress event for a different package
            if (packageId != _lastLoggedPackageId)
            {
                log = true;
            }
            else if (Math.Abs(overallPercent - _lastLoggedOverallPercent) >= 5)
            {
                // The delta is measured from the last logged percentage, so small steps add up:
                // after logging 40, reports of 42 and 44 are skipped and 45 logs.
                log = true;
            }
            else if (overallPercent == 0 || overallPercent == 100)
            {
                log = true;
            }

            if (log)
            {
                // State changes only on a logged event, so skipped reports never move the
                // baseline.
                _lastLoggedOverallPercent = overallPercent;
                _lastLoggedPackageId = packageId;
            }

            return log;
        }

        /// <summary>
        /// Determines whether an MSI info message should be logged (deduplicates verbose messages).
        /// </summary>
        public bool ShouldLogMsiMessage(InstallMessage messageType, string packageId)
        {
            // FatalExit, Error, Warning are important — always log
            if (messageType == InstallMessage.FatalExit ||
                messageType == InstallMessage.Error ||
                messageType == InstallMessage.Warning)
            {
                // These three types return before the per-package counter is touched, so they are
                // not counted.
                return true;
            }

            // Reset counter when package changes
            if (packageId != _lastMsiPackageId)
            {
                // Switching package restarts the count, so it covers only messages of the current
                // package.
                _lastMsiPackageId = packageId;
                _msiMessageCount = 0;
            }

            // Every type other than the three above reaches here and is counted, and the method
            // returns false for each of them.
            _msiMessageCount++;

            // Suppress all other message types
            return false;
        }

        /// <summary>
        /// Logs a snapshot of the .NET runtime, OS, user, machine and disk space.
        /// </summary>
        public static void LogSystemEnvironment(Engine engine)
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=== SYSTEM ENVIRONMENT ===");
            // x64 or x86 reflects the operating system's bitness, whether this process runs as
            // 32-bit or 64-bit.
            sb.AppendLine($"  OS:              {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")})");
            sb.AppendLine($"  CLR:             {Environment.Version}");
            sb.AppendLine($"  User:            {Environment.UserName}");
            sb.AppendLine($"  Machine:         {Environment.MachineName}");

            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    // A missing key gives null through ?. and a missing value gives null from
                    // GetValue; in both cases the line is skipped.
                    var release = key?.GetValue("Release");
                    if (release != null)
                    {
                        // The release number is printed raw, not turned into a version.
                        sb.AppendLine($"  .NET Framework:  4.x (release {release})");
                    }
                }
            }
            catch
            {
                // Not critical
            }

            try
            {
                // Uses the root of the drive holding the system directory, e.g. C:\ when the
                // system directory is on C:. Any failure here only drops the disk line.
                var driveInfo = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                // Integer division by 1024^3 truncates to whole gigabytes, so 1.9 GB free shows as
                // 1 GB.
                sb.AppendLine($"  Disk {driveInfo.Name}:     {driveInfo.AvailableFreeSpace / (1024L * 1024L * 1024L)} GB free / {driveInfo.TotalSize / (1024L * 1024L * 1024L)} GB total");
            }
            catch
            {
                // Not critical
            }

            sb.AppendLine("══════════════════════════");

            engine.Log(LogLevel.Standard, sb.ToString());
        }

        /// <summary>
        /// Logs the state of the client Windows services.
        /// </summary>
        public static void LogServiceState(Engine engine, string header)
        {
            // Each listed service is queried in its own try, so a failure on one doesn't stop the
            // other being reported.
            string[] serviceNames = { "OblerelConnectNotificationClient", "OblerelConnectSyncClient" };

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine($"=== {header} ===");

            foreach (var name in serviceNames)
            {
                try
                {
                    using (var sc = new ServiceController(name))
                    {
                        // Reading Status is what queries the service; it throws
                        // InvalidOperationException when the service can't be found, reported
                        // below as not installed.
                        sb.AppendLine($"  {name}: {sc.Status}");
                    }
                }
                catch (InvalidOperationException)
                {
                    sb.AppendLine($"  {name}: Not installed");
                }
                catch (Exception ex)
                {
                    // Any other exception type is written with its message instead of ending the
                    // loop.
                    sb.AppendLine($"  {name}: Error querying - {ex.Message}");
                }
            }

            sb.AppendLine("══════════════════════════");

            engine.Log(LogLevel.Standard, sb.ToString());
        }

        /// <summary>
        /// Reads and logs the product registry values after installation.
        /// Redacts any token-like values.
        /// </summary>
        public static void LogRegistryValidation(Engine engine)
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=== POST-INSTALL REGISTRY VALIDATION ===");

            try
            {
                // OpenSubKey without a writable flag opens the key read-only, and returns null
                // when it doesn't exist.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Oblerel Dorvinia\OblerelConnect"))
                {
                    if (key == null)
                    {
                        sb.AppendLine("  Registry key not found: HKLM\\SOFTWARE\\Oblerel Dorvinia\\OblerelConnect");
                    }
                    else
                    {
                        foreach (var valueName in key.GetValueNames())
                        {
                            var rawValue = key.GetValue(valueName);
                            // Values are shown through ToString, so a multi-string or binary value
                            // prints its type name rather than its contents; a null value prints
                            // (null).
                            string displayValue = rawValue?.ToString() ?? "(null)";

                            // Redact token-like values
                            if (SecureLogger.IsSensitive(valueName))
                            {
                                // Redaction is decided from the value name passed to
                                // SecureLogger.IsSensitive, not from the value's content.
                                displayValue = "***REDACTED***";
                            }

                            sb.AppendLine($"  {valueName,-20} = {displayValue}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as access denied on the key, is written into the block so the
                // block is still logged.
                sb.AppendLine($"  Error reading registry: {ex.Message}");
            }

            sb.AppendLine("══════════════════════════════════════════");

            engine.Log(LogLevel.Standard, sb.ToString());
        }

        /// <summary>
        /// Writes a reference section telling operators where logs are located.
        /// </summary>
        public static void LogFileReference(Engine engine, string bundleName)
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=== LOG FILE REFERENCE ===");
            // Only the bundle name is inserted; no directory is written, so file names are given
            // relative to this log.
            sb.AppendLine($"  Main log: {bundleName}.log (this file)");
            sb.AppendLine($"  Per-package MSI logs are created alongside this file with suffixes _000, _001, etc.");
            sb.AppendLine($"  Refer to per-package logs for detailed MSI action/property data.");
            sb.AppendLine("══════════════════════════");

            engine.Log(LogLevel.Standard, sb.ToString());
        }

        #region Helper Methods

        /// <summary>
        /// Under one minute it shows tenths of a second, e.g. 42.37 s as 42.4s. From one minute up
        /// it shows whole minutes and the leftover seconds: 90 s is 1m 30s, and since hours fold
        /// into minutes, 7500 s is 125m 0s.
        /// </summary>
        private static string FormatDuration(TimeSpan ts)
        {
            if (ts.TotalMinutes >= 1.0)
            {
                return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
            }

            return $"{ts.TotalSeconds:F1}s";
        }

        #endregion

        #region Inner Types

        /// <summary>
        /// Timer holds the elapsed time that the timing summary prints for the phase.
        /// </summary>
        private class PhaseRecord
        {
            public string Name { get; set; }
            public DateTime StartTime { get; set; }
            public Stopwatch Timer { get; set; }
        }

        /// <summary>
        /// Status holds the package exit code; the summary reads zero as success.
        /// </summary>
        private class PackageResult
        {
            public string PackageId { get; set; }
            public string Action { get; set; }
            public int Status { get; set; }
            public bool Restart { get; set; }
        }

        /// <summary>
        /// StatusCode is text so that both numeric codes and status names fit; IsSuccessStatus
        /// classifies it.
        /// </summary>
        private class ApiCallRecord
        {
            public string Method { get; set; }
            public string Uri { get; set; }
            public string StatusCode { get; set; }
            public double DurationSeconds { get; set; }
            public string Context { get; set; }
            public DateTime Timestamp { get; set; }
        }

        #endregion
    }
}
