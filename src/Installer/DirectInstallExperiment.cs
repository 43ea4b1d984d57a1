using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Management.Deployment;
using LorveDor.Installer.Installer.BITS;
using LorveDor.Installer.Pixels;
using System.Diagnostics;

namespace LorveDor.Installer.Installer;

/// <summary>
/// Tries a direct per-architecture MSIX install. Skipped means the caller continues with the
/// default flow; Failed means the attempt was made and reported.
/// </summary>
public class DirectInstallExperiment : IDirectInstallExperiment
{
    private readonly IPackageManager packageManager;
    private readonly IRangeHttpClient rangeHttpClient;
    private readonly IFileDownloader fileDownloader;
    private readonly IPixelService pixelService;
    private readonly IFile file;

    public DirectInstallExperiment(IPackageManager packageManager, IRangeHttpClient rangeHttpClient, IFileDownloader fileDownloader, IPixelService pixelService, IFile file)
    {
        this.packageManager = packageManager;
        this.rangeHttpClient = rangeHttpClient;
        this.fileDownloader = fileDownloader;
        this.pixelService = pixelService;
        this.file = file;
    }

    public async Task<DirectInstallResult> RunAsync(string appInstallerUrl, string bundleUrl, uint currentProgress, Action<uint> updateProgress, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            if (!IsExperimentEnabled(appInstallerUrl))
            {
                return DirectInstallResult.Skipped; // Avoid polluting pixels with attempts to install experiment disabled.
            }

            // Example: "App.msixbundle" on an X64 machine becomes "App_x64.msix". If the URL lacks
            // ".msixbundle", it stays unchanged.
            var msixUrl = bundleUrl.Replace(".msixbundle", $"_{RuntimeInformationProvider.OSArchitecture.ToString().ToLowerInvariant()}.msix");
            var msixSize = await TryGetMsixSizeFromUrlAsync(msixUrl, cancellationToken).ConfigureAwait(false);
            // -1 means the size could not be read. That skips quietly, with no failure pixel.
            if (msixSize == -1)
            {
                return DirectInstallResult.Skipped;
            }

            return await DownloadAndInstallPackageAsync(currentProgress, updateProgress, cancellationToken, msixSize, appInstallerUrl, msixUrl, stopwatch).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own pixel, but the caller sees the same Failed result as an
            // error.
            pixelService.SendPixelAsync(new ProgressPixel(AppState.DirectInstallCancelled, currentProgress, duration: stopwatch.ElapsedMilliseconds)).FireAndForgetSafe();
            return DirectInstallResult.Failed;
        }
        catch (Exception e)
        {
            pixelService.SendPixelAsync(ProgressPixel.WithException(e, AppState.DirectInstallFailed, currentProgress)).FireAndForgetSafe();
            return DirectInstallResult.Failed;
        }
        finally
        {
            stopwatch.Stop();
        }
    }

    private async Task<DirectInstallResult> DownloadAndInstallPackageAsync(uint currentProgress, Action<uint> updateProgress, CancellationToken cancellationToken, long msixSize, string appInstallerUrl, string msixUrl, Stopwatch stopwatch)
    {
        // Task.Run keeps the download and install off the caller's thread. A token already
        // cancelled throws here and is handled in RunAsync.
        return await Task.Run(async () =>
        {
            // Fixed name, so a file left by an earlier run is reused and deleted first.
            var tempFile = Path.Combine(Path.GetTempPath(), "LorveDor.msix");

            // avoid temp file filling up the disk space
            if (!HasEnoughSpace(tempFile, msixSize * 4))
            {
                // installation will continue using the default flow
                return DirectInstallResult.Skipped;
            }

            // Sent only after the checks pass, so skipped runs never emit a Started pixel.
            pixelService.SendPixelAsync(new ProgressPixel(AppState.DirectInstallStarted, currentProgress, duration: stopwatch.ElapsedMilliseconds)).FireAndForgetSafe();

            DeleteFileIfExists(tempFile);
            try
            {
                // Download to local file
                await fileDownloader.DownloadAsync(msixUrl, tempFile, new PartialProgress(currentProgress, 80, updateProgress), cancellationToken).ConfigureAwait(false);
                pixelService.SendPixelAsync(new ProgressPixel(AppState.DirectInstallDownloaded, 80, duration: stopwatch.ElapsedMilliseconds)).FireAndForgetSafe();

                // Install from local file

                await InstallLocalPackageAsync(updateProgress, cancellationToken, tempFile).ConfigureAwait(false);

                // ------------------------
                // Setting AppInstallerUri (to retain functionality of automatic updates).
                //    By design, file downloads/installs via Uri doesn't set AppInstallerURri.
                //    So, to be able to run background updates of the app we need to set this Uri manually.
                try
                {
                    // This runs only after a successful install. A failure here does not undo the
                    // install.
                    packageManager.SetAppInstallerUri("LorveDor.DesktopBrowser_ya2fgkz3nks94", new Uri(appInstallerUrl));
                    pixelService.SendPixelAsync(new ProgressPixel(AppState.DirectInstallCompleted, 90, duration: stopwatch.ElapsedMilliseconds)).FireAndForgetSafe();
                }
                catch
                {
                    // Return early if failed to set AppInstallerURi.
                    //   Like this installation pixels could distinguish between installation success with/without AppInstallerUri.
                    pixelService.SendPixelAsync(new ProgressPixel(AppState.DirectInstallWithoutAttribution, 90, duration: stopwatch.ElapsedMilliseconds)).FireAndForgetSafe();
                    return DirectInstallResult.InstalledWithoutAttribution;
                }

                return DirectInstallResult.Installed;
            }
            finally
            {
                // Removes the package whether the install succeeded, failed or was cancelled.
                DeleteFileIfExists(tempFile);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task InstallLocalPackageAsync(Action<uint> updateProgress, CancellationToken cancellationToken, string tempFile)
    {
        // The callback updates this value, so a retry rescales from the last reported value
        // instead of falling back to 80. Example: if an attempt reached 90, the retry maps onto
        // 90–100.
        uint currentProgress = 80;
        // Four attempts (0–3). The filter lets the last failure propagate to RunAsync.
        for (var attempt = 0; attempt <= 3; attempt++)
        {
            try
            {
                var installResult = await packageManager.InstallPackage(new Uri(tempFile), new PartialProgress(currentProgress, 100, x =>
                {
                    currentProgress = x;
                    updateProgress(x);
                }), cancellationToken).ConfigureAwait(false);

                // A completed call that did not register the package counts as a failure and is
                // retried.
                if (installResult.IsRegistered == false)
                {
                    throw installResult.ExtendedErrorCode ?? new InvalidOperationException($"Local install failed: {installResult.ErrorText}.");
                }

                break;
            }
            catch (Exception e) when (attempt < 3)
            {
                Trace.WriteLine($"Local install attempt {attempt} failed with '{e}'.");

                // Rethrows at once so cancellation skips the wait and the remaining attempts.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                // Waits 0, 1 and 2 seconds after attempts 0, 1 and 2. The token also cancels the
                // wait.
                await Task.Delay(TimeSpan.FromMilliseconds(1000 * attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task<long> TryGetMsixSizeFromUrlAsync(string msixUrl, CancellationToken cancellationToken)
    {
        try
        {
            return await rangeHttpClient.GetTotalLengthAsync(msixUrl, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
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
        var freeSpace = file.GetAvailableFreeSpace(path);
        // Free space must be strictly greater than required.
        return freeSpace > requiredSpace;
    }

    private static bool IsExperimentEnabled(string appInstallerUrl)
    {
        // Substring check on the query, matched without case. A relative or unparsable URL
        // disables the experiment.
        return Uri.TryCreate(appInstallerUrl, UriKind.Absolute, out var uri) && uri.Query.IndexOf("bits=enabled", StringComparison.InvariantCultureIgnoreCase) != -1;
    }
}
