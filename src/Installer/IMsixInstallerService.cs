/*
 * Installs a package from an app installer URL and a bundle URL, reporting progress through the
 * ProgressChanged event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LorveDor.Installer.Installer
{
    public interface IMsixInstallerService
    {
        event Action<uint> ProgressChanged;
        Task<InstallationResult> InstallPackageAsync(string appInstallerUrl, string bundleUrl, CancellationToken cancellationToken);
    }
}
