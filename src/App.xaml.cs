/*
 * Starts the installer: the constructor builds the service container, gives the crash reporter its
 * pixel service and creates a single-instance controller, then OnStartup either hands off to a
 * copy already running or sets culture and theme and picks what to show. Command-line options
 * decide the path: "--view splash2" shows only the splash preview, any other "--view" value forces
 * the installer, and without "--view" an installed app is launched with a splash and the installer
 * shuts down. When install goes ahead, the x86 deprecation gate can show its refusal view instead
 * of the installer view. OnExit disposes the single-instance controller.
 */
using LorveDor.Installer.Config;
using LorveDor.Installer.Container;
using LorveDor.Installer.Globalization;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Launch;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Singleton;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;

namespace LorveDor.Installer;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Name of the installer.
    /// </summary>
    public const string Name = "LorveDor-Installer-LorveDor.exe";

    private const string ClassName = nameof(App);
    /// <summary>
    /// Passed to ShowWindowAsync so a minimized window of the other copy is restored before it is
    /// brought to the foreground.
    /// </summary>
    private const int SW_RESTORE = 9;

    /// <summary>
    /// Shared by every copy of this installer, e.g. "LorveDor-Installer-LorveDor.exe-App". The
    /// single-instance controller and the trace category both use it.
    /// </summary>
    private static readonly string InstanceName = @$"{Name}-{ClassName}";
    /// <summary>
    /// Computed once, when the type is first used, from the raw command-line arguments, the
    /// language environment variable and the current UI culture tag; OnStartup turns it into the
    /// closest culture the localization manager supports.
    /// </summary>
    private static readonly string languageTag = CommandLineProvider.ResolveLanguageTag(
        Environment.GetCommandLineArgs(),
        Environment.GetEnvironmentVariable(CommandLineProvider.LanguageEnvironmentVariable),
        CultureInfo.CurrentUICulture.IetfLanguageTag);

    private readonly IServiceProvider serviceProvider;
    private readonly Themes.IThemeProvider themeProvider;
    private readonly ILocalizationManager localizationManager;
    private readonly Controller? singleInstance;

    /// <summary>
    /// Creates a new instance of the <see cref="App"/> component.
    /// </summary>
    public App()
    {
        // Built first because the theme, localization and pixel services below all come from this
        // container.
        serviceProvider = Module.CreateServiceProvider();
        themeProvider = serviceProvider.GetRequiredService<Themes.IThemeProvider>();
        localizationManager = serviceProvider.GetRequiredService<ILocalizationManager>();
        // Crashes from here on are reported through the installer's own pixel service.
        CrashReporting.CrashReporter.Current.PixelService = serviceProvider.GetRequiredService<IPixelService>();
        // Created here rather than in OnStartup so IsNewInstance is already known when startup
        // begins.
        singleInstance = new Controller(InstanceName);

        InitializeComponent();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Another copy holds the instance name, so this copy tries to hand over to it.
        if (!singleInstance.IsNewInstance)
        {
            // Only Idle lets this copy continue, which happens when no other process was found and
            // recreating the handle made this copy the holder; for any other state an exit is
            // already queued.
            if (ActivateExistingInstance() != AppState.Idle)
            {
                return;
            }
        }

        // Both the thread default and the current thread are set, so threads created later use the
        // same culture.
        var culture = localizationManager.GetBestMatchForDesiredCulture(new CultureInfo(languageTag));
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;

        // Merged before any window is created so the views find the theme resources when they
        // load.
        AddResourceDictionaryForTheme();

        Trace.WriteLine($"IetfLanguageTag: {CultureInfo.CurrentUICulture.IetfLanguageTag}", InstanceName);
        // WPF elements default to en-US for formatting; overriding the metadata makes every
        // element use the chosen culture instead.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag)));

        var launchService = serviceProvider.GetRequiredService<ILaunchService>();

        // With "--view", the installed-app check is skipped entirely.
        if (CommandLineProvider.TryGetCommandLineParameter("--view", out var viewName))
        {
            if (string.Equals(viewName, "splash2", StringComparison.OrdinalIgnoreCase))
            {
                ShowSplashPreview(postInstall: true);
                return;
            }

            // Any value other than "splash2" forces the installer view even when an app is already
            // installed.
            serviceProvider.GetRequiredService<IInstallerViewModel>().ForceInstall = true;
        }
        else
        {
            var latestInstalledApp = launchService.GetLatestInstalledAppOrDefault();

            // An installed app is launched instead of running the installer again.
            if (!string.IsNullOrEmpty(latestInstalledApp))
            {
                // Not awaited: OnStartup returns at once, and LaunchWithSplashAndExit decides when
                // to shut down.
                _ = LaunchWithSplashAndExit(launchService);
                return;
            }
        }

        // Reached only when install goes ahead, either forced by "--view" or because no installed
        // app was found.
        var deprecationGate = serviceProvider.GetRequiredService<Installer.IX86DeprecationGate>();
        if (deprecationGate.ShouldRefuseInstall())
        {
            serviceProvider.GetRequiredService<IX86DeprecationViewFactory>().Create().Show();
            return;
        }

        serviceProvider.GetRequiredService<InstallerView2>().Show();
    }

    /// <summary>
    /// Used for "--view splash2"; adding "--error" also puts the splash into its error state.
    /// </summary>
    private void ShowSplashPreview(bool postInstall = false)
    {
        var splashView = serviceProvider.GetRequiredService<ISplashViewFactory>().Create(postInstall);
        splashView.Show();

        if (CommandLineProvider.TryGetCommandLineParameter("--error", out _))
        {
            splashView.ShowError();
        }
    }

    private async Task LaunchWithSplashAndExit(ILaunchService launchService)
    {
        // Shuts down if the launch succeeded, or if it did not and no window is left open;
        // otherwise the app keeps running with the windows the launch left.
        if (await launchService.LaunchWithSplashAsync() is LaunchResult.Succeeded ||
            !Application.Current.Windows.OfType<Window>().Any())
        {
            // wait some time for the splash to close to avoid a race condition in which the installer would start again
            await Task.Delay(TimeSpan.FromSeconds(2));
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        singleInstance?.Dispose();
    }

    /// <summary>
    /// Returns Idle only when this copy has become the single instance; every other result sends a
    /// progress pixel carrying that state and then ends the process.
    /// </summary>
    private AppState ActivateExistingInstance()
    {
        var appState = BringOtherProcessToFront();

        if (appState == AppState.ActivateOtherInstanceFailed_ProcessNotFound)
        {
            // No other process was found: recreate the single-instance handle.
            singleInstance!.Recreate();

            // If this is now the only instance, continue as the new instance.
            if (singleInstance.IsNewInstance)
            {
                return AppState.Idle;
            }

            // Otherwise try again to bring the current holder to front.
            appState = BringOtherProcessToFront();
        }

        var pixelService = serviceProvider.GetRequiredService<IPixelService>();
        // ContinueWith has no completion filter, so the exit runs whether the pixel send succeeds
        // or fails; it is scheduled on the UI synchronization context.
        _ = Task.Run(() => pixelService.SendPixelAsync(new ProgressPixel(appState, 0, null, -1))).ContinueWith(_ =>
        {
            // exit as soon as the pixel is sent
            Environment.Exit(0);
        }, TaskScheduler.FromCurrentSynchronizationContext());

        return appState;

        // Looks for any other process with this process's name and takes the first one whose id
        // differs.
        AppState BringOtherProcessToFront()
        {
            var process = Process.GetCurrentProcess();

            var otherProcessInstance = Process.GetProcessesByName(process.ProcessName)
                .FirstOrDefault(e => e.Id != process.Id);

            if (otherProcessInstance is not null)
            {
                var success = Launch.Native.ShowWindowAsync(otherProcessInstance.MainWindowHandle, SW_RESTORE);
                var result = Launch.Native.SetForegroundWindow(otherProcessInstance.MainWindowHandle);
                // Counts as activated only if both the restore and the foreground call report
                // success.
                return success && result != false
                    ? AppState.ActivatedOtherInstance
                    : AppState.ActivateOtherInstanceFailed_NotBroughtToFront;
            }

            return AppState.ActivateOtherInstanceFailed_ProcessNotFound;
        }
    }

    /// <summary>
    /// Adds the theme dictionary to the application-wide merged dictionaries, so its resources
    /// apply across all windows.
    /// </summary>
    private void AddResourceDictionaryForTheme()
    {
        var themeResourceDictionary = themeProvider.GetThemeResourceResourceDictionary();
        Current.Resources.MergedDictionaries.Add(themeResourceDictionary);
    }
}
