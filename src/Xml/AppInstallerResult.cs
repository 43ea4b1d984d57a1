/*
 * Result of reading the app installer file. Succeeded carries the version and download URLs;
 * Failed carries only the progress pixel describing the failure.
 */
using LorveDor.Installer.Pixels;

namespace LorveDor.Installer.Xml
{
    public abstract record AppInstallerResult(ProgressPixel Progress)
    {
        public record Succeeded(string Version, string AppInstallerUrl, string BundleUrl, ProgressPixel Progress, bool MustInstall = true)
            : AppInstallerResult(Progress);

        public record Failed(ProgressPixel Progress) : AppInstallerResult(Progress);
    }
}
