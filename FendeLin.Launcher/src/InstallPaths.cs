/*
 * Puts game clients in the launcher's own folder and moves clients left in two older locations
 * into it. EnsureStorageAndMigrate runs at startup before the catalogue loads, and GameRoot then
 * maps each catalogue entry to a folder under that root.
 */
using FendeLin.Core.Catalog;


namespace FendeLin.Launcher;
public static class InstallPaths
{
    /// <summary>Root dove si trova il launcher stesso: client/games installati/downloads.</summary>
    public static string ProductRoot =>
        AppContext.BaseDirectory.TrimEnd(
            Path.DirectorySeparatorChar);

    /// <summary>Root dei giochi: COINCIDE con ProductRoot — i client vanno accanto allo launcher.</summary>
    public static string GamesRoot => ProductRoot;

    /// <summary>Vecchia posizione (AppData\Local\FendeLin\Games) per la migrazione.</summary>
    private static string LegacyGamesRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FendeLin",
            "Games");

    /// <summary>Posizione "interim" usata finora (C:\FendeLin\Games) per la migrazione.</summary>
    private static string InterimGamesRoot =>
        Path.Combine(
            Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\",
            "FendeLin",
            "Games");

    /// <summary>Crea le cartelle e porta i client dalle vecchie posizioni alla root prodotto.</summary>
    public static void EnsureStorageAndMigrate()
    {
        Directory.CreateDirectory(ProductRoot);
        // Legacy runs first, so if both old roots hold a folder named "GameA", the legacy copy
        // moves and the interim one stays behind.
        MigrateFrom(LegacyGamesRoot);
        MigrateFrom(InterimGamesRoot);
    }

    private static void MigrateFrom(string sourceRoot)
    {
        // ProductRoot has its trailing separator trimmed, so it can equal a combined path that has
        // none; IO errors from the moves below propagate to the caller.
        if (!Directory.Exists(sourceRoot) ||
            string.Equals(sourceRoot, ProductRoot, StringComparison.OrdinalIgnoreCase))
            return;

        // Sposta i client non ancora presenti nella root prodotto (non sovrascrive).
        foreach (var dir in Directory.EnumerateDirectories(sourceRoot))
        {
            var dest = Path.Combine(
                ProductRoot, Path.GetFileName(dir));

            // An entry skipped here keeps the source folder non-empty, so the source is not
            // deleted.
            if (!Directory.Exists(dest))
            {
                try
                {
                    Directory.Move(dir, dest);
                }
                catch (IOException)
                {
                    // Another volume: copy, then remove the old folder only once the copy is whole.
                    CopyDirectory(dir, dest);
                    Directory.Delete(dir, recursive: true);
                }
            }
        }

        foreach (var file in Directory.EnumerateFiles(sourceRoot))
        {
            var dest = Path.Combine(
                ProductRoot, Path.GetFileName(file));

            if (!File.Exists(dest))
                File.Move(file, dest);
        }

        // rimuove la cartella sorgente se rimasta vuota
        if (!Directory.EnumerateFileSystemEntries(sourceRoot).Any())
            Directory.Delete(sourceRoot);
    }

    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);

        // File.Copy keeps each file's last-write time, which the patch plan compares.
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)));

        foreach (var dir in Directory.EnumerateDirectories(source))
            CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
    }

    public static string GameRoot(GameEntry g)
    {
        var folder =
            string.IsNullOrWhiteSpace(g.InstallFolder)
                ? g.Id
                : g.InstallFolder;

        folder = SanitizeFolder(folder);

        return Path.Combine(
            GamesRoot,
            folder);
    }

    private static string SanitizeFolder(string s)
    {
        // Every invalid file-name character, including both path separators, becomes '_', so
        // "Foo/Bar:1 " yields "Foo_Bar_1" after trimming.
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');

        return s.Trim();
    }
}
