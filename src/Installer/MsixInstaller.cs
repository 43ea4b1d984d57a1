using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace LorveDor.Installer.Installer
{
    /// <summary>
    /// Installs in a fixed order: an override bundle alone when one is configured, else the
    /// direct-install experiment, else the AppInstaller file with retries. Every result carries a
    /// progress pixel, and failures also carry an HResult.
    /// </summary>
    public sealed partial class MsixInstallerService
    {
        /// <summary>
        /// Retries the installation of the application using the AppInstaller file.
        /// </summary>
        /// <param name="cancellationToken">A token to allow cancellation of the installation task.</param>
        /// <returns>A task that represents the asynchronous installation operation.</returns>
        private async Task<IDeploymentResult> RetryInstallAppInstallerFileAsync(CancellationToken cancellationToken)
        {
            // handle retries in the case of network outage
            for (var i = 0;; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A new PartialProgress is built for each attempt, starting from whatever
                // percentage the previous attempt reached.
                var partialProgress = new PartialProgress(currentProgressPercentage, 100, UpdateProgress);
                var result = await (packageManager
                    .InstallAppInstallerFile(appInstallerLocation, partialProgress, cancellationToken)
                    .ConfigureAwait(false));

                // This check comes before the result is inspected, so cancellation wins over both
                // a retry and a failure result.
                cancellationToken.ThrowIfCancellationRequested();

                // Retries happen only for i = 0 and 1, so there are at most three attempts. The
                // third result is returned whatever its error.
                var isNetworkOutage = i < 2; // try up to three times in the case of a network error
                if (isNetworkOutage
                    && result.ExtendedErrorCode is Exception e
                    && e.HResult is int hresult
                    && RetriableInstallErrors.Contains(hresult))
                {
                    // wait and retry
                    var delay = (i + 1) * 1000;
                    Trace.WriteLine($"Error encountered (\"{result.ErrorText}\"), retrying installation");
                    // Cancelling during the wait throws OperationCanceledException, which the
                    // caller reports as Cancelled.
                    await Task.Delay(TimeSpan.FromMilliseconds(delay), cancellationToken).ConfigureAwait(false);

                    continue;
                }

                return result;
            }
        }
    }
}
