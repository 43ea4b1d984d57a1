// Stand-in for the Windows BITS interop, written from the project's calls in src/Installer/BITS:
// a job that downloads its file over HTTP into a temporary file next to the destination.

namespace BITSReference10_2;

internal sealed class DownloadJob : IBackgroundCopyJob5
{
    private const uint NotifyTransferred = 0x1;
    private const uint NotifyError = 0x2;

    // HRESULTs handed to JobError: HTTP status (0x80190000 | status), cannot connect, timed out.
    private const int HttpStatusError = unchecked((int)0x80190000);
    private const int CannotConnect = unchecked((int)0x80072EFD);
    private const int TimedOut = unchecked((int)0x80072EE2);

    private readonly object gate = new();
    private BG_JOB_STATE state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
    private Uri? remote;
    private string? localPath;
    private string? tempPath;
    private ulong bytesTotal;
    private ulong bytesTransferred;
    private TimeSpan noProgressTimeout = Timeout.InfiniteTimeSpan;
    private IBackgroundCopyCallback? callback;
    private uint notifyFlags;
    private CancellationTokenSource? transferCancellation;
    private Task<CopyError?>? transfer;

    public void AddFile(string remoteUrl, string localName)
    {
        var fullPath = Path.GetFullPath(localName);
        lock (gate)
        {
            remote = new Uri(remoteUrl, UriKind.Absolute);
            localPath = fullPath;
            tempPath = Path.Combine(Path.GetDirectoryName(fullPath)!, $"~{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        }
    }

    public void SetPriority(BG_JOB_PRIORITY priority) { }

    public void SetNoProgressTimeout(uint seconds)
    {
        lock (gate) noProgressTimeout = TimeSpan.FromSeconds(seconds);
    }

    public void SetMinimumRetryDelay(uint seconds) { }

    public void SetPeerCachingFlags(uint flags) { }

    public void SetProperty(BITS_JOB_PROPERTY_ID id, BITS_JOB_PROPERTY_VALUE value) { }

    public void SetNotifyInterface(IBackgroundCopyCallback? callback)
    {
        lock (gate) this.callback = callback;
    }

    public void SetNotifyFlags(uint flags)
    {
        lock (gate) notifyFlags = flags;
    }

    public void GetProgress(out BG_JOB_PROGRESS progress)
    {
        lock (gate) progress = new BG_JOB_PROGRESS { BytesTotal = bytesTotal, BytesTransferred = bytesTransferred };
    }

    public void GetState(out BG_JOB_STATE state)
    {
        lock (gate) state = this.state;
    }

    public void Resume()
    {
        lock (gate)
        {
            state = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
            var cancellation = transferCancellation = new CancellationTokenSource();
            var (source, temp, timeout) = (remote!, tempPath!, noProgressTimeout);
            transfer = Task.Run(() => TransferAsync(source, temp, timeout, cancellation.Token));
            _ = NotifyWhenDoneAsync(transfer);
        }
    }

    public void Complete()
    {
        lock (gate)
        {
            File.Move(tempPath!, localPath!, overwrite: true);
            state = BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED;
        }
    }

    public void Cancel()
    {
        CancellationTokenSource? cancellation;
        Task? running;
        string? temp;
        lock (gate)
        {
            state = BG_JOB_STATE.BG_JOB_STATE_CANCELLED;
            (cancellation, running, temp) = (transferCancellation, transfer, tempPath);
        }

        // The transfer never throws; waiting lets it close the temporary file before it is deleted.
        cancellation?.Cancel();
        running?.Wait();
        if (temp is not null && File.Exists(temp))
        {
            File.Delete(temp);
        }
    }

    private async Task<CopyError?> TransferAsync(Uri source, string temp, TimeSpan timeout, CancellationToken cancel)
    {
        // Fires when no byte arrives within the timeout; every received block re-arms it.
        using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        stalled.CancelAfter(timeout);
        var context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT;
        try
        {
            using var client = CreateClient();
            using var response = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, stalled.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new CopyError(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE, HttpStatusError | (int)response.StatusCode);
            }

            lock (gate)
            {
                bytesTotal = (ulong?)response.Content.Headers.ContentLength ?? 0;
                if (state == BG_JOB_STATE.BG_JOB_STATE_QUEUED) state = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING;
            }

            await using var body = await response.Content.ReadAsStreamAsync(stalled.Token).ConfigureAwait(false);
            context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE;
            await using var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            var buffer = new byte[81920];
            while (true)
            {
                context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT;
                var read = await body.ReadAsync(buffer, stalled.Token).ConfigureAwait(false);
                context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE;
                if (read == 0)
                {
                    return null;
                }

                stalled.CancelAfter(timeout);
                await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                lock (gate) bytesTransferred += (ulong)read;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancel decides the outcome when it was asked for; otherwise the no-progress timeout fired.
            return cancel.IsCancellationRequested ? null : new CopyError(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT, TimedOut);
        }
        catch (Exception e)
        {
            return new CopyError(context, context == BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE ? e.HResult : CannotConnect);
        }
    }

    private async Task NotifyWhenDoneAsync(Task<CopyError?> running)
    {
        var error = await running.ConfigureAwait(false);
        IBackgroundCopyCallback? target;
        lock (gate)
        {
            if (state == BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
            {
                return;
            }

            state = error is null ? BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED : BG_JOB_STATE.BG_JOB_STATE_ERROR;
            target = (notifyFlags & (error is null ? NotifyTransferred : NotifyError)) != 0 ? callback : null;
        }

        if (error is null)
        {
            target?.JobTransferred(this);
        }
        else
        {
            target?.JobError(this, error);
        }
    }

    private static HttpClient CreateClient() => new() { Timeout = Timeout.InfiniteTimeSpan };

    private sealed class CopyError(BG_ERROR_CONTEXT where, int code) : IBackgroundCopyError
    {
        public void GetError(out BG_ERROR_CONTEXT context, out int hr)
        {
            context = where;
            hr = code;
        }
    }
}
