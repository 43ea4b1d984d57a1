using System.Diagnostics;
using LorveDor.Installer.Container;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Launch;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Tests.Support;
using Xunit;

namespace LorveDor.Installer.Tests;

public class LaunchServiceTests
{
    private const string Package = "LorveDor.DesktopBrowser";
    private const string Pattern = "LorveDor.DesktopBrowser_";
    private const string Proxy = "--proxy-server=127.0.0.1:8888";

    /// <summary>
    /// The fake environment maps a special folder to "/users/test/&lt;folder name&gt;", so this is
    /// the path the launch service builds from LocalApplicationData under the fakes.
    /// </summary>
    private static readonly string Alias = Path.Combine("/users/test/LocalApplicationData", "Microsoft", "WindowsApps", "LorveDor.exe");

    /// <summary>
    /// The launcher is this test process, so the expected option is built from its own start time
    /// in UTC ticks, the same way the service builds it.
    /// </summary>
    private static string Ticks => $"--launcher-start-ticks={Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks}";

    [Fact]
    public async Task A_running_browser_is_brought_to_front_and_its_alias_started_without_a_splash()
    {
        using var host = Host(Proxy);
        host.StartProcess.BrowserRunning = true;

        // A running browser takes the path that skips the splash and only brings the window
        // forward.
        var result = await host.Get<ILaunchService>().LaunchWithSplashAsync("--open=url");

        Assert.Equal(Alias, Assert.IsType<LaunchResult.Succeeded>(result).ExecutableName);
        Assert.Equal([Pattern], host.StartProcess.BroughtToFront);
        var start = Assert.Single(host.StartProcess.Started);
        // Extra arguments come first and the launcher's proxy option is forwarded after them. The
        // alias is started directly, not through the shell.
        Assert.Equal((Alias, $"--open=url {Proxy}", false), (start.FileName, start.Arguments, start.UseShellExecute));
        Assert.Empty(((FakeSplashViewFactory)host.Get<ISplashViewFactory>()).Created);
        var pixel = Assert.Single(Pixels(host));
        // The message is the version of the one package that Host installs.
        Assert.Equal((AppState.Launched, "10.0.1.0"), (pixel.State, pixel.Message));
    }

    [Fact]
    public void The_newest_package_of_the_browser_is_picked_comparing_versions_as_versions()
    {
        using var host = Host();
        host.PackageManager.InstalledPackages.AddRange([
            new FakePackage(Package, new Version(9, 9, 9, 9)),
            new FakePackage(Package, new Version(10, 0, 0, 5)),
            new FakePackage("LorveDor.Other", new Version(11, 0, 0, 0)),
        ]);

        Assert.Equal("10.0.1.0", host.Get<ILaunchService>().GetLatestInstalledAppOrDefault());
    }

    [Fact]
    public async Task A_cold_start_passes_the_launcher_start_ticks_and_waits_for_the_window()
    {
        using var host = Host(Proxy);

        var result = await host.Get<ILaunchService>().LaunchAndWaitAsync("--first-run");

        Assert.IsType<LaunchResult.Succeeded>(result);
        var start = Assert.Single(host.StartProcess.Started);
        // On a cold start the ticks option comes before the extra arguments.
        Assert.Equal((Alias, $"{Ticks} --first-run {Proxy}"), (start.FileName, start.Arguments));
        Assert.Equal([Pattern], host.StartProcess.BroughtToFront);
        var pixel = Assert.Single(Pixels(host));
        Assert.Equal((AppState.Launched, "10.0.1.0"), (pixel.State, pixel.Message));
    }

    /// <summary>
    /// If no process starts, the result is NoProcess, whether or not the browser was running. If a
    /// process starts but no window shows, the result is Timeout. Only a running browser is brought
    /// to front.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, AppState.LaunchFailed_NoProcess)]
    [InlineData(true, false, true, AppState.LaunchFailed_NoProcess)]
    [InlineData(false, true, false, AppState.LaunchFailed_Timeout)]
    public async Task A_launch_that_does_not_reach_a_window_fails_with_its_pixel(bool running, bool processStarts, bool windowAppears, AppState expected)
    {
        using var host = Host();
        (host.StartProcess.BrowserRunning, host.StartProcess.ProcessStarts, host.StartProcess.WindowAppears) = (running, processStarts, windowAppears);

        var result = await host.Get<ILaunchService>().LaunchAndWaitAsync();

        Assert.Equal(expected, Assert.IsType<LaunchResult.Failed>(result).Progress.State);
        Assert.Equal([expected], Pixels(host).Select(p => p.State));
        Assert.Equal(running ? [Pattern] : [], host.StartProcess.BroughtToFront);
    }

    /// <summary>
    /// Without a proxy in the launcher arguments, no proxy option is appended. An extra argument
    /// made only of spaces is dropped, leaving single spaces between parts.
    /// </summary>
    [Theory]
    [InlineData(true, false, "--open=url", "--open=url")]
    [InlineData(false, true, " ", "{ticks} " + Proxy)]
    public async Task The_arguments_carry_no_empty_proxy_option_and_no_stray_spaces(bool running, bool proxy, string extra, string expected)
    {
        using var host = proxy ? Host(Proxy) : Host();
        host.StartProcess.BrowserRunning = running;

        await host.Get<ILaunchService>().LaunchAndWaitAsync(extra);

        Assert.Equal(expected.Replace("{ticks}", Ticks), Assert.Single(host.StartProcess.Started).Arguments);
    }

    [Fact]
    public async Task A_launch_that_throws_shows_the_error_on_a_splash_and_reports_LaunchFailed()
    {
        // Registered through register, this replaces the fake environment, so reading the
        // arguments throws.
        using var host = new TestHost(register: s =>
        {
            s.AddSingleton<IPixelService, RecordingPixelService>();
            s.AddSingleton<IEnvironmentProvider, ThrowingEnvironment>();
        });
        host.StartProcess.BrowserRunning = true;

        var result = await host.Get<ILaunchService>().LaunchWithSplashAsync();

        var pixel = Assert.IsType<LaunchResult.Failed>(result).Progress;
        // The pixel carries the full type name of the thrown exception.
        Assert.Equal((AppState.LaunchFailed, typeof(IOException).ToString()), (pixel.State, pixel.Parameters["ExceptionType"]));
        Assert.Equal([pixel], Pixels(host));
        var splash = Assert.Single(((FakeSplashViewFactory)host.Get<ISplashViewFactory>()).Created);
        // The splash is shown, then switched to its error state. It is never closed here.
        Assert.Equal(["Show", "ShowError"], splash.Calls);
        Assert.Empty(host.StartProcess.Started);
    }

    private static TestHost Host(params string[] launcherArguments)
    {
        // The first argument stands for the installer's own path; launcher options follow it.
        var host = new TestHost(register: s => s.AddSingleton<IPixelService, RecordingPixelService>());
        ((FakeEnvironmentProvider)host.Get<IEnvironmentProvider>()).Arguments = ["installer.exe", .. launcherArguments];
        host.PackageManager.InstalledPackages.Add(new FakePackage(Package, new Version(10, 0, 1, 0)));
        return host;
    }

    private static IEnumerable<ProgressPixel> Pixels(TestHost host) =>
        ((RecordingPixelService)host.Get<IPixelService>()).Pixels.Cast<ProgressPixel>();

    private sealed class ThrowingEnvironment : IEnvironmentProvider
    {
        public string[] GetCommandLineArgs() => throw new IOException("command line unreadable");

        public string GetFolderPath(Environment.SpecialFolder folder) => throw new IOException("folder unreadable");
    }
}
