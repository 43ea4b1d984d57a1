using System;
using BITSReference10_2;

namespace LorveDor.Installer.Installer.BITS
{
	public class Factory
	{
        /// <summary>
        /// Each job gets its own manager instance, which the Job keeps for as long as it lives.
        /// </summary>
        public static IBackgroundJob CreateJob(string name, IProgress<uint> progress)
        {
            var manager = new BackgroundCopyManager10_2Class();
            manager.CreateJob(name, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out GUID jobId, out var job);
            return new Job(name, jobId, job, manager, progress);
        }
	}
}
