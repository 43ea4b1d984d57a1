using System;
using System.Collections.Generic;
using System.Net.Http;
using LorveDor.Installer.Experiment;
using LorveDor.Installer.Utils;

namespace LorveDor.Installer.Config
{
    public static class Constants
    {
        /// <summary>
        /// This is a four-part version string, Major.Minor.Build.Revision, so System.Version can
        /// parse it.
        /// </summary>
        public const string MinimumSupportedWindowsVersion = "10.0.19041.0";

        public const string DefaultAppInstallerLocation = "https://staticcdn.browser.example/windows-desktop-browser/installer";
        public const string DefaultAppInstallerName = "LorveDor.custom.appinstaller";

        public const string PackageFamilyName = "LorveDor.DesktopBrowser_ya2fgkz3nks94";
        public const string DirectDownloadAppPackageName = "LorveDor.DesktopBrowser";
        public const string ExecutableAlias = "LorveDor.exe";
        public const string MsixOverrideUrl = "";
        public const string ProcessName = "LorveDor.exe";
        public const string WindowsStoreUrl = "ms-windows-store://pdp/?ProductId=YOUR_STORE_PRODUCT_ID";
        public const string X86SupportHelpPageUrl = "https://help.browser.example/lorvedor-help-pages/get-lorvedor/get-lorvedor-browser-on-windows#ending-support-for-x86";

        // The minimum required version of the VCLibs Framework Package
        public const string VCLibFrameworkPackageFamilyName = "Microsoft.VCLibs.140.00.UWPDesktop_8wekyb3d8bbwe";
        /// <summary>
        /// The minimum version required of the VCLibs framework family above, also in four-part
        /// form.
        /// </summary>
        public const string VCLibFrameworkPackageMinimumVersion = "14.0.30704.0";
        /// <summary>
        /// The {0} placeholder must be filled with string.Format before this is used as a URL.
        /// </summary>
        public const string VCLibFrameworkPackageLocation = "https://aka.ms/Microsoft.VCLibs.{0}.14.00.Desktop.appx";
    }

    public interface IAppConfiguration
    {
        System.Uri AppInstallerLocation { get; }
        string MsixOverrideUrl { get; }
        HttpClientHandler HttpClientHandler { get; }
        string ProductVersion { get; }
        System.Uri PixelEndpoint { get; }
        IReadOnlyCollection<ExperimentName> EnabledExperiments { get; }
        string Channel { get; }
    }

    public interface IVersionInfoProvider
    {
        string FileVersion { get; }
        string ProductVersion { get; }
    }

    /// <summary>
    /// Error codes are stored as "0x"-prefixed uppercase hex strings, so any comparison must use
    /// the same text form.
    /// </summary>
    public static class KnownInstallErrors
    {
        public const string ERROR_INSTALL_OUT_OF_DISK_SPACE = "0x80073CF4";
        public const string ERROR_INSTALL_POLICY_FAILURE = "0x80073CFF";
        public const string ERROR_DEPLOYMENT_BLOCKED_BY_PROFILE_POLICY = "0x80073D23";
        public const string ERROR_SERVICE_DISABLED = "0x80070422";
        public const string ERROR_ACCESS_DENIED = "0x80070005";

        public static class Hints
        {
            public const string AccessDenied = "Access Denied";
        }
    }
}
