using System;
using LorveDor.Installer.Installer.Windows;
using Microsoft.Win32;

namespace LorveDor.Installer.Installer.Browsers.Edge
{
    /// <inheritdoc />
    public sealed class EdgeDetectionService : IEdgeDetectionService
    {
        /// <summary>
        /// Per-user entries are listed first, then the 64-bit machine view, then the 32-bit one.
        /// </summary>
        private static readonly WindowsRegistryTarget[] EdgeTargets =
        {
            new WindowsRegistryTarget(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Microsoft Edge"),
            new WindowsRegistryTarget(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Microsoft Edge"),
            new WindowsRegistryTarget(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Microsoft Edge")
        };

        private readonly IRegistry registryReader;

        public EdgeDetectionService(IRegistry registryReader)
        {
            this.registryReader = registryReader ?? throw new ArgumentNullException(nameof(registryReader));
        }

        /// <inheritdoc />
        public bool IsEdgeInstalled()
        {
            // Edge counts as installed when any target has a non-blank DisplayVersion string.
            var version = registryReader.TryRead(EdgeTargets, ReadVersion);
            return !string.IsNullOrEmpty(version);
        }

        private static string ReadVersion(IRegistryKey key)
        {
            var raw = key.GetValue("DisplayVersion");
            // Values that are not strings, such as DWORDs, are treated as missing.
            var result = raw is string s ? s : null;
            return string.IsNullOrWhiteSpace(result) ? null : result;
        }
    }
}
