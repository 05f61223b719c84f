/*
 * Loads one JSON config into ProfileManager and checks the expectations, categories, statuses and
 * host list it returns. Host keys are matched in order, with * as a wildcard, and any field that a
 * profile or host lacks comes back as a default.
 */
using ConnectBA.NetworkChecker.Service;
using Xunit;

namespace ConnectBA.Tests;

public class ProfileManagerTests
{
    // Key order matters: the first matching key wins, so "a*.example.com" hides "a1.example.com".
    private const string Config = """
        {
          "hosts": {
            "exact.example": { "Status": "Enabled", "Category": "azure",
              "NoProxy": { "Network": "CONN OK", "SSL": "OK", "Connection": "OK" },
              "ExplicitTrustedProxy": { "Connection": "BLOCK", "ExpectedFailCode": "403" } },
            "a*.example.com": { "Status": "DISABLED", "Category": "oblerel", "NoProxy": { "Network": "CONN OK" } },
            "a1.example.com": { "Category": "hidden", "NoProxy": { "Network": "HIDDEN" } },
            "b*c*.example": { "NoProxy": { "Network": "CONN OK" } },
            "bare.example": { "Category": null }
          }
        }
        """;

    /// <summary>
    /// SetProfile is only called when a profile is given, so the null row tests the default
    /// profile, which yields the NoProxy values.
    /// </summary>
    private static ProfileManager Loaded(string profile = null)
    {
        var manager = new ProfileManager();
        manager.LoadConfig(Config);
        if (profile != null)
        {
            manager.SetProfile(profile);
        }
        return manager;
    }

    [Theory]
    [InlineData(null, "exact.example", "CONN OK", "OK", "OK", null)]
    [InlineData("ExplicitTrustedProxy", "exact.example", "CONN FAIL", "N/A", "BLOCK", "403")]
    [InlineData("NoProxy", "a12.example.com", "CONN OK", "N/A", "N/A", null)]
    [InlineData("NoProxy", "a1.example.com", "CONN OK", "N/A", "N/A", null)]
    [InlineData("ExplicitTrustedProxy", "a12.example.com", "CONN FAIL", "N/A", "N/A", null)]
    [InlineData("NoProxy", "bxcy.example", "CONN FAIL", "N/A", "N/A", null)]
    [InlineData("Corporate", "exact.example", "CONN FAIL", "N/A", "N/A", null)]
    [InlineData("NoProxy", "unknown.example", "CONN FAIL", "N/A", "N/A", null)]
    public void ExpectationsComeFromTheFirstMatchingKeyAndTheSelectedProfile(string profile, string host, string network, string ssl, string connection, string failCode)
    {
        // The rows show the defaults: Network is CONN FAIL, SSL and Connection are N/A, there is
        // no fail code, and IP is always DNS FAILED. An unknown profile such as Corporate gets
        // them, as do an unknown host and bxcy.example, which the two-star key does not match.
        var expected = Loaded(profile).GetExpectedResult(host);

        Assert.Equal("DNS FAILED", expected.IP);
        Assert.Equal((network, ssl, connection, failCode), (expected.Network, expected.SSL, expected.Connection, expected.ExpectedFailCode));
    }

    [Theory]
    [InlineData("exact.example", "azure", "enabled")]
    [InlineData("a7.example.com", "oblerel", "disabled")]
    [InlineData("bare.example", "teamviewer", "enabled")]
    [InlineData("unknown.example", "teamviewer", "enabled")]
    public void CategoryAndStatusLookupsMatchKeysAndFallBack(string host, string category, string status)
    {
        var manager = Loaded();

        // DISABLED comes back in lower case. A null or missing category and an unknown host share
        // one fallback category, and a missing Status means enabled.
        Assert.Equal(category, manager.GetCategory(host));
        Assert.Equal(status, manager.GetStatus(host));
    }

    [Fact]
    public void HostListLeavesOutDisabledKeysAndNeedsALoadedConfig()
    {
        // Before LoadConfig, GetHosts throws. After it, keys keep their order, the disabled a* key
        // is dropped, and a wildcard key is returned as written.
        Assert.Throws<InvalidOperationException>(() => new ProfileManager().GetHosts());
        Assert.Equal(new[] { "exact.example", "a1.example.com", "b*c*.example", "bare.example" }, Loaded().GetHosts());
    }
}
