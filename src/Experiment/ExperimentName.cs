using LorveDor.Installer.Pixels;

#nullable enable
namespace LorveDor.Installer.Experiment
{
    /// <summary>
    /// A set of all available experiments.
    /// </summary>
    public enum ExperimentName
    {
        /// <summary>
        /// This is the only experiment defined, so every manager and store call currently receives
        /// this value.
        /// </summary>
        ButtonlessInstall
    }
}
