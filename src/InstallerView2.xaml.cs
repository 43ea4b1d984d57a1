using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Properties;
using LorveDor.Installer.Themes;

namespace LorveDor.Installer
{
    /// <summary>
    /// The install window. Everything it shows is bound to the view model; the code here only
    /// starts the install, asks before closing and plays the transition to the welcome headline.
    /// </summary>
    public partial class InstallerView2 : Window
    {
        private readonly IInstallerViewModel viewModel;

        /// <summary>
        /// Set once closing needs no further confirmation, so the next Close goes through.
        /// </summary>
        private bool closeConfirmed;

        /// <summary>
        /// Set while the exit dialog or its answer is being handled, so a second close request
        /// does not open a second dialog.
        /// </summary>
        private bool isConfirmingClose;

        public InstallerView2(IInstallerViewModel viewModel, IThemeProvider themeProvider)
        {
            this.viewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;

            var isDark = themeProvider.IsDarkTheme();
            Background = SceneryBackground.CreateGradientBackground(isDark);
            // The theme is read once; later theme changes do not update the background or
            // animation.
            BackgroundAnimation.Source = "pack://application:,,,/Animations/background_" + (isDark ? "dark" : "light") + ".json";

            // Left unset: OnLaunchFailed would select the launch without a splash. With it unset,
            // the post-install splash opens over this window and shows a launch failure itself.
            viewModel.OnInstallCompleteAsync = OnInstallCompleteAsync;
            // The state is Launching by then, so no confirmation would be asked anyway.
            viewModel.CloseRequested += (_, _) => Dispatcher.Invoke(CloseWithoutConfirmation);

            Loaded += (_, _) => DwmHelper.ApplyRoundedCorners(this);
            // In the ButtonlessInstall treatment there is no install button: the install starts as
            // soon as the window has been drawn. Only from Idle, so an unsupported Windows version
            // is shown and not installed over.
            ContentRendered += async (_, _) =>
            {
                if (viewModel.AutoStartInstall && viewModel.AppState == AppState.Idle)
                {
                    await StartInstallationAsync();
                }
            };
        }

        /// <summary>
        /// Runs on the UI thread, as the view model expects: the splash and its timers are
        /// created on the calling thread.
        /// </summary>
        private async Task StartInstallationAsync()
        {
            // A browser opened by the Firefox extension install must not cover the installer.
            Topmost = viewModel.StayOnTopDuringInstall;
            try
            {
                await viewModel.StartInstallationAsync();
            }
            finally
            {
                Topmost = false;
            }
        }

        /// <summary>
        /// Called by the view model after the install, before it launches the browser: the
        /// headline crossfades to the welcome text, which the post-install splash then shows over
        /// this window.
        /// </summary>
        private async Task OnInstallCompleteAsync()
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // The launched browser must be able to come to the front.
                Topmost = false;
                WelcomeMotion.Crossfade(TitleTextBlock, WelcomeTextBlock, WelcomeScale);
            });
            await Task.Delay(WelcomeMotion.CrossfadeDuration);
        }

        private async void OnInstallButtonClicked(object sender, RoutedEventArgs e)
        {
            await StartInstallationAsync();
        }

        /// <summary>
        /// Asks before closing while the install can still be interrupted. The dialog is shown
        /// after Closing returns, because a window cannot be closed again from inside its own
        /// Closing.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (e.Cancel || closeConfirmed)
            {
                return;
            }

            if (isConfirmingClose)
            {
                e.Cancel = true;
                return;
            }

            if (viewModel.RequiresCloseConfirmation)
            {
                e.Cancel = true;
                isConfirmingClose = true;
                Dispatcher.InvokeAsync(ConfirmCloseAsync);
            }
        }

        private async Task ConfirmCloseAsync()
        {
            try
            {
                viewModel.OnExitDialogShown();
                var answer = MessageBox.Show(
                    this,
                    Strings.ExitDialog_Body,
                    Strings.ExitDialog_Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (answer == MessageBoxResult.Yes)
                {
                    if (await viewModel.OnCloseConfirmedAsync())
                    {
                        CloseWithoutConfirmation();
                    }
                }
                else
                {
                    await viewModel.OnCloseResumedAsync();
                }
            }
            finally
            {
                isConfirmingClose = false;
            }
        }

        private void CloseWithoutConfirmation()
        {
            closeConfirmed = true;
            Close();
        }

        /// <summary>
        /// The error view is shown only after a failure, when there is nothing left to cancel.
        /// </summary>
        private void OnErrorViewCloseRequested(object? sender, EventArgs e)
        {
            CloseWithoutConfirmation();
        }

        private void OnMinimizeButtonClicked(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnCloseButtonClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// A press anywhere but on the info icon closes the tooltip the icon opened; the icon
        /// itself toggles it. Only visuals are checked: a press on text content such as a link
        /// is not the icon.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!(e.OriginalSource is Visual source && ExtensionCheckBox.IsClickOnIcon(source)))
            {
                CheckBoxWithInfo.CloseAllOpenTooltips();
            }
        }

        /// <summary>
        /// A tooltip opened by clicking stays open, so it is closed when the window loses focus.
        /// </summary>
        private void Window_Deactivated(object? sender, EventArgs e)
        {
            CheckBoxWithInfo.CloseAllOpenTooltips();
        }

        /// <summary>
        /// With WindowStyle None there is no title bar, so the whole window drags. DragMove throws
        /// unless the left button is pressed.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
