using System.Windows;

namespace LorveDor.Installer.Themes
{
    /// <summary>
    /// Chooses between the light and the dark look. Views read it once, when they are built.
    /// </summary>
    public interface IThemeProvider
    {
        /// <summary>
        /// The theme's resource dictionary (Themes/Light.xaml or Themes/Dark.xaml), which App
        /// merges into the application resources at startup.
        /// </summary>
        ResourceDictionary GetThemeResourceResourceDictionary();

        /// <summary>
        /// True when the dark theme is in use.
        /// </summary>
        bool IsDarkTheme();
    }
}
