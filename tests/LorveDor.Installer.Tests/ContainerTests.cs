using LorveDor.Installer.Container;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Tests.Support;
using Xunit;

namespace LorveDor.Installer.Tests;

public class ContainerTests
{
    [Fact]
    public void Module_creates_the_install_window_view_model_and_its_services()
    {
        using var host = new TestHost();

        var viewModel = host.Get<IInstallerViewModel>();

        Assert.IsType<InstallerViewModel>(viewModel);
        Assert.IsType<PixelService>(viewModel.PixelService);
        Assert.IsType<MsixInstallerService>(host.Get<IMsixInstallerService>());
        Assert.Same(viewModel, host.Get<IInstallerViewModel>());
    }

    [Fact]
    public void A_later_registration_wins_over_Module()
    {
        using var host = new TestHost();

        Assert.IsType<FakePackageManager>(host.Get<IPackageManager>());
    }

    [Fact]
    public void A_dependency_that_nothing_registers_fails_resolution()
    {
        using var host = new TestHost();

        // Module registers WindowsRegistryKey, whose constructor needs an unregistered RegistryKey.
        var error = Assert.Throws<InvalidOperationException>(() => host.Get<Installer.Windows.IRegistryKey>());
        Assert.Contains("RegistryKey", error.Message);
        Assert.Throws<InvalidOperationException>(() => host.Get<IDisposable>());
    }
}
