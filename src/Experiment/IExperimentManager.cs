using LorveDor.Installer.Pixels;

#nullable enable
namespace LorveDor.Installer.Experiment
{
    /// <summary>
    /// Enabled and enrolled are queried separately. SetEligible drives group assignment, and
    /// SetGroupOverride replaces any existing assignment.
    /// </summary>
    public interface IExperimentManager
    {
        bool IsEnabled(ExperimentName experiment);
        bool IsEnrolled(ExperimentName experiment);
        string GetGroup(ExperimentName experiment);
        Pixel GetGroupEnrollmentPixel(ExperimentName experiment);

        void EnrichPixel(Pixel pixel);

        /// <summary>
        /// Updates eligibility for an experiment. If newly eligible, triggers group assignment.
        /// If no longer eligible, clears stored group.
        /// </summary>
        void SetEligible(ExperimentName experiment, bool eligible);

        /// <summary>
        /// Replaces the current group assignment for an experiment.
        /// </summary>
        void SetGroupOverride(ExperimentName experiment, string group);
    }
}
