using System;
using System.IO;

namespace LorveDor.Installer.Experiment;

/// <summary>
/// Stores the variant for each experiment in a per-experiment file in %TEMP%,
/// so repeated runs see the same value. Temp directories get cleaned up, for
/// example by Windows Storage Sense, so users eventually get a fresh draw.
/// </summary>
public class ExperimentFileStore : IExperimentStore
{
    /// <summary>
    /// Reads the locally cached group without writing anything.
    /// Each experiment has one file in the temp folder, for example
    /// ddg.experiment_buttonless_install.txt. If the file is removed, the next read returns null
    /// and a new group is drawn.
    /// </summary>
    public string? Read(ExperimentName experiment)
    {
        var path = Path.Combine(Path.GetTempPath(), "ddg.experiment_" + experiment.ToStorageKey() + ".txt");
        if (!File.Exists(path)) return null;

        return File.ReadAllText(path).Trim();
    }

    /// <summary>
    /// Overwrites the whole file with the group. An exception is passed on to the caller.
    /// </summary>
    public void Write(ExperimentName experiment, string group)
    {
        File.WriteAllText(Path.Combine(Path.GetTempPath(), "ddg.experiment_" + experiment.ToStorageKey() + ".txt"), group);
    }
}
