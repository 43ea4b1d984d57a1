/*
 * Forwards existence checks and deletes to System.IO.File, and reads free space on the drive that
 * holds a path.
 */
using System.IO;

namespace LorveDor.Installer.Installer;

public class File : IFile
{
    public bool Exists(string path) => System.IO.File.Exists(path);

    public void Delete(string path) => System.IO.File.Delete(path);

    public long GetAvailableFreeSpace(string path)
    {
        var driveInfo = new DriveInfo(Path.GetPathRoot(path)!);
        return (long)driveInfo.AvailableFreeSpace;
    }
}
