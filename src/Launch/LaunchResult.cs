/*
 * Models a launch outcome as Succeeded, Failed or Cancelled records, each carrying the
 * ProgressPixel that LaunchService sends before returning it.
 */
namespace LorveDor.Installer.Launch;

using Pixels;

public abstract record LaunchResult(ProgressPixel Progress)
{
    public record Succeeded(string ExecutableName, ProgressPixel Progress) : LaunchResult(Progress);
    public record Failed(ProgressPixel Progress) : LaunchResult(Progress);
    public record Cancelled(ProgressPixel Progress) : LaunchResult(Progress);
}
