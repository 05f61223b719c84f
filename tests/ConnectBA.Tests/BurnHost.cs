using System.Reflection;
using BurnStandIn;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

// The code logs through the one ConnectBootstrapper.Model and keeps the proxy settings in one
// file, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConnectBA.Tests;

/// <summary>
/// Wraps the Burn stand-in in BootstrapperCore's Engine, whose constructor is internal.
/// </summary>
internal static class BurnHost
{
    public static Engine CreateEngine(BurnEngine burn) =>
        (Engine)Activator.CreateInstance(typeof(Engine), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { burn }, null);

    /// <summary>
    /// Builds the bootstrapper on the stand-in and makes its model the one the code reaches
    /// through ConnectBootstrapper.Model, as Run does.
    /// </summary>
    public static Model StartModel(BurnEngine burn)
    {
        var bootstrapper = new ConnectBootstrapper();
        typeof(BootstrapperApplication).GetProperty(nameof(BootstrapperApplication.Engine))
            .SetValue(bootstrapper, CreateEngine(burn));
        var model = new Model(bootstrapper);
        typeof(ConnectBootstrapper).GetProperty(nameof(ConnectBootstrapper.Model)).SetValue(null, model);
        return model;
    }

    public static IEnumerable<string> Lines(this BurnEngine burn, LogLevel? level = null)
    {
        lock (burn.LogLines)
        {
            return burn.LogLines.Where(l => level == null || l.Key == level).Select(l => l.Value).ToList();
        }
    }
}
