namespace LorveDor.Installer.Installer.Browsers.Firefox
{
    public interface IFirefoxDetectionService
    {
        bool IsFirefoxInstalled();

        /// <summary>
        /// The path of firefox.exe, or null when Firefox is not found.
        /// </summary>
        string? GetExecutablePath();
    }

    /// <summary>
    /// Opens Firefox on the add-on page, where the user confirms the install.
    /// </summary>
    public interface IFirefoxExtensionInstallerService
    {
        ExtensionInstallResult InstallExtension();
    }
}
