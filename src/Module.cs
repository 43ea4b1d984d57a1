/*
 * Wires the installer's services into a container: ConfigureServices binds each interface to a
 * concrete type, grouped into client services, Windows registry, browser detection, elevation,
 * extension sideloading and the view model. CreateServiceProvider applies those bindings, adds the
 * concrete InstallerView2 window and builds the provider the app resolves from. Every binding made
 * here is registered as a singleton.
 */
using LorveDor.Installer.Config;
using LorveDor.Installer.Container;
using LorveDor.Installer.Experiment;
using LorveDor.Installer.Globalization;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Installer.Browsers;
using LorveDor.Installer.Installer.Browsers.Chrome;
using LorveDor.Installer.Installer.Browsers.Edge;
using LorveDor.Installer.Installer.Browsers.Firefox;
using LorveDor.Installer.Installer.Elevation;
using LorveDor.Installer.Installer.Windows;
using LorveDor.Installer.Launch;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Themes;
using LorveDor.Installer.Xml;
using System;

namespace LorveDor.Installer
{
    internal static class Module
    {
        /// <summary>
        /// Builds a fresh provider on each call; because InstallerView2 is added only here, a
        /// caller that uses ConfigureServices alone gets every service except that window.
        /// </summary>
        internal static IServiceProvider CreateServiceProvider()
        {
            var serviceCollection = new ServiceCollection();
            serviceCollection.ConfigureServices();
            // Registered by its concrete type rather than an interface, so consumers resolve
            // InstallerView2 itself.
            serviceCollection.AddSingleton<InstallerView2>();
            return serviceCollection.BuildServiceProvider();
        }

        /// <summary>
        /// Written as an extension method so it can be applied to any IServiceCollection; it
        /// returns the same collection it was given, so the caller can keep adding registrations
        /// before building.
        /// </summary>
        internal static IServiceCollection ConfigureServices(this IServiceCollection serviceCollection)
        {
            // Client
            serviceCollection.AddSingleton<ISupportedLocalesProvider, InstallerSupportedLocalesProvider>();
            serviceCollection.AddSingleton<ILocalizationManager, LocalizationManager>();
            serviceCollection.AddSingleton<IVersionInfoProvider, VersionInfoProvider>();
            serviceCollection.AddSingleton<IAppConfiguration, AppConfiguration>();
            serviceCollection.AddSingleton<IAppInstallerXmlService, AppInstallerXmlService>();
            serviceCollection.AddSingleton<IPixelService, PixelService>();
            // Inside namespace LorveDor.Installer the simple name Installer resolves to the nested
            // LorveDor.Installer.Installer namespace first, so Installer.IPackageManager and the
            // later Installer.IFile, Installer.IDirectory and Installer.BITS.FileDownloader all
            // name types from that nested namespace.
            serviceCollection.AddSingleton<Installer.IPackageManager, Installer.TestablePackageManager>();
            serviceCollection.AddSingleton<IMsixInstallerService, MsixInstallerService>();
            serviceCollection.AddSingleton<IThemeProvider, RegistryThemeProvider>();
            serviceCollection.AddSingleton<ISplashViewFactory, SplashViewFactory>();
            serviceCollection.AddSingleton<IX86DeprecationViewFactory, X86DeprecationViewFactory>();
            serviceCollection.AddSingleton<IX86DeprecationGate, X86DeprecationGate>();
            serviceCollection.AddSingleton<IStartProcess, StartProcess>();
            serviceCollection.AddSingleton<IEnvironmentProvider, EnvironmentProvider>();
            serviceCollection.AddSingleton<IOperatingSystemProvider, OperatingSystemProvider>();
            serviceCollection.AddSingleton<ILaunchService, LaunchService>();
            // The BITS namespace is not among the usings, so its downloader is reached through the
            // Installer prefix.
            serviceCollection.AddSingleton<IFileDownloader, Installer.BITS.FileDownloader>();
            serviceCollection.AddSingleton<Installer.IFile, Installer.File>();
            serviceCollection.AddSingleton<Installer.IDirectory, Installer.Directory>();
            serviceCollection.AddSingleton<IRangeHttpClient, RangeHttpClient>();
            serviceCollection.AddSingleton<IDirectInstallExperiment, DirectInstallExperiment>();
            serviceCollection.AddSingleton<IExperimentStore, ExperimentFileStore>();
            serviceCollection.AddSingleton<IExperimentManager, ExperimentManager>();

            // Windows
            serviceCollection.AddSingleton<IRegistryKey, WindowsRegistryKey>();
            serviceCollection.AddSingleton<IRegistry, WindowsRegistry>();
            serviceCollection.AddSingleton<IRegistryWriter, RegistryWriter>();

            // Browsers
            serviceCollection.AddSingleton<Installer.Browsers.Chrome.IChromeDetectionService, ChromeDetectionService>();
            serviceCollection.AddSingleton<IEdgeDetectionService, EdgeDetectionService>();
            serviceCollection.AddSingleton<IFirefoxDetectionService, FirefoxDetectionService>();

            // Elevated process execution
            serviceCollection.AddSingleton<IElevatedProcessExecutor, ElevatedProcessExecutor>();

            // Elevation queue
            serviceCollection.AddSingleton<IElevationQueue, ElevationQueue>();

            // Extension sideloading
            serviceCollection.AddSingleton<Installer.Browsers.Chrome.IChromeExtensionInstallerService, ChromeExtensionInstallerService>();
            serviceCollection.AddSingleton<IEdgeExtensionInstallerService, EdgeExtensionInstallerService>();
            serviceCollection.AddSingleton<IFirefoxExtensionInstallerService, FirefoxExtensionInstallerService>();
            serviceCollection.AddSingleton<IExtensionSideloadService, ExtensionSideloadService>();
            // These detection interfaces come from the shared Browsers namespace while each
            // implementation comes from its own browser's namespace, so both sides are qualified
            // to fix exactly which types are bound.
            serviceCollection.AddSingleton<Installer.Browsers.IChromeExtensionDetectionService, Installer.Browsers.Chrome.ChromeExtensionDetectionService>();
            serviceCollection.AddSingleton<Installer.Browsers.IEdgeExtensionDetectionService, Installer.Browsers.Edge.EdgeExtensionDetectionService>();
            serviceCollection.AddSingleton<Installer.Browsers.IFirefoxExtensionDetectionService, Installer.Browsers.Firefox.FirefoxExtensionDetectionService>();
            serviceCollection.AddSingleton<IInstalledExtensionReporter, InstalledExtensionReporter>();

            //Views.
            serviceCollection.AddSingleton<IInstallerViewModel, InstallerViewModel>();

            return serviceCollection;
        }
    }

}
