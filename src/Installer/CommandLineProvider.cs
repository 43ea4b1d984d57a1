using System;
using System.Linq;

namespace LorveDor.Installer.Installer;

/// <summary>
/// Reads options written as "name=value"; a bare "name" with no "=" is never matched.
/// </summary>
public static class CommandLineProvider
{
    public static bool TryGetCommandLineParameter(string[] args, string name, out string value)
    {
        var prefix = name + "=";
        // Prefix match ignores case, and the first matching argument wins when an option is
        // repeated.
        var param = args.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        if (param != null)
        {
            // Value may be empty, as in "--locale=".
            value = param[prefix.Length..];
            return true;
        }

        value = null;
        return false;
    }
    public static bool TryGetCommandLineParameter(string name, out string value) => TryGetCommandLineParameter(Environment.GetCommandLineArgs(), name, out value);

    /// <summary>
    /// Only a value that bool.TryParse reads as true enables the flag; "1" or "yes" do not.
    /// </summary>
    public static bool IsFlagEnabled(string[] args, string name) => TryGetCommandLineParameter(args, name, out var value) && bool.TryParse(value, out var result) && result;
    public static bool IsFlagEnabled(string name) => IsFlagEnabled(Environment.GetCommandLineArgs(), name);

    /// <summary>
    /// Precedence: a non-blank --locale, then the environment language, then the current language.
    /// </summary>
    public static string ResolveLanguageTag(string[] args, string environmentLanguage, string currentLanguage)
    {
        if (TryGetCommandLineParameter(args, "--locale", out var language) && !string.IsNullOrWhiteSpace(language))
        {
            return language;
        }
        else if (!string.IsNullOrWhiteSpace(environmentLanguage))
        {
            return environmentLanguage;
        }
        else
        {
            return currentLanguage;
        }
    }
}
