/*
 * Keeps one launcher process across all user sessions: the first instance takes a named mutex,
 * listens on a named pipe and runs startup, while any later instance only tries to connect to that
 * pipe and then exits. Startup migrates old game folders, tries a self-update and opens the shell
 * window unless an update was applied. The connection itself is the signal, and no data is sent
 * over it.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using FendeLin.Core.UpdateSelf;
using FendeLin.Launcher.Audio;
using FendeLin.Launcher.Services;
using System.IO.Pipes;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;


namespace FendeLin.Launcher;
public partial class App : Application
{
    /// <summary>
    /// Owned by the first process for its lifetime; releasing it at exit lets the next launch
    /// become the primary instance.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    private const string MutexName =
        @"Global\FendeLin.Launcher.Singleton.9B6F6B7E-9D2B-4E64-9B9D-0B9D0F0F3A12";

    private const string PipeName =
        "FendeLin.Launcher.IPC.ShowMainWindow";

    private ShellWindow? _main;
    private bool _startMinimized;
    protected override async void OnStartup(StartupEventArgs e)
    {
        // The match ignores case, so "--MINIMIZED" anywhere in the arguments also starts the
        // window hidden in the tray.
        _startMinimized = Array.Exists(
            e.Args,
            arg => string.Equals(
                arg,
                "--minimized",
                StringComparison.OrdinalIgnoreCase));

        _singleInstanceMutex =
            new Mutex(
                true,
                MutexName,
                out var createdNew);

        if (!createdNew)
        {
            await TrySendShowAsync();
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // Started before StartupAsync so a second launch during the update check already reaches
        // this process; until the window exists, such requests are ignored.
        StartPipeServer();

        StartupAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex fails when this process does not own the mutex, and the empty catch keeps
        // that from blocking exit.
        try
        {
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
        }
        catch
        {
        }

        base.OnExit(e);
    }

    private async Task StartupAsync()
    {
        try
        {
            InstallPaths.EnsureStorageAndMigrate();
            using (var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(LauncherSettings.HttpTimeoutSeconds)
            })
            {
                var self = new SelfUpdateService(http);
                var updated =
                    LauncherSettings.SelfUpdateEnabled &&
                    await self.TryUpdateOnLaunchAsync(
                        LauncherSettings.LatestLauncherUrl,
                        CancellationToken.None);

                if (updated)
                {
                    Shutdown();
                    return;
                }
            }

            _main = new ShellWindow();
            MainWindow = _main;
            _main.Show();

            if (_startMinimized)
                _main.HideToTray();
        }
        catch (Exception ex)
        {
            // Startup failures are reported but still leave a working window, minimized the same
            // way.
            MessageBox.Show(
                ex.Message,
                "Startup error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            _main = new ShellWindow();
            MainWindow = _main;
            _main.Show();

            if (_startMinimized)
                _main.HideToTray();
        }
    }

    private void StartPipeServer()
    {
        Task.Run(async () =>
        {
            // Each server instance serves one connection and is then disposed and replaced, and
            // any failure waits 250 ms before the next try.
            while (true)
            {
                try
                {
                    using var server =
                        new NamedPipeServerStream(
                            PipeName,
                            PipeDirection.In,
                            1,
                            PipeTransmissionMode.Message,
                            PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync();

                    Dispatcher.Invoke(() =>
                    {
                        _main?.BringToFront();
                    });
                }
                catch
                {
                    await Task.Delay(250);
                }
            }
        });
    }

    private static async Task TrySendShowAsync()
    {
        try
        {
            using var client =
                new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.Out,
                    PipeOptions.Asynchronous);

            // Gives up after 350 ms if no primary instance accepts, and every failure is
            // swallowed.
            await client.ConnectAsync(350);
            await client.FlushAsync();
        }
        catch
        {
        }
    }
}
