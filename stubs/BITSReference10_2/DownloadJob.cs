// Stand-in for the Windows BITS interop, written from the project's calls in src/Installer/BITS:
// a job that downloads its one file over HTTP into a temporary file next to the destination.

using System.Net;

namespace BITSReference10_2;

internal sealed class DownloadJob : IBackgroundCopyJob5
{
    private const uint NotifyTransferred = 0x1;
    private const uint NotifyError = 0x2;

    // HRESULTs handed to JobError: HTTP status (0x80190000 | status), cannot connect, timed out.
    private const int HttpStatusError = unchecked((int)0x80190000);
    private const int CannotConnect = unchecked((int)0x80072EFD);
    private const int TimedOut = unchecked((int)0x80072EE2);

    // The default no-progress timeout, and the longest one kept.
    private static readonly TimeSpan LongestTimeout = TimeSpan.FromDays(14);

    private readonly object gate = new();
    private BG_JOB_STATE state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
    private Uri? remote;
    private string? localPath;
    private string? tempPath;
    private ulong bytesTotal;
    private ulong bytesTransferred;
    private TimeSpan noProgressTimeout = LongestTimeout;
    private IBackgroundCopyCallback? callback;
    private uint notifyFlags;
    private CancellationTokenSource? transferCancellation;
    private Task<CopyError?>? transfer;

    public void AddFile(string remoteUrl, string localName)
    {
        var uri = new Uri(remoteUrl, UriKind.Absolute);
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("Only http and https URLs can be downloaded.", nameof(remoteUrl));
        }

        var fullPath = Path.GetFullPath(localName);
        lock (gate)
        {
            if (remote is not null)
            {
                throw new NotSupportedException("This stand-in downloads one file per job.");
            }

            remote = uri;
            localPath = fullPath;
            tempPath = Path.Combine(Path.GetDirectoryName(fullPath)!, $"~{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        }
    }

    public void SetPriority(BG_JOB_PRIORITY priority) { }

    public void SetNoProgressTimeout(uint seconds)
    {
        lock (gate) noProgressTimeout = TimeSpan.FromSeconds(Math.Min(seconds, LongestTimeout.TotalSeconds));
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
            if (state is BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED or BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
            {
                throw new InvalidOperationException($"A job in state {state} cannot be resumed.");
            }

            if (state is not (BG_JOB_STATE.BG_JOB_STATE_SUSPENDED or BG_JOB_STATE.BG_JOB_STATE_ERROR))
            {
                return; // already running or transferred
            }

            if (remote is null)
            {
                throw new InvalidOperationException("The job has no file to download.");
            }

            state = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
            bytesTotal = bytesTransferred = 0;
            var cancellation = transferCancellation = new CancellationTokenSource();
            var (source, temp, timeout) = (remote, tempPath!, noProgressTimeout);
            transfer = Task.Run(() => TransferAsync(source, temp, timeout, cancellation.Token));
            _ = NotifyWhenDoneAsync(transfer);
        }
    }

    public void Complete()
    {
        lock (gate)
        {
            if (state != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
            {
                throw new InvalidOperationException($"Only a transferred job can be completed; this one is in state {state}.");
            }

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
            if (state is BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED or BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
            {
                throw new InvalidOperationException($"A job in state {state} cannot be cancelled.");
            }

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
                    lock (gate) bytesTotal = bytesTransferred;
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

        try
        {
            if (error is null)
            {
                target?.JobTransferred(this);
            }
            else
            {
                target?.JobError(this, error);
            }
        }
        catch
        {
            // A failing callback leaves the job as it is.
        }
    }

    // Like the project's HttpClientFactory, a --proxy-server=host:port argument sets the proxy.
    private static HttpClient CreateClient()
    {
        const string prefix = "--proxy-server=";
        var proxy = Environment.GetCommandLineArgs()
            .FirstOrDefault(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?[prefix.Length..];
        var handler = string.IsNullOrWhiteSpace(proxy)
            ? new HttpClientHandler()
            : new HttpClientHandler { Proxy = new WebProxy(proxy), UseProxy = true };
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    private sealed class CopyError(BG_ERROR_CONTEXT where, int code) : IBackgroundCopyError
    {
        public void GetError(out BG_ERROR_CONTEXT context, out int hr)
        {
            context = where;
            hr = code;
        }
    }
}
