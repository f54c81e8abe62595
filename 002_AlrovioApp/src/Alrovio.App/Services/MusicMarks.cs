using System.Globalization;

namespace Alrovio.App.Services;

/// <summary>A song's loop marks, written and read to the thousandth of a second, and what the game can't take of a song's names and marks.</summary>
public static class MusicMarks
{
    /// <summary>At most this many letters of each name: what the song box has room for.</summary>
    public const int MostLetters = 24;

    /// <summary>The shortest loop the game plays well.</summary>
    public const double ShortestLoop = 2;

    /// <summary>"1:02.345".</summary>
    public static string Exact(double seconds)
    {
        var ms = (long)Math.Round(Math.Max(0, seconds) * 1000);
        return $"{ms / 60000}:{ms / 1000 % 60:00}.{ms % 1000:000}";
    }

    /// <summary>"1:02.345", "62.345" or "1:02" read back as seconds.</summary>
    public static bool TryParse(string text, out double seconds)
    {
        seconds = 0;
        var parts = text.Trim().Split(':');
        if (parts.Length > 2 || parts.Any(p => p.Length == 0)) return false;
        if (!double.TryParse(parts[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) || s < 0) return false;
        if (parts.Length == 2)
        {
            if (!int.TryParse(parts[0], out var m) || m < 0 || s >= 60) return false;
            s += m * 60;
        }
        seconds = s;
        return true;
    }

    /// <summary>What won't do, each said once.</summary>
    public static IEnumerable<string> Problems(string artist, string song, string album, double? from, double? to, double total)
    {
        foreach (var (what, text) in new[] { ("ARTIST", artist), ("SONG", song), ("ALBUM", album) })
            if (text.Trim().Length > MostLetters)
                yield return $"{what}: at most {MostLetters} letters.";
        var start = from ?? 0;
        var end = to ?? total;
        if (start < 0 || end > total + 0.0005)
            yield return "The marks have to be within the song.";
        else if (end - start < ShortestLoop)
            yield return $"The loop is under {ShortestLoop:0} seconds: the game would play it too often.";
    }
}
