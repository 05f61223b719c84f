/*
 * Sends GET and POST requests with JSON content to an enrollment server, logs and records each
 * call's status and duration, and deserializes JSON replies into caller-chosen types. A raw call
 * builds the request (TLS flags, saved proxy, bearer token and body for POST) and returns HTTP
 * error replies as responses instead of throwing. The typed wrappers then parse the body with
 * Json.NET and copy the HTTP status onto a StatusCode property. A WebException with no response
 * propagates, and DecodeException turns exceptions into localized messages, creating a support log
 * zip for some cases.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Serilog;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using ConnectBA.Helpers;
using ConnectBA.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ProxyFramework.Helpers;
using LogLevel = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel;

namespace ConnectBA
{
    static class Enrollment
    {

        /// <summary>
        /// The response is disposed after parsing. A network failure with no response throws its
        /// WebException from GetEnrollmentServer before anything is parsed.
        /// </summary>
        public static async Task<T> GetEnrollmentServer<T>(string uri)
        {
            using (var response = await GetEnrollmentServer(uri))
            {
                // The body is parsed whatever the status: a 404 reply with a JSON body becomes a T
                // whose StatusCode is NotFound, so callers check that property rather than expect
                // an exception.
                return ParseEnrollmentServerResponse<T>(response);
            }
        }

        /// <summary>
        /// A WebException is caught and turned into its response, so an HTTP error status comes
        /// back to the caller instead of throwing. When there is no response at all (DNS, timeout),
        /// the log records "NoResponse" and the WebException is rethrown, as POST does.
        /// </summary>
        public static async Task<HttpWebResponse> GetEnrollmentServer(string uri)
        {
            // The request is built before the stopwatch starts, so the measured time covers only
            // the wait for the response.
            var request = CreateGetEnrollmentServerRequest(uri);

            HttpWebResponse response;
            WebException failure = null;
            var sw = Stopwatch.StartNew();
            try
            {
                // When the 10000 ms deadline passes, the request is aborted and this await throws
                // a WebException with no response, which is logged below and then rethrown.
                response = (HttpWebResponse)await GetResponseWithinTimeoutAsync(request);
            }
            catch (WebException e)
            {
                // Only WebException is caught; any other exception leaves before the logging
                // below, so it is neither logged nor recorded.
                response = (HttpWebResponse)e.Response;
                failure = e;
            }
            sw.Stop();

            ConnectBootstrapper.Model?.Engine?.Log(
                LogLevel.Verbose,
                $"[Enrollment] GET {uri} → {response?.StatusCode} ({sw.Elapsed.TotalSeconds:F1}s)");

            // Records the status name, such as "NotFound", or "NoResponse" when the failure
            // produced no reply.
            ConnectBA.Logging.InstallationTracker.Instance.RecordApiCall(
                "GET",
                uri,
                response?.StatusCode.ToString() ?? "NoResponse",
                sw.Elapsed.TotalSeconds,
                "Enrollment");

            // ExceptionDispatchInfo rethrows with the original stack trace, since a bare throw is
            // only allowed inside the catch block.
            if (response == null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            return response;
        }

        /// <summary>
        /// An asynchronous request ignores request.Timeout, so it is aborted when that runs out.
        /// </summary>
        private static async Task<WebResponse> GetResponseWithinTimeoutAsync(HttpWebRequest request)
        {
            var responseTask = request.GetResponseAsync();
            // The race uses request.Timeout as a delay: with the GET's 10000 ms, a reply that has
            // not arrived after 10 s loses, and Abort is called. The losing delay is not cancelled
            // and just expires.
            if (await Task.WhenAny(responseTask, Task.Delay(request.Timeout)) != responseTask)
                request.Abort();
            // After Abort the pending task faults with a WebException whose status is
            // RequestCanceled, and awaiting it rethrows to the caller.
            return await responseTask;
        }

        private static HttpWebRequest CreateGetEnrollmentServerRequest(string uri)
        {
            // SecurityProtocol is process-wide, so setting it here affects every later request in
            // the process, not only this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            ConnectBA.Logging.SecureLogger.LogApiCall(LogLevel.Verbose, "GET", uri, category: "Enrollment");

            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.ContentType = "application/json";
            request.Timeout = 10000;

            ProxyHelper.ApplySavedProxyToHttpWebRequest(request);

            return request;
        }

        public static HttpWebResponse PostEnrollmentServer(string uri, string token, JObject parameters)
        {
            HttpWebResponse response;
            var sw = Stopwatch.StartNew();
            try
            {
                // The synchronous GetResponse enforces request.Timeout itself. The stopwatch also
                // covers building the request, which already writes the body, so the logged time
                // includes the upload.
                response = (HttpWebResponse)CreatePostEnrollmentServerRequest(uri, token, parameters).GetResponse();
                sw.Stop();

                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    $"[Enrollment] POST {uri} → {response.StatusCode} ({sw.Elapsed.TotalSeconds:F1}s)");

                ConnectBA.Logging.InstallationTracker.Instance.RecordApiCall(
                    "POST",
                    uri,
                    response.StatusCode.ToString(),
                    sw.Elapsed.TotalSeconds,
                    "Enrollment");
            }
            catch (WebException e)
            {
                sw.Stop();

                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Error,
                    $"[Enrollment] POST {uri} → FAILED ({sw.Elapsed.TotalSeconds:F1}s): Status={e.Status}, Message={e.Message}");

                // The WebExceptionStatus is recorded, not the HTTP status: a 500 reply is recorded
                // as "ProtocolError", a DNS failure as "NameResolutionFailure".
                ConnectBA.Logging.InstallationTracker.Instance.RecordApiCall(
                    "POST",
                    uri,
                    e.Status.ToString(),
                    sw.Elapsed.TotalSeconds,
                    "Enrollment");

                // With an HTTP reply, such as a 401, the response is returned as if the call had
                // succeeded, so the caller sees the status rather than an exception.
                response = (HttpWebResponse)e.Response;
                if (response == null)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(
                        LogLevel.Error,
                        $"WebException has no HTTP response. Status: {e.Status}");
                    throw;
                }
                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    $"[Enrollment] HTTP response: {response.StatusCode}");
            }
            return response;
        }

        public static async Task<HttpWebResponse> PostEnrollmentServerAsync(string uri, string token, JObject parameters)
        {
            HttpWebResponse response;
            var sw = Stopwatch.StartNew();
            try
            {
                // The body was already written synchronously while building the request, so only
                // the wait for the reply races the 120 s limit. A timeout here is recorded as
                // "RequestCanceled", while the synchronous path records "Timeout".
                response = (HttpWebResponse)await GetResponseWithinTimeoutAsync(CreatePostEnrollmentServerRequest(uri, token, parameters));
                sw.Stop();

                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    $"[Enrollment] POST {uri} → {response.StatusCode} ({sw.Elapsed.TotalSeconds:F1}s)");

                ConnectBA.Logging.InstallationTracker.Instance.RecordApiCall(
                    "POST",
                    uri,
                    response.StatusCode.ToString(),
                    sw.Elapsed.TotalSeconds,
                    "Enrollment");
            }
            catch (WebException e)
            {
                sw.Stop();

                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Error,
                    $"[Enrollment] POST {uri} → FAILED ({sw.Elapsed.TotalSeconds:F1}s): Status={e.Status}, Message={e.Message}");

                ConnectBA.Logging.InstallationTracker.Instance.RecordApiCall(
                    "POST",
                    uri,
                    e.Status.ToString(),
                    sw.Elapsed.TotalSeconds,
                    "Enrollment");

                response = (HttpWebResponse)e.Response;
                if (response == null)
                {
                    ConnectBootstrapper.Model?.Engine?.Log(
                        LogLevel.Error,
                        $"WebException has no HTTP response. Status: {e.Status}");
                    throw;
                }
                ConnectBootstrapper.Model?.Engine?.Log(
                    LogLevel.Verbose,
                    $"[Enrollment] HTTP response: {response.StatusCode}");
            }
            return response;
        }

        private static HttpWebRequest CreatePostEnrollmentServerRequest(string uri, string token, JObject parameters)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            ConnectBA.Logging.SecureLogger.LogApiCall(LogLevel.Verbose, "POST", uri, category: "Enrollment");

            var request = (HttpWebRequest)WebRequest.Create(uri);
            // The proxy, method, headers and ContentLength are all set before GetRequestStream,
            // because HttpWebRequest rejects such changes once it has started sending.
            ProxyHelper.ApplySavedProxyToHttpWebRequest(request);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 120 * 1000; // 2 minutes timeout
            // A null, empty or whitespace token sends no Authorization header; the log line
            // mentions the header but not the token.
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers["Authorization"] = "Bearer " + token;
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, "Authorization header added with Bearer token", "Enrollment");
            }

            byte[] postBytes;
            // Log request parameters (FILTERED - never log sensitive data)
            if (parameters != null)
            {
                string sanitizedParams = ConnectBA.Logging.SecureLogger.RedactSensitiveJsonData(parameters);
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, $"Request parameters: {sanitizedParams}", "Enrollment");
            }

            // JObject.ToString() yields indented JSON, and the body is the UTF-8 bytes of that
            // text.
            postBytes = Encoding.UTF8.GetBytes(parameters.ToString());

            // ContentLength counts bytes, not characters: "é" is one character but two bytes, so
            // the string length would undercount the body.
            request.ContentLength = postBytes.Length;
            // Opening the request stream connects and sends the headers, so the body goes out
            // here, before the caller asks for the response.
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(postBytes, 0, postBytes.Length);
            }

            return request;
        }

        public static T PostEnrollmentServer<T>(string uri, string token, JObject parameters)
        {
            using (var response = PostEnrollmentServer(uri, token, parameters))
            {
                return ParseEnrollmentServerResponse<T>(response);
            }
        }

        public static async Task<T> PostEnrollmentServerAsync<T>(string uri, string token, JObject parameters)
        {
            // ConfigureAwait(true) resumes on the captured context, such as the WPF dispatcher
            // thread, so parsing and the StatusCode copy run there.
            using (var response = await PostEnrollmentServerAsync(uri, token, parameters).ConfigureAwait(continueOnCapturedContext: true))
            {
                return ParseEnrollmentServerResponse<T>(response);
            }
        }

        private static T ParseEnrollmentServerResponse<T>(HttpWebResponse response)
        {
            using (var responseStream = response.GetResponseStream())
            {
                if (responseStream == null)
                {
                    // This should really not happen, it is unclear even how this could happen;
                    // looks like a framework code contract misconfiguration issue.
                    throw new InvalidOperationException();
                }

                var reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
                // If the body is not valid JSON for T, Json.NET throws during deserialization.
                // DecodeException treats that exception as an unknown error and creates a log zip.
                var jsonResponse = reader.ReadToEnd();

                // Log response with sensitive data filtering
                ConnectBA.Logging.SecureLogger.Log(LogLevel.Verbose, $"Received enrollment server response, length: {jsonResponse?.Length ?? 0} characters", "Enrollment");

                // If the body is empty, this returns the default of T. For a reference type that
                // is null, which AppendStatusCode leaves as it is.
                T responseValue = JsonConvert.DeserializeObject<T>(jsonResponse);
                AppendStatusCode(responseValue, response);
                return responseValue;
            }
        }

        private static void AppendStatusCode<T>(T responseValue, HttpWebResponse response)
        {
            // The lookup uses the static type T: when T is object, or a base type without the
            // property, nothing is set even if the runtime object has a StatusCode.
            var statusCodeProperty = typeof(T).GetProperty("StatusCode");
            // Only a property of exactly HttpStatusCode matches; an int or nullable StatusCode is
            // skipped. A matching property needs a setter, or SetValue throws.
            if (responseValue != null && statusCodeProperty != null && statusCodeProperty.PropertyType == typeof(HttpStatusCode))
            {
                statusCodeProperty.SetValue(responseValue, response.StatusCode);
            }
        }

        /// <summary>
        /// True only for a WebException carrying an HttpWebResponse with status 401; null and other
        /// exceptions give false. The WebExceptions rethrown by the request methods here carry no
        /// response, so they give false.
        /// </summary>
        public static bool IsUnauthorized(Exception e)
        {
            var webException = e as WebException;
            var response = webException?.Response as HttpWebResponse;
            return response != null && response.StatusCode == HttpStatusCode.Unauthorized;
        }

        public static bool IsProxyAuthenticationRequired(Exception e)
        {
            var webException = e as WebException;
            var response = webException?.Response as HttpWebResponse;
            return response != null && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired;
        }

        public static string DecodeException(Exception e, string phase, string defaultMessage)
        {
            ConnectBA.Logging.SecureLogger.LogException(LogLevel.Verbose, e, "Enrollment", $"Exception during {phase}");

            string strMessage = null;
            bool createLogZip = false;

            // Case order matters: the guarded case takes WebExceptions that have an HTTP response,
            // and the plain WebException case below takes the rest, such as timeouts.
            switch (e)
            {
                case WebException we when we.Response is HttpWebResponse response:
                    switch (response.StatusCode)
                    {
                        // 400 and 404 return the caller's defaultMessage unchanged and create no
                        // log zip.
                        case HttpStatusCode.BadRequest: // 400
                        case HttpStatusCode.NotFound: // 404
                            strMessage = defaultMessage;
                            break;
                        case HttpStatusCode.Unauthorized: // 401
                            strMessage = $"{GetResourceWithZipPath("AuthorizationError")} (401)";
                            createLogZip = true;
                            break;
                        // These statuses give the generic server error text with the zip path
                        // filled in. For example, a 500 in phase "uninstall" gives
                        // UninstallEnrollmentServerError and no zip; any other phase gives
                        // EnrollmentServerError and a zip.
                        case HttpStatusCode.Continue:
                        case HttpStatusCode.SwitchingProtocols:
                        case HttpStatusCode.OK:
                        case HttpStatusCode.Created:
                        case HttpStatusCode.Accepted:
                        case HttpStatusCode.NonAuthoritativeInformation:
                        case HttpStatusCode.NoContent:
                        case HttpStatusCode.ResetContent:
                        case HttpStatusCode.PartialContent:
                        case HttpStatusCode.MultipleChoices:
                        case HttpStatusCode.MovedPermanently:
                        case HttpStatusCode.Found:
                        case HttpStatusCode.SeeOther:
                        case HttpStatusCode.NotModified:
                        case HttpStatusCode.UseProxy:
                        case HttpStatusCode.Unused:
                        case HttpStatusCode.TemporaryRedirect:
                        case HttpStatusCode.PaymentRequired:
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.MethodNotAllowed:
                        case HttpStatusCode.NotAcceptable:
                        case HttpStatusCode.ProxyAuthenticationRequired:
                        case HttpStatusCode.RequestTimeout:
                        case HttpStatusCode.Conflict:
                        case HttpStatusCode.Gone:
                        case HttpStatusCode.LengthRequired:
                        case HttpStatusCode.PreconditionFailed:
                        case HttpStatusCode.RequestEntityTooLarge:
                        case HttpStatusCode.RequestUriTooLong:
                        case HttpStatusCode.UnsupportedMediaType:
                        case HttpStatusCode.RequestedRangeNotSatisfiable:
                        case HttpStatusCode.ExpectationFailed:
                        case HttpStatusCode.UpgradeRequired:
                        case HttpStatusCode.InternalServerError:
                        case HttpStatusCode.NotImplemented:
                        case HttpStatusCode.BadGateway:
                        case HttpStatusCode.ServiceUnavailable:
                        case HttpStatusCode.GatewayTimeout:
                        case HttpStatusCode.HttpVersionNotSupported:
                            strMessage = phase == "uninstall" ?
                                GetResourceWithZipPath("UninstallEnrollmentServerError") :
                                GetResourceWithZipPath("EnrollmentServerError");
                            createLogZip = phase != "uninstall";
                            break;
                        // Any status not listed, such as 429, ends up here. The enum's ToString
                        // shows the status name, or the bare number when the value has no name.
                        default:
                            strMessage = $"{GetResourceWithZipPath("UnknownError")} ({response.StatusCode})";
                            createLogZip = true;
                            break;
                    }
                    break;
                case WebException _:
                    // Network errors go through GetResource, so no zip path is substituted and no
                    // zip is created.
                    strMessage = GetResource(phase == "uninstall" ? "UninstallNetworkError" : "NetworkError");
                    break;
                case InvalidOperationException ioe:
                    // The exception's own text is shown; for the InvalidOperationException thrown
                    // when a response has no stream, that is the framework's default message.
                    strMessage = ioe.Message;
                    break;
                default:
                    strMessage = GetResourceWithZipPath("UnknownError");
                    createLogZip = true;
                    break;
            }

            // Create log zip for errors requiring support
            if (createLogZip)
            {
                LogZipHelper.CreateLogZipOnError();
            }

            return strMessage;
        }

        private static string GetResource(string key)
        {
            return ConnectBootstrapper.View.Resources[key].ToString();
        }

        /// <summary>
        /// Gets a resource and replaces {0} with the expected zip path
        /// </summary>
        private static string GetResourceWithZipPath(string key)
        {
            string template = ConnectBootstrapper.View.Resources[key].ToString();
            string zipPath = LogZipHelper.GetExpectedOrCurrentZipPath();
            // The template's {0} takes the zip path, formatted with the invariant culture; "See
            // {0}" becomes "See " followed by the path. Any other placeholder index makes
            // string.Format throw.
            return string.Format(CultureInfo.InvariantCulture, template, zipPath);
        }
    }
}
