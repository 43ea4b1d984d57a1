// Stand-in for the Windows BITS interop, written from the project's calls in src/Installer/BITS.

namespace BITSReference10_2;

public class BackgroundCopyManager10_2Class
{
    /// <summary>Makes a suspended download job with no file yet.</summary>
    public void CreateJob(string displayName, BG_JOB_TYPE type, out GUID jobId, out IBackgroundCopyJob job)
    {
        jobId = new GUID(Guid.NewGuid());
        job = new DownloadJob();
    }
}
