/*
 * Runs the installer's pre-install checks and turns their outcomes into log text, booleans and a
 * result object. The network checks call the enrollment server, the IoT hub URL it returns and an
 * external server reachability helper; each either returns false or rethrows
 * OperationCanceledException when its token is cancelled. The permission checks probe HKLM, the
 * service control manager and the current token's Administrator role, while CheckAdminAccess runs
 * an elevated helper executable and parses the comma-separated file it writes. Host check results
 * become a fixed-width text table through per-column formatters. Proxy credentials are tested
 * against the update server, and on failure the proxy dialog is shown on the UI dispatcher. The
 * reset, cancel and refresh helpers keep the status flags, the check cancellation source and the
 * run-check button state consistent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Connect.Utils;
using ConnectBA.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using CommandManager = System.Windows.Input.CommandManager;
using Cursor = System.Windows.Input.Cursor;
using Mouse = System.Windows.Input.Mouse;

namespace ConnectBA
{
    public partial class InstallationViewModel : PropertyNotifyBase, IDisposable
    {
        public string PreviousVersionBundleId { get; set; }

        /// <summary>
        /// Formats the connectivity check results into an ASCII table for easy readability
        /// </summary>
        /// <param name="results">List of host check results</param>
        /// <returns>Formatted table string</returns>
        private string FormatConnectivityResultsTable(
            List<ConnectBA.NetworkChecker.Models.HostCheckResult> results)
        {
            // An empty or null list yields a plain message instead of a header with no rows, so
            // callers can log the return value unconditionally.
            if (results == null || results.Count == 0)
            {
                return "No results to display.";
            }

            var sb = new System.Text.StringBuilder();

            // Calculate column widths
            var hostCol = "Host Endpoint".Length;
            // Every width starts at its header length, so a column is never narrower than its
            // title even if all cell values are shorter.
            var ipCol = "IP (Method)".Length;
            var fwCol = "Firewall".Length;
            var sslCol = "SSL Check".Length;
            var connCol = "Connection Check".Length;
            var resultCol = "Result".Length;

            // Pre-calculate all formatted rows and maximum widths
            var formattedRows = new List<FormattedRow>();

            foreach (var r in results)
            {
                // The port is always shown as 443 in this column, whatever port the check itself
                // used.
                var hostStr = r.Host + ":443";
                var ipStr = r.Actual.IP + " (" + (r.Actual.DnsResolutionMethod ?? "Direct") + ")";
                // Only the exact string "CONN OK" counts as a firewall pass; any other value,
                // including null, prints "[FAIL]".
                var fwStr = (r.Actual.Network == "CONN OK") ? "[OK]" : "[FAIL]";

                // Format with Exp= Act= prefixes
                var sslStr = FormatExpectedActualColumn(r.Expected.SSL, r.Actual.SSL, null);
                // Only the connection column passes the expected fail code, so the SSL column
                // never gets the "(code)" suffix.
                var connStr = FormatExpectedActualColumn(r.Expected.Connection, r.Actual.Connection, r.Expected.ExpectedFailCode);

                // Format Result column to short version with reason
                var resStr = FormatDetailedResult(r);

                // Rows are formatted once and kept, because the final widths are known only after
                // every row has been measured.
                formattedRows.Add(new FormattedRow
                {
                    Host = hostStr,
                    Ip = ipStr,
                    Firewall = fwStr,
                    Ssl = sslStr,
                    Connection = connStr,
                    Result = resStr
                });

                // Update maximum widths to accommodate all content
                hostCol = Math.Max(hostCol, hostStr.Length);
                // Widths grow to the longest cell, so the later PadRight calls never need to
                // truncate.
                ipCol = Math.Max(ipCol, ipStr.Length);
                fwCol = Math.Max(fwCol, fwStr.Length);
                sslCol = Math.Max(sslCol, sslStr.Length);
                connCol = Math.Max(connCol, connStr.Length);
                resultCol = Math.Max(resultCol, resStr.Length);
            }

            // Add padding to column widths for better readability
            hostCol += 2;
            // Two spaces of padding per column keep adjacent cells apart. Example: "Connection
            // Check" and "[Exp=OK, Act=OK]" are both 16 characters, giving a column width of 18.
            ipCol += 2;
            fwCol += 2;
            sslCol += 2;
            connCol += 2;
            resultCol += 2;

            // Build header row
            sb.AppendLine("Host Endpoint".PadRight(hostCol) +
                         "IP (Method)".PadRight(ipCol) +
                         "Firewall".PadRight(fwCol) +
                         "SSL Check".PadRight(sslCol) +
                         "Connection Check".PadRight(connCol) +
                         "Result".PadRight(resultCol));

            // Calculate total width for separator
            var totalWidth = hostCol + ipCol + fwCol + sslCol + connCol + resultCol;
            // The separator spans the sum of all padded widths, so it lines up with the full
            // header row.
            sb.AppendLine(new string('-', totalWidth));

            // Add data rows
            foreach (var row in formattedRows)
            {
                // PadRight only adds spaces to reach the column width; a cell at the maximum width
                // still ends with the two padding spaces.
                sb.AppendLine(row.Host.PadRight(hostCol) +
                             row.Ip.PadRight(ipCol) +
                             row.Firewall.PadRight(fwCol) +
                             row.Ssl.PadRight(sslCol) +
                             row.Connection.PadRight(connCol) +
                             row.Result.PadRight(resultCol));
            }

            // Add closing separator line
            sb.AppendLine(new string('-', totalWidth));

            // Returns the header, a separator, one line per result and a closing separator, each
            // terminated by a newline.
            return sb.ToString();
        }

        /// <summary>
        /// Formats a column showing Expected vs Actual values with full descriptive names
        /// </summary>
        private string FormatExpectedActualColumn(string expected, string actual, string expectedFailCode)
        {
            // "N/A" on either side hides the comparison entirely, because a value that was not
            // applicable on one side cannot be meaningfully compared.
            if (expected == "N/A" || actual == "N/A")
            {
                return "[N/A]";
            }
            // Always show expected value for traceability
            var expectedDisplay = expected;
            // The fail code is appended only for ANY-FAIL expectations. For example, expected
            // "ANY-FAIL", code "E1" and actual "REFUSED" render as "[Exp=ANY-FAIL (E1),
            // Act=REFUSED]".
            if (expected == "ANY-FAIL" && !string.IsNullOrEmpty(expectedFailCode))
            {
                expectedDisplay = expected + " (" + expectedFailCode + ")";
            }
            // Other values are shown verbatim, including comma-separated expectation lists.
            return "[Exp=" + expectedDisplay + ", Act=" + actual + "]";
        }

        /// <summary>
        /// Builds the short Result cell. A Status of "OK" passes outright; otherwise the cell names
        /// which of firewall, SSL or connection disagreed with its expectation.
        /// </summary>
        private string FormatDetailedResult(
            ConnectBA.NetworkChecker.Models.HostCheckResult result)
        {
            // Status is trusted as the overall verdict: the individual expected and actual fields
            // are not re-checked when it reads "OK".
            if (result.Status == "OK")
            {
                return "[PASS]";
            }

            // Collects the names of the mismatched checks in a fixed order: Firewall alone, or SSL
            // then Connection.
            var failures = new List<string>();

            // Check Firewall/Network - split expected by comma
            var expectedNetwork = result.Expected.Network?.Split(',').Select(s => s.Trim()).ToArray() ?? new string[0];
            // Expected values are comma-separated alternatives, trimmed and compared exactly and
            // case-sensitively. A null expectation becomes an empty list that never matches. A
            // firewall mismatch skips the SSL and connection comparisons, because those later
            // stages depend on reaching the host.
            if (!expectedNetwork.Contains(result.Actual.Network))
            {
                failures.Add("Firewall");
            }
            else
            {
                // Check SSL - split expected by comma
                var expectedSSL = result.Expected.SSL?.Split(',').Select(s => s.Trim()).ToArray() ?? new string[0];
                // Example: an expected SSL value of "OK, N/A" splits into "OK" and "N/A", so an
                // actual value of "N/A" matches.
                var sslMatch = expectedSSL.Contains(result.Actual.SSL);

                // Check Connection - handle ANY-FAIL and comma-separated
                bool connMatch = false;
                if (result.Expected.Connection == "ANY-FAIL")
                {
                    // ANY-FAIL matches every actual connection value except "OK", including null.
                    connMatch = (result.Actual.Connection != "OK");
                }
                else
                {
                    // Same split-and-trim rule as for the network and SSL fields.
                    var expectedConn = result.Expected.Connection?.Split(',').Select(s => s.Trim()).ToArray() ?? new string[0];
                    connMatch = expectedConn.Contains(result.Actual.Connection);
                }

                if (!sslMatch)
                {
                    failures.Add("SSL");
                }
                if (!connMatch)
                {
                    failures.Add("Connection");
                }
            }

            // If Status is not "OK" but every field matched, no reason can be named and the cell
            // reads "[FAIL-Unknown]".
            var reason = failures.Count > 0 ? String.Join(",", failures) : "Unknown";
            return "[FAIL-" + reason + "]";
        }

        private string FormatResultColumn(string actual, string expected)
        {
            if (actual == expected)
            {
                return "[OK]";
            }
            if (actual == "N/A")
            {
                return "[N/A]";
            }

            // Truncate long actual values for readability
            var display = (actual.Length > 26) ? actual.Substring(0, 23) + "..." : actual;
            return string.Format("[{0,-26} ]", display);
        }

        /// <summary>
        /// Execute operation with exponential backoff retry for transient network failures
        /// </summary>
        private async Task<T> ExecuteWithRetryAsync<T>(
            Func<Task<T>> operation,
            int maxRetries = 2,
            int baseDelayMs = 1000,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Makes maxRetries + 1 attempts; the defaults give three attempts in total.
            for (var attempt = 1; attempt <= (maxRetries + 1); attempt++)
            {
                try
                {
                    // A successful attempt returns immediately, so no delay follows the last try.
                    return await operation();
                }
                catch (Exception ex)
                {
                    // Only failures classified as transient are retried. Anything else is rethrown
                    // at once with its original stack, because of the bare throw.
                    var isRetriable = IsRetriableException(ex);
                    // Don't retry on final attempt or non-retriable errors
                    if ((attempt == (maxRetries + 1)) || !isRetriable)
                    {
                        throw;
                    }

                    // Calculate exponential backoff with jitter
                    var jitter = new Random().Next(0, 100);
                    // The delay doubles with each attempt. With the defaults, the first failure
                    // waits 1000 to 1099 ms and the second 2000 to 2099 ms; the third failure is
                    // rethrown.
                    var delay = (baseDelayMs * System.Math.Pow(2, attempt - 1)) + jitter;

                    ConnectBootstrapper.Model?.Engine?.Log(
                        LogLevel.Standard,
                        $"Attempt {attempt} failed with {ex.GetType().Name}: {ex.Message}. Retrying in {delay}ms...");

                    // Cancelling the token during the wait makes Task.Delay throw, and that
                    // exception leaves the method instead of triggering another attempt.
                    await Task.Delay((int)delay, cancellationToken);
                }
            }

            // On every path the loop either returns or rethrows. This line is reached only when
            // maxRetries is below zero, because the loop body then never runs.
            throw new InvalidOperationException("Should not reach here");
        }

        /// <summary>
        /// Check if exception is retriable (transient network failure)
        /// </summary>
        private bool IsRetriableException(Exception ex)
        {
            var webEx = ex as WebException;
            // HttpRequestException, TaskCanceledException (which HttpClient also raises for
            // timeouts) and TimeoutException always count as transient. A WebException counts only
            // when its status passes the status test below.
            return (ex is HttpRequestException || ex is TaskCanceledException || ex is TimeoutException || (webEx != null) && (IsRetriableWebException(webEx)));
        }

        /// <summary>
        /// Check if WebException is retriable based on status
        /// </summary>
        private bool IsRetriableWebException(WebException webEx)
        {
            // Only these six transport-level statuses are retried. Statuses such as ProtocolError,
            // where the server did answer, are not.
            return (webEx.Status == WebExceptionStatus.Timeout || webEx.Status == WebExceptionStatus.ConnectFailure || webEx.Status == WebExceptionStatus.NameResolutionFailure || webEx.Status == WebExceptionStatus.ReceiveFailure || webEx.Status == WebExceptionStatus.SendFailure || webEx.Status == WebExceptionStatus.PipelineFailure);
        }

        ///  <summary>
        ///  Checks if the iot hub url returned by the enrollment server can be accessed
        ///  </summary>
        ///  <returns></returns>
        private async Task<bool> CheckIotHubAccessAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Returns true when the hub host answers at all. Returns false on a missing URL, a
            // request failure, its own timeout or an unexpected error, and rethrows only when the
            // caller's token was cancelled.
            ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Starting IOThub access Check");

            // Refreshes _enrollmentServer before it is used to build the request URL below.
            SetEnrollmentServerVariables();

            try
            {
                // Get the IoT Hub URL
                var result = await Enrollment.GetEnrollmentServer<IoTHubReply>(_enrollmentServer + "/enrollments/iothubUrl");

                // Check cancellation before proceeding
                if (cancellationToken.IsCancellationRequested)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "IOThub access Check cancelled");
                    return false;
                }

                // A reply without a usable URL is treated as no access, because there is nothing
                // to probe.
                if (result == null || (string.IsNullOrWhiteSpace(result.IoTHubUrl)))
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "IOThub access Check failed: No URL found");
                    return false;
                }

                // Use proxy-aware HTTP client with timeout
                using (
                    var httpClient = ProxyFramework.Helpers.ProxyHelper.CreateHttpClientWithSavedProxy())
                {
                    // Bounds the probe to 10 seconds; the resulting timeout surfaces as a
                    // TaskCanceledException, handled below.
                    httpClient.Timeout = TimeSpan.FromSeconds(10);

                    var response = await httpClient.GetAsync(result.IoTHubUrl, cancellationToken);

                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "completed IOThub access Check");

                    // Consider 2xx and 4xx responses as successful connectivity
                    // (even if specific endpoint isn't available, we can reach the host)
                    var statusCode = (int)response.StatusCode;
                    // 2xx and 4xx count as reachable, while 1xx, 3xx and 5xx do not. Example: 404
                    // returns true, but 301 and 503 return false.
                    return (statusCode >= 200 && statusCode <= 299) || (statusCode >= 400 && !(statusCode > 499));
                }
            }
            catch (HttpRequestException)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "IOThub access check failed due to request exception");
                return false;
            }
            catch (TaskCanceledException)
            {
                // Request was cancelled
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "IOThub access check task was canceled");
                // HttpClient reports its own 10-second timeout as TaskCanceledException as well;
                // with no cancellation requested that is a slow host, so the check is false.
                if (!cancellationToken.IsCancellationRequested)
                    return false;
                // Converted so that callers see an OperationCanceledException tied to their own
                // token for genuine cancellation.
                throw new OperationCanceledException(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Let cancellation propagate upward
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "IOThub access check operation was canceled");
                // The bare throw keeps the original exception and stack for callers that handle
                // cancellation.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and reported as no access rather than propagated.
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Unexpected error: " + ex.Message);
                return false;
            }
        }

        ///  <summary>
        ///  Checks if the TeamViewer server is reachable
        ///  </summary>
        ///  <returns></returns>
        private async Task<bool> CheckTeamViewerIsAccessibleAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Returns the helper's verdict, false on any failure except cancellation, which is
            // rethrown.
            try
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "CheckTeamViewerAsync: Calling IsTeamViewerServerReachableAsync");
                // The argument 40 is passed through to the reachability helper unchanged, and the
                // helper receives no cancellation token.
                var checkTask = ConnectBA.TeamViewerUtil.TvUtil.IsTeamViewerServerReachableAsync(40);
                // The infinite delay finishes only when the token is cancelled, so WhenAny returns
                // the check task unless cancellation comes first. With a default token the wait
                // lasts as long as the check itself.
                if ((await Task.WhenAny(checkTask, Task.Delay(-1, cancellationToken))) != checkTask)
                {
                    // Cancellation is raised here because the helper cannot observe the token
                    // itself.
                    throw new OperationCanceledException(cancellationToken);
                }
                // The check task has already completed here, so this await only unwraps its result
                // or rethrows its exception.
                var result = await checkTask;
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, string.Format("CheckTeamViewerAsync: Completed with result = {0}", result));
                return (result);
            }
            catch (OperationCanceledException)
            {
                // Let cancellation propagate upward
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "TeamViewer accessibility check was canceled");
                throw;
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, string.Format("CheckTeamViewerAsync: Failed with exception: {0}", ex));
                return false;
            }
        }

        /// <summary>
        /// Treats a 2xx reply from the enrollment server's iothubUrl endpoint as proof that the
        /// domain is reachable. Cancellation propagates as an exception; every other failure yields
        /// false.
        /// </summary>
        private async Task<bool> CheckOblerelDomainIsAccessibleAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose,
                "Starting Oblerel domain accessibility check",
                "Connectivity");
            // Refreshes _enrollmentServer before it is used to build the request URL below.
            SetEnrollmentServerVariables();
            try
            {
                var httpTask = Enrollment.GetEnrollmentServer(_enrollmentServer + "/enrollments/iothubUrl");
                // The same race against an infinite, token-bound delay as in the reachability
                // check, because the enrollment call takes no token.
                if ((await Task.WhenAny(httpTask, Task.Delay(-1, cancellationToken))) != httpTask)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                var response = await httpTask;
                // Only status codes 200 through 299 count; here, unlike the hub probe, a 4xx reply
                // means no access.
                var isSuccessStatus = ((((int)response.StatusCode >= 200 && !((int)response.StatusCode > 299))));
                // Only the method, an endpoint label and the status code are logged, not the full
                // URL.
                ConnectBA.Logging.SecureLogger.LogApiCall(
                    LogLevel.Verbose,
                    "GET",
                    "iothubUrl endpoint",
                    (int)response.StatusCode,
                    "Connectivity");
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, string.Format(
                    "Oblerel domain accessibility check completed: {0}",
                    isSuccessStatus),
                    "Connectivity");
                return (isSuccessStatus);
            }
            catch (OperationCanceledException)
            {
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose,
                    "Domain accessibility check was canceled", "Connectivity");
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are logged with the exception and reported as no access.
                ConnectBA.Logging.SecureLogger.LogException(LogLevel.Error, ex, "Connectivity",
                    "Oblerel domain accessibility check failed");
                return false;
            }
        }


        /// <summary>
        /// Reports false instead of throwing when the token is cancelled before or after the probe,
        /// so callers cannot tell cancellation from denied access by the return value.
        /// </summary>
        private async Task<bool> CheckRegistryWriteAccess(CancellationToken cancellationToken = default(CancellationToken))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // The core check performs no awaits, so it runs to completion synchronously on the
            // calling thread before this await resumes.
            var writeAccessGranted = await RunRegistryWriteCheckCore();

            // A cancellation that arrives during the probe discards its result and skips the log
            // line.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            ConnectBA.Logging.SecureLogger.Log(
                writeAccessGranted ? LogLevel.Verbose : LogLevel.Error,
                "Registry write access check result: " + (writeAccessGranted ? "Success" : "Failure"),
                "Connectivity");
            return (writeAccessGranted);
        }

        /// <summary>
        /// Core registry write check logic. Tests permission using HKLM\SOFTWARE\CheckReg key,
        /// which matches the elevated OblerelAdminCheck.exe test.
        /// </summary>
        private async Task<bool> RunRegistryWriteCheckCore()
        {
            // Writes under the machine-wide SOFTWARE hive, so success needs an elevated or
            // otherwise permitted token.
            var testKeyPath = "SOFTWARE\\CheckReg";
            ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose,
                "[Connectivity] Testing registry write access to HKLM\\" + testKeyPath, "Connectivity");
            try
            {
                // CreateSubKey opens the key for writing if it already exists, or creates it if
                // not.
                using (var testKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(testKeyPath))
                {
                    // A null key is reported as a failure.
                    if (testKey == null)
                    {
                        ConnectBA.Logging.SecureLogger.Log(LogLevel.Error,
                            "Failed to create registry test key", "Connectivity");
                        return false;
                    }
                    else
                    {
                        var testValueName = "WriteAccessTest";
                        // Setting and then removing a value proves write access, not just the
                        // ability to open the key.
                        testKey.SetValue(testValueName, "test");
                        testKey.DeleteValue(testValueName);
                        testKey.Close();
                    }
                }
                // The whole CheckReg key is removed afterwards, including one that existed before
                // the check.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(testKeyPath);
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose,
                    "[Connectivity] Registry write access to HKLM\\" + testKeyPath + " succeeded", "Connectivity");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as a denied access or a security error, means no write
                // access; the message is logged and the method returns false.
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Error,
                    "[Connectivity] FAILED: Cannot write to HKLM\\" + testKeyPath + " - " + ex.Message, "Connectivity");
                return false;
            }
        }

        /// <summary>
        /// Checks only whether the current token is in the Administrator role. Cancellation before
        /// the work starts surfaces as an exception from the await, not as false.
        /// </summary>
        public async Task<bool> CanInstallInstallerAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // With UAC on, an unelevated admin token usually reports false.
            var isAdministrator = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The identity is disposed once the role test is done.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }, cancellationToken);
            ConnectBootstrapper.Model?.Engine?.Log(isAdministrator ? LogLevel.Verbose : LogLevel.Error, "Installer access check result: " + (isAdministrator ? "Success" : "Failure"));
            return (isAdministrator);
        }

        /// <summary>
        /// Static because it uses only the platform service API and the shared logger, not instance
        /// state.
        /// </summary>
        public static async Task<bool> CanInstallServiceAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var serviceInstallationAccessGranted = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A zero handle means the request was refused, and it is reported as no
                // service-install access.
                var scManagerHandle = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);
                if (scManagerHandle == IntPtr.Zero)
                {
                    return false;
                }
                // The handle is closed at once, because only whether the create-service access was
                // granted matters.
                CloseServiceHandle(scManagerHandle);
                return true;
            }, cancellationToken);
            ConnectBootstrapper.Model?.Engine?.Log(serviceInstallationAccessGranted ? LogLevel.Verbose : LogLevel.Error, "Service install access check result: " + (serviceInstallationAccessGranted ? "Success" : "Failure"));
            return (serviceInstallationAccessGranted);
        }

        /// <summary>
        /// Runs the OblerelAdminCheck.exe helper executable to perform admin access checks.
        /// </summary>
        /// <returns>AdminAccessResult with all check results</returns>
        public AdminAccessResult CheckAdminAccess()
        {
            // Returned unchanged on any early exit, error or missing result file, so callers
            // receive the object's initial values in those cases.
            var result = new AdminAccessResult();

            // Generate a unique temp file path for result communication
            var tempPath = Path.GetTempPath();
            var resultFileName = "AdminAccessCheck_";
            string resultFile;
            // Use a Guid for uniqueness
            var guid = Guid.NewGuid();
            // The "N" format gives 32 hex digits without hyphens, so each run gets its own result
            // file in the user's temp folder.
            resultFile = Path.Combine(tempPath, resultFileName + guid.ToString("N") + ".txt");

            try
            {
                // OblerelAdminCheck.exe is expected next to ConnectBA.exe in the BA directory.
                var adminCheckPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "OblerelAdminCheck.exe");

                // Without the helper executable no checks run, and the result keeps its initial
                // values.
                if (!File.Exists(adminCheckPath))
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "OblerelAdminCheck.exe not found at: " + adminCheckPath);
                    return result;
                }

                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "Starting admin access check using: " + adminCheckPath);

                // The path is quoted so that a temp folder containing spaces reaches the helper as
                // a single argument.
                var startInfo = new ProcessStartInfo(adminCheckPath, "\"" + resultFile + "\"");
                // The "runas" verb triggers the UAC elevation prompt and works only through shell
                // execute, which is why UseShellExecute is true.
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // Declining the elevation prompt makes Process.Start throw Win32Exception, which
                // the first catch logs.
                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Failed to start elevated OblerelAdminCheck.exe for admin access check.");
                        return result;
                    }
                    else if (!process.WaitForExit(20000)) // 20 second timeout
                    {
                        try
                        {
                            // Kill can fail if the process exits in the meantime; that failure is
                            // ignored because the timeout path returns anyway.
                            process.Kill();
                        }
                        catch
                        {
                        }

                        ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Elevated admin access check timed out.");
                        return result;
                    }
                }

                // Read the CSV result file
                if (File.Exists(resultFile))
                {
                    // The helper's exit code is not read; the outcome comes only from the file it
                    // wrote.
                    var csvContent = File.ReadAllText(resultFile).Trim();
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Verbose, "[Admin Check] Raw CSV result: '" + csvContent + "' (format: reg,svc,file,hklmProxy,hkcuProxy where 0=success, 1=failure)");

                    // Splitting on commas and line breaks, with empty entries removed, tolerates a
                    // trailing newline or blank fields.
                    var parts = csvContent.Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    // Parse: 0=success, 1=failure
                    var registryResult = (parts.Length != 0 && parts[0] == "0");
                    var serviceResult = (parts.Length > 1 && parts[1] == "0");
                    var fileResult = (parts.Length > 2 && parts[2] == "0");
                    var hklmProxyResult = (parts.Length > 3 && parts[3] == "0");
                    var hkcuProxyResult = (parts.Length > 4 && parts[4] == "0");

                    // Log individual permission results with specific HKLM\SOFTWARE\CheckReg path
                    ConnectBootstrapper.Model?.Engine?.Log(registryResult ? LogLevel.Verbose : LogLevel.Error, "[Admin Check] HKLM\\SOFTWARE\\CheckReg write access: " + (registryResult ? "SUCCESS" : "FAILED - Cannot create/write to HKLM\\SOFTWARE registry hive"));
                    ConnectBootstrapper.Model?.Engine?.Log(serviceResult ? LogLevel.Verbose : LogLevel.Error, "[Admin Check] Service creation access: " + (serviceResult ? "SUCCESS" : "FAILED - Cannot create Windows services (requires Administrator)"));
                    ConnectBootstrapper.Model?.Engine?.Log(fileResult ? LogLevel.Verbose : LogLevel.Error, "[Admin Check] Program Files write access: " + (fileResult ? "SUCCESS" : "FAILED - Cannot write to Program Files directory"));
                    ConnectBootstrapper.Model?.Engine?.Log(hklmProxyResult ? LogLevel.Verbose : LogLevel.Error, "[Admin Check] HKLM\\SOFTWARE\\OblerelConnect\\ProxySettings write access: " + (hklmProxyResult ? "SUCCESS" : "FAILED - Services won't read proxy from HKLM (MSI fallback available)"));
                    ConnectBootstrapper.Model?.Engine?.Log(hkcuProxyResult ? LogLevel.Verbose : LogLevel.Error, "[Admin Check] HKCU\\SOFTWARE\\OblerelConnect\\ProxySettings write access: " + (hkcuProxyResult ? "SUCCESS" : "FAILED - BA cannot save proxy settings to user registry"));

                    // The fields are assigned only after a result file was read; otherwise the
                    // initial values remain.
                    result.RegistryWriteSuccess = registryResult;
                    result.ServiceInstallSuccess = serviceResult;
                    result.SoftwareInstallSuccess = fileResult;
                    result.HKLMProxyAccessSuccess = hklmProxyResult;
                    result.HKCUProxyAccessSuccess = hkcuProxyResult;
                }
                else
                {
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Admin check temp file not found: " + resultFile);
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // This is also the path taken when the user cancels the UAC prompt.
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Admin access check elevation failed or cancelled: " + ex.Message);
            }
            catch (Exception ex)
            {
                ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Unexpected error during admin access check: " + ex.Message);
            }
            finally
            {
                // Clean up temp file
                try
                {
                    // The temp file is removed on every path, and delete errors are ignored, so
                    // cleanup never masks the result.
                    if (File.Exists(resultFile))
                        File.Delete(resultFile);
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Sets all eight connectivity and permission flags to false inside the scope returned by
        /// SuppressPropertyChanges, which ends with the using block.
        /// </summary>
        private void ResetConnectivityCheckResults()
        {
            using (SuppressPropertyChanges())
            {
                IotHubConnectivityStatus = false;
                TeamViewerConnectivityStatus = false;
                OblerelDomainConnectivityStatus = false;
                RegistryWriteAccessStatus = false;
                ServiceInstallationAccessStatus = false;
                AppInstallStatus = false;
                AllConnectivityChecksPassed = false;
                IsInstallerNeededRunAsAdmin = false;
            }

        }

        private void RefreshRunCheckButtonState()
        {
            // The check can start only when a country is selected and no check is running.
            IsRunCheckEnabled = SelectedCountry != null && !IsConnectivityCheckInProgress;
            // Makes WPF re-query the CanExecute state of its commands, so buttons bound to them
            // reflect the new flag without waiting for user input.
            CommandManager.InvalidateRequerySuggested();

        }

        private void CancelConnectivityCheckIfRunning()
        {
            // Cancel any running check and allow new check to proceed
            try
            {
                // Cancel, then Dispose, then clear the field, so later code sees no live source; a
                // null source simply skips the first two calls.
                _connectivityCheckCts?.Cancel();
                _connectivityCheckCts?.Dispose();
                _connectivityCheckCts = null;

            }
            catch
            {
                // Ignore cancellation errors
            }


            // The flag is cleared before the refresh, because the refresh reads it to decide
            // whether the button is enabled.
            IsConnectivityCheckInProgress = false;
            RefreshRunCheckButtonState();
        }

        /// <summary>
        /// Checks if a WebException is due to proxy authentication failure (HTTP 407).
        /// </summary>
        private bool IsProxyAuthError(WebException ex)
        {
            // A WebException without an HTTP response, such as a DNS failure, has no status code
            // and yields false.
            var response = ex.Response as HttpWebResponse;
            return (response != null) && (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired);
        }

        /// <summary>
        /// Validates proxy credentials before an operation.
        /// </summary>
        /// <returns>True if credentials are valid or user successfully re-authenticated. False if cancelled.</returns>
        private async Task<bool> ValidateProxyCredentialsForOperationAsync()
        {
            string testHost;
            ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, "Validating proxy credentials before operation", "Proxy");

            // Check if there's a saved proxy configuration
            var proxySettings = ProxyFramework.Helpers.ProxyHelper.GetSavedProxySettings();
            // Only Manual or PAC proxies with a non-empty address are tested; any other
            // configuration passes immediately.
            if (((proxySettings == null) || ((!(proxySettings.ProxyType == ProxyFramework.Models.ProxyType.Manual) && !(proxySettings.ProxyType == ProxyFramework.Models.ProxyType.PAC)) || (string.IsNullOrWhiteSpace(proxySettings.ProxyAddress)))))
            {
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, "No proxy configured, skipping validation", "Proxy");
                return (true);
            }

            ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, string.Format(
                "Testing proxy for {0}:{1}",
                proxySettings.ProxyAddress, proxySettings.Port), "Proxy");

            var proxyNeedsAuth = false;

            // Test with actual Connect server: may fail if Connect server is not reachable.
            try
            {
                // The test goes through the real update server, so an unreachable server can also
                // end up on the dialog path.
                testHost = ApiUris.GetUpdateServerUri();

                // Run on background thread to avoid UI thread deadlock
                proxyNeedsAuth = await Task.Run(() => ConnectBA.NetworkChecker.Service.NetworkTester.TestProxyNeedsAuthentication(testHost, msg =>
                {
                    ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, msg, "Proxy");
                }, proxySettings.ProxyAddress, proxySettings.Port, proxySettings.Username, proxySettings.Password));
            }
            catch (Exception ex)
            {
                ConnectBA.Logging.SecureLogger.LogException(LogLevel.Error, ex, "Proxy", "Failed to validate proxy credentials: " + ex.Message);
                // Any failure of the test itself is treated as needing authentication, so the user
                // is shown the dialog.
                proxyNeedsAuth = true;
            }

            if (proxyNeedsAuth)
            {
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Error, "Proxy credentials appear invalid (HTTP 407). Showing proxy configuration dialog.", "Proxy");

                // The window is captured before dispatching, so the dialog can be given it as
                // owner.
                MainView parentWindow = ConnectBootstrapper.View;

                var settingsChanged = false;
                // The dialog has to run on the UI dispatcher thread; settingsChanged is set inside
                // the callback and read after the await completes.
                await ConnectBootstrapper.Dispatcher.InvokeAsync(() =>
                {
                    // Temporarily remove wait cursor for proxy dialog and authentication flow
                    Cursor previousCursor = Mouse.OverrideCursor;
                    try
                    {
                        // The wait cursor is cleared while the dialog is open and restored in the
                        // finally block, even if the dialog throws.
                        Mouse.OverrideCursor = null;
                        settingsChanged = ProxyFramework.Helpers.ProxyHelper.ShowProxySettingsDialogWithSystemProxy(parentWindow, true);
                    }
                    finally
                    {
                        Mouse.OverrideCursor = previousCursor;
                    }
                });
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, string.Format(
                    "Proxy dialog closed. Settings changed: {0}", settingsChanged), "Proxy");

                if (settingsChanged)
                {
                    ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, "Proxy credentials updated by user", "Proxy");
                    // New settings are applied and accepted without re-running the proxy test.
                    ApplySavedProxySettings();
                    return (true);
                }
                else
                {
                    ConnectBA.Logging.SecureLogger.Log(LogLevel.Error, "User cancelled proxy configuration.", "Proxy");
                    // False is returned only when authentication was needed and the dialog
                    // reported no change.
                    return (false);
                }
            }

            ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, "Proxy credentials validated successfully", "Proxy");
            return (true);
        }
    }
}
