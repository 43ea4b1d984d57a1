using System.IO;
using System.Linq;

namespace LorveDor.Installer.Installer.Browsers
{
    /// <summary>
    /// Looks for an extension folder under each profile directory of a Chromium user data
    /// directory.
    /// </summary>
    public abstract class ChromiumExtensionDetectionService : IExtensionDetectionService
    {
        private readonly IDirectory directory;
        private readonly string userDataPath;

        /// <summary>
        /// Resolves the absolute path to the Chromium family's user data directory.
        /// Evaluated once at construction.
        /// </summary>
        protected abstract string ResolveUserDataPath();

        protected ChromiumExtensionDetectionService(IDirectory directory)
        {
            this.directory = directory;
            // This calls an abstract member from the constructor, so overrides run before derived
            // constructors and must not rely on their fields.
            userDataPath = ResolveUserDataPath();
        }

        public bool IsExtensionInstalled(string extensionId)
        {
            try
            {
                if (!directory.Exists(userDataPath))
                {
                    return false;
                }

                var profileDirs = directory.GetDirectories(userDataPath);
                // Matches on folder name only. For id "x", a profile "Default" counts when
                // Default\Extensions\x exists.
                return profileDirs.Any(profileDir => directory.Exists(Path.Combine(profileDir, "Extensions", extensionId)));
            }
            catch
            {
                // Detection is best-effort and must never throw.
                return false;
            }
        }
    }
}
