using System.Net;
using System.Net.Http;
using LorveDor.Installer.Config;

namespace LorveDor.Installer.Http;

public static class HttpClientFactory
{
    public static HttpClientHandler Create()
    {
        // https://learn.microsoft.com/en-us/dotnet/fundamentals/networking/http/httpclient-guidelines#be-cautious-with-relying-on-default-proxy-from-httpclienthandler
        // add ability to pass --proxy-server={url} parameter
        var hasProxyServerArg = Installer.CommandLineProvider.TryGetCommandLineParameter("--proxy-server", out var proxyServer);
        return !hasProxyServerArg || string.IsNullOrWhiteSpace(proxyServer)
            ? new HttpClientHandler()
            : new HttpClientHandler()
            {
                Proxy = new WebProxy(proxyServer),
                UseProxy = true,
            };
    }

    public static HttpClient Create(IAppConfiguration appConfiguration)
    {
        // Every client built here reuses the one handler held by the configuration, and disposing
        // a client leaves it open for the others. Each request carries a fixed User-Agent and the
        // product version.
        return new HttpClient(appConfiguration.HttpClientHandler, disposeHandler: false)
        {
            DefaultRequestHeaders =
            {
                { "User-Agent", "LorveDor-Windows-Installer" },
                { "X-ApplicationVersion", appConfiguration.ProductVersion }
            }
        };
    }
}
