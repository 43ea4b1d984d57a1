namespace LorveDor.Installer.Experiment;

using Config;
using Pixels;

/// <summary>
/// Groups resolve lazily on the first GetGroup call. Eligibility must be set before then, because
/// later SetEligible calls do not change a resolved group.
/// </summary>
public class ExperimentManager : IExperimentManager
{
    // Only pixels fired by the installer itself.
    private static readonly HashSet<string> EnrichablePixelNames = new()
    {
        "Idle", "Installed", "Cancelled", "Launched", "Initializing",
    };

    private readonly IReadOnlyCollection<ExperimentName> enabledExperiments;
    private readonly Dictionary<ExperimentName, Lazy<string?>> groups = new();
    private readonly Dictionary<ExperimentName, bool> eligibility = new();
    private readonly Dictionary<ExperimentName, string> groupOverrides = new();

    public ExperimentManager(IExperimentStore store, IAppConfiguration config)
    {
        this.enabledExperiments = config.EnabledExperiments;

        foreach (ExperimentName experiment in this.enabledExperiments)
        {
            this.groups[experiment] = new Lazy<string?>(() =>
                this.IsEligible(experiment) ? ResolveGroup(store, experiment) : null);
        }
    }

    public void SetEligible(ExperimentName experiment, bool eligible) => this.eligibility[experiment] = eligible;

    /// <summary>
    /// An override takes precedence over the stored group and is never written to the store.
    /// </summary>
    public void SetGroupOverride(ExperimentName experiment, string group) => this.groupOverrides[experiment] = group;

    /// <summary>
    /// An experiment with no eligibility entry counts as eligible.
    /// </summary>
    private bool IsEligible(ExperimentName experiment) => !this.eligibility.TryGetValue(experiment, out bool eligible) || eligible;

    public bool IsEnabled(ExperimentName experiment) => this.GetGroup(experiment) != null;

    /// <summary>
    /// Group "a" is enabled but not enrolled. Only "b" is enrolled.
    /// </summary>
    public bool IsEnrolled(ExperimentName experiment) => this.GetGroup(experiment) == "b";

    public string? GetGroup(ExperimentName experiment) =>
        this.groupOverrides.TryGetValue(experiment, out string? overrideGroup) ? overrideGroup
        : this.groups.TryGetValue(experiment, out Lazy<string?>? lazy) ? lazy.Value
        : null;

    /// <summary>
    /// This is meant for experiments that have a group (see IsEnabled).
    /// </summary>
    public Pixel GetGroupEnrollmentPixel(ExperimentName experiment) => new Pixel("experiment", new Dictionary<string, string>
    {
        ["experimentName"] = experiment.ToStorageKey(),
        ["group"] = this.GetGroup(experiment)!,
    });

    public void EnrichPixel(Pixel pixel)
    {
        // Only a mutable Dictionary of parameters can be extended. Any other parameter type is
        // left unchanged.
        if (!EnrichablePixelNames.Contains(pixel.Name) || pixel.Parameters is not Dictionary<string, string> parameters)
            return;

        foreach (ExperimentName experiment in this.enabledExperiments)
        {
            string? group = this.GetGroup(experiment);

            if (group != null)
            {
                // Adds a key such as group_buttonless_install=b. Overrides for experiments that
                // are not enabled are never added.
                parameters[$"group_{experiment.ToStorageKey()}"] = group;
            }
        }
    }

    // Any read/write failure of the store returns null (nothing enriched, nothing sent)
    // rather than surfacing.
    private static string? ResolveGroup(IExperimentStore store, ExperimentName experiment)
    {
        try
        {
            string? existing = store.Read(experiment);
            // Any other stored value, including an empty one, is replaced by a new 50/50 draw.
            // That draw is persisted so later runs keep the same group.
            if (existing is "a" or "b")
                return existing;

            string group = new Random().Next(2) == 0 ? "a" : "b";
            store.Write(experiment, group);
            return group;
        }
        catch
        {
            return null;
        }
    }
}
