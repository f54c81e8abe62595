using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>The music the game itself plays, held in folders under standard/music, ordered by key and
/// numbered from <see cref="FirstNumber"/>.</summary>
public static class StandardSongs
{
    /// <summary>The first number a standard song answers to.</summary>
    public const int FirstNumber = 18;

    public static string GameDir
    {
        get => _gameDir;
        set { _gameDir = value; _all = null; }
    }
    private static string _gameDir;

    private static List<(GameSong song, string menu)> _all;

    private static List<(GameSong song, string menu)> Read()
    {
        if (_all != null) return _all;
        List<(string key, string title, string artist, string menu)> raw = [];
        try
        {
            string root = GameDir is null ? null : System.IO.Path.Combine(GameDir, "standard", "music");
            if (root is not null && System.IO.Directory.Exists(root))
                foreach (string dir in System.IO.Directory.GetDirectories(root))
                {
                    string json = System.IO.Path.Combine(dir, "song.json");
                    if (!System.IO.File.Exists(json)) continue;
                    if (JsonNode.Parse(System.IO.File.ReadAllText(json)) is not JsonObject song) continue;
                    string Text(string key) => song[key] is JsonValue v && v.TryGetValue<string>(out string s) ? s : "";
                    if (Text("key").Length == 0 || Text("song").Length == 0) continue;
                    string menu = System.IO.Path.Combine(dir, "menu.mus");
                    raw.Add((Text("key"), Text("song"), Text("artist"), System.IO.File.Exists(menu) ? menu : null));
                }
        }
        catch { /* a disc that cannot be read holds only what it could */ }
        // Ordinal order by key sets the numbers, not the folders' order on disc, and "Z" sorts
        // before "a".
        raw.Sort((a, b) => string.CompareOrdinal(a.key, b.key));
        // With three songs the numbers run 18, 19, 20. A song without menu.mus has length 0.
        return _all = raw.Select((s, i) => (new GameSong(FirstNumber + i, s.key, s.title, s.artist, s.menu is { } f ? Seconds(f) : 0, ""), s.menu)).ToList();
    }

    public static IReadOnlyList<GameSong> All() => Read().Select(s => s.song).ToList();

    /// <summary>The song file the game plays for a number, null for one the game does not hold.</summary>
    public static string MenuFile(int number)
    {
        // Five songs answer to 18 through 22, and anything else is null.
        if (number < FirstNumber || number - FirstNumber >= Read().Count) return null;
        return Read()[number - FirstNumber].menu;
    }

    /// <summary>The length a song plays at, in seconds: each SCHl chunk's sample count over its rate,
    /// summed and rounded to a tenth.</summary>
    private static double Seconds(string file)
    {
        // A chunk running past the file's end throws, and any throw makes the whole length 0.
        try
        {
            byte[] bytes = System.IO.File.ReadAllBytes(file);
            double total = 0;
            int at = 0;
            while (at + 8 <= bytes.Length)
            {
                // A size below 8, or one too large for int, stops the walk rather than looping on
                // the same chunk.
                int size = (int)BitConverter.ToUInt32(bytes, at + 4);
                if (size < 8) break;
                if (bytes[at] == 'S' && bytes[at + 1] == 'C' && bytes[at + 2] == 'H' && bytes[at + 3] == 'l')
                {
                    // The rate stays 36000 when a chunk has no 0x84 entry.
                    int samples = 0, rate = 36000, n = at + 12;
                    while (n < at + size)
                    {
                        byte opcode = bytes[n++];
                        if (opcode == 0xFF) break;
                        // These opcodes carry no length byte or value.
                        if (opcode is 0xFC or 0xFD or 0xFE) continue;
                        byte length = bytes[n++];
                        int value = 0;
                        // Values are big-endian: length 2 with bytes 0x56 0x22 gives 22050.
                        for (int i = 0; i < length; i++) value = (value << 8) | bytes[n + i];
                        n += length;
                        if (opcode == 0x85) samples = value;
                        else if (opcode == 0x84) rate = value;
                    }
                    // For example 441000 samples at 22050 per second add 20 seconds, and a zero
                    // rate adds nothing.
                    total += rate > 0 ? (double)samples / rate : 0;
                }
                at += size;
            }
            return Math.Round(total, 1);
        }
        catch { return 0; }
    }
}
