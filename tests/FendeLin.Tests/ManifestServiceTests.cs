/*
 * Tests ManifestService.LoadAsync parsing against a loopback server. The cases are good lines with
 * CRLF and blank lines, an all-blank file, a blank URL, and a line whose size is not a number.
 */
using FendeLin.Core.Manifest;

namespace FendeLin.Tests;

public class ManifestServiceTests
{
    [Fact]
    public async Task LoadAsync_ParsesLinesSkippingBlankOnes()
    {
        using var server = new LoopbackServer();
        // CRLF endings and the blank middle line must be skipped. The space inside "level 1.pak"
        // is kept, and a zero size is valid.
        server.Add("/manifest.txt", "game.exe|12|1700000000\r\n\r\ndata/level 1.pak|0|1600000000\n");
        server.Add("/empty.txt", "\n");
        using var http = new HttpClient();
        var service = new ManifestService(http);

        var lines = await service.LoadAsync(server.BaseUrl + "/manifest.txt", CancellationToken.None);

        Assert.Equal(new[]
        {
            new ManifestLine("game.exe", 12, DateTimeOffset.FromUnixTimeSeconds(1700000000).UtcDateTime),
            new ManifestLine("data/level 1.pak", 0, DateTimeOffset.FromUnixTimeSeconds(1600000000).UtcDateTime),
        }, lines);
        // A body holding only a newline yields an empty list, not an error.
        Assert.Empty(await service.LoadAsync(server.BaseUrl + "/empty.txt", CancellationToken.None));
    }

    [Fact]
    public async Task LoadAsync_RejectsEmptyUrlAndBadLine()
    {
        using var server = new LoopbackServer();
        server.Add("/manifest.txt", "game.exe|12|1700000000\ndata.pak|twelve|1700000000\n");
        using var http = new HttpClient();
        var service = new ManifestService(http);

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.LoadAsync("", CancellationToken.None));
        var bad = await Assert.ThrowsAsync<FormatException>(
            () => service.LoadAsync(server.BaseUrl + "/manifest.txt", CancellationToken.None));
        // The message must name the second physical line, counted from 1, and quote it.
        Assert.Contains("line 2: data.pak|twelve|1700000000", bad.Message);
    }
}
