// Stand-in for the Windows BITS interop, written from the project's calls in src/Installer/BITS.
// Each interface has only the members the project calls or implements.

namespace BITSReference10_2;

public interface IBackgroundCopyJob
{
    /// <summary>Names the file of the job: its URL and the local path it ends up at.</summary>
    void AddFile(string remoteUrl, string localName);

    /// <summary>Accepted; the stand-in starts at once whatever the priority.</summary>
    void SetPriority(BG_JOB_PRIORITY priority);

    /// <summary>Seconds without a received byte after which the job goes to ERROR.</summary>
    void SetNoProgressTimeout(uint seconds);

    /// <summary>Accepted; the stand-in does not retry, an error ends the transfer at once.</summary>
    void SetMinimumRetryDelay(uint seconds);

    /// <summary>Starts the transfer.</summary>
    void Resume();

    /// <summary>Moves the transferred file to its destination; the job is then acknowledged.</summary>
    void Complete();

    /// <summary>Stops the transfer and deletes the temporary file.</summary>
    void Cancel();

    void GetProgress(out BG_JOB_PROGRESS progress);

    void GetState(out BG_JOB_STATE state);

    void SetNotifyInterface(IBackgroundCopyCallback? callback);

    /// <summary>0x1: call JobTransferred; 0x2: call JobError.</summary>
    void SetNotifyFlags(uint flags);
}

public interface IBackgroundCopyJob4 : IBackgroundCopyJob
{
    /// <summary>Accepted; the stand-in never uses peers.</summary>
    void SetPeerCachingFlags(uint flags);
}

public interface IBackgroundCopyJob5 : IBackgroundCopyJob4
{
    /// <summary>Accepted; the stand-in downloads on any network.</summary>
    void SetProperty(BITS_JOB_PROPERTY_ID id, BITS_JOB_PROPERTY_VALUE value);
}

/// <summary>Called on a pool thread when a job ends; the job is not locked during the call.</summary>
public interface IBackgroundCopyCallback
{
    void JobTransferred(IBackgroundCopyJob job);

    void JobError(IBackgroundCopyJob job, IBackgroundCopyError error);

    void JobModification(IBackgroundCopyJob job, uint reserved);
}

public interface IBackgroundCopyError
{
    /// <summary>Where it failed, and the HRESULT.</summary>
    void GetError(out BG_ERROR_CONTEXT context, out int hr);
}
