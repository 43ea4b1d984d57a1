namespace LorveDor.Installer.Installer.Browsers.Chrome
{
    public interface IChromeDetectionService
    {
        /// <summary>
        /// Detects the browser itself; extension presence is a separate check.
        /// </summary>
        bool IsChromeInstalled();
    }

    public interface IChromeExtensionInstallerService : IChromiumExtensionInstaller
    {
    }

    public enum ChromeVariant
    {
        Stable,
        Beta,
        Dev,
        Canary,
    }
}
