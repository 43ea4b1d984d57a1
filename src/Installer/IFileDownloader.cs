/*
 * Declares a download from a URL to a path, with uint progress reports and cancellation, plus a
 * separate WarmUp call.
 */
using System;
using System.Threading.Tasks;

namespace LorveDor.Installer.Installer
{
    public interface IFileDownloader
    {
        Task DownloadAsync(string url, string destinationPath, System.IProgress<uint> progress, System.Threading.CancellationToken cancellationToken);
        void WarmUp();
    }
}
