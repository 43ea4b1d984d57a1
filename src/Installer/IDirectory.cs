namespace LorveDor.Installer.Installer;

/// <summary>
/// Directory lookups behind an interface, like IRegistry.
/// </summary>
public interface IDirectory
{
    bool Exists(string path);
    string[] GetDirectories(string path);
}
