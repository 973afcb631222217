/*
 * Tests PatchPlanner.BuildPlan against a temporary folder holding files of known size and
 * last-write time. It checks which manifest entries are planned, in what order, and with which URL
 * and local path.
 */
using FendeLin.Core.Manifest;
using FendeLin.Core.Patching;

namespace FendeLin.Tests;

public class PatchPlannerTests : IDisposable
{
    private static readonly DateTime Time = DateTimeOffset.FromUnixTimeSeconds(1700000000).UtcDateTime;
    private readonly string _root = Directory.CreateTempSubdirectory("fendelin-plan").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Writes zero-filled bytes of the given length, then sets the last-write time that the planner
    /// compares.
    /// </summary>
    private void WriteFile(string relative, int size, DateTime time)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        File.SetLastWriteTimeUtc(path, time);
    }

    [Fact]
    public void BuildPlan_PlansMissingOtherSizeAndOtherTime_SkipsUpToDate()
    {
        WriteFile("same.bin", 4, Time);
        WriteFile("size.bin", 5, Time);
        // Thirty seconds is beyond the whole-second comparison, so this file must be planned even
        // though its size matches.
        WriteFile("time.bin", 4, Time.AddSeconds(-30));
        var manifest = new[]
        {
            new ManifestLine("same.bin", 4, Time),
            new ManifestLine("size.bin", 4, Time),
            new ManifestLine("time.bin", 4, Time),
            new ManifestLine("data/new #1.pak", 7, Time),
        };

        // The trailing slash in the base URL must not be doubled in the download URLs.
        var plan = PatchPlanner.BuildPlan(manifest, "http://host/game/", _root);

        // The plan follows manifest order, and same.bin is the only file skipped.
        Assert.Equal(new[] { "size.bin", "time.bin", "data/new #1.pak" },
            plan.Select(p => Path.GetRelativePath(_root, p.LocalPath).Replace(Path.DirectorySeparatorChar, '/')));
        var added = plan[2];
        // The # must be escaped, or everything after it would be read as a URL fragment.
        Assert.Equal("http://host/game/data/new%20%231.pak", added.DownloadUrl);
        Assert.Equal(Path.Combine(_root, "data", "new #1.pak"), added.LocalPath);
        Assert.Equal(7, added.SizeBytes);
        Assert.Equal(Time, added.TimestampUtc);
    }
}
