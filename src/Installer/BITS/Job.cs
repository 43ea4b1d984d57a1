using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BITSReference10_2;

namespace LorveDor.Installer.Installer.BITS
{
    /// <summary>
    /// BITS calls JobTransferred and JobError on this object, and both complete
    /// taskCompletionSource, which ExecuteAsync awaits.
    /// </summary>
    public class Job : IBackgroundJob, IBackgroundCopyCallback
    {
        private static readonly TimeSpan ProgressMonitoringInterval = TimeSpan.FromMilliseconds(200);

        private readonly string name;
        private readonly GUID jobId;
        private readonly IBackgroundCopyJob bitsJob;
        private readonly BackgroundCopyManager10_2Class manager;
        private readonly IProgress<uint> progress;
        private readonly TaskCompletionSource<bool> taskCompletionSource = new();

        public Job(string name, GUID jobId, IBackgroundCopyJob bitsJob, BackgroundCopyManager10_2Class manager, IProgress<uint> progress)
        {
            this.name = name;
            this.jobId = jobId;
            this.bitsJob = bitsJob;
            this.manager = manager;
            this.progress = progress;
        }

        public void Initialize(string remoteUrl, string localPath)
        {
            bitsJob.AddFile(remoteUrl, localPath);
            bitsJob.DisablePeerCaching();
            bitsJob.SetPriority(BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND);
            bitsJob.SetDownloadCost(Costs.TRANSFER_ALWAYS); // we're an installer thus the user has explicitly pressed continue, we override any potential TRANSPORT_USER_* cost type
            // The value is in seconds. If no progress is made for 20 seconds, BITS moves the job
            // to the error state and JobError fires.
            bitsJob.SetNoProgressTimeout(20);
            bitsJob.SetMinimumRetryDelay(0); // retry as soon as we can to avoid a timeout

            // The listener is registered before ExecuteAsync calls Resume, so a completion or
            // error callback cannot be missed.
            this.RegisterListenerFor(bitsJob);
        }

        public async Task ExecuteAsync(CancellationToken token = default)
        {
            using var progressCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                // BITS jobs are created suspended; nothing transfers until Resume is called.
                bitsJob.Resume();

                // wire the cancellation token
                token.Register(TryCancel);

                // monitor progress in the background. No way to use IProgress outside a background thread
                var progressTask = MonitorProgressAsync(progressCts.Token);

                // wait for async completion of the job
                await taskCompletionSource.Task.ConfigureAwait(false);

                // stop monitoring progress
                progressCts.Cancel();

                // Cancelling progressCts makes Task.Delay throw inside the monitor; that expected
                // exception is discarded here.
                await progressTask.IgnoreExceptionsAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // rethrow the cancelled exception to draw a distinction from errors while
                // completing the job
                throw;
            }
            catch (Exception e)
            {
                // set the given exception unless cancellation caused an exception
                taskCompletionSource.TrySetException(e);
            }
            finally
            {
                // cancel the progress if still ongoing
                progressCts.Cancel();
            }
        }

        public void Dispose()
        {
            TryCancel();
        }

        /// <summary>
        /// Callback, invoked when the job is completed successfully.
        /// </summary>
        public void JobTransferred(IBackgroundCopyJob pJob)
        {
            try
            {
                // Complete is what makes BITS hand the downloaded file over to localPath; until
                // then it is not usable. TrySet is used because TryCancel may already have
                // finished the task.
                bitsJob.Complete();
                taskCompletionSource.TrySetResult(true);
            }
            catch (Exception e)
            {
                taskCompletionSource.TrySetException(e);
            }
        }

        /// <summary>
        /// Callback, invoked when the job fails.
        /// </summary>
        public void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError error)
        {
            try
            {
                error.GetError(out var bitsError, out var contextValue);
                // The second value from GetError becomes the COMException's HResult, which callers
                // can inspect.
                var exception = new COMException($"Job failed with '{bitsError}' context: {contextValue}.", contextValue);

                // A job in error stays in the BITS queue until it is cancelled or completed.
                bitsJob.Cancel();
                taskCompletionSource.TrySetException(exception);
            }
            catch (Exception e)
            {
                taskCompletionSource.TrySetException(e);
            }
        }

        /// <summary>
        /// Callback, invoked when job properties have been modified.
        /// </summary>
        public void JobModification(IBackgroundCopyJob pJob, uint dwReserved) { }

        private void TryReportProgress()
        {
            try
            {
                bitsJob.GetProgress(out var progressData);

                // The product is taken before dividing so integer division does not truncate to 0,
                // e.g. 5,000,000 of 20,000,000 bytes gives 25. A total of 0 reports 0.
                var percentageDownloaded = progressData.BytesTotal <= 0 ? 0 : (progressData.BytesTransferred * 100) / progressData.BytesTotal;

                // Progress polling errors are swallowed so they never fail the download itself.
                progress.Report((uint)percentageDownloaded);
            }
            catch
            {
                // ignore errors
            }
        }

        private void TryCancel()
        {
            try
            {
                bitsJob.GetState(out var state);
                // The job is cancelled only when it is not already acknowledged, cancelled or in
                // error.
                if (state != BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED
                    && state != BG_JOB_STATE.BG_JOB_STATE_CANCELLED
                    && state != BG_JOB_STATE.BG_JOB_STATE_ERROR)
                {
                    bitsJob.Cancel();
                }
            }
            catch
            {
                // ignore errors
            }
            // This always runs but is a no-op once the task has completed, so Dispose after
            // success keeps the result.
            taskCompletionSource.TrySetCanceled();
        }

        private async Task MonitorProgressAsync(CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                // The first report comes 200 ms after start. Cancellation ends the loop by
                // throwing from Delay.
                await Task.Delay(ProgressMonitoringInterval, cancellation).ConfigureAwait(false);

                TryReportProgress();
            }
        }
    }
}
