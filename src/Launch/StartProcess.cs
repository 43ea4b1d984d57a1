using System;
using System.Diagnostics;
using System.Management;
using System.Threading;

namespace LorveDor.Installer.Launch;

internal class StartProcess : IStartProcess
{
    /// <summary>
    /// Limit on waiting for the browser's message loop before its window is restored.
    /// </summary>
    private const int MillisecondsTimeout = 30000;

    /// <summary>
    /// Returns false when no matching process has a main window. The wait for input idle can block
    /// for up to 30 seconds before the window is restored and focused.
    /// </summary>
    public bool BringWindowToFront(string packageNamePattern)
    {
        using var process = GetBrowserProcess(packageNamePattern);
        if (process is null) return false;

        // The call waits at most 30 s. Its return value is ignored, so the window is still raised
        // if the process never goes idle.
        process.WaitForInputIdle(MillisecondsTimeout);
        // 9 = SW_RESTORE
        Native.ShowWindowAsync(process.MainWindowHandle, 9);
        Native.SetForegroundWindow(process.MainWindowHandle);
        return true;
    }

    /// <summary>
    /// Checks whether a browser from the target path is already running.
    /// Disposes the temporary Process object after checking.
    /// </summary>
    public bool IsBrowserAlreadyRunning(string packageNamePattern)
    {
        using var process = GetBrowserProcess(packageNamePattern);
        return process is not null;
    }

    /// <summary>
    /// Polls until the browser process has a main window or the timeout elapses.
    /// Disposes intermediate Process objects while polling.
    /// A timeout of zero or less returns false without checking.
    /// </summary>
    public bool WaitForBrowserWindow(string packageNamePattern, int timeoutMs)
    {
        // Elapsed time is counted in 100 ms steps rather than measured, so the time each WMI query
        // takes adds to the real wait.
        var elapsed = 0;

        while (elapsed < timeoutMs)
        {
            using var process = GetBrowserProcess(packageNamePattern);
            // The match is returned only to prove that the process exists. It is disposed at once
            // by the using declaration.
            if (process is not null) return true;

            Thread.Sleep(100);
            elapsed += 100;
        }

        return false;
    }

    /// <summary>
    /// Finds a running LorveDor.exe whose process path contains the given
    /// package name pattern and has a main window.
    ///
    /// Uses WMI to enumerate all LorveDor.exe processes and check their
    /// paths. Avoids Process.HasExited which throws Win32Exception for
    /// processes owned by other users/sessions.
    ///
    /// Caller must dispose the returned Process.
    /// </summary>
    private static Process? GetBrowserProcess(string packageNamePattern)
    {
        try
        {
            // Search for LorveDor processes by name (avoids fetching all processes on the system)
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE Name = 'LorveDor.exe'");
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                using (obj)
                {
                    var path = obj["ExecutablePath"]?.ToString();
                    // This is a substring match on the install path. It is how instances from
                    // other packages that are also named LorveDor.exe get excluded.
                    if (path is null || !path.Contains(packageNamePattern))
                    {
                        continue;
                    }

                    var processId = Convert.ToInt32(obj["ProcessId"]);
                    try
                    {
                        var process = Process.GetProcessById(processId);
                        // A process without a main window yet is disposed and skipped, so callers
                        // see the browser only once it can be brought forward.
                        if (process.MainWindowHandle != IntPtr.Zero)
                        {
                            return process;
                        }

                        process.Dispose();
                    }
                    catch (ArgumentException)
                    {
                        // process exited
                    }
                }
            }
        }
        catch (Exception)
        {
            // WMI query failed — return null to treat as "no browser found"
        }

        return null;
    }

    public Process? Start(ProcessStartInfo processStartInfo) => Process.Start(processStartInfo);

    public Process? Start(string fileName) => Process.Start(fileName);
}
