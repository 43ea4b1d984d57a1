namespace LorveDor.Installer.Installer.Browsers.Edge
{
    public interface IEdgeDetectionService
    {
        /// <summary>
        /// Detects the browser itself; extension presence is a separate check.
        /// </summary>
        bool IsEdgeInstalled();
    }

    public interface IEdgeExtensionInstallerService : IChromiumExtensionInstaller
    {
    }
}
