/*
 * Backs the x86 deprecation window. It sends an unsupported-architecture progress pixel when
 * constructed, supplies localized title, message and button text, and opens the help page; if
 * opening the page throws, it sends a pixel carrying the exception.
 */
using System;
using System.Diagnostics;
using System.Resources;
using LorveDor.Installer.Launch;
using LorveDor.Installer.Pixels;
using ProgressPixel = LorveDor.Installer.Pixels.ProgressPixel;

namespace LorveDor.Installer
{
    public class X86DeprecationViewModel : IX86DeprecationViewModel
    {
        /// <summary>
        /// Strings are looked up by resource name through this ResourceManager, so each property
        /// read uses the UI culture current at that moment.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager(typeof(Properties.Strings).FullName!, typeof(X86DeprecationViewModel).Assembly);

        private readonly IPixelService pixelService;
        private readonly IStartProcess startProcess;

        public X86DeprecationViewModel(IPixelService pixelService, IStartProcess startProcess)
        {
            this.pixelService = pixelService;
            this.startProcess = startProcess;
            var progress = new ProgressPixel(AppState.UnsupportedArchitecture, 0);
            pixelService.SendPixelAsync(progress).FireAndForgetSafe();
        }

        public string TitleText => resourceManager.GetString(nameof(Properties.Strings.X86DeprecationTitle))!;
        public string MessageText => resourceManager.GetString(nameof(Properties.Strings.X86DeprecationMessage))!;
        public string DismissText => resourceManager.GetString(nameof(Properties.Strings.X86DeprecationDismissButton))!;

        public void OpenHelpPage()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = Config.Constants.X86SupportHelpPageUrl,
                    UseShellExecute = true
                };
                // UseShellExecute lets the shell open the URL; any process returned is disposed at
                // once because nothing more is done with it.
                startProcess.Start(psi)?.Dispose();
            }
            catch (Exception e)
            {
                pixelService.SendPixelAsync(ProgressPixel.WithException(e, AppState.UnsupportedArchitecture, 0)).FireAndForgetSafe();
            }
        }
    }
}
