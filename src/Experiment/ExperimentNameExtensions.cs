using System;

namespace LorveDor.Installer.Experiment;

/// <summary>
/// Maps each experiment to a stable string key.
/// </summary>
public static class ExperimentNameExtensions
{
    /// <summary>
    /// Key used for the experiment's storage file and pixel parameters.
    /// </summary>
    public static string ToStorageKey(this ExperimentName name) => name switch
    {
        ExperimentName.ButtonlessInstall => "buttonless_install",
        _ => throw new ArgumentOutOfRangeException(nameof(name))
    };
}
