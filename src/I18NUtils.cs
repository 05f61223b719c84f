/*
 * Switches an element's UI language at run time. It sets the thread's UI culture and loads a XAML
 * resource dictionary named after the element's type and the culture, from an i18N folder beside
 * the executing assembly. The new dictionary replaces an earlier localized one or is appended. A
 * missing file shows a message box instead.
 */
using System;
using System.Windows;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace ConnectBA
{
    public static class I18NUtils
    {
        private static string GetElementName(FrameworkElement element)
        {
            // Keeps the last dot-separated segment: "ConnectBA.MainWindow" gives "MainWindow", and
            // a type name without a dot gives an empty name.
            string[] partsOfName = element.GetType().ToString().Split('.');
            string elementName = "";
            if (partsOfName.Length >= 2)
            {
                elementName = partsOfName[partsOfName.Length - 1];
            }
            return elementName;
        }

        public static string CurrentCultureName => CultureInfo.CurrentUICulture.Name;

        public static void SwitchLanguage(FrameworkElement element, string inFiveCharLang)
        {
            // Only the calling thread's culture changes, and it changes before the file is
            // checked, so it stays switched even when the file is missing.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(inFiveCharLang);
            SetLanguageResourceDictionary(element, GetLocXamlFilePath(GetElementName(element), inFiveCharLang));
        }

        private static string GetLocXamlFilePath(string elementName, string inFiveCharLang)
        {
            // For "MainWindow" and "de-DE" this gives "<assembly
            // folder>\i18N\MainWindow.de-DE.xaml".
            string xamlFileName = elementName + "." + inFiveCharLang + ".xaml";
            var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            return $@"{assemblyPath}\i18N\{xamlFileName}";
        }

        private static void SetLanguageResourceDictionary(FrameworkElement element, string inFile)
        {
            // Set the Resource file specific to the language. 
            if (File.Exists(inFile))
            {
                ResourceDictionary dict = new ResourceDictionary { Source = new Uri(inFile) };
                // The loc file could be there already, see if we can remove it first.
                int removeIx = -1;
                for (int i = 0; i < element.Resources.MergedDictionaries.Count; i++)
                {
                    ResourceDictionary rd = element.Resources.MergedDictionaries[i];
                    // A localized dictionary is recognised by a ResourceDictionaryName entry
                    // starting with "Loc-". The new file needs such an entry too, or the next
                    // switch appends another dictionary instead of replacing it.
                    if (rd.Contains("ResourceDictionaryName"))
                    {
                        string name = rd["ResourceDictionaryName"].ToString();
                        if (name.StartsWith("Loc-", StringComparison.Ordinal))
                        {
                            removeIx = i;
                            break;
                        }
                    }
                }
                // Replacing in place keeps the dictionary's position among the merged ones, and
                // position decides precedence, since later merged dictionaries win lookups.
                if (removeIx == -1)
                {
                    element.Resources.MergedDictionaries.Add(dict);
                }
                else
                {
                    // Replace the resource file at the determined pos with current file
                    element.Resources.MergedDictionaries[removeIx] = dict;
                }
            }
            else
            {
                MessageBox.Show(string.Format(GetResource("FileNotFound"), inFile));
            }
        }

        private static string GetResource(string key)
        {
            try
            {
                Window mainWindow = Application.Current.MainWindow;
                // Only the main window's first merged dictionary is searched, and any exception is
                // swallowed. With no main window, "FileNotFound" comes back as the key itself,
                // which has no {0}, so the message box shows just that word.
                if (mainWindow?.Resources.MergedDictionaries.Count > 0)
                {
                    ResourceDictionary resourceDictionary = mainWindow.Resources.MergedDictionaries[0];
                    if (resourceDictionary.Contains(key))
                    {
                        return resourceDictionary[key]?.ToString() ?? key;
                    }
                }
            }
            catch { /* ignore */ }

            return key; // Fallback to the key itself
        }
    }
}
