using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

 namespace Alrovio.App.Services;

/// The Videos folder in the tool: one folder for each video theme, with an about.json and a
/// videos.json that gives each video the file that plays for it. A video that isn't there plays
/// the recomp's own file, as with no theme at all; an entry that names a missing file reports
/// itself before a mod is made.
public static class VideoThemeLibrary
{
    /// <summary>
    /// Written as "category" in each mod's about.json made by Mod.
    /// </summary>
    public const string Category = "Videos";
    /// <summary>
    /// Written into about.json and into the mod's "videos" object; Read never checks it.
    /// </summary>
    public const int Format = 1;

    public static List<VideoThemeItem> List(ToolHome home)
    {
        var items = new List<VideoThemeItem>();
        // With no Videos folder yet, the list is empty and nothing is created.
        if (!Directory.Exists(home.VideoThemes)) return items;
        foreach (var dir in Directory.GetDirectories(home.VideoThemes))
        {
            var item = Read(dir);
            if (item is not null) items.Add(item);
        }
        // Newest first by Saved, which falls back to the folder's last write time.
        items.Sort((a, b) => b.Saved.CompareTo(a.Saved));
        return items;
    }

    /// <summary>
    /// Null when about.json is missing, unreadable or not an object. A broken videos.json still
    /// gives a theme, with no entries and its Problem set.
    /// </summary>
    public static VideoThemeItem? Read(string dir)
    {
        try
        {
            var about = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "about.json")))?.AsObject();
            if (about is null) return null;

            var entries = new Dictionary<string, string>();
            var problem = "";
            var list = Path.Combine(dir, "videos.json");
            if (File.Exists(list))
            {
                try
                {
                    // A videos.json without a "videos" object gives no entries and no problem.
                    var videos = JsonNode.Parse(File.ReadAllText(list))?["videos"] as JsonObject;
                    if (videos is not null)
                        foreach (var (key, value) in videos)
                        {
                            // Entries whose "video" isn't a non-empty string are dropped; keys are
                            // kept exactly as written.
                            if (value?["video"] is JsonValue video && video.TryGetValue<string>(out var file) && file.Length > 0)
                                entries[key] = file;
                        }
                }
                catch (JsonException oops)
                {
                    // Only a parse failure is kept as a problem; other failures fall to the outer
                    // catch and the theme isn't listed.
                    problem = "videos.json can't be read: " + oops.Message;
                }
            }
            return new VideoThemeItem
            {
                Folder = dir,
                Name = Text(about, "name") is { Length: > 0 } n ? n : Path.GetFileName(dir),
                Source = Text(about, "source"),
                StartedFrom = Text(about, "started from"),
                From = about["from"] is JsonObject f ? (Text(f, "name") + " " + Text(f, "version")).Trim() : null,
                Author = Text(about, "author") is { Length: > 0 } a ? a : null,
                Saved = about["saved"] is JsonValue s && DateTime.TryParse(s.GetValue<string>(),
                    null, System.Globalization.DateTimeStyles.RoundtripKind, out var saved)
                    ? saved : Directory.GetLastWriteTime(dir),
                Entries = entries,
                Problem = problem
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing or non-string value reads as "", never null.
    /// </summary>
    static string Text(JsonObject o, string key) => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// The first folder not yet on disk: "Blue", then "Blue 2", "Blue 3". The folder name can
    /// differ from the theme's name.
    /// </summary>
    static string FreeFolder(ToolHome home, string name)
    {
        var safe = ModExport.SafeName(name);
        var dir = Path.Combine(home.VideoThemes, safe);
        var n = 2;
        while (Directory.Exists(dir)) dir = Path.Combine(home.VideoThemes, $"{safe} {n++}");
        return dir;
    }

    /// Why this name can't be used (another video theme in the tool has it), or null.
    public static string? CheckName(ToolHome home, string name, VideoThemeItem? renaming = null)
    {
        // Names are compared trimmed and ignoring case. Passing the theme being renamed lets it
        // keep its own name.
        name = name.Trim();
        if (name.Length == 0) return "A name is needed.";
        if (List(home).Any(f => f.Folder != renaming?.Folder
            && f.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
            return "Another video theme in the tool is called " + name + ": type another name.";
        return null;
    }

    /// The name to use: the one given if nothing else in the tool has it, otherwise the name
    /// with the next number after.
    public static string FreeName(ToolHome home, string start)
    {
        // "Blue" taken gives "Blue 2"; "Blue 3" taken gives "Blue 4", not "Blue 3 2".
        var name = start.Trim();
        if (CheckName(home, name) is null) return name;
        var last = name.LastIndexOf(' ');
        var n = 2;
        // Only a positive number after the last space counts: "Blue 0" gives "Blue 0 2", and "42"
        // alone gives "42 2".
        if (last > 0 && int.TryParse(name[(last + 1)..], out var taken) && taken > 0)
        {
            n = taken + 1;
            name = name[..last];
        }
        for (var tries = n; tries < n + 1000; tries++)
            if (CheckName(home, $"{name} {tries}") is null) return $"{name} {tries}";
        // After 1000 numbers it returns the name without its number, unchecked.
        return name;
    }

    /// A new video theme, started from another theme's entries or from none.
    public static VideoThemeItem Create(ToolHome home, string name, VideoThemeItem? startFrom)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        Directory.CreateDirectory(dir);
        // The entries given of a theme copy it; a fresh one gives nothing.
        WriteEntries(dir, startFrom?.Entries ?? new Dictionary<string, string>());
        WriteAbout(dir, name, startFrom is not null ? "Started from " + startFrom.Name
            : "Started from the original videos", startFrom?.Name ?? "the original videos", created: true);
        // The returned item is read back from disk, so Name and Saved are what was written.
        return Read(dir) ?? throw new InvalidOperationException("The new video theme couldn't be read back.");
    }

    /// <summary>
    /// Keys already in about.json, such as id, from, author and brought, are kept. "created" is set
    /// only when created is true, "saved" on every write.
    /// </summary>
    static void WriteAbout(string dir, string name, string source, string startedFrom, bool created)
    {
        var path = Path.Combine(dir, "about.json");
        var about = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject() : new JsonObject();
        about["format"] = Format;
        about["name"] = name;
        about["source"] = source;
        about["started from"] = startedFrom;
        // Round-trip format, which Read parses back with RoundtripKind.
        var now = DateTime.Now.ToString("o");
        if (created) about["created"] = now;
        about["saved"] = now;
        // Written beside the file and moved over it, so a failed write leaves the old about.json
        // whole.
        File.WriteAllText(path + ".new", about.ToJsonString(Indented) + "\n");
        File.Move(path + ".new", path, overwrite: true);
    }

    /// The entries in the catalogue's order, then those for videos the catalogue doesn't have,
    /// kept as they are.
    static void WriteEntries(string dir, IReadOnlyDictionary<string, string> entries)
    {
        // Catalogue movies come first in catalogue order, then keys the catalogue can't find, in
        // the dictionary's order.
        var videos = new JsonObject();
        foreach (var key in VideoCatalogue.Movies.Select(m => m.Key).Where(entries.ContainsKey)
            .Concat(entries.Keys.Where(k => VideoCatalogue.Find(k) is null)))
            videos[key] = new JsonObject { ["video"] = entries[key] };
        var path = Path.Combine(dir, "videos.json");
        File.WriteAllText(path + ".new", new JsonObject { ["videos"] = videos }.ToJsonString(Indented) + "\n");
        File.Move(path + ".new", path, overwrite: true);
    }

    public static VideoThemeItem Save(VideoThemeItem item, IReadOnlyDictionary<string, string> entries)
    {
        // Entries before about, so "saved" is stamped after the videos are in place.
        WriteEntries(item.Folder, entries);
        WriteAbout(item.Folder, item.Name, item.Source, item.StartedFrom, created: false);
        // Falls back to the item given when the folder can't be read back.
        return Read(item.Folder) ?? item;
    }

    /// A video file in Video files has been renamed: a theme that used the first name gets the
    /// new one.
    public static void RenameFile(VideoThemeItem item, string from, string to)
    {
        // The match ignores case. When nothing uses the old name, nothing is written.
        if (!item.Entries.Values.Any(v => v.Equals(from, StringComparison.OrdinalIgnoreCase))) return;
        var entries = item.Entries.ToDictionary(e => e.Key,
            e => e.Value.Equals(from, StringComparison.OrdinalIgnoreCase) ? to : e.Value);
        // Only videos.json is rewritten; about.json and its saved time stay as they were.
        WriteEntries(item.Folder, entries);
    }

    /// A video theme brought into the tool with Import: the mod's videos list and the videos it
    /// names, copied into Video files where the tool doesn't have them yet.
    public static VideoThemeItem? CreateImported(ToolHome home, DownloadedMod mod)
    {
        // Without a string "videos.list" in the mod's json there is nothing to import, and nothing
        // is created.
        if (DownloadLibrary.ModJson(mod)["videos"]?["list"] is not JsonValue vl
            || !vl.TryGetValue<string>(out var list))
            return null;
        var root = Path.GetFullPath(mod.Folder);
        // The trailing separator keeps a sibling such as "mods\ab" from passing as inside
        // "mods\a".
        root = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var view = Path.GetFullPath(Path.Combine(mod.Folder, list));
        // The list must resolve inside the mod's folder and exist.
        if (!view.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(view)) return null;
        var entries = new Dictionary<string, string>();
        var brought = new List<string>();
        Directory.CreateDirectory(home.VideoFiles);
        // Paths in the list are relative to the list's own folder, not the mod's root.
        if (JsonNode.Parse(File.ReadAllText(view))?["videos"] is JsonObject vs)
            foreach (var (key, body) in vs)
            {
                if (body?["video"] is not JsonValue video || !video.TryGetValue<string>(out var rel) || rel.Length == 0) continue;
                var source = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(view)!, rel));
                // Sources outside the mod's folder, or missing, are skipped without a note.
                if (!source.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(source)) continue;
                var file = Path.GetFileName(source);
                var have = Path.Combine(home.VideoFiles, file);
                // A file of the same name and length is taken as already there: it is neither
                // copied nor listed in brought.
                if (!File.Exists(have) || new FileInfo(have).Length != new FileInfo(source).Length)
                {
                    // A clash in name but not length is copied under a free name, and the entry
                    // points at that name.
                    file = VideoFileLibrary.FreeName(home, file);
                    File.Copy(source, Path.Combine(home.VideoFiles, file));
                    brought.Add(file);
                }
                entries[key] = file;
            }
        // The mod's name is upper-cased before a free name is found.
        var name = FreeName(home, mod.Name.ToUpperInvariant());
        var dir = FreeFolder(home, name);
        Directory.CreateDirectory(dir);
        WriteEntries(dir, entries);
        MenuThemeLibrary.WriteImportedAbout(dir, name, mod, about =>
        {
            about.Remove("layout");
            // "brought" lists only the files copied here; DeleteImported removes no others.
            about["brought"] = new JsonArray(brought.Select(b => (JsonNode?)b).ToArray());
        });
        return Read(dir);
    }

    /// A video theme of Import, and the Video files it brought that no theme uses any more.
    public static void DeleteImported(ToolHome home, string dir)
    {
        // An unreadable about.json gives an empty brought list, and the folder is still deleted.
        var brought = new List<string>();
        try
        {
            if (JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "about.json")))?["brought"] is JsonArray arr)
                brought.AddRange(arr.Select(n => n?.ToString() ?? "").Where(n => n.Length > 0));
        }
        catch { }
        // The folder goes before the check below so this theme's own entries don't count as in
        // use.
        Directory.Delete(dir, true);
        // Compared ignoring case, as entries are matched elsewhere.
        var used = List(home).SelectMany(t => t.Entries.Values).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in brought.Where(n => !used.Contains(n)))
        {
            var path = Path.Combine(home.VideoFiles, file);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    public static VideoThemeItem? Rename(VideoThemeItem item, string name)
    {
        // WriteAbout keeps the other keys, id included, so the mod's id survives a rename.
        WriteAbout(item.Folder, name.Trim(), item.Source, item.StartedFrom, false);
        // Reads where FolderNames.Follow points, falling back to the old folder.
        return Read(FolderNames.Follow(item.Folder, name.Trim())) ?? Read(item.Folder);
    }

    public static void Delete(VideoThemeItem item) => Directory.Delete(item.Folder, recursive: true);

    /// A copy: all of the entries, the "from" and "author" the original records, and its own
    /// source.
    public static VideoThemeItem Duplicate(ToolHome home, VideoThemeItem item, string name)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        Directory.CreateDirectory(dir);
        WriteEntries(dir, item.Entries);
        // A fresh about.json: new created and saved stamps, the source "Copy of" the original, and
        // the original's StartedFrom.
        WriteAbout(dir, name, "Copy of " + item.Name, item.StartedFrom, true);

        var path = Path.Combine(dir, "about.json");
        // The "id" isn't carried over, so the copy gets its own through IdFor.
        var about = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var original = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "about.json")))?.AsObject();
        foreach (var key in new[] { "from", "author" })
        {
            // DeepClone because a node that already has a parent can't be added to another object.
            if (original?[key] is { } value) about[key] = value.DeepClone();
        }
        File.WriteAllText(path, about.ToJsonString(Indented) + "\n");
        return Read(dir) ?? throw new InvalidOperationException("The copy couldn't be read back.");
    }

    /// What in it would go wrong: a file that's no longer in Video files, or one that has a
    /// problem of its own. On the entries the screen gives when it isn't saved yet.
    public static List<string> Checks(ToolHome home, RecompLink link, VideoThemeItem item,
        IReadOnlyDictionary<string, string>? entries = null)
    {
        var notes = new List<string>();
        // The videos.json problem comes first, then one note per entry.
        if (item.Problem.Length > 0) notes.Add(item.Problem);
        var catalogue = VideoFileLibrary.List(home, link).ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, name) in entries ?? item.Entries)
        {
            // A key the catalogue doesn't know is shown as the key itself.
            var movie = VideoCatalogue.Find(key)?.FullName ?? key;
            if (!catalogue.TryGetValue(name, out var found)) notes.Add(movie + ": " + name + " isn't in Video files any more.");
            else if (found.Problem.Length > 0) notes.Add($"{movie}: {name} {found.Problem}.");
        }
        return notes;
    }

    /// A stable id for the theme's mod, under the author's id part: the one it already has when
    /// there is one, otherwise a new one no other theme uses.
    public static string IdFor(VideoThemeItem item, string author)
    {
        // Example: author "Studio Nine", theme "Red Moon" gives "studio-nine.red-moon-videos"; if
        // a sibling has it, "studio-nine.red-moon-videos-2".
        if (IdOf(item) is { } id) return id;
        var authorId = WorkLibrary.IdPart(author);
        var baseId = WorkLibrary.IdPart(item.Name) + "-videos";
        var dotted = authorId.Length > 0 ? authorId + "." + baseId : baseId;
        // Ids of every other folder beside this one are compared as written, case included.
        var used = Directory.GetParent(item.Folder)!.GetDirectories()
            .Where(d => d.FullName != item.Folder).Select(d => IdOf(d.FullName)).OfType<string>().ToHashSet();
        var unique = dotted; var n = 2;
        while (used.Contains(unique)) unique = $"{dotted}-{n++}";
        var path = Path.Combine(item.Folder, "about.json");
        var about = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject();
        about["id"] = unique;
        // Stamped into about.json so later calls return the same id.
        File.WriteAllText(path, about.ToJsonString(Indented) + "\n");
        return unique;
    }

    public static string? IdOf(VideoThemeItem item) => IdOf(item.Folder);

    static string? IdOf(string folder)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "about.json")))?["id"] is JsonValue v
                && v.TryGetValue<string>(out var id) && id.Length > 0 ? id : null;
        }
        catch { return null; }
    }

    /// A saved video theme as a mod: its about.json and the files that go in it, a videos list
    /// first and then each video file it uses once.
    public static (JsonObject about, List<(string Relative, string Source)> files) Mod(
        ToolHome home, RecompLink link, VideoThemeItem item, string id, string author, string version)
    {
        var catalogue = VideoFileLibrary.List(home, link).ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        var videos = new JsonObject();
        var files = new List<(string, string)>();
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only catalogue movies go in the mod; entries for other keys are left out.
        foreach (var movie in VideoCatalogue.Movies.Where(m => item.Entries.ContainsKey(m.Key)))
        {
            var name = item.Entries[movie.Key];
            // An entry whose file isn't in Video files is left out silently; Checks is what
            // reports it.
            if (!catalogue.TryGetValue(name, out var file)) continue;
            var video = new JsonObject { ["video"] = file.Name };
            if (file.Info is not null) video["shape"] = file.Info.Shape;
            videos[movie.Key] = video;
            // A file used by several movies is packed once.
            if (added.Add(file.Name)) files.Add(("videos/" + file.Name, file.File));
        }
        // The list is written into the theme's folder and goes first in the mod as
        // videos/videos.json.
        var list = Path.Combine(item.Folder, "_mod-videos.json");
        File.WriteAllText(list, new JsonObject { ["videos"] = videos }.ToJsonString(Indented) + "\n");
        files.Insert(0, ("videos/videos.json", list));
        return (new JsonObject
        {
            ["name"] = item.Name, ["id"] = id, ["category"] = Category,
            ["author"] = item.Author ?? author,
            ["version"] = version,
            ["videos"] = new JsonObject { ["format"] = Format, ["list"] = "videos/videos.json" }
        }, files);
    }

    /// The names of the projects that have this id applied.
    public static List<string> Lines(RecompLink link, string? id) => id is null ? [] :
        ProjectSaver.Where(link, id).Select(w => w.Item1.Name).ToList();

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
