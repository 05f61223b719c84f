// Stand-in for the enrollment server, the web service the wizard enrolls an instrument with: the
// region list, the network-mapper host list, enrollment tokens with the consent page, contact
// details, component choice, install events, the remote-support group and unenrollment. The real
// server cannot be had here; this one answers the same calls on 127.0.0.1, works out every reply
// from the request and from EnrollmentServerData.json beside the program, keeps what it issued and
// received in memory, and prints one line per call. The program also answers HTTPS on port 443,
// where the connectivity check measures the host list's hosts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EnrollmentStandIn
{
    /// <summary>
    /// HTTP server on 127.0.0.1. Start(port) serves until Stop; the program runs one on the port of
    /// its command line.
    /// </summary>
    public sealed class EnrollmentServer : IDisposable
    {
        public const int DefaultPort = 5199;
        private const string DataFileName = "EnrollmentServerData.json";

        private const string Api = "/api/v3/";

        /// <summary>
        /// Name of the token reply's connect-id field, as the wizard's TokenReply reads it.
        /// </summary>
        private const string ConnectIdField = "OblerelConnectId";

        private static readonly string[] UiLanguages =
        {
            "en-US", "de-DE", "es-ES", "es-MX", "fr-FR", "it-IT", "ja-JP", "ko-KR", "zh-CN", "pt-PT", "pt-BR",
        };

        private static readonly string[] AuthorizedCalls =
        {
            Api + "enrollments/customerinfo", Api + "enrollments/components", Api + "enrollments/events",
            Api + "enrollments/tvgroups", Api + "unenrollments",
        };

        private readonly ServerData _data;
        private readonly object _sync = new object();
        private readonly Dictionary<string, IssuedToken> _tokens = new Dictionary<string, IssuedToken>();
        private readonly Dictionary<string, ConsentRequest> _consents = new Dictionary<string, ConsentRequest>();
        private readonly Dictionary<InstrumentData, InstrumentKeys> _keys = new Dictionary<InstrumentData, InstrumentKeys>();
        private readonly List<ReceivedCall> _received = new List<ReceivedCall>();
        private HttpListener _listener;
        private int _port;
        private TcpListener _httpsListener;

        /// <summary>
        /// Reads the data file beside this assembly.
        /// </summary>
        public EnrollmentServer()
        {
            var dataFile = Path.Combine(Path.GetDirectoryName(typeof(EnrollmentServer).Assembly.Location), DataFileName);
            _data = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(dataFile));
        }

        public string BaseUrl => "http://127.0.0.1:" + _port;

        public void Start(int port)
        {
            _port = port;
            var listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            _listener = listener;
            Task.Run(() => ListenAsync(listener));
        }

        /// <summary>
        /// Answers HTTPS on 127.0.0.1:443, where the connectivity check measures its hosts, with a
        /// self-signed certificate made here: a plain 200 to every request. Throws SocketException
        /// when the port can't be bound.
        /// </summary>
        public void StartHttps()
        {
            var listener = new TcpListener(IPAddress.Loopback, 443);
            listener.Start();
            _httpsListener = listener;
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                    Task.Run(() => ListenHttpsAsync(listener, certificate));
                }
            }
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
            _httpsListener?.Stop();
            _httpsListener = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task ListenAsync(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private static async Task ListenHttpsAsync(TcpListener listener, X509Certificate2 certificate)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => ServeHttpsAsync(client, certificate));
            }
        }

        /// <summary>
        /// A client that refuses the certificate, or only opens the port, ends the handshake.
        /// </summary>
        private static async Task ServeHttpsAsync(TcpClient client, X509Certificate2 certificate)
        {
            using (client)
            using (var tls = new SslStream(client.GetStream()))
            {
                try
                {
                    await tls.AuthenticateAsServerAsync(certificate);
                    var reader = new StreamReader(tls, Encoding.ASCII);
                    var requestLine = await reader.ReadLineAsync();
                    if (requestLine == null)
                    {
                        return;
                    }
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                    {
                    }
                    await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} HTTPS {requestLine} 200");
                }
                catch (Exception e) when (e is IOException || e is System.Security.Authentication.AuthenticationException)
                {
                }
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            Reply reply;
            try
            {
                reply = Route(request, path);
            }
            catch (JsonException e)
            {
                reply = Error(400, "body is not a JSON object: " + e.Message);
            }
            catch (Exception e)
            {
                reply = Error(500, e.GetType().Name + ": " + e.Message);
            }

            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery} {reply.Status} {reply.Summary}");

            var response = context.Response;
            var bytes = Encoding.UTF8.GetBytes(reply.Body ?? string.Empty);
            response.StatusCode = reply.Status;
            if (reply.Status == 401)
            {
                response.AddHeader("WWW-Authenticate", "Bearer");
            }
            if (reply.ContentType != null)
            {
                response.ContentType = reply.ContentType;
            }
            response.ContentLength64 = bytes.Length;
            if (request.HttpMethod != "HEAD")
            {
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        private Reply Route(HttpListenerRequest request, string path)
        {
            var method = request.HttpMethod;
            if (method == "GET" || method == "HEAD")
            {
                if (path == "/config/regions.xml")
                {
                    return RegionXml();
                }
                if (path == "/update")
                {
                    return Html(200, "en", "Installer updates", $"<p>Installer versions from {_data.MinimumVersion} on are supported.</p>", "update page");
                }
                if (path.StartsWith("/welcome/"))
                {
                    return WelcomePage(path.Substring("/welcome/".Length));
                }
                if (path.StartsWith("/consent/"))
                {
                    return ConsentPage(path.Substring("/consent/".Length));
                }
                if (path == "/hub" || path.StartsWith("/hub/"))
                {
                    return Hub(path.Substring("/hub".Length).TrimStart('/'));
                }
                if (path == Api + "enrollments/iothubUrl")
                {
                    return NetworkMapper(request.QueryString["environment"], request.QueryString["region"]);
                }
            }
            else if (method == "POST")
            {
                if (path == Api + "enrollments/token")
                {
                    return Token(ReadBody(request));
                }
                if (path == Api + "unenrollments/token")
                {
                    return UnenrollToken(ReadBody(request));
                }
                if (AuthorizedCalls.Contains(path))
                {
                    var caller = Authorize(request, out var refusal);
                    if (caller == null)
                    {
                        return Error(401, refusal);
                    }
                    var body = ReadBody(request);
                    switch (path.Substring(Api.Length))
                    {
                        case "enrollments/customerinfo":
                            return CustomerInfo(caller, body);
                        case "enrollments/components":
                            return Components(caller, body);
                        case "enrollments/events":
                            return Event(caller, body);
                        case "enrollments/tvgroups":
                            return TvGroup(caller, body);
                        default:
                            return Unenrollment(caller, body);
                    }
                }
            }
            return Error(404, "no such call");
        }

        #region Pages

        private Reply RegionXml()
        {
            var root = new XElement("RegionConfig",
                _data.Regions.Select(r => new XElement("Region",
                    new XAttribute("Name", r.Name),
                    new XAttribute("TvGroupName", r.TvGroupName),
                    new XElement("EnrollServerUrl", new XAttribute("EnvName", "Prod"), new XAttribute("EnvUrl", BaseUrl + "/api/v1")),
                    r.Countries.Select(c => new XElement("Country",
                        new XAttribute("Abbreviation", c.Abbreviation),
                        new XAttribute("ServerName", c.ServerName),
                        c.Names.Select(n => new XElement("Name", new XAttribute("Language", n.Key), n.Value)))))));
            var text = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root + "\n";
            return new Reply(200, "application/xml; charset=utf-8", text,
                $"{_data.Regions.Count} regions, {_data.Regions.Sum(r => r.Countries.Count)} countries, Prod {BaseUrl}/api/v1");
        }

        private Reply WelcomePage(string language)
        {
            if (!UiLanguages.Contains(language))
            {
                return Html(404, "en", "Not found", $"<p>No welcome page in '{WebUtility.HtmlEncode(language)}'.</p>", "unknown language " + language);
            }
            return Html(200, language, "Welcome", $"<p>Welcome to the instrument connect setup ({language}).</p>", "welcome page " + language);
        }

        /// <summary>
        /// The consent page a token reply points at. The wizard enables its consent checkbox only
        /// when the page holds the element with id "loadsuccess".
        /// </summary>
        private Reply ConsentPage(string id)
        {
            ConsentRequest consent;
            lock (_sync)
            {
                _consents.TryGetValue(id, out consent);
            }
            if (consent == null)
            {
                return Html(404, "en", "Not found", "<p>This consent page does not exist.</p>", "unknown consent page " + id);
            }
            var instrument = consent.Instrument;
            var content = $"<div id=\"loadsuccess\"><h1>Consent to connect this instrument</h1>" +
                $"<p>Instrument {WebUtility.HtmlEncode(instrument.InstanceId)} ({WebUtility.HtmlEncode(instrument.ProductLine)}), " +
                $"serial number {WebUtility.HtmlEncode(instrument.SerialNumber)}.</p>" +
                $"<p>By accepting, you agree that the instrument sends the data chosen on the next pages to the connect service, " +
                $"and that remote support may connect to this computer when you ask for it.</p>" +
                $"<p>Consent version {WebUtility.HtmlEncode(consent.ConsentVersion ?? "-")}.</p></div>";
            return Html(200, consent.Language ?? "en", "Consent", content, $"consent page for {Pair(instrument)} ({consent.Language})");
        }

        /// <summary>
        /// The hub address the network mapper hands out; answering it shows the hub is reachable.
        /// </summary>
        private Reply Hub(string code)
        {
            if (code.Length > 0 && FindRegionByCode(code) == null)
            {
                return Error(404, "no hub for region " + code);
            }
            return new Reply(200, "text/plain; charset=utf-8", "hub " + (code.Length > 0 ? code : "default") + "\n", "hub " + code);
        }

        /// <summary>
        /// The network-mapper reply: the hub URL and the hosts the connectivity check must test.
        /// </summary>
        private Reply NetworkMapper(string environment, string regionCode)
        {
            if (!string.IsNullOrEmpty(environment) && !environment.Equals("prod", StringComparison.OrdinalIgnoreCase))
            {
                return Error(404, "no environment " + environment);
            }
            RegionData region = null;
            if (!string.IsNullOrEmpty(regionCode))
            {
                region = FindRegionByCode(regionCode);
                if (region == null)
                {
                    return Error(404, "no region " + regionCode);
                }
            }
            var reply = new JObject
            {
                ["IoTHubUrl"] = HubUrl(region),
                ["hosts"] = _data.Hosts.DeepClone(),
            };
            return Json(200, reply, $"hub {reply["IoTHubUrl"]}, {_data.Hosts.Count} hosts");
        }

        #endregion

        #region Enrollment calls

        private Reply Token(JObject body)
        {
            var instrument = FindInstrument((string)body["InstanceId"], (string)body["SerialNumber"]);
            var version = (string)body["Version"];
            var osVersion = (string)body["MachineOsVersion"];
            var pair = $"{body["InstanceId"]}/{body["SerialNumber"]}";
            var reply = new JObject
            {
                ["IsVersionSupported"] = IsVersionSupported(version),
                ["IsInstrumentExisted"] = instrument != null,
                ["IsModelOnOsVersionSupported"] = instrument != null && instrument.SupportedOsVersions.Contains(osVersion),
                ["Id"] = 0,
            };
            if (instrument == null)
            {
                return Json(200, reply, $"unknown instrument {pair}, no token");
            }
            if (!(bool)reply["IsVersionSupported"])
            {
                return Json(200, reply, $"{pair}: version '{version}' is below {_data.MinimumVersion}, no token");
            }
            if (!(bool)reply["IsModelOnOsVersionSupported"])
            {
                return Json(200, reply, $"{pair}: {instrument.ProductLine} is not supported on OS {osVersion}, no token");
            }
            var regionName = (string)body["Region"];
            var country = (string)body["Country"];
            var region = _data.Regions.Find(r => r.Name == regionName);
            if (region == null || !region.Countries.Exists(c => c.ServerName == country))
            {
                reply["Id"] = 1;
                reply["Message"] = $"Country '{country}' is not served in region '{regionName}'.";
                return Json(200, reply, $"{pair}: {reply["Message"]} No token");
            }

            var keys = KeysOf(instrument);
            var token = IssueToken(instrument, region);
            var consentId = NewId();
            lock (_sync)
            {
                _consents[consentId] = new ConsentRequest(instrument, (string)body["Language"], (string)body["ConsentVersion"]);
            }
            reply["Token"] = token.Value;
            reply["ConsentUrl"] = BaseUrl + "/consent/" + consentId;
            reply["ExpiredTime"] = token.Expires.ToString("o");
            reply["LastEnrollStatus"] = LastEventStatus(instrument);
            reply["ProductLine"] = instrument.ProductLine;
            reply[ConnectIdField] = instrument.ConnectId;
            reply["TenantId"] = instrument.TenantId;
            reply["CollectionOptions"] = instrument.CollectionOptions.DeepClone();
            reply["IsComponentPageLoad"] = HasRemoteSupport(instrument);
            reply["DeviceConnString"] = $"HostName=127.0.0.1;DeviceId={instrument.ConnectId};SharedAccessKey={keys.DeviceKey}";
            // The passphrase travels encrypted with the connect id; the remote-support values are
            // encrypted with the passphrase.
            reply["AesString"] = EncryptWithKey(instrument.ConnectId.Replace("-", string.Empty), keys.Passphrase);
            if (HasRemoteSupport(instrument))
            {
                reply["TvInstallerId"] = EncryptWithPassphrase(keys.Passphrase, instrument.RemoteSupportInstallerId);
                reply["TvInstallerApiToken"] = EncryptWithPassphrase(keys.Passphrase, instrument.RemoteSupportApiToken);
            }
            return Json(200, reply, $"{pair} ({instrument.ProductLine}, {country}, {regionName}, {body["Language"]}): token issued, consent {consentId}");
        }

        private Reply CustomerInfo(IssuedToken caller, JObject body)
        {
            var name = (string)body["Name"];
            var email = (string)body["Email"];
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(email))
            {
                return Error(400, $"{Pair(caller.Instrument)}: contact name and email are both required");
            }
            Record("customerinfo", caller.Instrument, body);
            return new Reply(200, null, null, $"{Pair(caller.Instrument)}: consent by {name} <{email}>");
        }

        private Reply Components(IssuedToken caller, JObject body)
        {
            var instrument = caller.Instrument;
            var rds = (bool?)body["IsRdsSelected"] ?? false;
            var dataCollection = (bool?)body["IsDataCollectionSelected"] ?? false;
            var instanceId = (string)body["InstanceId"];
            if (!string.Equals(instanceId?.Trim(), instrument.InstanceId, StringComparison.OrdinalIgnoreCase))
            {
                return Error(400, $"{Pair(instrument)}: the token was not issued for instrument '{instanceId}'");
            }
            if (dataCollection && !((bool?)instrument.CollectionOptions["IsDataCollectionSupported"] ?? false))
            {
                return Error(400, $"{Pair(instrument)}: data collection is not supported");
            }
            Record("components", instrument, body);

            var brokerUrl = $"{BaseUrl}/broker/{instrument.ConnectId}";
            var appSettings = new JObject
            {
                ["Instrument"] = new JObject
                {
                    ["InstanceId"] = instrument.InstanceId,
                    ["SerialNumber"] = instrument.SerialNumber,
                    ["ProductLine"] = instrument.ProductLine,
                    ["ConnectId"] = instrument.ConnectId,
                    ["TenantId"] = instrument.TenantId,
                },
                ["Broker"] = new JObject { ["Url"] = brokerUrl },
                ["IoTHubUrl"] = HubUrl(caller.Region),
                ["DataCollection"] = new JObject
                {
                    ["Enabled"] = dataCollection,
                    ["Options"] = instrument.CollectionOptions.DeepClone(),
                },
                ["RemoteSupport"] = new JObject { ["Enabled"] = rds },
            };
            var reply = new JObject
            {
                ["BrokerUrl"] = brokerUrl,
                ["AppSettingString"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(appSettings.ToString(Formatting.Indented))),
            };
            return Json(200, reply, $"{Pair(instrument)}: remote support {rds}, data collection {dataCollection}");
        }

        private Reply Event(IssuedToken caller, JObject body)
        {
            if (body["Status"]?.Type != JTokenType.Integer)
            {
                return Error(400, $"{Pair(caller.Instrument)}: event without Status");
            }
            Record("events", caller.Instrument, body);
            var failure = (int)body["Status"] == 1 ? string.Empty : $", failure {body["FailureType"]}: {body["DetailMessage"]}";
            return new Reply(200, null, null,
                $"{Pair(caller.Instrument)}: status {body["Status"]}, remote support {body["RdsInstalledStatus"]}, data collector {body["DataCollectorInstalledStatus"]}{failure}");
        }

        private Reply TvGroup(IssuedToken caller, JObject body)
        {
            var remoteId = (string)body["TeamViewerId"];
            var group = (string)body["TeamViewerGroupRegion"];
            if (string.IsNullOrWhiteSpace(remoteId))
            {
                return Error(400, $"{Pair(caller.Instrument)}: no remote-support id");
            }
            if (!_data.Regions.Exists(r => r.TvGroupName == group))
            {
                return Error(400, $"{Pair(caller.Instrument)}: no remote-support group '{group}'");
            }
            Record("tvgroups", caller.Instrument, body);
            return new Reply(200, null, null, $"{Pair(caller.Instrument)}: remote-support id {remoteId} assigned to {group}");
        }

        private Reply UnenrollToken(JObject body)
        {
            var instrument = FindInstrument((string)body["InstanceId"], (string)body["SerialNumber"]);
            if (instrument == null)
            {
                return Error(404, $"unknown instrument {body["InstanceId"]}/{body["SerialNumber"]}");
            }
            var token = IssueToken(instrument, null);
            return Json(200, new JObject { ["Token"] = token.Value }, $"{Pair(instrument)}: unenroll token issued");
        }

        /// <summary>
        /// Records the uninstall result and ends every token issued for the instrument.
        /// </summary>
        private Reply Unenrollment(IssuedToken caller, JObject body)
        {
            Record("unenrollments", caller.Instrument, body);
            int revoked;
            lock (_sync)
            {
                var ended = _tokens.Where(t => t.Value.Instrument == caller.Instrument).Select(t => t.Key).ToList();
                ended.ForEach(t => _tokens.Remove(t));
                revoked = ended.Count;
            }
            return new Reply(200, null, null,
                $"{Pair(caller.Instrument)}: unenrolled (remote support {body["RdsUninstalled"]}, data collector {body["DataCollectorUninstalled"]}, message '{body["ErrorMessage"]}'), {revoked} tokens ended");
        }

        #endregion

        #region State

        private InstrumentData FindInstrument(string instanceId, string serialNumber)
        {
            return _data.Instruments.Find(i =>
                string.Equals(i.InstanceId, instanceId?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(i.SerialNumber, serialNumber?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private RegionData FindRegionByCode(string code)
        {
            return _data.Regions.Find(r => r.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        }

        private string HubUrl(RegionData region)
        {
            return BaseUrl + "/hub" + (region != null ? "/" + region.Code : string.Empty);
        }

        private bool IsVersionSupported(string version)
        {
            return Version.TryParse(version, out var sent) && sent >= Version.Parse(_data.MinimumVersion);
        }

        private static bool HasRemoteSupport(InstrumentData instrument)
        {
            return !string.IsNullOrEmpty(instrument.RemoteSupportInstallerId);
        }

        private IssuedToken IssueToken(InstrumentData instrument, RegionData region)
        {
            var token = new IssuedToken(NewId(), instrument, region, DateTime.UtcNow.AddMinutes(_data.TokenLifetimeMinutes));
            lock (_sync)
            {
                _tokens[token.Value] = token;
            }
            return token;
        }

        private IssuedToken Authorize(HttpListenerRequest request, out string refusal)
        {
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                refusal = "no bearer token";
                return null;
            }
            var value = header.Substring("Bearer ".Length).Trim();
            lock (_sync)
            {
                if (_tokens.TryGetValue(value, out var token) && token.Expires > DateTime.UtcNow)
                {
                    refusal = null;
                    return token;
                }
                _tokens.Remove(value);
            }
            refusal = "unknown or expired token";
            return null;
        }

        /// <summary>
        /// The passphrase and device key are made on the instrument's first enrollment and kept for
        /// the life of the server.
        /// </summary>
        private InstrumentKeys KeysOf(InstrumentData instrument)
        {
            lock (_sync)
            {
                if (!_keys.TryGetValue(instrument, out var keys))
                {
                    keys = new InstrumentKeys(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                    _keys[instrument] = keys;
                }
                return keys;
            }
        }

        private void Record(string call, InstrumentData instrument, JObject body)
        {
            lock (_sync)
            {
                _received.Add(new ReceivedCall(call, instrument, body, DateTime.UtcNow));
            }
        }

        /// <summary>
        /// Status of the instrument's latest install event, 0 when none came in.
        /// </summary>
        private int LastEventStatus(InstrumentData instrument)
        {
            lock (_sync)
            {
                var last = _received.LastOrDefault(r => r.Call == "events" && r.Instrument == instrument);
                return last == null ? 0 : (int)last.Body["Status"];
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// AES-256-CBC with PKCS7 padding; the result is Base64(IV || ciphertext).
        /// </summary>
        private static string Encrypt(byte[] key, string plainText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                var iv = RandomNumberGenerator.GetBytes(16);
                var cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv, PaddingMode.PKCS7);
                return Convert.ToBase64String(iv.Concat(cipherText).ToArray());
            }
        }

        /// <summary>
        /// The key is the UTF-8 bytes of a 32-character key (the connect id without dashes).
        /// </summary>
        private static string EncryptWithKey(string key, string plainText)
        {
            return Encrypt(Encoding.UTF8.GetBytes(key), plainText);
        }

        /// <summary>
        /// The key is the SHA-256 of the passphrase's UTF-8 bytes.
        /// </summary>
        private static string EncryptWithPassphrase(string passphrase, string plainText)
        {
            return Encrypt(SHA256.HashData(Encoding.UTF8.GetBytes(passphrase)), plainText);
        }

        private static string NewId()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        }

        private static string Pair(InstrumentData instrument)
        {
            return instrument.InstanceId + "/" + instrument.SerialNumber;
        }

        private static JObject ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        private static Reply Json(int status, JObject body, string summary)
        {
            return new Reply(status, "application/json; charset=utf-8", body.ToString(Formatting.None), summary);
        }

        /// <summary>
        /// Errors carry a JSON body, so a client that parses every reply still gets an object.
        /// </summary>
        private static Reply Error(int status, string message)
        {
            return Json(status, new JObject { ["Message"] = message }, message);
        }

        private static Reply Html(int status, string language, string title, string content, string summary)
        {
            var page = $"<!DOCTYPE html>\n<html lang=\"{WebUtility.HtmlEncode(language)}\"><head><meta charset=\"utf-8\"><title>{title}</title></head>" +
                $"<body>{content}</body></html>\n";
            return new Reply(status, "text/html; charset=utf-8", page, summary);
        }

        #endregion

        private sealed record Reply(int Status, string ContentType, string Body, string Summary);

        private sealed record IssuedToken(string Value, InstrumentData Instrument, RegionData Region, DateTime Expires);

        private sealed record ConsentRequest(InstrumentData Instrument, string Language, string ConsentVersion);

        private sealed record InstrumentKeys(string Passphrase, string DeviceKey);

        private sealed record ReceivedCall(string Call, InstrumentData Instrument, JObject Body, DateTime At);
    }
}
