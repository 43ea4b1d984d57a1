/*
 * Creates splash windows from a view model chosen by the postInstall flag and the injected theme
 * provider. It then places each new splash at the installer window's position if such a window is
 * open.
 */
using System.Linq;
using System.Windows;
using LorveDor.Installer.Themes;

namespace LorveDor.Installer
{
    public class SplashViewFactory : ISplashViewFactory
    {
        private readonly IThemeProvider themeProvider;

        public SplashViewFactory(IThemeProvider themeProvider)
        {
            this.themeProvider = themeProvider;
        }

        public ISplashView Create(bool postInstall = false)
        {
            var viewModel = new SplashView2ViewModel(postInstall);
            var view = new SplashView2(viewModel, themeProvider);
            PositionOverInstaller(view);
            return view;
        }

        static void PositionOverInstaller(Window splash)
        {
            var installer = Application.Current?.Windows.OfType<InstallerView2>().FirstOrDefault();
            // With no current application or no open InstallerView2, the splash keeps its default
            // startup location.
            if (installer == null) return;
            splash.WindowStartupLocation = WindowStartupLocation.Manual;
            splash.Left = installer.Left;
            splash.Top = installer.Top;
        }
    }
}
