using LorveDor.Installer.Pixels;

namespace LorveDor.Installer.CrashReporting
{
    /// <summary>
    /// Turns an unhandled exception into a Crashed pixel that carries the last progress the installer
    /// reported. Registered first thing in Program.Main; the pixel service is handed in once the
    /// container exists.
    /// </summary>
    public sealed class CrashReporter
    {
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);

        private readonly IAppDomain appDomain;

        public CrashReporter(IAppDomain appDomain)
        {
            this.appDomain = appDomain;
        }

        public static CrashReporter Current { get; } = new(new AppDomainAdapter(AppDomain.CurrentDomain));

        public IPixelService? PixelService { get; set; }

        public ProgressPixel? LastKnownProgress { get; set; }

        public void Register() => appDomain.UnhandledException += OnUnhandledException;

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is not Exception exception || PixelService is null)
            {
                return;
            }

            var lastProgress = LastKnownProgress;
            var lastState = lastProgress is null ? null : new Dictionary<string, string> { { "LastState", lastProgress.State.ToString() } };
            var pixel = ProgressPixel.WithException(exception, AppState.Crashed, lastProgress?.PercentProgress ?? 0, lastState);

            // The process is going down, so the send is waited for, but only briefly.
            PixelService.SendPixelAsync(pixel).Wait(SendTimeout);
        }

        private sealed class AppDomainAdapter(AppDomain appDomain) : IAppDomain
        {
            public event UnhandledExceptionEventHandler UnhandledException
            {
                add => appDomain.UnhandledException += value;
                remove => appDomain.UnhandledException -= value;
            }
        }
    }
}
