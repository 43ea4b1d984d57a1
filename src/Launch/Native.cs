using System.Runtime.InteropServices;

namespace LorveDor.Installer.Launch;

internal static class Native
{
    /// <summary>
    /// Posts the show command and returns without waiting for the target window.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(IntPtr hWnd);
}
