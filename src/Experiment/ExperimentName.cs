namespace LorveDor.Installer.Experiment;

public enum ExperimentName
{
    ButtonlessInstall,
}

public static class ExperimentNameExtensions
{
    /// <summary>
    /// Keys are used in file names and pixel parameters. A new experiment needs a case here, or
    /// this throws.
    /// </summary>
    public static string ToStorageKey(this ExperimentName name) => name switch
    {
        ExperimentName.ButtonlessInstall => "buttonless_install",
        _ => throw new ArgumentOutOfRangeException(nameof(name)),
    };
}
