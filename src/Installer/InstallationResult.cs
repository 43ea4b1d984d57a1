using LorveDor.Installer.Pixels;

namespace LorveDor.Installer.Installer
{
    /// <summary>
    /// Closed set of install outcomes, each carrying the pixel to report. Only Failed adds an error
    /// code. Every outcome carries a progress pixel, so telemetry is reported on success, failure
    /// and cancel alike.
    /// </summary>
    public abstract record InstallationResult(ProgressPixel Progress)
    {
        public record Succeeded(ProgressPixel Progress) : InstallationResult(Progress);
        public record Failed(ProgressPixel Progress, int ErrorCode) : InstallationResult(Progress);
        public record Cancelled(ProgressPixel Progress) : InstallationResult(Progress);
    }
}
