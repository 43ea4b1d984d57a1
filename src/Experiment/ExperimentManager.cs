using System;
using System.Collections.Generic;
using System.Linq;
using LorveDor.Installer.Config;
using LorveDor.Installer.Pixels;

namespace LorveDor.Installer.Experiment;

/// <summary>
/// Assigns groups per experiment, lazily and at most once per instance. Eligibility and overrides
/// are applied at read time.
/// Groups resolve lazily on the first GetGroup call. Eligibility must be set before then, because
/// later SetEligible calls do not change a resolved group.
/// </summary>
public class ExperimentManager : IExperimentManager
{
    private readonly IReadOnlyCollection<ExperimentName> enabledExperiments;

    // Each experiment's group is resolved lazily, on first access. This keeps
    // other experiments free of any filesystem side-effect when one doesn't run.
    private readonly Dictionary<ExperimentName, Lazy<string?>> groups = new();

    // Eligibility reported by consumers; an ineligible experiment resolves to
    // no group, which is what IsEnabled() checks.
    private readonly Dictionary<ExperimentName, bool> eligibility = new();

    // Diagnostic override — when set, enrolment and pixels use this group.
    private readonly Dictionary<ExperimentName, string?> groupOverrides = new();

    public ExperimentManager(IExperimentStore store, IAppConfiguration config)
    {
        enabledExperiments = config.EnabledExperiments;

        foreach (var experiment in enabledExperiments)
        {
            // The per-iteration copy keeps each lazy closure bound to its own experiment.
            var exp = experiment;
            // The group is computed on the first GetGroup call and then fixed. Eligibility set
            // after that first call has no effect.
            groups[exp] = new Lazy<string?>(() =>
            {
                if (!IsEligible(exp)) return null;

                return ResolveGroup(store, exp);
            });
        }
    }

    public void SetEligible(ExperimentName experiment, bool eligible) =>
        eligibility[experiment] = eligible;

    /// <summary>
    /// An override bypasses the config and eligibility checks entirely. A null override makes the
    /// experiment read as disabled.
    /// An override takes precedence over the stored group and is never written to the store.
    /// </summary>
    public void SetGroupOverride(ExperimentName experiment, string? group) =>
        groupOverrides[experiment] = group;

    // Everything downstream — enrolment, pixels, the Setting payload — derives
    // "active" from GetGroup() != null, so the eligibility gate lives here and
    // applies everywhere. A missing entry only happens if a consumer forgot to
    // report; default to eligible so we fail open rather than silently dropping
    // the experiment's pixels.
    // An experiment with no eligibility entry counts as eligible.
    private bool IsEligible(ExperimentName experiment) =>
        !eligibility.TryGetValue(experiment, out var eligible) || eligible;

    public bool IsEnabled(ExperimentName experiment) => GetGroup(experiment) is not null;

    /// <summary>
    /// "Enrolled" == assigned group b for this user.
    /// Group "a" is enabled but not enrolled. Only "b" is enrolled.
    /// </summary>
    public bool IsEnrolled(ExperimentName experiment) => GetGroup(experiment) == "b";

    /// <summary>
    /// Variant for the experiment ("a" or "b"), or null if the experiment is
    /// not in the installer's EnabledExperiments config.
    /// </summary>
    public string? GetGroup(ExperimentName experiment)
    {
        // The override is checked first, so it wins even over an experiment that is not enabled.
        if (groupOverrides.TryGetValue(experiment, out var overrideGroup)) return overrideGroup;
        return groups.TryGetValue(experiment, out var lazy) ? lazy.Value : null;
    }

    /// <summary>
    /// Returns the "experiment" pixel carrying the experiment's name and its
    /// enrollment group (a/b).
    /// This is meant for experiments that have a group (see IsEnabled).
    /// </summary>
    public Pixel GetGroupEnrollmentPixel(ExperimentName experiment)
    {
        var pixelParams = new Dictionary<string, string>
        {
            ["experimentName"] = experiment.ToStorageKey(),
            ["group"] = GetGroup(experiment)!
        };

        return new Pixel("experiment", pixelParams);
    }

    // The pixels (normal + error) that ride an experimental install carry an
    // enrolment dimension. Everything else passes through untouched.
    // Only pixels fired by the installer itself.
    private static readonly HashSet<string> EnrichablePixelNames = new HashSet<string>
    {
        "Idle",
        "Installed",
        "Cancelled",
        "Launched",
        "Initializing"
    };

    /// <summary>
    /// Stamps one <c>group_{experimentName} = a | b</c> dimension per
    /// enabled experiment onto the outgoing install/error pixel. Fail-safe:
    /// an experiment without a group from <see cref="GetGroup"/> is skipped,
    /// and pixels we don't enrich are untouched.
    /// </summary>
    public void EnrichPixel(Pixel pixel)
    {
        if (!EnrichablePixelNames.Contains(pixel.Name)) return;
        // Only a mutable Dictionary can be stamped. Any other parameter collection leaves the
        // pixel unchanged.
        if (pixel.Parameters is not Dictionary<string, string> pixelParameters) return;

        foreach (var experiment in enabledExperiments)
        {
            // GetGroup returns null when this experiment isn't eligible for this
            // install (no dimension → excluded from every rule and from the
            // experiment's own funnel/retention analysis) or isn't in the
            // EnabledExperiments config.
            var group = GetGroup(experiment);
            // Adds a key such as group_buttonless_install=b. Overrides for experiments that
            // are not enabled are never added.
            if (group is not null)
                pixelParameters["group_" + experiment.ToStorageKey()] = group;
        }
    }

    /// <summary>
    /// Resolves the experiment's group by caching it to disk on first use and
    /// picking up whatever is written there afterwards.
    ///
    /// A random variant (experiment control vs. treatment) is first chosen and
    /// written.
    ///
    /// Returns null if the read/write fails, in which case enrichment omits this
    /// experiment and its pixels go out unchanged — fail-safe.
    /// </summary>
    private static string? ResolveGroup(IExperimentStore store, ExperimentName experiment)
    {
        try
        {
            var cached = store.Read(experiment);
            // Any other content, such as a corrupted file, is treated as absent and replaced with
            // a fresh draw.
            if (cached == "a" || cached == "b") return cached;

            // First run, or the existing file was unreadable. Pick the group at
            // random: "a" is always control, "b" is the experiment branch.
            var group = new Random().Next(2) == 0 ? "a" : "b";
            store.Write(experiment, group);
            return group;
        }
        catch
        {
            return null;
        }
    }
}
