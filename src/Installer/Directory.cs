/*
 * Forwards directory existence and subdirectory listing to System.IO through IDirectory.
 */
using System.IO;

namespace LorveDor.Installer.Installer;

public class Directory : IDirectory
{
    /// <summary>
    /// System.IO is fully qualified because this class's own name, Directory, would shadow
    /// System.IO.Directory.
    /// </summary>
    public bool Exists(string path) => System.IO.Directory.Exists(path);

    public string[] GetDirectories(string path) => System.IO.Directory.GetDirectories(path);
}
