/*
 * Wraps file existence checks, deletion and free-space queries behind an interface.
 */
namespace LorveDor.Installer.Installer
{
    public interface IFile
    {
        bool Exists(string path);
        void Delete(string path);
        long GetAvailableFreeSpace(string path);
    }
}
