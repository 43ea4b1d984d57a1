using LorveDor.Installer.Config;
using LorveDor.Installer.Installer.Elevation;

namespace LorveDor.Installer.Installer.Browsers.Chrome
{
    /// <inheritdoc />
    public sealed class ChromeExtensionInstallerService : ChromiumExtensionInstallerService, IChromeExtensionInstallerService
    {
        private readonly IAppConfiguration appConfiguration;

        public ChromeExtensionInstallerService(IAppConfiguration appConfiguration, IRegistryWriter registryWriter, IElevationQueue elevationQueue)
            : base(registryWriter, elevationQueue)
        {
            this.appConfiguration = appConfiguration;
        }

        protected override string BrowserName => "Chrome";

        protected override string ExtensionsKeyPath => @"SOFTWARE\Google\Chrome\Extensions";

        protected override string ExtensionsWow64KeyPath => @"SOFTWARE\Wow6432Node\Google\Chrome\Extensions";

        /// <summary>
        /// Read from configuration on every access, not stored when the service is built.
        /// </summary>
        protected override string ExtensionId => appConfiguration.ChromeSearchExtensionId;

        protected override string UpdateUrl => appConfiguration.ChromeUpdateEndpoint;
    }
}
