/*
 * Runs the manifest, plan and download steps end to end, with HttpDownloader writing into a
 * temporary folder, and checks retry behaviour. xUnit creates a new instance for each test, so
 * every test gets its own server, client and folder, and Dispose releases all three.
 */
using FendeLin.Core.Download;
using FendeLin.Core.Manifest;
using FendeLin.Core.Patching;

namespace FendeLin.Tests;

public class HttpDownloaderTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("fendelin-download").FullName;
    private readonly LoopbackServer _server = new();
    private readonly HttpClient _http = new();

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Reports are locked because the downloader may report from parallel downloads when
    /// maxConcurrency is above one.
    /// </summary>
    private sealed class Recorder : IProgress<DownloadProgress>
    {
        public readonly List<DownloadProgress> Reports = new();
        public void Report(DownloadProgress value) { lock (Reports) Reports.Add(value); }
    }

    /// <summary>
    /// Builds a one-file plan. The folder starts empty, so the file is always planned.
    /// </summary>
    private List<PatchItem> PlanOne(string relative, long size) => PatchPlanner.BuildPlan(
        new[] { new ManifestLine(relative, size, DateTime.UnixEpoch.AddDays(1)) }, _server.BaseUrl + "/game", _root);

    [Fact]
    public async Task ManifestPlanDownload_InstallsFilesThenPlansNothing()
    {
        // The sizes match the bodies: "echo game" is 9 bytes, "setup" is 5 and the pak is 70000,
        // so the byte total is 9 + 5 + 70000 = 70014.
        _server.Add("/game/manifest.txt", "game.cmd|9|1700000000\nconfig/setup.cmd|5|1700000100\ndata/big file.pak|70000|1700000200\n");
        _server.Add("/game/game.cmd", "echo game");
        _server.Add("/game/config/setup.cmd", "setup");
        // The 70000-byte body is larger than the 16 KiB buffer, so it needs several reads. The
        // space in its name exercises URL escaping, which LoopbackServer undoes.
        _server.Files["/game/data/big file.pak"] = new byte[70000];
        var manifest = await new ManifestService(_http).LoadAsync(_server.BaseUrl + "/game/manifest.txt", CancellationToken.None);
        var plan = PatchPlanner.BuildPlan(manifest, _server.BaseUrl + "/game", _root);
        var progress = new Recorder();

        // With retryCount 0, any failed request fails the test.
        await new HttpDownloader(_http, maxConcurrency: 2, bufferBytes: 16 * 1024, retryCount: 0)
            .DownloadAndApplyAsync(plan, progress, CancellationToken.None);

        Assert.Equal(3, plan.Count);
        Assert.Equal("setup", File.ReadAllText(Path.Combine(_root, "config", "setup.cmd")));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000200).UtcDateTime,
            File.GetLastWriteTimeUtc(Path.Combine(_root, "data", "big file.pak")));
        // No temporary .ra_tmp file may remain once the call returns.
        Assert.Empty(Directory.GetFiles(_root, "*.ra_tmp", SearchOption.AllDirectories));
        // The final report must carry the full counts: 3 of 3 files and 70014 of 70014 bytes.
        Assert.Equal(new DownloadProgress(3, 3, 70014, 70014), progress.Reports[^1]);
        // Replanning finds each file with the manifest's size and time, which shows the downloader
        // set every last-write time.
        Assert.Empty(PatchPlanner.BuildPlan(manifest, _server.BaseUrl + "/game", _root));
    }

    [Fact]
    public async Task DownloadAndApplyAsync_RetriesAFailedRequest()
    {
        _server.Add("/game/a.txt", "abc");
        // One queued 500 fails the first request, so a single retry should succeed, making two
        // requests in all.
        _server.Failures.Enqueue(500);

        await new HttpDownloader(_http, 1, 0, retryCount: 2)
            .DownloadAndApplyAsync(PlanOne("a.txt", 3), new Recorder(), CancellationToken.None);

        Assert.Equal(2, _server.Requests);
        Assert.Equal("abc", File.ReadAllText(Path.Combine(_root, "a.txt")));
    }

    [Fact]
    public async Task DownloadAndApplyAsync_PropagatesAFailureThatOutlastsTheRetries()
    {
        // Nothing is served at this path, so the first try and the one retry both get 404, and the
        // HttpRequestException must reach the caller.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpDownloader(_http, 1, 0, retryCount: 1)
            .DownloadAndApplyAsync(PlanOne("missing.txt", 3), new Recorder(), CancellationToken.None));

        Assert.Equal(2, _server.Requests);
        // A failed download must leave nothing at the target path.
        Assert.False(File.Exists(Path.Combine(_root, "missing.txt")));
    }
}
