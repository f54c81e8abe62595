/*
 * Stores each fly-in as a folder under home.FlyIns, named by ModExport.SafeName from its display
 * name. Read turns about.json and camera.json into a FlyInItem; an item with a bad or missing
 * camera is kept, with the reason recorded. Create, Save, Duplicate and CreateImported all write
 * through Write and then read the folder back. Save, Rename and Delete report folder changes to
 * ArenaLibrary so that arenas naming the fly-in follow.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>Every fly-in kept in the tool: a folder each, with about.json and its camera in camera.json.</summary>
public static class FlyInLibrary
{
    public const string FileName = "camera.json";

    /// <summary>
    /// A missing library gives an empty list. Folders that Read rejects are left out, and the rest
    /// are sorted newest saved first.
    /// </summary>
    public static List<FlyInItem> List(ToolHome home)
    {
        var items = new List<FlyInItem>();
        if (!Directory.Exists(home.FlyIns)) return items;
        foreach (var dir in Directory.GetDirectories(home.FlyIns))
            if (Read(dir) is { } item) items.Add(item);
        items.Sort((a, b) => b.Saved.CompareTo(a.Saved));
        return items;
    }

    /// <summary>The fly-in an arena names by its folder, or null.</summary>
    public static FlyInItem? Find(ToolHome home, string? key)
    {
        // Only a plain folder name is looked up. Separators and a leading dot are refused, which
        // also covers ".." and scratch folders such as ".adding", and keys starting with "game:"
        // give null here.
        if (string.IsNullOrEmpty(key) || key.Contains('\\') || key.Contains('/') || key.StartsWith('.') || key.StartsWith("game:"))
            return null;
        return Read(Path.Combine(home.FlyIns, key));
    }

    /// <summary>
    /// A missing or unreadable about.json, or any other exception, gives null. A camera.json that
    /// is missing or won't parse still gives an item, with Camera null and the reason in
    /// CameraProblem.
    /// </summary>
    public static FlyInItem? Read(string dir)
    {
        try
        {
            var meta = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "about.json")))?.AsObject();
            if (meta is null) return null;
            FlyInPath? camera = null;
            var problem = "";
            var file = Path.Combine(dir, FileName);
            if (!File.Exists(file)) problem = "There's no camera.json.";
            else
                try { camera = FlyInPath.FromJson(JsonNode.Parse(File.ReadAllText(file)), out problem); }
                catch (JsonException e) { problem = "camera.json can't be read: " + e.Message; }
            // The name falls back to the folder name. From joins name and version and trims them,
            // and FromId and Author are null when empty. Saved uses the round-trip "saved" stamp,
            // or else the folder's last write time; a "saved" value that isn't a string throws and
            // drops the item.
            return new FlyInItem
            {
                Folder = dir,
                Name = Text(meta, "name") is { Length: > 0 } n ? n : Path.GetFileName(dir),
                Camera = camera,
                CameraProblem = problem,
                Source = Text(meta, "source"),
                StartedFrom = Text(meta, "started from"),
                From = meta["from"] is JsonObject from ? (Text(from, "name") + " " + Text(from, "version")).Trim() : null!,
                FromId = meta["from"] is JsonObject from2 && Text(from2, "id") is { Length: > 0 } id ? id : null!,
                Author = Text(meta, "author") is { Length: > 0 } author ? author : null!,
                Saved = meta["saved"] is JsonValue v && DateTime.TryParse(v.GetValue<string>(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
                    ? t : Directory.GetLastWriteTime(dir),
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Empty for a null object, a missing key or a value that isn't a string.
    /// </summary>
    private static string Text(JsonObject? o, string key)
        => o?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    /// <summary>
    /// Adds " 2", " 3" and so on until a name is unused: with "Ring Walk" taken, the new folder is
    /// "Ring Walk 2".
    /// </summary>
    private static string FreeFolder(ToolHome home, string name)
    {
        var safe = ModExport.SafeName(name);
        var dir = Path.Combine(home.FlyIns, safe);
        for (var n = 2; Directory.Exists(dir); n++)
            dir = Path.Combine(home.FlyIns, $"{safe} {n}");
        return dir;
    }

    /// <summary>Null when the name is free to use, otherwise what is wrong with it.</summary>
    public static string? CheckName(ToolHome home, string name, FlyInItem? renaming = null)
    {
        // Names are compared trimmed and ignoring case against every item List reads, so each
        // check rereads the library. The item being renamed is matched by its folder, so it
        // doesn't clash with itself.
        name = name.Trim();
        if (name.Length == 0) return "A name is needed.";
        var clash = List(home).Any(f => f.Folder != renaming?.Folder
                                        && f.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        return clash ? $"Another fly-in in the tool is called {name}: type another name." : null;
    }

    /// <summary>A name that is not one already in the tool, starting from what was asked.</summary>
    public static string FreeName(ToolHome home, string start)
    {
        var name = start.Trim();
        if (CheckName(home, name) is null) return name;
        var last = name.LastIndexOf(' ');
        var n = 2;
        // Counting continues from a trailing positive number: with "Ring Walk 3" taken it tries
        // "Ring Walk 4" first, while a taken "Ring Walk" starts at 2. After 1000 numbers it gives
        // back the bare name unchecked.
        if (last > 0 && int.TryParse(name[(last + 1)..], out var k) && k > 0) { n = k + 1; name = name[..last]; }
        for (var i = n; i < n + 1000; i++)
            if (CheckName(home, $"{name} {i}") is null) return $"{name} {i}";
        return name;
    }

    public static FlyInItem Create(ToolHome home, string name, FlyInPath camera, string startedFrom)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        Write(dir, camera, "Started from " + startedFrom + "'s fly-in", startedFrom, true, name);
        return Read(dir) ?? throw new InvalidOperationException("The new fly-in couldn't be read back.");
    }

    public static FlyInItem Save(ToolHome home, FlyInItem item, FlyInPath cut, string startedFrom, string name)
    {
        // Writes into the existing folder first, so about.json keeps created, from and author;
        // only afterwards does the folder take the new name.
        Write(item.Folder, cut, item.Source, startedFrom, false, name.Trim());
        // Saving under a changed name moves the folder, and the arenas using it follow.
        var now = FolderNames.Follow(item.Folder, name.Trim());
        // Follow returns the old path when the folder couldn't be moved, and in that case the
        // arenas are left as they are.
        if (now != item.Folder) ArenaLibrary.FlyInMoved(home, item.FolderName, Path.GetFileName(now));
        return Read(now) ?? Read(item.Folder)!;
    }

    public static FlyInItem Rename(ToolHome home, FlyInItem item, string name)
        => Save(home, item, item.Camera ?? throw new InvalidOperationException(item.CameraProblem), item.StartedFrom, name);

    /// <summary>
    /// Keys already in about.json are kept; only format, name, source, started from and the stamps
    /// are replaced. Each file is written under a .new name and moved over, so a write that stops
    /// leaves a *.new file, which FolderNames.Tidy deletes.
    /// </summary>
    private static void Write(string dir, FlyInPath camera, string source, string startedFrom, bool created, string name)
    {
        Directory.CreateDirectory(dir);
        // The camera first and the detail file last, so a write that stops half way leaves no name pointing at nothing.
        var cameraFile = Path.Combine(dir, FileName);
        var json = camera.ToJson();
        json.Insert(0, "format", 1);
        File.WriteAllText(cameraFile + ".new", json.ToJsonString(Indented) + "\n");
        File.Move(cameraFile + ".new", cameraFile, overwrite: true);

        var path = Path.Combine(dir, "about.json");
        var meta = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject() : new JsonObject();
        meta["format"] = 1;
        meta["name"] = name;
        meta["source"] = source;
        meta["started from"] = startedFrom;
        // Written in the "o" round-trip format, which Read parses back with RoundtripKind.
        var now = DateTime.Now.ToString("o");
        if (created) meta["created"] = now;
        meta["saved"] = now;
        File.WriteAllText(path + ".new", meta.ToJsonString(Indented) + "\n");
        File.Move(path + ".new", path, overwrite: true);
    }

    /// <summary>A fly-in shared by its maker, marked with the mod it came from and its author.</summary>
    public static FlyInItem CreateImported(ToolHome home, string name, FlyInPath camera, JsonObject from, string author)
    {
        // Write lays down both files with an empty source and started from; about.json is then
        // patched in place, without the .new step. from is deep-cloned because a JsonNode can
        // belong to only one parent.
        var dir = FreeFolder(home, name.Trim());
        Write(dir, camera, "", "", true, name.Trim());
        var path = Path.Combine(dir, "about.json");
        var meta = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        meta["source"] = $"From {from["name"]} {from["version"]}".Trim();
        meta["from"] = from.DeepClone();
        if (author.Length > 0) meta["author"] = author;
        File.WriteAllText(path, meta.ToJsonString(Indented) + "\n");
        return Read(dir) ?? throw new InvalidOperationException("The imported fly-in couldn't be read back.");
    }

    public static void Delete(ToolHome home, FlyInItem item)
    {
        Directory.Delete(item.Folder, true);
        ArenaLibrary.FlyInMoved(home, item.FolderName, null!);
    }

    public static FlyInItem Duplicate(ToolHome home, FlyInItem item, string name)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        Write(dir, item.Camera ?? throw new InvalidOperationException(item.CameraProblem), "Copy of " + item.Name, item.StartedFrom, true, name);
        var copyFile = Path.Combine(dir, "about.json");
        var copy = JsonNode.Parse(File.ReadAllText(copyFile))!.AsObject();
        // The copy is a version of the same fly-in: it keeps the mod it came from and the author.
        var original = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "about.json")))?.AsObject();
        // Only from and author are carried over; created and saved are fresh, and the source names
        // the fly-in it copies.
        foreach (var key in new[] { "from", "author" })
            if (original?[key] is { } carried) copy[key] = carried.DeepClone();
        File.WriteAllText(copyFile, copy.ToJsonString(Indented) + "\n");
        return Read(dir) ?? throw new InvalidOperationException("The copy couldn't be read back.");
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
