using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ConnectBA.Helpers;

/// <summary>
/// Helper class for creating zip archives of installation logs
/// </summary>
public static class LogZipHelper
{
    // Track if we've already created a zip for this session
    // Use a fixed filename for the entire session (both normal close and error scenarios)
    // This ensures only ONE zip is created per session, not separate ones for success/failure
    private static string? _currentSessionZipPath = null;
    /// <summary>
    /// Built once per session from the first call's local time and never reset, so every zip
    /// written in this process goes to the same file name.
    /// </summary>
    private static string? _sessionZipFileName = null; // Fixed filename for this session
    private static bool _zipCreatedForSession = false;
    private static readonly object _zipLock = new object();
    // Track last zip creation time to prevent rapid duplicate creations
    private static DateTime _lastZipCreationTime = DateTime.MinValue;
    /// <summary>
    /// Only CreateLogZipOnError applies this gap; CreateLogZipOnClose always rebuilds the zip
    /// regardless of how recently it was written.
    /// </summary>
    private const int MinSecondsBetweenZipCreation = 5; // Minimum 5 seconds between zip creations
    // Flag to prevent concurrent zip creation
    private static bool _isCreatingZip = false;

        /// <summary>
        /// Gets the current session's zip file path, or expected path if zip doesn't exist yet
        /// </summary>
        public static string? GetCurrentSessionZipPath()
        {
            // Returns null until InitializeSession or a successful zip run has set the path.
            lock (_zipLock)
            {
                return _currentSessionZipPath;
            }
        }

        /// <summary>
        /// Gets the expected session zip path (even if file doesn't exist yet)
        /// This allows us to track the file for upload after it's created
        /// </summary>
        public static string? GetExpectedOrCurrentZipPath()
        {
            lock (_zipLock)
            {
                // A path set by InitializeSession is returned here even when no zip file exists on
                // disk yet.
                if (!string.IsNullOrEmpty(_currentSessionZipPath))
                {
                    return _currentSessionZipPath;
                }
                // If no zip created yet, try to get expected path from log directory
                var mainLogFilePath = ConnectBootstrapper.Model?.Engine?.StringVariables["WixBundleLog"];
                if (!string.IsNullOrEmpty(mainLogFilePath))
                {
                    var logDirectory = Path.GetDirectoryName(mainLogFilePath);
                    if (!string.IsNullOrEmpty(logDirectory))
                    {
                        // The file name is fixed on first use, so the path computed here matches
                        // the one a later CreateLogZip writes to, provided WixBundleLog has not
                        // changed.
                        var sessionFileName = GetOrCreateSessionZipFileName();
                        return Path.Combine(logDirectory, sessionFileName);
                    }
                }
                // Fallback: return session file name only
                return GetOrCreateSessionZipFileName();
            }
        }

        /// <summary>
        /// Gets or creates the fixed zip filename for this session
        /// </summary>
        private static string GetOrCreateSessionZipFileName()
        {
            // Not locked here; every caller in this class holds _zipLock before calling, which
            // keeps two threads from stamping different names.
            if (string.IsNullOrEmpty(_sessionZipFileName))
            {
                // Second resolution with invariant digits, e.g. a start at 14:03:07 on the 5th of
                // March 2025 gives "20250305_140307".
                var sessionStart = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                _sessionZipFileName = $"OblerelConnect_InstallLogs_{sessionStart}.zip";
            }
            return _sessionZipFileName;
        }

        /// <summary>
        /// Initialize session zip path - should be called early in application startup
        /// </summary>
        public static void InitializeSession()
        {
            lock (_zipLock)
            {
                // Sets the file name even when WixBundleLog is unavailable, so the session
                // timestamp reflects startup rather than the first zip attempt.
                GetOrCreateSessionZipFileName(); // Ensure filename is set
                var mainLogFilePath = ConnectBootstrapper.Model?.Engine?.StringVariables["WixBundleLog"];
                if (!string.IsNullOrEmpty(mainLogFilePath))
                {
                    var logDirectory = Path.GetDirectoryName(mainLogFilePath);
                    if (!string.IsNullOrEmpty(logDirectory))
                    {
                        var sessionFileName = GetOrCreateSessionZipFileName();
                        _currentSessionZipPath = Path.Combine(logDirectory, sessionFileName);
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Session initialized with expected zip path: {_currentSessionZipPath}");
                    }
                }
            }
        }

        /// <summary>
        /// Creates a zip archive containing all installation log files
        /// </summary>
        /// <param name="mainLogFilePath">Path to the main WixBundleLog file</param>
        /// <returns>Path to the created zip file, or null if creation failed</returns>
        public static string? CreateLogZip(string? mainLogFilePath)
        {
            try
            {
                // A missing main log means no archive at all, even if related or remote-support
                // logs exist.
                if (string.IsNullOrEmpty(mainLogFilePath) || !File.Exists(mainLogFilePath))
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "[LogZip] Main log file not found or invalid: " + mainLogFilePath);
                    return null;
                }

                var logDirectory = Path.GetDirectoryName(mainLogFilePath);
                if (string.IsNullOrEmpty(logDirectory) || !Directory.Exists(logDirectory))
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "[LogZip] Log directory not found: " + logDirectory);
                    return null;
                }

                // Collect log files - only logs related to this installation session
                var logFiles = new List<string>();
                
                // Always include the main log file
                logFiles.Add(mainLogFilePath);
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "[LogZip] Added main log file: " + Path.GetFileName(mainLogFilePath));
                
                // Include related MSI logs - these have the main log filename as prefix
                // Example: WixBundleInstallPath_20250922110918_A.log
                // Example: WixBundleInstallPath_20250922110918_B.log
                // These are part of the same installation session and should be included
                var relatedLogPattern = Path.GetFileNameWithoutExtension(mainLogFilePath) + "_*.log";
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Searching for related logs with pattern: {relatedLogPattern}");
                
                // A failure while listing related logs is logged and skipped so the main log still
                // gets archived.
                try
                {
                    // Only include related logs (MSI logs from this session)
                    var relatedLogs = Directory.GetFiles(logDirectory, relatedLogPattern, SearchOption.TopDirectoryOnly)
                                             .Concat(Directory.GetFiles(logDirectory, relatedLogPattern.Replace(".log", ".LOG"), SearchOption.TopDirectoryOnly))
                                             .Distinct()
                                             .ToList();
                    
                    if (relatedLogs.Count > 0)
                    {
                        logFiles.AddRange(relatedLogs);
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Added {relatedLogs.Count} related log file(s) for this session");
                    }
                }
                catch (Exception ex)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Error collecting related log files: {ex.Message}");
                }
                
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Collected {logFiles.Count} installation log file(s) for this session");

                // ALSO include TeamViewer logs (critical for troubleshooting installation issues)
                var teamViewerLogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TeamViewer");
                // Only the 32-bit Program Files location is checked; if the folder is absent, no
                // remote-support logs are added and nothing is logged.
                if (Directory.Exists(teamViewerLogDir))
                {
                    try
                    {
                        // Only top-level files to avoid large recordings directories
                        var tvLogs = Directory.GetFiles(teamViewerLogDir, "*.log", SearchOption.TopDirectoryOnly)
                                             .Concat(Directory.GetFiles(teamViewerLogDir, "*.LOG", SearchOption.TopDirectoryOnly))
                                             .Distinct()
                                             .ToList();
                        if (tvLogs.Count > 0)
                        {
                            logFiles.AddRange(tvLogs);
                            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Added {tvLogs.Count} TeamViewer log file(s)");
                        }
                    }
                    catch (Exception ex)
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Could not access TeamViewer logs: {ex.Message}");
                    }
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Total files to archive: {logFiles.Count}");

                // Create zip file name - use fixed session filename (same for both normal close and error scenarios)
                var zipFileName = GetOrCreateSessionZipFileName();
                var zipFilePath = Path.Combine(logDirectory, zipFileName);

                // Check if zip already exists (from a previous operation in this session)
                // Use "Update" mode if file exists to replace conflicting entries
                // Use "Create" mode if file doesn't exist
                ZipArchiveMode zipMode = File.Exists(zipFilePath) ? ZipArchiveMode.Update : ZipArchiveMode.Create;
                
                string action = zipMode == ZipArchiveMode.Update ? "Updating" : "Creating";
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] {action} zip file: {zipFilePath}");
                
                // The archive is written and flushed on dispose; the success log and returned path
                // come after, so a failure during the final write reaches the outer catch and
                // yields null.
                using (var zipArchive = ZipFile.Open(zipFilePath, zipMode))
                {
                    int addedCount = 0;
                    int replacedCount = 0;
                    bool isUpdateMode = zipMode == ZipArchiveMode.Update;
                    
                    foreach (var sourceFile in logFiles)
                    {
                        try
                        {
                            var fileName = Path.GetFileName(sourceFile);
                            // Create entry name - preserve TeamViewer folder structure
                            string entryName;
                            // Any source path containing "TeamViewer", in the directory or the
                            // file name, goes under the "TeamViewer/" entry prefix.
                            if (sourceFile.Contains("TeamViewer"))
                            {
                                entryName = "TeamViewer/" + fileName;
                            }
                            else
                            {
                                entryName = fileName;
                            }

                            // Check if entry already exists (for update mode)
                            bool entryExisted = false;
                            // In Create mode the archive starts empty, so no entry can already
                            // exist.
                            if (isUpdateMode)
                            {
                                var existingEntry = zipArchive.GetEntry(entryName);
                                if (existingEntry != null)
                                {
                                    // Log replacement in main log
                                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Replacing: {entryName}");
                                    // The old entry is deleted before the copy is attempted; if
                                    // the copy then fails, the archive loses that entry rather
                                    // than keeping the stale copy.
                                    existingEntry.Delete(); // Remove existing entry to allow replacement
                                    entryExisted = true;
                                    replacedCount++;
                                }
                                else
                                {
                                    // Log addition in main log
                                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Adding: {entryName}");
                                    addedCount++;
                                }
                            }
                            else
                            {
                                // Log addition in main log
                                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Adding: {entryName}");
                                addedCount++;
                            }

                            // Copy file to zip with retry logic for locked files
                            if (!TryCopyAndAddToZip(zipArchive, sourceFile, entryName))
                            {
                                // Adjust counter if file failed to add
                                if (entryExisted)
                                {
                                    replacedCount--;
                                }
                                else
                                {
                                    addedCount--;
                                }
                                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Failed to add: {entryName}");
                            }
                        }
                        catch (Exception ex)
                        {
                            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Failed to process {sourceFile}: {ex.Message}");
                        }
                    }
                    
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Zip operation complete - Added: {addedCount}, Updated: {replacedCount} files");
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "[LogZip] Successfully created zip archive: " + zipFilePath);
                // Returned even if every individual file failed to add; callers cannot tell an
                // empty or partial archive from a full one.
                return zipFilePath;
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "[LogZip] Failed to create log zip: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tries to copy and add a file to zip archive with retry logic for locked files
        /// </summary>
        private static bool TryCopyAndAddToZip(ZipArchive zipArchive, string sourceFile, string entryName)
        {
            const int maxRetries = 3;
            const int retryDelayMs = 500;

            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    // Open file with read sharing to avoid lock conflicts
                    using (var sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Create entry only once the source file is open
                        var entry = zipArchive.CreateEntry(entryName, CompressionLevel.Optimal);
                        using (var entryStream = entry.Open())
                        {
                            sourceStream.CopyTo(entryStream);
                        }
                    }
                    
                    return true; // Success
                }
                // Matched by the sharing-violation code (ERROR_SHARING_VIOLATION, 32) rather than
                // the message, which the display language translates.
                catch (IOException ioEx) when ((ioEx.HResult & 0xFFFF) == 32)
                {
                    // With 3 attempts and 500 ms between them, a locked file delays the whole zip
                    // by at most about one second.
                    if (attempt < maxRetries - 1)
                    {
                        // File locked, wait and retry
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] File locked, attempt {attempt + 1}/{maxRetries}. Waiting {retryDelayMs}ms before retry...");
                        System.Threading.Thread.Sleep(retryDelayMs);
                    }
                    else
                    {
                        // Final attempt failed
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Failed to add after {maxRetries} attempts: {ioEx.Message}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Other error, don't retry
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Failed to add file {sourceFile}: {ex.Message}");
                    return false;
                }
            }

            // Unreachable in practice, since the last attempt always returns from inside the loop;
            // kept so the compiler sees a return on every path.
            return false;
        }

        /// <summary>
        /// Creates a zip archive with all installation logs and updates if called multiple times
        /// This method handles the zip creation on normal application close
        /// </summary>
        /// <returns>Path to the created zip file, or null if creation failed</returns>
    public static string? CreateLogZipOnClose()
    {
        // Holds the same lock as the error path, so a close and an error cannot write the archive
        // at the same time.
        lock (_zipLock)
        {
            try
            {
                string? mainLogFilePath = ConnectBootstrapper.Model?.Engine?.StringVariables["WixBundleLog"];
                if (string.IsNullOrEmpty(mainLogFilePath))
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "[LogZip] WixBundleLog variable is not set");
                    return null;
                }

                if (_zipCreatedForSession && !string.IsNullOrEmpty(_currentSessionZipPath))
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Updating existing session zip on close: {_currentSessionZipPath}");
                }

                // Create or update the zip archive (will reuse existing session zip)
                string? zipPath = CreateLogZip(mainLogFilePath);
                if (!string.IsNullOrEmpty(zipPath))
                {
                    // Records the time and the created flag so an error report arriving within 5
                    // seconds reuses this archive instead of rebuilding it.
                    _currentSessionZipPath = zipPath;
                    _zipCreatedForSession = true;
                    _lastZipCreationTime = DateTime.Now;
                }
                return zipPath;
            }
            catch (Exception ex)
            {
                try
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"[LogZip] Error in CreateLogZipOnClose: {ex.Message}");
                }
                catch { }
                // On failure the last known path is returned, which may point to an older archive
                // or to a file that was never created.
                return _currentSessionZipPath;
            }
        }
    }

        /// <summary>
        /// Creates or updates a zip archive with all installation logs when an error occurs
        /// Uses the same session zip path as normal close to avoid creating multiple zips
        /// </summary>
        /// <returns>Path to the created zip file, or null if creation failed</returns>
        public static string? CreateLogZipOnError()
        {
            lock (_zipLock)
            {
                try
                {
                    // Prevent duplicate/rapid call creation
                    if (_isCreatingZip)
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Zip creation already in progress, skipping duplicate call");
                        return _currentSessionZipPath; // Return current path if already creating
                    }

                    // Check if enough time has passed since last zip creation (prevent rapid duplicates)
                    var secondsSinceLastCreation = (DateTime.Now - _lastZipCreationTime).TotalSeconds;
                    // Within 5 seconds of the last successful write the call is skipped, so logs
                    // written in that window are not captured by this call.
                    if (_zipCreatedForSession && secondsSinceLastCreation < MinSecondsBetweenZipCreation)
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Skipping zip creation - only {secondsSinceLastCreation:F1} seconds since last creation (minimum: {MinSecondsBetweenZipCreation}s)");
                        return _currentSessionZipPath; // Return existing path without creating duplicate
                    }

                    _isCreatingZip = true;
                    
                    string? mainLogFilePath = ConnectBootstrapper.Model?.Engine?.StringVariables["WixBundleLog"];
                    if (string.IsNullOrEmpty(mainLogFilePath))
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "[LogZip] WixBundleLog variable is not set");
                        // Returns null even when a session zip already exists; the finally block
                        // still clears _isCreatingZip.
                        return null;
                    }

                    // Check if we already created a zip for this session
                    // ALWAYS reuse the existing session zip (one zip per session)
                    // Both normal close and error scenarios will update the same zip file
                    if (_zipCreatedForSession && !string.IsNullOrEmpty(_currentSessionZipPath))
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Error occurred - updating existing session zip: {_currentSessionZipPath}");
                        
                        // Update the existing zip instead of creating a new one
                        string? updatedZipPath = CreateLogZip(mainLogFilePath);
                        if (!string.IsNullOrEmpty(updatedZipPath))
                        {
                            _currentSessionZipPath = updatedZipPath;
                            _lastZipCreationTime = DateTime.Now;
                        }
                        return _currentSessionZipPath;
                    }

                    // No zip created yet for this session - create it now
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "[LogZip] Error occurred - creating log zip");
                    string? zipPath = CreateLogZip(mainLogFilePath);
                    if (!string.IsNullOrEmpty(zipPath))
                    {
                        _currentSessionZipPath = zipPath;
                        _zipCreatedForSession = true;
                        _lastZipCreationTime = DateTime.Now;
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, $"[LogZip] Created error log zip: {zipPath}");
                    }
                    return zipPath;
                }
                catch (Exception ex)
                {
                    try
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"[LogZip] Error in CreateLogZipOnError: {ex.Message}");
                    }
                    catch { }
                    return _currentSessionZipPath;
                }
                finally
                {
                    _isCreatingZip = false;
                }
            }
        }
}
