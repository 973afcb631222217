/*
 * Plays short WAV cues stored as application resources for UI events. Each public method hands one
 * fixed resource path to a shared helper, which loads the resource through a pack URI, buffers it
 * in memory and gives it to SoundPlayer. Any failure is swallowed, so a sound problem never
 * reaches the caller.
 */
using System;
using System.IO;
using System.Media;
using System.Windows;

namespace FendeLin.Launcher.Audio;

public static class UiSounds
{
    private const string ReadyPath    = "Assets/Sounds/ready.wav";
    private const string StartPath    = "Assets/Sounds/start.wav";
    private const string LauncherPath = "Assets/Sounds/launcher.wav";
    private const string DeletePath   = "Assets/Sounds/delete.wav";

    public static void PlayReady() => PlayWavResource(ReadyPath);

    public static void PlayStart()    => PlayWavResource(StartPath);
    public static void PlayLauncher() => PlayWavResource(LauncherPath);
    public static void PlayDelete()   => PlayWavResource(DeletePath);


    private static void PlayWavResource(string relativeResourcePath)
    {
        try
        {
            var uri = new Uri($"pack://application:,,,/{relativeResourcePath}", UriKind.Absolute);
            var info = Application.GetResourceStream(uri);
            if (info?.Stream == null)
                return;

            using var ms = new MemoryStream();
            info.Stream.CopyTo(ms);
            // CopyTo leaves the position at the end of the copied data, so it is rewound for the
            // player to read from the start.
            ms.Position = 0;

            using var player = new SoundPlayer(ms);
            player.Play();
        }
        catch
        {
            // sounds are cosmetic only
        }
    }
}
