using System;
using BITSReference10_2;

namespace LorveDor.Installer.Installer.BITS
{
    public class Factory
    {
        /// <summary>
        /// Each call makes its own BITS manager and a download job under the given display name.
        /// Each job gets its own manager instance, which the Job keeps for as long as it lives.
        /// </summary>
        public static IBackgroundJob CreateJob(string name, IProgress<uint> progress)
        {
            var manager = new BackgroundCopyManager10_2Class();
            manager.CreateJob(name, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out var jobId, out var bitsJob);

            return new Job(name, jobId, bitsJob, manager, progress);
        }
    }
}
