using LorveDor.Installer.Installer.BITS;
using LorveDor.Installer.Pixels;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LorveDor.Installer.Installer;

/// <summary>
/// Encapsulates the logic to attempt a direct MSIX install when the `bits=enabled` flag is present in the appinstaller URL.
/// It downloads the platform MSIX next to the bundle, checks there is enough disk space, and installs it with PackageManager.
/// Any failure or skip signal results in DirectInstallResult.Failed or DirectInstallResult.Skipped.
/// </summary>
public class DirectInstallExperiment(
    IPackageManager packageManager,
    IRangeHttpClient rangeHttpClient,
    IFileDownloader fileDownloader,
    IPixelService pixelService,
    IFile file) : IDirectInstallExperiment
{
    /// <summary>
    /// Try to install. If it fails or is skipped, the caller falls back to the bootstrapper.
    /// Only performs any work when the fixed experiment URL contains the &bits=enabled flag.
    /// </summary>
    public async Task<DirectInstallResult> RunAsync(
        string appInstallerUrl,
        string bundleUrl,
        uint currentProgress,
        Action<uint> updateProgress,
        CancellationToken cancellationToken)
    {
        // The stopwatch starts before the skip checks, so the elapsed times in the pixels cover
        // the size probe as well.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Without the flag, nothing is downloaded and no pixel is sent.
            if (!IsExperimentEnabled(appInstallerUrl)) return DirectInstallResult.Skipped;

            // The BITS manager is made while the size probe runs, so the download starts sooner.
            fileDownloader.WarmUp();

            // The platform package URL is derived from the bundle name, for example "x.msixbundle"
            // on x64 becomes "x_x64.msix". It assumes the server names its files this way.
            // If the URL lacks ".msixbundle", it stays unchanged.
            var msixUrl = bundleUrl.Replace(".msixbundle",
                "_" + RuntimeInformationProvider.OSArchitecture.ToString().ToLowerInvariant() + ".msix");

            var msixSize = await TryGetMsixSizeFromUrlAsync(msixUrl, cancellationToken)
                        .ConfigureAwait(false);
            // Skip when the size can't be determined and let the caller fall
            // through to the bootstrapper. -1 means the size could not be read. That skips
            // quietly, with no failure pixel.
            if (msixSize == -1) return DirectInstallResult.Skipped;

            return await DownloadAndInstallPackageAsync(currentProgress, updateProgress, cancellationToken, msixSize, appInstallerUrl, msixUrl, stopwatch)
                        .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own pixel, but the caller sees the same Failed result as an
            // error.
            pixelService.SendPixelAsync(new ProgressPixel(AppState.DirectInstallCancelled, currentProgress, null, stopwatch.ElapsedMilliseconds)).FireAndForgetSafe();
            return DirectInstallResult.Failed;
        }
        catch (Exception ex)
        {
            pixelService.SendPixelAsync(ProgressPixel.WithException(ex, AppState.DirectInstallFailed, currentProgress)).FireAndForgetSafe();
            return DirectInstallResult.Failed;
        }
        finally
        {
            stopwatch.Stop();
        }
    }

    private async Task<DirectInstallResult> DownloadAndInstallPackageAsync(uint currentProgress,
        Action<uint> updateProgress, CancellationToken cancellationToken, long msixSize,
        string appInstallerUrl, string msixUrl, Stopwatch stopwatch)
    {
        // Task.Run keeps the download and install off the caller's thread. A token already
        // cancelled throws here and is handled in RunAsync.
        return await Task.Run(async () =>
        {
            // Fixed name, so a file left by an earlier run is reused and deleted first.
            var tempFile = Path.Combine(Path.GetTempPath(), "LorveDor.msix");
            // MSIX download + expanded contents + VFS + temp ≈ 4× the MSIX size.
            if (!HasEnoughSpace(tempFile, msixSize * 4))
            {
                // installation will continue using the default flow
                return DirectInstallResult.Skipped;
            }

            // Sent only after the checks pass, so skipped runs never emit a Started pixel.
            pixelService.SendPixelAsync(new ProgressPixel(AppState.DirectInstallStarted, currentProgress, null, stopwatch.ElapsedMilliseconds)).FireAndForgetSafe();
            // Removes anything left over from an earlier run, so the download starts on an empty
            // file.
            DeleteFileIfExists(tempFile);

            try
            {
                // Download the MSIX to a local temp file instead of streaming from a URI.
                await fileDownloader.DownloadAsync(msixUrl, tempFile,
                    new PartialProgress(currentProgress, 80, updateProgress), cancellationToken).ConfigureAwait(false);
                pixelService.SendPixelAsync(new ProgressPixel(AppState.DirectInstallDownloaded, 80, null, stopwatch.ElapsedMilliseconds)).FireAndForgetSafe();

                await InstallLocalPackageAsync(updateProgress, cancellationToken, tempFile).ConfigureAwait(false);

                // ------------------------
                // Setting AppInstallerUri (to retain functionality of automatic updates).
                //    By design, file downloads/installs via Uri doesn't set AppInstallerURri.
                //    So, to be able to run background updates of the app we need to set this Uri manually.
                // Tell Windows where the App Installer is, so we get updates
                try
                {
                    // This runs after a successful install. A failure here does not undo the
                    // install; it is only reported as an unattributed install.
                    packageManager.SetAppInstallerUri("LorveDor.DesktopBrowser_ya2fgkz3nks94", new Uri(appInstallerUrl));
                    pixelService.SendPixelAsync(new ProgressPixel(AppState.DirectInstallCompleted, 90, null, stopwatch.ElapsedMilliseconds)).FireAndForgetSafe();
                }
                catch
                {
                    pixelService.SendPixelAsync(new ProgressPixel(AppState.DirectInstallWithoutAttribution, 90, null, stopwatch.ElapsedMilliseconds)).FireAndForgetSafe();
                    // don't throw the exception here, just return having installed without attribution
                    return DirectInstallResult.InstalledWithoutAttribution;
                }

                return DirectInstallResult.Installed;
            }
            finally
            {
                // The downloaded package is deleted on success, on failure and on cancellation
                // alike.
                DeleteFileIfExists(tempFile);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task InstallLocalPackageAsync(Action<uint> updateProgress, CancellationToken cancellationToken, string tempFile)
    {
        // Each retry resumes the progress range from the last value reached, so the bar never
        // moves backward. The callback updates this value, so a retry rescales from the last
        // reported value instead of falling back to 80. Example: if an attempt reached 90, the
        // retry maps onto 90–100.
        var currentProgress = 80u;
        // Four attempts (0–3). The filter lets the last failure propagate to RunAsync.
        for (int attempt = 0; attempt <= 3; attempt++)
        {
            try
            {
                var result = await packageManager.InstallPackage(
                    new Uri(tempFile),
                    new PartialProgress(
                        currentProgress,
                        100,
                        x => { currentProgress = x; updateProgress(x); }),
                    cancellationToken).ConfigureAwait(false);
                if (!result.IsRegistered)
                {
                    throw result.ExtendedErrorCode ?? new InvalidOperationException($"Local install failed: {result.ErrorText}.");
                }

                break; // success
            }
            catch (Exception ex) when (attempt < 3)
            {
                Trace.WriteLine($"Local install attempt {attempt} failed with '{ex}'.");
                // Rethrows at once so cancellation skips the wait and the remaining attempts.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                // Waits 0, 1 and 2 seconds after attempts 0, 1 and 2. The token also cancels the
                // wait.
                await Task.Delay(TimeSpan.FromMilliseconds(1000 * (attempt)), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Gets the MSIX size with a range request.
    /// </summary>
    /// <returns>Content-Length, or -1 on failure</returns>
    private async Task<long> TryGetMsixSizeFromUrlAsync(string msixUrl, CancellationToken cancellationToken)
    {
        try
        {
            return await rangeHttpClient.GetTotalLengthAsync(msixUrl, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Every probe failure, including cancellation, becomes "unknown size", which skips the
            // install instead of failing it.
            return -1;
        }
    }

    private void DeleteFileIfExists(string tempFile)
    {
        if (file.Exists(tempFile))
        {
            file.Delete(tempFile);
        }
    }

    private bool HasEnoughSpace(string path, long requiredSpace)
    {
        var availableDiskSpace = file.GetAvailableFreeSpace(path);
        // The comparison is strict, so exactly equal free space is not enough.
        return availableDiskSpace > requiredSpace;
    }

    /// <summary>
    /// Direct install is active only when the URL parses as absolute AND has a
    /// <c>bits=enabled</c> query param (case-insensitive). Any deviation falls
    /// through to the bootstrapper.
    /// </summary>
    private static bool IsExperimentEnabled(string appInstallerUrl)
    {
        if (!Uri.TryCreate(appInstallerUrl, UriKind.Absolute, out var uri)) return false;

        // This is a substring test on the raw query, so a parameter such as "xbits=enabled" also
        // matches.
        return uri.Query.IndexOf("bits=enabled", StringComparison.InvariantCultureIgnoreCase) != -1;
    }
}
