/*
 * Downloads a plain-text file list and turns it into ManifestLine records for the patch planner.
 * LoadAsync fetches the whole text with the injected HttpClient, strips a leading byte-order mark
 * and splits on newlines. It then parses each non-blank line. The first malformed line aborts the
 * whole load with a FormatException that gives its one-based line number and the URL.
 */
using System.Globalization;
using System.Net.Http;

namespace FendeLin.Core.Manifest
{
    /// <summary>One installed file: its path relative to the game folder, its size and its last-write time (UTC).</summary>
    public sealed record ManifestLine(string RelativePath, long SizeBytes, DateTime TimestampUtc);

    public sealed class ManifestService
    {
        private readonly HttpClient _http;

        public ManifestService(HttpClient http)
        {
            _http = http;
        }

        // Plain text, one file a line: relative/path|sizeInBytes|lastWriteTimeUtcInUnixSeconds
        public async Task<IReadOnlyList<ManifestLine>> LoadAsync(string url, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new InvalidOperationException("ManifestUrl is empty.");

            string text = await _http.GetStringAsync(url, ct);
            var lines = new List<ManifestLine>();
            int number = 0;

            foreach (var raw in text.TrimStart('\uFEFF').Split('\n'))
            {
                // The count is taken before the blank check, so reported numbers match the
                // physical lines of the file, blank ones included.
                number++;
                // Trim also removes the \r that a CRLF file leaves at the end of each piece after
                // splitting on \n.
                var line = raw.Trim();
                if (line.Length == 0)
                    continue;

                var parts = line.Split('|');
                if (parts.Length != 3 ||
                    string.IsNullOrWhiteSpace(parts[0]) ||
                    !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var size) ||
                    !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
                {
                    throw new FormatException($"Bad manifest line {number}: {line}\nURL: {url}");
                }

                lines.Add(new ManifestLine(
                    parts[0].Trim(),
                    size,
                    DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime));
            }

            return lines;
        }
    }
}
