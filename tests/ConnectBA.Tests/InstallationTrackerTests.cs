/*
 * Drives an InstallationTracker through its record, summary and filter methods and checks what it
 * logs. The tracker comes from its non-public constructor, and xUnit makes a new test object for
 * each test, so each test starts with an empty tracker. Summaries go out through _engine, and
 * _burn holds the logged lines that the asserts read.
 */
using System.Reflection;
using BurnStandIn;
using ConnectBA.Logging;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace ConnectBA.Tests;

public class InstallationTrackerTests
{
    private readonly BurnEngine _burn = new BurnEngine();
    private readonly Engine _engine;
    private readonly InstallationTracker _tracker =
        (InstallationTracker)Activator.CreateInstance(typeof(InstallationTracker), nonPublic: true);

    public InstallationTrackerTests()
    {
        _engine = BurnHost.CreateEngine(_burn);
    }

    [Fact]
    public void PackageSummaryMarksNonZeroExitCodesFailedAndCountsThem()
    {
        _tracker.RecordPackageResult("SyncClientInstaller", "Install", 0, false);
        _tracker.RecordPackageResult("TeamViewerHost", "Install", unchecked((int)0x80070643), false);
        _tracker.RecordPackageResult("NotificationClientInstaller", "Install", 3010, true);

        _tracker.LogPackageSummary(_engine);

        // Assert.Single shows that the table and its overall line are written as one
        // Standard-level log call.
        var text = Assert.Single(_burn.Lines(LogLevel.Standard));
        Assert.Contains("SyncClientInstaller", text);
        Assert.Matches(@"SyncClientInstaller\s+Install\s+0x00000000\s+OK", text);
        Assert.Matches(@"TeamViewerHost\s+Install\s+0x80070643\s+FAILED", text);
        // A true fourth argument does not make a non-zero code OK: 3010 prints as 0x00000BC2 and
        // counts as failed, which gives 1/3 succeeded.
        Assert.Matches(@"NotificationClientInstaller\s+Install\s+0x00000BC2\s+FAILED", text);
        Assert.Contains("Overall: 1/3 succeeded, 2 failed", text);
    }

    [Fact]
    public void ApiCallSummaryKeepsTheTailOfLongUrisAndCountsNonSuccessStatuses()
    {
        // This URI is 96 characters long, and the summary keeps "..." followed by its last 52
        // characters.
        var longUri = "https://enroll.example.invalid/api/v3/" + new string('x', 40) + "/enrollments/token";
        _tracker.RecordApiCall("POST", longUri, "200", 1.26);
        _tracker.RecordApiCall("GET", "/enrollments/iothubUrl", "OK", 0.5);
        _tracker.RecordApiCall("POST", "/enrollments/events", "401", 0.2);
        _tracker.RecordApiCall("POST", "/unenrollments", null, 0.1);

        _tracker.LogApiCallSummary(_engine);

        var text = Assert.Single(_burn.Lines());
        Assert.Contains("..." + longUri.Substring(longUri.Length - 52), text);
        Assert.DoesNotContain(longUri, text);
        Assert.Contains("1.3s", text);
        // 1.26 seconds shows as 1.3s. "200" and "OK" count as success, while "401" and the null
        // status make the 2 failures.
        Assert.Contains("Total: 4 calls, 2 failed", text);
    }

    [Fact]
    public void TimingSummaryListsEachPhaseAndTheTotal()
    {
        // StartTracking is called before the phases begin. Each phase is then listed with its
        // seconds to one decimal, followed by the total.
        _tracker.StartTracking();
        _tracker.BeginPhase("Detect");
        _tracker.BeginPhase("Package Install");

        _tracker.LogTimingSummary(_engine);

        var text = Assert.Single(_burn.Lines());
        Assert.Matches(@"  Detect\s+\d+\.\ds", text);
        Assert.Matches(@"  Package Install\s+\d+\.\ds", text);
        Assert.Matches(@"  Total\s+\d+\.\ds", text);
    }

    [Fact]
    public void EmptySummariesWriteNothing()
    {
        _tracker.LogPackageSummary(_engine);
        _tracker.LogApiCallSummary(_engine);

        // With nothing recorded, neither summary logs a line.
        Assert.Empty(_burn.Lines());
    }

    [Fact]
    public void ProgressIsLoggedForANewPackageEveryFivePercentAndAtTheEnds()
    {
        // Trace: A's first report, 1, is logged; 5 is only 4 past it, while 6 is 5 past. B is a
        // new package, so 7 is logged; 10 is 3 past it, 12 is 5 past, and 100 is logged both
        // times.
        Assert.True(_tracker.ShouldLogProgress("A", 1));
        Assert.False(_tracker.ShouldLogProgress("A", 5));
        Assert.True(_tracker.ShouldLogProgress("A", 6));
        Assert.True(_tracker.ShouldLogProgress("B", 7));
        Assert.False(_tracker.ShouldLogProgress("B", 10));
        Assert.True(_tracker.ShouldLogProgress("B", 12));
        Assert.True(_tracker.ShouldLogProgress("B", 100));
        Assert.True(_tracker.ShouldLogProgress("B", 100));
    }

    [Fact]
    public void OnlyFatalErrorAndWarningMsiMessagesAreLogged()
    {
        // Fatal exit, error and warning messages are logged; info and action-start messages are
        // not.
        Assert.True(_tracker.ShouldLogMsiMessage(InstallMessage.FatalExit, "A"));
        Assert.True(_tracker.ShouldLogMsiMessage(InstallMessage.Error, "A"));
        Assert.True(_tracker.ShouldLogMsiMessage(InstallMessage.Warning, "A"));
        Assert.False(_tracker.ShouldLogMsiMessage(InstallMessage.Info, "A"));
        Assert.False(_tracker.ShouldLogMsiMessage(InstallMessage.ActionStart, "B"));
    }
}
