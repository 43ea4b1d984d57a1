namespace LorveDor.Installer.Experiment;

/// <summary>
/// The store is only expected to hold "a" or "b". Callers validate what Read returns.
/// </summary>
public interface IExperimentStore
{
    /// <summary>
    /// Reads the cached variant ("a" or "b") from the temp file for the given
    /// experiment, or null if no variant has been chosen yet.
    /// </summary>
    string? Read(ExperimentName experiment);

    /// <summary>
    /// Persists the variant ("a" or "b") for the given experiment to its temp
    /// file so the rest of the session (and future installs on the same machine)
    /// keeps the same variant.
    /// </summary>
    void Write(ExperimentName experiment, string group);
}
