namespace LorveDor.Installer.Installer.Browsers
{
    /// <summary>
    /// Installs the search extension into a Chromium browser through its policy registry key.
    /// </summary>
    public interface IChromiumExtensionInstaller
    {
        ExtensionInstallResult InstallExtension(RegistryScope scope);
    }

    /// <summary>
    /// Installs the search extension into every requested browser and reports each outcome.
    /// </summary>
    public interface IExtensionSideloadService
    {
        ExtensionSideloadOutcome Install(IReadOnlyCollection<ExtensionTarget> targets);
    }

    /// <summary>
    /// Reports, and answers, which browsers already have the search extension.
    /// </summary>
    public interface IInstalledExtensionReporter
    {
        Task ReportAsync();
        bool IsBravovelExtensionInstalledInChrome();
        bool IsBravovelExtensionInstalledInEdge();
        bool IsBravovelExtensionInstalledInFirefox();
    }

    /// <summary>
    /// Creates writable registry keys; a denied write surfaces as UnauthorizedAccessException.
    /// </summary>
    public interface IRegistryWriter
    {
        Windows.IRegistryKey? CreateSubKey(RegistryScope scope, string subKeyPath);
        void SetValue(Windows.IRegistryKey key, string name, object value, Microsoft.Win32.RegistryValueKind kind);
    }
}
