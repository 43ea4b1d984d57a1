using System.Globalization;

namespace LorveDor.Installer.Globalization
{
    /// <summary>
    /// The cultures that have strings: Properties/Strings.resx holds English only.
    /// </summary>
    public class InstallerSupportedLocalesProvider : ISupportedLocalesProvider
    {
        public IEnumerable<CultureInfo> SupportedLocales { get; } = [new CultureInfo("en-US")];
    }
}
