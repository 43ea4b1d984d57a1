using BITSReference10_2;

namespace LorveDor.Installer.Installer.BITS
{
    public static class BackgroundCopyJobExtensions
    {
        // BITS notify and peer-caching flags (#defines, not part of the type library).
        private const uint NotifyJobTransferred = 0x1;
        private const uint NotifyJobError = 0x2;
        private const uint DisableBranchCache = 0x4;

        /// <summary>
        /// Sends the job's transferred and error events to the callback.
        /// </summary>
        public static void RegisterListenerFor(this IBackgroundCopyCallback callback, IBackgroundCopyJob job)
        {
            job.SetNotifyInterface(callback);
            job.SetNotifyFlags(NotifyJobTransferred | NotifyJobError);
        }

        /// <summary>
        /// The job neither downloads from peers nor serves them, and BranchCache is off.
        /// </summary>
        public static void DisablePeerCaching(this IBackgroundCopyJob job)
        {
            ((IBackgroundCopyJob4)job).SetPeerCachingFlags(DisableBranchCache);
        }

        public static void SetDownloadCost(this IBackgroundCopyJob job, Costs cost)
        {
            ((IBackgroundCopyJob5)job).SetProperty(
                BITS_JOB_PROPERTY_ID.BITS_JOB_PROPERTY_ID_COST_FLAGS,
                new BITS_JOB_PROPERTY_VALUE { Dword = (uint)cost });
        }
    }
}
