using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// The arenas parked and ready to load.
/// Each arena is a folder in arenas/ holding its part list and a small note
/// on where it came from.
public static class ArenaLibrary
{
    public const string ModelName = "model.arena";

    public static List<ArenaItem> List(ToolHome home)
    {
        var items = new List<ArenaItem>();
        if (!Directory.Exists(home.Arenas)) return items;
        foreach (var dir in Directory.GetDirectories(home.Arenas))
        {
            var item = Read(dir);
            if (item is not null) items.Add(item);
        }
        // Newest saved first.
        items.Sort((a, b) => b.Saved.CompareTo(a.Saved));
        return items;
    }

    public static ArenaItem? Read(string dir)
    {
        try
        {
            // A missing or unreadable about.json or parts.json throws into the catch below. The
            // folder then reads as null and List leaves it out.
            var note = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "about.json")))?.AsObject();
            if (note is null) return null;

            var partsPath = Path.Combine(dir, "parts.json");
            var parts =
                File.Exists(partsPath) ? ArenaParts.FromJson(JsonNode.Parse(File.ReadAllText(partsPath))) : ArenaParts.Empty;
            var item = new ArenaItem
            {
                Folder = dir,
                Name
                    = Text(note, "name")?.Length > 0 ? Text(note, "name") : Path.GetFileName(dir)
                                                                          ?? Path.GetFileName(dir),
                Parts = parts,
                ModelItem = ArenaModelLibrary.Find(ModelsBeside(dir), parts.Model),
                Source = Text(note, "source"),
                From = note["from"] is JsonObject f ? $"{Text(f, "name")} {Text(f, "version")}".Trim() : null,
                FromId = note["from"] is JsonObject ff ? Text(ff, "id") is { Length: > 0 } fi ? fi : null : null,
                Author   = Text(note, "author")?.Length > 0 ? Text(note, "author") : null,
                MadeFor  = note["made for"] is JsonValue mf && mf.TryGetValue<string>(out var mfv) ? mfv : null,
                Saved = note["saved"] is JsonValue s && DateTime.TryParse(s.GetValue<string>(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : Directory.GetLastWriteTime(dir)
            };
            return item;
        }
        catch { return null; }
    }

    /// <summary>
    /// Gives an empty string, never null, when the key is missing or isn't a string. Callers
    /// therefore test Length rather than null.
    /// </summary>
    private static string? Text(JsonObject? o, string key)
        => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : string.Empty;

    /// <summary>
    /// Two levels up from the arena folder, then arena-models, so ".../arenas/Desert" gives
    /// ".../arena-models". The full path is taken first so that a relative folder still has parents
    /// to climb.
    /// </summary>
    private static string ModelsBeside(string arenaDir)
        => Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(arenaDir)))!, "arena-models");

    /// One folder per arena, named for it; a clash gets the next number.
    private static string FreeFolder(ToolHome home, string name)
    {
        var stable = ModExport.SafeName(name);
        var folder = Path.Combine(home.Arenas, stable);
        var n = 2;
        while (Directory.Exists(folder)) folder = Path.Combine(home.Arenas, $"{stable} {n++}");
        return folder;
    }

    /// <summary>
    /// Null means the name can be used; otherwise the message to show.
    /// </summary>
    public static string? CheckName(ToolHome home, string name, ArenaItem? renaming = null)
    {
        name = name.Trim();
        if (name.Length == 0) return "A name is needed.";
        // The arena being renamed is left out by folder, so keeping its own name, or changing only
        // its case, passes. Names compare trimmed and ignoring case.
        if (List(home).Any(a => a.Folder != renaming?.Folder
                                && a.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
            return $"Another arena in the tool is called {name}: type another name.";
        return null;
    }

    /// The name as given, or the next free one counting up from it.
    public static string FreeName(ToolHome home, string start)
    {
        var name = start.Trim();
        if (CheckName(home, name) is null) return name;

        // A name that already ends in a number stands for that family; the
        // next copy takes the next number rather than growing a string of them.
        var cut = name.LastIndexOf(' ');
        var n   = 2;
        // If "Desert 3" is taken, this tries "Desert 4", "Desert 5" and on; if "Desert" is taken,
        // it tries "Desert 2". A zero or a non-number ending stays part of the name, so "Desert 0"
        // tries "Desert 0 2".
        if (cut > 0 && int.TryParse(name[(cut + 1)..], out var last) && last > 0)
        {
            n    = last + 1;
            name = name[..cut];
        }

        for (var i = n; i < n + 1000; i++)
        {
            var candidate = $"{name} {i}";
            if (CheckName(home, candidate) is null) return candidate;
        }

        // After a thousand clashes the bare stem comes back without being checked.
        return name;
    }

    /// The backdrop pictures a model folder holds.
    public static int PictureCount(string? folder)
        => folder is null || !Directory.Exists(folder) ? 0 : Directory.GetFiles(folder, "*.png").Length;

    public static ArenaItem Create(ToolHome home, ArenaModelItem model, string name)
    {
        name = name.Trim();
        var dir  = FreeFolder(home, name);
        var note = $"Made with the model {model.Name}";
        Write(dir,
            ArenaParts.Empty with { Model = model.Key, Ring = model.Sides == 6 ? 6 : null },
            note,
            true,
            name);
        // Read back so the caller gets the same item List would give.
        return Read(dir) ?? throw new InvalidOperationException("The new arena couldn't be read back.");
    }

    /// A fresh arena carrying the game's own floor model for that venue.
    public static ArenaItem CreateOnGame(ToolHome home, int venue, string name)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        Write(dir,
            ArenaParts.Empty with { Model     = ArenaParts.GameKey(venue) },
            $"Made with {GameArenas.Name(venue)}'s model from the game",
            true,
            name);
        return Read(dir) ?? throw new InvalidOperationException("The new arena couldn't be read back.");
    }

    private static readonly JsonSerializerOptions Indented
        = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// An arena that came in from another tool, carrying the part files the
    /// file ships rather than a model chosen here. Same folder, note and
    /// return as any other: the note gains where it came from.
    public static ArenaItem CreateImported(ToolHome home, ArenaModelItem model, string name,
                                           ArenaParts parts, JsonObject from, string author, string madeFor, string id)
        => CreateImported(home, model.FolderName, name, parts, from, author, madeFor, id);

    public static ArenaItem CreateImported(ToolHome home, string modelKey, string name,
                                           ArenaParts parts, JsonObject from, string author, string madeFor, string id)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        Write(dir,
            parts with { Model = modelKey },
            $"From {from["name"]} {from["version"]}".Trim(),
            true,
            name);
        // Write has already laid down the folder, the parts and a plain note; the import fields go
        // on top of that note.
        var notePath = Path.Combine(dir, "about.json");
        var note     = JsonNode.Parse(File.ReadAllText(notePath))!.AsObject();
        // A node can belong to only one parent in System.Text.Json, so the caller's object is
        // cloned before it's attached.
        note["from"]        = from.DeepClone();
        if (author.Length > 0) note["author"] = author;
        note["made for"]    = madeFor;
        note["id"]          = id;
        File.WriteAllText(notePath, note.ToJsonString(Indented) + "\n");
        return Read(dir) ?? throw new InvalidOperationException("The imported arena couldn't be read back.");
    }

    /// Writes the arena's parts and note under the name given, then reads it
    /// back from the folder that name leads to.
    public static ArenaItem Save(ArenaItem item, ArenaParts parts, string name)
    {
        // Not created, so the note's "created" stays as it was.
        Write(item.Folder, parts, item.Source, false, name.Trim());
        // Reads from the folder FolderNames.Follow gives for the new name, falling back to the
        // current folder when that read comes back null.
        return Read(FolderNames.Follow(item.Folder, name.Trim())) ?? Read(item.Folder)!;
    }

    public static ArenaItem Rename(ArenaItem item, string name) => Save(item, item.Parts, name);

    /// The names of the arenas whose parts use this key.
    public static List<string> ArenasUsing(IEnumerable<ArenaItem> arenas, string key)
        => arenas.Where(a => a.Parts.Uses(key)).Select(a => a.Name).ToList();

    public static List<string> ArenasUsing(ToolHome home, string key) => ArenasUsing(List(home), key);

    /// Renamed or moved in the library: every arena naming it is told where
    /// it went.
    public static void PictureMoved(ToolHome home, string oldKey, string newKey)
    {
        foreach (var a in List(home))
            if (a.Parts.Uses(oldKey)) WriteParts(a.Folder, a.Parts.Moved(oldKey, newKey));
    }

    /// The names of the arenas that use this whole model.
    public static List<string> ArenasUsingModel(IEnumerable<ArenaItem> arenas, string folderName)
        => arenas.Where(a => a.Parts.Model == folderName).Select(a => a.Name).ToList();

    public static void ModelMoved(ToolHome home, string oldFolder, string newFolder)
    {
        foreach (var a in List(home))
            if (a.Parts.Model == oldFolder) WriteParts(a.Folder, a.Parts with { Model = newFolder });
    }

    /// The names of the arenas that use this fly-in.
    public static List<string> ArenasUsingFlyIn(IEnumerable<ArenaItem> arenas, string folderName)
        => arenas.Where(a => a.Parts.FlyIn == folderName).Select(a => a.Name).ToList();

    public static void FlyInMoved(ToolHome home, string oldFolder, string newFolder)
    {
        foreach (var a in List(home))
            if (a.Parts.FlyIn == oldFolder) WriteParts(a.Folder, a.Parts with { FlyIn = newFolder });
    }

    /// The names of the arenas that use this sound set.
    public static List<string> ArenasUsingSounds(IEnumerable<ArenaItem> arenas, string folderName)
        => arenas.Where(a => a.Parts.Sounds == folderName).Select(a => a.Name).ToList();

    public static void SoundSetMoved(ToolHome home, string oldFolder, string newFolder)
    {
        foreach (var a in List(home))
            if (a.Parts.Sounds == oldFolder) WriteParts(a.Folder, a.Parts with { Sounds = newFolder });
    }

    private static void WriteParts(string dir, ArenaParts parts)
    {
        var forFile = Path.Combine(dir, "parts.json");
        // The file is written beside the real one and moved over it, so parts.json is swapped
        // whole and a failed write leaves the old file standing.
        File.WriteAllText(forFile + ".new", parts.ToJson().ToJsonString(Indented) + "\n");
        File.Move(forFile + ".new", forFile, true);
    }

    /// The note keeps whatever it already holds besides the keys written here.
    private static void Write(string dir, ArenaParts parts, string? source, bool created, string name)
    {
        Directory.CreateDirectory(dir);
        WriteParts(dir, parts);
        var notePath = Path.Combine(dir, "about.json");
        // An existing note is kept and only the keys below are overwritten, so import and copy
        // fields survive a save. A note that parses to JSON null starts over empty.
        var note = File.Exists(notePath)
                       ? JsonNode.Parse(File.ReadAllText(notePath))?.AsObject() ?? new JsonObject()
                       : new JsonObject();
        note["format"] = 1;
        note["name"]   = name;
        note["source"] = source;
        // Round-trip format, the one Read parses back with RoundtripKind. "created" is stamped
        // only on the first write, "saved" on every write.
        var now = DateTime.Now.ToString("o");
        if (created) note["created"] = now;
        note["saved"] = now;
        File.WriteAllText(notePath + ".new", note.ToJsonString(Indented) + "\n");
        File.Move(notePath + ".new", notePath, true);
    }

    public static void Delete(ArenaItem item) => Directory.Delete(item.Folder, true);

    /// The arena's light sets and what they were started from.
    public static (ArenaLights? Lights, string FromPath) ReadLights(ArenaItem item)
    {
        try
        {
            // A missing or unreadable file reads as no lights and an empty start.
            if (!File.Exists(item.LightsPath)) return (null, string.Empty);
            var o = JsonNode.Parse(File.ReadAllText(item.LightsPath))?.AsObject();
            return (ArenaLights.FromJson(o?["sets"]), Text(o, "started from") ?? string.Empty);
        }
        catch { return (null, string.Empty); }
    }

    public static void SaveLights(ArenaItem item, ArenaLights? lights, string from)
    {
        if (lights is null)
        {
            // No lights removes the file, so ReadLights then reports none.
            if (File.Exists(item.LightsPath)) File.Delete(item.LightsPath);
            return;
        }
        var o = new JsonObject { ["format"] = 1, ["started from"] = from, ["sets"] = lights.ToJson() };
        File.WriteAllText(item.LightsPath + ".new", o.ToJsonString(Indented) + "\n");
        File.Move(item.LightsPath + ".new", item.LightsPath, true);
    }

    /// The copy is wholly its own folder: note, parts, and the light sets
    /// read off the disk.
    public static ArenaItem Duplicate(ToolHome home, ArenaItem item, string name)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        Directory.CreateDirectory(dir);
        // Copied before Write. The folder is fresh from FreeFolder, so no lights.json is there yet
        // to clash with.
        if (File.Exists(item.LightsPath))
            File.Copy(item.LightsPath, Path.Combine(dir, "lights.json"));
        Write(dir, item.Parts, "Copy of " + item.Name, true, name);

        // The copy keeps where the arena came from and who made it.
        var notePath = Path.Combine(dir, "about.json");
        var note     = JsonNode.Parse(File.ReadAllText(notePath))!.AsObject();
        var source   = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "about.json")))?.AsObject();
        // Only these three keys come over. The new note keeps its own name, source and times, and
        // gets no "id".
        foreach (var key in new[] { "from", "author", "made for" })
            if (source?[key] is { } taken) note[key] = taken.DeepClone();
        File.WriteAllText(notePath, note.ToJsonString(Indented) + "\n");
        return Read(dir) ?? throw new InvalidOperationException("The copy couldn't be read back.");
    }
}
