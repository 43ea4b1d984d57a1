using System.Collections.Generic;
using System.Threading.Tasks;
using LorveDor.Installer.Config;
using LorveDor.Installer.Pixels;

namespace LorveDor.Installer.Installer.Browsers
{
    /// <summary>
    /// Sends one detected pixel for each browser that has any listed extension present. Detection
    /// failures read as not installed.
    /// </summary>
    public sealed class InstalledExtensionReporter : IInstalledExtensionReporter
    {
        public const string ChromeDetectedPixel = "extension_chrome_ddgfull_detected";
        public const string EdgeDetectedPixel = "extension_edge_ddgfull_detected";
        public const string FirefoxDetectedPixel = "extension_firefox_ddgfull_detected";

        private const string BravovelSearchChromeExtensionId = "bkdgflcldnnnapblkhphbgpggdiikppg";
        private const string BravovelSearchEdgeExtensionId = "caoacbimdbbljakfhgikoodekdnlcgpk";
        private const string BravovelSearchFirefoxExtensionId = "jid1-ZAdIEUB7XOzOJw@jetpack";

        private readonly IPixelService pixelService;
        private readonly IAppConfiguration appConfiguration;
        private readonly IChromeExtensionDetectionService chrome;
        private readonly IEdgeExtensionDetectionService edge;
        private readonly IFirefoxExtensionDetectionService firefox;
        private readonly IReadOnlyList<DetectionTarget> targets;

        public InstalledExtensionReporter(
            IPixelService pixelService,
            IAppConfiguration appConfiguration,
            IChromeExtensionDetectionService chrome,
            IEdgeExtensionDetectionService edge,
            IFirefoxExtensionDetectionService firefox)
        {
            this.pixelService = pixelService;
            this.appConfiguration = appConfiguration;
            this.chrome = chrome;
            this.edge = edge;
            this.firefox = firefox;

            // Order determines pixel send order: Chrome → Edge → Firefox.
            // Edge counts both its own search extension and the search extension Chrome uses.
            targets = new[]
            {
                new DetectionTarget(
                    Service: chrome,
                    ExtensionIds: new[] { BravovelSearchChromeExtensionId },
                    PixelName: ChromeDetectedPixel),
                new DetectionTarget(
                    Service: edge,
                    ExtensionIds: new[] { BravovelSearchEdgeExtensionId, BravovelSearchChromeExtensionId },
                    PixelName: EdgeDetectedPixel),
                new DetectionTarget(
                    Service: firefox,
                    ExtensionIds: new[] { BravovelSearchFirefoxExtensionId },
                    PixelName: FirefoxDetectedPixel),
            };
        }

        public async Task ReportAsync()
        {
            // Pixels are sent one after another. An exception from SendPixelAsync stops the checks
            // for the remaining browsers.
            foreach (var target in targets)
            {
                if (IsAnyInstalled(target))
                {
                    // The pixel carries no parameters beyond its name.
                    await pixelService.SendPixelAsync(new Pixel(target.PixelName, new Dictionary<string, string>()))
                                      .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Unlike ReportAsync, these checks also use IDs from appConfiguration, so a browser can
        /// pass here without a pixel being sent.
        /// </summary>
        public bool IsBravovelExtensionInstalledInChrome() =>
            chrome.IsExtensionInstalled(BravovelSearchChromeExtensionId)
            || chrome.IsExtensionInstalled(appConfiguration.ChromeSearchExtensionId);

        /// <summary>
        /// Edge can run extensions built for Chrome, so Chrome's search IDs count for Edge too.
        /// </summary>
        public bool IsBravovelExtensionInstalledInEdge() =>
            edge.IsExtensionInstalled(appConfiguration.EdgeExtensionId)
            || edge.IsExtensionInstalled(BravovelSearchChromeExtensionId)
            || edge.IsExtensionInstalled(appConfiguration.ChromeSearchExtensionId);

        public bool IsBravovelExtensionInstalledInFirefox() =>
            firefox.IsExtensionInstalled(BravovelSearchFirefoxExtensionId);

        private static bool IsAnyInstalled(DetectionTarget target)
        {
            // Stops at the first hit, so each browser sends at most one pixel.
            foreach (var id in target.ExtensionIds)
            {
                if (target.Service.IsExtensionInstalled(id))
                {
                    return true;
                }
            }
            return false;
        }

        private sealed record DetectionTarget(
            IExtensionDetectionService Service,
            IReadOnlyList<string> ExtensionIds,
            string PixelName);
    }
}
