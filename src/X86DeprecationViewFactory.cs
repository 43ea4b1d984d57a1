/*
 * Builds the x86 deprecation window, giving its view model the pixel service and process starter
 * and giving the view the theme provider. Each Create call makes a new view model, and that view
 * model's constructor sends a pixel, so each call sends one.
 */
using System.Windows;
using LorveDor.Installer.Launch;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Themes;
using IThemeProvider = LorveDor.Installer.Themes.IThemeProvider;

namespace LorveDor.Installer
{
    public class X86DeprecationViewFactory : IX86DeprecationViewFactory
    {
        private readonly IThemeProvider themeProvider;
        private readonly IPixelService pixelService;
        private readonly IStartProcess startProcess;

        public X86DeprecationViewFactory(IThemeProvider themeProvider, IPixelService pixelService, IStartProcess startProcess)
        {
            this.themeProvider = themeProvider;
            this.pixelService = pixelService;
            this.startProcess = startProcess;
        }

        public Window Create()
        {
            var viewModel = new X86DeprecationViewModel(pixelService, startProcess);
            var view = new X86DeprecationView(viewModel, themeProvider);
            return view;
        }
    }
}
