using Windows.Management.Deployment;

namespace LorveDor.Installer.Installer;

/// <summary>
/// The deployment calls the installer makes, so the Windows PackageManager can be faked in tests.
/// </summary>
public interface IPackageManager
{
    Task<IDeploymentResult> InstallAppInstallerFile(Uri appInstallerFileUri, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken);
    Task<IDeploymentResult> InstallPackage(Uri packageUri, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken);
    IEnumerable<IPackage> FindPackagesForUserWithPackageTypes(string userSecurityId, PackageTypes packageTypes);
    IEnumerable<IPackage> FindPackagesForUserWithPackageTypes(string userSecurityId, string packageFamilyName, PackageTypes packageTypes);
    void SetAppInstallerUri(string packageFamilyName, Uri appInstallerUri);
}
