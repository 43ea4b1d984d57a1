using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BITSReference10_2;

namespace LorveDor.Installer.Installer.BITS
{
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
            bitsJob.SetDownloadCost(Costs.TRANSFER_ALWAYS);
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
                bitsJob.Resume();
                // Cancellation calls TryCancel, which cancels the BITS job and the completion
                // task, so the await below throws OperationCanceledException.
                token.Register(TryCancel);

                var progressTask = MonitorProgressAsync(progressCts.Token);
                await taskCompletionSource.Task.ConfigureAwait(false);
                // Stops polling once the job finishes; the progress loop's own cancellation
                // exception is ignored below.
                progressCts.Cancel();

                await progressTask.IgnoreExceptionsAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Errors from Resume or the callbacks are stored in the completion source and not
                // rethrown from this method.
                taskCompletionSource.TrySetException(ex);
            }
            finally
            {
                progressCts.Cancel();
            }
        }

        public void Dispose()
        {
            TryCancel();
        }

        public void JobTransferred(IBackgroundCopyJob pJob)
        {
            try
            {
                // Complete must be called to move downloaded data from the temporary file to the
                // destination path; until then the file does not exist.
                bitsJob.Complete();
                taskCompletionSource.TrySetResult(true);
            }
            catch (Exception ex)
            {
                taskCompletionSource.TrySetException(ex);
            }
        }

        public void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError error)
        {
            try
            {
                error.GetError(out var context, out var code);
                var comError = new COMException($"Job failed with '{context.ToString()}' context: {code}.", code);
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

        public void JobModification(IBackgroundCopyJob pJob, uint dwReserved)
        {
            // NoOp
        }

        private void TryReportProgress()
        {
            try
            {
                bitsJob.GetProgress(out var pVal);
                // Integer division truncates, e.g. 512 of 2048 bytes gives 25; an unknown total of
                // 0 reports 0.
                var percentage = pVal.BytesTotal > 0 ? (pVal.BytesTransferred * 100) / pVal.BytesTotal : 0;

                progress.Report((uint)percentage);
            }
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
