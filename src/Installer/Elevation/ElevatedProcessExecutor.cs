using System.ComponentModel;
using System.Diagnostics;

namespace LorveDor.Installer.Installer.Elevation;

public sealed class ElevatedProcessExecutor : IElevatedProcessExecutor
{
    /// <summary>
    /// Returns the exit code. Returns null when no process starts, when the wait times out (the
    /// process is then killed), or when launch fails with native error 1223. Any other
    /// Win32Exception propagates.
    /// </summary>
    public int? ExecuteElevated(string fileName, string arguments, int timeoutMilliseconds)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = false,
            });

            if (process is null)
            {
                return null;
            }

            if (!process.WaitForExit(timeoutMilliseconds))
            {
                process.Kill();
                return null;
            }

            return process.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return null;
        }
    }
}
