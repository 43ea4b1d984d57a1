using System;
using System.Windows;
using System.Windows.Controls;

namespace LorveDor.Installer
{
    /// <summary>
    /// The content of the splash window: a headline while the browser starts, or an error with a
    /// close button when the launch fails.
    /// </summary>
    public partial class LaunchPresenter : UserControl
    {
        public LaunchPresenter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised by the error state's close button; the hosting window closes itself.
        /// </summary>
        public event EventHandler? CloseRequested;

        /// <summary>
        /// The headline of the welcome state.
        /// </summary>
        public string Title
        {
            get => TitleTextBlock.Text;
            set => TitleTextBlock.Text = value;
        }

        /// <summary>
        /// The panel starts fully opaque, so only the headline's bloom shows; the splash then
        /// opens over the installer without a flash.
        /// </summary>
        public void PlayWelcomeEntrance()
        {
            WelcomeMotion.PlayEntrance(WelcomePanel, TitleScale);
        }

        /// <summary>
        /// Replaces the headline with the launch error and focuses the close button, so Enter or
        /// Space closes the splash.
        /// </summary>
        public void ShowError()
        {
            WelcomePanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            CloseButton.Focus();
        }

        private void OnCloseButtonClicked(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
