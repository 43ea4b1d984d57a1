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
            // BITS puts the job in an error state after 20 seconds without progress, which reaches
            // JobError.
            bitsJob.SetNoProgressTimeout(20); // 20 seconds before triggering job error
            // A zero delay means transient errors are retried with no wait.
            bitsJob.SetMinimumRetryDelay(0);
            // Callbacks must be registered before ExecuteAsync calls Resume, or early transfer or
            // error events could be missed.
            this.RegisterListenerFor(bitsJob);
        }

        public async Task ExecuteAsync(CancellationToken token = default)
        {
            using var progressCts = CancellationTokenSource.CreateLinkedTokenSource(token);

            try
            {
                // BITS jobs are created suspended; nothing transfers until Resume is called.
                bitsJob.Resume();
                // Cancellation calls TryCancel, which cancels the BITS job and the completion
                // task, so the await below throws OperationCanceledException.
                using var registration = token.Register(TryCancel);

                // monitor progress in the background. No way to use IProgress outside a background thread
                var progressTask = MonitorProgressAsync(progressCts.Token);
                // A failure the callbacks store (e.g. the COMException from JobError) is rethrown
                // here, so it reaches the caller just as an exception from Resume does.
                await taskCompletionSource.Task.ConfigureAwait(false);
                // Stops polling once the job finishes; the progress loop's own cancellation
                // exception is ignored below.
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
                // set the given exception unless cancellation caused an exception, and rethrow it so
                // that a failed download never reads as a finished one
                taskCompletionSource.TrySetException(e);
                throw;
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
                // Complete must be called to move downloaded data from the temporary file to the
                // destination path; until then the file does not exist. TrySet is used because
                // TryCancel may already have finished the task.
                bitsJob.Complete();
                taskCompletionSource.TrySetResult(true);
            }
            catch (Exception ex)
            {
                taskCompletionSource.TrySetException(ex);
            }
        }

        /// <summary>
        /// Callback, invoked when the job fails.
        /// </summary>
        public void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError error)
        {
            try
            {
                error.GetError(out var context, out var code);
                // The second value from GetError becomes the COMException's HResult, which callers
                // can inspect.
                var comError = new COMException($"Job failed with '{context.ToString()}' context: {code}.", code);
                // A job in error stays in the BITS queue until it is cancelled or completed.
                // The job is cancelled so that BITS drops it and does not keep retrying in the
                // background.
                bitsJob.Cancel();
                taskCompletionSource.TrySetException(comError);
            }
            catch (Exception ex)
            {
                taskCompletionSource.TrySetException(ex);
            }
        }

        /// <summary>
        /// Callback, invoked when job properties have been modified.
        /// </summary>
        public void JobModification(IBackgroundCopyJob pJob, uint dwReserved)
        {
            // NoOp
        }

        private void TryReportProgress()
        {
            try
            {
                bitsJob.GetProgress(out var pVal);
                // The product is taken before dividing so integer division does not truncate to 0,
                // e.g. 5,000,000 of 20,000,000 bytes gives 25. A total of 0 reports 0.
                var percentage = pVal.BytesTotal > 0 ? (pVal.BytesTransferred * 100) / pVal.BytesTotal : 0;

                progress.Report((uint)percentage);
            }
            // Progress polling errors are swallowed so they never fail the download itself.
            catch { /* NoOp */ }
        }

        private void TryCancel()
        {
            try
            {
                bitsJob.GetState(out var jobState);

                // Cancel is skipped for jobs already acknowledged, cancelled or in error, since
                // BITS allows no more work on them.
                if (jobState != BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED
                    && jobState != BG_JOB_STATE.BG_JOB_STATE_CANCELLED // If job was cancelled by callbackError or error we no longer want to interact with it
                    && jobState != BG_JOB_STATE.BG_JOB_STATE_ERROR)
                {
                    bitsJob.Cancel();
                }
            }
            catch { /* NoOp */ }
            finally
            {
                // In case we did not never had an error or complete callback
                // This always runs but is a no-op once the task has completed, so Dispose after
                // success keeps the result.
                taskCompletionSource.TrySetCanceled();
            }
        }

        private async Task MonitorProgressAsync(CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                // Delay throws on cancellation, which ends the loop; the caller ignores that
                // exception.
                await Task.Delay(ProgressMonitoringInterval, cancellation).ConfigureAwait(false);

                TryReportProgress();
            }
        }
    }
}
