/*
 * Tests CatalogService.LoadAsync against a loopback HTTP server. One test reads a catalogue with
 * two games and checks the top-level URLs and per-game fields. The other checks three kinds of
 * rejection and their messages.
 */
using FendeLin.Core.Catalog;

namespace FendeLin.Tests;

public class CatalogServiceTests
{
    [Fact]
    public async Task LoadAsync_ReadsNewsSupportAndGames()
    {
        using var server = new LoopbackServer();
        // The body starts with a byte-order mark and a space, and the second game omits most keys,
        // so the test expects leading noise to be tolerated and absent keys to keep the GameEntry
        // defaults.
        server.Add("/catalog.json", "\uFEFF {\"newsUrl\":\"http://n/news.txt\",\"supportUrl\":\"http://s\",\"games\":[" +
            "{\"id\":\"alpha\",\"name\":\"Alpha\",\"baseUrl\":\"http://b/alpha\",\"manifestUrl\":\"http://b/alpha/manifest.txt\"," +
            "\"launchExe\":\"alpha.cmd\",\"gallery\":[\"g1.png\"],\"tags\":[\"rpg\"]}," +
            "{\"id\":\"beta\",\"name\":\"Beta\",\"availability\":\"maintenance\"}]}");
        using var http = new HttpClient();

        var root = await new CatalogService(http).LoadAsync(server.BaseUrl + "/catalog.json", CancellationToken.None);

        Assert.Equal("http://n/news.txt", root.NewsUrl);
        Assert.Equal("http://s", root.SupportUrl);
        Assert.Equal(new[] { "alpha", "beta" }, root.Games.Select(g => g.Id));
        var alpha = root.Games[0];
        Assert.Equal("http://b/alpha/manifest.txt", alpha.ManifestUrl);
        Assert.Equal("alpha.cmd", alpha.LaunchExe);
        Assert.Equal(new[] { "g1.png" }, alpha.Gallery);
        Assert.Equal(new[] { "rpg" }, alpha.Tags);
        // icon is absent from alpha's JSON, so the nullable default stays null.
        Assert.Null(alpha.Icon);
        // Beta has no tags key, so Tags must stay null rather than become an empty list.
        Assert.Null(root.Games[1].Tags);
        Assert.Equal("maintenance", root.Games[1].Availability);
    }

    [Fact]
    public async Task LoadAsync_RejectsEmptyUrlHtmlAndBadJson()
    {
        using var server = new LoopbackServer();
        server.Add("/login.html", "<!DOCTYPE html><html></html>");
        server.Add("/broken.json", "{\"games\": [");
        using var http = new HttpClient();
        var catalog = new CatalogService(http);

        // A whitespace-only URL must fail with this exact message.
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.LoadAsync(" ", CancellationToken.None));
        Assert.Equal("CatalogUrl is empty.", empty.Message);

        // The server answers 200 with an HTML page, so the test expects the HTML content itself to
        // be detected and reported.
        var html = await Assert.ThrowsAsync<InvalidOperationException>(
            () => catalog.LoadAsync(server.BaseUrl + "/login.html", CancellationToken.None));
        Assert.Contains("looks like HTML", html.Message);

        // Assert.ThrowsAsync requires the exact type, so truncated JSON must surface as
        // InvalidOperationException with this prefix and not as a raw JsonException.
        var broken = await Assert.ThrowsAsync<InvalidOperationException>(
            () => catalog.LoadAsync(server.BaseUrl + "/broken.json", CancellationToken.None));
        Assert.StartsWith("Failed to parse catalog JSON.", broken.Message);
    }
}
