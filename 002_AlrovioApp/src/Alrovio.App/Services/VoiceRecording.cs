using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>A wrestler's own line: the recording made ready for the game (its silence cut off, 16-bit), written as a
/// WAV, and how much of it the wrestler's intro or victory scenes let be heard.</summary>
public static class VoiceRecording
{
    private const int Rate = 48000;

    /// <summary>Quieter than this is silence.</summary>
    private const float Quiet = 0.01f;

    /// <summary>The recording in 16 bits, the silence before and after cut off (kept as recorded when keep); null
    /// when it's silence all through.</summary>
    public static short[]? Prepare(float[] pcm, bool keep)
    {
        int first = Array.FindIndex(pcm, v => Math.Abs(v) > Quiet);
        if (first < 0) return null;
        int last = Array.FindLastIndex(pcm, v => Math.Abs(v) > Quiet);
        if (keep) { first = 0; last = pcm.Length - 1; }
        else
        {
            // A little air on each side, so the first and last sound isn't clipped.
            first = Math.Max(0, first - Rate / 100);
            last = Math.Min(pcm.Length - 1, last + Rate / 20);
        }
        return [.. pcm[first..(last + 1)].Select(v => (short)Math.Clamp(Math.Round(v * 32767f), short.MinValue, short.MaxValue))];
    }

    /// <summary>A mono 16-bit 48 kHz WAV file.</summary>
    public static void WriteWav(string path, short[] pcm)
    {
        var bytes = new byte[44 + 2 * pcm.Length];
        "RIFF"u8.CopyTo(bytes); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), bytes.Length - 8);
        "WAVEfmt "u8.CopyTo(bytes.AsSpan(8)); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(20), 1); BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(24), Rate); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(28), 2 * Rate);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(32), 2); BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(34), 16);
        "data"u8.CopyTo(bytes.AsSpan(36)); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(40), 2 * pcm.Length);
        for (var i = 0; i < pcm.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(44 + 2 * i), pcm[i]);
        File.WriteAllBytes(path, bytes);
    }

    public static double Seconds(short[] pcm) => pcm.Length / (double)Rate;

    /// <summary>The intro (or victory) scenes in the wrestler's moveset and how many seconds of the line each lets be
    /// heard: from the scene's line sound to its end; null where the scene has no line sound. ownScene answers for a
    /// scene of the tool's own (name, last frame, speed, the line's frame).</summary>
    public static List<(string Name, double? Played)> Scenes(Game game, JsonObject doc, bool intro,
        Func<string, (string Name, int Hexes, int Speed, int? Line)?> ownScene)
    {
        var found = new List<(string, double?)>();
        uint say = intro ? 65555u : 65556u;
        foreach (var slot in intro ? new[] { "84", "85" } : ["95", "96"])
        {
            var entry = doc["moveset"]?[slot];
            var text = (entry is JsonObject o ? o["move"] : entry)?.ToString().Trim() ?? "";
            if (text.Length == 0 || text.Equals("none", StringComparison.OrdinalIgnoreCase)) continue;
            if (ownScene(text) is { } own)
            {
                found.Add((own.Name, own.Line is int at ? Math.Max(0, own.Hexes - at) * 100.0 / own.Speed / 60 : null));
                continue;
            }
            var words = text.Split(' ', 4);
            if (words.Length < 3 || words[0] != "game" || words[1] != "move" || !int.TryParse(words[2], out var record)
                || record >= game.Moves.Count) continue;
            int clip = game.Moves[record][28];
            var bytes = game.ClipBytes(clip);
            int last = bytes.Length >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(bytes) : 0;
            int speed = clip < game.Plays.Count && game.Plays[clip][16] > 0 ? game.Plays[clip][16] : 100;
            var line = game.Sounds(game.ClipName(clip)).Where(s => (s.Id & ~(1u << 28)) == say).Select(s => (int?)s.Frame).Min();
            found.Add((game.MoveNames[record].Trim(), line is int f ? Math.Max(0, last - f) * 100.0 / speed / 60 : null));
        }
        return found;
    }
}
