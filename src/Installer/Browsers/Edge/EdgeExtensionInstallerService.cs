using LorveDor.Installer.Config;
using LorveDor.Installer.Installer.Elevation;

namespace LorveDor.Installer.Installer.Browsers.Edge
{
    /// <inheritdoc />
    public sealed class EdgeExtensionInstallerService : ChromiumExtensionInstallerService, IEdgeExtensionInstallerService
    {
        private readonly IAppConfiguration appConfiguration;

        public EdgeExtensionInstallerService(IAppConfiguration appConfiguration, IRegistryWriter registryWriter, IElevationQueue elevationQueue)
            : base(registryWriter, elevationQueue)
        {
            this.appConfiguration = appConfiguration;
        }

        /// <summary>
        /// Used to name this browser in the shared base class.
        /// </summary>
        protected override string BrowserName => "Edge";

        /// <summary>
        /// The 64-bit and WOW6432Node key paths are both supplied for the base class to pick from.
        /// </summary>
        protected override string ExtensionsKeyPath => @"SOFTWARE\Microsoft\Edge\Extensions";

        protected override string ExtensionsWow64KeyPath => @"SOFTWARE\Wow6432Node\Microsoft\Edge\Extensions";

        /// <summary>
        /// Read from configuration on every access, not stored when the service is built.
        /// </summary>
        protected override string ExtensionId => appConfiguration.EdgeExtensionId;

        protected override string UpdateUrl => appConfiguration.EdgeUpdateEndpoint;
    }
}
