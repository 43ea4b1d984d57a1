using System.Collections.Generic;
using System.Globalization;

#nullable enable

namespace LorveDor.Installer.Globalization
{
    /// <summary>
    /// Represents the system for retrieving the currently supported application locales, as well as
    /// providing (and applying) the ideal culture info from the supported set of locales.
    /// </summary>
    public interface ILocalizationManager
    {
        /// <summary>
        /// From the given desired cultures, returns the first culture that matches the set of application locales. If
        /// no exact match exists, the nearest neighbor is returned. If no exact or related cultures exist, the original
        /// desired culture is returned.
        /// </summary>
        CultureInfo GetBestMatchForDesiredCulture(CultureInfo? desiredCulture);
    }

    /// <summary>
    /// Represents an accessor to the supported locales for the application. This typically is a hardcoded list of all
    /// supported application localizations, i.e., the available resources.
    /// </summary>
    public interface ISupportedLocalesProvider
    {
        /// <summary>
        /// Iterates the collection of supported locales for the application.
        /// </summary>
        IEnumerable<CultureInfo> SupportedLocales { get; }
    }
}
