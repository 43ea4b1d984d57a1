using System.Windows;
using System.Windows.Input;
using LorveDor.Installer.Controls;
using LorveDor.Installer.Themes;
using LorveDor.Installer.Themes.Behaviors;

namespace LorveDor.Installer
{
    public partial class X86DeprecationView : Window
    {
        private readonly IX86DeprecationViewModel viewModel;

        public X86DeprecationView(IX86DeprecationViewModel viewModel, IThemeProvider themeProvider)
        {
            // The view model is held for the lifetime of the window; the link command below
            // captures it too.
            this.viewModel = viewModel;
            InitializeComponent();

            var isDark = themeProvider.IsDarkTheme();
            Background = SceneryBackground.CreateGradientBackground(isDark);
            // The theme is read once; later theme changes do not update the background or
            // animation.
            BackgroundAnimation.Source = "pack://application:,,,/Animations/background_" + (isDark ? "dark" : "light") + ".json";

            TitleLabel.Content = viewModel.TitleText;
            DismissButton.Content = viewModel.DismissText;
            // links in the message text open the help page
            // The link command is set before the formatted text, so links created while parsing
            // the message can pick it up.
            TextBlockHelper.SetLinkCommand(MessageTextBlock, new InlineCommand(viewModel.OpenHelpPage));
            TextBlockHelper.SetTextWithFormatting(MessageTextBlock, viewModel.MessageText);

            // Runs on Loaded rather than in the constructor, once the window exists and the button
            // can take focus. Rounded corners need the native window handle; focusing the dismiss
            // button lets Enter or Space close the notice at once.
            Loaded += (_, _) =>
            {
                DwmHelper.ApplyRoundedCorners(this);
                DismissButton.Focus();
            };
        }

        private void OnDismissButtonClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnMinimizeButtonClicked(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Has the same effect as dismissing.
        /// </summary>
        private void OnCloseButtonClicked(object sender, RoutedEventArgs e)
        {
            Close();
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
