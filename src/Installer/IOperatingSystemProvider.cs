using System.Runtime.InteropServices;

namespace LorveDor.Installer.Installer
{
    /// <summary>
    /// Metadata about the current running operating system.
    /// </summary>
    public interface IOperatingSystemProvider
    {
        /// <summary>
        /// Gets the OS version (Major.Minor.Build.Revision).
        /// This allows us to target *major updates* (Major.Minor),
        /// as well as *enablement packages*, which do not change either Major or Minor,
        /// but instead update the Build field.
        /// </summary>
        System.Version Version { get; }

        /// <summary>Gets the OS architecture of the current process.</summary>
        Architecture Architecture { get; }
    }
}
