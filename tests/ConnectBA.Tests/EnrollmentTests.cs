using System.Net;
using System.Net.Sockets;
using System.Text;
using ConnectBA.Models;
using ConnectBA.Regions;
using EnrollmentStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConnectBA.Tests;

/// <summary>
/// The enrollment calls through Enrollment, the way the wizard makes them, against the enrollment
/// server stand-in started on a free port.
/// </summary>
public sealed class EnrollmentTests : IDisposable
{
    private readonly EnrollmentServer _server = new EnrollmentServer();
    private readonly string _api;

    public EnrollmentTests()
    {
        _server.Start(FreePort());
        _api = _server.BaseUrl + "/api/v3";
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _server.Stop();
    }

    /// <summary>
    /// The token request as InstallationViewModel.TokenParameters builds it.
    /// </summary>
    private static JObject TokenParameters(string instanceId, string serialNumber) => new JObject
    {
        ["InstanceId"] = instanceId,
        ["SerialNumber"] = serialNumber,
        ["MachineIdentifier"] = "BFEBFBFF000906EA",
        ["Language"] = "de",
        ["Country"] = "Germany",
        ["Version"] = "2.1.0.0",
        ["MachineOsVersion"] = "10.0",
        ["ConsentVersion"] = "3",
        ["Region"] = "EU",
        ["IsNewInstaller"] = true,
    };

    private Task<TokenReply> EnrollAsync(string instanceId = "AX-1001", string serialNumber = "SN-20001") =>
        Enrollment.PostEnrollmentServerAsync<TokenReply>(_api + "/enrollments/token", null, TokenParameters(instanceId, serialNumber));

    [Fact]
    public async Task TokenIsIssuedForAKnownInstrumentWithItsRemoteSupportValuesAndRefusedForAnUnknownOne()
    {
        var known = await EnrollAsync();

        Assert.True(known.IsVersionSupported && known.IsInstrumentExisted && known.IsModelOnOsVersionSupported);
        Assert.False(string.IsNullOrEmpty(known.Token));
        Assert.Equal("Analyzer", known.ProductLine);
        Assert.True(known.CollectionOptions.IsDataCollectionSupported);
        // Decrypted as ProcessRefreshTokenResponse does: the AES string with the connect id, the
        // remote-support values with what that gives.
        var key = Connect.Utils.DecryptionUtils.DecryptStringWithAesV2(known.OblerelConnectId.Replace("-", string.Empty), known.AesString);
        Assert.Equal("RS-INST-4471", Connect.Utils.DecryptionUtils.DecryptStringWithAes(key, known.TvInstallerId));
        Assert.Equal("rs-api-7d3f0b52c1e84a96", Connect.Utils.DecryptionUtils.DecryptStringWithAes(key, known.TvInstallerApiToken));

        var unknown = await EnrollAsync("AX-1001", "SN-99999");

        Assert.False(unknown.IsInstrumentExisted);
        Assert.Null(unknown.Token);
    }

    [Fact]
    public async Task CustomerInfoNeedsTheIssuedTokenAndANameAndEmail()
    {
        var url = _api + "/enrollments/customerinfo";
        var contact = new JObject { ["Name"] = "Ann Example", ["Email"] = "ann@example.org" };

        // Enrollment hands back the 401 response instead of throwing, so IsUnauthorized is asked
        // about it wrapped in a WebException, as HttpWebRequest raised it.
        using (var response = Enrollment.PostEnrollmentServer(url, null, contact))
        {
            Assert.True(Enrollment.IsUnauthorized(new WebException("401", null, WebExceptionStatus.ProtocolError, response)));
        }

        var token = (await EnrollAsync()).Token;
        using (var response = Enrollment.PostEnrollmentServer(url, token, new JObject { ["Name"] = " ", ["Email"] = "ann@example.org" }))
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
        using (var response = Enrollment.PostEnrollmentServer(url, token, contact))
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }
    }

    [Fact]
    public async Task ComponentReplyGetsTheStatusCodeAndCarriesAppSettingsAsBase64Json()
    {
        var url = _api + "/enrollments/components";
        var token = (await EnrollAsync()).Token;

        var reply = Enrollment.PostEnrollmentServer<ComponentReply>(url, token, new JObject
        {
            ["IsRdsSelected"] = true,
            ["IsDataCollectionSelected"] = true,
            ["InstanceId"] = "AX-1001",
        });

        Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
        Assert.StartsWith(_server.BaseUrl, reply.BrokerUrl);
        var appSettings = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(reply.AppSettingString)));
        Assert.Equal("AX-1001", (string)appSettings["Instrument"]["InstanceId"]);
        Assert.True((bool)appSettings["DataCollection"]["Enabled"]);

        // An instrument without data collection is refused; the status reaches the reply.
        var other = (await EnrollAsync("AX-1002", "SN-20002")).Token;
        var refused = Enrollment.PostEnrollmentServer<ComponentReply>(url, other, new JObject
        {
            ["IsRdsSelected"] = false,
            ["IsDataCollectionSelected"] = true,
            ["InstanceId"] = "AX-1002",
        });

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task IoTHubUrlComesFromTheIotHubUrlCall()
    {
        var reply = await Enrollment.GetEnrollmentServer<IoTHubReply>(_api + "/enrollments/iothubUrl");

        Assert.StartsWith(_server.BaseUrl, reply.IoTHubUrl);

        // Where nothing answers there is no HTTP response: its WebException reaches the caller,
        // which DecodeException reads as a network error.
        await Assert.ThrowsAsync<WebException>(() => Enrollment.GetEnrollmentServer<IoTHubReply>($"http://127.0.0.1:{FreePort()}/enrollments/iothubUrl"));
    }

    [Fact]
    public void UnenrollmentGoesWithTheUnenrollTokenOfAKnownInstrument()
    {
        var parameters = new JObject
        {
            ["InstanceId"] = "AX-1001",
            ["SerialNumber"] = "SN-20001",
            ["MachineIdentifier"] = "BFEBFBFF000906EA",
            ["Language"] = "de",
            ["Country"] = "Germany",
        };
        var token = Enrollment.PostEnrollmentServer<UnenrollTokenReply>(_api + "/unenrollments/token", null, parameters).Token;

        Assert.False(string.IsNullOrEmpty(token));
        var result = new JObject { ["RdsUninstalled"] = 1, ["DataCollectorUninstalled"] = 1, ["ErrorMessage"] = string.Empty };
        using (var response = Enrollment.PostEnrollmentServer(_api + "/unenrollments", token, result))
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        // An unknown instrument gets no token, which PostUnenrollEnd reports as a failed unenroll.
        parameters["SerialNumber"] = "SN-99999";
        Assert.Null(Enrollment.PostEnrollmentServer<UnenrollTokenReply>(_api + "/unenrollments/token", null, parameters).Token);
    }

    [Fact]
    public void RegionXmlFetchedFromTheServerGivesTheProdUrlToEnrollAgainst()
    {
        var settingsFile = Path.Combine(Path.GetDirectoryName(typeof(Connect.Utils.EnrollApis).Assembly.Location), "Connect.Utils.json");
        var saved = File.ReadAllText(settingsFile);
        var savedTime = File.GetLastWriteTimeUtc(settingsFile);
        try
        {
            var settings = JObject.Parse(saved);
            settings["RegionXmlUrl"] = _server.BaseUrl + "/config/regions.xml";
            File.WriteAllText(settingsFile, settings.ToString());

            var xml = Connect.Utils.EnrollApis.GetRegionXmlText();

            var germany = RegionConfigHelper.GetAllCountries(xml, "de-DE").Single(c => c.Abbreviation == "DE");
            Assert.Equal("Deutschland", germany.LocalizedCountryName);
            var region = RegionConfigHelper.GetRegionInfo(xml, germany.Abbreviation);
            Assert.Equal("EU", region.Name);
            Assert.Equal(_server.BaseUrl + "/api/v1", region.EnrollServerUrls.Single(u => u.EnvName == "Prod").EnvUrl);
        }
        finally
        {
            File.WriteAllText(settingsFile, saved);
            File.SetLastWriteTimeUtc(settingsFile, savedTime);
        }
    }
}
