/*
 * Keeps music themes as folders under home.MusicThemes, each with an about.json (name, source,
 * saved time, id) and a music.json (song key to file name, the 3-on-1 choice, the song box flag).
 * List and the other callers turn a folder into a MusicThemeItem through Read, and every write
 * (Create, Save, Rename, Duplicate, CreateImported) writes the JSON files first and then reads the
 * folder back, so callers get what is on disk. Mod turns a saved theme into a mod.json object and
 * a file list, writing a separate _mod-music.json in the theme folder for it.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// The Music folder in the tool: one folder for each music theme, with an about.json and a music.json
/// that gives each of the game's songs the file in Music files that plays instead, the 3-on-1 fight's
/// song ("random" or "game") and whether the song box shows. A song it doesn't name plays the game's own.
public static class MusicThemeLibrary
{
    public const string Category = "Music";
    /// <summary>
    /// Written as "format" into every music.json, about.json and mod list this class writes.
    /// </summary>
    public const int Format = 1;

    /// <summary>
    /// Empty when the themes folder is missing; folders Read rejects are skipped, and the rest come
    /// newest saved first because b is compared to a.
    /// </summary>
    public static List<MusicThemeItem> List(ToolHome home)
    {
        var items = new List<MusicThemeItem>();
        if (!Directory.Exists(home.MusicThemes)) return items;
        foreach (var dir in Directory.GetDirectories(home.MusicThemes))
            if (Read(dir) is { } item) items.Add(item);
        items.Sort((a, b) => b.Saved.CompareTo(a.Saved));
        return items;
    }

    public static MusicThemeItem? Read(string dir)
    {
        // Any failure outside the inner music.json block, such as a missing or unparseable
        // about.json, makes the folder not count as a theme.
        try
        {
            var about = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "about.json")))?.AsObject();
            if (about is null) return null;
            var entries = new Dictionary<string, string>();
            // These defaults hold when music.json is missing, unreadable or lacks a field: no
            // problem, "random" fight, song box shown.
            var problem = "";
            var fight = "random";
            var box = true;
            var list = Path.Combine(dir, "music.json");
            if (File.Exists(list))
            {
                // Only a JSON error here is caught, so a broken music.json still gives a theme,
                // with Problem set and the entries read so far.
                try
                {
                    var music = JsonNode.Parse(File.ReadAllText(list));
                    // Entries whose file is missing, not a string or empty are dropped, so that
                    // song plays the game's own.
                    if (music?["songs"] is JsonObject songs)
                        foreach (var (key, value) in songs)
                            if (value?["file"] is JsonValue f && f.TryGetValue<string>(out var file) && file.Length > 0)
                                entries[key] = file;
                    // Any string is taken here; only CreateImported narrows it to "game" or
                    // "random".
                    if (music?["3-on-1"] is JsonValue fv && fv.TryGetValue<string>(out var fs)) fight = fs;
                    if (music?["song box"] is JsonValue bv && bv.TryGetValue<bool>(out var b)) box = b;
                }
                catch (JsonException oops) { problem = "music.json can't be read: " + oops.Message; }
            }
            // Name falls back to the folder name when about.json has none; From joins name and
            // version and trims, so a missing version gives just the name; Saved falls back to the
            // folder's last write time.
            return new MusicThemeItem
            {
                Folder = dir,
                Name = Text(about, "name") is { Length: > 0 } n ? n : Path.GetFileName(dir),
                Source = Text(about, "source"),
                StartedFrom = Text(about, "started from"),
                From = about["from"] is JsonObject fr ? (Text(fr, "name") + " " + Text(fr, "version")).Trim() : null,
                Author = Text(about, "author") is { Length: > 0 } a ? a : null,
                Saved = about["saved"] is JsonValue s && DateTime.TryParse(s.GetValue<string>(), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var saved) ? saved : Directory.GetLastWriteTime(dir),
                Entries = entries, Fight = fight, SongBox = box, Problem = problem,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Gives "" when the key is missing or its value isn't a string, so callers test Length rather
    /// than null.
    /// </summary>
    static string Text(JsonObject o, string key) => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// Folder names can differ from theme names: if "Rock" is taken on disk the folder becomes
    /// "Rock 2", then "Rock 3".
    /// </summary>
    static string FreeFolder(ToolHome home, string name)
    {
        var safe = ModExport.SafeName(name);
        var dir = Path.Combine(home.MusicThemes, safe);
        var n = 2;
        while (Directory.Exists(dir)) dir = Path.Combine(home.MusicThemes, $"{safe} {n++}");
        return dir;
    }

    /// Why this name can't be used (another music theme in the tool has it), or null.
    public static string? CheckName(ToolHome home, string name, MusicThemeItem? renaming = null)
    {
        name = name.Trim();
        if (name.Length == 0) return "A name is needed.";
        // Names are compared trimmed and case-insensitively; the theme being renamed is left out
        // by its folder, so it may keep its own name.
        if (List(home).Any(f => f.Folder != renaming?.Folder && f.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
            return "Another music theme in the tool is called " + name + ": type another name.";
        return null;
    }

    /// The name itself if nothing else in the tool has it, otherwise with the next number after.
    public static string FreeName(ToolHome home, string start)
    {
        var name = start.Trim();
        if (CheckName(home, name) is null) return name;
        var last = name.LastIndexOf(' ');
        var n = 2;
        // A trailing positive number is counted on from: with "ROCK 3" taken the tries are "ROCK
        // 4", "ROCK 5"; without one they start at "ROCK 2".
        if (last > 0 && int.TryParse(name[(last + 1)..], out var taken) && taken > 0) { n = taken + 1; name = name[..last]; }
        for (var tries = n; tries < n + 1000; tries++)
            if (CheckName(home, $"{name} {tries}") is null) return $"{name} {tries}";
        // After 1000 taken names the base name is given back without a number.
        return name;
    }

    /// A new music theme, started from another theme or from the game's own music.
    public static MusicThemeItem Create(ToolHome home, string name, MusicThemeItem? startFrom)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        Directory.CreateDirectory(dir);
        // music.json is written before about.json, so Read finds both.
        WriteList(dir, startFrom?.Entries ?? new Dictionary<string, string>(), startFrom?.Fight ?? "random", startFrom?.SongBox ?? true);
        WriteAbout(dir, name, startFrom is not null ? "Started from " + startFrom.Name : "Started from the original music",
            startFrom?.Name ?? "the original music", created: true);
        return Read(dir) ?? throw new InvalidOperationException("The new music theme couldn't be read back.");
    }

    /// <summary>
    /// Merges into the existing about.json, so keys it doesn't set, such as id, from and author,
    /// are kept.
    /// </summary>
    static void WriteAbout(string dir, string name, string source, string startedFrom, bool created)
    {
        var path = Path.Combine(dir, "about.json");
        var about = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject() : new JsonObject();
        about["format"] = Format;
        about["name"] = name;
        about["source"] = source;
        about["started from"] = startedFrom;
        // The round-trip "o" form is what Read parses back with RoundtripKind.
        var now = DateTime.Now.ToString("o");
        // "created" is set only for a new folder; "saved" changes on every write and drives List's
        // order.
        if (created) about["created"] = now;
        about["saved"] = now;
        // Writing to ".new" and moving it over means about.json is replaced in one step rather
        // than left half written.
        File.WriteAllText(path + ".new", about.ToJsonString(Indented) + "\n");
        File.Move(path + ".new", path, overwrite: true);
    }

    /// The entries in the catalogue's order, then those for songs it doesn't have, kept as they are.
    static void WriteList(string dir, IReadOnlyDictionary<string, string> entries, string fight, bool box)
    {
        var songs = new JsonObject();
        // Catalogue songs come first in catalogue order, then keys the catalogue doesn't know,
        // each once.
        foreach (var key in MusicCatalogue.Songs.Select(s => s.Key).Where(entries.ContainsKey)
                     .Concat(entries.Keys.Where(k => MusicCatalogue.Find(k) is null)))
            songs[key] = new JsonObject { ["file"] = entries[key] };
        var path = Path.Combine(dir, "music.json");
        var json = new JsonObject { ["format"] = Format, ["songs"] = songs, ["3-on-1"] = fight, ["song box"] = box };
        File.WriteAllText(path + ".new", json.ToJsonString(Indented) + "\n");
        File.Move(path + ".new", path, overwrite: true);
    }

    public static MusicThemeItem Save(MusicThemeItem item, Dictionary<string, string> entries, string fight, bool box)
    {
        WriteList(item.Folder, entries, fight, box);
        WriteAbout(item.Folder, item.Name, item.Source, item.StartedFrom, created: false);
        // If the folder can't be read back the caller keeps the item it had.
        return Read(item.Folder) ?? item;
    }

    /// A file in Music files has been renamed: a theme that chose the first name gets the new one.
    public static void RenameFile(MusicThemeItem item, string from, string to)
    {
        // Nothing is written when no entry uses the old name; otherwise every entry matching it,
        // ignoring case, is switched.
        if (!item.Entries.Values.Any(v => v.Equals(from, StringComparison.OrdinalIgnoreCase))) return;
        WriteList(item.Folder, item.Entries.ToDictionary(e => e.Key,
            e => e.Value.Equals(from, StringComparison.OrdinalIgnoreCase) ? to : e.Value), item.Fight, item.SongBox);
    }

    /// A music theme brought in with Import: its list, and the songs it names copied into Music files
    /// where the tool doesn't have them yet.
    public static MusicThemeItem? CreateImported(ToolHome home, RecompLink? link, DownloadedMod mod)
    {
        // A mod without a string music.list in its mod.json gives no theme.
        if (DownloadLibrary.ModJson(mod)["music"]?["list"] is not JsonValue lv || !lv.TryGetValue<string>(out var list))
            return null;
        var root = Path.GetFullPath(mod.Folder);
        // The trailing separator stops a sibling like "Rock2" passing the prefix test for "Rock";
        // a list such as "../x.json" resolves outside the mod and is refused.
        root = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var view = Path.GetFullPath(Path.Combine(mod.Folder, list));
        if (!view.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(view)) return null;
        var music = JsonNode.Parse(File.ReadAllText(view));
        var entries = new Dictionary<string, string>();
        if (music?["songs"] is JsonObject songs)
            foreach (var (key, body) in songs)
            {
                if (body?["file"] is not JsonValue fv || !fv.TryGetValue<string>(out var rel) || rel.Length == 0) continue;
                // Song files are relative to the list's own folder and must also stay inside the
                // mod folder.
                var source = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(view)!, rel));
                if (!source.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                // Songs Bring can't place in Music files are left out, so they play the game's
                // own.
                if (MusicFileLibrary.Bring(home, mod, source, body as JsonObject) is { } file) entries[key] = file;
            }
        // The mod's name, upper-cased, numbered on if another theme has it.
        var name = FreeName(home, mod.Name.ToUpperInvariant());
        var dir = FreeFolder(home, name);
        Directory.CreateDirectory(dir);
        // Only an exact "game" is kept; anything else becomes "random", and a missing song box
        // means shown.
        WriteList(dir, entries, music?["3-on-1"]?.ToString() == "game" ? "game" : "random",
            music?["song box"] is JsonValue bv && bv.TryGetValue<bool>(out var b) ? b : true);
        // The callback takes "layout" out of the about it writes.
        MenuThemeLibrary.WriteImportedAbout(dir, name, mod, about => about.Remove("layout"));
        return Read(dir);
    }

    public static MusicThemeItem? Rename(MusicThemeItem item, string name)
    {
        WriteAbout(item.Folder, name.Trim(), item.Source, item.StartedFrom, false);
        // The folder given by FolderNames.Follow for the new name is tried first, then the old
        // folder.
        return Read(FolderNames.Follow(item.Folder, name.Trim())) ?? Read(item.Folder);
    }

    /// <summary>
    /// Removes the folder with everything in it.
    /// </summary>
    public static void Delete(MusicThemeItem item) => Directory.Delete(item.Folder, recursive: true);

    /// A copy: all of its choices, the "from" and "author" the original records, and its own source.
    public static MusicThemeItem Duplicate(ToolHome home, MusicThemeItem item, string name)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        Directory.CreateDirectory(dir);
        // The copy gets a new folder, "Copy of" as its source and the original's "started from",
        // but no id, so IdFor later gives it its own.
        WriteList(dir, item.Entries, item.Fight, item.SongBox);
        WriteAbout(dir, name, "Copy of " + item.Name, item.StartedFrom, true);
        var path = Path.Combine(dir, "about.json");
        var about = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var original = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "about.json")))?.AsObject();
        foreach (var key in new[] { "from", "author" })
            if (original?[key] is { } value) about[key] = value.DeepClone();
        File.WriteAllText(path, about.ToJsonString(Indented) + "\n");
        return Read(dir) ?? throw new InvalidOperationException("The copy couldn't be read back.");
    }

    /// What in it would go wrong: a file no longer in Music files, or one with a problem of its own.
    /// On the entries the screen gives when it isn't saved yet.
    public static List<string> Checks(ToolHome home, RecompLink? link, MusicThemeItem item,
        Dictionary<string, string>? entries = null)
    {
        var notes = new List<string>();
        if (item.Problem.Length > 0) notes.Add(item.Problem);
        // File names are matched ignoring case, as the entries store them.
        var files = MusicFileLibrary.List(home, link).ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        // Unsaved entries from the screen are checked when given, otherwise the saved ones.
        foreach (var (key, name) in (IReadOnlyDictionary<string, string>?)entries ?? item.Entries)
        {
            // Songs the catalogue doesn't know are named by their key.
            var song = MusicCatalogue.Find(key)?.Title ?? key;
            if (!files.TryGetValue(name, out var found)) notes.Add(song + ": " + name + " isn't in Music files any more.");
            else if (found.Problem.Length > 0) notes.Add($"{song}: {name} {found.Problem}.");
        }
        return notes;
    }

    /// The theme's mod id under the author's id part: the one it has, else a new one no other theme uses.
    public static string IdFor(MusicThemeItem item, string author)
    {
        // An id already in about.json is kept as it is, so a theme's mod id doesn't change between
        // exports.
        if (IdOf(item) is { } id) return id;
        var authorId = WorkLibrary.IdPart(author);
        var baseId = WorkLibrary.IdPart(item.Name) + "-music";
        // With author part "a" and name part "b" this gives "a.b-music"; with no author part just
        // "b-music".
        var dotted = authorId.Length > 0 ? authorId + "." + baseId : baseId;
        // Ids of the other theme folders beside this one; "-2", "-3" are added until none has it.
        var used = Directory.GetParent(item.Folder)!.GetDirectories()
            .Where(d => d.FullName != item.Folder).Select(d => IdOf(d.FullName)).OfType<string>().ToHashSet();
        var unique = dotted; var n = 2;
        while (used.Contains(unique)) unique = $"{dotted}-{n++}";
        var path = Path.Combine(item.Folder, "about.json");
        var about = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject();
        // Stored so the next call returns the same id.
        about["id"] = unique;
        File.WriteAllText(path, about.ToJsonString(Indented) + "\n");
        return unique;
    }

    public static string? IdOf(MusicThemeItem item) => IdOf(item.Folder);

    /// <summary>
    /// Null for a missing or unparseable about.json and for an id that is absent, not a string or
    /// empty.
    /// </summary>
    static string? IdOf(string folder)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "about.json")))?["id"] is JsonValue v
                && v.TryGetValue<string>(out var id) && id.Length > 0 ? id : null;
        }
        catch { return null; }
    }

    /// A saved music theme as a mod: its mod.json and its files, the list as the game reads it first, then
    /// each song file it chooses once.
    public static (JsonObject Json, List<(string Relative, string Source)> Files) Mod(
        ToolHome home, RecompLink? link, MusicThemeItem item, string id, string author, string version)
    {
        var here = MusicFileLibrary.List(home, link).ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        var songs = new JsonObject();
        var files = new List<(string, string)>();
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only catalogue songs go into the mod, in catalogue order; keys the catalogue lacks are
        // left out.
        foreach (var key in MusicCatalogue.Songs.Select(s => s.Key).Where(item.Entries.ContainsKey))
        {
            // A song whose file is no longer in Music files is skipped rather than failing the
            // export.
            if (!here.TryGetValue(item.Entries[key], out var file)) continue;
            songs[key] = MusicFileLibrary.SongJson(file, file.Name);
            // A file several songs share is packed once, names compared ignoring case.
            if (added.Add(file.Name)) files.Add(("music/" + file.Name, file.File));
        }
        var list = Path.Combine(item.Folder, "_mod-music.json");
        var json = new JsonObject { ["format"] = Format, ["songs"] = songs, ["3-on-1"] = item.Fight, ["song box"] = item.SongBox };
        File.WriteAllText(list, json.ToJsonString(Indented) + "\n");
        // Put first so the list comes before the song files, packed as the music/music.json the
        // mod.json names.
        files.Insert(0, ("music/music.json", list));
        // The author recorded in about.json wins over the one passed in.
        return (new JsonObject
        {
            ["name"] = item.Name, ["id"] = id, ["category"] = Category,
            ["author"] = item.Author ?? author, ["version"] = version,
            ["music"] = new JsonObject { ["format"] = Format, ["list"] = "music/music.json" },
        }, files);
    }

    /// The names of the projects that have this id applied.
    public static List<string> Lines(RecompLink? link, string? id) => id is null || link is null ? [] :
        ProjectSaver.Where(link, id).Select(w => w.Item1.Name).ToList();

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
