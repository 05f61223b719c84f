using System.Reflection;
using BurnStandIn;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ConnectBA.Tests;

/// <summary>
/// Wraps the Burn stand-in in BootstrapperCore's Engine, whose constructor is internal.
/// </summary>
internal static class BurnHost
{
    public static Engine CreateEngine(BurnEngine burn) =>
        (Engine)Activator.CreateInstance(typeof(Engine), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { burn }, null);

    public static IEnumerable<string> Lines(this BurnEngine burn, LogLevel? level = null)
    {
        lock (burn.LogLines)
        {
            return burn.LogLines.Where(l => level == null || l.Key == level).Select(l => l.Value).ToList();
        }
    }
}
