using System;

namespace LorveDor.Installer.Installer;

/// <summary>
/// Pass-through to System.Environment behind IEnvironmentProvider, so callers can be handed other
/// values.
/// </summary>
public class EnvironmentProvider : IEnvironmentProvider
{
    public string[] GetCommandLineArgs() => Environment.GetCommandLineArgs();
    public string GetFolderPath(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);
}
