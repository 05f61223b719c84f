/*
 * Receives Serilog events, turns each into one WiX engine log line tagged [ProxyFramework], and
 * filters repeated proxy-detection text. Emit maps the Serilog level, renders the message and
 * checks it with IsProxyMessage; matching text is logged the first time and only counted after
 * that. LogSuppressedSummary reports that count through the same engine, so it belongs after the
 * events it should cover.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;

namespace ConnectBA.Logging
{
    /// <summary>
    /// Serilog sink that forwards ProxyFramework log events to the WiX Engine log.
    /// Deduplicates noisy proxy detection messages to avoid repetitive lines.
    /// </summary>
    public sealed class WixEngineSink : ILogEventSink
    {
        private readonly Engine _engine;
        /// <summary>
        /// Holds the exact rendered text of each proxy message already logged; entries are never
        /// removed, so a repeat anywhere in the run is suppressed.
        /// </summary>
        private readonly HashSet<string> _seenProxyMessages;
        /// <summary>
        /// Counts suppressed repeats; nothing resets it, so each summary call reports the running
        /// total.
        /// </summary>
        private int _suppressedCount;

        public WixEngineSink(Engine engine)
        {
            // A null engine is rejected here, so Emit can call it without checking.
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _seenProxyMessages = new HashSet<string>();
        }

        public void Emit(LogEvent logEvent)
        {
            if (logEvent == null)
            {
                return;
            }

            try
            {
                LogLevel wixLevel = MapLevel(logEvent.Level);
                string message = logEvent.RenderMessage(null);
                if (logEvent.Exception != null)
                {
                    // Only the exception message is appended, not its type or stack trace; because
                    // it becomes part of the compared text, the same proxy line with a different
                    // exception message counts as new.
                    message = message + " | Exception: " + logEvent.Exception.Message;
                }

                // Dedup proxy detection messages — log once, then count suppressed
                if (IsProxyMessage(message))
                {
                    // HashSet.Add returns false for text already seen, so identical messages log
                    // once; text differing by any character, such as a changed address or count,
                    // logs again.
                    bool isNew = _seenProxyMessages.Add(message);
                    if (!isNew)
                    {
                        _suppressedCount++;
                        return;
                    }
                }

                // Messages that are not proxy lines skip the set and are written every time; any
                // exception in this method is dropped by the catch below.
                _engine.Log(wixLevel, $"[ProxyFramework] {message}");
            }
            catch
            {
                // Swallow sink errors — log infrastructure bugs are not reported to WiX
            }
        }

        /// <summary>
        /// Logs a summary of suppressed duplicate proxy messages.
        /// Call this from the execution phase where the sink is available.
        /// </summary>
        public void LogSuppressedSummary()
        {
            // Nothing is written when no repeats were suppressed.
            if (_suppressedCount > 0)
            {
                _engine.Log(LogLevel.Standard,
                    $"[ProxyFramework] Suppressed {_suppressedCount} duplicate proxy detection log lines (result unchanged)");
            }
        }

        /// <summary>
        /// Determines whether a log message is one of the repetitive proxy detection lines.
        /// </summary>
        private static bool IsProxyMessage(string message)
        {
            // Contains is an ordinal, case-sensitive substring test, so a fragment matches only
            // with this exact casing, e.g. "pac file" would not match "PAC file".
            return message.Contains("LoadProxySettings") ||
                   message.Contains("Starting Automatic Proxy Detection") ||
                   message.Contains("Method 1a:") ||
                   message.Contains("Method 1b:") ||
                   message.Contains("Method 2:") ||
                   message.Contains("Method 3:") ||
                   message.Contains("No traditional proxy") ||
                   message.Contains("No modern Windows proxy") ||
                   message.Contains("No environment proxy") ||
                   message.Contains("PAC file") ||
                   message.Contains("PAC script resolved") ||
                   message.Contains("Found PAC file") ||
                   message.Contains("Saved proxy settings") ||
                   message.Contains("Deleted DPAPI credentials") ||
                   message.Contains("Deleted proxy server credentials") ||
                   message.Contains("Auto-detected proxy updated") ||
                   message.Contains("ProxyType is AutoDetect, re-running") ||
                   message.Contains("AutoDetect mode: returning system proxy") ||
                   message.Contains("Stored proxy settings cleared") ||
                   message.Contains("Cleared proxy settings") ||
                   message.Contains("No proxy detected") ||
                   message.Contains("Checking traditional proxy") ||
                   message.Contains("Checking modern Windows proxy") ||
                   message.Contains("Checking environment variables") ||
                   message.Contains("Checking PAC file");
        }

        /// <summary>
        /// Information and Warning each land one step lower on the WiX scale, as Verbose and
        /// Standard, while Error and Fatal both become Error.
        /// </summary>
        private static LogLevel MapLevel(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Verbose:
                case LogEventLevel.Debug:
                    return LogLevel.Debug;
                case LogEventLevel.Information:
                    return LogLevel.Verbose;
                case LogEventLevel.Warning:
                    return LogLevel.Standard;
                case LogEventLevel.Error:
                case LogEventLevel.Fatal:
                    return LogLevel.Error;
                default:
                    // Covers any level value not listed above.
                    return LogLevel.Verbose;
            }
        }
    }
}
