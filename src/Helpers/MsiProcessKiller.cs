using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace ConnectBA.Helpers;

    /// <summary>
    /// Helper class for terminating competing MSI processes before installation
    /// </summary>
    public static class MsiProcessKiller
    {
        /// <summary>
        /// Terminates any existing MSI processes that could interfere with installation
        /// </summary>
        /// <param name="engine">Bootstrapper engine for logging</param>
        /// <param name="currentProcessId">Current process ID to avoid terminating ourselves</param>
        /// <returns>Number of processes terminated</returns>
        public static int TerminateCompetingMsiProcesses(Engine? engine, int? currentProcessId = null)
        {
            int terminatedCount = 0;
            
            try
            {
                // The PID parameter lets a caller protect a process other than the current one,
                // such as the engine host.
                var ourPid = currentProcessId ?? Process.GetCurrentProcess().Id;
                
                // Get the full process tree that we should never terminate
                var protectedPids = GetProcessTreeIds(ourPid);
                
                engine?.Log(LogLevel.Standard, $"MsiProcessKiller: Current process ID: {ourPid}, Protected PIDs: {string.Join(", ", protectedPids)}");
                
                // Get all msiexec.exe processes
                var msiProcesses = Process.GetProcessesByName("msiexec");
                
                if (msiProcesses.Length == 0)
                {
                    engine?.Log(LogLevel.Standard, "MsiProcessKiller: No msiexec.exe processes found");
                    return 0;
                }

                engine?.Log(LogLevel.Standard, $"MsiProcessKiller: Found {msiProcesses.Length} msiexec.exe processes");

                foreach (var msiProcess in msiProcesses)
                {
                    try
                    {
                        var processId = msiProcess.Id;
                        
                        // Skip protected processes - our current process and its parent tree
                        if (protectedPids.Contains(processId))
                        {
                            engine?.Log(LogLevel.Standard, $"MsiProcessKiller: Skipping protected process PID {processId}");
                            continue;
                        }

                        // Check if this is our installation process by checking command line
                        var commandLine = GetProcessCommandLine(processId);
                        if (!string.IsNullOrEmpty(commandLine))
                        {
                            // Skip if this is our installation process
                            if (commandLine.IndexOf("OblerelConnect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                commandLine.IndexOf("NotificationClient", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                engine?.Log(LogLevel.Standard, $"MsiProcessKiller: Skipping our installation process PID {processId}: {commandLine}");
                                continue;
                            }
                        }

                        // Terminate the competing MSI process
                        engine?.Log(LogLevel.Standard, $"MsiProcessKiller: Attempting to terminate PID {processId} - {commandLine}");
                        
                        // An empty command line, for example when WMI cannot read it, does not
                        // exempt the process; it is killed.
                        msiProcess.Kill();
                        
                        // Wait a moment for the process to exit
                        if (msiProcess.WaitForExit(5000)) // 5 second timeout
                        {
                            terminatedCount++;
                            engine?.Log(LogLevel.Standard, $"MsiProcessKiller: Successfully terminated PID {processId}");
                        }
                        else
                        {
                            engine?.Log(LogLevel.Error, $"MsiProcessKiller: Process PID {processId} did not exit within timeout");
                        }
                    }
                    catch (Exception ex)
                    {
                        // If reading Id itself throws here, the exception escapes this catch and
                        // reaches the outer catch, which ends the loop.
                        engine?.Log(LogLevel.Error, $"MsiProcessKiller: Failed to terminate process PID {msiProcess.Id}: {ex.Message}");
                    }
                    finally
                    {
                        // Every Process object is disposed, including those that were skipped.
                        msiProcess.Dispose();
                    }
                }

                engine?.Log(LogLevel.Standard, $"MsiProcessKiller: Terminated {terminatedCount} competing MSI processes");
            }
            catch (Exception ex)
            {
                engine?.Log(LogLevel.Error, $"MsiProcessKiller: Error terminating MSI processes: {ex.Message}");
            }

            return terminatedCount;
        }

        /// <summary>
        /// Checks if there are any competing MSI processes currently running
        /// </summary>
        /// <param name="currentProcessId">Current process ID to avoid checking ourselves</param>
        /// <returns>True if competing MSI processes are found</returns>
        public static bool IsCompetingMsiRunning(int? currentProcessId = null)
        {
            try
            {
                var ourPid = currentProcessId ?? Process.GetCurrentProcess().Id;
                var protectedPids = GetProcessTreeIds(ourPid);
                
                var msiProcesses = Process.GetProcessesByName("msiexec");
                
                foreach (var msiProcess in msiProcesses)
                {
                    try
                    {
                        if (!protectedPids.Contains(msiProcess.Id))
                        {
                            var commandLine = GetProcessCommandLine(msiProcess.Id);
                            // Uses the same exemption rules as the termination path, so this
                            // returns true exactly when that path would try to kill something.
                            if (string.IsNullOrEmpty(commandLine) || 
                                (commandLine.IndexOf("OblerelConnect", StringComparison.OrdinalIgnoreCase) < 0 && 
                                 commandLine.IndexOf("NotificationClient", StringComparison.OrdinalIgnoreCase) < 0))
                            {
                                // Found a potentially competing MSI process; the finally below
                                // disposes this one, the rest are disposed here
                                foreach (var other in msiProcesses) other.Dispose();
                                return true;
                            }
                        }
                    }
                    finally
                    {
                        msiProcess.Dispose();
                    }
                }
            }
            catch
            {
                // If we can't determine, assume none are running
                return false;
            }
            
            return false;
        }
        
        /// <summary>
        /// Gets the process ID and all parent process IDs in the process tree
        /// </summary>
        /// <param name="processId">The process ID to start from</param>
        /// <returns>A set of process IDs in the tree (including the starting process and all parents up to root)</returns>
        private static HashSet<int> GetProcessTreeIds(int processId)
        {
            var processIds = new HashSet<int> { processId };
            
            try
            {
                // Walk up the parent chain to get all ancestor processes
                int currentPid = processId;
                while (currentPid > 0)
                {
                    int parentPid = GetParentProcessId(currentPid);
                    
                    // Stop if we've reached the root (PID 0 or same PID) or hit a cycle
                    if (parentPid <= 0 || parentPid == currentPid || processIds.Contains(parentPid))
                        break;
                    
                    processIds.Add(parentPid);
                    currentPid = parentPid;
                }
            }
            catch
            {
                // If we can't walk up, just return what we have
            }
            
            return processIds;
        }
        
        /// <summary>
        /// Gets the parent process ID for a given process
        /// </summary>
        /// <param name="processId">The process ID to query</param>
        /// <returns>The parent process ID, or 0 if not found</returns>
        private static int GetParentProcessId(int processId)
        {
            try
            {
                // Each call runs a separate WMI query, so walking a deep tree costs one query per
                // ancestor.
                using var searcher = new System.Management.ManagementObjectSearcher($"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {processId}");
                var process = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                if (process != null)
                {
                    return Convert.ToInt32(process["ParentProcessId"]);
                }
            }
            catch
            {
                // If we can't get parent info
            }
            
            // 0 doubles as "not found" and as the end of the chain, which stops the walk above.
            return 0;
        }

        /// <summary>
        /// Gets the command line of a process (simplified version)
        /// </summary>
        /// <param name="processId">Process ID to query</param>
        /// <returns>Command line string or empty if not available</returns>
        private static string GetProcessCommandLine(int processId)
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {processId}");
                var process = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                if (process != null)
                {
                    // WMI gives a null CommandLine for processes whose details are not readable,
                    // for example those owned by another user without elevation; that comes back
                    // as empty.
                    return process["CommandLine"]?.ToString() ?? string.Empty;
                }
            }
            catch
            {
                // If we can't get command line info, that's okay
            }
            
            return string.Empty;
        }
    }
