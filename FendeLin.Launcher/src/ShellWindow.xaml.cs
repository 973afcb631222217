/*
 * Main launcher window that also owns the tray icon: closing hides it to the tray, and only the
 * tray Exit item really ends the application. One HttpClient is shared by the catalogue, manifest,
 * downloader and news services and is disposed with the window. BringToFront works from any thread
 * and serves both the tray and the single-instance pipe.
 */
using FendeLin.Core.Catalog;
using FendeLin.Core.Download;
using FendeLin.Core.Manifest;
using FendeLin.Launcher.Audio;
using FendeLin.Launcher.Services;
using FendeLin.Launcher.ViewModels;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms;

using FormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;

namespace FendeLin.Launcher;
public partial class ShellWindow : Window
{
    private readonly ShellViewModel _vm;
    private readonly HttpClient _http;
    private readonly WindowsToastService _toast;
    private readonly NotifyIcon _trayIcon;
    /// <summary>
    /// Set only by ExitApplication; while it is false, every close request is cancelled and turned
    /// into hiding.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Limits the tray balloon to the first hide-on-close of this window.
    /// </summary>
    private bool _trayHintShown;

    public ShellWindow()
    {
        InitializeComponent();

        _trayIcon =
            new NotifyIcon
            {
                Icon =
                    System.Drawing.Icon.ExtractAssociatedIcon(
                        Environment.ProcessPath ?? string.Empty),

                Text = "FendeLin Launcher",
                Visible = true,
                ContextMenuStrip = BuildTrayMenu()
            };

        _trayIcon.DoubleClick +=
            (_, _) => BringToFront();

        _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(LauncherSettings.HttpTimeoutSeconds)
        };
        _toast = new WindowsToastService();

        var catalog = new CatalogService(_http);
        var manifestSvc = new ManifestService(_http);
        // The read buffer and the number of files running at once come from LauncherSettings, with
        // up to 5 retries each.
        var downloader = new HttpDownloader(_http, maxConcurrency: LauncherSettings.DownloadMaxConcurrency,
            bufferBytes: LauncherSettings.DownloadBufferBytes, retryCount: 5);
        
        var homeVm = new HomeViewModel(_http);
        // The factory turns each catalogue entry into a GameViewModel, and all of them share the
        // same manifest service, downloader and toast service.
        _vm = new ShellViewModel(catalog, manifestSvc, homeVm,
            gameVmFactory: g => new GameViewModel(g, manifestSvc, downloader, _toast));
        DataContext = _vm;

        Loaded += async (_, __) =>
        {
            try
            {
                UiSounds.PlayLauncher();
                // News loads only after the catalogue succeeds; an exception in either shows one
                // message box and skips the rest.
                await _vm.InitializeAsync(
                    LauncherSettings.CatalogUrl,
                    CancellationToken.None);

                await homeVm.LoadNewsAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    ex.Message,
                    "Init error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        };

        Closing += OnWindowClosing;

        // Hiding the icon before disposing it keeps it from lingering in the notification area;
        // disposal errors are swallowed.
        Closed += (_, __) =>
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();

            try { _vm.Dispose(); } catch { }
            try { _http.Dispose(); } catch { }
        };
    }

    private void Topbar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove needs the left button held down, hence the ChangedButton check; a
            // double-click toggles maximize instead.
            if (e.ClickCount == 2) ToggleMax();
            else DragMove();
        }
    }

    private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Max_Click(object sender, RoutedEventArgs e) => ToggleMax();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private FormsContextMenuStrip BuildTrayMenu()
    {
        var menu = new FormsContextMenuStrip();

        menu.Items.Add(
            "Open FendeLin",
            null,
            (_, _) => BringToFront());

        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add(
            "Exit",
            null,
            (_, _) => ExitApplication());

        return menu;
    }

    private void OnWindowClosing(
        object? sender,
        CancelEventArgs e)
    {
        if (_allowClose)
            return;

        // Cancelling turns both the close button and any other Close call into hide-to-tray.
        e.Cancel = true;
        HideToTray(showHint: true);
    }

    public void HideToTray(
        bool showHint = false)
    {
        ShowInTaskbar = false;
        Hide();

        // The minimized-startup path calls this without a hint, so only a user close shows the
        // 2500 ms balloon.
        if (showHint && !_trayHintShown)
        {
            _trayHintShown = true;

            _trayIcon.ShowBalloonTip(
                2500,
                "FendeLin Launcher",
                "The launcher is still running in the system tray.",
                System.Windows.Forms.ToolTipIcon.Info);
        }
    }

    private void ExitApplication()
    {
        // Must be set before Close so that OnWindowClosing lets the close through and the Closed
        // handler disposes resources.
        _allowClose = true;
        _trayIcon.Visible = false;

        Close();

        System.Windows.Application.Current.Shutdown();
    }

    private void ToggleMax()
    => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    public void BringToFront()
    {
        // Invoke keeps the call valid from the pipe listener's background thread as well as from
        // the UI thread.
        Dispatcher.Invoke(() =>
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            ShowInTaskbar = true;
            Show();
            Activate();

            // Topmost trick to raise above z-order in WPF
            Topmost = true;
            Topmost = false;

            Focus();
        });
    }
}
