using Microsoft.Win32;

namespace LorveDor.Installer.Installer.Windows;

/// <summary>
/// Opens registry hives, so reads can be faked in tests.
/// </summary>
public interface IRegistry
{
    IRegistryKey? TryOpenBaseKey(RegistryHive hive, RegistryView view);
    RegistryView[] EnumerateRegistryViews();
}

public interface IRegistryKey : IDisposable
{
    IRegistryKey? OpenSubKey(string name);
    string[] GetSubKeyNames();
    object? GetValue(string name);
}
