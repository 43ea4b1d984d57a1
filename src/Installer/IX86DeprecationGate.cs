namespace LorveDor.Installer.Installer;

public interface IX86DeprecationGate
{
    /// <summary>
    /// True means this machine must not be installed on.
    /// </summary>
    bool ShouldRefuseInstall();
}
