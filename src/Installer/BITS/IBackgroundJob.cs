using System;
using System.Threading;
using System.Threading.Tasks;

namespace LorveDor.Installer.Installer.BITS
{
    /// <summary>
    /// One download: Initialize names the file, ExecuteAsync runs it to the end, and Dispose
    /// cancels it unless it has finished.
    /// </summary>
    public interface IBackgroundJob : IDisposable
    {
        void Initialize(string remoteUrl, string localPath);

        Task ExecuteAsync(CancellationToken token = default);
    }
}
