using System;

namespace LorveDor.Installer.Installer.Browsers.Edge
{
    /// <inheritdoc />
    public sealed class EdgeExtensionDetectionService : ChromiumExtensionDetectionService, IEdgeExtensionDetectionService
    {
        public EdgeExtensionDetectionService(IDirectory directory)
            : base(directory)
        {
        }

        /// <summary>
        /// Default per-user Edge profile root that the shared Chromium scan looks through.
        /// </summary>
        protected override string ResolveUserDataPath() =>
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data");
    }
}
