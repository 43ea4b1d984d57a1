using System;
using System.Threading;
using System.Threading.Tasks;
using BITSReference10_2;

namespace LorveDor.Installer.Installer.BITS
{
    public class FileDownloader : IFileDownloader
    {
        public async Task DownloadAsync(string url, string destinationPath, IProgress<uint> progress, CancellationToken cancellationToken)
        {
            // Dispose always runs, cancelling the BITS job unless it has already completed, failed
            // or been cancelled.
            // The job name is fixed, so every download appears under the same BITS job name.
            var bitsJob = Factory.CreateJob("DownloadLorveDor", progress);
            try
            {
                bitsJob.Initialize(url, destinationPath);
                await bitsJob.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Dispose cancels the BITS job if it is still active. An unfinished or failed
                // download therefore does not stay queued.
                bitsJob?.Dispose();
            }
        }

        public void WarmUp()
        {
            // Fire and forget: making the COM manager early shortens the wait on the first real
            // download, and any failure is swallowed.
            _ = Task.Run(() =>
            {
                try
                {
                    return new BackgroundCopyManager10_2Class();
                }
                catch { return null; }
            });
        }
    }
}
