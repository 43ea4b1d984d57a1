namespace LorveDor.Installer
{
    using System.Diagnostics;
    using System.Threading;
    using LorveDor.Installer.CrashReporting;
    using LorveDor.Installer.Installer;
    using LorveDor.Installer.Config;
    using LorveDor.Installer.Experiment;
    using LorveDor.Installer.Installer.Browsers;
    using LorveDor.Installer.Installer.Browsers.Chrome;
    using LorveDor.Installer.Installer.Browsers.Edge;
    using LorveDor.Installer.Installer.Browsers.Firefox;
    using LorveDor.Installer.Launch;
    using LorveDor.Installer.Pixels;
    using LorveDor.Installer.Xml;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Resources;
    using System.Threading.Tasks;

    /// <summary>
    /// Drives one install run: probe or override URL, package install, then launch. AppState and
    /// CurrentProgress re-render the title and progress text on every set. Those setters are called
    /// from Task.Run threads and the fake-progress loop as well as from the caller's thread.
    /// </summary>
    public class InstallerViewModel : IInstallerViewModel, INotifyPropertyChanged
    {
        private const string ClassName = nameof(InstallerViewModel);

        public const string SideloadOutcomePixel = "extension_sideload_outcome";

        private const string RegistryWriteFailedReason = "RegistryWriteFailed";

        private const string LaunchFailedReason = "LaunchFailed";
        private static readonly ResourceManager resourceManager = new ResourceManager("LorveDor.Installer.Properties.Strings", typeof(InstallerViewModel).Assembly);
        private readonly Stopwatch stopwatch = new Stopwatch();
        private readonly IAppInstallerXmlService appInstallerService;
        private readonly IMsixInstallerService installerService;
        private readonly IPixelService pixelService;
        private readonly ILaunchService launchService;
        private readonly IExtensionSideloadService extensionSideloadService;
        private readonly IChromeDetectionService chromeDetectionService;
        private readonly IEdgeDetectionService edgeDetectionService;
        private readonly IFirefoxDetectionService firefoxDetectionService;
        private readonly IInstalledExtensionReporter installedExtensionReporter;
        private readonly IAppConfiguration appConfiguration;
        private readonly IExperimentManager experimentManager;
        private CancellationTokenSource? cancellationTokenSource;
        private CancellationTokenSource? fakeProgressCts;
        /// <summary>
        /// Guards each compare-and-set of the progress, so the fake loop and real progress
        /// callbacks on other threads cannot move the bar backwards.
        /// </summary>
        private readonly object progressLock = new object();
        private Task<AppInstallerResult>? appInstallerPrefetchTask;
        private AppState appState = AppState.Idle;
        private uint currentProgress;
        private int? errorCode;
        private double uiProgressValue;
        private string titleText = resourceManager.GetString("Install2Title")!;
        private string progressText = string.Empty;
        private bool isProgressTextWrapping;
        private bool isButtonPanelVisible;
        private bool isProgressBarVisible = true;
        private bool isProgressBarPanelVisible = true;
        private bool isInstallButtonVisible = true;
        private bool isInstallationOptionsPanelVisible;
        private bool isFeatureListPanelVisible;
        private bool isExtensionCheckBoxEnabled;
        private bool isExtensionCheckBoxChecked;
        private bool isExtensionCheckBoxVisible = true;
        private bool isLaunchOnStartupChecked = true;
        private readonly bool chromeTargetViable;
        private readonly bool edgeTargetViable;
        private readonly bool firefoxTargetViable;
        private readonly bool anyTargetViable;
        private readonly IReadOnlyList<ExtensionTarget> installTargets;
        private bool isButtonlessInstallTreatment;
        private bool forceInstall;
        private Func<Task>? onInstallCompleteAsync;
        private Action? onLaunchFailed;
        private const int FakeProgressTickMs = 200;
        private const double FakeProgressCeiling = 25.0;
        private const double FakeProgressDamping = 0.025;
        /// <summary>
        /// Installer progress at or below this value leaves the fake progress running; only a
        /// higher value stops it.
        /// </summary>
        private const uint DependencyFloorProgress = 5;

        public event PropertyChangedEventHandler? PropertyChanged;

        public event EventHandler? CloseRequested;

        public AppState AppState
        {
            get => this.appState;
            set
            {
                this.appState = value;
                this.Notify(nameof(AppState));
                this.UpdateUIWithLatestProgress(value);
            }
        }

        public uint CurrentProgress
        {
            get => this.currentProgress;
            set
            {
                this.currentProgress = value;
                this.Notify(nameof(CurrentProgress));
                this.UpdateUIWithLatestProgress(this.AppState);
            }
        }

        public int? ErrorCode
        {
            get => this.errorCode;
            set
            {
                this.errorCode = value;
                this.Notify(nameof(ErrorCode));
            }
        }

        public double UIProgressValue
        {
            get => this.uiProgressValue;
            private set
            {
                this.uiProgressValue = value;
                this.Notify(nameof(UIProgressValue));
            }
        }

        public string TitleText
        {
            get => this.titleText;
            private set
            {
                this.titleText = value;
                this.Notify(nameof(TitleText));
            }
        }

        public string ProgressText
        {
            get => this.progressText;
            private set
            {
                this.progressText = value;
                this.Notify(nameof(ProgressText));
            }
        }

        public string FeatureItem1Text => resourceManager.GetString("Install2ListItem1")!;

        public string FeatureItemAiChatText => resourceManager.GetString("Install2ListItemAiChat")!;

        public string FeatureItem2Text => resourceManager.GetString("Install2ListItem2")!;

        public string FeatureItem3Text => resourceManager.GetString("Install2ListItem3")!;

        public string FeatureItem4Text => resourceManager.GetString("Install2ListItem4")!;

        public string InstallButtonText => resourceManager.GetString("Install2Button")!;

        public string LaunchOnStartupText => resourceManager.GetString("LaunchOnStartupCheckBox")!;

        public string ExtensionCheckBoxText => resourceManager.GetString("ExtensionCheckBox")!;

        public string ExtensionCheckBoxTooltipText => resourceManager.GetString("ExtensionTooltip")!;

        public string WelcomeText => resourceManager.GetString("SplashWelcomeTitle")!;

        public bool IsProgressTextWrapping
        {
            get => this.isProgressTextWrapping;
            private set
            {
                this.isProgressTextWrapping = value;
                this.Notify(nameof(IsProgressTextWrapping));
            }
        }

        public bool IsProgressBarVisible
        {
            get => this.isProgressBarVisible;
            private set
            {
                this.isProgressBarVisible = value;
                this.Notify(nameof(IsProgressBarVisible));
            }
        }

        public bool IsButtonPanelVisible
        {
            get => this.isButtonPanelVisible;
            private set
            {
                this.isButtonPanelVisible = value;
                this.Notify(nameof(IsButtonPanelVisible));
            }
        }

        public bool IsProgressBarPanelVisible
        {
            get => this.isProgressBarPanelVisible;
            private set
            {
                this.isProgressBarPanelVisible = value;
                this.Notify(nameof(IsProgressBarPanelVisible));
            }
        }

        public bool IsInstallButtonVisible
        {
            get => this.isInstallButtonVisible;
            private set
            {
                this.isInstallButtonVisible = value;
                this.Notify(nameof(IsInstallButtonVisible));
            }
        }

        public bool IsInstallationOptionsPanelVisible
        {
            get => this.isInstallationOptionsPanelVisible;
            private set
            {
                this.isInstallationOptionsPanelVisible = value;
                this.Notify(nameof(IsInstallationOptionsPanelVisible));
            }
        }

        public bool IsFeatureListPanelVisible
        {
            get => this.isFeatureListPanelVisible;
            private set
            {
                this.isFeatureListPanelVisible = value;
                this.Notify(nameof(IsFeatureListPanelVisible));
            }
        }

        public bool IsExtensionCheckBoxEnabled
        {
            get => this.isExtensionCheckBoxEnabled;
            private set
            {
                this.isExtensionCheckBoxEnabled = value;
                this.Notify(nameof(IsExtensionCheckBoxEnabled));
            }
        }

        public bool IsExtensionCheckBoxChecked
        {
            get => this.isExtensionCheckBoxChecked;
            set
            {
                this.isExtensionCheckBoxChecked = value;
                this.Notify(nameof(IsExtensionCheckBoxChecked));
            }
        }

        public bool IsExtensionCheckBoxVisible
        {
            get => this.isExtensionCheckBoxVisible;
            private set
            {
                this.isExtensionCheckBoxVisible = value;
                this.Notify(nameof(IsExtensionCheckBoxVisible));
            }
        }

        public bool IsLaunchOnStartupChecked
        {
            get => this.isLaunchOnStartupChecked;
            set
            {
                this.isLaunchOnStartupChecked = value;
                this.Notify(nameof(IsLaunchOnStartupChecked));
            }
        }

        /// <summary>
        /// True when the ButtonlessInstall experiment put this user in the treatment
        /// arm; the install button and options panel are then hidden.
        /// </summary>
        public bool AutoStartInstall => this.isButtonlessInstallTreatment;

        /// <summary>
        /// True when the extension checkbox is checked and the target list includes Firefox.
        /// </summary>
        public bool StayOnTopDuringInstall => this.IsExtensionCheckBoxChecked
            && this.installTargets.Contains(ExtensionTarget.Firefox);

        public IPixelService PixelService => this.pixelService;

        /// <summary>
        /// No confirmation is needed once launching has begun or after any failure.
        /// </summary>
        public bool RequiresCloseConfirmation
            => this.AppState != AppState.Launched
            && this.AppState != AppState.Launching
            && !this.AppState.IsFailed();

        public bool ForceInstall
        {
            set => this.forceInstall = value;
        }

        public bool PreviewInstall { get; set; }

        public Func<Task>? OnInstallCompleteAsync
        {
            set => this.onInstallCompleteAsync = value;
        }

        public Action? OnLaunchFailed
        {
            set => this.onLaunchFailed = value;
        }

        public InstallerViewModel(
            IAppInstallerXmlService appInstallerService,
            IMsixInstallerService installerService,
            IPixelService pixelService,
            ILaunchService launchService,
            IExtensionSideloadService extensionSideloadService,
            IChromeDetectionService chromeDetectionService,
            IEdgeDetectionService edgeDetectionService,
            IFirefoxDetectionService firefoxDetectionService,
            IInstalledExtensionReporter installedExtensionReporter,
            IAppConfiguration appConfiguration,
            IExperimentManager experimentManager)
        {
            this.appInstallerService = appInstallerService;
            this.installerService = installerService;
            this.pixelService = pixelService;
            this.launchService = launchService;
            this.extensionSideloadService = extensionSideloadService;
            this.chromeDetectionService = chromeDetectionService;
            this.edgeDetectionService = edgeDetectionService;
            this.firefoxDetectionService = firefoxDetectionService;
            this.installedExtensionReporter = installedExtensionReporter;
            this.appConfiguration = appConfiguration;
            this.experimentManager = experimentManager;
            // Subscribing before any progress write keeps early installer callbacks from being
            // missed. Setting 0 runs the Idle UI update, which gives empty progress text and the
            // plain title.
            this.installerService.ProgressChanged += this.OnProgressChanged;
            this.CurrentProgress = 0;

            // Not awaited. The report runs alongside the viability checks below.
            this.installedExtensionReporter.ReportAsync().FireAndForgetSafe();

            // Viability is computed once here and kept in readonly fields. Browsers or extensions
            // installed after the window opens are not seen.
            this.chromeTargetViable = this.IsChromeTargetViable();
            this.edgeTargetViable = this.IsEdgeTargetViable();
            this.firefoxTargetViable = this.IsFirefoxTargetViable();
            this.anyTargetViable = this.chromeTargetViable || this.edgeTargetViable || this.firefoxTargetViable;

            if (!this.anyTargetViable)
            {
                // No target to offer: hide the checkbox.
                this.IsExtensionCheckBoxVisible = false;
            }
            else
            {
                this.IsExtensionCheckBoxEnabled = true;
            }

            // Chrome can be viable yet absent from this list when no search extension id is
            // configured. In that case the checkbox stays visible with an empty list, the
            // selection pixel reports "none" and no extension is installed.
            this.installTargets = this.BuildInstallTargets();

            this.IsInstallationOptionsPanelVisible = true;
            this.IsFeatureListPanelVisible = true;

            // Override: "--buttonless-install=a" or "--buttonless-install=b" pins the arm.
            var armOverride = GetExperimentArmOverride("--buttonless-install");
            if (armOverride == "a" || armOverride == "b")
            {
                this.experimentManager.SetGroupOverride(ExperimentName.ButtonlessInstall, armOverride);
                this.pixelService.SendPixelAsync(
                    this.experimentManager.GetGroupEnrollmentPixel(ExperimentName.ButtonlessInstall)).FireAndForgetSafe();
                this.isButtonlessInstallTreatment = armOverride == "b";
            }
            else
            {
                // Only users with no viable extension target are eligible. Treatment therefore
                // never hides the options panel from someone who had an extension to choose.
                bool isEligible = armOverride == null && !this.anyTargetViable;
                this.experimentManager.SetEligible(ExperimentName.ButtonlessInstall, isEligible);
                this.isButtonlessInstallTreatment = this.EnrollInTreatment(
                    ExperimentName.ButtonlessInstall, isEligible);
            }

            // Windows version is unsupported, show a message.
            if (Environment.OSVersion.Version < new Version("10.0.19041.0"))
            {
                this.IsInstallButtonVisible = false;
                this.IsProgressBarPanelVisible = true;
                this.UpdateUIAndPixel(new ProgressPixel(AppState.UnsupportedWindowsVersion, 0, null, -1));
                return;
            }

            this.IsProgressBarPanelVisible = false;

            // The treatment removes the install button and the options panel.
            if (this.isButtonlessInstallTreatment)
            {
                this.IsButtonPanelVisible = false;
                this.IsInstallButtonVisible = false;
                this.IsInstallationOptionsPanelVisible = false;
            }
            else
            {
                this.IsButtonPanelVisible = true;
            }

            // The Idle pixel carries "Launched" as its label, with progress 0.
            this.UpdateUIAndPixel(new ProgressPixel(AppState.Idle, 0, "Launched", 0));

            // Prefetch the installer URL while the user decides on options;
            // skipped when the override makes the AppInstaller fallback pointless.
            if (string.IsNullOrEmpty(this.appConfiguration.MsixOverrideUrl))
            {
                // Started with CancellationToken.None, so closing the window does not stop this
                // fetch. Its result is consumed once in GetMainBundleUriFromAppInstallerAsync.
                this.appInstallerPrefetchTask = this.appInstallerService.GetMsixLocationFromAppInstaller(CancellationToken.None);
            }
        }

        private static string? GetExperimentArmOverride(string flagName)
            => CommandLineProvider.TryGetCommandLineParameter(flagName, out var value) ? value.Trim().ToLowerInvariant() : null;

        /// <summary>
        /// Sends the enrollment pixel for an eligible user and returns whether
        /// the user is enrolled in the treatment.
        /// </summary>
        private bool EnrollInTreatment(ExperimentName experiment, bool isEligible)
        {
            if (!isEligible)
            {
                return false; // Ineligible users stay in control.
            }

            this.pixelService.SendPixelAsync(
                this.experimentManager.GetGroupEnrollmentPixel(experiment)).FireAndForgetSafe();

            return this.experimentManager.IsEnrolled(experiment);
        }

        /// <summary>
        /// Chrome is viable when enabled in AppSettings, Chrome is installed, and the
        /// DDG search extension is not already installed in it.
        /// </summary>
        private bool IsChromeTargetViable()
            => this.appConfiguration.ChromeExtensionInstallEnabled
            && this.chromeDetectionService.IsChromeInstalled()
            && !this.installedExtensionReporter.IsBravovelExtensionInstalledInChrome();

        /// <summary>
        /// Edge is viable when enabled in AppSettings, Edge is installed, and the DDG
        /// search extension is not already installed in it.
        /// </summary>
        private bool IsEdgeTargetViable()
            => this.appConfiguration.EdgeExtensionInstallEnabled
            && this.edgeDetectionService.IsEdgeInstalled()
            && !this.installedExtensionReporter.IsBravovelExtensionInstalledInEdge();

        /// <summary>
        /// Firefox is viable when enabled in AppSettings, Firefox is installed, and the
        /// DDG search extension is not already installed in it.
        /// </summary>
        private bool IsFirefoxTargetViable()
            => this.appConfiguration.FirefoxExtensionInstallEnabled
            && this.firefoxDetectionService.IsFirefoxInstalled()
            && !this.installedExtensionReporter.IsBravovelExtensionInstalledInFirefox();

        /// <summary>
        /// Resolves viable targets into the list offered/selected at install time,
        /// dropping the Chrome target when no Chrome search extension id is configured.
        /// </summary>
        private IReadOnlyList<ExtensionTarget> BuildInstallTargets()
        {
            var targets = new List<ExtensionTarget>(3);

            if (this.chromeTargetViable && !string.IsNullOrEmpty(this.appConfiguration.ChromeSearchExtensionId))
            {
                targets.Add(ExtensionTarget.Chrome);
            }

            if (this.edgeTargetViable)
            {
                targets.Add(ExtensionTarget.Edge);
            }

            if (this.firefoxTargetViable)
            {
                targets.Add(ExtensionTarget.Firefox);
            }

            return targets;
        }

        /// <summary>
        /// Runs extension install, then the package fetch and install on a worker thread, then
        /// launch. Exceptions end in the unhandled-install-error state.
        /// </summary>
        public async Task StartInstallationAsync()
        {
            try
            {
                this.stopwatch.Restart();
                this.cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = this.cancellationTokenSource.Token;

                this.IsInstallButtonVisible = false;
                this.IsInstallationOptionsPanelVisible = false;
                this.IsProgressBarPanelVisible = true;
                this.IsFeatureListPanelVisible = true;
                this.UpdateUIAndPixel(new ProgressPixel(AppState.Initializing, 1, "Started", 1));

                bool launchOnStartupChecked = this.isLaunchOnStartupChecked;

                // Not awaited, unlike the selection pixel below. The install can start before this
                // send completes.
                this.pixelService.SendPixelAsync(
                    new Pixel(
                        "launch-on-startup",
                        new Dictionary<string, string>
                        {
                            { "enabled", launchOnStartupChecked.ToString().ToLowerInvariant() },
                        }));
                // Only sent when at least one browser target was viable at construction.
                if (this.isExtensionCheckBoxVisible)
                {
                    // Awaited, so the package work below does not begin until this send finishes.
                    await this.pixelService.SendPixelAsync(
                        new Pixel(
                            "extension_chrome_search_selected",
                            new Dictionary<string, string>
                            {
                                { "enabled", this.isExtensionCheckBoxChecked.ToString().ToLowerInvariant() },
                                { "targets", FormatTargets(this.installTargets) },
                            }));
                }

                var result = await Task.Run(
                    async () =>
                {
                    // Extensions go first and never throw out of this call, so a sideload failure
                    // cannot stop the package install.
                    this.TryInstallExtensions();

                    var overriddenMsixUrl = this.appConfiguration.MsixOverrideUrl;
                    // With an override, one URL is passed as both the AppInstaller and bundle URL.
                    // The installed-app check is skipped, so the package is always installed.
                    if (!string.IsNullOrEmpty(overriddenMsixUrl))
                    {
                        var result = await this.InstallPackageAsync(overriddenMsixUrl, overriddenMsixUrl, cancellationToken);
                        return result is InstallationResult.Succeeded;
                    }

                    var appInstallerResult = await this.GetMainBundleUriFromAppInstallerAsync(cancellationToken);
                    // The failure state was already pushed to the UI by
                    // GetMainBundleUriFromAppInstallerAsync. Returning false only skips the
                    // launch.
                    if (appInstallerResult is not AppInstallerResult.Succeeded succeededResult)
                    {
                        return false;
                    }

                    if (succeededResult.MustInstall)
                    {
                        var installResult = await this.InstallPackageAsync(
                            succeededResult.AppInstallerUrl,
                            succeededResult.BundleUrl,
                            cancellationToken);
                        return installResult is InstallationResult.Succeeded;
                    }

                    // MustInstall is false when an installed app was found without force. The flow
                    // goes straight to launch.
                    return true;
                });

                if (!result)
                {
                    return;
                }

                await this.CompleteAndLaunchAsync();
            }
            catch (Exception ex)
            {
                this.ErrorCode = ex.HResult;
                this.AppState = AppState.UnhandledInstallError;
                this.SendPixel(ProgressPixel.WithException(ex, AppState.UnhandledInstallError, this.CurrentProgress));
            }
            finally
            {
                // Stopped here, so pixels sent later (exit dialog, close) carry the elapsed time
                // at the end of the install.
                this.stopwatch.Stop();
            }
        }

        private async Task CompleteAndLaunchAsync()
        {
            // Built from the checkbox value at completion, not the value captured when
            // installation started.
            string launchArguments = $"--set-launch-on-startup={this.isLaunchOnStartupChecked.ToString().ToLowerInvariant()}";
            // Progress is set to 100 before the state change, so the Launching text and title are
            // formatted with 100.
            this.CurrentProgress = 100;
            this.AppState = AppState.Launching;

            // A launch-failed callback selects the no-splash path. On the splash path,
            // install-complete work runs before the launch instead of alongside it.
            if (this.onLaunchFailed != null)
            {
                await this.CompleteAndLaunchWithoutSplashAsync(launchArguments);
                return;
            }

            // Run install-complete work before launching.
            if (this.onInstallCompleteAsync != null)
            {
                await this.onInstallCompleteAsync();
            }

            if (await this.launchService.LaunchWithSplashAsync(launchArguments, postInstall: true) is
                LaunchResult.Succeeded)
            {
                // On a failed splash launch nothing else happens. The window stays open in the
                // Launching state.
                this.CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Launches without the splash while install-complete work runs concurrently.
        /// On success, closes the installer; on failure, invokes the launch-failed callback.
        /// </summary>
        private async Task CompleteAndLaunchWithoutSplashAsync(string launchArguments)
        {
            // Started before the install-complete work so the two overlap.
            var launchTask = Task.Run(() => this.launchService.LaunchAndWaitAsync(launchArguments));

            if (this.onInstallCompleteAsync != null)
            {
                await this.onInstallCompleteAsync();
            }

            if (await launchTask is LaunchResult.Succeeded)
            {
                this.CloseRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                this.onLaunchFailed!.Invoke();
            }
        }

        /// <summary>
        /// Sends a Cancelling pixel without changing AppState. The label is the name of the state
        /// the user interrupted.
        /// </summary>
        public void OnExitDialogShown() => this.SendPixel(new ProgressPixel(AppState.Cancelling, this.uiProgressValue, this.AppState.ToString(), this.stopwatch.ElapsedMilliseconds));

        public async Task<bool> OnCloseConfirmedAsync()
        {
            // Install tokens are cancelled, and the fake progress source is cancelled with them
            // because it is linked. The prefetch task is not linked to this source.
            this.cancellationTokenSource?.Cancel();
            // Pixel errors are swallowed so closing always proceeds. This method always returns
            // true.
            await this.UpdateUIAndPixelAsync(new ProgressPixel(AppState.Cancelled, this.uiProgressValue, this.AppState.ToString(), this.stopwatch.ElapsedMilliseconds)).IgnoreExceptionsAsync().ConfigureAwait(false);
            return true;
        }

        public async Task OnCloseResumedAsync() =>
            await this.SendPixelAsync(new ProgressPixel(AppState.Resumed, this.uiProgressValue, this.AppState.ToString(), this.stopwatch.ElapsedMilliseconds)).IgnoreExceptionsAsync().ConfigureAwait(false);

        /// <summary>
        /// Installs the selected optional extensions and reports the outcomes.
        /// Always returns normally so the core package install continues.
        /// </summary>
        private void TryInstallExtensions()
        {
            try
            {
                // The checkbox starts unchecked, so by default this returns at once.
                if (!this.isExtensionCheckBoxChecked || this.installTargets.Count == 0)
                {
                    return;
                }

                this.IsInstallationOptionsPanelVisible = false;
                bool chromeSelected = this.installTargets.Contains(ExtensionTarget.Chrome);
                // With the floor at 5 this sets 3 (5 - 2). Chrome success later raises it to
                // exactly 5. The field is uint, so a floor below 2 would wrap to a huge value
                // instead of going negative.
                this.CurrentProgress = DependencyFloorProgress - 2;

                if (chromeSelected)
                {
                    // Only Chrome reports progress through app states, so only Chrome gets a
                    // started state.
                    this.UpdateUIAndPixel(new ProgressPixel(AppState.ChromeExtensionInstallStarted, this.CurrentProgress, null, this.stopwatch.ElapsedMilliseconds));
                }

                // Synchronous. It blocks the worker thread until every selected target has a
                // result.
                var sideloadOutcome = this.extensionSideloadService.Install(this.installTargets);

                this.ReportOutcome(sideloadOutcome);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Extension installation failed: {ex}", "LorveDor-Installer-LorveDor.exe-InstallerViewModel");
                // Any exception is reported under the Chrome failed state, even when only Edge or
                // Firefox was selected.
                this.SendPixel(ProgressPixel.WithException(ex, AppState.ChromeExtensionInstallFailed, this.CurrentProgress));
            }
        }

        /// <summary>
        /// Reports each target's result: Chrome through its UI state and pixels,
        /// the other targets through the sideload outcome pixel.
        /// </summary>
        private void ReportOutcome(ExtensionSideloadOutcome outcome)
        {
            foreach (var entry in outcome.Results)
            {
                if (entry.Key == ExtensionTarget.Chrome)
                {
                    this.ReportChromeOutcome(entry.Value);
                }
                else
                {
                    this.SendSideloadPixel(entry.Key, entry.Value, outcome.EdgeScope);
                }
            }
        }

        /// <summary>
        /// Success moves progress to the dependency floor. Skip and failure only send pixels and
        /// leave progress unchanged.
        /// </summary>
        private void ReportChromeOutcome(ExtensionInstallResult result)
        {
            switch (result)
            {
                case ExtensionInstallResult.Succeeded:
                    // Raising progress to exactly the floor does not shut off the fake driver.
                    this.CurrentProgress = DependencyFloorProgress;
                    this.UpdateUIAndPixel(new ProgressPixel(AppState.ChromeExtensionInstalled, this.CurrentProgress, null, this.stopwatch.ElapsedMilliseconds));
                    break;
                case ExtensionInstallResult.Skipped skipped:
                    this.SendChromeSkipPixel(skipped.Reason);
                    break;
                case ExtensionInstallResult.Failed failed:
                    var properties = new Dictionary<string, string>
                    {
                        { "ErrorMessage", failed.ErrorMessage },
                        { "ErrorCode", failed.ErrorCode.ToString("X") },
                    };
                    this.SendPixel(new ProgressPixel(
                        AppState.ChromeExtensionInstallFailed,
                        this.CurrentProgress,
                        null,
                        this.stopwatch.ElapsedMilliseconds,
                        properties));
                    break;
                default:
                    Trace.WriteLine($"Unhandled extension install result: {result.GetType().Name}", "LorveDor-Installer-LorveDor.exe-InstallerViewModel");
                    break;
            }
        }

        private void SendChromeSkipPixel(SkipReason reason)
        {
            this.SendPixel(new ProgressPixel(
                AppState.ChromeExtensionInstallSkipped,
                this.CurrentProgress,
                null,
                this.stopwatch.ElapsedMilliseconds,
                new Dictionary<string, string> { { "SkipReason", reason.ToString() } }));
        }

        /// <summary>
        /// Sends one outcome pixel per non-Chrome target.
        /// </summary>
        private void SendSideloadPixel(ExtensionTarget target, ExtensionInstallResult result, RegistryScope? edgeScope)
        {
            var properties = new Dictionary<string, string>
            {
                { "browser", target.ToString().ToLowerInvariant() },
                { "outcome", OutcomeToken(result) },
            };
            if (result is ExtensionInstallResult.Skipped skipped)
            {
                properties["reason"] = skipped.Reason.ToString();
            }
            else if (result is ExtensionInstallResult.Failed failed)
            {
                // Firefox failures are tagged as launch failures. Edge failures are tagged as
                // registry write failures.
                properties["reason"] = target == ExtensionTarget.Firefox
                    ? LaunchFailedReason
                    : RegistryWriteFailedReason;
                properties["errorCode"] = failed.ErrorCode.ToString("X");
            }

            // The hive is added only for Edge, and only when the sideload reported a scope.
            if (target == ExtensionTarget.Edge && edgeScope.HasValue)
            {
                properties["hive"] = edgeScope.Value == RegistryScope.CurrentUser ? "hkcu" : "hklm";
            }

            this.pixelService.SendPixelAsync(new Pixel(SideloadOutcomePixel, properties)).FireAndForgetSafe();
        }

        private static string OutcomeToken(ExtensionInstallResult result)
            => result switch
            {
                ExtensionInstallResult.Succeeded => "installed",
                ExtensionInstallResult.Skipped => "skipped",
                _ => "failed",
            };

        /// <summary>
        /// For example, Chrome and Firefox give "chrome_firefox", and an empty list gives "none".
        /// </summary>
        private static string FormatTargets(IReadOnlyList<ExtensionTarget> targets)
            => targets.Count == 0
                ? "none"
                : string.Join("_", targets.Select(target => target.ToString().ToLowerInvariant()));

        /// <summary>
        /// Gets the MSIX bundle location from the AppInstaller file.
        /// </summary>
        private async Task<AppInstallerResult> GetMainBundleUriFromAppInstallerAsync(CancellationToken token)
        {
            this.AppState = AppState.Initializing;

            // Use the prefetch started in the constructor; fetch again if it failed.
            var prefetchTask = this.appInstallerPrefetchTask;
            // Cleared so the prefetch is used at most once. A later call fetches fresh with the
            // caller's token.
            this.appInstallerPrefetchTask = null;

            AppInstallerResult result;

            if (prefetchTask == null)
            {
                result = await this.appInstallerService.GetMsixLocationFromAppInstaller(token);
            }
            else
            {
                try
                {
                    // The prefetch ignores cancellation, so a cancel does not interrupt this
                    // await.
                    result = await prefetchTask;
                }
                catch
                {
                    // A faulted prefetch is retried once with the install token. A failure here
                    // propagates to the caller.
                    result = await this.appInstallerService.GetMsixLocationFromAppInstaller(token);
                }
            }

            // Pushed for every result. On failure this is the only UI update for the step.
            this.UpdateUIAndPixel(result.Progress);

            if (result is AppInstallerResult.Succeeded appInstallerResult)
            {
                // Check if there is newer version of the app already installed.
                // If developer/forcedInstall mode is set, we'll install the app anyway, every time.
                var installedApp = this.launchService.GetLatestInstalledAppOrDefault();
                // True whenever any installed app is returned and force is off. This line does not
                // compare versions itself.
                bool foundNewer = !this.forceInstall && installedApp is not null;
                if (foundNewer)
                {
                    // an installed app was found, so installation is skipped
                    // Weight the progress bar jumps if we can skip the install step.
                    result = result with { Progress = new ProgressPixel(AppState.InstallFound, 10, installedApp, this.stopwatch.ElapsedMilliseconds) };
                    this.UpdateUIAndPixel(result.Progress);
                    result = result with { Progress = new ProgressPixel(AppState.InstallSkipped, 80, installedApp, this.stopwatch.ElapsedMilliseconds) };
                    this.UpdateUIAndPixel(result.Progress);
                }

                return new AppInstallerResult.Succeeded(
                    appInstallerResult.Version,
                    appInstallerResult.AppInstallerUrl,
                    appInstallerResult.BundleUrl,
                    result.Progress,
                    !foundNewer);
            }

            return result;
        }

        /// <summary>
        /// Downloads the package from the AppInstaller file and installs it and sets the app state to Installing.
        /// </summary>
        private async Task<InstallationResult> InstallPackageAsync(string appInstallerUrl, string bundleUrl, CancellationToken cancellationToken)
        {
            this.AppState = AppState.Installing;
            this.UpdateUIAndPixel(new ProgressPixel(AppState.Installing, this.CurrentProgress, null, this.stopwatch.ElapsedMilliseconds));

            // Linked to the run token, so cancelling the run also stops the fake progress.
            // Drive a fake progress animation until real ProgressChanged
            // callbacks take over.
            this.fakeProgressCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Discarded. The loop catches its own cancellation, so cancelling does not fault it.
            _ = this.RunFakeProgressAsync(this.fakeProgressCts.Token);

            var installResult = await this.installerService.InstallPackageAsync(appInstallerUrl, bundleUrl, cancellationToken);

            // The source is taken and cleared in one step before cancelling, so OnProgressChanged
            // cannot cancel or dispose it again after this point.
            var cts = Interlocked.Exchange(ref this.fakeProgressCts, null);
            cts?.Cancel();
            cts?.Dispose();

            // Cleared to null on success, so a code from an earlier failed attempt does not
            // linger.
            this.ErrorCode = (installResult as InstallationResult.Failed)?.ErrorCode;

            this.UpdateUIAndPixel(installResult.Progress);

            return installResult;
        }

        private void UpdateUIAndPixel(ProgressPixel pixel)
            // AppState and the crash reporter are updated synchronously before this returns; only
            // the send continues in the background.
            => _ = this.UpdateUIAndPixelAsync(pixel);

        private async Task UpdateUIAndPixelAsync(ProgressPixel pixel)
        {
            this.AppState = pixel.State;
            CrashReporter.Current.LastKnownProgress = pixel;
            await this.SendPixelAsync(pixel).ConfigureAwait(false);
        }
        private void SendPixel(ProgressPixel pixel) => this.SendPixelAsync(pixel).FireAndForgetSafe();
        private Task SendPixelAsync(ProgressPixel pixel)
            // Elapsed time is stamped at send time, replacing whatever the caller passed.
            // `with` yields a copy, so the caller's pixel is unchanged.
            => Task.Run(() => this.pixelService.SendPixelAsync(pixel with { ElapsedMilliseconds = this.stopwatch.ElapsedMilliseconds }));

        /// <summary>
        /// Updates the UI texts and progress for the given state.
        /// </summary>
        private void UpdateUIWithLatestProgress(AppState state)
        {
            string resourceKey = state.ToString();
            // Idle shows no progress text. A missing resource falls back to the enum name, and {0}
            // in the template receives the current progress.
            string textTemplate = state == AppState.Idle ? string.Empty : (resourceManager.GetString(resourceKey) ?? resourceKey);
            // Resource strings are format strings, where {0} becomes the percentage. Literal
            // braces must be doubled or Format throws.
            string progressText = string.Format(textTemplate, this.currentProgress);
            this.UIProgressValue = this.currentProgress;
            // Shows the plain title at 0 or on failure. Otherwise the progress title is formatted
            // with the percentage, for example 42.
            this.TitleText = this.currentProgress == 0 || state.IsFailed()
                ? resourceManager.GetString("Install2Title")!
                : string.Format(resourceManager.GetString("Install2ProgressTitle")!, this.currentProgress);

            // Nothing shown here turns wrapping off or the bar back on once a failure state is
            // displayed.
            if (state.IsFailed())
            {
                this.IsProgressTextWrapping = true;
                this.IsProgressBarVisible = false;
            }

            this.ProgressText = progressText;
        }

        /// <summary>
        /// Eases toward FakeProgressCeiling until cancelled, and never lowers real progress.
        /// </summary>
        private async Task RunFakeProgressAsync(CancellationToken token)
        {
            // Starts from the current real value, so the animation never begins below it.
            double fake = this.currentProgress;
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

                if (token.IsCancellationRequested)
                {
                    break;
                }

                // Resync to any real progress that arrived since the last tick.
                fake = Math.Max(fake, this.currentProgress);
                // Each 200 ms tick closes 2.5% of the gap to 25. Starting at 3, one tick gives 3 +
                // 22 * 0.025 = 3.55. Starting at 0, after 25 ticks (5 s) it is about 11.7.
                // Reaching 24 takes about 127 ticks (25 s). The uint cast truncates, so this loop
                // alone never shows 25.
                fake += (FakeProgressCeiling - fake) * FakeProgressDamping;
                uint candidate = (uint)fake;
                // Only raises the bar. A lower candidate leaves the real value in place.
                lock (this.progressLock)
                {
                    if (candidate > this.currentProgress)
                    {
                        this.CurrentProgress = candidate;
                    }
                }
            }
        }

        private void OnProgressChanged(uint progress)
        {
            // Once real progress exceeds the floor, the fake driver is shut off.
            if (progress > DependencyFloorProgress)
            {
                var cts = Interlocked.Exchange(ref this.fakeProgressCts, null);
                cts?.Cancel();
                cts?.Dispose();
            }

            // Never let the bar move backwards.
            lock (this.progressLock)
            {
                this.CurrentProgress = Math.Max(this.currentProgress, progress);
            }
        }

        private void Notify(string propertyName) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
