using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>The MENU THEMES section: whole title screens kept in the tool, for taking work from one
/// game's menu and putting it on another. Sharing or downloading one is the same as a Mod package,
/// done from Mods.</summary>
public static class MenuThemeLibrary
{
    /// <summary>The name used when zipping a theme or offering it as a Mod package.</summary>
    public const string Category = "Menus";
    /// <summary>
    /// Written as "format" into every about.json this class writes and into the menus block of a
    /// theme's Mod package.
    /// </summary>
    public const int Format = 1;

    /// <summary>The folder key that stands for the menus folder itself rather than a folder under it.</summary>
    public const string Common = "common";

    private static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Newest saved first. A folder whose about.json is missing or can't be read is left out, and
    /// the list is empty when the themes folder doesn't exist yet.
    /// </summary>
    public static List<MenuThemeItem> List(ToolHome home)
    {
        var list = new List<MenuThemeItem>();
        if (!Directory.Exists(home.MenuThemes)) return list;
        foreach (var dir in Directory.GetDirectories(home.MenuThemes))
            if (Read(dir) is { } item) list.Add(item);
        // b before a, so the sort is descending.
        list.Sort((a, b) => b.Saved.CompareTo(a.Saved));
        return list;
    }

    /// <summary>null only when the theme's own about.json is missing or unreadable. A screen's or the
    /// shared part's file that can't be read is left out and noted, instead of the theme missing.</summary>
    public static MenuThemeItem? Read(string dir)
    {
        try
        {
            var about = Path.Combine(dir, "about.json");
            if (!File.Exists(about)) return null;
            var json = JsonNode.Parse(File.ReadAllText(about))?.AsObject();
            if (json is null) return null;
            // Only the first file that fails to parse is noted; later ones are still read as empty
            // but not mentioned.
            var problem = "";
            // A missing file is an empty object and not a problem. Only a JsonException is caught
            // here; anything else thrown reaches the outer catch, and then the whole theme reads
            // as null.
            JsonObject ReadJson(string path)
            {
                if (!File.Exists(path)) return [];
                try { return JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? []; }
                catch (JsonException e)
                {
                    if (problem.Length == 0)
                        problem = Path.GetRelativePath(dir, path) + " can't be read: " + e.Message;
                    return [];
                }
            }
            var menus = Path.Combine(dir, "menus");
            var files = new Dictionary<string, JsonObject>();
            if (Directory.Exists(menus))
                foreach (var folder in Directory.GetDirectories(menus))
                {
                    var screenJson = Path.Combine(folder, "screen.json");
                    // Keyed by the folder's name. A folder without screen.json isn't counted as a
                    // screen.
                    if (File.Exists(screenJson)) files[Path.GetFileName(folder)] = ReadJson(screenJson);
                }
            // Name falls back to the folder's name and layout to "game". Saved falls back to the
            // folder's last write time when "saved" is absent or not a date. A "saved" that isn't
            // a string throws, and the theme reads as null.
            return new MenuThemeItem
            {
                Folder = dir,
                Name = Text(json, "name") is { Length: > 0 } n ? n : Path.GetFileName(dir),
                Layout = Text(json, "layout") is { Length: > 0 } l ? l : "game",
                Source = Text(json, "source"),
                StartedFrom = Text(json, "started from"),
                From = json["from"] is JsonObject from
                    ? (Text(from, "name") + " " + Text(from, "version")).Trim() : null,
                FromId = json["from"] is JsonObject fr ? Text(fr, "id") is { Length: > 0 } fi ? fi : null : null,
                Author = Text(json, "author") is { Length: > 0 } a ? a : null,
                Saved = json["saved"] is JsonValue sv
                    && DateTime.TryParse(sv.GetValue<string>(), null, DateTimeStyles.RoundtripKind,
                        out var saved) ? saved : Directory.GetLastWriteTime(dir),
                Shared = ReadJson(Path.Combine(menus, "shared.json")),
                ScreenFiles = files,
                Problem = problem,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// "" when the object is null, the key is absent, or the value isn't a string.
    /// </summary>
    private static string Text(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    /// <summary>One piece's entry in <paramref name="file"/>'s pieces, from anywhere under menus/.</summary>
    public static JsonObject? Entry(JsonObject file, string piece) =>
        file["pieces"] is JsonObject pieces ? pieces[piece] as JsonObject : null;

    /// <summary>What a theme would touch, as names a person recognises: the screens it was made from and its
    /// other groups. A group the catalogue doesn't name is left out rather than said in file-name words.
    /// One count per picture, so the list can say how many changes there are.</summary>
    public static IReadOnlyDictionary<string, int> CountChanges(MenuThemeItem item)
    {
        // A shared picture whose group is a GENERAL screen counts under that group; any other counts on
        // each of the screens the catalogue shows it on.
        var counts = new Dictionary<string, int>();
        // GetValueOrDefault gives 0 the first time, so a new key starts at 1.
        void Add(string v) => counts[v] = counts.GetValueOrDefault(v) + 1;
        var galleries = MenuGalleries.CountOf(item);
        // Set only when above zero, so galleries never shows up with a count of nothing.
        if (galleries > 0) counts["galleries"] = galleries;
        // Keys of the GENERAL screens, matched against a shared piece's group below.
        var generalOnly = MenuCatalogue.Screens.Where(s => s.Group == "GENERAL")
            .Select(s => s.Key).ToHashSet();
        if (item.Shared["pieces"] is JsonObject sharedPieces)
            foreach (var (name, _) in sharedPieces)
                if (MenuCatalogue.Piece(name) is { } p)
                {
                    if (generalOnly.Contains(p.Group)) Add(p.Group);
                    else foreach (var screen in MenuCatalogue.ScreensOf(p)) Add(screen);
                }
        // The highlight counts once under colours, whatever it holds.
        if (item.Shared["highlight"] is not null) Add("colours");
        // One count under fonts for each font entry.
        if (item.Shared["fonts"] is JsonObject fonts) foreach (var _ in fonts) Add("fonts");
        foreach (var (screen, file) in item.ScreenFiles)
            if (file["pieces"] is JsonObject pieces)
            {
                // Tip lines don't count one each: a screen counts once for every set of tips that has
                // words in it, and once when its tips are changed without any words.
                var tipLines = pieces
                    .Where(kv => MenuCatalogue.IsTipLine(MenuThemePictures.FullName(screen, kv.Key)))
                    .ToDictionary(kv => MenuThemePictures.FullName(screen, kv.Key), kv => kv.Value as JsonObject);
                // Every piece that isn't a tip line counts once under the screen's catalogue key,
                // or under the folder name when the catalogue doesn't know the screen.
                foreach (var _ in pieces.Where(kv => !MenuCatalogue.IsTipLine(
                    MenuThemePictures.FullName(screen, kv.Key)))) Add(MenuCatalogue.Screen(screen)?.Key ?? screen);
                // The number of catalogue tip sets with at least one changed line that has words.
                // For example, lines changed in three sets, two of them with words, gives 2.
                int extra = MenuCatalogue.Tips.Count(t => t.Any(p =>
                    tipLines.GetValueOrDefault(p.Name) is { } line && MenuThemePictures.WordsOf(line) is not null));
                // When tip lines were changed but none has words, it still counts once; with no
                // tip lines it counts nothing. n-- > 0 runs the body n times.
                for (int n = extra == 0 && tipLines.Count > 0 ? 1 : extra; n-- > 0;)
                    Add(MenuCatalogue.Screen(screen)?.Key ?? screen);
            }
        return counts;
    }

    /// <summary>A folder name in the library that hasn't been used, from <paramref name="name"/>.</summary>
    private static string FreeFolder(ToolHome home, string name)
    {
        // The folder name can differ from the theme's name, because it is made safe and maybe
        // numbered. Read takes the name from about.json, not from the folder.
        var clean = ModExport.SafeName(name);
        var path = Path.Combine(home.MenuThemes, clean);
        // Edge, then "Edge 2", "Edge 3"… until no folder of that name exists.
        for (int n = 2; Directory.Exists(path); n++) path = Path.Combine(home.MenuThemes, $"{clean} {n}");
        return path;
    }

    /// <summary>Why this won't do as a theme's name, or null when it will: a blank name won't, nor one
    /// another theme in the tool already has. <paramref name="renaming"/> is the theme being renamed,
    /// whose own name is free to be used again.</summary>
    public static string? CheckName(ToolHome home, string name, MenuThemeItem? renaming = null)
    {
        // Compared trimmed and case-insensitively. Every call re-reads every theme from disk
        // through List.
        name = name.Trim();
        if (name.Length == 0) return "A name is needed.";
        // The theme being renamed is matched by its folder, so keeping its own name, or changing
        // only its case, isn't a clash.
        var taken = List(home).Any(f => f.Folder != renaming?.Folder
            && f.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        return taken ? "Another menu theme in the tool is called " + name + ": type another name." : null;
    }

    /// <summary>A name that isn't taken: <paramref name="start"/>, or with " 2", " 3"... added to it
    /// until free.</summary>
    public static string FreeName(ToolHome home, string start)
    {
        var name = start.Trim();
        if (CheckName(home, name) is null) return name;
        // A name that already ends in a number goes up from it: Edge SD 2 is followed by Edge SD 3,
        // not Edge SD 2 2.
        var at = name.LastIndexOf(' ');
        int firstNumber = 2;
        // Only a positive number after the last space is stepped from. "Edge SD 0", or a name with
        // no space, gets " 2" added instead.
        if (at > 0 && int.TryParse(name[(at + 1)..], out int n) && n > 0) { firstNumber = n + 1; name = name[..at]; }
        for (int i = firstNumber; i < firstNumber + 1000; i++)
            if (CheckName(home, $"{name} {i}") is null) return $"{name} {i}";
        // Reached only after a thousand taken names. The name comes back without its number and
        // isn't checked again.
        return name;
    }

    /// <summary>A folder containing menus/ with <paramref name="startFrom"/>'s pictures and files in it, or
    /// nothing but a fresh about.json for a blank one. The theme's name is whatever it's saved under; the
    /// caller makes that unique first (FreeName) and checks it (CheckName).</summary>
    public static MenuThemeItem Create(ToolHome home, string name, MenuThemeItem? startFrom = null)
    {
        name = name.Trim();
        var folder = FreeFolder(home, name);
        Directory.CreateDirectory(folder);
        // Only menus/ is copied. about.json is written fresh, so created and saved are new and no
        // id or author is carried over.
        if (startFrom is not null && Directory.Exists(startFrom.MenusFolder))
            CopyFolder(startFrom.MenusFolder, Path.Combine(folder, "menus"));
        WriteAbout(folder, name, startFrom is null ? "Started from the original menus"
            : "Started from " + startFrom.Name, startFrom?.Name ?? "the original menus", created: true);
        // Read back so the caller gets the same shape List gives.
        return Read(folder) ?? throw new InvalidOperationException("The new menu theme couldn't be read back.");
    }

    /// <summary>about.json in <paramref name="dir"/> given <paramref name="name"/>, its source and where it
    /// started from, keeping its other keys; stamped as saved now (and created, when <paramref name="created"/>),
    /// and written through a .new file so it's never left half written.</summary>
    private static void WriteAbout(string dir, string name, string source, string startedFrom, bool created)
    {
        var path = Path.Combine(dir, "about.json");
        // Starts from the existing file, so keys this method doesn't set (id, from, author,
        // created) survive. A file that doesn't parse throws here.
        var json = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? [] : [];
        json["format"] = Format;
        json["name"] = name;
        json["layout"] = "game";
        json["source"] = source;
        json["started from"] = startedFrom;
        // Round-trip "o" format, which Read parses with RoundtripKind.
        var now = DateTime.Now.ToString("o");
        if (created) json["created"] = now;
        json["saved"] = now;
        File.WriteAllText(path + ".new", json.ToJsonString(Indented) + "\n");
        // The move replaces the old file in one step. A failure while writing leaves the old
        // about.json intact, with only the .new file half written.
        File.Move(path + ".new", path, true);
    }

    /// <summary>
    /// Existing files are overwritten. Folders are created only as files need them, so empty
    /// folders aren't copied.
    /// </summary>
    private static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    /// <summary>A downloaded mod's menus block taken into the tool as a theme of its own: its shared part,
    /// screens and galleries copied under menus/, with an about.json that says where it came from. Null when
    /// the mod has no menus block.</summary>
    public static MenuThemeItem? CreateImported(ToolHome home, DownloadedMod mod)
    {
        if (DownloadLibrary.ModJson(mod)["menus"] is not JsonObject block) return null;
        // A path in the block only counts when it stays inside the mod's folder and the file is there.
        string? Inside(string? relative)
        {
            if (relative is not { Length: > 0 }) return null;
            var full = Path.GetFullPath(Path.Combine(mod.Folder, relative));
            // The separator added to the prefix stops a sibling folder matching. With the mod in
            // C:\m\Edge, "..\Edge2\a.json" resolves to C:\m\Edge2\a.json, which doesn't start with
            // "C:\m\Edge\". Rooted and ".." paths that leave the folder are refused the same way.
            return full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(mod.Folder))
                + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && File.Exists(full) ? full : null;
        }
        // Both the name and the folder are made free before anything is written. The name is the
        // mod's name in capitals.
        var name = FreeName(home, mod.Name.ToUpperInvariant());
        var folder = FreeFolder(home, name);
        var menus = Path.Combine(folder, "menus");
        Directory.CreateDirectory(menus);
        if (Inside(Text(block, "shared")) is { } shared)
        {
            // The whole folder holding the shared file comes along, so pictures next to it are
            // copied too. The file itself is then always named shared.json, whatever it was called
            // in the mod.
            CopyFolder(Path.GetDirectoryName(shared)!, menus);
            File.Copy(shared, Path.Combine(menus, "shared.json"), true);
        }
        if (block["screens"] is JsonObject screens)
            foreach (var (screen, node) in screens)
                if (Inside(node?.ToString()) is { } screenJson)
                {
                    // A screen's folder is always one under menus/.
                    var target = Path.GetFullPath(Path.Combine(menus, screen));
                    // A screen key such as "..\x" would resolve outside menus/; it is skipped.
                    if (!target.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(menus))
                        + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    // A screen already copied along with the shared part's folder isn't copied again.
                    var own = Path.GetFullPath(Path.GetDirectoryName(screenJson)!).Equals(
                        Path.GetFullPath(Path.Combine(mod.Folder, "menus", screen)), StringComparison.OrdinalIgnoreCase);
                    // A screen copied with the shared part's folder is only copied again when its
                    // json sits somewhere other than the mod's menus/<screen>.
                    if (!own || !Directory.Exists(target))
                        CopyFolder(Path.GetDirectoryName(screenJson)!, target);
                    // Always under the standard name, which is what Read looks for.
                    File.Copy(screenJson, Path.Combine(target, "screen.json"), true);
                }
        if (Inside(Text(block, "galleries")) is { } galleries)
        {
            // The galleries file is copied, together with a "galleries" folder next to it when
            // there is one.
            File.Copy(galleries, Path.Combine(menus, "galleries.json"), true);
            var pictures = Path.Combine(Path.GetDirectoryName(galleries)!, "galleries");
            if (Directory.Exists(pictures)) CopyFolder(pictures, Path.Combine(menus, "galleries"));
        }
        // about.json is written last, after every copy.
        WriteImportedAbout(folder, name, mod);
        // Can be null if the written about.json doesn't read back.
        return Read(folder);
    }

    /// <summary>A fresh about.json for a theme taken from <paramref name="mod"/>, with the mod as where it
    /// came from. <paramref name="more"/> can add to it before it's written.</summary>
    internal static void WriteImportedAbout(string dir, string name, DownloadedMod mod, Action<JsonObject>? more = null)
    {
        var now = DateTime.Now.ToString("o");
        var json = new JsonObject
        {
            ["format"] = Format,
            ["name"] = name,
            ["layout"] = "game",
            ["source"] = "Imported from " + mod.Title,
            ["started from"] = mod.Title,
            ["created"] = now,
            ["saved"] = now,
            ["from"] = mod.FromJson(),
        };
        if (mod.Author.Length > 0) json["author"] = mod.Author;
        // Runs after the standard keys are set, so it can replace any of them.
        more?.Invoke(json);
        // Written directly, not through a .new file.
        File.WriteAllText(Path.Combine(dir, "about.json"), json.ToJsonString(Indented) + "\n");
    }

    public static MenuThemeItem? Rename(MenuThemeItem item, string name)
    {
        WriteAbout(item.Folder, name.Trim(), item.Source, item.StartedFrom, created: false);
        // Read from the folder FolderNames.Follow gives for the new name, else from the old
        // folder.
        return Read(FolderNames.Follow(item.Folder, name.Trim())) ?? Read(item.Folder);
    }

    /// <summary>Marks the theme as saved now, so it comes first in the list.</summary>
    public static MenuThemeItem Touch(MenuThemeItem item)
    {
        // WriteAbout keeps the other keys and moves saved to now, which puts the theme first in
        // List.
        WriteAbout(item.Folder, item.Name, item.Source, item.StartedFrom, created: false);
        return Read(item.Folder) ?? item;
    }

    /// <summary>
    /// Recursive: the theme's folder and everything in it.
    /// </summary>
    public static void Delete(MenuThemeItem item) => Directory.Delete(item.Folder, true);

    /// <summary>A copy of <paramref name="item"/> under <paramref name="name"/>, keeping where it came from
    /// and who made it.</summary>
    public static MenuThemeItem Duplicate(ToolHome home, MenuThemeItem item, string name)
    {
        name = name.Trim();
        var folder = FreeFolder(home, name);
        Directory.CreateDirectory(folder);
        if (Directory.Exists(item.MenusFolder))
            CopyFolder(item.MenusFolder, Path.Combine(folder, "menus"));
        // WriteAbout writes a fresh about.json here, because the folder is new.
        WriteAbout(folder, name, "Copy of " + item.Name, item.StartedFrom, created: true);
        var path = Path.Combine(folder, "about.json");
        var json = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var old = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "about.json")))?.AsObject();
        // Only from and author are carried over. id isn't, so the copy gets its own id from IdFor
        // rather than sharing the original's.
        foreach (var key in new[] { "from", "author" })
            if (old?[key] is { } node) json[key] = node.DeepClone();
        File.WriteAllText(path, json.ToJsonString(Indented) + "\n");
        return Read(folder) ?? throw new InvalidOperationException("The copy couldn't be read back.");
    }

    /// <summary>The theme's id as a Mod package, made from <paramref name="author"/> and its name and kept in
    /// its about.json the first time, different from every other theme's in the tool.</summary>
    public static string IdFor(MenuThemeItem item, string author)
    {
        // Once stored, the id is reused even if the name or the author changes later.
        if (IdOf(item) is { } id) return id;
        var authorPart = WorkLibrary.IdPart(author);
        var own = WorkLibrary.IdPart(item.Name) + "-menus";
        // With no author part there is no leading dot.
        var start = authorPart.Length > 0 ? authorPart + "." + own : own;
        // Ids of every other theme folder next to this one. If "x.edge-menus" is taken, the next
        // tried is "x.edge-menus-2", then "-3".
        var taken = Directory.GetParent(item.Folder)!.GetDirectories()
            .Where(d => d.FullName != item.Folder).Select(d => IdOf(d.FullName)).OfType<string>().ToHashSet();
        var next = start;
        for (int n = 2; taken.Contains(next); n++) next = $"{start}-{n}";
        var path = Path.Combine(item.Folder, "about.json");
        var json = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? [];
        json["id"] = next;
        // Written directly, keeping the other keys. saved isn't changed, so the list order stays.
        File.WriteAllText(path, json.ToJsonString(Indented) + "\n");
        return next;
    }

    public static string? IdOf(MenuThemeItem item) => IdOf(item.Folder);

    private static string? IdOf(string folder)
    {
        try
        {
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "about.json")))?.AsObject();
            // Only a non-empty string counts. A missing file or one that can't be parsed also
            // gives null.
            return json?["id"] is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;
        }
        catch { return null; }
    }

    public static (JsonObject block, List<(string path, string source)> files) Mod(
        MenuThemeItem item, string id, string author, string version)
    {
        var block = new JsonObject { ["format"] = MenuThemeLibrary.Format };
        if (File.Exists(Path.Combine(item.MenusFolder, "shared.json")))
            block["shared"] = "menus/shared.json";
        var pictures = new JsonObject();
        // Ordinal order, so the same theme gives the same block every time.
        foreach (var screen in item.ScreenFiles.Keys.OrderBy(k => k, StringComparer.Ordinal))
            pictures[screen] = $"menus/{screen}/screen.json";
        if (pictures.Count > 0) block["screens"] = pictures;
        if (File.Exists(Path.Combine(item.MenusFolder, "galleries.json")))
            block["galleries"] = "menus/galleries.json";
        var menu = new JsonObject
        {
            ["name"] = item.Name,
            ["id"] = id,
            ["category"] = MenuThemeLibrary.Category,
            ["author"] = item.Author ?? author,
            ["version"] = version,
            ["menus"] = block,
        };
        var files = new List<(string path, string source)>();
        if (Directory.Exists(item.MenusFolder))
            foreach (var source in Directory.EnumerateFiles(item.MenusFolder, "*", SearchOption.AllDirectories))
            {
                // Files whose names start with '_' are left out of the package.
                if (Path.GetFileName(source).StartsWith('_')) continue;
                // Windows separators become '/' so package paths look the same on every system.
                files.Add(("menus/" + Path.GetRelativePath(item.MenusFolder, source).Replace('\\', '/'), source));
            }
        return (menu, files);
    }

    public static bool IsTheme(InstalledCopy copy)
    {
        try
        {
            // Any failure to read or parse mod.json counts as not a theme.
            return JsonNode.Parse(File.ReadAllText(Path.Combine(copy.Folder, "mod.json")))?["menus"]
                is JsonObject;
        }
        catch { return false; }
    }

    public static bool IsMusicTheme(InstalledCopy copy)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(copy.Folder, "mod.json")))?["music"]
                is JsonObject;
        }
        catch { return false; }
    }

    /// <summary>Whether the installed mod has a videos block.</summary>
    public static bool IsVideoTheme(InstalledCopy copy)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(copy.Folder, "mod.json")))?["videos"]
                is JsonObject;
        }
        catch { return false; }
    }

    /// <summary>The names of the projects that use <paramref name="id"/>, none when there's no id.</summary>
    public static List<string> Lines(RecompLink link, string? id) =>
        id is null ? [] : ProjectSaver.Where(link, id).Select(w => w.Item1.Name).ToList();
}
