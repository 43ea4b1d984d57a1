using System;
using Windows.Management.Deployment;

namespace LorveDor.Installer.Installer;
/// <summary>
/// Maps a 0–100 percentage onto the range from fromProgress to toProgress.
/// </summary>
public class PartialProgress : Progress<DeploymentProgress>, IProgress<uint>
{
    private readonly uint fromProgress;
    private readonly uint toProgress;
    private readonly Action<uint> onProgressChanged;

    public PartialProgress(uint fromProgress, uint toProgress, Action<uint> onProgressChanged)
    {
        this.fromProgress = fromProgress;
        this.toProgress = toProgress;
        this.onProgressChanged = onProgressChanged;
    }

    /// <summary>
    /// Installer progress arrives as 0–100 and is rescaled in the same way as direct reports.
    /// </summary>
    protected override void OnReport(DeploymentProgress value)
    {
        // Deployment percentages arrive through Progress<T>, so they are posted to the context
        // captured at construction.
        Report(value.percentage);
    }

    public void Report(uint value)
    {
        // Example: from 40 to 80, 50% gives 40 + 50*40/100 = 60. Integer division truncates.
        // The value is not clamped, so an input above 100 goes past toProgress.
        var effectiveProgress = fromProgress + (value * (toProgress - fromProgress) / 100);
        onProgressChanged(effectiveProgress);
    }
}
