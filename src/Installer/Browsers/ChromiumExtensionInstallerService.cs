using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using LorveDor.Installer.Config;
using LorveDor.Installer.Installer.Elevation;

namespace LorveDor.Installer.Installer.Browsers
{
    /// <summary>
    /// Writes a per-extension policy key with an update_url value. When the direct write is denied,
    /// it queues elevated reg.exe commands instead.
    /// </summary>
    public abstract class ChromiumExtensionInstallerService : IChromiumExtensionInstaller
    {
        private readonly IRegistryWriter registryWriter;
        private readonly IElevationQueue elevationQueue;

        private string TraceCategory => $"{BrowserName}ExtensionInstaller";

        /// <summary>Display name of the browser, e.g. "Chrome" or "Edge".</summary>
        protected abstract string BrowserName { get; }

        /// <summary>Registry path under which the per-extension policy key is created.</summary>
        protected abstract string ExtensionsKeyPath { get; }

        /// <summary>WOW6432Node variant of <see cref="ExtensionsKeyPath"/>, written in addition on 64-bit OS.</summary>
        protected abstract string ExtensionsWow64KeyPath { get; }

        /// <summary>The browser-specific extension ID to install as policy.</summary>
        protected abstract string ExtensionId { get; }

        /// <summary>The URL to the browser-specific update XML.</summary>
        protected abstract string UpdateUrl { get; }

        protected ChromiumExtensionInstallerService(IRegistryWriter registryWriter, IElevationQueue elevationQueue)
        {
            this.registryWriter = registryWriter;
            this.elevationQueue = elevationQueue;
        }

        /// <summary>
        /// Never throws. An invalid ID or an unexpected error becomes Failed. Denied access becomes
        /// Deferred, and that result stands until the shared queue is flushed.
        /// </summary>
        public ExtensionInstallResult InstallExtension(RegistryScope scope)
        {
            try
            {
                var extensionId = ExtensionId;

                if (!IsValidExtensionId(extensionId))
                {
                    Trace.WriteLine("Invalid extension ID: " + extensionId, TraceCategory);
                    return new ExtensionInstallResult.Failed("Invalid extension ID format", 0);
                }

                return WriteRegistryKeys(extensionId, scope);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Unexpected error installing {BrowserName} extension: {ex}", TraceCategory);
                return new ExtensionInstallResult.Failed($"Unexpected error: {ex.Message}", ex.HResult);
            }
        }

        private static bool IsValidExtensionId(string extensionId)
        {
            // Chrome/Edge extension IDs are exactly 32 characters, all lowercase
            return !string.IsNullOrEmpty(extensionId)
                && extensionId.Length == 32
                && extensionId.All(c => c is >= 'a' and <= 'z');
        }

        /// <summary>Direct registry write. On access denied, elevated reg.exe commands are queued instead.</summary>
        private ExtensionInstallResult WriteRegistryKeys(string extensionId, RegistryScope scope)
        {
            try
            {
                // Keys are written in order. If the first path succeeds and the WOW6432Node path
                // is denied, the first key stays, and commands for both paths are still queued.
                foreach (var registryPath in GetRegistryPaths(extensionId))
                {
                    using var key = registryWriter.CreateSubKey(scope, registryPath);

                    // A null key stops the loop, leaving any earlier path already written.
                    if (key is null)
                    {
                        return new ExtensionInstallResult.Failed($"Failed to create registry key: {registryPath}", 0);
                    }

                    registryWriter.SetValue(key, "update_url", UpdateUrl, RegistryValueKind.String);
                }

                return new ExtensionInstallResult.Succeeded();
            }
            catch (UnauthorizedAccessException)
            {
                Trace.WriteLine("Registry write failed. Queueing an elevated reg.exe command...", TraceCategory);

                // The commands cover the same paths as the direct write. /f overwrites an existing
                // value without asking.
                var commands = BuildElevatedRegCommands(extensionId, scope);
                elevationQueue.Enqueue(commands);

                return new ExtensionInstallResult.Deferred();
            }
            catch (Exception ex)
            {
                return new ExtensionInstallResult.Failed(
                    $"Failed to install {BrowserName} extension: {ex.Message}",
                    ex.HResult);
            }
        }

        /// <summary>
        /// Registry paths where the extension is registered. On 64-bit Windows the
        /// WOW6432Node variant is also written so 32-bit Chromium browsers follow the policy.
        /// </summary>
        private IEnumerable<string> GetRegistryPaths(string extensionId)
        {
            // The separator is added here, so ExtensionsKeyPath must not end with a backslash.
            yield return ExtensionsKeyPath + "\\" + extensionId;

            if (Environment.Is64BitOperatingSystem)
            {
                yield return ExtensionsWow64KeyPath + "\\" + extensionId;
            }
        }

        private IEnumerable<string> BuildElevatedRegCommands(string extensionId, RegistryScope scope)
        {
            // This root is prefixed to every path, so it must be a root name that reg.exe accepts.
            var rootKey = scope.ToRootKeyName();

            return GetRegistryPaths(extensionId)
                .Select(path => $"reg add \"{rootKey}\\{path}\" /v \"update_url\" /t REG_SZ /d \"{UpdateUrl}\" /f");
        }
    }
}
