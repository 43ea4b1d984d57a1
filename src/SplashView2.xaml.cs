/*
 * Splash window that shows a welcome title over a themed, animated background and can switch to an
 * error state. ISplashView.Show, ShowError and ISplashView.Close run their work through the
 * window's dispatcher, so callers on other threads can drive it. The close button and the
 * presenter's close request both close the window directly.
 */
using System;
using System.Windows;
using LorveDor.Installer.Themes;
using Button = System.Windows.Controls.Button;
using Window = System.Windows.Window;

namespace LorveDor.Installer
{
    public partial class SplashView2 : Window, ISplashView
    {
        public SplashView2(SplashView2ViewModel viewModel, IThemeProvider themeProvider)
        {
            this.InitializeComponent();
            Presenter.Title = viewModel.WelcomeTitle;
            var isDark = themeProvider.IsDarkTheme();
            Background = SceneryBackground.CreateGradientBackground(isDark);
            BackgroundAnimation.Source = "pack://application:,,,/Animations/background_" + (isDark ? "dark" : "light") + ".json";
            // Rounded corners are applied once the window has loaded rather than in the
            // constructor.
            this.Loaded += (_, _) => DwmHelper.ApplyRoundedCorners(this);
        }

        void ISplashView.Show()
        {
            this.Dispatcher.Invoke(() =>
            {
                Show();
                Presenter.PlayWelcomeEntrance();
            });
        }

        public void ShowError()
        {
            this.Dispatcher.Invoke(() =>
            {
                // Hides the background animation so only the presenter's error view remains
                // visible.
                BackgroundAnimation.Visibility = Visibility.Collapsed;
                Presenter.ShowError();
            });
        }

        void ISplashView.Close()
        {
            this.Dispatcher.Invoke(Close);
        }

        void OnMinimizeButtonClicked(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnCloseButtonClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnPresenterCloseRequested(object sender, EventArgs e)
        {
            Close();
        }
    }
}
