using System;
using System.Diagnostics;
using LorveDor.Installer.Config;
using LorveDor.Installer.Launch;

namespace LorveDor.Installer.Installer.Browsers.Firefox
{
    /// <inheritdoc />
    public sealed class FirefoxExtensionInstallerService : IFirefoxExtensionInstallerService
    {
        private readonly IAppConfiguration appConfiguration;
        private readonly IFirefoxDetectionService firefoxDetectionService;
        private readonly IStartProcess startProcess;

        public FirefoxExtensionInstallerService(
            IAppConfiguration appConfiguration,
            IFirefoxDetectionService firefoxDetectionService,
            IStartProcess startProcess)
        {
            this.appConfiguration = appConfiguration;
            this.firefoxDetectionService = firefoxDetectionService;
            this.startProcess = startProcess;
        }

        /// <inheritdoc />
        public ExtensionInstallResult InstallExtension()
        {
            try
            {
                var executablePath = firefoxDetectionService.GetExecutablePath();
                if (string.IsNullOrEmpty(executablePath))
                {
                    return new ExtensionInstallResult.Skipped(SkipReason.FirefoxExecutableNotFound);
                }

                // The URL is wrapped in quotes so that it reaches Firefox as a single argument.
                var startInfo = new ProcessStartInfo(executablePath, $"\"{appConfiguration.FirefoxAddonInstallUrl}\"")
                {
                    UseShellExecute = false,
                };

                // The process handle is disposed straight away; the installer never waits for
                // Firefox or watches it.
                using (var process = startProcess.Start(startInfo))
                {
                    return process != null
                        ? new ExtensionInstallResult.Succeeded()
                        : new ExtensionInstallResult.Failed("Firefox process failed to start", 0);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Failed to launch Firefox add-on install: {ex}", nameof(FirefoxExtensionInstallerService));
                // The HResult is passed along so callers can tell failure kinds apart; a null
                // process reports 0.
                return new ExtensionInstallResult.Failed(ex.Message, ex.HResult);
            }
        }
    }
}
