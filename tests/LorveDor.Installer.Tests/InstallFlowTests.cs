using System.Runtime.InteropServices;
using LorveDor.Installer.Config;
using LorveDor.Installer.Container;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Tests.Support;
using Xunit;

namespace LorveDor.Installer.Tests;

public class InstallFlowTests
{
    private static readonly byte[] Msix = Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray();

    private static readonly string MsixPath = $"/browser_{RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()}.msix";

    [Fact]
    public async Task Install_from_the_appinstaller_file_ends_installed_and_launches_the_browser()
    {
        using var host = NewHost();
        var viewModel = host.Get<IInstallerViewModel>();
        var closed = false;
        var launchFailed = false;
        viewModel.CloseRequested += (_, _) => closed = true;
        viewModel.OnLaunchFailed = () => launchFailed = true;

        await viewModel.StartInstallationAsync();

        Assert.Equal([host.Configuration.AppInstallerLocation], host.PackageManager.AppInstallerFileCalls);
        Assert.Null(viewModel.ErrorCode);
        Assert.False(launchFailed);
        Assert.True(closed);
        Assert.Contains("--set-launch-on-startup=true", Assert.Single(host.StartProcess.Started).Arguments);
        await SentAsync(host, "Installed", "Launched");
    }

    [Fact]
    public async Task Flagged_manifest_downloads_the_platform_msix_and_installs_it_directly()
    {
        using var host = NewHost("?bits=enabled");

        await InstallAsync(host);

        Assert.Equal("bytes=0-2", Assert.Single(host.Server.RequestsTo(MsixPath), r => r.Headers.ContainsKey("range")).Headers["range"]);
        Assert.Single(host.Server.RequestsTo(MsixPath), r => !r.Headers.ContainsKey("range"));
        Assert.Equal(Path.Combine(Path.GetTempPath(), "LorveDor.msix"), Assert.Single(host.PackageManager.PackageCalls).LocalPath);
        Assert.Equal(
            $"LorveDor.DesktopBrowser_ya2fgkz3nks94 {host.Server.BaseUri}{Constants.DefaultAppInstallerName}?bits=enabled",
            Assert.Single(host.PackageManager.AppInstallerUris));
        Assert.Empty(host.PackageManager.AppInstallerFileCalls);
        Assert.Contains("DirectInstall=Installed", (await SentAsync(host, "DirectInstallCompleted", "Installed"))["Installed"]);
    }

    [Theory]
    [InlineData("", true, long.MaxValue, 0)] // no flag: no probe at all
    [InlineData("?bits=enabled", false, long.MaxValue, 1)] // size unknown: 200 without Content-Range
    [InlineData("?bits=enabled", true, 1000L, 1)] // too little free disk space
    public async Task Skipped_direct_install_falls_back_to_the_appinstaller_file(string query, bool ranges, long freeSpace, int probes)
    {
        using var host = NewHost(query, ranges, s => s.AddSingleton<IFile, FakeFile>());
        ((FakeFile)host.Get<IFile>()).FreeSpace = freeSpace;

        await InstallAsync(host);

        Assert.Equal(probes, host.Server.RequestsTo(MsixPath).Count());
        Assert.Empty(host.PackageManager.PackageCalls);
        Assert.Equal([host.Configuration.AppInstallerLocation], host.PackageManager.AppInstallerFileCalls);
        Assert.Contains("DirectInstall=Skipped", (await SentAsync(host, "Installed"))["Installed"]);
    }

    [Fact]
    public async Task A_failed_BITS_download_fails_the_direct_install_and_falls_back_to_the_appinstaller_file()
    {
        using var host = NewHost("?bits=enabled", downloads: false);

        await InstallAsync(host);

        Assert.Empty(host.PackageManager.PackageCalls);
        Assert.Equal([host.Configuration.AppInstallerLocation], host.PackageManager.AppInstallerFileCalls);
        Assert.Contains("DirectInstall=Failed", (await SentAsync(host, "DirectInstallFailed", "Installed"))["Installed"]);
    }

    [Fact]
    public async Task The_range_probe_reads_a_reply_without_Content_Range_as_an_unknown_size()
    {
        using var host = NewHost(ranges: false);

        Assert.Equal(-1, await host.Get<IRangeHttpClient>().GetTotalLengthAsync(new Uri(host.Server.BaseUri, MsixPath).ToString()));
    }

    [Fact]
    public async Task A_configured_override_bundle_is_installed_in_place_of_the_manifest_bundle()
    {
        using var host = NewHost();
        host.Configuration.MsixOverrideUrl = $"{host.Server.BaseUri}override.msixbundle";

        await host.Get<IMsixInstallerService>().InstallPackageAsync(host.Configuration.AppInstallerLocation.ToString(), $"{host.Server.BaseUri}browser.msixbundle", default);

        Assert.Equal([new Uri(host.Configuration.MsixOverrideUrl)], host.PackageManager.PackageCalls);
        Assert.Empty(host.PackageManager.AppInstallerFileCalls);
    }

    [Theory]
    [InlineData(0x80073CF0u, 2, AppState.Installed, null)]
    [InlineData(0x80070005u, 1, AppState.InstallFailed, unchecked((int)0x80070005))]
    public async Task AppInstaller_file_install_is_retried_only_on_a_retriable_hresult(uint hresult, int calls, AppState state, int? errorCode)
    {
        using var host = NewHost();
        host.PackageManager.AppInstallerResults.Enqueue(FakeDeploymentResult.Failure(unchecked((int)hresult)));

        var viewModel = await InstallAsync(host);

        Assert.Equal(calls, host.PackageManager.AppInstallerFileCalls.Count);
        Assert.Equal(errorCode, viewModel.ErrorCode);
        await SentAsync(host, state.ToString());
    }

    [Fact]
    public async Task Closing_the_window_during_the_install_cancels_it()
    {
        using var host = NewHost();
        host.PackageManager.HangUntilCancelled = true;
        var viewModel = host.Get<IInstallerViewModel>();
        viewModel.OnLaunchFailed = () => { };
        var install = viewModel.StartInstallationAsync();
        await host.PackageManager.Started.Task.WaitAsync(TimeSpan.FromSeconds(10));

        await viewModel.OnCloseConfirmedAsync();
        await install.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(AppState.Cancelled, viewModel.AppState);
        Assert.Empty(host.StartProcess.Started);
        await SentAsync(host, "Cancelled");
    }

    [Fact]
    public async Task A_manifest_that_cannot_be_fetched_ends_in_FindFailed_without_installing()
    {
        using var host = new TestHost();

        var viewModel = await InstallAsync(host);

        Assert.Equal(AppState.FindFailed, viewModel.AppState);
        Assert.Empty(host.PackageManager.AppInstallerFileCalls);
        Assert.Empty(host.PackageManager.PackageCalls);
        Assert.Empty(host.StartProcess.Started);
    }

    [Fact]
    public async Task An_installed_browser_skips_the_install_and_launches_it()
    {
        using var host = NewHost();
        host.PackageManager.InstalledPackages.Add(new FakePackage(Constants.DirectDownloadAppPackageName, new Version(1, 2, 3, 0)));

        await InstallAsync(host);

        Assert.Empty(host.PackageManager.AppInstallerFileCalls);
        Assert.Empty(host.PackageManager.PackageCalls);
        Assert.Single(host.StartProcess.Started);
        await SentAsync(host, "InstallFound", "InstallSkipped");
    }

    /// <summary>
    /// Serves the manifest (its own Uri carrying the query), the platform .msix (with or without
    /// range support; without downloads its whole-file GET answers 404) and answers every other
    /// request, the pixels among them, with 200.
    /// </summary>
    private static TestHost NewHost(string query = "", bool ranges = true, Action<IServiceCollection>? register = null, bool downloads = true)
    {
        TestHost? host = null;
        host = new TestHost(
            r => r.Path == "/" + Constants.DefaultAppInstallerName ? LocalResponse.Text(host!.Manifest(query))
                : r.Path == MsixPath && !downloads && !r.Headers.ContainsKey("range") ? LocalResponse.Text("", 404)
                : r.Path == MsixPath ? (ranges ? LocalResponse.File(Msix, r) : new LocalResponse(200, Msix))
                : LocalResponse.Text(""),
            register);
        return host;
    }

    /// <summary>
    /// Runs one install; the launch-failed callback selects the launch without the WPF splash.
    /// </summary>
    private static async Task<IInstallerViewModel> InstallAsync(TestHost host)
    {
        var viewModel = host.Get<IInstallerViewModel>();
        viewModel.OnLaunchFailed = () => { };
        await viewModel.StartInstallationAsync();
        return viewModel;
    }

    /// <summary>
    /// Waits for the count pixels (sent fire-and-forget) and returns the query of each by name.
    /// </summary>
    private static async Task<Dictionary<string, string>> SentAsync(TestHost host, params string[] names)
    {
        for (var i = 0; i < 100 && !names.All(host.CountPixels.Contains); i++)
        {
            await Task.Delay(100);
        }

        Assert.Subset(host.CountPixels.ToHashSet(), names.ToHashSet());
        return names.ToDictionary(n => n, n => host.Server.RequestsTo($"/t/win_installer_{n}_c").First().Query);
    }
}
