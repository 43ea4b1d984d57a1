/*
 * Implements the registry interfaces on top of Microsoft.Win32.RegistryKey. WindowsRegistry opens
 * hive roots for a given view and lists the views to try, 64-bit first on a 64-bit OS. Every
 * opened key is wrapped in a WindowsRegistryKey, which passes reads through to the key it owns and
 * closes it on Dispose, so callers must dispose every wrapper they receive.
 */
using Microsoft.Win32;

namespace LorveDor.Installer.Installer.Windows;

/// <summary>
/// Implementation of IRegistry using .NET's RegistryKey static methods.
/// </summary>
public sealed class WindowsRegistry : IRegistry
{
    /// <summary>
    /// Returns null instead of throwing for a hive/view pair that cannot be opened, so a loop over
    /// views can just move on to the next one.
    /// </summary>
    public IRegistryKey? TryOpenBaseKey(RegistryHive hive, RegistryView view)
    {
        try
        {
            var key = RegistryKey.OpenBaseKey(hive, view);
            return new WindowsRegistryKey(key);
        }
        catch (ArgumentException)
        {
            // Invalid hive/view combination
            return null;
        }
        catch (PlatformNotSupportedException)
        {
            // Registry view not supported on this platform
            return null;
        }
    }

    /// <summary>
    /// Order matters to callers that stop at the first match: on a 64-bit OS the 64-bit view is
    /// tried before the 32-bit one, and on a 32-bit OS only Registry32 is listed.
    /// </summary>
    public RegistryView[] EnumerateRegistryViews()
    {
        return Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Registry32 };
    }
}

/// <summary>
/// Implementation of IRegistryKey wrapping a RegistryKey object.
/// </summary>
public sealed class WindowsRegistryKey : IRegistryKey
{
    private readonly RegistryKey key;

    public WindowsRegistryKey(RegistryKey key)
    {
        // A null key is rejected here, so every instance wraps a real key.
        this.key = key ?? throw new ArgumentNullException(nameof(key));
    }

    /// <summary>
    /// Opens a new root that does not depend on the wrapped key, and the caller owns the result.
    /// Unlike TryOpenBaseKey, exceptions from RegistryKey.OpenBaseKey reach the caller.
    /// </summary>
    public IRegistryKey? OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        var baseKey = RegistryKey.OpenBaseKey(hive, view);
        return baseKey != null ? new WindowsRegistryKey(baseKey) : null;
    }

    public IRegistryKey? OpenSubKey(string name)
    {
        if (key == null)
        {
            throw new InvalidOperationException("Cannot open subkey on a factory instance. Use OpenBaseKey first.");
        }

        // Opens the subkey read-only and gives null when it does not exist.
        var subKey = key.OpenSubKey(name);
        return subKey != null ? new WindowsRegistryKey(subKey) : null;
    }

    public string[] GetSubKeyNames()
    {
        if (key == null)
        {
            throw new InvalidOperationException("Cannot get subkey names on a factory instance.");
        }

        return key.GetSubKeyNames();
    }

    public object? GetValue(string name)
    {
        if (key == null)
        {
            throw new InvalidOperationException("Cannot get value on a factory instance.");
        }

        // Gives null when the value is absent, otherwise the stored object, such as a string or an
        // int.
        return key.GetValue(name);
    }

    /// <summary>
    /// Writes a value; the key must have been opened writable, as RegistryWriter does.
    /// </summary>
    internal void SetValue(string name, object value, RegistryValueKind kind) => key.SetValue(name, value, kind);

    /// <summary>
    /// Disposes the underlying registry key.
    /// </summary>
    public void Dispose()
    {
        // Closes the underlying registry handle; the wrapper cannot be used after this.
        key?.Dispose();
    }

    public RegistryView[] EnumerateRegistryViews()
    {
        return Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Registry32 };
    }
}
