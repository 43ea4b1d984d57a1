namespace LorveDor.Installer.Installer;

public interface IRangeHttpClient
{
    /// <summary>
    /// The total size of the resource, or -1 when the server does not report it.
    /// </summary>
    Task<long> GetTotalLengthAsync(string url, CancellationToken cancellationToken = default);
}
