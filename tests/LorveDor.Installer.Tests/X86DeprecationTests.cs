using System.Diagnostics;
using System.Runtime.InteropServices;
using LorveDor.Installer.Config;
using LorveDor.Installer.Container;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Launch;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Tests.Support;
using Xunit;

namespace LorveDor.Installer.Tests;

public class X86DeprecationTests
{
    /// <summary>
    /// Build 19041 is the first refused build, and only on x86. The build just below it and other
    /// architectures pass.
    /// </summary>
    [Theory]
    [InlineData("10.0.19041.0", Architecture.X86, true)]
    [InlineData("10.0.19041.0", Architecture.X64, false)]
    [InlineData("10.0.19041.0", Architecture.Arm64, false)]
    [InlineData("10.0.19040.9999", Architecture.X86, false)]
    public void Only_x86_on_build_19041_or_later_is_refused(string version, Architecture architecture, bool refused)
    {
        // The fake is a singleton, so the cast reaches the same instance the gate reads.
        using var host = Host(s => s.AddSingleton<IOperatingSystemProvider, FakeOperatingSystemProvider>());
        var os = (FakeOperatingSystemProvider)host.Get<IOperatingSystemProvider>();
        (os.Version, os.ReadArchitecture) = (new Version(version), () => architecture);

        Assert.Equal(refused, host.Get<Installer.IX86DeprecationGate>().ShouldRefuseInstall());
        // A normal decision, refused or not, sends no pixel.
        Assert.Empty(Pixels(host));
    }

    [Fact]
    public void A_failing_architecture_check_lets_the_install_go_on_and_is_reported()
    {
        using var host = Host(s => s.AddSingleton<IOperatingSystemProvider, FakeOperatingSystemProvider>());
        ((FakeOperatingSystemProvider)host.Get<IOperatingSystemProvider>()).ReadArchitecture = () => throw new PlatformNotSupportedException();

        // A failure while reading the architecture lets the install go on, and the exception type
        // is reported.
        Assert.False(host.Get<Installer.IX86DeprecationGate>().ShouldRefuseInstall());
        var pixel = Assert.Single(Pixels(host));
        Assert.Equal((AppState.ArchitectureCheckFailed, typeof(PlatformNotSupportedException).ToString()), (pixel.State, pixel.Parameters["ExceptionType"]));
    }

    [Fact]
    public void The_notice_reports_the_unsupported_architecture_and_opens_the_help_page_in_the_shell()
    {
        using var host = Host();

        // Building the view model alone sends UnsupportedArchitecture.
        var viewModel = NewViewModel(host);
        Assert.Equal([AppState.UnsupportedArchitecture], Pixels(host).Select(p => p.State));

        viewModel.OpenHelpPage();

        var start = Assert.Single(host.StartProcess.Started);
        // UseShellExecute is needed for the URL to open in the default handler rather than as an
        // executable.
        Assert.Equal((Constants.X86SupportHelpPageUrl, true), (start.FileName, start.UseShellExecute));
        // Opening the help page sends no extra pixel.
        Assert.Single(Pixels(host));
    }

    [Fact]
    public void A_help_page_that_cannot_be_opened_is_reported_instead_of_thrown()
    {
        using var host = Host(s => s.AddSingleton<IStartProcess, FailingStartProcess>());
        var viewModel = NewViewModel(host);

        // The Win32Exception from Start must not escape. It is reported under
        // UnsupportedArchitecture instead.
        viewModel.OpenHelpPage();

        var pixel = Pixels(host).Last();
        Assert.Equal((AppState.UnsupportedArchitecture, typeof(System.ComponentModel.Win32Exception).ToString()), (pixel.State, pixel.Parameters["ExceptionType"]));
    }

    /// <summary>
    /// Every host records pixels in memory instead of sending them. Callers add their own fakes
    /// after this registration.
    /// </summary>
    private static TestHost Host(Action<IServiceCollection>? register = null) => new(register: s =>
    {
        s.AddSingleton<IPixelService, RecordingPixelService>();
        register?.Invoke(s);
    });

    // As X86DeprecationViewFactory.Create builds it, without the WPF window.
    private static IX86DeprecationViewModel NewViewModel(TestHost host) =>
        new X86DeprecationViewModel(host.Get<IPixelService>(), host.Get<IStartProcess>());

    private static IEnumerable<ProgressPixel> Pixels(TestHost host) =>
        ((RecordingPixelService)host.Get<IPixelService>()).Pixels.Cast<ProgressPixel>();

    /// <summary>
    /// Both Start overloads throw. The other members report nothing found.
    /// </summary>
    private sealed class FailingStartProcess : IStartProcess
    {
        public bool BringWindowToFront(string packageNamePattern) => false;
        public bool IsBrowserAlreadyRunning(string packageNamePattern) => false;
        public bool WaitForBrowserWindow(string packageNamePattern, int timeoutMs) => false;
        public Process? Start(ProcessStartInfo processStartInfo) => throw new System.ComponentModel.Win32Exception(2);
        public Process? Start(string fileName) => throw new System.ComponentModel.Win32Exception(2);
    }
}
