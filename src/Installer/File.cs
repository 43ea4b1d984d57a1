using System.IO;

namespace LorveDor.Installer.Installer;
public class File : IFile
{
    public bool Exists(string path) => System.IO.File.Exists(path);
    public void Delete(string path) => System.IO.File.Delete(path);
    /// <summary>
    /// Returns free space for the whole drive holding the path, so the path must be rooted.
    /// </summary>
    public long GetAvailableFreeSpace(string path)
    {
        var root = Path.GetPathRoot(path);
        var drive = new DriveInfo(root);
        return drive.AvailableFreeSpace;
    }
}
