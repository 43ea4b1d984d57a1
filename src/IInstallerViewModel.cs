using System;
using System.ComponentModel;
using System.Threading.Tasks;
using LorveDor.Installer.Pixels;

#nullable enable

namespace LorveDor.Installer
{
    /// <summary>
    /// Represents the view model for the installer windows.
    /// </summary>
    public interface IInstallerViewModel :
        INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets the current state of the application installer.
        /// </summary>
        AppState AppState { get; set; }

        /// <summary>
        /// Gets or sets the current progress of the installation operation. Value is an integer between 0 and 100.
        /// </summary>
        uint CurrentProgress { get; set; }

        /// <summary>
        /// Gets or sets the error code if an error occurred during installation. Null if no error.
        /// </summary>
        int? ErrorCode { get; set; }

        /// <summary>
        /// Gets the progress value for UI display, from 0 to 100 like CurrentProgress.
        /// </summary>
        double UIProgressValue { get; }

        /// <summary>
        /// Gets the title text to display based on current app state.
        /// </summary>
        string TitleText { get; }

        /// <summary>
        /// Gets the progress text to display to the user.
        /// </summary>
        string ProgressText { get; }

        /// <summary>
        /// Gets a value indicating whether the progress text can wrap to multiple lines.
        /// </summary>
        bool IsProgressTextWrapping { get; }

        /// <summary>
        /// Gets a value indicating whether the progress bar should be displayed.
        /// </summary>
        bool IsProgressBarVisible { get; }

        /// <summary>
        /// Gets a value indicating whether the feature list panel should be displayed.
        /// </summary>
        bool IsFeatureListPanelVisible { get; }

        /// <summary>
        /// Gets the pixel service for sending analytics.
        /// </summary>
        IPixelService PixelService { get; }

        /// <summary>
        /// Gets a value indicating whether closing the window requires shutting down the browser
        /// and should ask the user for confirmation first.
        /// </summary>
        bool RequiresCloseConfirmation { get; }

        /// <summary>
        /// Gets a value indicating whether the view starts the installation by itself once it is
        /// shown, because no install button is offered (ButtonlessInstall treatment).
        /// </summary>
        bool AutoStartInstall { get; }

        /// <summary>
        /// Gets a value indicating whether the window should stay on top while installing, so a
        /// browser opened by the extension install does not cover it.
        /// </summary>
        bool StayOnTopDuringInstall { get; }

        /// <summary>
        /// Bypasses 24-hour gates when set (e.g. <c>--force-install</c>).
        /// </summary>
        bool ForceInstall { set; }

        /// <summary>
        /// Gets or sets a value indicating whether the MSIX install should skip action
        /// (for integration testing of final states like error screens).
        /// </summary>
        bool PreviewInstall { get; set; }

        /// <summary>
        /// Sets a callback invoked after install completes, before auto-launch.
        /// </summary>
        Func<Task>? OnInstallCompleteAsync { set; }

        /// <summary>
        /// Sets a callback invoked when the browser launch fails.
        /// </summary>
        Action? OnLaunchFailed { set; }

        /// <summary>
        /// Occurs when the view model requests the view to close.
        /// </summary>
        event EventHandler? CloseRequested;

        /// <summary>
        /// Starts the installation process asynchronously.
        /// </summary>
        Task StartInstallationAsync();

        /// <summary>
        /// Called when the exit confirmation dialog has been shown to the user.
        /// Suspends any user-initiated installation cancellation.
        /// </summary>
        void OnExitDialogShown();

        /// <summary>
        /// Called when the user confirms closing the installer. Fires the relevant pixel
        /// and shuts down the browser.
        /// </summary>
        Task<bool> OnCloseConfirmedAsync();

        /// <summary>
        /// Called when the user declines exiting. Resumes any suspended installation.
        /// </summary>
        Task OnCloseResumedAsync();
    }
}
