using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using LorveDor.Installer.Installer.Windows;
using Microsoft.Win32;

namespace LorveDor.Installer.Installer.Browsers.Firefox
{
    /// <inheritdoc />
    public sealed class FirefoxDetectionService : IFirefoxDetectionService
    {
        private const string AppPathsKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe";
        private const string StartMenuInternetKeyPath = @"SOFTWARE\Clients\StartMenuInternet";
        private const string FirefoxKeyNameFragment = "firefox";
        private const string ExecutableName = "firefox.exe";

        private static readonly RegistryHive[] Hives = { RegistryHive.LocalMachine, RegistryHive.CurrentUser };

        private readonly IRegistry registryReader;
        private readonly IFile file;

        public FirefoxDetectionService(IRegistry registryReader, IFile file)
        {
            this.registryReader = registryReader ?? throw new ArgumentNullException(nameof(registryReader));
            this.file = file;
        }

        /// <summary>
        /// Installed means some candidate path resolved to an existing file, so every registry or
        /// IO failure reads as not installed.
        /// </summary>
        public bool IsFirefoxInstalled() => GetExecutablePath() != null;

        public string GetExecutablePath()
        {
            try
            {
                // Candidates come in priority order and are produced lazily, so the first existing
                // file wins and later sources are never read.
                foreach (var candidate in EnumerateCandidates())
                {
                    if (!string.IsNullOrWhiteSpace(candidate) && file.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the registry or filesystem ends the whole search, so one
                // failing source also hides the sources after it.
                Trace.WriteLine($"Firefox detection failed: {ex}", nameof(FirefoxDetectionService));
            }

            return null;
        }

        private IEnumerable<string> EnumerateCandidates()
        {
            // 1. App Paths registration
            foreach (var hive in Hives)
            {
                // With an empty value name this reads the key's default value, which for App Paths
                // holds the full executable path.
                yield return registryReader.ReadString(hive, AppPathsKeyPath, string.Empty);
            }

            // 2. StartMenuInternet — match any subkey containing "firefox" (case-insensitive)
            foreach (var hive in Hives)
            {
                foreach (var command in EnumerateRegisteredBrowserCommands(hive))
                {
                    // Entries that yield null from ExtractExecutable are dropped by the whitespace
                    // check in GetExecutablePath.
                    yield return ExtractExecutable(command);
                }
            }

            // 3. Filesystem fallback
            foreach (var programFilesVar in new[] { "ProgramW6432", "ProgramFiles(x86)", null })
            {
                // A null variable name stands for the folder Windows reports as Program Files for
                // this process, tried after the two explicit environment variables.
                var basePath = programFilesVar == null
                    ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                    : Environment.GetEnvironmentVariable(programFilesVar);

                if (!string.IsNullOrWhiteSpace(basePath))
                {
                    yield return Path.Combine(basePath, "Mozilla Firefox", ExecutableName);
                }
            }

            // 4. MSIX/Microsoft Store shim
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft",
                "WindowsApps",
                ExecutableName);
        }

        private IEnumerable<string> EnumerateRegisteredBrowserCommands(RegistryHive hive)
        {
            var firefoxSubKeys = registryReader.TryRead(hive, StartMenuInternetKeyPath, key => key.GetSubKeyNames()) ?? Array.Empty<string>();

            foreach (var subKey in firefoxSubKeys)
            {
                // Matching is on a fragment so that both the plain key and keys carrying extra
                // text in their names are accepted.
                if (subKey.IndexOf(FirefoxKeyNameFragment, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                yield return registryReader.ReadString(hive, $@"{StartMenuInternetKeyPath}\{subKey}\shell\open\command", string.Empty);
            }
        }

        /// <summary>
        /// Takes the program part of a shell command line, e.g. "\"C:\Program Files\Mozilla
        /// Firefox\firefox.exe\" -osint -url \"%1\"" gives C:\Program Files\Mozilla
        /// Firefox\firefox.exe.
        /// </summary>
        private static string ExtractExecutable(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return null;
            }

            command = command.Trim();
            if (command[0] == '"')
            {
                var closingQuote = command.IndexOf('"', 1);
                // A missing closing quote gives -1 and an empty pair of quotes gives 1, and both
                // count as unusable.
                if (closingQuote <= 1)
                {
                    return null;
                }

                return command.Substring(1, closingQuote - 1);
            }

            var spaceIndex = command.IndexOf(' ');
            // An unquoted command is cut at the first space, so an unquoted path that itself
            // contains spaces comes back cut short.
            return spaceIndex > 0 ? command.Substring(0, spaceIndex) : command;
        }
    }
}
