/*
 * Compares a loaded manifest against the files on disk and produces the download list that
 * HttpDownloader consumes. Each manifest line is checked on its own, so the plan keeps manifest
 * order, and a path listed twice can be planned twice.
 */
using FendeLin.Core.Manifest;

namespace FendeLin.Core.Patching
{
    public sealed class PatchItem
    {
        public string DownloadUrl { get; init; } = "";
        public string LocalPath { get; init; } = "";
        public long SizeBytes { get; init; }
        public DateTime TimestampUtc { get; init; }
    }

    public static class PatchPlanner
    {
        // Plans every manifest file that is missing under installRoot or whose size or
        // last-write time (to the second) differs from the manifest's.
        public static List<PatchItem> BuildPlan(IReadOnlyList<ManifestLine> manifest, string baseUrl, string installRoot)
        {
            var plan = new List<PatchItem>();

            foreach (var line in manifest)
            {
                // Splitting on both separators and dropping empty segments maps "data//x.pak" and
                // "data\x.pak" to the same local path on any OS.
                var segments = line.RelativePath.Split('/', '\\', StringSplitOptions.RemoveEmptyEntries);
                var localPath = Path.Combine(installRoot, Path.Combine(segments));

                var file = new FileInfo(localPath);
                if (file.Exists &&
                    file.Length == line.SizeBytes &&
                    new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeSeconds() ==
                    new DateTimeOffset(line.TimestampUtc).ToUnixTimeSeconds())
                    continue;

                plan.Add(new PatchItem
                {
                    DownloadUrl = baseUrl.TrimEnd('/') + "/" + string.Join("/", segments.Select(Uri.EscapeDataString)),
                    LocalPath = localPath,
                    SizeBytes = line.SizeBytes,
                    TimestampUtc = line.TimestampUtc
                });
            }

            return plan;
        }
    }
}
