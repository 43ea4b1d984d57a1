using System;
using System.IO;
using LorveDor.Installer.Installer.Windows;
using Microsoft.Win32;

namespace LorveDor.Installer.Installer.Browsers.Chrome
{
    /// <inheritdoc />
    public sealed class ChromeDetectionService : IChromeDetectionService
    {
        /// <summary>
        /// Targets are in order: per-user first, then the 64-bit and 32-bit machine views.
        /// </summary>
        private static readonly WindowsRegistryTarget[] ChromeRegexTargets =
        {
            new WindowsRegistryTarget(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome"),
            new WindowsRegistryTarget(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome"),
            new WindowsRegistryTarget(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome")
        };

        private readonly IRegistry registryReader;

        public ChromeDetectionService(IRegistry registryReader)
        {
            this.registryReader = registryReader ?? throw new ArgumentNullException(nameof(registryReader));
        }

        /// <inheritdoc />
        public bool IsChromeInstalled()
        {
            return GetChromeInstallationInternal().HasValue;
        }

        public ChromeInstallation? GetChromeInstallation()
        {
            return GetChromeInstallationInternal();
        }

        private ChromeInstallation? GetChromeInstallationInternal()
        {
            return registryReader.TryRead(ChromeRegexTargets, ReadInstallation);
        }

        // Chrome's uninstall entry carries InstallLocation directly (e.g. "C:\Program Files\Google\Chrome\Application"),
        // so no path walking is needed. Fall back to DisplayIcon (e.g. "...\Chrome\Application\chrome.exe,1") only
        // when InstallLocation is missing.
        private static ChromeInstallation? ReadInstallation(IRegistryKey key)
        {
            var rawDisplayName = key.GetValue("DisplayName");
            var name = rawDisplayName is string n ? n : null;
            // Keys whose DisplayName lacks Google Chrome are rejected, so the reader moves on to
            // the next target.
            if (string.IsNullOrWhiteSpace(name) || -1 == name.IndexOf("Google Chrome", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var rawInstallLocation = key.GetValue("InstallLocation");
            // A missing or non-string value becomes empty, so the struct never holds null strings.
            var installLocation = (rawInstallLocation is string loc ? loc : null) ?? string.Empty;

            var rawDisplayIcon = key.GetValue("DisplayIcon");
            var displayIcon = (rawDisplayIcon is string icon ? icon : null) ?? string.Empty;

            var installPath  = ResolveInstallPath(installLocation, displayIcon);
            var rawDisplayVersion = key.GetValue("DisplayVersion");
            var installVersion = (rawDisplayVersion is string ver ? ver : null) ?? string.Empty;

            return new ChromeInstallation (name,
                installVersion,
                installPath,
                ChromeVariantFactory.Create(name));
        }

        private static string ResolveInstallPath(string installLocation, string displayIcon)
        {
            if (!string.IsNullOrWhiteSpace(installLocation))
            {
                return installLocation;
            }

            if (string.IsNullOrWhiteSpace(displayIcon))
            {
                return string.Empty;
            }

            // DisplayIcon is "path,iconIndex"; Split always returns at least one element, so
            // segments[0] always exists.
            var segments = displayIcon.Split(',');
            if (segments.Length == 0)
            {
                return string.Empty;
            }

            var executablePath = segments[0].Trim('"');
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return string.Empty;
            }

            // GetDirectoryName returns null for a root path, which is turned into empty here.
            var directory = Path.GetDirectoryName(executablePath);
            return string.IsNullOrEmpty(directory) ? string.Empty : directory;
        }
    }

    /// <summary>
    /// Install details read from an uninstall entry; any field may be empty but never null.
    /// </summary>
    public readonly struct ChromeInstallation
    {
        public ChromeInstallation(string displayName, string version, string installPath, ChromeVariant variant)
        {
            DisplayName = displayName;
            Version = version;
            InstallPath = installPath;
            Variant = variant;
        }

        public string DisplayName { get; }
        public string Version { get; }
        public string InstallPath { get; }
        public ChromeVariant Variant { get; }
    }

    public static class ChromeVariantFactory
    {
        public static ChromeVariant Create(string displayName)
        {
            // Order matters: the first match wins, so a name holding both Canary and Dev maps to
            // Canary, and any name that matches none of them is Stable.
            return displayName switch
            {
                _ when displayName.IndexOf("Canary", StringComparison.OrdinalIgnoreCase) >= 0 => ChromeVariant.Canary,
                _ when displayName.IndexOf("Dev", StringComparison.OrdinalIgnoreCase) >= 0 => ChromeVariant.Dev,
                _ when displayName.IndexOf("Beta", StringComparison.OrdinalIgnoreCase) >= 0 => ChromeVariant.Beta,
                _ => ChromeVariant.Stable
            };
        }
    }
}
