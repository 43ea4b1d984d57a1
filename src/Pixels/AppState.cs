namespace LorveDor.Installer.Pixels
{
    /// <summary>
    /// Every state and event of the installer. The names are the wire format: each becomes the pixel
    /// name (win_installer_{State}_c) and the resource key of its progress text.
    /// </summary>
    public enum AppState
    {
        Idle,
        Initializing,
        FoundAppInstaller,
        FindFailed,
        InstallFound,
        InstallSkipped,
        Installing,
        Installed,
        InstallFailed,
        Unknown,
        Cancelling,
        Cancelled,
        Resumed,
        Launching,
        Launched,
        LaunchFailed,
        LaunchFailed_NoProcess,
        LaunchFailed_Timeout,
        LaunchFailed_NotBroughtToFront,
        UnsupportedWindowsVersion,
        UnsupportedArchitecture,
        ArchitectureCheckFailed,
        UnhandledInstallError,
        Crashed,
        ActivatedOtherInstance,
        ActivateOtherInstanceFailed_NotBroughtToFront,
        ActivateOtherInstanceFailed_ProcessNotFound,
        ChromeExtensionInstallStarted,
        ChromeExtensionInstalled,
        ChromeExtensionInstallSkipped,
        ChromeExtensionInstallFailed,
        DirectInstallStarted,
        DirectInstallDownloaded,
        DirectInstallCompleted,
        DirectInstallWithoutAttribution,
        DirectInstallCancelled,
        DirectInstallFailed,
    }
}
