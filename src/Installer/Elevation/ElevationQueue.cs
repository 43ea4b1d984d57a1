using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace LorveDor.Installer.Installer.Elevation;

/// <summary>
/// Accumulates shell commands that an operation would run elevated, so their
/// decline and failure are reported once rather than per command. The executor
/// runs the queued commands as a single <c>cmd.exe /c</c> invocation, and
/// <see cref="ElevationResult"/> is what queuing callers map to their own
/// result states.
/// </summary>
public sealed class ElevationQueue : IElevationQueue
{
    private readonly IElevatedProcessExecutor elevatedProcessExecutor;

    private readonly List<string> pending = new();

    /// <summary>
    /// Elevation is checked at most once per queue. If the check fails, the process counts as not
    /// elevated.
    /// </summary>
    private readonly Lazy<bool> isProcessElevated = new(DetectProcessElevation);

    public ElevationQueue(IElevatedProcessExecutor elevatedProcessExecutor)
    {
        this.elevatedProcessExecutor = elevatedProcessExecutor;
    }

    public bool IsProcessElevated => isProcessElevated.Value;

    public bool HasPending => pending.Count > 0;

    public void Enqueue(IEnumerable<string> commands) => pending.AddRange(commands);

    /// <summary>
    /// Runs every queued command under one elevated prompt. With nothing queued, it returns Granted
    /// without prompting.
    /// </summary>
    public ElevationResult Flush(int timeoutMilliseconds)
    {
        if (!HasPending)
        {
            return new ElevationResult(ElevationOutcome.Granted, 0);
        }

        // Commands are joined with "&", so later commands still run after earlier ones fail, and
        // the exit code comes from the last command. E.g. ["a", "b"] gives "/c a & b".
        string arguments = "/c " + string.Join(" & ", pending);
        int? exitCode;
        try
        {
            exitCode = elevatedProcessExecutor.ExecuteElevated("cmd.exe", arguments, timeoutMilliseconds);
        }
        finally
        {
            // The queue is cleared even when the executor throws, so a failed flush never reruns
            // the same commands.
            pending.Clear();
        }

        if (exitCode is null)
        {
            Trace.WriteLine("User declined UAC elevation or process failed to start", nameof(ElevationQueue));
            return new ElevationResult(ElevationOutcome.Declined, 0);
        }

        if (exitCode != 0)
        {
            return new ElevationResult(ElevationOutcome.Failed, exitCode.Value);
        }

        return new ElevationResult(ElevationOutcome.Granted, 0);
    }

    private static bool DetectProcessElevation()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Could not determine process elevation: {ex.Message}", nameof(ElevationQueue));
            return false;
        }
    }
}
