using LorveDor.Installer.Config;
using LorveDor.Installer.CrashReporting;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Launch;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Xml;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;

namespace LorveDor.Installer
{
    /// <summary>
    /// Drives one install run: probe or override URL, package install, then launch. AppState and
    /// CurrentProgress re-render the title and progress text on every set. Those setters are called
    /// from Task.Run threads and the fake-progress loop as well as from the caller's thread.
    /// </summary>
    public class InstallerViewModel : IInstallerViewModel, INotifyPropertyChanged
    {
        private const string ClassName = nameof(InstallerViewModel);
        private static readonly ResourceManager resourceManager = new ResourceManager("LorveDor.Installer.Properties.Strings", typeof(InstallerViewModel).Assembly);
        private readonly Stopwatch stopwatch = new Stopwatch();
        private readonly IAppInstallerXmlService appInstallerService;
        private readonly IMsixInstallerService installerService;
        private readonly IPixelService pixelService;
        private readonly ILaunchService launchService;
        private readonly IAppConfiguration appConfiguration;

        private AppState appState = AppState.Idle;

        private CancellationTokenSource cancellationTokenSource;

        private uint currentProgress;

        private int? errorCode;

        private double uiProgressValue;

        private string titleText = resourceManager.GetString("Install2Title");

        private string progressText = string.Empty;

        private bool isProgressTextWrapping;

        private bool isProgressBarVisible = true;

        private bool isFeatureListPanelVisible = false;
        private bool forceInstall = false;

        private Func<Task> onInstallCompleteAsync;
        private Action onLaunchFailed;

        /// <summary>
        /// Created anew by each InstallPackageAsync call. Both InstallPackageAsync and
        /// OnProgressChanged take the field and null it before cancelling, so later callers see
        /// null.
        /// </summary>
        private CancellationTokenSource fakeProgressCts;
        private const int FakeProgressTickMs = 200;
        private const double FakeProgressCeiling = 25;
        /// <summary>
        /// From 0, the first 200 ms tick reaches 0.625 and the second 1.23. The value approaches 25
        /// without reaching it, so the bar shows at most 24.
        /// </summary>
        private const double FakeProgressDamping = 0.025;

        private Task<AppInstallerResult> appInstallerPrefetchTask;

        /// <summary>
        /// Installer progress at or below this value leaves the fake progress running; only a
        /// higher value stops it.
        /// </summary>
        private const uint DependencyFloorProgress = 5;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler CloseRequested;

        public InstallerViewModel(IAppInstallerXmlService appInstallerService,
                                    IMsixInstallerService installerService,
                                    IPixelService pixelService,
                                    ILaunchService launchService,
                                    IAppConfiguration appConfiguration)
        {
            this.appInstallerService = appInstallerService;
            this.installerService = installerService;
            this.pixelService = pixelService;
            this.launchService = launchService;
            this.appConfiguration = appConfiguration;

            this.installerService.ProgressChanged += OnProgressChanged;
            CurrentProgress = 0;
            IsFeatureListPanelVisible = true;

            if (Environment.OSVersion.Version >= new Version("10.0.19041.0")) // Minimum version is Windows 10 (2004) build 19041
            {
                UpdateUIAndPixel(new ProgressPixel(AppState.Idle, 0, "Launched", 0));
                // The override path never reads the probe result, so no prefetch starts when an
                // override is set.
                if (string.IsNullOrEmpty(this.appConfiguration.MsixOverrideUrl))
                {
                    // start the AppInstaller probe in the background; it runs without cancellation
                    appInstallerPrefetchTask = this.appInstallerService.GetMsixLocationFromAppInstaller(CancellationToken.None);
                }
            }
            else
            {
                // Below this build no prefetch is started.
                UpdateUIAndPixel(new ProgressPixel(AppState.UnsupportedWindowsVersion, 0));
            }
        }

        public AppState AppState
        {
            get
            {
                return appState;
            }
            set
            {
                appState = value;
                Notify(nameof(AppState));
                UpdateUIWithLatestProgress(value);
            }
        }

        public uint CurrentProgress
        {
            get
            {
                return currentProgress;
            }
            set
            {
                currentProgress = value;
                Notify(nameof(CurrentProgress));
                UpdateUIWithLatestProgress(AppState);
            }
        }

        public int? ErrorCode
        {
            get
            {
                return errorCode;
            }
            set
            {
                errorCode = value;
                Notify(nameof(ErrorCode));
            }
        }

        public double UIProgressValue
        {
            get
            {
                return uiProgressValue;
            }
            private set
            {
                uiProgressValue = value;
                Notify(nameof(UIProgressValue));
            }
        }

        public string TitleText
        {
            get
            {
                return titleText;
            }
            private set
            {
                titleText = value;
                Notify(nameof(TitleText));
            }
        }

        public string ProgressText
        {
            get
            {
                return progressText;
            }
            private set
            {
                progressText = value;
                Notify(nameof(ProgressText));
            }
        }

        public string FeatureItem1Text => resourceManager.GetString("Install2ListItem1");
        public string FeatureItemAiChatText => resourceManager.GetString("Install2ListItemAiChat");
        public string FeatureItem2Text => resourceManager.GetString("Install2ListItem2");
        public string FeatureItem3Text => resourceManager.GetString("Install2ListItem3");
        public string FeatureItem4Text => resourceManager.GetString("Install2ListItem4");

        public string WelcomeText => resourceManager.GetString("SplashWelcomeTitle");

        public bool IsProgressTextWrapping
        {
            get
            {
                return isProgressTextWrapping;
            }
            private set
            {
                isProgressTextWrapping = value;
                Notify(nameof(IsProgressTextWrapping));
            }
        }

        public bool IsProgressBarVisible
        {
            get
            {
                return isProgressBarVisible;
            }
            private set
            {
                isProgressBarVisible = value;
                Notify(nameof(IsProgressBarVisible));
            }
        }

        public bool IsFeatureListPanelVisible
        {
            get
            {
                return isFeatureListPanelVisible;
            }
            private set
            {
                isFeatureListPanelVisible = value;
                Notify(nameof(IsFeatureListPanelVisible));
            }
        }

        public IPixelService PixelService => pixelService;

        /// <summary>
        /// Failed, launching and launched states close without asking.
        /// </summary>
        public bool RequiresCloseConfirmation => AppState != AppState.Launched &&
                                                 AppState != AppState.Launching &&
                                                 !AppState.IsFailed();

        /// <summary>
        /// Write-only. It is read when the probe result is built, so it takes effect only if set
        /// before StartInstallationAsync.
        /// </summary>
        public bool ForceInstall
        {
            set
            {
                forceInstall = value;
            }
        }

        public bool PreviewInstall { get; set; }

        public Func<Task> OnInstallCompleteAsync
        {
            set
            {
                onInstallCompleteAsync = value;
            }
        }

        public Action OnLaunchFailed
        {
            set
            {
                onLaunchFailed = value;
            }
        }

        /// <summary>
        /// Any exception from probe, install or launch is reported as UnhandledInstallError with
        /// its HResult. Ordinary failures return early and leave the state their own pixel already
        /// set.
        /// </summary>
        public async Task StartInstallationAsync()
        {
            try
            {
                stopwatch.Restart();
                // A new source for every run; OnCloseConfirmedAsync cancels whichever run is
                // current.
                cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = cancellationTokenSource.Token;
                IsFeatureListPanelVisible = true;
                UpdateUIAndPixel(new ProgressPixel(AppState.Initializing, 1, "Started", 1));
                var installationSucceeded = await Task.Run(async () =>
                {
                    if (!string.IsNullOrEmpty(appConfiguration.MsixOverrideUrl))
                    {
                        // the override URL serves as both the AppInstaller URL and the bundle URL
                        var result = await InstallPackageAsync(appConfiguration.MsixOverrideUrl, appConfiguration.MsixOverrideUrl, cancellationToken);
                        // The override path skips the installed-app check and ForceInstall and
                        // always installs.
                        return result is InstallationResult.Succeeded;
                    }

                    var msixLocationResult = await GetMainBundleUriFromAppInstallerAsync(cancellationToken);

                    if (msixLocationResult is AppInstallerResult.Succeeded succeeded)
                    {
                        // MustInstall is false only when an installed app was found and
                        // ForceInstall is off; the run then goes straight to launch.
                        if (succeeded.MustInstall)
                        {
                            var result = await InstallPackageAsync(succeeded.AppInstallerUrl, succeeded.BundleUrl, cancellationToken);
                            if (result is not InstallationResult.Succeeded)
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // The probe failed; its pixel already set the failed state.
                        return false;
                    }

                    return true;
                });

                if (!installationSucceeded)
                {
                    return;
                }

                await CompleteAndLaunchAsync();
            }
            catch (Exception ex)
            {
                ErrorCode = ex.HResult;
                AppState = AppState.UnhandledInstallError;
                SendPixel(ProgressPixel.WithException(ex, AppState.UnhandledInstallError, CurrentProgress));
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        private async Task CompleteAndLaunchAsync()
        {
            // Progress goes to 100 before the state changes, so the Launching text is formatted
            // with 100.
            CurrentProgress = 100;
            AppState = AppState.Launching;

            if (onLaunchFailed != null)
            {
                // a launch failure handler is set: launch without the splash, close only on success
                await CompleteAndLaunchWithoutSplashAsync();
                return;
            }

            if (onInstallCompleteAsync != null)
            {
                // On this path the callback finishes before the launch starts.
                await onInstallCompleteAsync();
            }

            var launchHandle = await launchService.LaunchWithSplashAsync(null, true);

            // On a failed launch nothing closes the window. The state stays Launching, so closing
            // needs no confirmation.
            if (launchHandle is LaunchResult.Succeeded)
            {
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        private async Task CompleteAndLaunchWithoutSplashAsync()
        {
            // start the launch while the completion callback runs
            var launchTask = Task.Run(() => launchService.LaunchAndWaitAsync());

            if (onInstallCompleteAsync != null)
            {
                await onInstallCompleteAsync();
            }

            var launchResult = await launchTask;
            if (launchResult is LaunchResult.Succeeded)
            {
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Called only when the launch did not succeed; the window stays open.
                onLaunchFailed?.Invoke();
            }
        }

        public void OnExitDialogShown()
        {
            // Only reports; the state stays unchanged, and the label records the state the user
            // interrupted.
            SendPixel(new ProgressPixel(AppState.Cancelling, uiProgressValue, AppState.ToString(), stopwatch.ElapsedMilliseconds));
        }

        public async Task<bool> OnCloseConfirmedAsync()
        {
            // The null check covers a close before StartInstallationAsync ever ran.
            cancellationTokenSource?.Cancel();

            // The label is evaluated before UpdateUIAndPixelAsync sets AppState to Cancelled, so
            // it records the state at cancel time. Exceptions are swallowed so closing always
            // proceeds.
            await UpdateUIAndPixelAsync(new ProgressPixel(AppState.Cancelled, uiProgressValue, AppState.ToString(), stopwatch.ElapsedMilliseconds))
                .IgnoreExceptionsAsync()
                .ConfigureAwait(false);

            return true;
        }

        public async Task OnCloseResumedAsync()
        {
            // Sends only; AppState is not changed.
            await SendPixelAsync(new ProgressPixel(AppState.Resumed, uiProgressValue, AppState.ToString(), stopwatch.ElapsedMilliseconds))
                .IgnoreExceptionsAsync()
                .ConfigureAwait(false);
        }

        private async Task<AppInstallerResult> GetMainBundleUriFromAppInstallerAsync(CancellationToken token)
        {
            AppState = AppState.Initializing;

            AppInstallerResult answer;

            // if a prefetch ran at construction, await that; otherwise kick off a fresh probe now
            var prefetch = appInstallerPrefetchTask;
            // The prefetch is consumed once; a later run probes afresh with its own token.
            appInstallerPrefetchTask = null;

            if (prefetch != null)
            {
                try
                {
                    // The prefetch ignores cancellation, so a cancel does not interrupt this
                    // await.
                    answer = await prefetch;
                }
                catch
                {
                    // A failed prefetch is retried once with the run's token. If the retry throws,
                    // the exception reaches StartInstallationAsync.
                    answer = await appInstallerService.GetMsixLocationFromAppInstaller(token);
                }
            }
            else
            {
                answer = await appInstallerService.GetMsixLocationFromAppInstaller(token);
            }

            // Applied even when the probe failed, so its failure state is shown and reported.
            UpdateUIAndPixel(answer.Progress);

            if (answer is AppInstallerResult.Succeeded appInstallerResult)
            {
                var installedApp = launchService.GetLatestInstalledAppOrDefault();

                if (!forceInstall && installedApp != null)
                {
                    // an installed app was found, so installation is skipped
                    answer = answer with { Progress = new ProgressPixel(AppState.InstallFound, 10, installedApp, stopwatch.ElapsedMilliseconds) };
                    UpdateUIAndPixel(answer.Progress);
                    answer = answer with { Progress = new ProgressPixel(AppState.InstallSkipped, 80, installedApp, stopwatch.ElapsedMilliseconds) };
                    UpdateUIAndPixel(answer.Progress);
                }

                // Rebuilt so that Progress carries the last reported pixel and MustInstall
                // reflects the installed-app check.
                return new AppInstallerResult.Succeeded(
                    appInstallerResult.Version,
                    appInstallerResult.AppInstallerUrl,
                    appInstallerResult.BundleUrl,
                    answer.Progress,
                    forceInstall || installedApp is null);
            }

            return answer;
        }

        private async Task<InstallationResult> InstallPackageAsync(string appInstallerUrl, string bundleUrl, CancellationToken cancellationToken)
        {
            AppState = AppState.Installing;
            UpdateUIAndPixel(new ProgressPixel(AppState.Installing, CurrentProgress, null, stopwatch.ElapsedMilliseconds));

            // Linked to the run token, so cancelling the run also stops the fake progress.
            fakeProgressCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Not awaited; it runs alongside the install and ends when its token is cancelled.
            _ = RunFakeProgressAsync(fakeProgressCts.Token);

            var result = await installerService.InstallPackageAsync(appInstallerUrl, bundleUrl, cancellationToken);

            var ownedCts = fakeProgressCts;
            fakeProgressCts = null;
            ownedCts?.Cancel();

            // A success resets ErrorCode to null.
            ErrorCode = (result as InstallationResult.Failed)?.ErrorCode;
            UpdateUIAndPixel(result.Progress);

            return result;
        }

        private void UpdateUIAndPixel(ProgressPixel pixel)
        {
            // AppState and the crash reporter are updated synchronously before this returns; only
            // the send continues in the background.
            _ = UpdateUIAndPixelAsync(pixel);
        }

        private async Task UpdateUIAndPixelAsync(ProgressPixel pixel)
        {
            AppState = pixel.State;
            CrashReporter.Current.LastKnownProgress = pixel;
            await SendPixelAsync(pixel).ConfigureAwait(false);
        }

        private void SendPixel(ProgressPixel pixel) => SendPixelAsync(pixel).FireAndForgetSafe();

        private Task SendPixelAsync(ProgressPixel pixel)
        {
            return Task.Run(() =>
            {
                // Elapsed time is stamped at send time, replacing whatever the caller passed.
                // `with` yields a copy, so the caller's pixel is unchanged.
                return pixelService.SendPixelAsync(pixel with { ElapsedMilliseconds = stopwatch.ElapsedMilliseconds });
            });
        }

        private void UpdateUIWithLatestProgress(AppState state)
        {
            var rawState = state.ToString();
            // The resource key is the state's name, falling back to the raw name when no string
            // exists. Idle shows no text.
            var message = state == AppState.Idle ? string.Empty : resourceManager.GetString(rawState) ?? rawState;
            // Resource strings are format strings, where {0} becomes the percentage. Literal
            // braces must be doubled or Format throws.
            message = string.Format(message, currentProgress);

            UIProgressValue = currentProgress;
            TitleText = currentProgress == 0 || state.IsFailed() // Instead of showing 0%, the plain title is shown
                ? resourceManager.GetString("Install2Title")
                : string.Format(resourceManager.GetString("Install2ProgressTitle"), currentProgress);

            // Nothing in this class shows the bar again once a failed state has hidden it.
            if (state.IsFailed())
            {
                IsProgressTextWrapping = true;
                IsProgressBarVisible = false;
            }

            ProgressText = message;
        }

        // Eases the progress bar toward a ceiling while the installer reports no progress of its own.
        private async Task RunFakeProgressAsync(CancellationToken token)
        {
            // Starts from the current progress, so the bar never jumps back.
            double fake = currentProgress;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(FakeProgressTickMs, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Cancellation may arrive just as the delay completes.
                if (token.IsCancellationRequested) return;

                // never drift behind the real progress that other callbacks have already pushed past us
                fake = Math.Max(fake, currentProgress);

                // each tick closes FakeProgressDamping of the remaining gap to FakeProgressCeiling
                fake += (FakeProgressCeiling - fake) * FakeProgressDamping;

                // The cast truncates, so small steps show only after the value crosses the next
                // whole number.
                var target = (uint)fake;
                // Above 25 real progress, the eased value falls below it, so nothing is written.
                if (target > currentProgress)
                {
                    CurrentProgress = target;
                }
            }
        }

        private void OnProgressChanged(uint progress)
        {
            // real progress past the floor takes over from the fake progress
            if (progress > DependencyFloorProgress)
            {
                var ownedCts = fakeProgressCts;
                fakeProgressCts = null;
                ownedCts?.Cancel();
            }
            // Math.Max keeps progress from moving backward when the installer reports a lower
            // value after the fake progress.
            CurrentProgress = Math.Max(currentProgress, progress);
        }
        private void Notify(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
