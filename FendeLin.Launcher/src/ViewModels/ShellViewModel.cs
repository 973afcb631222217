/*
 * Drives the launcher shell: a sidebar list of catalog games plus the view beside it, which is
 * either the home page or a per-game view model. InitializeAsync loads the catalog, rebuilds the
 * sidebar, returns home, computes every game's status with at most four checks at once, and then
 * starts a ten-second background refresh. Selecting a game creates its GameViewModel once and
 * caches it by id; from then on that view model's changes are copied onto its sidebar entry.
 * Deleting removes the install folder after confirmation and resets the cached view model. Dispose
 * stops the refresh loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FendeLin.Core.Catalog;
using FendeLin.Core.Manifest;
using FendeLin.Core.Patching;
using FendeLin.Launcher.Audio;
using FendeLin.Launcher.Views;

namespace FendeLin.Launcher.ViewModels;

public sealed class ShellViewModel : VmBase, IDisposable
{
    // ---------------- Fields ----------------
    private readonly CatalogService _catalog;
    private readonly ManifestService _manifest;
    private readonly HomeViewModel _homeVm;
    /// <summary>
    /// Builds a view model for a catalog entry; GetOrCreateGameVm calls it at most once per id
    /// until the cache is cleared.
    /// </summary>
    private readonly Func<GameEntry, GameViewModel> _gameVmFactory;

    /// <summary>
    /// Controls the background refresh loop; it is replaced on each StartCatalogAutoRefresh and
    /// cancelled by Dispose.
    /// </summary>
    private CancellationTokenSource _catalogRefreshCts;

    private object _currentView;
    private GameItemVm _selectedGame;
    private bool _isHomeSelected = true;

    /// <summary>
    /// Per-game view models keyed by id, ignoring case; cleared whenever InitializeAsync rebuilds
    /// the list.
    /// </summary>
    private readonly Dictionary<string, GameViewModel> _vmById =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One entry per catalog game, in catalog order; the refresh loop updates existing entries but
    /// never adds or removes any.
    /// </summary>
    public ObservableCollection<GameItemVm> Games { get; } = new();

    // ---------------- Dispose ----------------
    public void Dispose()
    {
        // Cancelling ends the loop at its next delay or load; the field is then nulled, so a
        // second Dispose does nothing.
        _catalogRefreshCts?.Cancel();
        _catalogRefreshCts?.Dispose();
        _catalogRefreshCts = null!;
    }

    // ---------------- UI bindings ----------------
    public object CurrentView
    {
        get => _currentView;
        set { _currentView = value; On(); }
    }

    public bool IsHomeSelected
    {
        get => _isHomeSelected;
        set { _isHomeSelected = value; On(); }
    }

    public GameItemVm SelectedGame
    {
        get => _selectedGame;
        set
        {
            // Setting the same entry again does nothing, so a repeated write from a binding does
            // not reset the view.
            if (ReferenceEquals(_selectedGame, value)) return;

            _selectedGame = value;
            On();

            // A null selection falls back to home, which is how GoHome clears the selection.
            if (value == null)
            {
                IsHomeSelected = true;
                CurrentView = _homeVm;
                return;
            }

            IsHomeSelected = false;

            // The first selection creates and caches the view model; later selections reuse it
            // with its progress and state kept.
            var vm = GetOrCreateGameVm(value.Raw);
            CurrentView = vm;

            // Keep sidebar list in sync while this VM is alive.
            SyncItemFromVm(value, vm);
        }
    }

    // ---------------- Commands ----------------
    public RelayCommand GoHomeCommand { get; }
    public RelayCommand OpenSupportCommand { get; }
    public RelayCommand<GameItemVm> DeleteGameCommand { get; }

    private void GoHome()
    {
        // The setter already switches to home, but it returns early when nothing was selected, so
        // the next two lines cover that case.
        SelectedGame = null!;
        IsHomeSelected = true;
        CurrentView = _homeVm;
    }

    // ---------------- Ctor ----------------
    public ShellViewModel(
        CatalogService catalog,
        ManifestService manifest,
        HomeViewModel homeVm,
        Func<GameEntry, GameViewModel> gameVmFactory)
    {
        _catalog = catalog;
        _manifest = manifest;
        _homeVm = homeVm;
        _gameVmFactory = gameVmFactory;

        GoHomeCommand = new RelayCommand(GoHome);

        // Opens the support link with the shell's default handler; a blank URL or a failed start
        // is ignored.
        OpenSupportCommand = new RelayCommand(() =>
        {
            var url = _homeVm.SupportUrl;
            if (string.IsNullOrWhiteSpace(url)) return;

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        });

        DeleteGameCommand = new RelayCommand<GameItemVm>(DeleteGame);

        IsHomeSelected = true;
        CurrentView = _homeVm;
    }

    // ---------------- Init ----------------
    public async Task InitializeAsync(string catalogUrl, CancellationToken ct)
    {
        // If loading fails the exception reaches the caller before the list or cache is touched.
        var root = await _catalog.LoadAsync(catalogUrl, ct);

        _homeVm.NewsUrl = root.NewsUrl;
        _homeVm.SupportUrl = root.SupportUrl;

        // Both are reset together, so no cached view model survives from an earlier catalog load.
        Games.Clear();
        _vmById.Clear();

        foreach (var g in root.Games)
        {
            // Entries start neutral with empty status; the parallel checks below fill in the real
            // status.
            Games.Add(new GameItemVm
            {
                Id = g.Id,
                Name = g.Name,
                Icon = g.Icon ?? "",
                Raw = g,

                StatusText = "",
                StatusKind = GameStatusKind.Neutral,

                IsDownloading = false,
                DownloadPercent = 0,
                CanDelete = false
            });
        }

        // Returns home first, because any earlier selection points at an entry that was just
        // cleared.
        GoHome();

        // Allows four status checks at once; e.g. with ten games, six wait for a slot until
        // earlier checks release theirs.
        var sem = new SemaphoreSlim(4, 4);
        try
        {
            // ToArray starts every task at once; each task waits for a slot, and the finally block
            // returns the slot even when a check throws.
            var tasks = Games.Select(async item =>
            {
                await sem.WaitAsync(ct);
                try
                {
                    var (text, kind) = await ComputeCatalogStatusAsync(item.Raw, ct);
                    return (item, text, kind);
                }
                finally
                {
                    sem.Release();
                }
            }).ToArray();

            // Results are applied only after every check ends; an exception or cancellation from
            // any check surfaces here and skips both the updates and the auto refresh.
            foreach (var (item, text, kind) in await Task.WhenAll(tasks))
            {
                item.StatusText = text;
                item.StatusKind = kind;
                // No view model exists yet after the clear, so none can be busy.
                item.CanDelete = ComputeCanDelete(item, isBusy: false);
            }

            StartCatalogAutoRefresh(catalogUrl);
        }
        finally
        {
            sem.Dispose();
        }
    }

    // ---------------- Create/return per-game VM ----------------
    private GameViewModel GetOrCreateGameVm(GameEntry g)
    {
        // Lookup ignores case because the dictionary uses OrdinalIgnoreCase.
        if (_vmById.TryGetValue(g.Id, out var existing))
            return existing;

        var vm = _gameVmFactory(g);
        _vmById[g.Id] = vm;

        // The handler captures the id, not the entry, so it finds the current sidebar entry by id
        // each time it runs.
        vm.PropertyChanged += (_, e) => OnGameVmChanged(g.Id, e);

        var item = Games.FirstOrDefault(x =>
            x.Id.Equals(g.Id, StringComparison.OrdinalIgnoreCase));

        // Copies state at once, so the entry matches the new view model before any change event
        // fires.
        if (item != null)
            SyncItemFromVm(item, vm);

        return vm;
    }

    /// <summary>
    /// Mirrors only busy state, overall percent and catalog status to the sidebar; other property
    /// changes are ignored.
    /// </summary>
    private void OnGameVmChanged(string gameId, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var item = Games.FirstOrDefault(x =>
            x.Id.Equals(gameId, StringComparison.OrdinalIgnoreCase));
        if (item == null) return;

        if (!_vmById.TryGetValue(gameId, out var vm)) return;

        if (e.PropertyName == nameof(GameViewModel.IsBusy) ||
            e.PropertyName == nameof(GameViewModel.TotalPercent) ||
            e.PropertyName == nameof(GameViewModel.CatalogStatusText) ||
            e.PropertyName == nameof(GameViewModel.CatalogStatusKind))
        {
            SyncItemFromVm(item, vm);
        }
    }

    /// <summary>
    /// Copies view-model state onto the sidebar entry and works out delete permission from the same
    /// busy flag.
    /// </summary>
    private void SyncItemFromVm(GameItemVm item, GameViewModel vm)
    {
        item.IsDownloading = vm.IsBusy;
        item.DownloadPercent = vm.TotalPercent;
        item.StatusText = vm.CatalogStatusText;
        item.StatusKind = vm.CatalogStatusKind;
        item.CanDelete = ComputeCanDelete(item, vm.IsBusy);
    }

    // ---------------- Sidebar status ----------------
    private bool ComputeCanDelete(GameItemVm item, bool isBusy)
    {
        // Delete is allowed only for an idle game that is listed as available and has an existing
        // install folder; e.g. an installed game under maintenance cannot be deleted.
        if (isBusy) return false;

        var a = NormalizeAvailability(item.Raw.Availability);
        if (a != GameAvailability.Available) return false;

        var root = InstallPaths.GameRoot(item.Raw);
        return Directory.Exists(root);
    }

    private async Task<(string text, GameStatusKind kind)> ComputeCatalogStatusAsync(
        GameEntry g,
        CancellationToken ct)
    {
        // Availability comes before install state, so an installed game under maintenance still
        // shows Maintenance.
        var a = NormalizeAvailability(g.Availability);
        if (a == GameAvailability.Maintenance) return ("Maintenance", GameStatusKind.Disabled);
        if (a == GameAvailability.Soon) return ("Soon", GameStatusKind.Disabled);

        var root = InstallPaths.GameRoot(g);
        if (!Directory.Exists(root))
            return ("Not Installed", GameStatusKind.Neutral);

        IReadOnlyList<ManifestLine> manifest;
        try
        {
            manifest = await _manifest.LoadAsync(g.ManifestUrl, ct);
        }
        catch
        {
            // A manifest that fails to load is shown as Needs Update, not as an error.
            return ("Needs Update", GameStatusKind.Warning);
        }

        // An empty manifest is treated as nothing installed.
        if (manifest.Count == 0)
            return ("Not Installed", GameStatusKind.Neutral);

        var plan = PatchPlanner.BuildPlan(manifest, g.BaseUrl, root);
        // Ready when the planner finds no work for this root; any planned entry means Needs
        // Update.
        return plan.Count == 0 ? ("Ready", GameStatusKind.Ok) : ("Needs Update", GameStatusKind.Warning);
    }

    private static GameAvailability NormalizeAvailability(string a)
    {
        // Case and surrounding spaces are ignored, e.g. " Soon " maps to Soon; null, empty and
        // unknown values count as Available.
        a = (a ?? "").Trim().ToLowerInvariant();
        switch (a)
        {
            case "maintenance":
                return GameAvailability.Maintenance;
            case "soon":
                return GameAvailability.Soon;
            default:
                return GameAvailability.Available;
        }
    }

    // ---------------- Delete ----------------
    private void DeleteGame(GameItemVm item)
    {
        if (item == null) return;

        // A game whose view model reports busy is not deleted.
        if (_vmById.TryGetValue(item.Id, out var vm) && vm.IsBusy)
            return;

        try
        {
            var root = InstallPaths.GameRoot(item.Raw);
            if (!Directory.Exists(root)) return;

            var owner = Application.Current?.MainWindow;
            // Without a main window to own the dialog, nothing is deleted.
            if (owner == null) return;

            var ok = ConfirmDialog.Show(
                owner,
                "Confirm delete",
                $"Delete '{item.Name}'?\nThis will remove the installed game files."
            );

            if (!ok) return;

            UiSounds.PlayDelete();
            Directory.Delete(root, recursive: true);

            // The entry is set to the uninstalled state directly, since the folder is gone.
            item.StatusText = "Not Installed";
            item.StatusKind = GameStatusKind.Neutral;
            item.IsDownloading = false;
            item.DownloadPercent = 0;
            item.CanDelete = false;

            if (_vmById.TryGetValue(item.Id, out var vm2))
            {
                // The cached view model is reset and re-evaluated without awaiting; its later
                // changes reach the sidebar through OnGameVmChanged.
                vm2.ResetAfterDelete();
                _ = vm2.EvaluateStateAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a partly finished recursive delete, is shown to the user, and
            // the entry keeps its earlier state.
            MessageBox.Show(
                ex.Message,
                "Delete failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    // ---------------- Catalog auto refresh ----------------
    private void StartCatalogAutoRefresh(string catalogUrl)
    {
        // Cancels any earlier loop, so the old loop stops when a new one starts.
        _catalogRefreshCts?.Cancel();
        _catalogRefreshCts?.Dispose();
        _catalogRefreshCts = new CancellationTokenSource();

        var ct = _catalogRefreshCts.Token;

        // Runs off the UI thread: it waits ten seconds, reloads the catalog and updates the
        // matching entries. Games new to the catalog are skipped, and any error just waits for the
        // next round.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), ct);
                    if (ct.IsCancellationRequested) break;

                    var root = await _catalog.LoadAsync(catalogUrl, ct);

                    _homeVm.NewsUrl = root.NewsUrl;
                    _homeVm.SupportUrl = root.SupportUrl;

                    foreach (var incoming in root.Games)
                    {
                        var item = Games.FirstOrDefault(x =>
                            x.Id.Equals(incoming.Id, StringComparison.OrdinalIgnoreCase));
                        if (item == null) continue;

                        // the entries and _vmById belong to the UI thread, so they are read and written there
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            ApplyCatalogUpdate(item.Raw, incoming);
                            item.Name = item.Raw.Name;
                            item.Icon = item.Raw.Icon ?? "";
                        });

                        // Runs on the UI thread: the cached view model refreshes from the updated
                        // entry, then its state is copied to the sidebar.
                        await Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            if (_vmById.TryGetValue(item.Id, out var vm))
                            {
                                await vm.OnCatalogRefreshedAsync();
                                SyncItemFromVm(item, vm);
                            }
                        });
                    }
                }
                catch (OperationCanceledException) { }
                catch { }
            }
        }, ct);
    }

    /// <summary>
    /// Copies the catalog fields into the existing entry in place, so any code holding this
    /// GameEntry instance sees the new values. Id is not copied; entries are matched by it.
    /// </summary>
    private static void ApplyCatalogUpdate(GameEntry target, GameEntry src)
    {
        target.Availability = src.Availability;
        target.BaseUrl = src.BaseUrl;
        target.ManifestUrl = src.ManifestUrl;
        target.LaunchExe = src.LaunchExe;
        target.ConfigExe = src.ConfigExe;
        target.InstallFolder = src.InstallFolder;
        target.Name = src.Name;
        target.Icon = src.Icon;
        target.Description = src.Description;
        target.Hero = src.Hero;
        target.Gallery = src.Gallery;
        target.Tags = src.Tags;
        target.Website = src.Website;
        target.Discord = src.Discord;
    }
}
