using System.Net.Http;
using LorveDor.Installer.Config;
using LorveDor.Installer.Container;
using LorveDor.Installer.Experiment;
using LorveDor.Installer.Http;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Installer.Browsers;
using LorveDor.Installer.Installer.Elevation;
using LorveDor.Installer.Launch;

namespace LorveDor.Installer.Tests.Support;

/// <summary>
/// The installer's settings with its endpoints pointed at the test's local server.
/// </summary>
public sealed class TestConfiguration : IAppConfiguration
{
    /// <summary>
    /// These defaults are replaced in TestHost's constructor with addresses on the local server.
    /// </summary>
    public Uri AppInstallerLocation { get; set; } = new(Constants.DefaultAppInstallerLocation);
    public string MsixOverrideUrl { get; set; } = Constants.MsixOverrideUrl;
    public HttpClientHandler HttpClientHandler { get; } = HttpClientFactory.Create();
    public string ProductVersion => "1.2.3.4";
    public Uri PixelEndpoint { get; set; } = new(Constants.PixelEndpoint);
    /// <summary>
    /// ButtonlessInstall is on unless a test clears the list.
    /// </summary>
    public IReadOnlyCollection<ExperimentName> EnabledExperiments { get; set; } = [ExperimentName.ButtonlessInstall];
    public string Channel { get; set; } = Constants.Channel;
    public bool ChromeExtensionInstallEnabled { get; set; } = Constants.ChromeExtensionInstallEnabled;
    public bool EdgeExtensionInstallEnabled { get; set; } = Constants.EdgeExtensionInstallEnabled;
    public bool FirefoxExtensionInstallEnabled { get; set; } = Constants.FirefoxExtensionInstallEnabled;
    public string ChromeSearchExtensionId { get; set; } = Constants.ChromeSearchExtensionId;
    public string ChromeUpdateEndpoint { get; set; } = Constants.ChromeUpdateEndpoint;
    public string EdgeExtensionId { get; set; } = Constants.EdgeExtensionId;
    public string EdgeUpdateEndpoint { get; set; } = Constants.EdgeUpdateEndpoint;
    public string FirefoxAddonInstallUrl { get; set; } = Constants.FirefoxAddonInstallUrl;
}

/// <summary>
/// The program's own container (Module.ConfigureServices) with the Windows-only services
/// replaced by fakes, and the configuration pointed at a local server. Later registrations win.
/// </summary>
public sealed class TestHost : IDisposable
{
    private readonly IServiceProvider provider;

    public TestHost(Func<LocalRequest, LocalResponse?>? serve = null, Action<IServiceCollection>? register = null)
    {
        // With no handler given, every request gets an empty 404.
        Server = new LocalServer(serve ?? (_ => LocalResponse.Text("", 404)));
        // The program's registrations come first. Each AddSingleton below is registered later, so
        // it is the one resolved for that service type.
        var services = new ServiceCollection().ConfigureServices();
        services.AddSingleton<IAppConfiguration, TestConfiguration>();
        services.AddSingleton<IPackageManager, FakePackageManager>();
        services.AddSingleton<IStartProcess, FakeStartProcess>();
        services.AddSingleton<IEnvironmentProvider, FakeEnvironmentProvider>();
        services.AddSingleton<ISplashViewFactory, FakeSplashViewFactory>();
        services.AddSingleton<IRegistryWriter, FakeRegistryWriter>();
        services.AddSingleton<IElevatedProcessExecutor, FakeElevatedProcessExecutor>();
        // Runs after the fakes, so a test's registrations replace them too.
        register?.Invoke(services);
        provider = services.BuildServiceProvider();

        // The configuration is a singleton, so these changes reach every service that uses it. The
        // cast requires TestConfiguration to remain registered.
        Configuration = (TestConfiguration)Get<IAppConfiguration>();
        Configuration.AppInstallerLocation = new Uri(Server.BaseUri, Constants.DefaultAppInstallerName);
        Configuration.PixelEndpoint = Server.BaseUri;
    }

    public LocalServer Server { get; }

    public TestConfiguration Configuration { get; }

    /// <summary>
    /// These casts throw if a test has replaced the fake.
    /// </summary>
    public FakePackageManager PackageManager => (FakePackageManager)Get<IPackageManager>();

    public FakeStartProcess StartProcess => (FakeStartProcess)Get<IStartProcess>();

    public T Get<T>() where T : class => provider.GetRequiredService<T>();

    /// <summary>
    /// The pixel names the real PixelService sent to the server, e.g. "Installed" for
    /// /t/win_installer_Installed_c.
    /// </summary>
    public IEnumerable<string> CountPixels => Server.Requests
        .Where(r => r.Path.StartsWith("/t/win_installer_") && r.Path.EndsWith("_c"))
        .Select(r => r.Path["/t/win_installer_".Length..^2]);

    /// <summary>
    /// An AppInstaller manifest whose own Uri (and so the direct-install flag) and bundle point
    /// at this server.
    /// </summary>
    public string Manifest(string query = "") =>
        $"""
        <AppInstaller xmlns="http://schemas.microsoft.com/appx/appinstaller/2017/2" Uri="{Server.BaseUri}{Constants.DefaultAppInstallerName}{query}" Version="1.2.3.0">
          <MainBundle Name="{Constants.DirectDownloadAppPackageName}" Publisher="CN=Test" Version="1.2.3.0" Uri="{Server.BaseUri}browser.msixbundle" />
        </AppInstaller>
        """;

    /// <summary>
    /// Only the server is stopped; the service provider is not disposed.
    /// </summary>
    public void Dispose() => Server.Dispose();
}
