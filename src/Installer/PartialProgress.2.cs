using System;
using Windows.Management.Deployment;

namespace LorveDor.Installer.Installer;

/// <summary>
/// Progress class that maps the 0–100 progress of MSIX installation to a given range.
/// </summary>
public class PartialProgress : Progress<DeploymentProgress>, IProgress<uint>
{
    private readonly uint fromProgress;
    private readonly uint toProgress;
    private readonly Action<uint> onProgressChanged;

    public PartialProgress(
        uint fromProgress,
        uint toProgress,
        Action<uint> onProgressChanged)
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
        Report(value.percentage);
    }

    /// <inheritdoc />
    public new void Report(uint value)
    {
        // Uses integer arithmetic, for example 50 in the range 80–100 becomes 80 + 50*20/100 = 90.
        // The value is not clamped, so an input above 100 goes past toProgress.
        var progress = fromProgress + (value * (toProgress - fromProgress)) / 100;
        onProgressChanged(progress);
    }
}
