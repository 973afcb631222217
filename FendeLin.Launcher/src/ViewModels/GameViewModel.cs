/*
 * Drives the state of one game entry in the launcher. It reads the catalog entry's availability
 * string, checks the install folder, loads the remote manifest and asks PatchPlanner for the files
 * still to fetch; the button text, the status texts and the Windows toasts all follow from that
 * result. The primary command works as a small state machine: it starts the game when ready, or
 * else runs a retry loop that downloads the plan under a cancellable token. Clicking while busy
 * cancels that token as a pause, and the next click waits for the cancelled task, re-evaluates and
 * starts again. _opCts, _operation and the IsBusy, IsPaused and IsRetrying flags are shared by all
 * these paths.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using FendeLin.Core.Catalog;
using FendeLin.Core.Download;
using FendeLin.Core.Manifest;
using FendeLin.Core.Patching;
using FendeLin.Launcher.Audio;
using FendeLin.Launcher.Services;
namespace FendeLin.Launcher.ViewModels;

public sealed class GameViewModel : VmBase
{
    public GameEntry Game { get; }

    public string Title => Game.Name;
    public string Description => Game.Description ?? "";
    public string HeroUrl => Game.Hero;          // banner i mbushur dinamikisht
    public string WebsiteUrl => Game.Website;
    public string DiscordUrl => Game.Discord;

    // Galeria e imazheve (për panelin pranë butonit Info)
    public ObservableCollection<string> Gallery { get; } = new();
    /// <summary>
    /// -1 means no image is selected, and SelectedGalleryUrl then returns null.
    /// </summary>
    private int _selectedGalleryIndex = -1;
    public int SelectedGalleryIndex
    {
        get => _selectedGalleryIndex;
        set
        {
            // The index is not range-checked here; SelectedGalleryUrl maps any out-of-range value
            // to null, so both names are raised together.
            _selectedGalleryIndex = value;
            On(nameof(SelectedGalleryIndex));
            On(nameof(SelectedGalleryUrl));
        }
    }
    /// <summary>
    /// Example: with 3 images, index 2 gives the third URL, while index 3 or -1 gives null.
    /// </summary>
    public string? SelectedGalleryUrl =>
        (SelectedGalleryIndex >= 0 && SelectedGalleryIndex < Gallery.Count)
            ? Gallery[SelectedGalleryIndex]
            : null;

    // Tags (për njoftime ku do të duam t’i shfaqim)
    public ObservableCollection<string> Tags { get; } = new();

    private string _status = "Idle";
    public string Status
    {
        get => _status;
        set { _status = value; On(nameof(Status)); }
    }

    /// <summary>
    /// Set to true only by PauseOperation, and cleared on resume, at the start of each install or
    /// update run, and in ResetAfterDelete.
    /// </summary>
    private bool _isPaused;
    public bool IsPaused
    {
        get => _isPaused;
        private set { _isPaused = value; On(nameof(IsPaused)); }
    }

    /// <summary>
    /// Each attempt replaces _opCts in InstallOrUpdateOnceAsync; pause, catalog refresh and
    /// ResetAfterDelete cancel it. Resume awaits _operation so that the cancelled run has fully
    /// unwound before a new one starts.
    /// </summary>
    private CancellationTokenSource? _opCts;
    private Task _operation = Task.CompletedTask;

    private bool _isRetrying;
    private int _retrySecondsLeft;

    public bool IsRetrying
    {
        get => _isRetrying;
        private set { _isRetrying = value; On(nameof(IsRetrying)); On(nameof(PrimaryDisplayText)); }
    }

    public int RetrySecondsLeft
    {
        get => _retrySecondsLeft;
        private set { _retrySecondsLeft = value; On(nameof(RetrySecondsLeft)); On(nameof(PrimaryDisplayText)); }
    }
    /// <summary>
    /// With 5 attempts, the retry status counts up to "Retry 4/4", and a fifth transient failure
    /// ends in "Failed after retries."
    /// </summary>
    private const int MaxOperationAttempts = 5; // 1 initial + 4 retries
    private const int RetryCountdownSeconds = 5;
    private string _busyLabel = "";
    public string BusyLabel
    {
        get => _busyLabel;
        private set { _busyLabel = value; On(nameof(BusyLabel)); On(nameof(PrimaryDisplayText)); }
    }

    private double _totalPercent;
    public double TotalPercent
    {
        get => _totalPercent;
        // Written by the progress callback at most about once per 100 ms. PrimaryDisplayText is
        // raised because the busy label shows this percent.
        set
        {
            _totalPercent = value;
            On(nameof(TotalPercent));
            On(nameof(PrimaryDisplayText));
            UpdatePrimaryTextForProgress();
        }
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            _isBusy = value;
            On(nameof(IsBusy));
            On(nameof(PrimaryDisplayText));
            // The config command is disabled while busy, so its CanExecute must be queried again
            // whenever this flag flips.
            _primaryCmd.RaiseCanExecuteChanged();
            _configCmd.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// Priority order is paused, retrying, busy, then PrimaryText. For example, busy with BusyLabel
    /// "Updating" and TotalPercent 42.6 shows "Updating 43%", and a retry at 3 seconds left shows
    /// "Retrying in 3s".
    /// </summary>
    public string PrimaryDisplayText
    {
        get
        {
            if (IsPaused)
                return "Resume";

            if (IsRetrying)
                return $"Retrying in {RetrySecondsLeft}s";

            if (IsBusy)
            {
                var op = string.IsNullOrWhiteSpace(BusyLabel) ? "Downloading" : BusyLabel;
                return $"{op} {TotalPercent:0}%";
            }

            return PrimaryText;
        }
    }

    private GameAvailability _availability;
    public GameAvailability Availability
    {
        get => _availability;
        private set { _availability = value; On(nameof(Availability)); }
    }

    private GameInstallState _installState;
    public GameInstallState InstallState
    {
        get => _installState;
        private set { _installState = value; On(nameof(InstallState)); On(nameof(IsReady)); On(nameof(ShowConfig)); }
    }
    /// <summary>
    /// In maintenance or soon, an existing folder yields InstallState Ready, but this stays false,
    /// so ShowConfig is hidden.
    /// </summary>
    public bool IsReady => InstallState == GameInstallState.Ready && Availability == GameAvailability.Available;
    private bool _manifestEmpty;
    /// <summary>
    /// True only when the folder exists and the manifest loaded with zero lines.
    /// </summary>
    public bool ManifestEmpty
    {
        get => _manifestEmpty;
        private set { _manifestEmpty = value; On(nameof(ManifestEmpty)); }
    }

    private string _catalogStatusText = "";
    public string CatalogStatusText
    {
        get => _catalogStatusText;
        private set { _catalogStatusText = value; On(nameof(CatalogStatusText)); }
    }

    private GameStatusKind _catalogStatusKind = GameStatusKind.Neutral;
    public GameStatusKind CatalogStatusKind
    {
        get => _catalogStatusKind;
        private set { _catalogStatusKind = value; On(nameof(CatalogStatusKind)); }
    }

    private string _primaryText = "Install";
    public string PrimaryText
    {
        get => _primaryText;
        private set { _primaryText = value; On(nameof(PrimaryText)); On(nameof(PrimaryDisplayText)); }
    }

    private bool _primaryIsHollow;
    public bool PrimaryIsHollow
    {
        get => _primaryIsHollow;
        private set { _primaryIsHollow = value; On(nameof(PrimaryIsHollow)); }
    }

    private bool _primaryIsEnabled = true;
    public bool PrimaryIsEnabled
    {
        get => _primaryIsEnabled;
        private set { _primaryIsEnabled = value; On(nameof(PrimaryIsEnabled)); _primaryCmd.RaiseCanExecuteChanged(); }
    }

    /// <summary>
    /// Checks the file system on every read. ConfigExe is trimmed and resolved against the game
    /// root.
    /// </summary>
    public bool ShowConfig
    {
        get
        {
            if (!IsReady) return false;
            if (string.IsNullOrWhiteSpace(Game.ConfigExe)) return false;

            var root = InstallPaths.GameRoot(Game);

            // path target
            var full = Path.Combine(root, Game.ConfigExe.Trim());

            return File.Exists(full);
        }
    }

    public ICommand PrimaryCommand => _primaryCmd;
    public ICommand ConfigCommand => _configCmd;

    // website / discord
    public ICommand OpenWebsiteCommand { get; }
    public ICommand OpenDiscordCommand { get; }

    // gallery navigation
    public ICommand PrevImageCommand { get; }
    public ICommand NextImageCommand { get; }

    private readonly ManifestService _manifest;
    private readonly HttpDownloader _downloader;
    private readonly WindowsToastService _toast;
    /// <summary>
    /// Armed when an install or update starts. The first evaluation that reaches Ready consumes it,
    /// so a plain Start or a refresh of an already-ready game plays no sound.
    /// </summary>
    private bool _playReadySoundOnNextReady;

    private readonly RelayCommand _primaryCmd;
    private readonly RelayCommand _configCmd;

    /// <summary>
    /// On the first call these record a baseline and show nothing, so loading the initial state
    /// never produces a toast.
    /// </summary>
    private bool _toastStateInitialized;
    private GameAvailability _lastToastAvailability;
    private GameInstallState _lastToastInstallState;
    /// <summary>
    /// Used by the progress throttle. MinValue makes the first callback after a reset update the UI
    /// at once.
    /// </summary>
    private DateTime _lastUi = DateTime.MinValue;
    private double _pendingPercent;

    public GameViewModel(
        GameEntry game,
        ManifestService manifest,
        HttpDownloader downloader,
        WindowsToastService toast)
    {
        Game = game;
        _manifest = manifest;
        _downloader = downloader;
        _toast = toast;

        // Galeria (max 20)
        if (Game.Gallery != null)
        {
            // Blank entries are skipped and at most 20 images are kept;
            // RefreshVisualsFromGameEntry applies the same rule.
            foreach (var u in Game.Gallery.Where(s => !string.IsNullOrWhiteSpace(s)).Take(20))
                Gallery.Add(u);
        }

        // Tags
        if (Game.Tags != null)
        {
            foreach (var t in Game.Tags.Where(s => !string.IsNullOrWhiteSpace(s)))
                Tags.Add(t);
        }

        // nëse ka foto, fillon nga e para
        SelectedGalleryIndex = Gallery.Count > 0 ? 0 : -1;

        // CanExecute reads only PrimaryIsEnabled, so the button stays clickable while busy; that
        // click is how a pause is requested.
        _primaryCmd = new RelayCommand(async () => await PrimaryClickAsync(), () => PrimaryIsEnabled);
        // Enabled only when idle and the config executable exists in a ready install.
        _configCmd = new RelayCommand(OpenConfig, () => !IsBusy && ShowConfig);

        OpenWebsiteCommand = new RelayCommand(() => OpenUrl(Game.Website));
        OpenDiscordCommand = new RelayCommand(() => OpenUrl(Game.Discord));

        PrevImageCommand = new RelayCommand(() =>
        {
            if (Gallery.Count == 0) return;
            // Wraps around: with 4 images, Prev from index 0 goes to 3.
            SelectedGalleryIndex = (SelectedGalleryIndex <= 0) ? Gallery.Count - 1 : SelectedGalleryIndex - 1;
        });

        NextImageCommand = new RelayCommand(() =>
        {
            if (Gallery.Count == 0) return;
            // With 4 images, Next from index 3 goes back to 0.
            SelectedGalleryIndex = (SelectedGalleryIndex >= Gallery.Count - 1) ? 0 : SelectedGalleryIndex + 1;
        });

        // Not awaited, because a constructor cannot await. Manifest-load failures are caught
        // inside the evaluation.
        _ = EvaluateStateAsync();
    }

    /// <summary>
    /// A change in availability is handled first and returns after its toast. The install-state
    /// change in that same call is therefore left for a later call, because _lastToastInstallState
    /// is not updated.
    /// </summary>
    private void NotifyWindowsToastIfNeeded()
    {
        if (!_toastStateInitialized)
        {
            _lastToastAvailability = Availability;
            _lastToastInstallState = InstallState;
            _toastStateInitialized = true;
            return;
        }

        if (_lastToastAvailability != Availability)
        {
            var previous = _lastToastAvailability;
            _lastToastAvailability = Availability;

            switch (Availability)
            {
                case GameAvailability.Maintenance:
                    _toast.ShowMaintenance(Title, Game.Icon);
                    return;

                case GameAvailability.Soon:
                    _toast.ShowSoon(Title, Game.Icon);
                    return;

                // "Back online" is shown only when leaving Maintenance or Soon.
                case GameAvailability.Available when previous is GameAvailability.Maintenance or GameAvailability.Soon:
                    _toast.ShowBackOnline(Title, Game.Icon);
                    return;
            }
        }

        if (_lastToastInstallState != InstallState)
        {
            // Every install-state change is recorded, but only a change into NeedsUpdate raises a
            // toast.
            _lastToastInstallState = InstallState;

            if (InstallState == GameInstallState.NeedsUpdate)
                _toast.ShowNeedsUpdate(Title, Game.Icon);
        }
    }
    private async Task PrimaryClickAsync()
    {
        // The button is disabled in maintenance or soon; this check also guards calls through the
        // command itself.
        if (Availability != GameAvailability.Available)
            return;

        // ⛔ NGA KLIENTI ⇒ PAUSE
        if (IsBusy && !IsPaused)
        {
            // A click during a running install or update pauses it rather than starting anything.
            PauseOperation();
            return;
        }

        // ▶️ NGA RESUME
        if (IsPaused)
        {
            // the paused operation unwinds first, so two never overlap
            PrimaryIsEnabled = false;
            await _operation;
            // ResetOperationUiState below turns PrimaryIsEnabled back on and zeroes the percent;
            // the new attempt's callback reports real progress again.
            IsPaused = false;
            ResetOperationUiState();
            Status = "Resuming...";
            // Re-evaluates because the files on disk may differ from before the pause.
            await EvaluateStateAsync();
            // If nothing is left to patch, the resume ends here. Otherwise the new task is stored
            // in _operation so that a later pause and resume can await it.
            if (InstallState != GameInstallState.Ready)
                await (_operation = InstallOrUpdateWithRetriesAsync());
            return;
        }

        if (InstallState == GameInstallState.Ready)
        {
            StartGame();
            return;
        }

        // Before patching, processes named like the launch executable are closed, followed by an
        // 800 ms pause to let them exit.
        if (IsGameRunning())
        {
            Status = "Closing all game instances...";
            KillAllGameInstances();
            await Task.Delay(800);
            Status = "All instances closed. Starting update...";
        }

        await (_operation = InstallOrUpdateWithRetriesAsync());
    }
    /// <summary>
    /// The process name is LaunchExe without folder or extension, for example "bin\Game.exe" gives
    /// "Game". Each kill waits up to 1.5 s, and errors on one process do not stop the others.
    /// </summary>
    private void KillAllGameInstances()
    {
        try
        {
            var name = Path.GetFileNameWithoutExtension(Game.LaunchExe);
            if (string.IsNullOrWhiteSpace(name))
                return;

            var procs = Process.GetProcessesByName(name);

            foreach (var p in procs)
            {
                try
                {
                    if (!p.HasExited)
                    {
                        p.Kill();
                        p.WaitForExit(1500);
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }
        catch
        {
            // ignore
        }
    }

    private void PauseOperation()
    {
        try
        {
            // IsPaused is set before cancelling, so the retry loop's cancellation handler sees the
            // pause and returns without re-evaluating. During a retry countdown the cancel has
            // nothing to stop, and the loop notices the flag within one second.
            IsPaused = true;
            Status = "Paused.";

            // Ndalon punën aktuale (download/build plan)
            _opCts?.Cancel();
        }
        catch { }

        PrimaryText = "Resume";
        PrimaryIsHollow = true;
        CatalogStatusText = "Paused";
        CatalogStatusKind = GameStatusKind.Warning;

        // Raised explicitly because PrimaryDisplayText now returns "Resume".
        On(nameof(PrimaryDisplayText));
    }
    /// <summary>
    /// Checks run in a fixed order: maintenance, soon, folder presence, manifest load, empty
    /// manifest, then patch plan. Each branch sets every UI field, so the result does not depend on
    /// the previous state.
    /// </summary>
    public async Task EvaluateStateAsync()
    {
        Availability = NormalizeAvailability(Game.Availability);

        var root = InstallPaths.GameRoot(Game);

        if (Availability == GameAvailability.Maintenance)
        {
            // The folder alone decides Ready here; no manifest is loaded while the game is
            // unavailable.
            InstallState = Directory.Exists(root)
                ? GameInstallState.Ready
                : GameInstallState.NotInstalled;

            ManifestEmpty = false;

            CatalogStatusText = "Maintenance";
            CatalogStatusKind = GameStatusKind.Disabled;
            PrimaryText = "Maintenance";
            PrimaryIsHollow = true;
            PrimaryIsEnabled = false;
            Status = "This game is in maintenance.";

            NotifyWindowsToastIfNeeded();
            return;
        }

        if (Availability == GameAvailability.Soon)
        {
            InstallState = Directory.Exists(root)
                ? GameInstallState.Ready
                : GameInstallState.NotInstalled;

            ManifestEmpty = false;

            CatalogStatusText = "Soon";
            CatalogStatusKind = GameStatusKind.Disabled;
            PrimaryText = "Soon";
            PrimaryIsHollow = true;
            PrimaryIsEnabled = false;
            Status = "Coming soon.";
            NotifyWindowsToastIfNeeded();
            return;
        }
        // Re-enabled here because an earlier maintenance or soon evaluation may have disabled the
        // button.
        PrimaryIsEnabled = true;

        // No manifest is fetched and no toast is sent for a missing folder.
        if (!Directory.Exists(root))
        {
            InstallState = GameInstallState.NotInstalled;
            ManifestEmpty = false;

            CatalogStatusText = "Not Installed";
            CatalogStatusKind = GameStatusKind.Neutral;
            PrimaryText = "Install";
            PrimaryIsHollow = false;
            Status = "Not installed.";
            return;
        }

        IReadOnlyList<ManifestLine> manifestLines;
        try
        {
            // Uses no cancellation, so a pause cannot interrupt an evaluation.
            manifestLines = await _manifest.LoadAsync(Game.ManifestUrl, CancellationToken.None);
        }
        catch
        {
            // ❗ Manifest deshtoi ⇒ gjithmonë Needs Update
            InstallState = GameInstallState.NeedsUpdate;
            ManifestEmpty = false;

            CatalogStatusText = "Needs Update";
            CatalogStatusKind = GameStatusKind.Warning;
            PrimaryText = "Update";
            PrimaryIsHollow = false;
            Status = "Game failed to load. Update required.";

            NotifyWindowsToastIfNeeded();
            return;
        }

        // The manifest loaded but lists nothing, so it counts as not installed and the button is
        // drawn hollow.
        if (manifestLines.Count == 0)
        {
            InstallState = GameInstallState.NotInstalled;
            ManifestEmpty = true;

            CatalogStatusText = "Not Installed";
            CatalogStatusKind = GameStatusKind.Neutral;
            PrimaryText = "Install";
            PrimaryIsHollow = true;
            Status = "Manifest is empty.";
            return;
        }

        // A non-empty plan means some files still need to be downloaded or applied.
        var plan = PatchPlanner.BuildPlan(manifestLines, Game.BaseUrl, root);

        if (plan.Count > 0)
        {
            InstallState = GameInstallState.NeedsUpdate;
            ManifestEmpty = false;

            CatalogStatusText = "Needs Update";
            CatalogStatusKind = GameStatusKind.Warning;
            PrimaryText = "Update";
            PrimaryIsHollow = false;
            Status = "Update available.";
            NotifyWindowsToastIfNeeded();
        }
        else
        {
            InstallState = GameInstallState.Ready;
            ManifestEmpty = false;

            CatalogStatusText = "Ready";
            CatalogStatusKind = GameStatusKind.Ok;
            PrimaryText = "Start";
            PrimaryIsHollow = false;
            Status = "Ready.";
            // ShowConfig depends on Ready, so the config command's enabled state is queried again.
            _configCmd.RaiseCanExecuteChanged();
            NotifyWindowsToastIfNeeded();
            if (_playReadySoundOnNextReady)
            {
                _playReadySoundOnNextReady = false;
                UiSounds.PlayReady();
            }
        }
    }
    /// <summary>
    /// Called after a catalog refresh to re-read the current Game entry.
    /// </summary>
    public async Task OnCatalogRefreshedAsync()
    {
        // 1) Përditëso UI nga entry-ja e re
        RefreshVisualsFromGameEntry();

        // 2) Nëse këtë moment është duke u instaluar/përditësuar ⇒ ndalo OPERON e UI-t
        var newAvailability = NormalizeAvailability(Game.Availability);
        // Set before the busy check, so the card shows the new availability even while an
        // operation is still running.
        Availability = newAvailability;

        // ➜ Nëse tashmë instalim/ përditësim është aktiv
        if (IsBusy)
        {
            // ➜ maintenance/soon në mes të operacionit: pa message, thjesht ndalo dhe tregoje UI-n menjëherë
            if (newAvailability != GameAvailability.Available)
            {
                // Cancelling makes the retry loop's cancellation handler run EvaluateStateAsync
                // and then restore the "Stopped: ..." text set here, rather than the evaluation's
                // own status.
                try { _opCts?.Cancel(); } catch { }
                Status = newAvailability == GameAvailability.Maintenance
                    ? "Stopped: game entered maintenance."
                    : "Stopped: game is coming soon.";
                return;
            }

            // nëse zotëria ka ndryshuar manifestin, HTTP do të provojë një herë ⇒ transient retry do t'i qetësojë
            return;
        }

        // ➜ Pa operacion aktiv: thjesht rifreko gjendjen
        await EvaluateStateAsync();
    }

    /// <summary>
    /// Only entry-derived display values are refreshed here; progress and install state are left
    /// untouched.
    /// </summary>
    private void RefreshVisualsFromGameEntry()
    {
        // vetëm vlera që varen nga entry-ja — nuk prekin DownloadProgress
        On(nameof(Title));
        On(nameof(Description));
        On(nameof(HeroUrl));
        On(nameof(WebsiteUrl));
        On(nameof(DiscordUrl));

        // Gallery
        Gallery.Clear();
        if (Game.Gallery != null)
        {
            foreach (var u in Game.Gallery.Where(s => !string.IsNullOrWhiteSpace(s)).Take(20))
                Gallery.Add(u);
        }
        // rregullo indeksin (mos dal out-of-range)
        SelectedGalleryIndex = Gallery.Count > 0 ? Math.Clamp(SelectedGalleryIndex, 0, Gallery.Count - 1) : -1;

        // Tags
        Tags.Clear();
        if (Game.Tags != null)
        {
            foreach (var t in Game.Tags.Where(s => !string.IsNullOrWhiteSpace(s)))
                Tags.Add(t);
        }

        On(nameof(SelectedGalleryUrl));
    }
    // helper i vogël për të normalizuar stringun e availability
    private static GameAvailability NormalizeAvailability(string? a)
    {
        // Case-insensitive and trimmed. Null, empty or any unknown text counts as Available, so "
        // Maintenance " gives Maintenance and "beta" gives Available.
        a = (a ?? "").Trim().ToLowerInvariant();
        return a switch
        {
            "maintenance" => GameAvailability.Maintenance,
            "soon" => GameAvailability.Soon,
            _ => GameAvailability.Available
        };
    }

    /// <summary>
    /// Runs up to five attempts. The cancellation filter matches when _opCts is null or cancelled.
    /// An OperationCanceledException without a cancelled token, such as a TaskCanceledException
    /// from an HTTP timeout, falls through to the transient handler and is retried.
    /// </summary>
    private async Task InstallOrUpdateWithRetriesAsync()
    {
        IsBusy = true;
        IsPaused = false;
        _playReadySoundOnNextReady = true; // after Install/Update OK, Evaluate plays the ready sound (Start flow unchanged)

        // The label comes from the state before the attempt: NeedsUpdate gives "Updating", and
        // anything else gives "Installing".
        BusyLabel = InstallState == GameInstallState.NeedsUpdate
            ? "Updating"
            : "Installing";
        CatalogStatusText = BusyLabel;
        CatalogStatusKind = InstallState == GameInstallState.NeedsUpdate
            ? GameStatusKind.Warning
            : GameStatusKind.Neutral;

        On(nameof(PrimaryDisplayText));

        try
        {
            for (int attempt = 1; attempt <= MaxOperationAttempts; attempt++)
            {
                try
                {
                    // Nëse është update dhe paskam ndryshuar manifestin në mes, ky rrugëzim e thërret përsëri
                    var stateBeforeOperation = InstallState;
                    // A pause makes this throw OperationCanceledException if the token is being
                    // observed. If the attempt completes anyway, the IsPaused check below still
                    // stops the loop.
                    await InstallOrUpdateOnceAsync(BusyLabel);

                    if (IsPaused)
                        return;

                    await EvaluateStateAsync();

                    // The "ready" toast appears only on a transition into Ready, not when the game
                    // was already ready.
                    if (stateBeforeOperation != GameInstallState.Ready &&
                        InstallState == GameInstallState.Ready &&
                        Availability == GameAvailability.Available)
                    {
                        _toast.ShowReady(Title, Game.Icon);
                    }

                    return; // success
                }
                catch (OperationCanceledException) when (_opCts?.IsCancellationRequested != false)
                {
                    // user paused, or maintenance/soon stopped it: then show that state now
                    if (!IsPaused)
                    {
                        // EvaluateStateAsync overwrites Status, so the stop message set by
                        // OnCatalogRefreshedAsync is saved and put back.
                        var stopped = Status;
                        await EvaluateStateAsync();
                        Status = stopped;
                    }
                    return;
                }
                catch (Exception ex) when (IsTransient(ex))
                {
                    if (IsPaused)
                        return;

                    // On the last attempt the loop breaks out, and the code after the loop reports
                    // failure.
                    if (attempt == MaxOperationAttempts)
                        break;

                    // Keep progress bar exactly where it stopped.
                    TotalPercent = Math.Clamp(TotalPercent, 0, 99);

                    // Example: attempt 1 shows "Retry 1/4" and attempt 4 shows "Retry 4/4".
                    Status = $"Network hiccup. Retry {attempt}/{MaxOperationAttempts - 1}...";

                    // The button stays enabled during the countdown so a click can pause it;
                    // IsPaused is checked before each one-second tick.
                    IsRetrying = true;
                    PrimaryIsHollow = true;
                    PrimaryIsEnabled = true;
                    for (int s = RetryCountdownSeconds; s >= 1; s--)
                    {
                        if (IsPaused)
                            return;

                        RetrySecondsLeft = s;
                        await Task.Delay(1000);
                    }

                    IsRetrying = false;
                    RetrySecondsLeft = 0;
                    PrimaryIsHollow = false;
                    // Re-evaluates before the next attempt. Because the first attempt already
                    // created the install folder, a failed first install usually comes back as
                    // NeedsUpdate, and the label switches from "Installing" to "Updating".
                    await EvaluateStateAsync();
                    // Re-enter the same operation flow (reconnect + resume from where it stopped).
                    if (InstallState == GameInstallState.Ready)
                        return;

                    BusyLabel = InstallState == GameInstallState.NeedsUpdate
                        ? "Updating"
                        : "Installing";
                    CatalogStatusText = BusyLabel;
                    CatalogStatusKind = InstallState == GameInstallState.NeedsUpdate
                        ? GameStatusKind.Warning
                        : GameStatusKind.Neutral;
                }
                catch (Exception ex)
                {
                    // A non-transient failure ends the run at once; the evaluated state stays
                    // visible, followed by the error message.
                    await EvaluateStateAsync();
                    Status = "Failed: " + ex.Message;
                    return;
                }
            }

            // out of attempts
            await EvaluateStateAsync();
            Status = "Failed after retries.";
        }
        finally
        {
            // Runs on every exit, including a pause. IsBusy drops, and a paused run keeps "Resume"
            // on the hollow button.
            IsBusy = false;
            IsRetrying = false;
            RetrySecondsLeft = 0;

            if (IsPaused)
            {
                PrimaryText = "Resume";
                PrimaryIsHollow = true;
            }
            else
            {
                PrimaryIsHollow = false;
            }
            _primaryCmd.RaiseCanExecuteChanged();
            UpdatePrimaryTextForProgress();
            On(nameof(PrimaryDisplayText));
        }
    }
    private void ResetOperationUiState()
    {
        // Zeroes both the shown and the pending percent, and resets the throttle clock so the next
        // update is not delayed.
        TotalPercent = 0;
        _pendingPercent = 0;
        _lastUi = DateTime.MinValue;

        BusyLabel = "";
        PrimaryIsEnabled = true;
        PrimaryIsHollow = false;

        On(nameof(PrimaryDisplayText));
    }
    private async Task InstallOrUpdateOnceAsync(string mode)
    {
        var installRoot = InstallPaths.GameRoot(Game);
        // Created before the manifest loads, so later evaluations treat the game as present even
        // if this attempt fails.
        Directory.CreateDirectory(installRoot);

        Status = "Loading manifest...";
        TotalPercent = 0;
        _pendingPercent = 0;
        _lastUi = DateTime.MinValue;

        // Each attempt gets a fresh token source, and the previous one is disposed. Pause and
        // refresh cancel whichever source is current.
        _opCts?.Dispose();
        _opCts = new CancellationTokenSource();
        var ct = _opCts.Token;

        var manifestLines = await _manifest.LoadAsync(Game.ManifestUrl, ct);
        // An empty manifest returns normally, so the retry loop treats it as success and evaluates
        // the state afterwards.
        if (manifestLines.Count == 0)
        {
            Status = "Empty manifest.";
            PrimaryIsHollow = true;   // install place = hollow
            PrimaryText = "Install";
            return;
        }

        Status = "Building patch plan...";
        var plan = PatchPlanner.BuildPlan(manifestLines, Game.BaseUrl, installRoot);

        if (plan.Count == 0)
        {
            Status = "Up to date.";
            TotalPercent = 100;
            return;
        }

        Status = $"{mode}...";
        PrimaryText = mode;                 // show Updating / Installing
        On(nameof(PrimaryDisplayText));

        // Uses bytes when their total is known, or else file counts. Examples: 30 of 120 MB gives
        // 25%, and 2 of 8 files gives 25%. Every value goes to _pendingPercent, but TotalPercent
        // changes at most once per 100 ms.
        var progress = new Progress<DownloadProgress>(p =>
        {
            double total;

            if (p.BytesTotal > 0)
                total = (double)p.BytesDone / p.BytesTotal * 100.0;
            else
                total = (double)p.FilesDone / Math.Max(1, p.FilesTotal) * 100.0;

            total = Math.Clamp(total, 0, 100);

            _pendingPercent = total;

            var now = DateTime.UtcNow;
            if ((now - _lastUi).TotalMilliseconds >= 100)
            {
                _lastUi = now;
                TotalPercent = _pendingPercent;
            }
        });

        await _downloader.DownloadAndApplyAsync(plan, progress, ct);

        // Sets 100 explicitly, since the throttle may have dropped the last callback's value.
        TotalPercent = 100;
        Status = "Verifying...";
    }
    private void UpdatePrimaryTextForProgress()
    {
    }
    private bool IsGameRunning()
    {
        try
        {
            // Matches by process name only, so any process with the same executable name counts.
            // Any error is reported as not running.
            var exeName = Path.GetFileNameWithoutExtension(Game.LaunchExe);
            if (string.IsNullOrWhiteSpace(exeName))
                return false;

            var procs = Process.GetProcessesByName(exeName);
            return procs.Any();
        }
        catch
        {
            return false;
        }
    }
    private void StartGame()
    {
        try
        {
            var root = InstallPaths.GameRoot(Game);
            // LaunchExe is resolved against the game root, and the working directory is the game
            // root.
            var exe = Path.Combine(root, Game.LaunchExe);

            if (!File.Exists(exe))
            {
                Status = "Game not installed (exe missing).";
                return;
            }

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = root,
                UseShellExecute = true
            };

            Process.Start(psi);
            // The sound and the "Launched." status follow only a Process.Start call that did not
            // throw.
            UiSounds.PlayStart();
            Status = "Launched.";
        }
        catch (Win32Exception ex)
        {
            // 1223 = ERROR_CANCELLED (user clicked "No" on UAC prompt)
            if (ex.NativeErrorCode == 1223)
            {
            }
            else
            {
                Status = "Launch failed: " + ex.Message;
            }
        }
        catch (Exception ex)
        {
            Status = "Launch failed: " + ex.Message;
        }
    }


    private void OpenConfig()
    {
        try
        {
            var root = InstallPaths.GameRoot(Game);
            // Checked again because the file may have gone since ShowConfig was last read.
            if (string.IsNullOrWhiteSpace(Game.ConfigExe)) return;

            var full = Path.Combine(root, Game.ConfigExe.Trim());

            if (!File.Exists(full))
            {
                Status = "Config not found.";
                return;
            }

            var psi = new ProcessStartInfo
            {
                FileName = full,
                WorkingDirectory = root,
                UseShellExecute = true
            };

            Process.Start(psi);
            Status = "Config opened.";
        }
        catch (Win32Exception ex)
        {
            // 1223 = ERROR_CANCELLED (user clicked "No" on UAC prompt)
            if (ex.NativeErrorCode == 1223)
            {
            }
            else
            {
                Status = "Config failed: " + ex.Message;
            }
        }
        catch (Exception ex)
        {
            Status = "Config failed: " + ex.Message;
        }
    }
    /// <summary>
    /// Cancels and drops the token source and clears pause, retry and progress state. InstallState,
    /// ManifestEmpty and Availability are left as they were.
    /// </summary>
    public void ResetAfterDelete()
    {
        try { _opCts?.Cancel(); } catch { }
        _opCts?.Dispose();
        _opCts = null;

        IsPaused = false;
        IsRetrying = false;
        RetrySecondsLeft = 0;

        ResetOperationUiState();

        PrimaryText = "Install";
        PrimaryIsHollow = false;
        PrimaryIsEnabled = true;

        Status = "Not installed.";
        CatalogStatusText = "Not Installed";
        CatalogStatusKind = GameStatusKind.Neutral;

        On(nameof(PrimaryDisplayText));
    }

    // ===== website / discord =====
    private void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        // Accepts only absolute http or https addresses. A value without a scheme, or one like
        // file: or mailto:, gets the "unsupported address" status.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            Status = "Cannot open link: unsupported address.";
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Status = "Cannot open link: " + ex.Message;
        }
    }

    /// <summary>
    /// Treats HTTP failures, TaskCanceledException and any IOException as retryable. It walks inner
    /// exceptions recursively, so a wrapper around an HttpRequestException also counts.
    /// </summary>
    private static bool IsTransient(Exception ex)
    {
        if (ex is HttpRequestException) return true;
        if (ex is TaskCanceledException) return true;
        if (ex is IOException) return true;
        if (ex.InnerException != null) return IsTransient(ex.InnerException);
        return false;
    }
}
