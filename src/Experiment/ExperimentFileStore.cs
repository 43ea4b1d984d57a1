namespace LorveDor.Installer.Experiment;

using System.IO;

public class ExperimentFileStore : IExperimentStore
{
    /// <summary>
    /// Each experiment has one file in the temp folder, for example
    /// ddg.experiment_buttonless_install.txt. If the file is removed, the next read returns null
    /// and a new group is drawn.
    /// </summary>
    public string? Read(ExperimentName experiment)
    {
        string path = Path.Combine(Path.GetTempPath(), $"ddg.experiment_{experiment.ToStorageKey()}.txt");
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    public void Write(ExperimentName experiment, string group)
    {
        string path = Path.Combine(Path.GetTempPath(), $"ddg.experiment_{experiment.ToStorageKey()}.txt");
        File.WriteAllText(path, group);
    }
}
