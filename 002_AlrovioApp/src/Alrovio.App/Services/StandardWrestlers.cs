using Alrovio.Core.Sound;
using Alrovio.Core.Wrestlers;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>A wrestler the game brings along: a folder under standard/, listed by its mod.json.</summary>
public sealed record StandardWrestler(string Name, string Full, string Folder, int Number)
{
    public string File(string name)
    {
        string path = System.IO.Path.Combine(Folder, name);
        return System.IO.File.Exists(path) ? path : null;
    }

    public string Model => File("model.wrs");
    public string Render => File("render.png");
    public string Icon => File("icon.png");
    public string Logo => File("logo.png");
}

/// <summary>The wrestlers listed in standard/mod.json, in its order, numbered from <see cref="FirstNumber"/>.
/// Read on first use, and again after <see cref="GameDir"/> changes.</summary>
public static class StandardWrestlers
{
    /// <summary>The first number a standard wrestler answers to.</summary>
    public const int FirstNumber = 1000;

    /// <summary>The group name standard wrestlers are listed under.</summary>
    public const string Label = "the recomp's own";

    public static string GameDir
    {
        get => _gameDir;
        set { _gameDir = value; _all = null; }
    }
    private static string _gameDir;

    private static string Root => GameDir is null ? null : System.IO.Path.Combine(GameDir, "standard");

    private static List<StandardWrestler> _all;

    public static IReadOnlyList<StandardWrestler> All()
    {
        if (_all != null) return _all;
        List<StandardWrestler> list = [];
        try
        {
            string root = Root;
            string index = root is null ? null : System.IO.Path.Combine(root, "mod.json");
            if (index is not null && System.IO.File.Exists(index)
                && JsonNode.Parse(System.IO.File.ReadAllText(index))?["new"]?["wrestlers"] is JsonArray wrestlers)
            {
                foreach (JsonNode entry in wrestlers)
                    if (entry is JsonValue v && v.TryGetValue<string>(out string folder))
                    {
                        string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, folder));
                        if (Json(dir)?["profile"] is JsonObject p)
                        {
                            string name = Text(p, "name") is { Length: > 0 } n ? n : System.IO.Path.GetFileName(dir);
                            string full = Text(p, "full name") is { Length: > 0 } f ? f : name;
                            // Numbers count only kept entries: if the second listed folder has no
                            // profile, the third becomes 1001.
                            list.Add(new StandardWrestler(name, full, dir, FirstNumber + list.Count));
                        }
                    }
            }
        }
        catch { /* a disc that cannot be read lists only what it could */ }
        return _all = list;
    }

    /// <summary>The first wrestler whose name, full name or folder is the one asked for, ignoring case.</summary>
    public static StandardWrestler Find(string name)
        => string.IsNullOrWhiteSpace(name) ? null
            : All().FirstOrDefault(w => new[] { w.Name, w.Full, System.IO.Path.GetFileName(w.Folder) }
                .Any(n => n.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)));

    public static StandardWrestler ByNumber(int number) => IsNumber(number) && number - FirstNumber < All().Count ? All()[number - FirstNumber] : null;

    /// <summary>Whether a number is in the standard wrestlers' range.</summary>
    public static bool IsNumber(int number)
    {
        // Every number from 1000 up counts, even past the last wrestler. ByNumber checks the upper
        // end.
        return number >= FirstNumber;
    }

    /// <summary>The record a wrestler is found under in a written game: a number below
    /// <see cref="FirstNumber"/> passes unchanged, a standard wrestler's follows from 63.</summary>
    public static int GameRecord(int row)
    {
        if (row < FirstNumber) return row;
        // For example 1002 becomes 65.
        return 63 + (row - FirstNumber);
    }

    /// <summary>The game moveset a standard wrestler reads as: her stand-in found by
    /// <see cref="FindStandIns"/>, or 0 where none was found. Anything else passes unchanged.</summary>
    public static int GameRow(int row)
    {
        if (row < FirstNumber) return row;
        // The lock pairs with FindStandIns, which clears and refills the map. A number with no
        // entry, or one read before that has run, gives 0.
        lock (StandIns)
            return StandIns.GetValueOrDefault(row, 0);
    }

    // For each standard wrestler's number, the game's moveset that shares most moves with hers.
    private static readonly Dictionary<int, int> StandIns = [];

    public static void FindStandIns(Alrovio.Core.MoveFormat.Game game)
    {
        lock (StandIns)
        {
            StandIns.Clear();
            foreach (StandardWrestler wrestler in All())
            {
                if (Json(wrestler)?["moveset"] is not JsonObject moveset) continue;
                int[] moves = new int[128];
                for (int i = 0; i < 128; i++)
                {
                    JsonNode original = moveset[i.ToString()];
                    string[] word = (original is JsonObject o ? o["move"] : original)?.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
                    // Only "game move N" counts. Anything else is -1, which no slot matches.
                    moves[i] = word.Length >= 3 && word[0] == "game" && word[1] == "move" && int.TryParse(word[2], out int m) ? m : -1;
                }
                int best = 0, score = -1;
                for (int s = 0; s < game.Movesets.Count; s++)
                {
                    int matches = 0;
                    for (int i = 0; i < 128; i++)
                        if (moves[i] >= 0 && (game.Movesets[s][i] & 0xFFF) == moves[i] && game.Movesets[s][i] != 0xFFFF) matches++;
                    // Only a strict gain replaces the best, so ties keep the earliest moveset.
                    // Moveset 0 is kept when nothing matches or there are none.
                    if (matches > score) { best = s; score = matches; }
                }
                StandIns[wrestler.Number] = best;
            }
        }
    }

    /// <summary>A standard wrestler's voice, by the names her profile gave: the grunt set's index and the
    /// sound banks that go with it. Null for one that is not standard or has no voice.</summary>
    public static WrestlerVoice VoiceOf(SoundLibrary sounds, int number)
    {
        StandardWrestler wrestler = ByNumber(number);
        if (wrestler is null || Json(wrestler)?["profile"]?["voice"] is not JsonObject voice) return null;
        // Grunt sets count from 1, so a name not in the list gives 0.
        int grunts = Array.FindIndex(WrestlerFile.Grunts, g => g.Equals(Text(voice, "grunts"), StringComparison.OrdinalIgnoreCase)) + 1;
        // An unknown sound name gives 0, the same as the first entry, and 0 skips the special bank
        // search.
        int sound = Math.Max(0, Array.FindIndex(WrestlerFile.SpecialSounds, x => x.Equals(Text(voice, "special-move sound"), StringComparison.OrdinalIgnoreCase)));
        // Only exactly "woman" makes a woman. Any other value, or none, counts as a man.
        bool man = Text(voice, "gender") != "woman";
        // Without a whole-number shout type, a man shouts 2 and a woman 1.
        int shout = voice["shout type"] is JsonValue v && v.TryGetValue<int>(out int s) ? s : man ? 2 : 1;
        string grunt = null, special = null;
        // The first of rows 0 to 58 to match supplies each bank, and the scan stops once all
        // needed banks are found.
        for (int row = 0; row < 59 && (grunt is null || (sound > 0 && special is null)); row++)
        {
            WrestlerVoice other = sounds.Voice(row);
            if (other.GruntSet == grunts && grunt is null) grunt = other.GruntBank;
            if (sound > 0 && other.SpecialBank != null && sounds.SpecialOf(row) == sound && special is null) special = other.SpecialBank;
        }
        return new WrestlerVoice(-1, grunts, grunt, special, shout, man);
    }

    /// <summary>A standard wrestler's wrestler.json, null where it is missing or cannot be read.</summary>
    public static JsonObject Json(StandardWrestler wrestler) => Json(wrestler.Folder);
    private static JsonObject Json(string folder)
    {
        try
        {
            string file = System.IO.Path.Combine(folder, "wrestler.json");
            return System.IO.File.Exists(file) ? JsonNode.Parse(System.IO.File.ReadAllText(file)) as JsonObject : null;
        }
        catch { return null; }
    }

    /// <summary>The intro or win line file her profile names, relative to her folder. Null where the
    /// profile names no file or the file is missing.</summary>
    public static string LineFile(StandardWrestler wrestler, bool intro)
    {
        string path = Text(Json(wrestler)?["profile"]?["voice"] as JsonObject, intro ? "intro line" : "win line");
        // Only a value with a slash or dot is taken as a file, and forward slashes become the
        // platform's separator.
        return path.Contains('/') || path.Contains('\\') || path.Contains('.') ? wrestler.File(path.Replace('/', System.IO.Path.DirectorySeparatorChar)) : null;
    }

    /// <summary>A standard wrestler's record made over as the start of a new wrestler with the given name.
    /// Null where she has no profile.</summary>
    public static JsonObject StartFrom(StandardWrestler wrestler, string name)
    {
        // The record is read fresh from disc, so changes touch only the returned tree.
        JsonObject json = Json(wrestler);
        if (json?["profile"] is not JsonObject profile) return null;

        // The new wrestler's name stands for both names; line files named by path are replaced by her name.
        profile["name"] = name;
        profile["full name"] = name;
        profile["based on"] = "BRIGGS";
        if (profile["voice"] is JsonObject voice)
        {
            foreach (string key in new[] { "intro line", "win line" })
            {
                string path = Text(voice, key);
                // Path-like lines take the standard wrestler's own Name, not the new name.
                if (path.Contains('/') || path.Contains('\\') || path.Contains('.')) voice[key] = wrestler.Name;
            }
        }
        if (json["moveset"] is JsonObject moveset)
        {
            // Every move she names that the game has, answered for by the game's own name for it.
            foreach (var (move, value) in moveset.ToList())
            {
                (string _, JsonNode original) = (move, value);
                // Moves the game lacks stay as written. An object slot keeps its other fields and
                // only its move becomes the key.
                if ((original is JsonObject o ? o["move"] : original) is JsonValue v && v.TryGetValue<string>(out string text)
                    && StandardMoves.Find(text) is StandardMove game)
                { if (original is JsonObject obj) obj["move"] = game.Key; else moveset[move] = game.Key; }
            }
        }
        return json;
    }

    private static string Text(JsonObject o, string key) => o?[key] is JsonValue v && v.TryGetValue<string>(out string s) ? s : "";
}
