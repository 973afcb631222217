/*
 * Shows Windows toast notifications about a game's state, keeping one current toast per game.
 * ShowGameState fills a blank title or message with defaults and removes any earlier toast with
 * the same per-game tag from history. It then builds a toast with action, game and state
 * arguments, which come back when the toast is activated, and tags it so the next call replaces
 * it. The fixed-message helpers each call ShowGameState with their own state key. An icon is used
 * only once it resolves to a local file: file URIs pass through, HTTP(S) icons are downloaded into
 * a per-user cache named after the game, and anything else leaves the toast without a logo.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using Microsoft.Toolkit.Uwp.Notifications;
using ToastCrop = Microsoft.Toolkit.Uwp.Notifications.ToastGenericAppLogoCrop;

namespace FendeLin.Launcher.Services;

public sealed class WindowsToastService
{
    /// <summary>
    /// Static, so every instance and every icon download shares one client.
    /// </summary>
    private static readonly HttpClient _http = new();
    /// <summary>
    /// Per-user cache folder under LocalApplicationData; it is only created when an HTTP(S) icon
    /// needs downloading.
    /// </summary>
    private static readonly string _iconCacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FendeLin",
        "toast-icons");

    public void ShowGameState(
        string gameTitle,
        string message,
        string? iconUrl = null,
        string stateKey = "state")
    {
        if (string.IsNullOrWhiteSpace(gameTitle))
            gameTitle = "FendeLin";

        if (string.IsNullOrWhiteSpace(message))
            message = "Status updated.";

        var group = "game-status";
        // The tag comes from the sanitized title, e.g. "Star Quest" gives "status-star_quest", so
        // every state toast for one game shares a tag.
        var tag = $"status-{MakeSafeKey(gameTitle)}";

        // De-dupe per game: replace previous status for this game.
        try
        {
            ToastNotificationManagerCompat.History.Remove(tag, group);
        }
        catch
        {
            // ignore history cleanup failures
        }

        var builder = new ToastContentBuilder()
            .AddArgument("action", "open_game")
            .AddArgument("game", gameTitle)
            .AddArgument("state", stateKey)
            .AddText(gameTitle)
            .AddText(message);

        // This blocks the call while an uncached icon downloads; null means no logo override.
        var localIconUri = TryResolveLocalIconUri(iconUrl, gameTitle);
        if (localIconUri is not null)
        {
            builder.AddAppLogoOverride(
                localIconUri,
                ToastCrop.Default,
                gameTitle);
        }

        // The tag and group set here are what History.Remove matches on the next call for the same
        // game.
        builder.Show(toast =>
        {
            toast.Tag = tag;
            toast.Group = group;
        });
    }

    public void ShowNeedsUpdate(string gameTitle, string? icon = null)
        => ShowGameState(gameTitle, "A new update is available.", icon, "needs_update");

    public void ShowMaintenance(string gameTitle, string? icon = null)
        => ShowGameState(gameTitle, "Undergoing maintenance.", icon, "maintenance");

    public void ShowReady(string gameTitle, string? icon = null)
        => ShowGameState(gameTitle, "Ready to launch.", icon, "ready");

    public void ShowSoon(string gameTitle, string? icon = null)
        => ShowGameState(gameTitle, "Coming soon.", icon, "soon");

    public void ShowBackOnline(string gameTitle, string? icon = null)
        => ShowGameState(gameTitle, "Back online!", icon, "back_online");

    private static Uri? TryResolveLocalIconUri(string? iconUrl, string gameTitle)
    {
        if (string.IsNullOrWhiteSpace(iconUrl))
            return null;

        try
        {
            // Relative or malformed strings give no icon.
            if (!Uri.TryCreate(iconUrl, UriKind.Absolute, out var uri))
                return null;

            if (uri.IsFile)
                return uri;

            if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            Directory.CreateDirectory(_iconCacheDir);

            // The extension is taken from the URL path, which excludes any query string; a path
            // without one is stored as .png.
            var ext = Path.GetExtension(uri.AbsolutePath);
            if (string.IsNullOrWhiteSpace(ext))
                ext = ".png";

            // The cache file is keyed by game title, not by URL, so an existing file is reused
            // even if the icon URL changes.
            var fileName = MakeSafeKey(gameTitle) + ext;
            var localPath = Path.Combine(_iconCacheDir, fileName);

            // Downloads only on a cache miss; ResponseHeadersRead lets the body stream to disk
            // without being buffered whole in memory.
            if (!File.Exists(localPath))
            {
                using var response = _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead)
                    .GetAwaiter().GetResult();

                response.EnsureSuccessStatusCode();

                using var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                // written beside it first, so a broken download never stands at the cache path
                var partPath = localPath + ".part";
                using (var fs = File.Create(partPath))
                    stream.CopyTo(fs);
                // Puts the finished file in place, replacing anything already at the cache path.
                File.Move(partPath, localPath, overwrite: true);
            }

            return new Uri(localPath);
        }
        catch
        {
            // Any network, HTTP status or file error gives no icon, and the toast is still shown.
            return null;
        }
    }

    /// <summary>
    /// Builds a lowercase key that is safe in a file name: blank input gives "game", and invalid
    /// file-name characters and spaces become underscores, e.g. " My:Game " becomes "my_game".
    /// </summary>
    private static string MakeSafeKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "game";

        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.Trim().ToLowerInvariant()
            .Select(c => invalid.Contains(c) ? '_' : c)
            .ToArray();

        return new string(chars).Replace(' ', '_');
    }
}
