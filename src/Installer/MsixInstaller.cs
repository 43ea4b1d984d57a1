using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorveDor.Installer.Config;
using LorveDor.Installer.Pixels;
using Windows.System;

namespace LorveDor.Installer.Installer
{
    /// <summary>
    /// Installs in a fixed order: an override bundle alone when one is configured, else the
    /// direct-install experiment, else the AppInstaller file with retries. Every result carries a
    /// progress pixel, and failures also carry an HResult.
    /// </summary>
    public sealed class MsixInstallerService : IMsixInstallerService
    {
        private const string ClassName = nameof(MsixInstallerService);

        // List of error codes that can be retried https://learn.microsoft.com/en-us/windows/win32/cossdk/common-hresult-values
        private static readonly HashSet<int> RetriableInstallErrors = [
            -2147009296,
            -2147012894,
            -2133831663,
        ];
        private readonly IPackageManager packageManager;
        private readonly IDirectInstallExperiment directInstallExperiment;
        private readonly IAppConfiguration configuration;
        private readonly Uri appInstallerLocation;

        /// <summary>
        /// This is the last percentage reported. Each install phase starts its progress from it,
        /// and cancellation and exception results report it instead of 100.
        /// </summary>
        private uint currentProgressPercentage = 0;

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
        /// <exception cref="Exception">Thrown if the installation fails.</exception>
        public async Task<InstallationResult> InstallPackageAsync(string? appInstallerUrl, string? bundleUrl, CancellationToken cancellationToken)
        {
            // This is set before the try block so both catch blocks can still build the
            // DirectInstall parameter when the failure happens before the experiment returns.
            DirectInstallResult directInstallResult = DirectInstallResult.None;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // When an override is configured, only the bundle path runs; the experiment and
                // the AppInstaller file are never tried.
                if (!string.IsNullOrEmpty(configuration.MsixOverrideUrl))
                {
                    return await InstallOverrideBundleAsync(bundleUrl, cancellationToken).ConfigureAwait(false);
                }

                // The experiment always runs before the AppInstaller file. Any result other than
                // Installed falls through to the file path, and that result is still recorded in
                // the pixel.
                directInstallResult = await directInstallExperiment.RunAsync(
                        appInstallerUrl,
                        bundleUrl,
                        currentProgressPercentage,
                        UpdateProgress,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (directInstallResult == DirectInstallResult.Installed)
                {
                    return new InstallationResult.Succeeded(new ProgressPixel(AppState.Installed, 100, parameters: CreateDirectInstallParameter(directInstallResult)));
                }

                // Cancellation is checked here so a cancelled experiment does not go on to start
                // the AppInstaller install.
                cancellationToken.ThrowIfCancellationRequested();

                var result = await RetryInstallAppInstallerFileAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (result.IsRegistered)
                {
                    return new InstallationResult.Succeeded(new ProgressPixel(AppState.Installed, 100, parameters: CreateDirectInstallParameter(directInstallResult)));
                }

                // If the install finished unregistered but the token was cancelled, this reports
                // Cancelled rather than Failed.
                cancellationToken.ThrowIfCancellationRequested();

                // ExtendedErrorCode takes precedence over ErrorText. ErrorText alone is wrapped in
                // an ApplicationException so the result still gets an HResult.
                if (!string.IsNullOrEmpty(result.ErrorText) || result.ExtendedErrorCode != null)
                {
                    var ex = result.ExtendedErrorCode ?? new ApplicationException(result.ErrorText);
                    return new InstallationResult.Failed(ProgressPixel.WithException(ex, AppState.InstallFailed, 100, parameters: CreateDirectInstallParameter(directInstallResult)), ex.HResult);
                }

                // With neither error text nor an exception there is nothing to classify, so the
                // state is Unknown and the code is 0.
                return new InstallationResult.Failed(new ProgressPixel(AppState.Unknown, 100, parameters: CreateDirectInstallParameter(directInstallResult)), 0);
            }
            catch (OperationCanceledException e)
            {
                Trace.WriteLine("Cancelled", ClassName);
                return new InstallationResult.Cancelled(ProgressPixel.WithException(e, AppState.Cancelled, currentProgressPercentage, parameters: CreateDirectInstallParameter(directInstallResult)));
            }
            catch (Exception e)
            {
                Trace.WriteLine($"Failed to install {appInstallerLocation}", ClassName);
                return new InstallationResult.Failed(ProgressPixel.WithException(e, AppState.InstallFailed, currentProgressPercentage, parameters: CreateDirectInstallParameter(directInstallResult)), e.HResult);
            }
        }

        private async Task<InstallationResult> InstallOverrideBundleAsync(string? overrideUrl, CancellationToken cancellationToken)
        {
            var partialProgress = new PartialProgress(currentProgressPercentage, 100, UpdateProgress);
            // A null URL makes the Uri constructor throw ArgumentNullException, which
            // InstallPackageAsync catches and reports as InstallFailed.
            var result = await packageManager.InstallPackage(new Uri(overrideUrl!), partialProgress, cancellationToken).ConfigureAwait(false);
            if (result.IsRegistered)
            {
                return new InstallationResult.Succeeded(new ProgressPixel(AppState.Installed, 100));
            }

            if (!string.IsNullOrEmpty(result.ErrorText) || result.ExtendedErrorCode != null)
            {
                var ex = result.ExtendedErrorCode ?? new ApplicationException(result.ErrorText);
                return new InstallationResult.Failed(ProgressPixel.WithException(ex, AppState.InstallFailed, 100), ex.HResult);
            }

            return new InstallationResult.Failed(new ProgressPixel(AppState.Unknown, 100), 0);
        }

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

        /// <summary>
        /// The percentage is stored before the event is raised, so later phases and error results
        /// start from the last value sent to subscribers.
        /// </summary>
        private void UpdateProgress(uint percentage)
        {
            currentProgressPercentage = percentage;
            ProgressChanged?.Invoke(currentProgressPercentage);
        }

        /// <summary>
        /// The enum name becomes the value, e.g. DirectInstallResult.None gives { "DirectInstall":
        /// "None" }.
        /// </summary>
        private static Dictionary<string, string> CreateDirectInstallParameter(DirectInstallResult result) => new Dictionary<string, string>
        {
            { "DirectInstall", result.ToString() }
        };
    }

    /// <summary>
    /// This wraps the WinRT DeploymentResult behind IDeploymentResult so the service depends only
    /// on the interface.
    /// </summary>
    public class TestableDeploymentResult : IDeploymentResult
    {
        private readonly Windows.Management.Deployment.DeploymentResult deploymentResult;
        public TestableDeploymentResult(Windows.Management.Deployment.DeploymentResult deploymentResult)
        {
            this.deploymentResult = deploymentResult;
        }

        public string ErrorText => deploymentResult.ErrorText;
        public Exception ExtendedErrorCode => deploymentResult.ExtendedErrorCode;
        public bool IsRegistered => deploymentResult.IsRegistered;
    }

    internal class TestablePackage : IPackage
    {
        private readonly Windows.ApplicationModel.Package package;
        public TestablePackage(Windows.ApplicationModel.Package package)
        {
            this.package = package;
        }

        public Version Version => ToSystemVersion(package.Id.Version);
        public string Name => package.Id.Name;
        public string FullName => package.Id.FullName;
        public ProcessorArchitecture Architecture => package.Id.Architecture;

        private static Version ToSystemVersion(Windows.ApplicationModel.PackageVersion version) => new(version.Major, version.Minor, version.Build, version.Revision);
    }

    public class TestablePackageManager : IPackageManager
    {
        private readonly Windows.Management.Deployment.PackageManager packageManager;
        public TestablePackageManager()
        {
            packageManager = new Windows.Management.Deployment.PackageManager();
        }

        public async Task<IDeploymentResult> InstallAppInstallerFile(Uri appInstallerFileUri, IProgress<Windows.Management.Deployment.DeploymentProgress> progress, CancellationToken cancellationToken)
        {
            // ForceTargetAppShutdown lets the install close a running instance of the app instead
            // of failing on it. AsTask ties the WinRT operation to the token and forwards
            // deployment progress.
            var testableResult = new TestableDeploymentResult(
                await packageManager
                    .AddPackageByAppInstallerFileAsync(appInstallerFileUri, Windows.Management.Deployment.AddPackageByAppInstallerOptions.ForceTargetAppShutdown, null)
                    .AsTask(cancellationToken, progress)
            );
            return testableResult;
        }

        public async Task<IDeploymentResult> InstallPackage(Uri packageUri, IProgress<Windows.Management.Deployment.DeploymentProgress> progress, CancellationToken cancellationToken)
        {
            var testableResult = new TestableDeploymentResult(
                await packageManager
                    .AddPackageAsync(packageUri, null, Windows.Management.Deployment.DeploymentOptions.ForceTargetApplicationShutdown)
                    .AsTask(cancellationToken, progress)
            );
            return testableResult;
        }

        public IEnumerable<IPackage> FindPackagesForUserWithPackageTypes(string userSecurityId, Windows.Management.Deployment.PackageTypes packageTypes)
        {
            // Select is lazy, so packages are wrapped only as the sequence is enumerated.
            return packageManager.FindPackagesForUserWithPackageTypes(userSecurityId, packageTypes).Select(package => new TestablePackage(package));
        }

        public IEnumerable<IPackage> FindPackagesForUserWithPackageTypes(string userSecurityId, string packageFamilyName, Windows.Management.Deployment.PackageTypes packageTypes)
        {
            return packageManager.FindPackagesForUserWithPackageTypes(userSecurityId, packageFamilyName, packageTypes).Select(package => new TestablePackage(package));
        }

        public void SetAppInstallerUri(string packageFamilyName, Uri appInstallerUri)
        {
            var manager = Windows.Management.Deployment.AppInstallerManager.GetDefault();
            // This registers the AppInstaller URI as the auto-update source for the given package
            // family.
            manager.SetAutoUpdateSettings(
                packageFamilyName,
                new Windows.Management.Deployment.AutoUpdateSettingsOptions()
                {
                    AppInstallerUri = appInstallerUri
                });
        }
    }
}
