/*
 * Bindable state for one game in the list, wrapping its raw catalogue entry. Every settable
 * property stores the value and then calls On with its own name, even when the value is unchanged.
 */
using FendeLin.Core.Catalog;


namespace FendeLin.Launcher.ViewModels;

public sealed class GameItemVm : VmBase
{
    /// <summary>
    /// A new item starts as not installed, with empty texts and no download in progress.
    /// </summary>
    private GameStatusKind _statusKind = GameStatusKind.Neutral;
    private bool _isDownloading;
    private double _downloadPercent;
    private bool _canDelete;

    public string Id { get; init; } = "";
    public string Name { get => _name; set { _name = value; On(nameof(Name)); } }
    public string Icon { get => _icon; set { _icon = value; On(nameof(Icon)); } }
    public string StatusText { get => _statusText; set { _statusText = value; On(nameof(StatusText)); } }
    public GameStatusKind StatusKind
    {
        get => _statusKind;
        set { _statusKind = value; On(nameof(StatusKind)); }
    }
    public bool IsDownloading { get => _isDownloading; set { _isDownloading = value; On(nameof(IsDownloading)); } }
    public double DownloadPercent { get => _downloadPercent; set { _downloadPercent = value; On(nameof(DownloadPercent)); } }
    public bool CanDelete { get => _canDelete; set { _canDelete = value; On(nameof(CanDelete)); } }

    /// <summary>
    /// Id and Raw are init-only and stay fixed once the item is built.
    /// </summary>
    public GameEntry Raw { get; init; } = new();

    private string _name = "";
    private string _icon = "";
    private string _statusText = "";
}
