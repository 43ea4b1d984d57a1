/*
 * Classifies installer states: IsFailed returns true for exactly ten AppState values, covering
 * crashes, failures to find, install and launch, and an unsupported Windows version. Every other
 * state counts as not failed.
 */
namespace LorveDor.Installer.Pixels
{
    public static class AppStateExtensions
    {
        public static bool IsFailed(this AppState appState)
        {
            return appState == AppState.Crashed ||
                   appState == AppState.DirectInstallFailed ||
                   appState == AppState.FindFailed ||
                   appState == AppState.InstallFailed ||
                   appState == AppState.LaunchFailed ||
                   appState == AppState.LaunchFailed_NoProcess ||
                   appState == AppState.LaunchFailed_Timeout ||
                   appState == AppState.LaunchFailed_NotBroughtToFront ||
                   appState == AppState.UnsupportedWindowsVersion ||
                   appState == AppState.UnhandledInstallError;
        }
    }
}
