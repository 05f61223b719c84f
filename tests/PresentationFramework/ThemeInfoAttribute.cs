// Stand-in for WPF's PresentationFramework in the test process (.NET 10 on Linux, where WPF does
// not exist). ConnectBA.dll carries [assembly: ThemeInfo(...)]; reading any attribute of that
// assembly (ResourceManager does, for Properties.Resources) resolves the type of each assembly
// attribute, so the test process must be able to load ThemeInfoAttribute. Only that attribute and
// its enum, with the constructor the assembly attribute names.
namespace System.Windows
{
    public enum ResourceDictionaryLocation
    {
        None = 0,
        SourceAssembly = 1,
        ExternalAssembly = 2
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ThemeInfoAttribute : Attribute
    {
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation)
        {
        }
    }
}
