using System.Diagnostics;

namespace LorveDor.Installer.Launch;

/// <summary>
/// Starts and finds processes, so launches can be faked in tests.
/// </summary>
public interface IStartProcess
{
    bool BringWindowToFront(string packageNamePattern);
    bool IsBrowserAlreadyRunning(string packageNamePattern);
    bool WaitForBrowserWindow(string packageNamePattern, int timeoutMs);
    Process? Start(ProcessStartInfo processStartInfo);
    Process? Start(string fileName);
}
