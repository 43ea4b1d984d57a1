/*
 * Wraps the WinRT deployment types (PackageManager, DeploymentResult, Package) behind
 * IPackageManager, IDeploymentResult and IPackage, so callers work only with the interfaces.
 * Installs either from an App Installer file or from a package URI, turning each WinRT async
 * operation into a Task with cancellation and progress, then wrapping the result. Package queries
 * hand back TestablePackage wrappers, and AppInstallerManager sets a package family's auto-update
 * source.
 */
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace LorveDor.Installer.Installer;

/// <summary>
/// Keeps nothing of its own: every property read goes straight to the wrapped DeploymentResult.
/// </summary>
public class TestableDeploymentResult : IDeploymentResult
{
    private readonly DeploymentResult deploymentResult;

    public TestableDeploymentResult(DeploymentResult deploymentResult)
    {
        this.deploymentResult = deploymentResult;
    }

    public string ErrorText => deploymentResult.ErrorText;
    /// <summary>
    /// Callers read the HResult of this exception to get the deployment error code.
    /// </summary>
    public Exception ExtendedErrorCode => deploymentResult.ExtendedErrorCode;

    public bool IsRegistered => deploymentResult.IsRegistered;
}

internal class TestablePackage : IPackage
{
    private readonly Package package;

    public TestablePackage(Package package)
    {
        this.package = package;
    }

    public global::System.Version Version => ToSystemVersion(package.Id.Version);

    public string Name => package.Id.Name;

    public string FullName => package.Id.FullName;

    public global::Windows.System.ProcessorArchitecture Architecture => package.Id.Architecture;

    private static global::System.Version ToSystemVersion(PackageVersion version)
    {
        return new global::System.Version(version.Major, version.Minor, version.Build, version.Revision);
    }
}

public class TestablePackageManager : IPackageManager
{
    private readonly PackageManager packageManager;

    public TestablePackageManager()
    {
        packageManager = new PackageManager();
    }

    public async Task<IDeploymentResult> InstallAppInstallerFile(Uri appInstallerFileUri, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken)
    {
        // ForceTargetAppShutdown lets the deployment close the running app instead of stopping
        // because the package is in use.
        var addPackageOptions = AddPackageByAppInstallerOptions.ForceTargetAppShutdown;
        // AsTask links the token to the WinRT operation, so cancelling the token cancels the
        // install. It also forwards the operation's progress reports to the given IProgress, which
        // may be null. No target volume is passed.
        var result = await packageManager.AddPackageByAppInstallerFileAsync(appInstallerFileUri, addPackageOptions, null).AsTask(cancellationToken, progress);
        return new TestableDeploymentResult(result);
    }

    public async Task<IDeploymentResult> InstallPackage(Uri packageUri, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken)
    {
        // Same shutdown behaviour as the App Installer path, but using DeploymentOptions for a
        // direct package URI with no dependency packages.
        var addOptions = DeploymentOptions.ForceTargetApplicationShutdown;

        var operation = packageManager.AddPackageAsync(
            packageUri,
            dependencyPackageUris: null,
            addOptions);

        var result = await operation.AsTask(cancellationToken, progress);
        return new TestableDeploymentResult(result);
    }

    /// <summary>
    /// Select is lazy, so each Package is wrapped only as the result is enumerated.
    /// </summary>
    public IEnumerable<IPackage> FindPackagesForUserWithPackageTypes(string userSecurityId, PackageTypes packageTypes)
        => packageManager.FindPackagesForUserWithPackageTypes(userSecurityId, packageTypes)
                         .Select(package => new TestablePackage(package));

    public IEnumerable<IPackage> FindPackagesForUserWithPackageTypes(string userSecurityId, string packageFamilyName, PackageTypes packageTypes)
        => packageManager.FindPackagesForUserWithPackageTypes(userSecurityId, packageFamilyName, packageTypes)
                         .Select(package => new TestablePackage(package));

    public void SetAppInstallerUri(string packageFamilyName, Uri appInstallerUri)
    {
        // Changes only the AppInstallerUri in the family's auto-update settings, through the
        // default AppInstallerManager.
        var manager = global::Windows.Management.Deployment.AppInstallerManager.GetDefault();
        manager.SetAutoUpdateSettings(
            packageFamilyName,
            new global::Windows.Management.Deployment.AutoUpdateSettingsOptions { AppInstallerUri = appInstallerUri });
    }
}
