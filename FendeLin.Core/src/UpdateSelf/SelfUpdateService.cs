/*
 * Checks a small JSON document for a newer launcher version and, when one is found, swaps the
 * running executable for the downloaded one and starts it. The current version comes from the
 * entry assembly and the target path from Environment.ProcessPath. The download is written beside
 * the executable with a .new suffix, and two file moves then put it in place. The catch-all turns
 * every exception, cancellation included, into false.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FendeLin.Core.UpdateSelf
{
    public sealed class SelfUpdateService
    {
        /// <summary>
        /// Deserialized with default options, which match JSON keys case-sensitively, so the keys
        /// must be exactly "version" and "url".
        /// </summary>
        private sealed class LatestInfo
        {
            [JsonPropertyName("version")]
            public string Version { get; set; } = "";

            [JsonPropertyName("url")]
            public string Url { get; set; } = "";
        }

        private readonly HttpClient _http;

        public SelfUpdateService(HttpClient http)
        {
            _http = http;
        }

        // latest.json: {"version":"1.2.0","url":".../FendeLin.Launcher.exe"}. When that version is
        // newer than the running one, the new executable replaces the running one (kept as .old),
        // is started, and true tells the caller to exit. Anything else, failures included, is false.
        public async Task<bool> TryUpdateOnLaunchAsync(string url, CancellationToken ct)
        {
            try
            {
                var json = await _http.GetStringAsync(url, ct);
                var latest = JsonSerializer.Deserialize<LatestInfo>(json);
                var current = Assembly.GetEntryAssembly()?.GetName().Version;
                var exe = Environment.ProcessPath;

                if (latest == null || current == null || exe == null ||
                    string.IsNullOrWhiteSpace(latest.Url) ||
                    !Version.TryParse(latest.Version, out var version) ||
                    version <= current)
                    return false;

                var newPath = exe + ".new";
                // The download is fully copied and the file closed before any move, so a failed or
                // cancelled download leaves the running executable untouched.
                await using (var remote = await _http.GetStreamAsync(latest.Url, ct))
                await using (var fs = File.Create(newPath))
                {
                    await remote.CopyToAsync(fs, ct);
                }

                // Renaming the running executable first frees its name for the new file; overwrite
                // replaces a .old left from a previous run.
                File.Move(exe, exe + ".old", overwrite: true);
                File.Move(newPath, exe);
                // The new process starts from the original path, which now holds the downloaded
                // file.
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
