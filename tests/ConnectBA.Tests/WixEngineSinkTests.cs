/*
 * Checks how WixEngineSink forwards Serilog events to an engine built from a recording BurnEngine,
 * whose Lines and LogLines the tests read back. xUnit builds a new instance for each test, so each
 * one starts with an empty recorder. Events are emitted first, then LogSuppressedSummary, so the
 * summary can be asserted as the last line.
 */
using BurnStandIn;
using ConnectBA.Logging;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace ConnectBA.Tests;

public class WixEngineSinkTests
{
    private readonly BurnEngine _burn = new BurnEngine();
    private readonly WixEngineSink _sink;

    public WixEngineSinkTests()
    {
        _sink = new WixEngineSink(BurnHost.CreateEngine(_burn));
    }

    /// <summary>
    /// Parses the text as a template with no properties, so the rendered message is the text
    /// itself.
    /// </summary>
    private static LogEvent Event(LogEventLevel level, string text) =>
        new LogEvent(DateTimeOffset.Now, level, null, new MessageTemplateParser().Parse(text), Array.Empty<LogEventProperty>());

    [Fact]
    public void RepeatedProxyLinesAreSuppressedAndCountedOtherLinesAlwaysPass()
    {
        for (int i = 0; i < 3; i++)
        {
            // Each pass repeats this line, but only its first copy is recorded.
            _sink.Emit(Event(LogEventLevel.Information, "Checking PAC file at wpad"));
            _sink.Emit(Event(LogEventLevel.Information, "Proxy settings dialog opened"));
        }
        _sink.Emit(Event(LogEventLevel.Information, "No proxy detected on this machine"));

        _sink.LogSuppressedSummary();

        var lines = _burn.Lines().ToList();
        Assert.Single(lines, "[ProxyFramework] Checking PAC file at wpad");
        Assert.Equal(3, lines.Count(l => l == "[ProxyFramework] Proxy settings dialog opened"));
        Assert.Contains("[ProxyFramework] No proxy detected on this machine", lines);
        // The count 2 is the three emissions minus the one copy that was recorded.
        Assert.Equal("[ProxyFramework] Suppressed 2 duplicate proxy detection log lines (result unchanged)", lines.Last());
    }

    [Fact]
    public void SummaryIsSilentWithoutDuplicates()
    {
        _sink.Emit(Event(LogEventLevel.Information, "No environment proxy"));
        _sink.LogSuppressedSummary();

        // Only the emitted line is recorded, because with nothing suppressed the summary writes
        // nothing.
        Assert.Single(_burn.Lines());
    }

    [Theory]
    [InlineData(LogEventLevel.Verbose, LogLevel.Debug)]
    [InlineData(LogEventLevel.Debug, LogLevel.Debug)]
    [InlineData(LogEventLevel.Information, LogLevel.Verbose)]
    [InlineData(LogEventLevel.Warning, LogLevel.Standard)]
    [InlineData(LogEventLevel.Error, LogLevel.Error)]
    [InlineData(LogEventLevel.Fatal, LogLevel.Error)]
    public void SerilogLevelsMapToEngineLevels(LogEventLevel level, LogLevel expected)
    {
        _sink.Emit(Event(level, "line"));

        // Information maps down to engine Verbose, Warning maps to Standard, and Verbose and Debug
        // both map to Debug.
        Assert.Equal(expected, Assert.Single(_burn.LogLines).Key);
    }
}
