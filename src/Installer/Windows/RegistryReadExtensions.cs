using Microsoft.Win32;

namespace LorveDor.Installer.Installer.Windows;

/// <summary>
/// Extension methods for common registry read patterns.
/// </summary>
internal static class RegistryReadExtensions
{
    /// <summary>
    /// Tries to read a value from the registry, iterating through all available registry views.
    /// </summary>
    /// <typeparam name="T">The type of value to read.</typeparam>
    /// <param name="registry">The registry interface.</param>
    /// <param name="hive">The registry hive.</param>
    /// <param name="subKeyPath">The subkey path.</param>
    /// <param name="read">Function to read the value from the key.</param>
    /// <returns>The value if found with meaningful content, or default(T) otherwise.</returns>
    public static T? TryRead<T>(
        this IRegistry registry,
        RegistryHive hive,
        string subKeyPath,
        Func<IRegistryKey, T?> read)
    {
        // Views are tried in the order returned, and the first non-missing value wins. On 64-bit
        // Windows this means the 64-bit view takes precedence.
        foreach (var view in registry.EnumerateRegistryViews())
        {
            IRegistryKey? baseKey = null;
            IRegistryKey? subKey = null;

            try
            {
                baseKey = registry.TryOpenBaseKey(hive, view);
                // A base key that fails to open, or a subkey that is absent, moves the search on
                // to the next view.
                subKey = baseKey?.OpenSubKey(subKeyPath);

                if (subKey is not null)
                {
                    var result = read(subKey);
                    // A read that yields default, such as null or 0 for a value type, counts as
                    // absent and falls through.
                    if (!IsMissing(result))
                    {
                        return result;
                    }
                }
            }
            finally
            {
                // Both keys are disposed on every path, including when read throws. That exception
                // is not caught here.
                subKey?.Dispose();
                baseKey?.Dispose();
            }
        }

        return default;
    }

    /// <summary>
    /// Tries to read a value from multiple registry targets in order.
    /// </summary>
    /// <typeparam name="T">The type of value to read.</typeparam>
    /// <param name="registry">The registry interface.</param>
    /// <param name="targets">The registry targets to check in order.</param>
    /// <param name="read">Function to read the value from the key.</param>
    /// <returns>The value from the first target that has meaningful content, or default(T) otherwise.</returns>
    public static T? TryRead<T>(
        this IRegistry registry,
        IEnumerable<WindowsRegistryTarget> targets,
        Func<IRegistryKey, T?> read)
    {
        foreach (var target in targets)
        {
            var result = registry.TryRead(target.Hive, target.SubKeyPath, read);
            // Targets are checked in the given order, and an empty sequence returns default.
            if (!IsMissing(result))
            {
                return result;
            }
        }

        return default;
    }

    /// <summary>
    /// For value types, zero or false cannot be told apart from not found.
    /// </summary>
    private static bool IsMissing<T>(T? result) => EqualityComparer<T>.Default.Equals(result, default);

    /// <summary>
    /// Convenience method to read a string value from the registry.
    /// </summary>
    public static string? ReadString(
        this IRegistry registry,
        RegistryHive hive,
        string subKeyPath,
        string valueName)
    {
        return registry.TryRead(hive, subKeyPath, key =>
        {
            var value = key.GetValue(valueName) as string;
            // A blank or whitespace value becomes null so the next view is tried. A non-string
            // value also reads as null.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        });
    }
}
