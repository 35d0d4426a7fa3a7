/*
 * Drives the launcher's main window. It finds a client folder, loads the portal's file manifest,
 * verifies and repairs client files against it, starts the game, and checks for and downloads
 * launcher updates. The install, manifest, report, phase, launching and override fields feed
 * Recompute. Recompute passes them to PrimaryActionMachine.Decide to get the ActionState behind
 * the hero button and status line, then raises change notification for every property and
 * re-queries every command. Startup goes through InitializeAsync, while verify and repair share
 * RunOperationAsync, which owns the per-operation cancellation source. Outside events are
 * marshalled through S.Platform.Post, and Dispose cancels the lifetime token and unhooks them.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Infrastructure;
using Launcher.App.Services;
using Launcher.App.State;
using Launcher.Core;

namespace Launcher.App.ViewModels;

/// <summary>Main window view model: hero state, primary action, notice. The client operations live
/// in <see cref="MainViewModel"/> too, so exactly one action can own WoW.exe at a time.</summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Page keys bound by the view; NavigateCommand maps any value other than NewsPage to HomePage.
    /// </summary>
    public const string HomePage = "home";
    public const string NewsPage = "news";

    /// <summary>
    /// Source of services, settings, localizer and bootstrap; every derived property reads through
    /// it on each access, so a replaced bootstrap or profile shows up at once.
    /// </summary>
    private readonly AppViewModel _app;
    /// <summary>
    /// Cancelled only in Dispose. Its token reaches manifest fetches, launches, updater calls and
    /// the auto-refresh loop, and it is the parent of each operation's linked source.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Every command built through Track lands here, so RefreshAll can make each one re-evaluate
    /// its canExecute after state changes.
    /// </summary>
    private readonly List<IRelayCommand> _commands = [];

    /// <summary>
    /// Seeded from ActionInputs.Initial so bindings have a valid state before InitializeAsync runs;
    /// afterwards it is replaced only by Recompute.
    /// </summary>
    private ActionState _state = PrimaryActionMachine.Decide(ActionInputs.Initial);
    private ClientInstall? _install;
    private ClientManifest? _manifest;
    /// <summary>
    /// Set only when the manifest fetch fails with a trust error code, and cleared by the next
    /// successful fetch; while it is non-null, verify and repair stop before touching files.
    /// </summary>
    private LocText? _manifestTrustError;
    /// <summary>
    /// Last verification result, from which FilesToRepair is counted. It is dropped when a new
    /// folder is adopted, on a trust error, and after a Repaired or NothingToDo outcome; other
    /// repair outcomes keep it so the Update action stays offered.
    /// </summary>
    private VerifyReport? _report;
    /// <summary>
    /// RunVerifyAsync and RunRepairAsync return without doing anything unless this is Idle, so at
    /// most one verify or repair runs at a time.
    /// </summary>
    private OperationPhase _phase = OperationPhase.Idle;
    /// <summary>
    /// True only between PlayAsync's precondition checks and its finally; it keeps IsIdle false and
    /// makes a second PlayAsync return at once.
    /// </summary>
    private bool _launching;
    /// <summary>
    /// Set by LaunchAnywayAsync and cleared only when ApplyClientFolder adopts a folder; it lets
    /// PlayAsync continue past a version decision that forbids play.
    /// </summary>
    private bool _mismatchOverride;
    /// <summary>
    /// Non-null only while RunOperationAsync is running its body; IsWorking and CancelCommand's
    /// canExecute read it.
    /// </summary>
    private CancellationTokenSource? _opCts;
    private LocText? _notice;
    private bool _noticeIsError;
    private double _progressPercent;
    private bool _progressIndeterminate;
    private LocText? _progressText;
    private string _page = HomePage;
    /// <summary>
    /// Update banner state: a non-null version shows the banner, _updateReady turns it into the
    /// restart message, and _updateBusy stops a second RunSelfUpdateAsync from starting a parallel
    /// check.
    /// </summary>
    private string? _updateVersion;
    private int _updatePercent;
    private bool _updateReady;
    private bool _updateBusy;
    private bool _whatsNewExpanded = true;

    public MainViewModel(AppViewModel app)
    {
        _app = app;

        // The canExecute lambdas read live fields, but the UI only re-asks them when RefreshAll
        // calls NotifyCanExecuteChanged, so every state change has to end in Recompute or
        // RefreshAll.
        PrimaryCommand = Track(new AsyncRelayCommand(PrimaryAsync, () => _state.Enabled));
        LaunchAnywayCommand = Track(new AsyncRelayCommand(LaunchAnywayAsync, () => _state.ShowMismatchOverride));
        ChooseFolderCommand = Track(new AsyncRelayCommand(ChooseFolderAsync, () => IsIdle));
        // The null-forgiving _install access relies on the canExecute guard that the command is
        // only enabled with an install.
        OpenFolderCommand = Track(new RelayCommand(() => S.Platform.OpenFolder(_install!.Root), () => _install != null));
        VerifyCommand = Track(new AsyncRelayCommand(() => RunVerifyAsync(false, false), () => _install != null && IsIdle));
        // Cancel only signals the linked source; RunOperationAsync turns the resulting
        // OperationCanceledException into the cancelled notice.
        CancelCommand = Track(new RelayCommand(() => _opCts?.Cancel(), () => _opCts != null));
        CheckUpdatesCommand = Track(new AsyncRelayCommand(CheckForUpdatesAsync, () => IsIdle));
        RestartToUpdateCommand = Track(new RelayCommand(RestartToUpdate, () => _updateReady));
        SetLanguageCommand = Track(new AsyncRelayCommand<string?>(code => _app.ChangeLanguageAsync(code!)));
        SignOutCommand = Track(new AsyncRelayCommand(() => _app.SignOutAsync()));
        // Null and unknown page keys fall back to the home page.
        NavigateCommand = Track(new RelayCommand<string?>(p => CurrentPage = p == NewsPage ? NewsPage : HomePage));
        ShopCommand = Track(new RelayCommand(() => S.Platform.OpenUrl(ShopUrl!), () => ShopUrl != null));
        AccountCommand = Track(new RelayCommand(() => S.Platform.OpenUrl(AccountUrl!), () => AccountUrl != null));
        OpenLinkCommand = Track(new RelayCommand<string?>(url => S.Platform.OpenUrl(url!), url => !string.IsNullOrWhiteSpace(url)));
        DismissNoticeCommand = Track(new RelayCommand(() => SetNotice(null)));
        ToggleWhatsNewCommand = Track(new RelayCommand(() => WhatsNewExpanded = !WhatsNewExpanded));
        DownloadPageCommand = Track(new RelayCommand(() => S.Platform.OpenUrl(DownloadUrl!), () => DownloadUrl != null));
        // LaunchSettings gets getters rather than values, so it always sees the current install
        // and manifest, and it reports messages through the same notice as this view model.
        LaunchSettings = new LaunchSettingsViewModel(app, () => _install, () => _manifest, t => SetNotice(t));

        // All four subscriptions are removed again in Dispose.
        _app.Loc.LanguageChanged += OnLanguageChanged;
        _app.BootstrapChanged += OnBootstrapChanged;
        _app.PropertyChanged += OnAppPropertyChanged;
        S.Game.Exited += OnGameExited;
    }

    private AppServices S => _app.Services;

    private Localizer Loc => _app.Loc;

    private Bootstrap? B => _app.Bootstrap;

    public IAsyncRelayCommand PrimaryCommand { get; }

    public IAsyncRelayCommand LaunchAnywayCommand { get; }

    public IAsyncRelayCommand ChooseFolderCommand { get; }

    public IRelayCommand OpenFolderCommand { get; }

    public IAsyncRelayCommand VerifyCommand { get; }

    public IRelayCommand CancelCommand { get; }

    public IAsyncRelayCommand CheckUpdatesCommand { get; }

    public IRelayCommand RestartToUpdateCommand { get; }

    public IAsyncRelayCommand<string?> SetLanguageCommand { get; }

    public IAsyncRelayCommand SignOutCommand { get; }

    public IRelayCommand<string?> NavigateCommand { get; }

    public IRelayCommand ShopCommand { get; }

    public IRelayCommand AccountCommand { get; }

    public IRelayCommand<string?> OpenLinkCommand { get; }

    public IRelayCommand DismissNoticeCommand { get; }

    public IRelayCommand ToggleWhatsNewCommand { get; }

    public IRelayCommand DownloadPageCommand { get; }

    public LaunchSettingsViewModel LaunchSettings { get; }

    public ActionState State => _state;

    public ClientInstall? Install => _install;

    public ClientManifest? Manifest => _manifest;

    /// <summary>Why the manifest was refused (tampered / no server / no key), or null.</summary>
    public LocText? ManifestTrustError => _manifestTrustError;

    public bool IsManifestBlocked => _manifestTrustError != null;

    public VerifyReport? Report => _report;

    public OperationPhase Phase => _phase;

    public LocText? Notice => _notice;

    /// <summary>
    /// A running game counts as busy, so folder choice, verify and update checks stay disabled
    /// while the client is open as well as during an operation or launch.
    /// </summary>
    public bool IsIdle => _phase == OperationPhase.Idle && !_launching && !S.Game.IsRunning;

    /// <summary>Comparison of the client WE USE (installed or launch) against the server — the same
    /// decision the backend applies at auth and scenario join.</summary>
    public PlayDecision Decision => VersionPolicy.Decide(_install?.Build, ServerBuild);

    /// <summary>
    /// Both properties are recomputed from the current bootstrap on every read;
    /// LauncherUpdateRequired is also one of the state machine inputs.
    /// </summary>
    public string? MinLauncherVersion => LauncherVersionPolicy.EffectiveMinimum(B);

    public bool LauncherUpdateRequired => LauncherVersionPolicy.IsUpdateRequired(S.LauncherVersion, MinLauncherVersion);

    private string? DownloadUrl => NonEmpty(B?.Links?.Download);

    /// <summary>The download page is offered only when a launcher update is required and a download
    /// link is known.</summary>
    public bool ShowDownloadPage => LauncherUpdateRequired && DownloadUrl != null;

    /// <summary>Whole-number build the client builds MUST match: the number the portal transmits, with the
    /// label parsed as a fallback for an older portal that does not send it yet. One environment-wide
    /// value is what makes the player pick the matching client at install time.</summary>
    private int? ServerBuild => B == null
        ? null
        : (B.ClientBuildNumber > 0
            ? B.ClientBuildNumber
            : BuildInfoReader.Parse(B.ClientBuild ?? "")?.Build);

    /// <summary>
    /// Falls back to the localized app title when the bootstrap has no site name or an empty one.
    /// </summary>
    public string SiteName => B?.SiteName is { Length: > 0 } siteName ? siteName : Loc["app.title"];

    /// <summary>
    /// An em dash stands in for the build when the bootstrap has none.
    /// </summary>
    public string GameVersionText => Loc.Get("hero.game_version",
        ("build", B?.ClientBuild is { Length: > 0 } build ? build : "—"));

    public bool IsSignedIn => S.Auth.State == AuthState.SignedIn;

    public string? Email => S.Auth.Profile?.Account?.Email;

    public string AccountName => Email ?? Loc["profile.offline"];

    public string AccountText => Loc.Get("hero.account", ("account", AccountName));

    public bool IsOffline => _app.IsOffline;

    public string PrimaryLabel => Loc[_state.LabelKey];

    public bool PrimaryEnabled => _state.Enabled;

    public ClientStatus StatusKind => _state.Status;

    /// <summary>
    /// Only UpdateRequired and Mismatch need interpolated numbers; every other status is a plain
    /// lookup of the state's StatusKey.
    /// </summary>
    public string StatusText => _state.Status switch
    {
        ClientStatus.UpdateRequired => Loc.Get("status.update_required", ("count", FilesToRepair)),
        ClientStatus.Mismatch => Loc.Get("status.mismatch", ("client", Decision.ClientBuild), ("server", Decision.ServerBuild)),
        _ => Loc[_state.StatusKey],
    };

    /// <summary>
    /// Only the three listed actions carry a hint; Play, Update and any other action show an empty
    /// string.
    /// </summary>
    public string HintText => _state.Action switch
    {
        PrimaryAction.LocateFolder => Loc["hero.locate_hint"],
        PrimaryAction.Install => Loc["hero.install_hint"],
        PrimaryAction.UpdateLauncher => Loc.Get("update.required_body",
            ("current", S.LauncherVersion), ("min", MinLauncherVersion ?? "")),
        _ => "",
    };

    public bool ShowMismatchOverride => _state.ShowMismatchOverride;

    public string MismatchText => Loc.Get("mismatch.body", ("client", Decision.ClientBuild), ("server", Decision.ServerBuild));

    public bool ShowUnknownWarning => _state.BuildUnknownWarning;

    /// <summary>
    /// Empty when no client is adopted; an install with no known version shows "?".
    /// </summary>
    public string ClientInfoText => _install == null ? "" : Loc.Get("hero.client_at", ("path", _install.Root), ("version", _install.Version ?? "?"));

    /// <summary>
    /// Counts only non-Ok entries and gives 0 without a report; for example three entries with one
    /// Ok give 2.
    /// </summary>
    private int FilesToRepair => _report?.ToRepair.Count(f => f.State != FileState.Ok) ?? 0;

    // ---- notice / progress / pages ---------------------------------------------------

    public string NoticeText => Loc.Render(_notice);

    public bool HasNotice => _notice != null;

    public bool NoticeIsError => _noticeIsError;

    public bool IsWorking => _opCts != null;

    public double ProgressPercent => _progressPercent;

    public bool ProgressIndeterminate => _progressIndeterminate;

    public string ProgressText => Loc.Render(_progressText);

    /// <summary>
    /// IsHome and IsNews are raised only when SetProperty reports an actual change.
    /// </summary>
    public string CurrentPage
    {
        get => _page;
        set
        {
            if (SetProperty(ref _page, value))
            {
                OnPropertyChanged(nameof(IsHome));
                OnPropertyChanged(nameof(IsNews));
            }
        }
    }

    public bool IsHome => _page == HomePage;

    public bool IsNews => _page == NewsPage;

    /// <summary>
    /// Bootstrap lists fall back to empty arrays, so bindings and the Has* counters never see null.
    /// </summary>
    public IReadOnlyList<NewsItem> News => B?.News ?? Array.Empty<NewsItem>();

    public bool HasNews => News.Count > 0;

    public IReadOnlyList<string> WhatsNew => B?.WhatsNew ?? Array.Empty<string>();

    public IReadOnlyList<FeaturedItem> Featured => B?.Featured ?? Array.Empty<FeaturedItem>();

    public bool HasFeatured => Featured.Count > 0;

    public bool WhatsNewExpanded
    {
        get => _whatsNewExpanded;
        set => SetProperty(ref _whatsNewExpanded, value);
    }

    /// <summary>
    /// Rebuilt on every read, HasCharacters included. Each summary joins the localized level text,
    /// race and class with spaces, skipping blank parts, so a character with no class shows just
    /// the level text and race.
    /// </summary>
    public IReadOnlyList<CharacterItem> Characters =>
        (S.Auth.Profile?.Characters ?? Array.Empty<ProfileCharacter>())
        .Select(c => new CharacterItem(c.Name, string.Join(" ",
            new[] { Loc.Get("profile.level", ("level", c.Level)), c.Race, c.Class }.Where(s => !string.IsNullOrWhiteSpace(s))), c.Online))
        .ToList();

    public bool HasCharacters => Characters.Count > 0;

    /// <summary>
    /// Shop prefers the bootstrap link and then the profile's, while Account prefers the profile's
    /// link and then the bootstrap's; NonEmpty turns blank links into null so the commands stay
    /// disabled.
    /// </summary>
    private string? ShopUrl => NonEmpty(B?.Links?.Shop) ?? NonEmpty(S.Auth.Profile?.Links?.Shop);

    private string? AccountUrl => NonEmpty(S.Auth.Profile?.Links?.Account) ?? NonEmpty(B?.Links?.Account);

    // ---- footer / language -------------------------------------------------------------

    public IReadOnlyList<LanguageItem> LanguageItems => _app.LanguageItems;

    public string LanguageBadge => _app.LanguageBadge;

    /// <summary>"online" / "offline" / "unknown".</summary>
    public string ServerState => (B?.Server?.Status?.ToLowerInvariant()) switch
    {
        "online" => "online",
        "offline" => "offline",
        _ => "unknown",
    };

    /// <summary>
    /// An offline portal wins over any server status; the player count is shown only when
    /// PlayersOnline has a value.
    /// </summary>
    public string OnlineText => _app.IsOffline ? Loc["statusbar.portal_offline"]
        : ServerState switch
        {
            "online" => B?.Server?.PlayersOnline is int n ? Loc.Get("statusbar.online", ("count", n)) : Loc["statusbar.server_online"],
            "offline" => Loc["statusbar.server_offline"],
            _ => Loc["statusbar.server_unknown"],
        };

    public string? RealmName => NonEmpty(B?.Server?.Realm);

    /// <summary>The launcher's own version, shown in the status bar.</summary>
    public string VersionText => Loc.Get("statusbar.version", ("version", S.LauncherVersion));

    public bool HasUpdateBanner => _updateVersion != null;

    public bool UpdateReady => _updateReady;

    /// <summary>
    /// No banner text without a version; while downloading it shows the last percent reported by
    /// the updater's progress.
    /// </summary>
    public string UpdateBannerText => _updateVersion == null ? ""
        : _updateReady
            ? Loc.Get("update.ready", ("version", _updateVersion))
            : Loc.Get("update.downloading", ("version", _updateVersion), ("percent", _updatePercent));

    // ---- startup -------------------------------------------------------------------------

    public async Task InitializeAsync()
    {
        // Checking phase keeps IsIdle false while the manifest loads and the folder is detected;
        // the finally returns to Idle because RunVerifyAsync below refuses to start in any other
        // phase.
        _phase = OperationPhase.Checking;
        Recompute();

        try
        {
            await LoadManifestAsync();
            DetectClient();
        }
        finally
        {
            _phase = OperationPhase.Idle;
            Recompute();
        }

        // Repeated because DetectClient may have replaced the trust notice that LoadManifestAsync
        // set with its folder-detected notice.
        if (_manifestTrustError != null)
        {
            SetNotice(_manifestTrustError, error: true);
        }

        // When there are files to check, verify at startup.
        if (_install is not null && _manifest is { Files.Count: > 0 })
        {
            // Quiet, so a clean client or missing manifest produces no notice at startup; it needs
            // a manifest with at least one file to check.
            await RunVerifyAsync(repair: false, quiet: true);
        }

        // Not awaited, so startup finishes while the check runs; the task is kept so
        // ForceUpdateAsync can wait for it.
        SelfUpdateTask = CheckSelfUpdateAsync(false);
    }

    /// <summary>Periodic bootstrap refresh.</summary>
    public void StartAutoRefresh(TimeSpan every)
    {
        // Runs on the thread pool, but each refresh is posted to the platform and awaited through
        // the completion source, so refreshes never overlap. The finally completes it even when
        // the refresh throws, so the loop keeps ticking; cancelling _life ends the wait and the
        // loop.
        var ct = _life.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                using var timer = new PeriodicTimer(every);
                while (await timer.WaitForNextTickAsync(ct))
                {
                    var done = new TaskCompletionSource();
                    S.Platform.Post(async () =>
                    {
                        try { await _app.RefreshBootstrapAsync(ct); }
                        catch { /* offline: keep what we have */ }
                        finally { done.TrySetResult(); }
                    });
                    await done.Task;
                }
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    private async Task LoadManifestAsync()
    {
        // Without a portal the manifest fields keep their current values, which leaves
        // verification unavailable.
        if (!_app.HasPortal)
        {
            return; // no configured distribution portal — no manifest, fileless install.
        }

        try
        {
            _manifest = await S.Api.GetManifestAsync(_life.Token);
            _manifestTrustError = null;
        }
        catch (PortalApiException e) when (ManifestSignatureVerifier.IsTrustError(e.Code))
        {
            // Tampered / unsignable manifest: we refuse to check files against it rather than trust it.
            _manifest = null;
            _report = null;
            _manifestTrustError = TrustMessage(e.Code);
            SetNotice(_manifestTrustError, error: true);
        }
        catch
        {
            // fileless install or offline: verification simply stays unavailable
        }
    }

    /// <summary>The user-facing message for a manifest trust failure — actionable, never "update failed".</summary>
    public static LocText TrustMessage(string code) => code switch
    {
        ManifestSignatureVerifier.UnsignedCode => new LocText("manifest.unsigned"),
        ManifestSignatureVerifier.NoKeyCode => new LocText("manifest.no_key"),
        _ => new LocText("manifest.bad_signature"),
    };

    /// <summary>
    /// Auto-detection starts from the saved path; the first candidate root that Inspect accepts is
    /// adopted. The setting is saved and a notice shown only when that root differs from the saved
    /// one, compared ignoring case. If no candidate qualifies, _install keeps its value.
    /// </summary>
    private void DetectClient()
    {
        try
        {
            var current = _app.Settings.ClientPath;

            foreach (var root in S.Discovery.AutoDetect(current))
            {
                var install = S.Discovery.Inspect(root, _manifest?.Launch);
                if (install is null)
                {
                    continue;
                }

                _install = install;
                if (!string.Equals(current, install.Root, StringComparison.OrdinalIgnoreCase))
                {
                    _app.Settings.ClientPath = install.Root;
                    _app.SaveSettings();
                    SetNotice(new LocText("folder.detected", ("path", install.Root)));
                }
                return;
            }
        }
        catch
        {
            // detection is best-effort
        }
    }

    // ---- the single primary action ---------------------------------------------------------

    private Task PrimaryAsync()
    {
        // Dispatches on the action chosen by the last Recompute; Install finishes synchronously,
        // and an action with no case does nothing.
        switch (_state.Action)
        {
            case PrimaryAction.Install:
                InstallClient();
                return Task.CompletedTask;
            case PrimaryAction.LocateFolder:
                return ChooseFolderAsync();
            case PrimaryAction.Update:
                return RunRepairAsync();
            case PrimaryAction.Play:
                return PlayAsync();
            case PrimaryAction.UpdateLauncher:
                return ForceUpdateAsync();
            default:
                return Task.CompletedTask;
        }
    }

    private void InstallClient()
    {
        // The URL may be null; the notice follows whatever the platform's OpenUrl reports.
        var url = _manifest?.BaseClient?.Url;
        if (S.Platform.OpenUrl(url))
        {
            SetNotice(new LocText("install.opened"));
        }
        else
        {
            SetNotice(new LocText("install.failed"), error: true);
        }
    }

    public async Task PlayAsync()
    {
        // The guards run in order: re-entry, required launcher update, no client, no valid
        // realmlist host, then a version decision that forbids play without an override. Each one
        // except re-entry and the version case leaves an error notice.
        if (_launching || S.Game.IsRunning)
        {
            return;
        }

        if (LauncherUpdateRequired)
        {
            SetNotice(new LocText("update.blocked"), error: true);
            return;
        }

        if (_install is null)
        {
            SetNotice(new LocText("launch.no_client"), error: true);
            return;
        }

        // WTF/realmlist.wtf is written there at start, so it has to exist and be valid.
        var host = B?.RealmlistHost;
        if (host == null || !WtfConfig.IsValidHost(host))
        {
            SetNotice(new LocText("launch.no_bootstrap"), error: true);
            return;
        }

        if (!VersionPolicy.AllowsPlay(Decision) && !_mismatchOverride)
        {
            return; // the mismatch panel is visible; Ignore is an explicit choice
        }

        // From here on the finally always clears _launching and recomputes, including after the
        // Unconfigured and skipped-tool returns.
        _launching = true;
        Recompute();
        try
        {
            // Read the external-launch settings and resolve the tool path in one place, on a
            // background thread. `_notice` is a UI field, so every reason NOT to use the external
            // launcher has to come back out as a value rather than being written from in here.
            var settings = _app.Settings;
            // Locals are captured before the await, so the resolver and the launch call use the
            // same settings, install and launch section even if the fields change meanwhile.
            var install = _install;
            var launch = _manifest?.Launch;
            var resolved = await Task.Run(() => LaunchModeResolver.Resolve(settings, launch, install.Root));
            // An Unconfigured resolution means the external launcher is selected but not usable,
            // so the game is not started at all.
            if (resolved.Source == LaunchSource.Unconfigured)
            {
                SetNotice(new LocText("launch.external_not_set"), error: true);
                return;
            }

            var r = await S.Game.LaunchAsync(install, host, launch,
                ConnectionProviders.For(resolved), resolved.ToolPath, _life.Token);

            // A manifest-provided tool the user has not enabled is skipped — say so, the
            // client still starts.
            if (r.Status == LaunchStatus.Started
                && resolved.Source == LaunchSource.Direct
                && resolved.ManifestRejection != ExternalRejection.None)
            {
                SetNotice(new LocText("launch.server_tool_skipped"));
                return;
            }

            // Any status other than Started counts as an error notice.
            SetNotice(LaunchMessage(r), error: r.Status != LaunchStatus.Started);
        }
        catch (Exception e)
        {
            SetNotice(new LocText("launch.failed", ("error", e.Message)), error: true);
        }
        finally
        {
            _launching = false;
            Recompute();
        }
    }

    /// <summary>
    /// Unlisted statuses share the generic failure text; a missing error detail becomes an empty
    /// string.
    /// </summary>
    public static LocText LaunchMessage(LaunchResult r) => r.Status switch
    {
        LaunchStatus.Started => new LocText("launch.started"),
        LaunchStatus.AlreadyRunning => new LocText("launch.already_running"),
        LaunchStatus.ExecutableMissing => new LocText("launch.exe_missing"),
        LaunchStatus.PortalWriteFailed => new LocText("launch.portal_failed", ("error", r.Error ?? "")),
        LaunchStatus.ConnectionFailed => new LocText("launch.connection_failed", ("error", r.Error ?? "")),
        _ => new LocText("launch.failed", ("error", r.Error ?? "")),
    };

    private async Task LaunchAnywayAsync()
    {
        // The override stays set after this launch; Recompute runs first so the state reflects it
        // before PlayAsync checks it.
        _mismatchOverride = true;
        Recompute();
        await PlayAsync();
    }

    // ---- manual client folder ------------------------------------------------------------------

    private async Task ChooseFolderAsync()
    {
        // The picker opens at the current install, or else the saved path; a null result means the
        // user cancelled.
        var picked = S.Platform.PickFolder(Loc["folder.picker_title"], _install?.Root ?? _app.Settings.ClientPath);
        if (picked is null)
        {
            return;
        }

        if (ApplyClientFolder(picked))
        {
            // Verify the chosen folder against the manifest right away. Without a manifest there
            // is nothing to check, and the folder is used as-is.
            if (_manifest is { Files.Count: > 0 })
            {
                await RunVerifyAsync(repair: false, quiet: true);
            }
        }
    }

    /// <summary>Adopt a folder the user pointed at (typed or picked). False when it is not a
    /// vanilla WoW 3.3.5 client.</summary>
    public bool ApplyClientFolder(string path)
    {
        ClientInstall? install;
        try
        {
            // An exception from Inspect is treated the same as a folder it rejects.
            install = S.Discovery.Inspect(path, _manifest?.Launch);
        }
        catch
        {
            install = null;
        }

        if (install is null)
        {
            SetNotice(new LocText("folder.invalid"), error: true);
            return false;
        }

        _install = install;
        // The report and override belonged to the previous folder, so they are reset with the new
        // install.
        _report = null;
        _mismatchOverride = false;

        _app.Settings.ClientPath = install.Root;
        _app.SaveSettings();

        // Update the folder right after selection: point it at the auth server at once.
        var host = B?.RealmlistHost;
        // With a valid realmlist host the folder's config is pointed at it straight away, and a
        // write error becomes an error notice; without a host the folder is only adopted.
        if (host != null && WtfConfig.IsValidHost(host))
        {
            var portal = WtfConfig.SetPortal(install.ConfigWtfPath, host);
            SetNotice(portal.Result == PortalResult.Error
                ? new LocText("folder.portal_failed", ("error", portal.Error ?? ""))
                : new LocText("folder.set_portal", ("path", install.Root)),
                error: portal.Result == PortalResult.Error);
        }
        else
        {
            SetNotice(new LocText("folder.set", ("path", install.Root)));
        }

        Recompute();
        return true;
    }

    // ---- verification & repair --------------------------------------------------------------------

    public async Task RunVerifyAsync(bool repair, bool quiet)
    {
        // The guards run in order: no client, no manifest (one reload is tried), trust error, no
        // manifest after the reload, then a busy phase. The trust error is shown even when quiet
        // is set.
        if (_install is null)
        {
            if (!quiet)
            {
                SetNotice(new LocText("launch.no_client"), error: true);
            }
            return;
        }

        if (_manifest is null)
        {
            await LoadManifestAsync();
        }

        if (_manifestTrustError != null)
        {
            SetNotice(_manifestTrustError, error: true);
            return;
        }

        if (_manifest is null)
        {
            if (!quiet)
            {
                SetNotice(new LocText("verify.no_manifest"), error: true);
            }
            return;
        }

        if (_phase != OperationPhase.Idle)
        {
            return;
        }

        // Everything below runs inside RunOperationAsync, so cancellation and unexpected
        // exceptions become notices and the phase returns to Idle.
        await RunOperationAsync(OperationPhase.Checking, async ct =>
        {
            VerifyReport report;
            try
            {
                report = await S.Repair.VerifyAsync(_install.Root, _manifest, Progress(), ct);
            }
            catch (RepairRefusedException)
            {
                if (!quiet)
                {
                    SetNotice(new LocText("repair.game_running"), error: true);
                }
                return;
            }

            _report = report;
            // The same count as the status line: entries in ToRepair whose status is not Ok.
            var toRepair = FilesToRepair;

            if (toRepair == 0)
            {
                if (!quiet)
                {
                    SetNotice(new LocText("verify.ok"));
                }
                return;
            }

            // With repair set, the repair runs inside the same operation and token;
            // RepairCoreAsync switches the phase to Downloading itself.
            if (repair)
            {
                await RepairCoreAsync(report, ct);
            }
            else if (!quiet)
            {
                SetNotice(new LocText("verify.found", ("count", toRepair)));
            }
        });
    }

    public async Task RunRepairAsync()
    {
        if (_manifestTrustError != null)
        {
            SetNotice(_manifestTrustError, error: true);
            return;
        }

        // Without a usable report, or with nothing to repair, it falls back to a fresh verify that
        // repairs whatever it finds.
        if (_report == null || FilesToRepair == 0 || _install is null || _manifest is null)
        {
            await RunVerifyAsync(repair: true, quiet: false);
            return;
        }

        if (_phase != OperationPhase.Idle)
        {
            return;
        }

        // The report is captured before the operation so the repair works on the report that
        // passed the checks above.
        var report = _report;
        await RunOperationAsync(OperationPhase.Downloading, ct => RepairCoreAsync(report, ct));
    }

    private async Task RepairCoreAsync(VerifyReport report, CancellationToken ct)
    {
        // Checked again because a verify can reload the manifest just before this runs.
        if (_manifestTrustError != null || _manifest is null)
        {
            SetNotice(_manifestTrustError ?? new LocText("verify.no_manifest"), error: true);
            return;
        }

        // Needed when called from a verify, which started in the Checking phase.
        _phase = OperationPhase.Downloading;
        Recompute();

        var result = await S.Repair.RepairAsync(_install!.Root, _manifest, report, Progress(), ct);

        // Only Repaired and NothingToDo drop the report; rolled-back, game-running, no-space and
        // failed outcomes keep it, so the primary action still offers the update.
        switch (result.Outcome)
        {
            case RepairOutcome.Repaired:
                _report = null;
                SetNotice(new LocText("verify.repaired", ("count", result.Replaced.Count)));
                break;
            case RepairOutcome.NothingToDo:
                _report = null;
                SetNotice(new LocText("verify.ok"));
                break;
            case RepairOutcome.RolledBack:
                SetNotice(new LocText("verify.rolled_back"), error: true);
                break;
            case RepairOutcome.GameRunning:
                SetNotice(new LocText("repair.game_running"), error: true);
                break;
            case RepairOutcome.InsufficientSpace:
                SetNotice(new LocText("repair.no_space",
                    ("required", SizeText(result.RequiredBytes)),
                    ("available", SizeText(result.AvailableBytes))), error: true);
                break;
            default:
                SetNotice(new LocText("verify.failed", ("error", result.Error ?? "")), error: true);
                break;
        }
    }

    private async Task RunOperationAsync(OperationPhase phase, Func<CancellationToken, Task> body)
    {
        // Linked to _life, so disposing the view model cancels the running operation as well as
        // the Cancel command.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _opCts = cts;
        _phase = phase;
        // Progress starts indeterminate with no text until the first report from the Progress
        // callback.
        _progressPercent = 0;
        _progressIndeterminate = true;
        _progressText = null;
        Recompute();

        try
        {
            await body(cts.Token);
        }
        catch (OperationCanceledException)
        {
            SetNotice(new LocText("verify.cancelled"));
        }
        catch (Exception e)
        {
            SetNotice(new LocText("verify.failed", ("error", e.Message)), error: true);
        }
        finally
        {
            // _opCts is cleared before the using disposes the source, and the phase returns to
            // Idle whatever the body did.
            _opCts = null;
            _phase = OperationPhase.Idle;
            Recompute();
        }
    }

    /// <summary>
    /// Example: 1610612736 bytes is at least 1 GiB and shows 1.5 GB; 51200 bytes is about 0.05 MB,
    /// which rounds to 0 and is raised to the 0.1 floor. Null or negative sizes show "?".
    /// </summary>
    public static LocText SizeText(long? bytes) => bytes is null or < 0
        ? new LocText("size.mb", ("value", "?"))
        : bytes >= 1024L * 1024 * 1024
            ? new LocText("size.gb", ("value", Math.Round(bytes.Value / (1024.0 * 1024 * 1024), 1)))
            : new LocText("size.mb", ("value", Math.Max(0.1, Math.Round(bytes.Value / (1024.0 * 1024), 1))));

    /// <summary>
    /// A fresh reporter per call; UiProgress takes the platform, and the callback raises only the
    /// three progress properties instead of a full refresh. Example: Done 30 of Total 120 gives 25
    /// percent, while a Total of 0 or less gives indeterminate and 0. Stages other than download
    /// and apply are shown as verify.
    /// </summary>
    private IProgress<RepairProgress> Progress() => new UiProgress<RepairProgress>(S.Platform, p =>
    {
        _progressIndeterminate = p.Total <= 0;
        _progressPercent = p.Total > 0 ? Math.Clamp(p.Done * 100.0 / p.Total, 0, 100) : 0;
        var stageKey = p.Stage is "download" or "apply" ? p.Stage : "verify";
        _progressText = new LocText("progress.line",
            ("stage", new LocText("stage." + stageKey)),
            ("percent", (int)Math.Round(_progressPercent)));
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(ProgressIndeterminate));
        OnPropertyChanged(nameof(ProgressText));
    });

    // ---- updates --------------------------------------------------------------------------------

    public async Task CheckForUpdatesAsync()
    {
        // The bootstrap is refreshed first so the feed URL and portal data are current, then the
        // manifest is reloaded and the state recomputed before the self-update check.
        await _app.RefreshBootstrapAsync();
        await LoadManifestAsync();
        Recompute();
        await CheckSelfUpdateAsync(userInitiated: true);

        // Opening Updates with a present-but-wrong client must actually rescan — not just
        // announce versions.
        if (_manifestTrustError != null)
        {
            SetNotice(_manifestTrustError, error: true);
            return;
        }

        if (_install is not null && _manifest is { Files.Count: > 0 })
        {
            await RunVerifyAsync(repair: false, quiet: true);
        }
    }

    public async Task CheckSelfUpdateAsync(bool userInitiated)
    {
        var (outcome, detail) = await RunSelfUpdateAsync(userInitiated);

        // Startup calls pass false; Busy and Cancelled get no notice even when the user asked,
        // because the switch has no case for them.
        if (!userInitiated)
        {
            return; // the banner carries the result; no notice in the startup path
        }

        switch (outcome)
        {
            case UpdateOutcome.NotInstalled:
                SetNotice(new LocText("update.dev"));
                break;
            case UpdateOutcome.NoFeed:
                SetNotice(new LocText("update.no_feed"));
                break;
            case UpdateOutcome.None:
                SetNotice(new LocText("update.none"));
                break;
            case UpdateOutcome.Ready:
                SetNotice(new LocText("update.ready", ("version", _updateVersion!)));
                break;
            case UpdateOutcome.Failed:
                SetNotice(new LocText("update.failed", ("error", detail ?? "")), error: true);
                break;
        }
    }

    /// <summary>Unconditional update (the hero button's "Update launcher" action): wait out an
    /// in-flight background check, then install or surface the reason updating is impossible.</summary>
    public async Task ForceUpdateAsync()
    {
        // Waiting for the startup check means _updateBusy is clear and a completed download is
        // seen as Ready; its exceptions are ignored because the call below reports again.
        var pending = SelfUpdateTask;
        if (pending is { IsCompleted: false })
        {
            try { await pending; } catch { }
        }

        var (outcome, detail) = await RunSelfUpdateAsync(userInitiated: true);
        switch (outcome)
        {
            // Ready goes straight to applying and restarting instead of showing a notice.
            case UpdateOutcome.Ready:
                RestartToUpdate();
                break;
            case UpdateOutcome.NotInstalled:
                SetNotice(new LocText("update.required_dev"), error: true);
                break;
            case UpdateOutcome.NoFeed:
                SetNotice(new LocText("update.required_no_feed"), error: true);
                break;
            case UpdateOutcome.None:
                // Nothing newer on this channel — distinct wording: the button press concluded
                // "update required", so a bare "you are up to date" would contradict it.
                SetNotice(new LocText("update.required_none"), error: true);
                break;
            case UpdateOutcome.Failed:
                SetNotice(new LocText("update.failed", ("error", detail ?? "")), error: true);
                break;
        }
    }

    /// <summary>The single update implementation shared by the startup check, the Settings button and
    /// the required-update banner — so every path gives the same verdict and leaves the state
    /// machine (<see cref="RestartToUpdateCommand"/>) enabled when an update is ready.</summary>
    private async Task<(UpdateOutcome, string?)> RunSelfUpdateAsync(bool userInitiated)
    {
        // The checks run in order: not installed, no feed, already downloaded, check in progress;
        // only after all four is the busy flag taken.
        if (!S.Updater.IsInstalled)
        {
            return (UpdateOutcome.NotInstalled, null);
        }

        // A launcher with no update source says so instead of behaving as though it can never update.
        var feed = NonEmpty(B?.Launcher?.FeedUrl);
        if (feed is null)
        {
            return (UpdateOutcome.NoFeed, null);
        }

        // Once a download has completed, later calls answer Ready without contacting the feed
        // again.
        if (_updateReady)
        {
            return (UpdateOutcome.Ready, null);
        }

        if (_updateBusy)
        {
            return (UpdateOutcome.Busy, null);
        }

        _updateBusy = true;
        try
        {
            if (userInitiated)
            {
                SetNotice(new LocText("update.checking"));
            }

            var info = await S.Updater.CheckAsync(feed, _life.Token);
            if (info is null)
            {
                return (UpdateOutcome.None, null);
            }

            _updateVersion = info.NewVersion;
            _updatePercent = 0;
            // RefreshAll rather than Recompute, because the update fields are not inputs to the
            // state machine; the banner and RestartToUpdateCommand read them.
            RefreshAll();

            await S.Updater.DownloadAsync(new UiProgress<int>(S.Platform, p =>
            {
                _updatePercent = p;
                OnPropertyChanged(nameof(UpdateBannerText));
            }), _life.Token);

            _updateReady = true;
            SetNotice(new LocText("update.ready", ("version", _updateVersion!)));
            return (UpdateOutcome.Ready, null);
        }
        catch (OperationCanceledException)
        {
            return (UpdateOutcome.Cancelled, null);
        }
        catch (Exception e)
        {
            // A failure after the download completed keeps the version so the restart banner
            // stays; otherwise the banner is removed.
            if (!_updateReady)
            {
                _updateVersion = null;
            }
            return (UpdateOutcome.Failed, e.Message);
        }
        finally
        {
            // The finally clears the busy flag and refreshes on every outcome, including the early
            // None return.
            _updateBusy = false;
            RefreshAll();
        }
    }

    /// <summary>
    /// Set only by InitializeAsync.
    /// </summary>
    public Task? SelfUpdateTask { get; private set; }

    private void RestartToUpdate()
    {
        // A failure to apply the update is shown as a notice instead of propagating to the
        // command.
        try
        {
            S.Updater.ApplyAndRestart();
        }
        catch (Exception e)
        {
            SetNotice(new LocText("update.failed", ("error", e.Message)), error: true);
        }
    }

    // ---- plumbing -------------------------------------------------------------------------------

    private void SetNotice(LocText? text, bool error = false)
    {
        _notice = text;
        // Clearing the notice also clears the error flag, whatever was passed.
        _noticeIsError = error && text != null;
        OnPropertyChanged(nameof(Notice));
        OnPropertyChanged(nameof(NoticeText));
        OnPropertyChanged(nameof(HasNotice));
        OnPropertyChanged(nameof(NoticeIsError));
    }

    public void Recompute()
    {
        // Decision is passed as null without an install, so the mismatch rules only apply once a
        // client folder is known.
        var inputs = new ActionInputs(
            ClientFound: _install != null,
            BaseClientAvailable: !string.IsNullOrWhiteSpace(_manifest?.BaseClient?.Url),
            Phase: _phase,
            FilesToRepair: FilesToRepair,
            Decision: _install == null ? null : Decision,
            MismatchOverride: _mismatchOverride,
            GameRunning: S.Game.IsRunning,
            Launching: _launching,
            LauncherOutdated: LauncherUpdateRequired);

        _state = PrimaryActionMachine.Decide(inputs);
        RefreshAll();
    }

    private void RefreshAll()
    {
        OnPropertyChanged(string.Empty); // every property
        foreach (var c in _commands)
        {
            c.NotifyCanExecuteChanged();
        }
    }

    private T Track<T>(T command) where T : IRelayCommand
    {
        _commands.Add(command);
        return command;
    }

    /// <summary>
    /// A language change alters only text, so RefreshAll is enough; bootstrap changes and game exit
    /// change state machine inputs and need Recompute.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e) => S.Platform.Post(RefreshAll);

    private void OnBootstrapChanged(object? sender, EventArgs e) => S.Platform.Post(Recompute);

    private void OnGameExited(object? sender, EventArgs e) => S.Platform.Post(Recompute);

    /// <summary>
    /// Only IsOffline is forwarded; other app property changes are ignored.
    /// </summary>
    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppViewModel.IsOffline))
        {
            S.Platform.Post(RefreshAll);
        }
    }

    /// <summary>
    /// Treats whitespace-only strings like null.
    /// </summary>
    private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    public void Dispose()
    {
        // Cancelling first stops the auto-refresh loop and any running operation, download or
        // launch before the handlers are removed.
        _life.Cancel();
        LaunchSettings.Dispose();
        _app.Loc.LanguageChanged -= OnLanguageChanged;
        _app.BootstrapChanged -= OnBootstrapChanged;
        _app.PropertyChanged -= OnAppPropertyChanged;
        S.Game.Exited -= OnGameExited;
    }

    /// <summary>
    /// Busy and Cancelled have no notice case in either caller, so they end silently.
    /// </summary>
    private enum UpdateOutcome { NotInstalled, NoFeed, Busy, None, Ready, Failed, Cancelled }
}
