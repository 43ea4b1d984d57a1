using System.Threading.Tasks;
using System;
using LorveDor.Installer.Config;
using BITSReference10_2;
using System.Threading;

namespace LorveDor.Installer.Installer.BITS
{
    public class FileDownloader : IFileDownloader
    {
        public async Task DownloadAsync(string url, string destinationPath, IProgress<uint> progress, CancellationToken cancellationToken)
        {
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
            // This creates one manager on a pool thread ahead of the first download. Failures
            // return null and are discarded, so WarmUp never throws.
            Task.Run(() =>
                     {
                         try
                         {
                             return new BackgroundCopyManager10_2Class();
                         }
                         catch
                         {
                             return null;
                         }
                     });
        }
    }
}
