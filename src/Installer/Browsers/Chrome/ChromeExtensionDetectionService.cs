using System;

namespace LorveDor.Installer.Installer.Browsers.Chrome
{
    /// <inheritdoc />
    public sealed class ChromeExtensionDetectionService : ChromiumExtensionDetectionService, IChromeExtensionDetectionService
    {
        public ChromeExtensionDetectionService(IDirectory directory)
            : base(directory)
        {
        }

        /// <summary>
        /// Default per-user Chrome profile root that the shared Chromium scan looks through.
        /// </summary>
        protected override string ResolveUserDataPath() =>
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
    }
}
