using LorveDor.Installer.Config;
using LorveDor.Installer.Container;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Installer.Browsers;
using LorveDor.Installer.Installer.Browsers.Chrome;
using LorveDor.Installer.Installer.Browsers.Edge;
using LorveDor.Installer.Installer.Browsers.Firefox;
using LorveDor.Installer.Installer.Elevation;
using LorveDor.Installer.Installer.Windows;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Tests.Support;
using Microsoft.Win32;
using Xunit;
using static LorveDor.Installer.Installer.Browsers.ExtensionInstallResult;

namespace LorveDor.Installer.Tests;

public class ExtensionTests
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    [Fact]
    public async Task Ticked_checkbox_sideloads_into_each_enabled_installed_browser_lacking_the_extension()
    {
        using var host = Host();
        Registry(host).Set(RegistryHive.LocalMachine, Uninstall + "Google Chrome", "DisplayName", "Google Chrome");
        Registry(host).Set(RegistryHive.LocalMachine, Uninstall + "Microsoft Edge", "DisplayVersion", "120.0");
        AddProfile(host, LocalAppData, @"Google/Chrome/User Data", "Default", "Extensions", Constants.ChromeSearchExtensionId);
        FirefoxRegisteredAt(host);
        host.Configuration.FirefoxExtensionInstallEnabled = false;

        var viewModel = (InstallerViewModel)host.Get<IInstallerViewModel>();
        viewModel.IsExtensionCheckBoxChecked = true;
        await viewModel.StartInstallationAsync();

        Assert.True(viewModel.IsExtensionCheckBoxVisible);
        Assert.Equal(AppState.FindFailed, viewModel.AppState);
        Assert.Contains(InstalledExtensionReporter.ChromeDetectedPixel, Pixels(host).Names);
        Assert.Equal("edge", Pixels(host).Pixels.Single(p => p.Name == "extension_chrome_search_selected").Parameters["targets"]);
        Assert.Contains($@"HKCU\SOFTWARE\Microsoft\Edge\Extensions\{Constants.EdgeExtensionId} update_url={Constants.EdgeUpdateEndpoint}", Writer(host).Writes);
        Assert.DoesNotContain(Writer(host).Writes, w => w.Contains("Chrome"));
        Assert.Empty(host.StartProcess.Started);
        Assert.Equal("installed", OutcomePixel(host)["outcome"]);
    }

    [Fact]
    public void Browsers_are_installed_only_with_a_named_uninstall_entry_or_an_existing_firefox_exe()
    {
        using var host = Host();
        var registry = Registry(host);
        registry.Set(RegistryHive.LocalMachine, Uninstall + "Google Chrome", "DisplayName", "Chromium");
        registry.Set(RegistryHive.CurrentUser, Uninstall + "Microsoft Edge", "DisplayVersion", " ");
        registry.Set(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe", "", @"C:\gone\firefox.exe");
        var chrome = host.Get<IChromeDetectionService>();
        var edge = host.Get<IEdgeDetectionService>();
        var firefox = host.Get<IFirefoxDetectionService>();

        Assert.False(chrome.IsChromeInstalled());
        Assert.False(edge.IsEdgeInstalled());
        Assert.False(firefox.IsFirefoxInstalled());

        registry.Set(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome", "DisplayName", "Google Chrome Beta");
        registry.Set(RegistryHive.LocalMachine, Uninstall + "Microsoft Edge", "DisplayVersion", "120.0.2210.91");
        var exe = FirefoxRegisteredAt(host);

        Assert.True(chrome.IsChromeInstalled());
        Assert.True(edge.IsEdgeInstalled());
        Assert.Equal(exe, firefox.GetExecutablePath());
    }

    [Fact]
    public async Task Reporter_sends_a_pixel_for_each_browser_whose_profile_already_has_the_extension()
    {
        using var host = Host();
        AddProfile(host, LocalAppData, @"Google/Chrome/User Data", "Default", "Extensions", "someotherextensionidaaaaaaaaaaaa");
        AddProfile(host, LocalAppData, @"Microsoft/Edge/User Data", "Profile 2", "Extensions", Constants.ChromeSearchExtensionId);
        AddProfile(host, AppData, @"Mozilla/Firefox/Profiles", "abc.default", "extensions");
        var msixProfile = AddProfile(host, LocalAppData, "Packages/Mozilla.Firefox_n80bbvh6b1yt2/LocalCache/Roaming/Mozilla/Firefox/Profiles", "xyz.default-release", "extensions");
        Files(host).Existing.Add(Path.Combine(msixProfile, "jid1-ZAdIEUB7XOzOJw@jetpack.xpi"));
        var reporter = host.Get<IInstalledExtensionReporter>();

        await reporter.ReportAsync();

        Assert.Equal([InstalledExtensionReporter.EdgeDetectedPixel, InstalledExtensionReporter.FirefoxDetectedPixel], Pixels(host).Names);
        Assert.False(reporter.IsBravovelExtensionInstalledInChrome());
        Assert.True(reporter.IsBravovelExtensionInstalledInEdge());
        Assert.True(reporter.IsBravovelExtensionInstalledInFirefox());
    }

    [Fact]
    public void Denied_machine_writes_for_chrome_and_edge_run_in_one_elevated_batch()
    {
        using var host = Host();
        Writer(host).DeniedScopes.Add(RegistryScope.AllUsers);

        var outcome = host.Get<IExtensionSideloadService>().Install([ExtensionTarget.Chrome, ExtensionTarget.Edge, ExtensionTarget.Firefox]);

        var call = Assert.Single(Executor(host).Calls);
        Assert.StartsWith("cmd.exe /c reg add ", call);
        Assert.Contains($"reg add \"HKLM\\SOFTWARE\\Google\\Chrome\\Extensions\\{Constants.ChromeSearchExtensionId}\" /v \"update_url\" /t REG_SZ /d \"{Constants.ChromeUpdateEndpoint}\" /f & ", call);
        Assert.Contains($"reg add \"HKLM\\SOFTWARE\\Microsoft\\Edge\\Extensions\\{Constants.EdgeExtensionId}\" /v \"update_url\" /t REG_SZ /d \"{Constants.EdgeUpdateEndpoint}\" /f", call);
        Assert.IsType<Succeeded>(outcome.Results[ExtensionTarget.Chrome]);
        Assert.IsType<Succeeded>(outcome.Results[ExtensionTarget.Edge]);
        Assert.Equal(RegistryScope.AllUsers, outcome.EdgeScope);
        Assert.Equal(SkipReason.FirefoxExecutableNotFound, Assert.IsType<Skipped>(outcome.Results[ExtensionTarget.Firefox]).Reason);
        Assert.Empty(Writer(host).Writes);
    }

    [Fact]
    public void Edge_alone_is_written_to_the_current_user_without_a_prompt()
    {
        using var host = Host();
        Writer(host).DeniedScopes.Add(RegistryScope.AllUsers);

        var outcome = host.Get<IExtensionSideloadService>().Install([ExtensionTarget.Edge]);

        Assert.IsType<Succeeded>(outcome.Results[ExtensionTarget.Edge]);
        Assert.Equal(RegistryScope.CurrentUser, outcome.EdgeScope);
        Assert.Contains($@"HKCU\SOFTWARE\Microsoft\Edge\Extensions\{Constants.EdgeExtensionId} update_url={Constants.EdgeUpdateEndpoint}", Writer(host).Writes);
        Assert.Empty(Executor(host).Calls);
    }

    [Fact]
    public void Declined_prompt_is_skipped_and_a_failing_reg_command_fails_with_its_exit_code()
    {
        using var host = Host();
        Writer(host).DeniedScopes.Add(RegistryScope.AllUsers);
        var sideload = host.Get<IExtensionSideloadService>();

        Executor(host).ExitCode = null;
        var declined = sideload.Install([ExtensionTarget.Chrome]).Results[ExtensionTarget.Chrome];
        Executor(host).ExitCode = 5;
        var failed = sideload.Install([ExtensionTarget.Chrome]).Results[ExtensionTarget.Chrome];

        Assert.Equal(SkipReason.UserDeclinedElevation, Assert.IsType<Skipped>(declined).Reason);
        Assert.Equal(5, Assert.IsType<Failed>(failed).ErrorCode);
        Assert.Equal(2, Executor(host).Calls.Count);
        Assert.Equal(Executor(host).Calls[0], Executor(host).Calls[1]);
    }

    [Fact]
    public void Invalid_extension_id_fails_without_writing_or_prompting()
    {
        using var host = Host();
        Writer(host).DeniedScopes.Add(RegistryScope.AllUsers);
        host.Configuration.ChromeSearchExtensionId = Constants.ChromeSearchExtensionId.ToUpperInvariant();

        var result = host.Get<IExtensionSideloadService>().Install([ExtensionTarget.Chrome]).Results[ExtensionTarget.Chrome];

        Assert.Equal("Invalid extension ID format", Assert.IsType<Failed>(result).ErrorMessage);
        Assert.Empty(Writer(host).Writes);
        Assert.Empty(Executor(host).Calls);
    }

    [Fact]
    public void Firefox_is_opened_on_the_addon_url()
    {
        using var host = Host();
        var exe = FirefoxRegisteredAt(host);

        var result = host.Get<IExtensionSideloadService>().Install([ExtensionTarget.Firefox]).Results[ExtensionTarget.Firefox];

        Assert.IsType<Succeeded>(result);
        var started = Assert.Single(host.StartProcess.Started);
        Assert.Equal(exe, started.FileName);
        Assert.Equal($"\"{Constants.FirefoxAddonInstallUrl}\"", started.Arguments);
        Assert.False(started.UseShellExecute);
    }

    [Theory]
    [InlineData("caoacbimdbbljakfhgikoodekdnlcgp", false, "failed", "RegistryWriteFailed")]
    [InlineData(Constants.EdgeExtensionId, true, "skipped", "UserDeclinedElevation")]
    public async Task Outcome_pixel_names_the_browser_outcome_reason_and_hive(string edgeId, bool declined, string outcome, string reason)
    {
        using var host = Host();
        Registry(host).Set(RegistryHive.CurrentUser, Uninstall + "Microsoft Edge", "DisplayVersion", "120.0");
        host.Configuration.EdgeExtensionId = edgeId;
        if (declined)
        {
            Writer(host).DeniedScopes.Add(RegistryScope.CurrentUser);
            Executor(host).ExitCode = null;
        }

        var viewModel = (InstallerViewModel)host.Get<IInstallerViewModel>();
        viewModel.IsExtensionCheckBoxChecked = true;
        await viewModel.StartInstallationAsync();

        var pixel = OutcomePixel(host);
        Assert.Equal(outcome, pixel["outcome"]);
        Assert.Equal(reason, pixel["reason"]);
        Assert.Equal(declined, Executor(host).Calls.Count == 1);
    }

    private static TestHost Host() => new(register: s => s
        .AddSingleton<IRegistry, FakeRegistry>()
        .AddSingleton<IDirectory, FakeDirectory>()
        .AddSingleton<IFile, FakeFile>()
        .AddSingleton<IPixelService, RecordingPixelService>());

    private static FakeRegistry Registry(TestHost host) => (FakeRegistry)host.Get<IRegistry>();

    private static FakeRegistryWriter Writer(TestHost host) => (FakeRegistryWriter)host.Get<IRegistryWriter>();

    private static FakeElevatedProcessExecutor Executor(TestHost host) => (FakeElevatedProcessExecutor)host.Get<IElevatedProcessExecutor>();

    private static FakeFile Files(TestHost host) => (FakeFile)host.Get<IFile>();

    private static RecordingPixelService Pixels(TestHost host) => (RecordingPixelService)host.Get<IPixelService>();

    /// <summary>The single extension_sideload_outcome pixel, which must name Edge in HKCU.</summary>
    private static IReadOnlyDictionary<string, string> OutcomePixel(TestHost host)
    {
        var parameters = Pixels(host).Pixels.Single(p => p.Name == InstallerViewModel.SideloadOutcomePixel).Parameters;
        Assert.Equal("edge", parameters["browser"]);
        Assert.Equal("hkcu", parameters["hive"]);
        return parameters;
    }

    /// <summary>Adds root/relative/profile/sub... as folders, each with its parent; returns the deepest.</summary>
    private static string AddProfile(TestHost host, string root, string relative, string profile, params string[] sub)
    {
        var directory = (FakeDirectory)host.Get<IDirectory>();
        var path = root;
        foreach (var part in relative.Split('/').Append(profile).Concat(sub))
        {
            directory.Existing.Add(path);
            path = Path.Combine(path, part);
        }

        directory.Existing.Add(path);
        return path;
    }

    /// <summary>Registers firefox.exe under HKCU StartMenuInternet and makes the file exist.</summary>
    private static string FirefoxRegisteredAt(TestHost host)
    {
        const string exe = @"C:\Program Files\Mozilla Firefox\firefox.exe";
        Registry(host).Set(RegistryHive.CurrentUser, @"SOFTWARE\Clients\StartMenuInternet\FIREFOX.EXE\shell\open\command", "", $"\"{exe}\" -osint -url \"%1\"");
        Files(host).Existing.Add(exe);
        return exe;
    }
}
