using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LorveDor.Installer.Themes
{
    /// <summary>
    /// Asks the desktop window manager to round a borderless window's corners, as Windows 11 does
    /// for framed windows.
    /// </summary>
    internal static class DwmHelper
    {
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Needs the native handle, so callers run it on Loaded. Windows 10 does not know the
        /// attribute and returns an error HRESULT, which is ignored: the corners then stay square.
        /// </summary>
        public static void ApplyRoundedCorners(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            int preference = DWMWCP_ROUND;
            _ = DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));
        }
    }
}
