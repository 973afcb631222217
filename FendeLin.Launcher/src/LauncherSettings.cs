/*
 * Compile-time launcher settings: two remote JSON endpoints, an HTTP timeout value, download
 * parallelism, a 256 KiB buffer size and a self-update switch.
 */
namespace FendeLin.Launcher;

public static class LauncherSettings
{
    public const string CatalogUrl =
        "https://patcher.example/catalog.json";

    public const string LatestLauncherUrl =
        "https://patcher.example/launcher/latest.json";

    public const int HttpTimeoutSeconds = 120;
    public const int DownloadMaxConcurrency = 10;
    public const int DownloadBufferBytes = 256 * 1024;

    public const bool SelfUpdateEnabled = true;
}
