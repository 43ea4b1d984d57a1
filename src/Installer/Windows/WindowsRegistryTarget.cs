using Microsoft.Win32;

namespace LorveDor.Installer.Installer.Windows
{
    /// <summary>
    /// Describes one subkey under one standard registry hive, identified
    /// by its <see cref="RegistryHive"/> and given as a path relative to that
    /// hive.
    /// </summary>
    internal readonly record struct WindowsRegistryTarget(RegistryHive Hive, string SubKeyPath);
}
