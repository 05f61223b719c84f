using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using ConnectBA.Properties;

namespace ConnectBA.Tests;

/// <summary>
/// ConnectBA.dll carries WPF's ThemeInfo attribute, and .NET's ResourceManager reads every
/// attribute of the assembly it serves, which needs PresentationFramework, absent here. The tests
/// therefore hand Properties.Resources a manager that reads the same embedded resources directly.
/// </summary>
internal sealed class EmbeddedResources : ResourceManager
{
    private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

    private EmbeddedResources()
    {
        var assembly = typeof(Resources).Assembly;
        using var reader = new ResourceReader(assembly.GetManifestResourceStream("ConnectBA.Properties.Resources.resources"));
        foreach (DictionaryEntry entry in reader)
        {
            _strings[(string)entry.Key] = entry.Value as string;
        }
    }

    public override string GetString(string name, CultureInfo culture) =>
        _strings.TryGetValue(name, out var value) ? value : null;

    [ModuleInitializer]
    internal static void Install() =>
        typeof(Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new EmbeddedResources());
}
