namespace LorveDor.Installer.Launch;

public interface ILaunchService
{
    /// <summary>
    /// Null when no installed app is found.
    /// </summary>
    string? GetLatestInstalledAppOrDefault();
    Task<LaunchResult> LaunchWithSplashAsync(string? extraArguments = null, bool postInstall = false);
    Task<LaunchResult> LaunchAndWaitAsync(string? extraArguments = null);
}
