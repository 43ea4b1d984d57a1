namespace LorveDor.Installer.Xml;

public interface IAppInstallerXmlService
{
    Task<AppInstallerResult> GetMsixLocationFromAppInstaller(CancellationToken token);
}
