/*
 * Finds "name=value" arguments in an argument array or the process command line, and builds
 * boolean flags and a UI language tag on that lookup; overloads without args pass
 * Environment.GetCommandLineArgs to the array versions.
 */
using System;
using System.Linq;

namespace LorveDor.Installer.Installer;

public static class CommandLineProvider
{
    /// <summary>
    /// The environment variable that names the UI language when --locale is not given.
    /// </summary>
    public const string LanguageEnvironmentVariable = "DDG_LANG";

    public static bool TryGetCommandLineParameter(string[] args, string name, out string? value)
    {
        var prefix = $"{name}=";

        // A case-insensitive prefix test on "name=", so the first match wins and "--locale=" alone
        // yields an empty string.
        var arg = args.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        if (arg is not null)
        {
            value = arg.Substring(prefix.Length);
            return true;
        }

        value = null;
        return false;
    }

    public static bool TryGetCommandLineParameter(string name, out string? value)
    {
        return TryGetCommandLineParameter(global::System.Environment.GetCommandLineArgs(), name, out value);
    }

    public static bool IsFlagEnabled(string[] args, string name)
    {
        // Only a value that bool.TryParse reads as true enables the flag; "1" or a missing
        // argument gives false.
        return TryGetCommandLineParameter(args, name, out var value) && bool.TryParse(value, out var result) && result;
    }

    public static bool IsFlagEnabled(string name)
    {
        return IsFlagEnabled(global::System.Environment.GetCommandLineArgs(), name);
    }

    public static string ResolveLanguageTag(string[] args, string? environmentLanguage, string currentLanguage)
    {
        // Blank values fall through: --locale, then the environment language, then
        // currentLanguage.
        return TryGetCommandLineParameter(args, "--locale", out var locale) && !string.IsNullOrWhiteSpace(locale)
            ? locale
            : (string.IsNullOrWhiteSpace(environmentLanguage) ? currentLanguage : environmentLanguage);
    }
}
