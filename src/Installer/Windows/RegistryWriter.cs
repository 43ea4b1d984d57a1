using LorveDor.Installer.Installer.Browsers;
using Microsoft.Win32;

namespace LorveDor.Installer.Installer.Windows;

/// <summary>
/// Writes through .NET's RegistryKey. HKLM is opened in the 64-bit view on a 64-bit OS, because
/// callers write the Wow6432Node paths themselves. Access denied is passed on as
/// UnauthorizedAccessException.
/// </summary>
public sealed class RegistryWriter : IRegistryWriter
{
    public IRegistryKey? CreateSubKey(RegistryScope scope, string subKeyPath)
    {
        var hive = scope == RegistryScope.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        var key = baseKey.CreateSubKey(subKeyPath, writable: true);
        return key != null ? new WindowsRegistryKey(key) : null;
    }

    public void SetValue(IRegistryKey key, string name, object value, RegistryValueKind kind)
        => ((WindowsRegistryKey)key).SetValue(name, value, kind);
}
