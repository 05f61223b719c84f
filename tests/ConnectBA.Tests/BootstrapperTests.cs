using System.IO.Compression;
using BurnStandIn;
using ConnectBA.Eula;
using ConnectBA.Helpers;
using ConnectBA.Logging;
using ConnectBA.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConnectBA.Tests;

public class BootstrapperTests
{
    private readonly BurnEngine _burn = new BurnEngine();
    private readonly Model _model;

    public BootstrapperTests()
    {
        _model = BurnHost.StartModel(_burn);
    }

    [Fact]
    public void PlanRecordsThePlannedActionAndPlansAwayOnlyTheNetfxPrerequisite()
    {
        ConnectBootstrapper.Plan(LaunchAction.Uninstall);

        Assert.Equal(LaunchAction.Uninstall, _model.PlannedAction);
        Assert.Equal(new[] { LaunchAction.Uninstall }, _burn.PlannedActions);

        // Burn asks the bootstrapper for each package; the view models answer as in Run.
        _ = new RootViewModel();
        _model.Engine.StringVariables["MbaNetfxPackageId"] = "NetFx48Web";
        var netfx = RequestState.Present;
        var syncClient = RequestState.Present;
        ((IBootstrapperApplication)_model.Bootstrapper).OnPlanPackageBegin("NetFx48Web", ref netfx);
        ((IBootstrapperApplication)_model.Bootstrapper).OnPlanPackageBegin("SyncClientInstaller", ref syncClient);
        Assert.Equal(RequestState.None, netfx);
        Assert.Equal(RequestState.Present, syncClient);
    }

    [Fact]
    public void UninstallRemovesTheConfigFilesAndTheirFolderAndFindsNothingToDoOnceItIsGone()
    {
        var config = Path.Combine(InstallationViewModel.ApplicationData, "config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "appsettings.sync.json"), "{}");
        File.WriteAllText(Path.Combine(config, "instrument.json"), "{}");
        var installation = new RootViewModel().InstallationViewModel;

        installation.UninstallAppSettingsAndInstrumentFile();

        Assert.False(Directory.Exists(config));
        installation.UninstallAppSettingsAndInstrumentFile();
    }

    [Theory]
    [InlineData("en-US", nameof(Resources.EulaEn))]
    [InlineData("de-DE", nameof(Resources.EulaDe))]
    [InlineData("es-ES", nameof(Resources.EulaEs))]
    [InlineData("es-MX", nameof(Resources.EulaEsMx))]
    [InlineData("fr-FR", nameof(Resources.EulaFr))]
    [InlineData("it-IT", nameof(Resources.EulaIt))]
    [InlineData("ja-JP", nameof(Resources.EulaJp))]
    [InlineData("ko-KR", nameof(Resources.EulaKr))]
    [InlineData("zh-CN", nameof(Resources.EulaCn))]
    [InlineData("pt-PT", nameof(Resources.EulaPt))]
    [InlineData("pt-BR", nameof(Resources.EulaPt))]
    public void EachListedCultureGetsItsOwnLicenceText(string culture, string resourceKey)
    {
        var eula = EulaContent.GetEula(culture);

        Assert.Equal(Resources.ResourceManager.GetString(resourceKey), eula);
        Assert.Empty(_burn.Lines(LogLevel.Error));
    }

    [Theory]
    [InlineData("en-GB")]
    [InlineData("de")]
    [InlineData(null)]
    public void AnUnknownCultureFallsBackToEnglishAndLogsAnError(string culture)
    {
        Assert.Equal(Resources.EulaEn, EulaContent.GetEula(culture));
        Assert.Single(_burn.Lines(LogLevel.Error));
    }

    [Fact]
    public void RedactionHidesTokensPasswordsAndSecretsAtAnyDepth()
    {
        var body = new JObject
        {
            ["InstanceId"] = "INST-1",
            ["Token"] = "abc",
            ["Proxy"] = new JObject { ["ProxyPassword"] = "p", ["Address"] = "127.0.0.1" },
            ["ClientSecret"] = "s"
        };

        var redacted = JObject.Parse(SecureLogger.RedactSensitiveJsonData(body));

        Assert.Equal("INST-1", (string)redacted["InstanceId"]);
        Assert.Equal("127.0.0.1", (string)redacted["Proxy"]["Address"]);
        Assert.DoesNotContain("abc", redacted.ToString());
        Assert.DoesNotContain("\"p\"", redacted.ToString());
        Assert.DoesNotContain("\"s\"", redacted.ToString());
        Assert.Equal("abc", (string)body["Token"]);
    }

    [Fact]
    public void LogZipHoldsTheBundleLogAndItsPackageLogsAndIsNotRebuiltWithinFiveSeconds()
    {
        var folder = Directory.CreateTempSubdirectory("connectba-logs").FullName;
        var mainLog = Path.Combine(folder, "Setup_20250101.log");
        File.WriteAllText(mainLog, "bundle");
        File.WriteAllText(Path.Combine(folder, "Setup_20250101_000_SyncClientInstaller.log"), "package");
        File.WriteAllText(Path.Combine(folder, "Other.log"), "not ours");
        _model.Engine.StringVariables["WixBundleLog"] = mainLog;

        var zipPath = LogZipHelper.CreateLogZipOnError();

        Assert.Equal(folder, Path.GetDirectoryName(zipPath));
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            Assert.Equal(
                new[] { "Setup_20250101.log", "Setup_20250101_000_SyncClientInstaller.log" },
                zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        }

        File.WriteAllText(Path.Combine(folder, "Setup_20250101_001_TeamViewerHost.log"), "later");
        Assert.Equal(zipPath, LogZipHelper.CreateLogZipOnError());
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            Assert.Equal(2, zip.Entries.Count);
        }
        Assert.Contains(_burn.Lines(), l => l.StartsWith("[LogZip] Skipping zip creation"));
    }
}
