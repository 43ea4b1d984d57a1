namespace LorveDor.Installer.Launch;

using System.Diagnostics;
using System.Management;
using System.Threading;

internal class StartProcess : IStartProcess
{
    private const int MillisecondsTimeout = 30000;
    private const int SwRestore = 9;

    /// <summary>
    /// Returns false when no matching process has a main window. The wait for input idle can block
    /// for up to 30 seconds before the window is restored and focused.
    /// </summary>
    public bool BringWindowToFront(string packageNamePattern)
    {
        using Process? browserProcess = GetBrowserProcess(packageNamePattern);

        if (browserProcess == null)
            return false;

        browserProcess.WaitForInputIdle(MillisecondsTimeout);
        Native.ShowWindowAsync(browserProcess.MainWindowHandle, SwRestore);
        Native.SetForegroundWindow(browserProcess.MainWindowHandle);
        return true;
    }

    public bool IsBrowserAlreadyRunning(string packageNamePattern)
    {
        using Process? browserProcess = GetBrowserProcess(packageNamePattern);
        return browserProcess != null;
    }

    /// <summary>
    /// Elapsed time counts only the sleeps, not the time spent in the WMI query, so the real wait
    /// can exceed timeoutMs. A timeout of zero or less returns false without checking.
    /// </summary>
    public bool WaitForBrowserWindow(string packageNamePattern, int timeoutMs)
    {
        int elapsed = 0;
        const int pollIntervalMs = 100;

        while (elapsed < timeoutMs)
        {
            using Process? browserProcess = GetBrowserProcess(packageNamePattern);
            if (browserProcess != null)
                return true;

            elapsed += pollIntervalMs;
            Thread.Sleep(pollIntervalMs);
        }

        return false;
    }

    /// <summary>
    /// Gets the browser process matching the package name pattern that has a main window.
    /// Uses WMI to find the process by executable path.
    /// </summary>
    private static Process? GetBrowserProcess(string packageNamePattern)
    {
        try
        {
            // Search for LorveDor processes by name (avoids fetching all processes on the system)
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE Name = 'LorveDor.exe'");

            using ManagementObjectCollection processes = searcher.Get();

            foreach (ManagementObject mo in processes)
            {
                using (mo)
                {
                    string? executablePath = mo["ExecutablePath"]?.ToString();
                    // This is an ordinal, case-sensitive substring match on the package folder
                    // prefix.
                    if (executablePath == null || !executablePath.Contains(packageNamePattern))
                        continue;

                    int pid = Convert.ToInt32(mo["ProcessId"]);

                    try
                    {
                        Process process = Process.GetProcessById(pid);

                        if (process.MainWindowHandle != IntPtr.Zero)
                        {
                            return process;
                        }

                        process.Dispose();
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
        }
        catch (Exception)
        {
            // If WMI fails for any reason, return null
        }

        return null;
    }

    public Process? Start(ProcessStartInfo processStartInfo) => Process.Start(processStartInfo);

    public Process? Start(string fileName) => Process.Start(fileName);
}
