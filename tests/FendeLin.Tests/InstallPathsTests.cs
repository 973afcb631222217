/*
 * Tests how InstallPaths moves game entries from an older storage root to ProductRoot and how it
 * names a game's folder. Each test points XDG_DATA_HOME at a temporary folder so the older root
 * lies beneath it. A random name lets Dispose find and remove whatever the tests created under the
 * real ProductRoot.
 */
using FendeLin.Core.Catalog;
using FendeLin.Launcher;

namespace FendeLin.Tests;

public class InstallPathsTests : IDisposable
{
    // On Linux LocalApplicationData is XDG_DATA_HOME when that folder exists.
    private readonly string? _savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// Field initializers run before the constructor body, so this folder exists by the time
    /// XDG_DATA_HOME points at it, as the rule above requires.
    /// </summary>
    private readonly string _dataHome = Directory.CreateTempSubdirectory("fendelin-xdg").FullName;
    /// <summary>
    /// A fresh GUID keeps these entries apart from real games and from other test runs.
    /// </summary>
    private readonly string _name = "game-" + Guid.NewGuid().ToString("N");

    public InstallPathsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        // Setting the saved value back removes the variable again when it was unset, since a null
        // value deletes it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedDataHome);
        Directory.Delete(_dataHome, recursive: true);
        foreach (var suffix in new[] { "-a", "-b", ".txt" })
        {
            var path = Path.Combine(InstallPaths.ProductRoot, _name + suffix);
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            // File.Delete does nothing for a missing file, so each suffix can be tried both as a
            // folder and as a file.
            File.Delete(path);
        }
    }

    [Fact]
    public void EnsureStorageAndMigrate_MovesOldFoldersKeepsNameClashesAndRemovesTheEmptiedRoot()
    {
        var legacy = Path.Combine(_dataHome, "FendeLin", "Games");
        Directory.CreateDirectory(Path.Combine(legacy, _name + "-a"));
        File.WriteAllText(Path.Combine(legacy, _name + "-a", "game.cmd"), "moved");
        // A loose file in the old root must be moved as well, not only folders.
        File.WriteAllText(Path.Combine(legacy, _name + ".txt"), "loose");
        Directory.CreateDirectory(Path.Combine(legacy, _name + "-b"));
        // The -b folder already exists at the target, so migration must leave the old one in place
        // rather than merge or overwrite it.
        Directory.CreateDirectory(Path.Combine(InstallPaths.ProductRoot, _name + "-b"));

        InstallPaths.EnsureStorageAndMigrate();

        Assert.Equal("moved", File.ReadAllText(Path.Combine(InstallPaths.ProductRoot, _name + "-a", "game.cmd")));
        Assert.True(File.Exists(Path.Combine(InstallPaths.ProductRoot, _name + ".txt")));
        // Only the clashing -b folder stays behind, so the old root is not empty and must be kept.
        Assert.Equal(new[] { Path.Combine(legacy, _name + "-b") }, Directory.GetFileSystemEntries(legacy));

        Directory.Delete(Path.Combine(legacy, _name + "-b"));
        // With the clash gone the old root is empty, so a second call must remove it.
        InstallPaths.EnsureStorageAndMigrate();

        Assert.False(Directory.Exists(legacy));
    }

    [Fact]
    public void EnsureStorageAndMigrate_MovesAFolderFromAnotherVolumeWithItsFileTimes()
    {
        // /dev/shm is a tmpfs of its own, so the old root lies on another volume than ProductRoot.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", "/dev/shm/" + _name);
        // The folder is created just below, before EnsureStorageAndMigrate runs, so XDG_DATA_HOME
        // names an existing folder when it is read.
        var shmLegacy = Path.Combine("/dev/shm", _name, "FendeLin", "Games");
        try
        {
            var file = Path.Combine(shmLegacy, _name + "-a", "data", "game.pak");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "moved");
            // A distinctive time lets the test check that a move across volumes, which cannot be a
            // plain rename, keeps last-write times.
            File.SetLastWriteTimeUtc(file, DateTime.UnixEpoch.AddDays(1));

            InstallPaths.EnsureStorageAndMigrate();

            var moved = Path.Combine(InstallPaths.ProductRoot, _name + "-a", "data", "game.pak");
            Assert.Equal("moved", File.ReadAllText(moved));
            Assert.Equal(DateTime.UnixEpoch.AddDays(1), File.GetLastWriteTimeUtc(moved));
            // The emptied old root must also be removed after the move.
            Assert.False(Directory.Exists(shmLegacy));
        }
        finally
        {
            // Removes the whole /dev/shm tree even when an assertion failed.
            Directory.Delete(Path.Combine("/dev/shm", _name), recursive: true);
        }
    }

    [Fact]
    public void GameRoot_TakesInstallFolderElseIdWithInvalidCharactersReplaced()
    {
        // A blank InstallFolder falls back to Id. A non-blank one is trimmed and / becomes _, so "
        // My/Game " gives My_Game.
        Assert.Equal(Path.Combine(InstallPaths.GamesRoot, "alpha"),
            InstallPaths.GameRoot(new GameEntry { Id = "alpha", InstallFolder = " " }));
        Assert.Equal(Path.Combine(InstallPaths.GamesRoot, "My_Game"),
            InstallPaths.GameRoot(new GameEntry { Id = "alpha", InstallFolder = " My/Game " }));
    }
}
