using System.Collections.Concurrent;
using System.Net;
using LorveDor.Installer.CrashReporting;
using LorveDor.Installer.Experiment;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Tests.Support;
using Xunit;

namespace LorveDor.Installer.Tests;

public sealed class TelemetryTests : IDisposable
{
    private const ExperimentName Buttonless = ExperimentName.ButtonlessInstall;
    /// <summary>
    /// Daily markers for each test go in their own temp folder, so a marker from one test never
    /// holds back another test's daily pixel.
    /// </summary>
    private readonly string markers = Directory.CreateTempSubdirectory("telemetry-").FullName;
    private readonly MemoryStore store = new();
    /// <summary>
    /// Holds the first count request in the timeout test open. Dispose releases it so that
    /// request's handler does not stay blocked for its full 10 s.
    /// </summary>
    private readonly ManualResetEventSlim gate = new();

    public void Dispose()
    {
        // The gate is released before the folder is deleted, so a handler still waiting on it
        // returns first.
        gate.Set();
        Directory.Delete(markers, recursive: true);
    }

    [Fact]
    public async Task A_pixel_goes_out_as_a_count_pixel_every_time_and_a_daily_pixel_once_a_day_per_name()
    {
        using var server = new LocalServer(_ => LocalResponse.Text(""));
        var pixels = Pixels(server, channel: "beta");

        // Progress 40 is expected to go out as ProgressBucket 60, and 90_000 as TimeTakenBucket 2.
        // The same pixel is sent twice to tell the count pixel apart from the daily one.
        await pixels.SendPixelAsync(new ProgressPixel(AppState.Installing, 40u, "hello world", 90_000));
        await pixels.SendPixelAsync(new ProgressPixel(AppState.Installing, 40u, "hello world", 90_000));
        await pixels.SendPixelAsync(new ProgressPixel(AppState.Launching, 0u));

        var expected = new Dictionary<string, string>
        {
            ["InstallerVersion"] = "1.2.3.4", ["channel"] = "beta", ["ProgressBucket"] = "60", ["TimeTakenBucket"] = "2", ["Message"] = "hello world",
        };
        // Two identical sends give two count pixels but only one Installing daily pixel. Launching
        // still gets its own daily pixel, because the once-a-day rule is kept per name.
        Assert.Equal(2, server.RequestsTo("/t/win_installer_Installing_c").Count());
        Assert.All(server.RequestsTo("/t/win_installer_Installing_c"), r => Assert.Equal(expected, Query(r)));
        Assert.Equal(expected, Query(Assert.Single(server.RequestsTo("/t/win_installer_Installing_d"))));
        // Launching was built without a message, so no Message key is sent at all, not even an
        // empty one.
        Assert.DoesNotContain("Message", Query(Assert.Single(server.RequestsTo("/t/win_installer_Launching_d"))).Keys);
    }

    [Fact]
    public async Task A_plain_pixel_carries_only_the_version_and_its_own_encoded_parameters_when_no_channel_is_set()
    {
        using var server = new LocalServer(_ => LocalResponse.Text(""));

        // The key and the value both hold '&' and '=', so they must be encoded on the way out and
        // come back unchanged after decoding.
        await Pixels(server).SendPixelAsync(new Pixel("ExtensionSideload", new Dictionary<string, string> { ["browser&list"] = "chrome & edge=1" }));

        var expected = new Dictionary<string, string> { ["InstallerVersion"] = "1.2.3.4", ["browser&list"] = "chrome & edge=1" };
        Assert.Equal(expected, Query(Assert.Single(server.RequestsTo("/t/win_installer_ExtensionSideload_c"))));
    }

    [Fact]
    public async Task A_daily_marker_from_another_day_does_not_hold_back_the_daily_pixel()
    {
        using var server = new LocalServer(_ => LocalResponse.Text(""));
        // The marker holds yesterday's date as yyyyMMdd. Only a marker for today blocks the daily
        // pixel.
        File.WriteAllText(Path.Combine(markers, "bravovel.Installing.log"), string.Format("{0:yyyyMMdd}", DateTime.Now.AddDays(-1)));
        var pixels = Pixels(server);

        await pixels.SendPixelAsync(new ProgressPixel(AppState.Installing, 40u));
        await pixels.SendPixelAsync(new ProgressPixel(AppState.Installing, 40u));

        Assert.Single(server.RequestsTo("/t/win_installer_Installing_d"));
    }

    [Fact]
    public async Task A_dropped_connection_is_retried_after_the_backoff_and_the_late_success_marks_the_day()
    {
        // HttpClient itself resends a dropped GET at once, so every connection in the first 400 ms is dropped.
        var first = new ConcurrentDictionary<string, DateTime>();
        // The window is timed from the first request to each path. A 1 s backoff puts the retry
        // after it, so only the retry succeeds.
        using var server = new LocalServer(r => DateTime.UtcNow - first.GetOrAdd(r.Path, DateTime.UtcNow) < TimeSpan.FromMilliseconds(400) ? null : LocalResponse.Text(""));
        var pixels = Pixels(server, backoff: TimeSpan.FromSeconds(1));

        await pixels.SendPixelAsync(new ProgressPixel(AppState.Installing, 40u));
        // The count is read rather than fixed, because the number of resends inside the window is
        // not fixed.
        var daily = server.RequestsTo("/t/win_installer_Installing_d").Count();
        await pixels.SendPixelAsync(new ProgressPixel(AppState.Installing, 40u));

        // The second send adds no daily request, so the late success must have marked the day.
        Assert.Equal(daily, server.RequestsTo("/t/win_installer_Installing_d").Count());
    }

    [Fact]
    public async Task An_attempt_that_times_out_is_abandoned_and_retried()
    {
        var calls = 0;
        using var server = new LocalServer(r =>
        {
            // Only the first count request blocks. It waits up to 10 s, well past the 1 s timeout,
            // so the service has to give up on it and retry.
            if (r.Path.EndsWith("_c") && Interlocked.Increment(ref calls) == 1)
            {
                gate.Wait(TimeSpan.FromSeconds(10));
            }

            return LocalResponse.Text("");
        });

        await Pixels(server, timeout: TimeSpan.FromSeconds(1)).SendPixelAsync(new ProgressPixel(AppState.Installing, 40u));

        // The blocked attempt plus at least one retry, capped at the default three attempts.
        Assert.InRange(server.RequestsTo("/t/win_installer_Installing_c").Count(), 2, 3);
    }

    [Fact]
    public async Task Dropped_attempts_stop_after_three_and_the_daily_pixel_goes_again_next_time()
    {
        // A null response drops every connection, so no attempt ever succeeds.
        using var server = new LocalServer(_ => null);
        // HttpClient itself resends a dropped GET, so one attempt is measured first.
        await Pixels(server, attempts: 1).SendPixelAsync(new Pixel("Probe", new Dictionary<string, string>()));
        var perAttempt = server.RequestsTo("/t/win_installer_Probe_c").Count();
        var pixels = Pixels(server);

        await pixels.SendPixelAsync(new ProgressPixel(AppState.Installing, 40u));
        await pixels.SendPixelAsync(new ProgressPixel(AppState.Installing, 40u));

        // Two sends times three attempts gives 6 attempts, each costing perAttempt requests. The
        // daily pixel goes out just as often, because a failed day is never marked.
        Assert.Equal(6 * perAttempt, server.RequestsTo("/t/win_installer_Installing_c").Count());
        Assert.Equal(6 * perAttempt, server.RequestsTo("/t/win_installer_Installing_d").Count());
    }

    [Fact]
    public async Task An_HTTP_error_is_not_retried_and_does_not_mark_the_day()
    {
        // A 500 reply counts as a reply: it gets one request with no retry, and the day stays
        // unmarked.
        using var server = new LocalServer(_ => LocalResponse.Text("", 500));
        var pixels = Pixels(server);

        await pixels.SendPixelAsync(new ProgressPixel(AppState.Installing, 40u));
        Assert.Single(server.RequestsTo("/t/win_installer_Installing_c"));
        Assert.Single(server.RequestsTo("/t/win_installer_Installing_d"));

        await pixels.SendPixelAsync(new ProgressPixel(AppState.Installing, 40u));
        Assert.Equal(2, server.RequestsTo("/t/win_installer_Installing_d").Count());
    }

    [Fact]
    public async Task A_pixel_that_cannot_be_turned_into_a_URL_does_not_throw()
    {
        using var server = new LocalServer(_ => LocalResponse.Text(""));

        // InstallerVersion is also set by the service itself.
        await Pixels(server).SendPixelAsync(new Pixel("Clash", new Dictionary<string, string> { ["InstallerVersion"] = "9" }));
    }

    [Fact]
    public async Task Only_enrichable_pixels_carry_the_experiment_group()
    {
        using var server = new LocalServer(_ => LocalResponse.Text(""));
        // Installed is expected to carry the stored group. InstallFailed is not, even though the
        // group is set.
        store.Groups[Buttonless] = "b";
        var pixels = Pixels(server);

        await pixels.SendPixelAsync(new ProgressPixel(AppState.Installed, 100u));
        await pixels.SendPixelAsync(new ProgressPixel(AppState.InstallFailed, 50u));

        Assert.All(server.RequestsTo("/t/win_installer_Installed_c").Concat(server.RequestsTo("/t/win_installer_Installed_d")),
            r => Assert.Equal("b", Query(r)["group_buttonless_install"]));
        Assert.DoesNotContain("group_buttonless_install", Query(Assert.Single(server.RequestsTo("/t/win_installer_InstallFailed_c"))).Keys);
    }

    [Fact]
    public void The_experiment_group_is_drawn_once_and_kept_in_the_store()
    {
        // Each Manager() call builds a new manager over the same store. The second one must read
        // the group back instead of drawing again, leaving exactly one write.
        var first = Manager().GetGroup(Buttonless);

        Assert.Contains(first, new[] { "a", "b" });
        Assert.Equal(first, Manager().GetGroup(Buttonless));
        Assert.Equal(new[] { first }, store.Writes);
    }

    [Fact]
    public void A_corrupt_stored_group_is_redrawn_and_written()
    {
        // "x" is neither "a" nor "b", so it counts as corrupt.
        store.Groups[Buttonless] = "x";

        var group = Manager().GetGroup(Buttonless);

        Assert.Contains(group, new[] { "a", "b" });
        Assert.Equal(group, store.Groups[Buttonless]);
    }

    [Fact]
    public void An_ineligible_experiment_has_no_group_draws_nothing_and_stamps_nothing()
    {
        var manager = Manager();
        manager.SetEligible(Buttonless, false);
        var pixel = new ProgressPixel(AppState.Installed, 100u);

        manager.EnrichPixel(pixel);

        Assert.Null(manager.GetGroup(Buttonless));
        Assert.False(manager.IsEnabled(Buttonless));
        Assert.Empty(store.Writes);
        Assert.Empty(pixel.Parameters);
    }

    [Fact]
    public void The_override_wins_over_the_stored_group_and_eligibility_and_is_not_stored()
    {
        // The stored "a" must survive: an override changes what is reported, never what is stored.
        store.Groups[Buttonless] = "a";
        var manager = Manager();
        manager.SetEligible(Buttonless, false);
        manager.SetGroupOverride(Buttonless, "b");
        var pixel = new ProgressPixel(AppState.Installed, 100u);

        manager.EnrichPixel(pixel);

        Assert.True(manager.IsEnrolled(Buttonless));
        Assert.Equal("b", pixel.Parameters["group_buttonless_install"]);
        Assert.Equal("a", store.Groups[Buttonless]);
    }

    [Fact]
    public void A_failing_store_leaves_the_experiment_without_a_group()
    {
        // Read now throws IOException. The manager must swallow it and leave the group empty.
        store.Fails = true;
        var manager = Manager();
        var pixel = new ProgressPixel(AppState.Installed, 100u);

        manager.EnrichPixel(pixel);

        Assert.Null(manager.GetGroup(Buttonless));
        Assert.Empty(pixel.Parameters);
    }

    [Fact]
    public void ExperimentFileStore_keeps_the_group_in_the_temp_folder()
    {
        // The file is shared with every container in the process: it only ever holds a valid group here, and is restored.
        var path = Path.Combine(Path.GetTempPath(), "ddg.experiment_buttonless_install.txt");
        // The real file is saved here and put back in finally, so the test leaves the temp folder
        // as it found it.
        var original = File.Exists(path) ? File.ReadAllText(path) : null;
        var store = new ExperimentFileStore();
        try
        {
            store.Write(Buttonless, "a");
            Assert.Equal("a", File.ReadAllText(path));
            Assert.Equal("a", store.Read(Buttonless));

            // Trailing whitespace and a CRLF line ending are trimmed on read.
            File.WriteAllText(path, "b\r\n");
            Assert.Equal("b", store.Read(Buttonless));
        }
        finally
        {
            if (original is null) File.Delete(path); else File.WriteAllText(path, original);
        }
    }

    [Fact]
    public void An_unhandled_exception_sends_Crashed_with_the_last_known_progress_and_state()
    {
        using var server = new LocalServer(_ => LocalResponse.Text(""));
        var domain = new FakeAppDomain();
        new CrashReporter(domain) { PixelService = Pixels(server), LastKnownProgress = new ProgressPixel(AppState.Installing, 40u) }.Register();

        domain.Raise(new InvalidOperationException("boom"));

        var query = Query(Assert.Single(server.RequestsTo("/t/win_installer_Crashed_c")));
        // The crash pixel reuses the last progress pixel's bucket, so 40 again becomes 60.
        Assert.Equal("60", query["ProgressBucket"]);
        Assert.Equal("Installing", query["LastState"]);
        Assert.Equal(typeof(InvalidOperationException).ToString(), query["ExceptionType"]);
    }

    [Fact]
    public void A_crash_before_any_progress_sends_Crashed_at_zero_without_a_last_state()
    {
        using var server = new LocalServer(_ => LocalResponse.Text(""));
        var domain = new FakeAppDomain();
        new CrashReporter(domain) { PixelService = Pixels(server) }.Register();

        domain.Raise(new InvalidOperationException("boom"));

        var query = Query(Assert.Single(server.RequestsTo("/t/win_installer_Crashed_c")));
        Assert.Equal("0", query["ProgressBucket"]);
        Assert.DoesNotContain("LastState", query.Keys);
    }

    /// <summary>
    /// A fresh configuration each time, but always the shared store, so separate managers see each
    /// other's writes.
    /// </summary>
    private ExperimentManager Manager() => new(store, new TestConfiguration());

    /// <summary>
    /// Defaults: three attempts, a 10 s timeout, a 20 ms backoff and the test's own marker folder.
    /// </summary>
    private PixelService Pixels(LocalServer server, string channel = "", TimeSpan? timeout = null, TimeSpan? backoff = null, int attempts = 3)
    {
        var config = new TestConfiguration { PixelEndpoint = server.BaseUri, Channel = channel };
        return new PixelService(config, new ExperimentManager(store, config), attempts, timeout ?? TimeSpan.FromSeconds(10), backoff ?? TimeSpan.FromMilliseconds(20), markers);
    }

    /// <summary>
    /// The query is split before decoding, so an encoded '&amp;' or '=' stays inside its key or
    /// value.
    /// </summary>
    private static Dictionary<string, string> Query(LocalRequest request) => request.Query
        .Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('=', 2))
        .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair[1]));

    /// <summary>
    /// Keeps every written group in order, so tests can count draws. Fails makes every Read throw.
    /// </summary>
    private sealed class MemoryStore : IExperimentStore
    {
        public Dictionary<ExperimentName, string> Groups { get; } = new();
        public List<string> Writes { get; } = new();
        public bool Fails { get; set; }

        public string? Read(ExperimentName experiment) =>
            Fails ? throw new IOException("unreadable") : Groups.GetValueOrDefault(experiment);

        public void Write(ExperimentName experiment, string group)
        {
            Writes.Add(group);
            Groups[experiment] = group;
        }
    }

    private sealed class FakeAppDomain : IAppDomain
    {
        public event UnhandledExceptionEventHandler? UnhandledException;

        /// <summary>
        /// The event is raised with isTerminating set to true.
        /// </summary>
        public void Raise(object error) => UnhandledException?.Invoke(this, new UnhandledExceptionEventArgs(error, true));
    }
}
