/*
 * Holds the installer's fixed settings as constants and exposes them through IAppConfiguration.
 * AppConfiguration adds the values built at run time: the installer and pixel URIs, a lazily
 * created HTTP handler, and the product version. VersionInfoProvider reads that version from the
 * assembly's own attributes and hands it to AppConfiguration's constructor, where it is copied
 * once. KnownInstallErrors gathers install error codes as hex text so they can be matched as
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using LorveDor.Installer.Experiment;
using LorveDor.Installer.Http;

namespace LorveDor.Installer.Config
{
    /// <summary>
    /// These are compile-time constants, so each assembly that reads them has the value baked in
    /// when it is built, and a change needs those readers rebuilt too.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// A four-part Major.Minor.Build.Revision string, in the form System.Version parses.
        /// </summary>
        public const string MinimumSupportedWindowsVersion = "10.0.19041.0";

        public const string DefaultAppInstallerLocation = "https://staticcdn.browser.example/windows-desktop-browser/installer";
        public const string DefaultAppInstallerName = "LorveDor.custom.appinstaller";

        public const string PackageFamilyName = "LorveDor.DesktopBrowser_ya2fgkz3nks94";
        public const string DirectDownloadAppPackageName = "LorveDor.DesktopBrowser";
        /// <summary>
        /// ExecutableAlias and ProcessName hold the same text but are separate constants, so
        /// changing one leaves the other as it is.
        /// </summary>
        public const string ExecutableAlias = "LorveDor.exe";
        public const string MsixOverrideUrl = "";
        public const string ProcessName = "LorveDor.exe";
        public const string WindowsStoreUrl = "ms-windows-store://pdp/?ProductId=YOUR_STORE_PRODUCT_ID";
        public const string X86SupportHelpPageUrl = "https://help.browser.example/lorvedor-help-pages/get-lorvedor/get-lorvedor-browser-on-windows#ending-support-for-x86";

        // The minimum required version of the VCLibs Framework Package
        public const string VCLibFrameworkPackageFamilyName = "Microsoft.VCLibs.140.00.UWPDesktop_8wekyb3d8bbwe";
        /// <summary>
        /// A version held as text; it must be parsed before any ordering comparison, because string
        /// order differs from version order (for example "9.0" sorts after "14.0" as text).
        /// </summary>
        public const string VCLibFrameworkPackageMinimumVersion = "14.0.30704.0";
        /// <summary>
        /// Holds a {0} format slot, so it must go through string.Format with one argument before it
        /// is a usable URL.
        /// </summary>
        public const string VCLibFrameworkPackageLocation = "https://aka.ms/Microsoft.VCLibs.{0}.14.00.Desktop.appx";

        /// <summary>
        /// Only the scheme and host are used; PixelService sets the path of each pixel.
        /// </summary>
        public const string PixelEndpoint = "https://improving.browser.example";
        /// <summary>
        /// Empty means no channel parameter is sent with the pixels.
        /// </summary>
        public const string Channel = "";

        // The search extension offered to other browsers, and where each browser updates it from.
        public const bool ChromeExtensionInstallEnabled = true;
        public const bool EdgeExtensionInstallEnabled = true;
        public const bool FirefoxExtensionInstallEnabled = true;
        public const string ChromeSearchExtensionId = "bkdgflcldnnnapblkhphbgpggdiikppg";
        public const string ChromeUpdateEndpoint = "https://clients2.google.com/service/update2/crx";
        public const string EdgeExtensionId = "caoacbimdbbljakfhgikoodekdnlcgpk";
        public const string EdgeUpdateEndpoint = "https://edge.microsoft.com/extensionwebstorebase/v1/crx";
        public const string FirefoxAddonInstallUrl = "https://addons.mozilla.org/firefox/addon/jid1-ZAdIEUB7XOzOJw@jetpack/";
    }

    /// <summary>
    /// Consumers that depend on this interface rather than on Constants can be given values other
    /// than the compiled ones.
    /// </summary>
    public interface IAppConfiguration
    {
        System.Uri AppInstallerLocation { get; }
        string MsixOverrideUrl { get; }
        HttpClientHandler HttpClientHandler { get; }
        string ProductVersion { get; }
        System.Uri PixelEndpoint { get; }
        IReadOnlyCollection<ExperimentName> EnabledExperiments { get; }
        string Channel { get; }
        bool ChromeExtensionInstallEnabled { get; }
        bool EdgeExtensionInstallEnabled { get; }
        bool FirefoxExtensionInstallEnabled { get; }
        string ChromeSearchExtensionId { get; }
        string ChromeUpdateEndpoint { get; }
        string EdgeExtensionId { get; }
        string EdgeUpdateEndpoint { get; }
        string FirefoxAddonInstallUrl { get; }
    }

    /// <summary>
    /// The installer's settings, taken from Constants. The one HttpClientHandler is shared by
    /// every HttpClient the installer makes.
    /// </summary>
    public class AppConfiguration : IAppConfiguration
    {
        /// <summary>
        /// Lazy's default thread-safety mode runs HttpClientFactory.Create at most once, on the
        /// first read of HttpClientHandler, even when several threads read it at the same moment,
        /// and every later read returns that same instance.
        /// </summary>
        private readonly Lazy<HttpClientHandler> httpClientHandler = new(HttpClientFactory.Create);

        public AppConfiguration(IVersionInfoProvider versionInfoProvider)
        {
            // The version is read once here, so later changes in the provider are not seen by this
            // instance.
            ProductVersion = versionInfoProvider.ProductVersion;
        }

        /// <summary>
        /// Built once per instance by joining location and file name with a slash; a malformed
        /// result makes new Uri throw UriFormatException, which fails construction of
        /// AppConfiguration.
        /// </summary>
        public System.Uri AppInstallerLocation { get; } = new($"{Constants.DefaultAppInstallerLocation}/{Constants.DefaultAppInstallerName}");
        public string MsixOverrideUrl => Constants.MsixOverrideUrl;
        public HttpClientHandler HttpClientHandler => httpClientHandler.Value;
        public string ProductVersion { get; }
        public System.Uri PixelEndpoint { get; } = new(Constants.PixelEndpoint);
        /// <summary>
        /// Holds exactly one entry, ButtonlessInstall, and has no setter, so the set stays fixed
        /// for the life of the instance.
        /// </summary>
        public IReadOnlyCollection<ExperimentName> EnabledExperiments { get; } = [ExperimentName.ButtonlessInstall];
        public string Channel => Constants.Channel;
        public bool ChromeExtensionInstallEnabled => Constants.ChromeExtensionInstallEnabled;
        public bool EdgeExtensionInstallEnabled => Constants.EdgeExtensionInstallEnabled;
        public bool FirefoxExtensionInstallEnabled => Constants.FirefoxExtensionInstallEnabled;
        public string ChromeSearchExtensionId => Constants.ChromeSearchExtensionId;
        public string ChromeUpdateEndpoint => Constants.ChromeUpdateEndpoint;
        public string EdgeExtensionId => Constants.EdgeExtensionId;
        public string EdgeUpdateEndpoint => Constants.EdgeUpdateEndpoint;
        public string FirefoxAddonInstallUrl => Constants.FirefoxAddonInstallUrl;
    }

    /// <summary>
    /// Supplies two version strings; AppConfiguration reads only ProductVersion.
    /// </summary>
    public interface IVersionInfoProvider
    {
        string FileVersion { get; }
        string ProductVersion { get; }
    }

    /// <summary>
    /// Reads the versions stamped on the installer's own assembly.
    /// </summary>
    public class VersionInfoProvider : IVersionInfoProvider
    {
        /// <summary>
        /// Resolved once per process for the assembly that defines this type, which is not
        /// necessarily the entry assembly.
        /// </summary>
        private static readonly System.Reflection.Assembly Assembly = typeof(VersionInfoProvider).Assembly;

        /// <summary>
        /// The list pattern takes the first attribute found; when the assembly carries none, the
        /// value is the empty string, not null. Both properties are computed once, when the
        /// instance is created.
        /// </summary>
        public string FileVersion { get; } = Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false)
            is [System.Reflection.AssemblyFileVersionAttribute file, ..] ? file.Version : string.Empty;

        /// <summary>
        /// Same shape as FileVersion, using the informational version attribute.
        /// </summary>
        public string ProductVersion { get; } = Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            is [System.Reflection.AssemblyInformationalVersionAttribute product, ..] ? product.InformationalVersion : string.Empty;
    }

    /// <summary>
    /// Codes are stored as text in 0x-prefixed uppercase hex, so any match against them compares
    /// strings, and a code written in lowercase or held as a number would not be equal.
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
            /// <summary>
            /// A text fragment, not an error code.
            /// </summary>
            public const string AccessDenied = "Access Denied";
        }
    }
}
