using System;
using System.Collections.Generic;
using System.IO;

namespace LorveDor.Installer.Installer.Browsers.Firefox
{
    /// <inheritdoc />
    public sealed class FirefoxExtensionDetectionService : IFirefoxExtensionDetectionService
    {
        private const string MsixPackagePrefix = "Mozilla.Firefox";

        private readonly IDirectory directory;
        private readonly IFile file;
        private readonly string classicProfilesPath;
        private readonly string msixPackagesPath;

        public FirefoxExtensionDetectionService(IDirectory directory, IFile file)
        {
            this.directory = directory;
            this.file = file;
            classicProfilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");
            msixPackagesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
        }

        /// <inheritdoc />
        public bool IsExtensionInstalled(string extensionId)
        {
            try
            {
                foreach (var profilesRoot in EnumerateProfilesRoots())
                {
                    foreach (var profileDir in directory.GetDirectories(profilesRoot))
                    {
                        var xpiPath = Path.Combine(profileDir, "extensions", extensionId + ".xpi");
                        if (file.Exists(xpiPath))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Roots are produced lazily, so a failure while listing packages is caught by the caller's
        /// catch.
        /// </summary>
        private IEnumerable<string> EnumerateProfilesRoots()
        {
            if (directory.Exists(classicProfilesPath))
            {
                yield return classicProfilesPath;
            }

            if (!directory.Exists(msixPackagesPath))
            {
                yield break;
            }

            foreach (var packageDir in directory.GetDirectories(msixPackagesPath))
            {
                var packageName = Path.GetFileName(packageDir);
                // Only packages whose folder name starts with the Mozilla.Firefox prefix are
                // searched; the rest of the name is not checked.
                if (!packageName.StartsWith(MsixPackagePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var msixProfilesPath = Path.Combine(packageDir, "LocalCache", "Roaming", "Mozilla", "Firefox", "Profiles");
                if (directory.Exists(msixProfilesPath))
                {
                    yield return msixProfilesPath;
                }
            }
        }
    }
}
