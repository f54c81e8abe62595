namespace Alrovio.App.Services;

/// <summary>
/// The game's own songs, heard through the linked recomp: each song's file in the disc's MUSIC folder
/// (MUSIC/<number>.*, any format the music reader takes), decoded to 48 kHz stereo. Without the game, or
/// on a disc that doesn't hold them there, there is nothing to hear and the pages say so.
/// </summary>
public static class GameMusic
{
    private static string? FileOf(RecompLink link, int number)
    {
        var folder = Path.Combine(link.GameDir, "MUSIC");
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder, number.ToString("00") + ".*").FirstOrDefault(MusicFileLibrary.IsMusic)
            : null;
    }

    /// <summary>Whether the linked game's songs can be heard at all.</summary>
    public static bool Available(RecompLink? link)
        => link is not null && VideoFfmpeg.Ready(link) && Directory.Exists(Path.Combine(link.GameDir, "MUSIC"));

    /// <summary>One song of the game, 48 kHz stereo, or null.</summary>
    public static short[]? Decode(RecompLink link, int number)
        => Available(link) && FileOf(link, number) is { } file ? MusicMedia.Decode(file, out _) : null;

    /// <summary>A song's waveform, empty when it can't be heard.</summary>
    public static byte[] Peaks(RecompLink link, int number)
        => Decode(link, number) is { } pcm ? MusicMedia.Peaks(pcm, MusicFileLibrary.PeakCount) : [];
}
