using System.Diagnostics;
using LorveDor.Installer.Config;
using LorveDor.Installer.Pixels;
using static LorveDor.Installer.Installer.InstallationResult;

namespace LorveDor.Installer.Installer;

public sealed partial class MsixInstallerService : IMsixInstallerService
{
    private const string ClassName = nameof(MsixInstallerService);
    /// <summary>
    /// HRESULTs counted as retriable install errors. They need unchecked because each is above
    /// int.MaxValue as an unsigned literal.
    /// </summary>
    private static readonly HashSet<int> RetriableInstallErrors = [
        unchecked((int)0x80073CF0),
        unchecked((int)0x80072EE2),
        unchecked((int)0x80D05011),
    ];

    private readonly IPackageManager packageManager;
    private readonly IDirectInstallExperiment directInstallExperiment;
    private readonly IAppConfiguration configuration;
    private readonly Uri appInstallerLocation;
    /// <summary>
    /// The last percentage reported. Cancel and exception results report it, so telemetry shows how
    /// far the install got.
    /// </summary>
    private uint currentProgressPercentage;

    public event Action<uint>? ProgressChanged;

    public MsixInstallerService(IPackageManager packageManager, IAppConfiguration configuration, IDirectInstallExperiment directInstallExperiment)
    {
        this.packageManager = packageManager;
        this.directInstallExperiment = directInstallExperiment;
        this.configuration = configuration;
        this.appInstallerLocation = configuration.AppInstallerLocation;
    }

    /// <summary>
    /// Installs a package from the given URL, ensuring that a new version of the app is installed each time.
    /// </summary>
    /// <param name="appInstallerUrl">The URL of the AppInstaller file to download.</param>
    /// <param name="bundleUrl">The URL of the MSIX bundle used for direct-install downloads.</param>
    /// <param name="cancellationToken">A token to allow cancellation of the installation task.</param>
    /// <returns>A task that represents the asynchronous installation operation.</returns>
    public async Task<InstallationResult> InstallPackageAsync(string appInstallerUrl, string bundleUrl, CancellationToken cancellationToken)
    {
        // This is declared outside the try so the catch blocks can still report the direct-install
        // outcome. It stays None if the failure happens before the experiment runs.
        var directInstallResult = DirectInstallResult.None;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A configured override URL skips both the experiment and the app-installer fallback.
            if (!string.IsNullOrEmpty(configuration.MsixOverrideUrl))
            {
                return await InstallOverrideBundleAsync(configuration.MsixOverrideUrl, cancellationToken).ConfigureAwait(false);
            }

            // The experiment always runs before the AppInstaller file. Any result other than
            // Installed falls through to the file path, and that result is still recorded in
            // the pixel. Progress continues from the current percentage instead of restarting at zero.
            directInstallResult = await directInstallExperiment.RunAsync(appInstallerUrl, bundleUrl, currentProgressPercentage, UpdateProgress, cancellationToken).ConfigureAwait(false);

            if (directInstallResult == DirectInstallResult.Installed)
            {
                return new Succeeded(new ProgressPixel(AppState.Installed, 100, null, -1L, CreateDirectInstallParameter(directInstallResult)));
            }

            // Checked again so that a cancel during the experiment does not start the fallback
            // install.
            cancellationToken.ThrowIfCancellationRequested();
            var deploymentResult = await RetryInstallAppInstallerFileAsync(cancellationToken).ConfigureAwait(false);

            if (deploymentResult.IsRegistered)
            {
                return new Succeeded(new ProgressPixel(AppState.Installed, 100, null, -1L, CreateDirectInstallParameter(directInstallResult)));
            }

            // If the install finished unregistered but the token was cancelled, this reports
            // Cancelled rather than Failed.
            cancellationToken.ThrowIfCancellationRequested();
            if (!string.IsNullOrEmpty(deploymentResult.ErrorText) || deploymentResult.ExtendedErrorCode != null)
            {
                // ExtendedErrorCode is preferred over ErrorText when both are set, and the chosen
                // exception's HResult becomes the error code.
                var exception = deploymentResult.ExtendedErrorCode ?? new ApplicationException(deploymentResult.ErrorText);
                return new Failed(ProgressPixel.WithException(exception, AppState.InstallFailed, 100, CreateDirectInstallParameter(directInstallResult)), exception.HResult);
            }

            // The package is not registered and there is no error detail, so the result is Unknown
            // with error code 0.
            return new Failed(new ProgressPixel(AppState.Unknown, 100, null, -1L, CreateDirectInstallParameter(directInstallResult)), default);
        }
        catch (OperationCanceledException e)
        {
            // Cancellation that surfaces from the WinRT AsTask bridge is reported as Cancelled,
            // not as a failure.
            Trace.WriteLine("Cancelled", $"LorveDor-Installer-LorveDor.exe-{ClassName}");
            return new Cancelled(ProgressPixel.WithException(e, AppState.Cancelled, currentProgressPercentage, CreateDirectInstallParameter(directInstallResult)));
        }
        catch (Exception e)
        {
            Trace.WriteLine($"Failed to install {appInstallerLocation}", $"LorveDor-Installer-LorveDor.exe-{ClassName}");
            return new Failed(ProgressPixel.WithException(e, AppState.InstallFailed, currentProgressPercentage, CreateDirectInstallParameter(directInstallResult)), e.HResult);
        }
    }

    private async Task<InstallationResult> InstallOverrideBundleAsync(string overrideUrl, CancellationToken cancellationToken)
    {
        // Deployment progress is mapped onto the range from the current percentage to 100.
        var partialProgress = new PartialProgress(currentProgressPercentage, 100, UpdateProgress);
        var deploymentResult = await packageManager.InstallPackage(
            new Uri(overrideUrl),
            partialProgress,
            cancellationToken).ConfigureAwait(false);

        if (deploymentResult.IsRegistered)
        {
            // Override results carry no DirectInstall parameter because the experiment never ran.
            return new Succeeded(new ProgressPixel(AppState.Installed, 100, null, -1L, null));
        }

        if (!string.IsNullOrEmpty(deploymentResult.ErrorText) || deploymentResult.ExtendedErrorCode != null)
        {
            var exception = deploymentResult.ExtendedErrorCode ?? new ApplicationException(deploymentResult.ErrorText);
            return new Failed(ProgressPixel.WithException(exception, AppState.InstallFailed, 100, null), exception.HResult);
        }

        return new Failed(new ProgressPixel(AppState.Unknown, 100, null, -1L, null), default);
    }

    /// <summary>
    /// The awaits use ConfigureAwait(false), so subscribers may be invoked off the UI thread.
    /// The percentage is stored before the event is raised, so later phases and error results
    /// start from the last value sent to subscribers.
    /// </summary>
    private void UpdateProgress(uint percentage)
    {
        currentProgressPercentage = percentage;
        ProgressChanged?.Invoke(currentProgressPercentage);
    }

    /// <summary>
    /// Always returns a dictionary whose single entry records the direct-install outcome, for
    /// example None when the experiment never ran.
    /// </summary>
    private static Dictionary<string, string>? CreateDirectInstallParameter(DirectInstallResult result)
    {
        return new Dictionary<string, string>
        {
            { "DirectInstall", result.ToString() },
        };
    }
}
