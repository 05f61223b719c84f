/*
 * Runs the connectivity check end to end against local addresses and a saved proxy setting. Check
 * wraps the given hosts in mapper JSON. RunNetworkCheck then picks a profile from the saved proxy
 * settings, measures each enabled host and compares it with that profile's expectations. The saved
 * settings live outside the test object, so the constructor clears them and Dispose puts back
 * whatever was there before.
 */
using System.Net;
using System.Net.Sockets;
using ConnectBA.NetworkChecker;
using ConnectBA.NetworkChecker.Models;
using ConnectBA.NetworkChecker.Service;
using ProxyFramework.Helpers;
using ProxyFramework.Models;
using Xunit;

namespace ConnectBA.Tests;

/// <summary>
/// The connectivity check as the wizard runs it: a network mapper reply, a ProfileManager and the
/// saved proxy settings. Every host is on this machine: 127.0.0.x literals and localhost, whose
/// port 443 is closed, and listeners that stand in for a trusted proxy.
/// </summary>
public class NetworkCheckTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this reads the settings before they
    /// are cleared.
    /// </summary>
    private readonly ProxySettings _savedBefore = ProxyHelper.GetSavedProxySettings();
    private readonly LineLogger _logger = new LineLogger();

    public NetworkCheckTests()
    {
        ProxyHelper.ClearProxySettings();
    }

    public void Dispose()
    {
        if (_savedBefore != null)
        {
            ProxyHelper.SaveProxySettings(_savedBefore);
        }
        else
        {
            ProxyHelper.ClearProxySettings();
        }
    }

    private sealed class LineLogger : ConnectBA.NetworkChecker.Interfaces.ILogger
    {
        public List<string> Lines { get; } = new List<string>();

        /// <summary>A line starting with this ends the check, as a cancel would.</summary>
        public string StopAt { get; set; }

        public void Log(string message)
        {
            // The lock guards the list in case the check logs from more than one thread.
            lock (Lines)
            {
                Lines.Add(message);
            }
            // The line is stored before the throw, so the line that stopped the check is the last
            // one in Lines.
            if (StopAt != null && message.StartsWith(StopAt))
            {
                throw new OperationCanceledException(message);
            }
        }
    }

    /// <summary>
    /// ToList runs through every result before the asserts look at them.
    /// </summary>
    private List<HostCheckResult> Check(string hostsJson) =>
        NetworkCheckHelper.RunNetworkCheck(_logger, "{ \"IoTHubUrl\": \"https://127.0.0.1/hub\", \"hosts\": {" + hostsJson + "} }", new ProfileManager()).ToList();

    [Fact]
    public void EachEnabledHostIsMeasuredAndComparedWithItsNoProxyExpectations()
    {
        var results = Check("""
            "127.0.0.1": { "Status": "Enabled", "Category": "azure", "NoProxy": { "Network": "CONN FAIL" } },
            "127.0.0.2": { "Status": "Disabled", "Category": "azure", "NoProxy": { "Network": "CONN FAIL" } },
            "localhost": { "Category": "oblerel", "NoProxy": { "Network": "CONN OK, DNS FAILED" } }
            """);

        Assert.Equal(new[] { "127.0.0.1", "localhost" }, results.Select(r => r.Host));
        Assert.Equal(new[] { "OK", "FAIL" }, results.Select(r => r.Status));
        Assert.Equal(new[] { "azure", "oblerel" }, results.Select(r => r.Category));
        Assert.All(results, r => Assert.Equal("enabled", r.HostStatus));
        Assert.All(results, r => Assert.Equal("CONN FAIL", r.Actual.Network));
        Assert.Equal("127.0.0.1", results[1].Actual.IP);
        Assert.Contains("Loading 'NoProxy' expectations.", _logger.Lines);
    }

    [Fact]
    public async Task ManualProxyTunnelReachesTheHostAndAClosedProxyPortFailsIt()
    {
        const string Hosts = """
            "localhost": { "Category": "oblerel", "ExplicitTrustedProxy": { "Network": "CONN OK", "SSL": "OK", "Connection": "ANY-FAIL" } }
            """;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        ProxyHelper.SaveProxySettings(new ProxySettings { ProxyType = ProxyType.Manual, ProxyAddress = "127.0.0.1", Port = port });
        var connectLines = new List<string>();
        // Plays the proxy for one client: it keeps the request line, reads headers up to the blank
        // line, and answers 200 so the tunnel counts as open.
        var proxy = Task.Run(() =>
        {
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                connectLines.Add(reader.ReadLine());
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                var reply = "HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray();
                stream.Write(reply, 0, reply.Length);
            }
        });

        var open = Assert.Single(Check(Hosts));
        // The listener is stopped and its task awaited before the second check. That check
        // therefore meets a refused proxy port, and connectLines is complete.
        listener.Stop();
        await proxy;
        var closed = Assert.Single(Check(Hosts));

        // Only the first check reached the proxy, and it asked to tunnel to localhost on port 443.
        Assert.Equal(new[] { "CONNECT localhost:443 HTTP/1.1" }, connectLines);
        Assert.Equal("CONN OK", open.Actual.Network);
        // SSL and the HTTPS request go direct to localhost:443, which is closed: the connection
        // result is a failure, and a refused connection leaves SSL at OK.
        Assert.Equal("OK", open.Actual.SSL);
        Assert.NotEqual("OK", open.Actual.Connection);
        // The expected Connection is ANY-FAIL, so the failed request still gives OK overall.
        Assert.Equal("OK", open.Status);
        Assert.Equal("CONN FAIL", closed.Actual.Network);
        Assert.Equal("FAIL", closed.Status);
    }

    /// <summary>
    /// Every row measures CONN FAIL, either going direct to closed port 443 or through port 1.
    /// NoProxy, or Manual with a blank address, selects the NoProxy profile, which expects CONN OK
    /// and so fails. Manual with an address selects ExplicitTrustedProxy, which expects CONN FAIL
    /// and so passes.
    /// </summary>
    [Theory]
    [InlineData(ProxyType.NoProxy, null, "NoProxy", "FAIL")]
    [InlineData(ProxyType.Manual, "127.0.0.1", "ExplicitTrustedProxy", "OK")]
    [InlineData(ProxyType.Manual, " ", "NoProxy", "FAIL")]
    public void SavedProxySettingsChooseTheProfileTheHostIsComparedWith(ProxyType type, string address, string profile, string status)
    {
        ProxyHelper.SaveProxySettings(new ProxySettings { ProxyType = type, ProxyAddress = address, Port = 1 });

        var result = Assert.Single(Check("""
            "127.0.0.1": { "NoProxy": { "Network": "CONN OK" }, "ExplicitTrustedProxy": { "Network": "CONN FAIL" } }
            """));

        Assert.Contains($"Selected Network Profile for Comparison: {profile}", _logger.Lines);
        Assert.Equal("CONN FAIL", result.Actual.Network);
        Assert.Equal(status, result.Status);
    }

    [Fact]
    public void NumberedHostsOfAWildcardPatternAreMeasuredWithThePatternsExpectations()
    {
        // Every numbered host is a name under teamviewer.com, which no test may look up, so the
        // check is stopped as the first one is about to be measured.
        _logger.StopAt = "--- Testing:";

        // The wildcard key expands to numbered hosts, the first putting 1 in place of the star.
        // The cancel thrown by the logger comes out of Check unchanged.
        Assert.Throws<OperationCanceledException>(() => Check("""
            "x*.teamviewer.com": { "Category": "teamviewer", "NoProxy": { "Network": "CONN OK" } }
            """));

        Assert.DoesNotContain(_logger.Lines, l => l.StartsWith("Warning"));
        Assert.Equal("--- Testing: x1.teamviewer.com ---", _logger.Lines.Last());
    }

    [Fact]
    public async Task ProxyThatNeverAnswersTheConnectFailsThePortTestWithinItsTimeout()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ProxyHelper.SaveProxySettings(new ProxySettings { ProxyType = ProxyType.Manual, ProxyAddress = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port });
        var silent = listener.AcceptTcpClientAsync();
        var watch = System.Diagnostics.Stopwatch.StartNew();

        // The listener accepts the connection but never answers, so only the port test's own
        // timeout can end it. The 5-second delay keeps a hang from blocking the run, and the
        // 0.9-second lower bound shows the test waited rather than returning at once.
        var test = Task.Run(() => TcpPortTester.TestPortWithSmartProxy("127.0.0.1", 443, 1, null, "localhost"));
        bool finished = await Task.WhenAny(test, Task.Delay(5000)) == test;
        watch.Stop();
        (await silent).Close();
        listener.Stop();

        Assert.True(finished, "the port test still waits for the proxy's reply");
        Assert.False(await test);
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 5);
    }
}
