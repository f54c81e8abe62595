using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;

namespace Alrovio.App.Services;

/// <summary>What a sound set is made of: a crowd, the arena whose sounds it uses, and what Flex says.</summary>
public sealed record SoundPieces(string Crowd, int ArenaSounds, string Flex)
{
    /// <summary>
    /// An index here is the unused line's number minus one, and UnusedTakes is read with the same
    /// index, so the two lists keep the same order.
    /// </summary>
    public static readonly string[] UnusedLines = ["unused line 1", "unused line 2", "unused line 3"];
    public static readonly int[] UnusedSelectors = [1, 3, 8];
    public static readonly string[] Crowds = ["big", "small indoors", "small outdoors", "none"];

    /// <summary>Which unused line Flex says, or -1.</summary>
    public int FlexUnused => Array.IndexOf(UnusedLines, Flex);

    /// <summary>The game venue of his welcome, or -1 for an unused line, none, or silent.</summary>
    public int FlexVenue => GameArenas.Venue(Flex);

    public const string NoWelcomeLine = "no welcome line";

    /// <summary>Flex says none of his lines in the arena.</summary>
    public const string Silent = "silent";

    public JsonObject ToJson() => new()
    {
        ["crowd"] = Crowd,
        ["arena sounds"] = GameArenas.Name(ArenaSounds),
        ["flex"] = FlexVenue >= 0 ? GameArenas.Name(FlexVenue) : Flex,
    };

    public static SoundPieces? FromJson(JsonNode? node, out string problem)
    {
        problem = "";
        // A missing key or a value that isn't a string reads as "", so it fails the checks below
        // instead of throwing.
        string? Text(string key) => node?[key] is JsonValue v && v.TryGetValue(out string? s) ? s!.Trim() : "";
        var crowd = Crowds.FirstOrDefault(c => c.Equals(Text("crowd"), StringComparison.OrdinalIgnoreCase));
        var arena = GameArenas.Venue(Text("arena sounds"));
        // Lowered so it can equal NoWelcomeLine, Silent and UnusedLines exactly; those must stay
        // lower case.
        var flex = Text("flex").ToLowerInvariant();

        // No welcome line, silent and an unused line are taken as they are; anything else must name a game arena.
        var flexTaken = flex is NoWelcomeLine or Silent || Array.IndexOf(UnusedLines, flex) >= 0;
        if (crowd is null || arena < 0 || (!flexTaken && GameArenas.Venue(flex) < 0))
        {
            problem = "It needs \"crowd\" (big, small indoors, small outdoors or none), \"arena sounds\" (a game arena) and \"flex\" (a game arena, an unused line, no welcome line or silent).";
            return null;
        }

        // An arena is kept under the name GameArenas gives its venue, not as it was typed.
        return new SoundPieces(crowd, arena, flexTaken ? flex : GameArenas.Name(GameArenas.Venue(flex)));
    }
}

/// <summary>The sound sets the game comes with, one per group of arenas that share their sounds, and what each holds.</summary>
public static class GameSoundSets
{
    /// <summary>The game's sound set for each venue.</summary>
    public static readonly int[] SetOfVenue =
    [
        10, 8, 1, 4, 3, 6,
        7, 5, 11, 2, 9, 9,
    ];

    /// <summary>
    /// Every per-set table below is indexed by the set number from SetOfVenue, so each keeps 13
    /// entries, 0 to 12, in the same order. CrowdOfSet's strings must also be keys of
    /// CrowdRecordings.
    /// </summary>
    private static readonly string[] CrowdOfSet = ["small indoors", "small indoors", "small indoors", "small indoors", "small outdoors", "small indoors", "small outdoors", "small indoors", "small outdoors", "big", "small indoors", "none", "none"];
    private static readonly int[] BackgroundOfSet = [8, 8, 3, 9, 5, 9, 9, 9, 11, 0, 9, 5, 5];
    private static readonly string?[] LoopOfSet = ["its own", "its own", "one recording with Da Bridge's", null, null, null, "one recording with Sanctuary's", null, null, null, null, null, null];
    private static readonly bool[] DirtOfSet = [false, false, false, true, false, false, true, false, true, false, false, false, false];
    /// <summary>
    /// Zero takes means Flex says nothing in that set: Pieces then gives Silent and SetLine adds
    /// "Flex silent". Set 11 is the one venue set with zero.
    /// </summary>
    private static readonly int[] FlexTakesOfSet = [16, 16, 7, 9, 7, 7, 10, 13, 11, 15, 11, 0, 15];
    /// <summary>
    /// CrowdLine indexes this directly and throws for a crowd missing here; Recordings gives 0
    /// instead.
    /// </summary>
    private static readonly Dictionary<string, int> CrowdRecordings = new() { ["big"] = 86, ["small indoors"] = 85, ["small outdoors"] = 87, ["none"] = 4 };

    /// <summary>
    /// Gives -1 for a venue outside the table. Loop, Dirt, FlexTakes, Crowd and ArenaSoundsLine
    /// check for it, but Pieces indexes with it directly, so Pieces and SetLine need a venue in
    /// range.
    /// </summary>
    public static int Set(int venue) => venue < 0 || venue >= SetOfVenue.Length ? -1 : SetOfVenue[venue];

    /// <summary>One venue for each sound set: the first in place order that uses it.</summary>
    public static IReadOnlyList<int> Venues { get; } = GameArenas.PlaceOrder
        .Where(v => GameArenas.PlaceOrder.First(u => SetOfVenue[u] == SetOfVenue[v]) == v).ToList();

    /// <summary>The arenas that share a venue's sound set, in place order.</summary>
    public static string ArenasOf(int venue) => string.Join(", ", GameArenas.PlaceOrder.Where(u => SetOfVenue[u] == Set(venue)).Select(GameArenas.Name));

    /// <summary>The pieces of a venue's own sound set.</summary>
    public static SoundPieces Pieces(int venue) => new(CrowdOfSet[Set(venue)], venue, FlexTakesOfSet[Set(venue)] == 0 ? SoundPieces.Silent : GameArenas.Name(venue));

    public static string CrowdName(string crowd) => crowd switch { "big" => "A big crowd", "small indoors" => "A small crowd, indoors", "small outdoors" => "A small crowd, outdoors", _ => "No crowd" };
    public static string CrowdWords(string crowd) => crowd switch { "big" => "a big crowd", "small indoors" => "a small crowd indoors", "small outdoors" => "a small crowd outdoors", _ => "no crowd" };
    public static string CrowdLine(string crowd) => $"{string.Join(", ", GameArenas.PlaceOrder.Where(v => CrowdOfSet[SetOfVenue[v]] == crowd).Select(GameArenas.Name))} · {CrowdRecordings[crowd]} recordings" + (crowd == "none" ? " · only a sound some moves start, no chants" : "");
    public static int Recordings(string crowd) => CrowdRecordings.GetValueOrDefault(crowd);

    /// <summary>How many takes each unused line has.</summary>
    public static readonly int[] UnusedTakes = [7, 6, 6];

    /// <summary>
    /// The check is case-sensitive: only a trailing capital S takes the bare apostrophe, and every
    /// other name gets "'S".
    /// </summary>
    public static string Possessive(int venue) { var n = GameArenas.Name(venue); return n.EndsWith('S') ? n + "'" : n + "'S"; }

    /// <summary>The arena's own sounds in words: its background recordings, a loop if it has one, and what lies outside.</summary>
    public static string ArenaSoundsLine(int venue, bool sameAs = false)
    {
        var set = Set(venue);
        if (set < 0) return "";
        var parts = new List<string>
        {
            BackgroundOfSet[set] <= 0 ? "no background" : $"{BackgroundOfSet[set]} background recordings" + (sameAs && SameAs(venue) is { } other ? $" (the same as {other})" : ""),
        };
        if (LoopOfSet[set] is not null) parts.Add("a loop");
        parts.Add(DirtOfSet[set] ? "dirt outside" : "concrete outside");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Only sets 5 and 7 get the note, and it always names venue 0; any other set gets null and no
    /// note.
    /// </summary>
    static string? SameAs(int venue) => Set(venue) is 5 or 7 ? Possessive(0) : null;

    /// <summary>The loop a venue's sound set has, if any.</summary>
    public static string? Loop(int venue) { var set = Set(venue); return set < 0 ? null : LoopOfSet[set]; }
    public static bool Dirt(int venue) { var set = Set(venue); return set >= 0 && DirtOfSet[set]; }
    public static int FlexTakes(int venue) { var set = Set(venue); return set < 0 ? 0 : FlexTakesOfSet[set]; }

    /// <summary>A venue's own sound set in one line.</summary>
    public static string SetLine(int venue)
    {
        return CrowdWords(Pieces(venue).Crowd) + " · " + ArenaSoundsLine(venue) + (FlexTakes(venue) == 0 ? " · Flex silent" : "");
    }

    /// <summary>A sound set in one short line, naming the arena whose sounds it uses.</summary>
    public static string ShortLine(SoundPieces p) => CrowdWords(p.Crowd) + " · " + TitleCase(GameArenas.Name(p.ArenaSounds)) + "'s sounds";
    /// <summary>
    /// Lowered first because ToTitleCase leaves words that are all capitals unchanged; "DA BRIDGE"
    /// would otherwise stay as it is rather than become "Da Bridge".
    /// </summary>
    public static string TitleCase(string name) => System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.ToLowerInvariant());

    /// <summary>What Flex says in a set, as a heading and a detail line.</summary>
    public static (string Heading, string Detail) FlexShown(string flex)
    {
        if (flex == SoundPieces.NoWelcomeLine) return ("No welcome line", "commentates as normal, without the welcome");
        if (flex == SoundPieces.Silent) return ("Silent", "none of his lines in this arena, as in After Hours");
        var unused = Array.IndexOf(SoundPieces.UnusedLines, flex);
        if (unused >= 0) return ($"Unused line {unused + 1}", $"recorded for no arena, then commentates · {UnusedTakes[unused]} takes");
        return ("Welcomes you to " + GameArenas.Name(GameArenas.Venue(flex)), $"then commentates · {FlexTakes(GameArenas.Venue(flex))} takes");
    }

    /// <summary>The crowd of a venue's sound set, in words.</summary>
    public static string Crowd(int venue) => Set(venue) < 0 ? "" : CrowdWords(CrowdOfSet[Set(venue)]);
}

/// <summary>One sound set kept in the tool.</summary>
public sealed class SoundSetItem
{
    /// <summary>The folder the set is in, which is what it is kept under and where it goes when renamed.</summary>
    public required string Folder { get; init; }

    /// <summary>What it is called, which the folder name is only ever a sanitised version of.</summary>
    public required string Name { get; init; }

    /// <summary>What the set holds, or null when sounds.json can't be read; PiecesProblem then says why.</summary>
    public SoundPieces? Pieces { get; init; }
    public string PiecesProblem { get; init; } = "";

    /// <summary>Where the set came from, in words.</summary>
    public required string Source { get; init; }
    public string StartedFrom { get; init; } = "";
    /// <summary>
    /// Taken from "saved" in about.json, else the folder's last write time; List sorts on it,
    /// newest first.
    /// </summary>
    public required DateTime Saved { get; init; }

    /// <summary>The mod the set was shared from, and the author's name under it.</summary>
    public string? From { get; init; }
    public string? FromId { get; init; }
    public string? Author { get; init; }

    /// <summary>
    /// This is the key Find takes and the name ArenaLibrary is told about on a move or delete.
    /// </summary>
    public string FolderName => Path.GetFileName(Folder);
}

/// <summary>Every sound set kept in the tool.</summary>
public static class SoundSetLibrary
{
    public const string FileName = "sounds.json";

    public static List<SoundSetItem> List(ToolHome home)
    {
        var sets = new List<SoundSetItem>();
        if (!Directory.Exists(home.SoundSets)) return sets;

        foreach (var dir in Directory.GetDirectories(home.SoundSets))
        {
            var item = Read(dir);
            if (item is not null) sets.Add(item);
        }

        sets.Sort((a, b) => b.Saved.CompareTo(a.Saved));
        return sets;
    }

    public static SoundSetItem? Find(ToolHome home, string key)
    {
        // The key is a bare folder name: separators and a leading dot are refused, so "." and ".."
        // can't reach outside the sound set folder. Keys starting with "game:" are never looked up
        // on disk.
        if (!nameIsSafe(key)) return null;
        return Read(Path.Combine(home.SoundSets, key));

        static bool nameIsSafe(string k)
            => !string.IsNullOrEmpty(k) && !k.Contains('\\') && !k.Contains('/') && !k.StartsWith('.') && !k.StartsWith("game:");
    }

    public static SoundSetItem? Read(string dir)
    {
        try
        {
            // AsObject throws for JSON that isn't an object, and that lands in the catch below, so
            // the set is left out.
            var meta = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "about.json")))?.AsObject();
            if (meta is null) return null;

            SoundPieces? pieces = null;
            var piecesProblem = "";
            var soundsFile = Path.Combine(dir, FileName);
            // Only a JSON error is caught here. A bad sounds.json still lists the set, with
            // PiecesProblem saying why, while any other failure falls to the outer catch and drops
            // the set.
            if (!File.Exists(soundsFile)) piecesProblem = "There's no sounds.json.";
            else
                try { pieces = SoundPieces.FromJson(JsonNode.Parse(File.ReadAllText(soundsFile)), out piecesProblem); }
                catch (JsonException e) { piecesProblem = "sounds.json can't be read: " + e.Message; }

            return new SoundSetItem
            {
                Folder = dir,
                Name = Text(meta, "name") is { Length: > 0 } n ? n : Path.GetFileName(dir),
                Pieces = pieces,
                PiecesProblem = piecesProblem,
                Source = Text(meta, "source") ?? "",
                StartedFrom = Text(meta, "started from") ?? "",
                From = meta["from"] is JsonObject from ? (Text(from, "name") + " " + Text(from, "version")).Trim() : null,
                FromId = meta["from"] is JsonObject from2 && Text(from2, "id") is { Length: > 0 } id ? id : null,
                Author = Text(meta, "author") is { Length: > 0 } author ? author : null,
                Saved = meta["saved"] is JsonValue v && DateTime.TryParse(v.GetValue<string>(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
                    ? t : Directory.GetLastWriteTime(dir),
            };
        }
        catch
        {
            return null;
        }
    }

    private static string Text(JsonObject? o, string key)
        => o?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    private static string FreeFolder(ToolHome home, string name)
    {
        var safe = ModExport.SafeName(name);
        var dir = Path.Combine(home.SoundSets, safe);
        // Counts up from 2 until the folder doesn't exist: with "Home" taken, the next is "Home
        // 2".
        for (var n = 2; Directory.Exists(dir); n++)
            dir = Path.Combine(home.SoundSets, $"{safe} {n}");
        return dir;
    }

    /// <summary>Null when the name is free to use, otherwise what is wrong with it.</summary>
    public static string? CheckName(ToolHome home, string name, SoundSetItem? renaming = null)
    {
        name = name.Trim();
        if (name.Length == 0) return "A name is needed.";
        // Compared trimmed and case-blind. The set being renamed is left out, so keeping its own
        // name is not a clash.
        var clash = List(home).Any(f => f.Folder != renaming?.Folder
                                        && f.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        return clash ? $"Another sound set in the tool is called {name}: type another name." : null;
    }

    /// <summary>A name that is not one already in the tool, starting from what was asked.</summary>
    public static string FreeName(ToolHome home, string start)
    {
        var name = start.Trim();
        if (CheckName(home, name) is null) return name;
        // A copy of a copy is this copy's number, not another one on top of it.
        var last = name.LastIndexOf(' ');
        var n = 2;
        // A trailing positive number carries on from there: "Home 3" tries "Home 4" next. "Home
        // 0", or a name with no space, keeps the whole name and starts at 2.
        if (last > 0 && int.TryParse(name[(last + 1)..], out var k) && k > 0) { n = k + 1; name = name[..last]; }
        // Gives up after 1000 tries.
        for (var i = n; i < n + 1000; i++)
            if (CheckName(home, $"{name} {i}") is null) return $"{name} {i}";
        return name;
    }

    public static SoundSetItem Create(ToolHome home, string name, SoundPieces pieces, string startedFrom)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        write(dir, pieces, "Started from " + startedFrom + "'s sounds", startedFrom, true, name);
        return Read(dir) ?? throw new InvalidOperationException("The new sound set couldn't be read back.");
    }

    public static SoundSetItem Save(ToolHome home, SoundSetItem item, SoundPieces pieces, string startedFrom, string name)
    {
        write(item.Folder, pieces, item.Source, startedFrom, false, name.Trim());
        // Saving under a changed name moves the folder, and a bout's arena goes with it rather than being told the set is gone.
        var now = FolderNames.Follow(item.Folder, name.Trim());
        if (now != item.Folder) ArenaLibrary.SoundSetMoved(home, item.FolderName, Path.GetFileName(now));
        // Falls back to the old folder when the moved one can't be read.
        return Read(now) ?? Read(item.Folder)!;
    }

    /// <summary>
    /// Throws, with PiecesProblem as the message, when the set's sounds.json couldn't be read.
    /// </summary>
    public static SoundSetItem Rename(ToolHome home, SoundSetItem item, string name)
        => Save(home, item, item.Pieces ?? throw new InvalidOperationException(item.PiecesProblem), item.StartedFrom, name);

    private static void write(string dir, SoundPieces pieces, string source, string startedFrom, bool created, string name)
    {
        Directory.CreateDirectory(dir);

        // The sounds go first, and the detail file last, so a write that stops half way leaves the sounds themselves behind rather than a name pointing at nothing.
        var soundsFile = Path.Combine(dir, FileName);
        var json = pieces.ToJson();
        // Inserted at index 0 so "format" is the first key in the file.
        json.Insert(0, "format", 1);
        // Written to a .new file and then moved over the real one, so a reader never sees a
        // half-written sounds.json under its real name.
        File.WriteAllText(soundsFile + ".new", json.ToJsonString(Indented) + "\n");
        File.Move(soundsFile + ".new", soundsFile, overwrite: true);

        var path = Path.Combine(dir, "about.json");
        // An existing about.json is read and updated rather than replaced, so keys this method
        // doesn't set, such as from, author and created, survive a save.
        var meta = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject()
            : new JsonObject();

        meta["format"] = 1;
        meta["name"] = name;
        meta["source"] = source;
        meta["started from"] = startedFrom;
        // The "o" format round-trips, and Read parses it with RoundtripKind.
        var now = DateTime.Now.ToString("o");
        // "created" is set only on the first write and kept on later saves.
        if (created) meta["created"] = now;
        meta["saved"] = now;

        File.WriteAllText(path + ".new", meta.ToJsonString(Indented) + "\n");
        File.Move(path + ".new", path, overwrite: true);
    }

    /// <summary>A set shared by its maker, kept under the name he gave it and marked with where it came from: the mod's own declaration becomes its detail line and the author its credit.</summary>
    public static SoundSetItem CreateImported(ToolHome home, string name, SoundPieces pieces, JsonObject from, string author)
    {
        var dir = FreeFolder(home, name.Trim());
        write(dir, pieces, "", "", true, name.Trim());
        markImported(dir, from, author);
        return Read(dir) ?? throw new InvalidOperationException("The imported sound set couldn't be read back.");
    }

    private static void markImported(string dir, JsonObject from, string author)
    {
        var path = Path.Combine(dir, "about.json");
        var meta = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // Trim drops the trailing space when the version is absent: name X and version 1.2 give
        // "From X 1.2".
        meta["source"] = $"From {from["name"]} {from["version"]}".Trim();
        // DeepClone is needed because a JsonNode can belong to only one parent, so assigning the
        // caller's object directly would throw when it already sits in another tree.
        meta["from"] = from.DeepClone();
        // An empty author leaves the key out, so Read gives Author as null.
        if (author.Length > 0) meta["author"] = author;
        File.WriteAllText(path, meta.ToJsonString(Indented) + "\n");
    }

    public static void Delete(ToolHome home, SoundSetItem item)
    {
        Directory.Delete(item.Folder, true);
        // Null as the new name tells arenas the set is gone.
        ArenaLibrary.SoundSetMoved(home, item.FolderName, null);
    }

    public static SoundSetItem Duplicate(ToolHome home, SoundSetItem item, string name)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        write(dir, item.Pieces ?? throw new InvalidOperationException(item.PiecesProblem), "Copy of " + item.Name, item.StartedFrom, true, name);
        var copyFile = Path.Combine(dir, "about.json");
        var copy = JsonNode.Parse(File.ReadAllText(copyFile))!.AsObject();
        // The copy is a version of the same set, so it keeps the mod it came from and the author in it.
        var original = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "about.json")))?.AsObject();
        foreach (var key in new[] { "from", "author" })
            if (original?[key] is { } carried) copy[key] = carried.DeepClone();
        File.WriteAllText(copyFile, copy.ToJsonString(Indented) + "\n");
        return Read(dir) ?? throw new InvalidOperationException("The copy couldn't be read back.");
    }

    /// <summary>
    /// Relaxed escaping keeps names with accents, apostrophes or ampersands readable in the files.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
