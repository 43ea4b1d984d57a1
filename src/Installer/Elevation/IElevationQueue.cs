namespace LorveDor.Installer.Installer.Elevation;

/// <summary>
/// Collects commands that need admin rights, so they all run behind one UAC prompt.
/// </summary>
public interface IElevationQueue
{
    bool IsProcessElevated { get; }
    bool HasPending { get; }
    void Enqueue(IEnumerable<string> commands);
    ElevationResult Flush(int timeoutMilliseconds);
}

/// <summary>
/// Runs a process elevated; returns its exit code, or null when the prompt was declined, the
/// wait timed out or no process started.
/// </summary>
public interface IElevatedProcessExecutor
{
    int? ExecuteElevated(string fileName, string arguments, int timeoutMilliseconds);
}

public enum ElevationOutcome
{
    Granted,
    Declined,
    Failed,
}
