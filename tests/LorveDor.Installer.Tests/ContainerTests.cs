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
}
