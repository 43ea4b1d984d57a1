using System.Threading;
using System.Threading.Tasks;
using LorveDor.Installer.Pixels;

namespace LorveDor.Installer.Installer
{
    /// <summary>
    /// Direct-distribution install flow: downloads + deploys directly,
    /// with optional attribution, pixels, and MSIX fallback on failure.
    /// </summary>
    public interface IDirectInstallExperiment
    {
        /// <summary>
        /// currentProgress is the progress already shown; updateProgress receives each new uint
        /// progress value.
        /// </summary>
        Task<DirectInstallResult> RunAsync(string appInstallerUrl, string bundleUrl, uint currentProgress, System.Action<uint> updateProgress, CancellationToken cancellationToken);
    }
}
