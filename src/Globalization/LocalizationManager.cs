using System.Globalization;

namespace LorveDor.Installer.Globalization
{
    /// <summary>
    /// Narrows a desired culture to one the installer has strings for.
    /// </summary>
    public class LocalizationManager : ILocalizationManager
    {
        private readonly ISupportedLocalesProvider supportedLocalesProvider;

        public LocalizationManager(ISupportedLocalesProvider supportedLocalesProvider)
        {
            this.supportedLocalesProvider = supportedLocalesProvider;
        }

        /// <summary>
        /// An exact match first, then a supported culture of the same language, else the desired
        /// culture itself. Null stands for the current UI culture.
        /// </summary>
        public CultureInfo GetBestMatchForDesiredCulture(CultureInfo? desiredCulture)
        {
            var desired = desiredCulture ?? CultureInfo.CurrentUICulture;
            var supported = supportedLocalesProvider.SupportedLocales.ToList();

            return supported.FirstOrDefault(c => string.Equals(c.Name, desired.Name, StringComparison.OrdinalIgnoreCase))
                ?? supported.FirstOrDefault(c => c.TwoLetterISOLanguageName == desired.TwoLetterISOLanguageName)
                ?? desired;
        }
    }
}
