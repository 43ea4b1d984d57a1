using LorveDor.Installer.Themes;
using LorveDor.Installer.Themes.Behaviors;
using System;
using System.Windows;
using System.Windows.Input;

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

            this.InitializeComponent();

            // The theme is read once at construction, so a theme change while the window is open
            // does not restyle it.
            var isDark = themeProvider.IsDarkTheme();
            Background = SceneryBackground.CreateGradientBackground(isDark);
            BackgroundAnimation.Source = "pack://application:,,,/Animations/background_" + (isDark ? "dark" : "light") + ".json";

            TitleLabel.Content = viewModel.TitleText;
            DismissButton.Content = viewModel.DismissText;
            // The link command is set before the formatted text, so links created while parsing
            // the message can pick it up.
            TextBlockHelper.SetLinkCommand(MessageTextBlock, new InlineCommand(() => viewModel.OpenHelpPage()));
            TextBlockHelper.SetTextWithFormatting(MessageTextBlock, viewModel.MessageText);

            // Rounded corners need the native window handle, which exists only after Loaded;
            // focusing the dismiss button here lets Enter or Space close the notice at once.
            this.Loaded += (_, _) =>
            {
                DwmHelper.ApplyRoundedCorners(this);
                DismissButton.Focus();
            };
        }

        private void OnDismissButtonClicked(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OnMinimizeButtonClicked(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnCloseButtonClicked(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Only a left-button press drags the borderless window; other buttons fall through.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }

    /// <summary>
    /// Wraps a parameterless action as an ICommand that can always execute, so the parameter is
    /// ignored.
    /// </summary>
    internal class InlineCommand : ICommand
    {
        private readonly Action action;

        public InlineCommand(Action action)
        {
            this.action = action;
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            action();
        }

#pragma warning disable CS0067 // The event 'InlineCommand.CanExecuteChanged' is never used
        /// <summary>
        /// Never raised, because CanExecute never changes.
        /// </summary>
        public event EventHandler CanExecuteChanged;
#pragma warning restore CS0067 // The event 'InlineCommand.CanExecuteChanged' is never used
    }
}
