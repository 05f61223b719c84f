// Stand-in for Burn, the WiX 3 engine that hosts the bootstrapper application. Burn is a host
// program and is not rebuilt here: this class only answers the IBootstrapperEngine calls the
// bootstrapper makes. It keeps string variables and records log lines and the planned actions;
// Detect, Apply and Quit start nothing. Members nothing calls, the numeric and version variables
// among them, throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnStandIn
{
    public sealed class BurnEngine : IBootstrapperEngine
    {
        private const int S_OK = 0;
        private const int E_MOREDATA = unchecked((int)0x800700EA);
        private const int E_NOTFOUND = unchecked((int)0x80070490);

        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();

        public List<KeyValuePair<LogLevel, string>> LogLines { get; } = new List<KeyValuePair<LogLevel, string>>();
        public List<LaunchAction> PlannedActions { get; } = new List<LaunchAction>();

        public void Log(LogLevel level, string message)
        {
            lock (LogLines)
            {
                LogLines.Add(new KeyValuePair<LogLevel, string>(level, message));
            }
        }

        public int GetVariableString(string name, IntPtr value, ref int capacity)
        {
            string text;
            lock (_variables)
            {
                if (!_variables.TryGetValue(name, out text) || text == null)
                {
                    return E_NOTFOUND;
                }
            }
            if (value == IntPtr.Zero || capacity <= text.Length)
            {
                capacity = text.Length + 1;
                return E_MOREDATA;
            }
            var chars = (text + "\0").ToCharArray();
            Marshal.Copy(chars, 0, value, chars.Length);
            capacity = text.Length;
            return S_OK;
        }

        public void SetVariableString(string name, IntPtr value)
        {
            lock (_variables)
            {
                _variables[name] = value == IntPtr.Zero ? null : Marshal.PtrToStringUni(value);
            }
        }

        /// <summary>
        /// Burn runs detection and raises the detect events ending in DetectComplete; this stub
        /// raises none of them.
        /// </summary>
        public void Detect(IntPtr hwndParent)
        {
        }

        /// <summary>
        /// Burn plans and then raises the plan events ending in PlanComplete; this stub only
        /// records the action, so no plan callback follows.
        /// </summary>
        public void Plan(LaunchAction action)
        {
            PlannedActions.Add(action);
        }

        public void Apply(IntPtr hwndParent)
        {
        }

        /// <summary>
        /// Embedded progress goes to a parent bundle; with no parent, nothing listens and the
        /// answer is always "go on".
        /// </summary>
        public void SendEmbeddedProgress(int progressPercentage, int overallPercentage, out int result)
        {
            result = 0;
        }

        public void Quit(int exitCode)
        {
        }

        public int GetVariableNumeric(string name, out long value) => throw new NotSupportedException();
        public int GetVariableVersion(string name, out long value) => throw new NotSupportedException();
        public void SetVariableNumeric(string name, long value) => throw new NotSupportedException();
        public void SetVariableVersion(string name, long value) => throw new NotSupportedException();
        public void GetPackageCount(out int packageCount) => throw new NotSupportedException();
        public int FormatString(string format, StringBuilder formattedString, ref int capacity) => throw new NotSupportedException();
        public int EscapeString(string input, StringBuilder escapedString, ref int capacity) => throw new NotSupportedException();
        public void EvaluateCondition(string condition, out bool value) => throw new NotSupportedException();
        public void SendEmbeddedError(int errorCode, string message, int uiHint, out int result) => throw new NotSupportedException();
        public void SetUpdate(string localSource, string downloadSource, long size, UpdateHashType hashType, byte[] hash, int hashSize) => throw new NotSupportedException();
        public void SetLocalSource(string packageOrContainerId, string payloadId, string path) => throw new NotSupportedException();
        public void SetDownloadSource(string packageOrContainerId, string payloadId, string url, string user, string password) => throw new NotSupportedException();
        public void CloseSplashScreen() => throw new NotSupportedException();
        public int Elevate(IntPtr hwndParent) => throw new NotSupportedException();
        public void LaunchApprovedExe(IntPtr hwndParent, string approvedExeForElevationId, string arguments, int waitForInputIdleTimeout) => throw new NotSupportedException();
    }
}
