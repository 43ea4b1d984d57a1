using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using LorveDor.Installer.Config;
using LorveDor.Installer.Http;

namespace LorveDor.Installer.Installer;

public class RangeHttpClient : IRangeHttpClient
{
    private readonly IAppConfiguration configuration;

    public RangeHttpClient(IAppConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// A GET for the first three bytes returns the total size in Content-Range without downloading
    /// the file.
    /// </summary>
    public async Task<long> GetTotalLengthAsync(string url, CancellationToken cancellationToken = default)
    {
        // A new client for every call, disposed at the end.
        using var httpClient = HttpClientFactory.Create(configuration);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Requests only bytes 0–2. A 206 reply's Content-Range "bytes 0-2/total" then yields the
        // full size without downloading the body.
        request.Headers.Range = new RangeHeaderValue(0, 2);

        // Returns after the headers arrive, so the body is not buffered.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

        // A 200 reply from a server that ignores ranges has no Content-Range. That header is null
        // here, and the reply reads as an unknown size.
        if (response.IsSuccessStatusCode && response.Content.Headers.ContentRange?.HasLength == true && response.Content.Headers.ContentRange.Length.HasValue)
        {
            return response.Content.Headers.ContentRange.Length.Value;
        }

        // A non-success status, a reply without a range, or a range with no known total, returns -1.
        // Also reached when the server reports the total length as unknown ("*").
        return -1;
    }
}
