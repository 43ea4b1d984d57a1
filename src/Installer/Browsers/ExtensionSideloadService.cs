using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LorveDor.Installer.Config;
using LorveDor.Installer.Installer.Browsers.Chrome;
using LorveDor.Installer.Installer.Browsers.Edge;
using LorveDor.Installer.Installer.Browsers.Firefox;
using LorveDor.Installer.Installer.Elevation;

namespace LorveDor.Installer.Installer.Browsers
{
    public sealed class ExtensionSideloadService : IExtensionSideloadService
    {
        /// <summary>
        /// Bounds the elevated command. It normally exits immediately, so this exists only to avoid blocking the
        /// install indefinitely if the elevated process stalls; exceeding it is reported like a declined prompt.
        /// </summary>
        private const int ElevatedCommandTimeoutMilliseconds = 3000;

        private readonly IChromeExtensionInstallerService chrome;
        private readonly IEdgeExtensionInstallerService edge;
        private readonly IFirefoxExtensionInstallerService firefox;
        private readonly IElevationQueue elevationQueue;

        public ExtensionSideloadService(
            IChromeExtensionInstallerService chrome,
            IEdgeExtensionInstallerService edge,
            IFirefoxExtensionInstallerService firefox,
            IElevationQueue elevationQueue)
        {
            this.chrome = chrome;
            this.edge = edge;
            this.firefox = firefox;
            this.elevationQueue = elevationQueue;
        }

        /// <summary>
        /// Chrome always installs to AllUsers. Firefox is installed after the flush, outside the
        /// shared elevated prompt.
        /// </summary>
        public ExtensionSideloadOutcome Install(IReadOnlyCollection<ExtensionTarget> targets)
        {
            var results = new Dictionary<ExtensionTarget, ExtensionInstallResult>();
            var installsChrome = targets.Contains(ExtensionTarget.Chrome);
            var installsEdge = targets.Contains(ExtensionTarget.Edge);
            var installsFirefox = targets.Contains(ExtensionTarget.Firefox);

            // Edge follows Chrome into AllUsers when both are installed; otherwise it follows the process's
            // elevation, so a non-elevated run installs to the current user without a UAC prompt.
            RegistryScope? edgeScope = installsEdge ? ResolveEdgeScope(installsChrome) : null;

            if (installsChrome)
            {
                results[ExtensionTarget.Chrome] = chrome.InstallExtension(RegistryScope.AllUsers);
            }

            if (installsEdge)
            {
                // edgeScope is non-null here because it is set whenever installsEdge is true.
                results[ExtensionTarget.Edge] = edge.InstallExtension(edgeScope!.Value);
            }

            // Must run after both Chromium installs so their queued commands share one elevated
            // prompt.
            ResolveDeferredResults(results);

            if (installsFirefox)
            {
                results[ExtensionTarget.Firefox] = firefox.InstallExtension();
            }

            return new ExtensionSideloadOutcome(results, edgeScope);
        }

        private RegistryScope ResolveEdgeScope(bool installsChrome)
        {
            // Elevated gives AllUsers. Not elevated with Chrome also gives AllUsers, since
            // Chrome's AllUsers write may prompt anyway. Not elevated with Edge alone gives
            // CurrentUser.
            return elevationQueue.IsProcessElevated || installsChrome ? RegistryScope.AllUsers : RegistryScope.CurrentUser;
        }

        private void ResolveDeferredResults(Dictionary<ExtensionTarget, ExtensionInstallResult> results)
        {
            var deferred = results.Where(pair => pair.Value is ExtensionInstallResult.Deferred).Select(pair => pair.Key).ToList();

            if (deferred.Count == 0)
            {
                return;
            }

            // Every deferred target gets the same result, since one flush covers all their
            // commands. A deferral with an empty queue is reported as Failed instead of prompting
            // for nothing.
            var elevationResult = elevationQueue.HasPending
                ? ResolveElevation() : new ExtensionInstallResult.Failed("Elevation was deferred but nothing was queued", 0);

            foreach (var target in deferred)
            {
                results[target] = elevationResult;
            }
        }

        private ExtensionInstallResult ResolveElevation()
        {
            try
            {
                // A timeout comes back as Declined, because the executor returns null for it too.
                var elevationResult = elevationQueue.Flush(ElevatedCommandTimeoutMilliseconds);

                return Resolve(elevationResult);
            }
            catch (Exception e)
            {
                Trace.WriteLine($"Elevated command failed: {e}", nameof(ExtensionSideloadService));
                return new ExtensionInstallResult.Failed($"Elevated registry command failed: {e.Message}", e.HResult);
            }
        }

        /// <summary>
        /// Declined maps to Skipped rather than Failed, so a refused prompt is not reported as an
        /// error.
        /// </summary>
        private static ExtensionInstallResult Resolve(ElevationResult result) => result.Outcome switch
        {
            ElevationOutcome.Granted => new ExtensionInstallResult.Succeeded(),
            ElevationOutcome.Declined => new ExtensionInstallResult.Skipped(SkipReason.UserDeclinedElevation),
            _ => new ExtensionInstallResult.Failed($"Registry command failed with exit code {result.ExitCode}", result.ExitCode),
        };
    }
}
