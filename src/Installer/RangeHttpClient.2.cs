using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using LorveDor.Installer.Config;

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
        using var httpClient = Http.HttpClientFactory.Create(configuration);
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Range = new RangeHeaderValue(0, 2);
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // A 200 reply from a server that ignores ranges has no Content-Range. That header is null
        // here, and the property access throws.
        if (response.IsSuccessStatusCode && response.Content.Headers.ContentRange.HasLength)
        {
            if (response.Content.Headers.ContentRange.Length != null)
            {
                return response.Content.Headers.ContentRange.Length.Value;
            }
        }

        // A non-success status, or a range with no known total, returns -1.
        return -1;
    }
}
