/*
 * Chooses between the Dark.xaml and Light.xaml resource dictionaries. A "--theme" command-line
 * value takes precedence: "dark" in any letter case selects dark, and any other value selects
 * light. Otherwise the Windows AppsUseLightTheme registry value decides, where 0 means dark and a
 * missing value means light. The decision is re-read on every call.
 */
using Microsoft.Win32;
using System;
using System.Windows;

namespace LorveDor.Installer.Themes
{
    public class RegistryThemeProvider : IThemeProvider
    {
        private const string RegistryKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string RegistryValue = "AppsUseLightTheme";

        public ResourceDictionary GetThemeResourceResourceDictionary()
        {
            string resourcePath = $"pack://application:,,,/Themes/{(IsDarkTheme() ? "Dark" : "Light")}.xaml";
            return new ResourceDictionary { Source = new Uri(resourcePath, UriKind.Absolute) };
        }

        public bool IsDarkTheme()
        {
            if (Installer.CommandLineProvider.TryGetCommandLineParameter("--theme", out string themeValue))
            {
                return string.Equals(themeValue, "dark", StringComparison.OrdinalIgnoreCase);
            }

            object value = Registry.GetValue(RegistryKey, RegistryValue, null);
            return value != null && (int)value == 0;
        }
    }
}
