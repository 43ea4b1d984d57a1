/*
 * Sends telemetry pixels as HTTP GET requests to the configured pixel endpoint. Each
 * SendPixelAsync call always sends a count pixel. At the same time it sends a daily pixel, but
 * only when the marker file for that pixel name does not already hold today's local date; that
 * file is rewritten after a successful daily send. Each request is retried on exceptions with a
 * fixed pause. All errors are swallowed, so telemetry problems never reach callers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using LorveDor.Installer.Config;
using LorveDor.Installer.Experiment;
using LorveDor.Installer.Http;

namespace LorveDor.Installer.Pixels
{
    public class PixelService : IPixelService
    {
        private const string ClassName = nameof(PixelService);

        /// <summary>
        /// With the defaults a URI gets at most 3 attempts of up to 5 s each, with 500 ms pauses
        /// between them, so one send can take about 16 s in the worst case.
        /// </summary>
        private const int DefaultMaxSendAttempts = 3;
        private static readonly TimeSpan DefaultPerAttemptTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DefaultRetryBackoff = TimeSpan.FromMilliseconds(500);

        private readonly HttpClient httpClient;
        private readonly Uri pixelUri;
        private readonly IAppConfiguration config;
        private readonly IExperimentManager experimentManager;

        private readonly int maxSendAttempts;
        private readonly TimeSpan perAttemptTimeout;
        private readonly TimeSpan retryBackoff;
        private readonly string dailyMarkerDirectory;

        public PixelService(IAppConfiguration config, IExperimentManager experimentManager)
            : this(config, experimentManager, DefaultMaxSendAttempts, DefaultPerAttemptTimeout, DefaultRetryBackoff, Path.GetTempPath())
        {
        }

        /// <summary>
        /// Takes the attempt count, per-attempt timeout, backoff and marker directory explicitly;
        /// the public constructor supplies the defaults and the system temp path.
        /// </summary>
        internal PixelService(IAppConfiguration config, IExperimentManager experimentManager, int maxSendAttempts, TimeSpan perAttemptTimeout, TimeSpan retryBackoff, string dailyMarkerDirectory)
        {
            this.httpClient = HttpClientFactory.Create(config);
            this.pixelUri = config.PixelEndpoint;
            this.config = config;
            this.experimentManager = experimentManager;
            this.maxSendAttempts = maxSendAttempts;
            this.perAttemptTimeout = perAttemptTimeout;
            this.retryBackoff = retryBackoff;
            this.dailyMarkerDirectory = dailyMarkerDirectory;
        }

        public async Task SendPixelAsync(Pixel pixel)
        {
            // Enrichment and URI building also sit inside this try, so any exception ends the call
            // silently and the pixel is dropped.
            try
            {
                // This runs before either URI is built, so both URIs reflect the pixel as it
                // stands after this call.
                experimentManager.EnrichPixel(pixel);
                // The count pixel starts first and is always sent; the marker-file check below
                // runs while it is in flight.
                var countTask = SendWithRetryAsync(CreateCountPixelUriFor(pixel));
                bool dailyDue = !DailyPixelAlreadySentToday(pixel);
                // When the daily pixel is not due, a completed false task takes its place, so
                // WhenAll can await both and no marker is written.
                var dailyTask = dailyDue ? SendWithRetryAsync(CreateDailyPixelUriFor(pixel)) : Task.FromResult(false);

                await Task.WhenAll(countTask, dailyTask).ConfigureAwait(false);

                // The marker is written only after a daily send that got a success status; a
                // failed daily send leaves it untouched, so the next call tries again.
                if (dailyDue && dailyTask.Result)
                {
                    MarkDailyPixelSentToday(pixel);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true only for a success status. Only exceptions, such as network errors or the
        /// per-attempt timeout cancelling the request, lead to another attempt. A response with an
        /// error status returns false at once, without retrying. No pause follows the last failed
        /// attempt.
        /// </summary>
        private async Task<bool> SendWithRetryAsync(Uri uri)
        {
            for (int attempt = 1; attempt <= maxSendAttempts; attempt++)
            {
                try
                {
                    // A new token source per attempt gives each try its own full timeout instead
                    // of one shared deadline.
                    using var attemptTimeout = new CancellationTokenSource(perAttemptTimeout);
                    using var response = await httpClient.GetAsync(uri, attemptTimeout.Token).ConfigureAwait(false);
                    return response.IsSuccessStatusCode;
                }
                catch (Exception)
                {
                    if (attempt < maxSendAttempts)
                    {
                        await Task.Delay(retryBackoff).ConfigureAwait(false);
                    }
                }
            }

            return false;
        }

        private bool DailyPixelAlreadySentToday(Pixel pixel)
        {
            try
            {
                string markerPath = DailyMarkerPathFor(pixel);
                // The marker counts only if it holds today's local date as yyyyMMdd; a date from
                // an earlier day or any other content makes the daily pixel due again.
                if (File.Exists(markerPath) && File.ReadAllText(markerPath) == string.Format("{0:yyyyMMdd}", DateTime.Now))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // tmp unwritable: degrade to always-send (the pre-throttling behavior)
            }

            return false;
        }

        private void MarkDailyPixelSentToday(Pixel pixel)
        {
            try
            {
                // Overwrites rather than appends, so each pixel name keeps a single file holding
                // only the latest date.
                File.WriteAllText(DailyMarkerPathFor(pixel), string.Format("{0:yyyyMMdd}", DateTime.Now));
            }
            catch (Exception)
            {
                // best-effort: a missed marker only costs one extra daily send
            }
        }

        private string DailyMarkerPathFor(Pixel pixel)
        {
            // There is one marker per pixel name; for example, the name Crashed gives
            // bravovel.Crashed.log in the marker directory.
            return Path.Combine(dailyMarkerDirectory, $"bravovel.{pixel.Name}.log");
        }

        public Uri CreateCountPixelUriFor(Pixel pixel)
        {
            return CreatePixelUriFor(pixel, "c");
        }

        public Uri CreateDailyPixelUriFor(Pixel pixel)
        {
            return CreatePixelUriFor(pixel, "d");
        }

        /// <summary>
        /// Builds the query from the fixed installer fields, then the progress fields for a
        /// ProgressPixel, then the pixel's own parameters. Dictionary.Add throws on a repeated key,
        /// so a pixel parameter named like a fixed field (such as channel or ProgressBucket) raises
        /// ArgumentException, which SendPixelAsync swallows.
        /// </summary>
        private Uri CreatePixelUriFor(Pixel pixel, string suffix)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "InstallerVersion", config.ProductVersion }
            };

            if (!string.IsNullOrEmpty(config.Channel))
            {
                parameters.Add("channel", config.Channel);
            }

            if (pixel is ProgressPixel progressPixel)
            {
                int bucket = progressPixel.ProgressBucket;
                int minutesBucket = progressPixel.MinutesBucket;
                parameters.Add("ProgressBucket", bucket.ToString());
                parameters.Add("TimeTakenBucket", minutesBucket.ToString());

                if (!string.IsNullOrEmpty(progressPixel.Message))
                {
                    parameters.Add("Message", progressPixel.Message);
                }
            }

            if (pixel.Parameters?.Count > 0)
            {
                foreach (var key in pixel.Parameters.Keys)
                {
                    // Pixel keys are URL-encoded here; the fixed keys above are plain names. All
                    // values are encoded later, in DictionaryToQueryString.
                    parameters.Add(WebUtility.UrlEncode(key), pixel.Parameters[key]);
                }
            }

            string query = DictionaryToQueryString(parameters);

            // Replaces the endpoint's path; for example, pixel name FindFailed with suffix c gives
            // t/win_installer_FindFailed_c.
            return new UriBuilder(pixelUri)
            {
                Path = $"t/win_installer_{pixel.Name}_{suffix}",
                Query = query
            }.Uri;
        }

        /// <summary>
        /// Joins key=value pairs with &amp;, URL-encoding only the values; for example, {a: "x y"}
        /// gives a=x+y. Null or empty input gives an empty string. Pair order follows the
        /// dictionary's enumeration.
        /// </summary>
        public static string DictionaryToQueryString(IReadOnlyDictionary<string, string> dictionary)
        {
            if (dictionary == null || dictionary.Count == 0)
            {
                return string.Empty;
            }

            var keyValuePairs = dictionary.Select(kvp =>
                kvp.Key + "=" + WebUtility.UrlEncode(kvp.Value)).ToArray();

            return string.Join("&", keyValuePairs);
        }
    }
}
