using Windows.Management.Deployment;
using System;
using Windows.System;

namespace LorveDor.Installer.Installer
{
    /// <summary>
    /// Version is System.Version, while Architecture uses the Windows.System ProcessorArchitecture
    /// enum.
    /// </summary>
    public interface IPackage
    {
        /// <summary>
        /// Gets the full <see cref="IPackage"/> name.
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// Gets the <see cref="IPackage"/> name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the <see cref="IPackage"/> <see cref="System.Version"/>.
        /// </summary>
        Version Version { get; }

        /// <summary>
        /// Gets the <see cref="ProcessorArchitecture"/> the <see cref="IPackage"/>.
        /// is built to target.
        /// </summary>
        ProcessorArchitecture Architecture { get; }
    }
}
