namespace LorveDor.Installer.Launch;

using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using Installer;
using Microsoft.Win32;
using Pixels;
using Windows.Management.Deployment;
using Logger = Installer.Logger;

public class LaunchService : ILaunchService
{
    private const string ClassName = nameof(LaunchService);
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

    private static string DirectDownloadAppPackageName => "LorveDor.DesktopBrowser";

    private static string GetPackageNamePattern()
    {
        // Package name pattern without publisher ID hash (e.g., "LorveDor.DesktopBrowser_" from "LorveDor.DesktopBrowser_ya2fgkz3nks94")
        // The publisher ID hash can vary between stores, so we only match on package name
        const string fullPattern = "LorveDor.DesktopBrowser_ya2fgkz3nks94";
        int underscoreIndex = fullPattern.IndexOf('_');
        return underscoreIndex > 0 ? fullPattern.Substring(0, underscoreIndex + 1) : fullPattern;
    }

    public string? GetLatestInstalledAppOrDefault()
    {
        return this.packageManager
            .FindPackagesForUserWithPackageTypes(string.Empty, "LorveDor.DesktopBrowser_ya2fgkz3nks94", PackageTypes.Main)
            .Where(p => p.Name == DirectDownloadAppPackageName)
            .Select(p => p.Version)
            .OrderBy(key => key)
            .Select(version => $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}")
            .LastOrDefault();
    }

    public async Task<LaunchResult> LaunchWithSplashAsync(string? extraArguments = null, bool postInstall = false)
    {
        return await this.LaunchCoreAsync(extraArguments, () => this.splashViewFactory.Create(postInstall));
    }

    public Task<LaunchResult> LaunchAndWaitAsync(string? extraArguments = null)
    {
        return this.LaunchCoreAsync(extraArguments, createSplash: null);
    }

    /// <summary>
    /// A running browser window means a warm start, which never shows a splash. Otherwise this is a
    /// cold start. The splash is shown only when createSplash is given.
    /// </summary>
    private async Task<LaunchResult> LaunchCoreAsync(string? extraArguments, Func<ISplashView>? createSplash)
    {
        ISplashView? splash = null;
        SplashTimer? splashTimer = null;

        try
        {
            string packageNamePattern = GetPackageNamePattern();
            string? version = this.GetLatestInstalledAppOrDefault();

            // Check if browser is already running (warm start)
            if (this.startProcess.IsBrowserAlreadyRunning(packageNamePattern))
            {
                return this.HandleWarmStart(extraArguments, version);
            }

            // Only create and show splash when we actually need to wait for browser startup
            // All errors paths use splash to show the error anim
            if (createSplash is not null)
            {
                splash = createSplash();
                splashTimer = new SplashTimer();
                splashTimer.Start(splash);
            }

            // The splash appears only after the timer's delay. If the cold start ends sooner, the
            // timer is stopped in finally and the splash is never shown.
            return await this.HandleColdStart(extraArguments, version, packageNamePattern, splash);
        }
        catch (Exception ex)
        {
            Log($"Failed: {ex.Message}");

            // Create splash if it wasn't created yet
            if (splash == null)
                splash = createSplash?.Invoke();

            ShowSplashWithError(splash);
            return this.SendAndReturn(new LaunchResult.Failed(ProgressPixel.WithException(ex, AppState.LaunchFailed)));
        }
        finally
        {
            // This stops a pending show, so a launch that fails or succeeds within the delay never
            // shows the splash from the timer.
            splashTimer?.Dispose();
        }
    }

    private LaunchResult HandleWarmStart(string? extraArguments, string? version)
    {
        string packageNamePattern = GetPackageNamePattern();

        // Bring the existing browser to front
        this.startProcess.BringWindowToFront(packageNamePattern);

        // Start the bootstrapper silently to handle any downloads/updates
        string exeFileName = this.GetMsixAliasPath();
        // This is empty when no proxy was given, and CombineArguments then drops it.
        string proxyArgument = this.GetProxyArgument();
        string warmStartParts = CombineArguments(extraArguments, proxyArgument);

        ProcessStartInfo processInfo = new ProcessStartInfo
        {
            FileName = exeFileName,
            Arguments = warmStartParts,
            UseShellExecute = false
        };

        using Process? process = this.startProcess.Start(processInfo);

        if (process == null)
        {
            Log("Warm start - bootstrapper failed to start");
            return this.SendAndReturn(new LaunchResult.Failed(new ProgressPixel(AppState.LaunchFailed_NoProcess)));
        }

        Log("Warm start - bootstrapper started, no splash needed");

        return this.SendAndReturn(new LaunchResult.Succeeded(exeFileName, new ProgressPixel(AppState.Launched, Version: version)));
    }

    private async Task<LaunchResult> HandleColdStart(string? extraArguments, string? version, string packageNamePattern, ISplashView? splash)
    {
        // Get this process's start time to pass to bootstrapper for accurate timing measurement
        var processStartTicks = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
        Log("Cold start");

        // Estimate when the splash window will actually be visible on the user's screen.
        // The caller shows the splash after a delay, so the user perceives the splash
        // appearing ~500ms later than we can witness in this method.
        // NOTE: Keep SplashDelayMs in sync with SplashTimer.DelayMs below.
        const int SplashDelayMs = 500;
        DateTime splashShownTicks = DateTime.UtcNow.AddMilliseconds(SplashDelayMs);
        string ticksArguments = splash != null
            ? $"--launcher-start-ticks={processStartTicks} --splash-shown-ticks={splashShownTicks.Ticks}"
            : $"--launcher-start-ticks={processStartTicks}";

        string proxyArgument = this.GetProxyArgument();
        string arguments = CombineArguments(ticksArguments, extraArguments, proxyArgument);

        string exeFileName = this.GetMsixAliasPath();
        using Process? bootstrapperProcess = this.startProcess.Start(new ProcessStartInfo
        {
            FileName = exeFileName,
            Arguments = arguments,
            UseShellExecute = false
        });

        if (bootstrapperProcess == null)
        {
            Log("Bootstrapper process is null");
            ShowSplashWithError(splash);
            return this.SendAndReturn(new LaunchResult.Failed(new ProgressPixel(AppState.LaunchFailed_NoProcess)));
        }

        Log($"Bootstrapper started with PID {bootstrapperProcess.Id}");

        // Wait for browser window to appear (30 second timeout)
        bool windowAppeared = await Task.Run(() => this.startProcess.WaitForBrowserWindow(packageNamePattern, WindowTimeoutMs));

        if (!windowAppeared)
        {
            Log("Browser window never appeared");
            ShowSplashWithError(splash);
            return this.SendAndReturn(new LaunchResult.Failed(new ProgressPixel(AppState.LaunchFailed_Timeout)));
        }

        this.startProcess.BringWindowToFront(packageNamePattern);
        TryCloseSplash(splash);
        Log("Returning success");

        return this.SendAndReturn(new LaunchResult.Succeeded(exeFileName, new ProgressPixel(AppState.Launched, Version: version)));
    }

    private static void Log(string message) => Logger.Log(message, ClassName);

    /// <summary>
    /// Pixel failures never change the result, and the result is returned before the send
    /// completes.
    /// </summary>
    private LaunchResult SendAndReturn(LaunchResult result)
    {
        // Fire-and-forget pixel send - don't block on network
        this.pixelService.SendPixelAsync(result.Progress).FireAndForgetSafe();
        return result;
    }

    /// <summary>
    /// Null and blank parts are skipped. For example, ("a", null, "", "b") gives "a b".
    /// </summary>
    private static string CombineArguments(params string?[] parts)
    {
        return string.Join(" ", from p in parts
                                where !string.IsNullOrWhiteSpace(p)
                                select p).Trim();
    }

    /// <summary>
    /// Show comes first because the timer may not have fired yet, and the error must appear on a
    /// visible splash.
    /// </summary>
    private static void ShowSplashWithError(ISplashView? splash)
    {
        if (splash == null) return;
        splash.Show();
        splash.ShowError();
    }

    private static void TryCloseSplash(ISplashView? splash)
    {
        if (splash == null) return;
        try
        {
            splash.Close();
        }
        catch (InvalidOperationException)
        {
            // Splash already closed by user, ignore
        }
    }

    private string GetProxyArgument()
    {
        if (CommandLineProvider.TryGetCommandLineParameter(this.environmentProvider.GetCommandLineArgs(), "--proxy-server", out string proxyValue))
        {
            return $"--proxy-server={proxyValue}";
        }

        return string.Empty;
    }

    /// <summary>
    /// Gets the path to the MSIX alias for LorveDor.
    /// </summary>
    /// <returns>The path to the MSIX alias.</returns>
    private string GetMsixAliasPath()
    {
        return Path.Combine(
            this.environmentProvider.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft",
            "WindowsApps",
            "LorveDor.exe");
    }

    /// <summary>
    /// Wraps a 500ms delay + splash show. Disposing cancels the pending show if the task
    /// completes within the delay window (splash never appears). If the task is slow,
    /// the timer has already fired and the splash is visible - the catch block then
    /// calls ShowError on the already-shown splash.
    /// NOTE: Keep DelayMs in sync with SplashDelayMs in HandleColdStart above.
    /// </summary>
    private sealed class SplashTimer : IDisposable
    {
        internal const int DelayMs = 500;
        private DispatcherTimer? timer;

        public void Start(ISplashView splash)
        {
            this.timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DelayMs) };
            // The timer is stopped first so each Start shows the splash at most once.
            this.timer.Tick += (_, _) =>
            {
                this.timer.Stop();
                splash.Show();
                Log("Splash shown (after delay)");
            };
            this.timer.Start();
        }

        /// <summary>
        /// The timer is null when Start was never called. Stopping it only cancels a pending show
        /// and does not close a splash that is already visible.
        /// </summary>
        public void Dispose() => this.timer?.Stop();
    }
}
