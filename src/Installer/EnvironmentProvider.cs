using System;

namespace LorveDor.Installer.Installer;

/// <summary>
/// Wraps the process environment, so arguments and folders can be faked in tests.
/// Pass-through to System.Environment behind IEnvironmentProvider, so callers can be handed other
/// values.
/// </summary>
public class EnvironmentProvider : IEnvironmentProvider
{
    public string[] GetCommandLineArgs()
    {
        return global::System.Environment.GetCommandLineArgs();
    }

    public string GetFolderPath(global::System.Environment.SpecialFolder folder)
    {
        return global::System.Environment.GetFolderPath(folder);
    }
}
