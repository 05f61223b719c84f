using System.Windows;

// BigButton's default style lives in this assembly's Themes/Generic.xaml; there are no
// theme-specific dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
