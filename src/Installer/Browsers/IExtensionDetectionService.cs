namespace LorveDor.Installer.Installer.Browsers
{
    /// <summary>
    /// Tells whether an extension is present in any profile of one browser.
    /// </summary>
    public interface IExtensionDetectionService
    {
        bool IsExtensionInstalled(string extensionId);
    }

    public interface IChromeExtensionDetectionService : IExtensionDetectionService
    {
    }

    public interface IEdgeExtensionDetectionService : IExtensionDetectionService
    {
    }

    public interface IFirefoxExtensionDetectionService : IExtensionDetectionService
    {
    }
}
