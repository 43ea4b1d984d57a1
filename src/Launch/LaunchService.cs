using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Pixels;
using Windows.Management.Deployment;

namespace LorveDor.Installer.Launch;

/// <summary>
/// Launches the newest installed browser package through its app execution alias. A browser that is
/// already running gets a warm start with no splash; otherwise a cold start waits for the browser
/// window. Every outcome is reported as a pixel before it is returned.
/// </summary>
public class LaunchService : ILaunchService
{
#pragma warning disable IDE0060 // Remove unused parameter

    private const string ClassName = nameof(LaunchService);
#pragma warning restore IDE0060 // Remove unused parameter

    private static string DirectDownloadAppPackageName => "LorveDor.DesktopBrowser";

    /// <summary>
    /// Upper bound on how long a cold start waits for the browser window before it reports a
    /// timeout.
    /// </summary>
    private const int WindowTimeoutMs = 30000;

    private readonly IPackageManager packageManager;
    private readonly IStartProcess startProcess;
    private readonly ISplashViewFactory splashViewFactory;
    private readonly IEnvironmentProvider environmentProvider;
    private readonly IPixelService pixelService;

    public LaunchService(
        IPackageManager packageManager,
        IStartProcess startProcess,
        ISplashViewFactory splashViewFactory,
        IEnvironmentProvider environmentProvider,
        IPixelService pixelService)
    {
        this.packageManager = packageManager;
        this.startProcess = startProcess;
        this.splashViewFactory = splashViewFactory;
        this.environmentProvider = environmentProvider;
        this.pixelService = pixelService;
    }

    /// <summary>
    /// Gets the direct-download package name pattern: the package name up to
    /// and including the '_' before the publisher id.
    /// </summary>
    private static string GetPackageNamePattern()
    {
        // Package name pattern without publisher ID hash (e.g., "LorveDor.DesktopBrowser_" from "LorveDor.DesktopBrowser_ya2fgkz3nks94")
        // The publisher ID hash can vary between stores, so we only match on package name
        // The prefix is cut at the first '_', so "Name_publisher" becomes "Name_". Running
        // processes are then matched against their install path with that prefix, whatever the
        // package version is.
        var packageName = "LorveDor.DesktopBrowser_ya2fgkz3nks94";
        var index = packageName.IndexOf('_');
        if (index > 0)
        {
            return packageName.Substring(0, index + 1);
        }

        return packageName;
    }

    /// <summary>
    /// Returns the highest installed version as "Major.Minor.Build.Revision", or null when no main
    /// package with this name is installed for the current user.
    /// </summary>
    public string? GetLatestInstalledAppOrDefault()
    {
        var packageNameBase = DirectDownloadAppPackageName;
        var packageFamilyName = "LorveDor.DesktopBrowser_ya2fgkz3nks94";

        // get versions of all packages matching packageName
        var versions = packageManager.FindPackagesForUserWithPackageTypes(string.Empty, packageFamilyName, PackageTypes.Main)
            .Where(p => p.Name == packageNameBase)
            .Select(p => p.Version)
            .OrderBy(key => key)
            .Select(version => $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}")
            .ToArray();

        // The versions are sorted in ascending order before they are formatted, so the last entry
        // is the newest. Ordering the formatted strings instead would put "10" before "9".
        return versions.LastOrDefault();
    }

    public async Task<LaunchResult> LaunchWithSplashAsync(string? extraArguments = null, bool postInstall = false)
    {
        return await LaunchCoreAsync(extraArguments, createSplash: () => splashViewFactory.Create(postInstall));
    }

    public Task<LaunchResult> LaunchAndWaitAsync(string? extraArguments = null)
    {
        return LaunchCoreAsync(extraArguments, createSplash: null);
    }

    /// <summary>
    /// A running browser window means a warm start, which never shows a splash. Otherwise this is a
    /// cold start. The splash is shown only when createSplash is given.
    /// </summary>
    private async Task<LaunchResult> LaunchCoreAsync(string? extraArguments, Func<ISplashView>? createSplash)
    {
        ISplashView? splash = null;
        // Disposing the timer stops a pending splash, so a launch that finishes within the delay
        // never shows it.
        using var splashTimer = new SplashTimer();

        try
        {
            var packageNamePattern = GetPackageNamePattern();
            var version = GetLatestInstalledAppOrDefault();

            // A running browser only needs to be brought to the front. It skips the splash and the
            // window wait entirely.
            if (startProcess.IsBrowserAlreadyRunning(packageNamePattern))
            {
                return HandleWarmStart(extraArguments, version);
            }

            // Only create and show splash when we actually need to wait for browser startup
            // All errors paths use splash to show the error anim
            if (createSplash is not null)
            {
                splash = createSplash();
                splashTimer.Start(splash);
            }

            return await HandleColdStart(extraArguments, version, packageNamePattern, splash);
        }
        catch (Exception e)
        {
            Log($"Failed: {e.Message}");

            // If the failure happened before a splash was created, one is created here only so
            // that the error can be shown. A launch without a splash stays silent.
            splash ??= createSplash?.Invoke();
            ShowSplashWithError(splash);

            return SendAndReturn(new LaunchResult.Failed(
                ProgressPixel.WithException(e, AppState.LaunchFailed, 100)));
        }
    }

    private LaunchResult HandleWarmStart(string? extraArguments, string? version)
    {
        var launchingNamePattern = GetPackageNamePattern();
        // Bring the existing browser to front
        startProcess.BringWindowToFront(launchingNamePattern);

        // Start bootstrapper with proxy settings so it can detect the browser
        // is already running and exit quickly.
        var exeFileName = GetMsixAliasPath();
        // Launch timing ticks are passed only on a cold start. The warm path forwards only the
        // caller's arguments and the proxy setting.
        var arguments = CombineArguments(extraArguments, GetProxyArgument());

        // The process handle is disposed straight away. The launcher does not wait for the
        // bootstrapper to exit.
        using var bootstrapperProcess = startProcess.Start(new ProcessStartInfo
        {
            FileName = exeFileName,
            Arguments = arguments,
            UseShellExecute = false
        });

        if (bootstrapperProcess is null)
        {
            Log("Warm start - bootstrapper failed to start");
            return SendAndReturn(new LaunchResult.Failed(new ProgressPixel(AppState.LaunchFailed_NoProcess, 100)));
        }

        Log("Warm start - bootstrapper started, no splash needed");
        return SendAndReturn(new LaunchResult.Succeeded(exeFileName, new ProgressPixel(AppState.Launched, 100, version)));
    }

    private async Task<LaunchResult> HandleColdStart(string? extraArguments, string? version, string packageNamePattern, ISplashView? splash)
    {
        // Get this process's start time to pass to bootstrapper for accurate timing measurement
        // The ticks are UTC, so the browser can compare them with its own clock whatever the local
        // time zone is.
        var launcherStartTimeUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime();
        Log("Cold start");

        // We estimate when the splash will render (current time + 500ms for
        // the dispatcher) rather than measuring it from inside WPF.
        var splashShownTimeUtc = DateTime.UtcNow.AddMilliseconds(SplashTimer.DelayMs);

        // Without a splash only the launcher start time is passed.
        var ticksArgument = splash is not null
            ? $"--launcher-start-ticks={launcherStartTimeUtc.Ticks} --splash-shown-ticks={splashShownTimeUtc.Ticks}"
            : $"--launcher-start-ticks={launcherStartTimeUtc.Ticks}";
        var arguments = CombineArguments(ticksArgument, extraArguments, GetProxyArgument());
        var exeFileName = GetMsixAliasPath();

        var bootstrapperProcess = startProcess.Start(new ProcessStartInfo
        {
            FileName = exeFileName,
            Arguments = arguments,
            UseShellExecute = false
        });

        try
        {
            if (bootstrapperProcess is null)
            {
                Log("Bootstrapper process is null");
                ShowSplashWithError(splash);
                return SendAndReturn(new LaunchResult.Failed(new ProgressPixel(AppState.LaunchFailed_NoProcess, 100)));
            }

            Log($"Bootstrapper started with PID {bootstrapperProcess.Id}");

            // Wait for browser window to appear (30 second timeout)
            // Run the wait + activation loop off the UI thread so the splash
            // can animate while we wait for the browser window to appear.
            var windowFound = await Task.Run(() =>
                startProcess.WaitForBrowserWindow(packageNamePattern, WindowTimeoutMs));

            if (!windowFound)
            {
                Log("Browser window never appeared");
                ShowSplashWithError(splash);
                return SendAndReturn(new LaunchResult.Failed(new ProgressPixel(AppState.LaunchFailed_Timeout, 100)));
            }

            startProcess.BringWindowToFront(packageNamePattern);

            // The splash may not have opened yet if the window appeared within the delay;
            // TryCloseSplash tolerates that case.
            TryCloseSplash(splash);
            Log("Returning success");
            return SendAndReturn(new LaunchResult.Succeeded(exeFileName, new ProgressPixel(AppState.Launched, 100, version)));
        }
        finally
        {
            // The handle is disposed on every path, including the early failure returns.
            bootstrapperProcess?.Dispose();
        }
    }

    /// <summary>
    /// Dispatcher-backed timer that delays splash display so fast launches
    /// don't flash the splash on screen. Disposing stops the timer if the
    /// launch finishes before it fires.
    /// </summary>
    private sealed class SplashTimer : IDisposable
    {
        internal const int DelayMs = 500;
        private DispatcherTimer? timer;

        /// <summary>
        /// The splash is shown only once, on the first tick. The handler stops the timer first, so
        /// the splash cannot be shown twice.
        /// </summary>
        public void Start(ISplashView splash)
        {
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DelayMs) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                splash.Show();
                Log("Splash shown (after delay)");
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer?.Stop();
        }
    }

    private static void Log(string message)
    {
        Debug.WriteLine(message, $"{ProgressFile.ClassName}-{ClassName}");
    }

    /// <summary>
    /// The pixel send is not awaited, so a slow or failing pixel request never delays or fails the
    /// launch.
    /// </summary>
    private LaunchResult SendAndReturn(LaunchResult result)
    {
        // Fire and forget - don't block the launch
        pixelService.SendPixelAsync(result.Progress).FireAndForgetSafe();
        return result;
    }

    /// <summary>
    /// Null, empty or whitespace parts are dropped, so a missing option adds no stray spaces.
    /// For example, ("a", null, "", "b") gives "a b".
    /// </summary>
    private static string CombineArguments(params string?[] parts) =>
        string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p))).Trim();

    /// <summary>
    /// Show comes first because the timer may not have fired yet, and the error must appear on a
    /// visible splash.
    /// </summary>
    private static void ShowSplashWithError(ISplashView? splash)
    {
        if (splash is null)
        {
            return;
        }

        splash.Show();
        splash.ShowError();
    }

    private static void TryCloseSplash(ISplashView? splash)
    {
        if (splash is null)
        {
            return;
        }

        try
        {
            splash.Close();
        }
        catch (InvalidOperationException)
        {
            // not opened yet
        }
    }

    /// <summary>
    /// Returns an empty string when the launcher was given no --proxy-server, and CombineArguments
    /// then drops it.
    /// </summary>
    private string GetProxyArgument()
    {
        if (!CommandLineProvider.TryGetCommandLineParameter(
            environmentProvider.GetCommandLineArgs(),
            "--proxy-server",
            out var proxyServer))
        {
            return string.Empty;
        }

        return $"--proxy-server={proxyServer}";
    }

    /// <summary>
    /// Gets the path to the MSIX alias for LorveDor.
    /// This is the per-user app execution alias path. It works only while the package is installed
    /// and registers that alias.
    /// </summary>
    private string GetMsixAliasPath()
    {
        var localFolder = environmentProvider.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localFolder, "Microsoft", "WindowsApps", "LorveDor.exe");
    }
}
