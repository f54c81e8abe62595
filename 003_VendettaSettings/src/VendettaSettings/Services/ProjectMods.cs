/*
 * Manages the mods kept in a project's mods folder: it reads each mod.json into a ModInfo, checks
 * a .zip or folder for import, installs it, changes where its wrestlers go, and removes mods.
 * Import takes two calls. Open checks the source and unpacks a zip into a temp folder. It also
 * finds which installed mod the import would replace and which of its needs are already present.
 * Install then copies that staging into ".installing", rewrites its mod.json and swaps it into
 * place, and Discard deletes a zip's temp folder once the package is dropped. The project's
 * ordered mod list, kept through Projects, changes on install and remove.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VendettaSettings.Services;

/// <summary>
/// A project's mods: the .zip files someone handed you, unpacked and named just
/// for this project.
/// </summary>
public static class ProjectMods
{
    // The categories a mod can be in, in their own spellings
    public static readonly string[] KnownCategories =
        ["Wrestlers", "Moves", "Movesets", "Animations", "Arenas", "Menus", "Videos", "Music", "Other"];

    /// <summary>The folder a project's mods live in: mods/ in its own folder</summary>
    public static string RootOf(GameFolder folder, string project) =>
        Path.Combine(Projects.FolderOf(folder, project), "mods");

    /// <summary>
    /// A missing mods folder gives an empty list, and subfolders without a readable mod.json are
    /// skipped. The rest are sorted by display name, ignoring case, in the current culture.
    /// </summary>
    public static List<ModInfo> List(GameFolder folder, string project)
    {
        var mods = new List<ModInfo>();
        var root = RootOf(folder, project);
        if (!Directory.Exists(root)) return mods;
        foreach (var dir in Directory.GetDirectories(root))
            if (Read(dir) is { } mod) mods.Add(mod);
        mods.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return mods;
    }

    /// <summary>Read a mod folder. Null when there's no readable mod.json.</summary>
    public static ModInfo? Read(string dir, string? folderName = null)
    {
        // Any exception, such as an I/O error, malformed JSON or a root that isn't an object
        // (AsObject throws then), turns into null.
        try
        {
            var path = Path.Combine(dir, "mod.json");
            if (!File.Exists(path)) return null;
            var json = JsonNode.Parse(File.ReadAllText(path))?.AsObject();
            // Trailing separators are trimmed so that "mods/foo/" gives "foo" rather than an empty
            // name.
            return FromJson(json, dir, folderName ?? Path.GetFileName(dir.TrimEnd('\\', '/')));
        }
        catch { return null; }
    }

    /// <summary>What the folder gets called when the mod doesn't say: its name, lower-cased and dash-joined.</summary>
    public static string IdFrom(string folderName)
    {
        // Only ASCII letters, digits and dots are kept, and each run of other characters becomes
        // one dash. Leading runs are dropped and a trailing dash is trimmed. For example, "My Mod
        // v1.2!" becomes "my-mod-v1.2". A name made only of non-ASCII characters gives an empty
        // id.
        var chars = new System.Text.StringBuilder();
        foreach (var ch in folderName.ToLowerInvariant())
            if (char.IsAsciiLetterOrDigit(ch) || ch == '.') chars.Append(ch);
            else if (chars.Length > 0 && chars[^1] != '-') chars.Append('-');
        return chars.ToString().TrimEnd('-');
    }

    /// <summary>
    /// Anything that isn't an array gives an empty list; entries that aren't strings and empty
    /// strings are dropped.
    /// </summary>
    private static List<string> Strings(JsonNode? node) => node is not JsonArray arr ? [] :
        arr.OfType<JsonValue>().Select(v => v.TryGetValue(out string? s) ? s : "").Where(s => s.Length > 0).ToList();

    private static ModInfo? FromJson(JsonObject? json, string dir, string folderName)
    {
        if (json == null) return null;
        // String values come back as they are, and other values come back as JSON text, so a
        // version of 2 reads "2". A missing key, null, object or array gives "".
        string Text(JsonObject to, string key) => to[key] is JsonValue v
            ? (v.TryGetValue(out string? s) ? s : v.ToJsonString()) : "";

        var news = json["new"] as JsonObject;
        var replaces = json["replace"] as JsonObject;

        var wrestlers = new List<WrestlerPlace>();
        // New wrestlers get an empty Place. Replacements take the game character they replace,
        // their key in "replace.wrestlers", as Place. Entries that aren't strings or are empty are
        // skipped.
        foreach (var folder in Strings(news?["wrestlers"]))
            wrestlers.Add(new WrestlerPlace { Folder = folder, Name = WrestlerName(dir, folder), Place = "" });
        if (replaces?["wrestlers"] is JsonObject swaps)
            foreach (var (character, node) in swaps)
                if (node is JsonValue v && v.TryGetValue(out string? folder) && folder.Length > 0)
                    wrestlers.Add(new WrestlerPlace { Folder = folder, Name = WrestlerName(dir, folder), Place = character });

        var moves = Strings(news?["moves"]);
        var animations = Strings(news?["animations"]);

        // The top-level "wrestlers" object maps a target to the moveset it takes from; values that
        // aren't strings are skipped.
        var movesets = new List<(string Target, string From)>();
        if (json["wrestlers"] is JsonObject lists)
            foreach (var (target, node) in lists)
                if (node is JsonValue v && v.TryGetValue(out string? from)) movesets.Add((target, from));

        // Unlike wrestlers, an arena swap whose value isn't a string is still kept, with an empty
        // Dir, so it still counts in Contents.
        var arenaSwaps = new List<(string Target, string Dir)>();
        if (replaces?["arenas"] is JsonObject arenas)
            foreach (var (target, node) in arenas)
                arenaSwaps.Add((target, node is JsonValue v && v.TryGetValue(out string? d) ? d : ""));

        var name = Text(json, "name");
        var id = Text(json, "id");
        // Name falls back to the folder name, and the id is lower-cased or derived from the folder
        // name. The arena count in Contents adds swaps and new arenas.
        return new ModInfo
        {
            Folder = dir,
            FolderName = folderName,
            Name = name.Length > 0 ? name : folderName,
            Id = id.Length > 0 ? id.ToLowerInvariant() : IdFrom(folderName),
            Author = Text(json, "author"),
            Version = Text(json, "version"),
            Category = CategoryOf(json, wrestlers.Count),
            Needs = Strings(json["needs"]),
            Contents = ContentsOf(wrestlers.Count, moves.Count, animations.Count,
                (replaces?["animations"] as JsonObject)?.Count ?? 0, movesets.Count,
                arenaSwaps.Count + Strings(news?["arenas"]).Count,
                json["menus"] is JsonObject, json["videos"] is JsonObject, json["music"] is JsonObject),
            Wrestlers = wrestlers,
            Moves = moves,
            Animations = animations,
            MovesetChanges = movesets,
            ArenaReplacements = arenaSwaps,
            NewArenas = Strings(news?["arenas"]),
        };
    }

    /// <summary>Who a wrestler folder is: named in its own wrestler.json, else by its folder</summary>
    private static string WrestlerName(string modDir, string folder)
    {
        // A missing or unreadable wrestler.json, or one without a non-empty profile.name, falls
        // back to the folder's last segment. For example, "wrestlers/Big Ed/" gives "Big Ed".
        try
        {
            var path = Path.Combine(modDir, folder, "wrestler.json");
            if (File.Exists(path))
                if (JsonNode.Parse(File.ReadAllText(path))?["profile"]?["name"] is JsonValue v
                    && v.TryGetValue(out string? name) && name.Length > 0)
                    return name;
        }
        catch { }
        return Path.GetFileName(folder.TrimEnd('/', '\\'));
    }

    /// <summary>
    /// The category a mod asks for, in the known spelling when it matches one, else by what's in it.
    /// Whatever is said, it never says nothing.
    /// </summary>
    private static string CategoryOf(JsonObject json, int wrestlers)
    {
        // A given category matching a known one, ignoring case, takes its spelling, so " moves "
        // gives "Moves"; any other text is kept trimmed. Otherwise the contents decide, in this
        // order: wrestlers, new moves, animations against moveset changes (both present counts as
        // Movesets), then menus, videos, music, and finally "Other".
        if (json["category"] is JsonValue v && v.TryGetValue(out string? given) && given.Trim().Length > 0)
        {
            given = given.Trim();
            return KnownCategories.FirstOrDefault(c => c.Equals(given, StringComparison.OrdinalIgnoreCase)) ?? given;
        }
        if (wrestlers > 0) return "Wrestlers";

        var news = json["new"] as JsonObject;
        var replaces = json["replace"] as JsonObject;
        if (Strings(news?["moves"]).Count > 0) return "Moves";
        var animations = Strings(news?["animations"]).Count + ((replaces?["animations"] as JsonObject)?.Count ?? 0);
        var movesets = (json["wrestlers"] as JsonObject)?.Count ?? 0;
        if (animations == 0 && movesets > 0) return "Movesets";
        if (animations > 0 && movesets == 0) return "Animations";
        if (animations > 0) return "Movesets";
        if (json["menus"] is JsonObject) return "Menus";
        if (json["videos"] is JsonObject) return "Videos";
        if (json["music"] is JsonObject) return "Music";
        return "Other";
    }

    /// <summary>The one line of what a mod holds, from its mod.json's counts</summary>
    private static string ContentsOf(int wrestlers, int moves, int animations, int replaced, int changes,
        int arenas, bool menus, bool videos, bool music)
    {
        // With 1 wrestler and 2 arenas, the result is "1 wrestler · 2 arenas". With all counts
        // zero and no themes, it is "nothing yet".
        string Plural(int n, string one, string many) => n == 1 ? $"1 {one}" : $"{n} {many}";
        var bits = new List<string>();
        if (wrestlers > 0) bits.Add(Plural(wrestlers, "wrestler", "wrestlers"));
        if (arenas > 0) bits.Add(Plural(arenas, "arena", "arenas"));
        if (menus) bits.Add("a menu theme");
        if (videos) bits.Add("a video theme");
        if (music) bits.Add("a music theme");
        if (moves > 0) bits.Add(Plural(moves, "move", "moves"));
        if (animations > 0) bits.Add(Plural(animations, "animation", "animations"));
        if (replaced > 0) bits.Add(Plural(replaced, "game animation replaced", "game animations replaced"));
        if (changes > 0) bits.Add(Plural(changes, "moveset changed", "movesets changed"));
        return bits.Count == 0 ? "nothing yet" : string.Join(" · ", bits);
    }

    /// <summary>A mod readable for import: its own folder, or the folder inside a .zip, and what it'd do</summary>
    public static (ModPackage? Package, string? Error) Open(GameFolder folder, string project, string source)
    {
        // Holds the zip's temp folder, if one was made, so that each failure path can delete it
        // through Fail.
        string? temp = null;
        try
        {
            string stagedIn, top;
            // A folder is staged where it is, not copied; Install copies it later.
            if (Directory.Exists(source))
            {
                if (!File.Exists(Path.Combine(source, "mod.json")))
                    return (null, "That folder has no mod.json, so it isn't a mod.");
                stagedIn = source;
                top = Path.GetFileName(source.TrimEnd('\\', '/'));
            }
            else if (source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(source))
            {
                // The archive is closed here because Unzip opens it again by path.
                using (var zip = ZipFile.OpenRead(source))
                {
                    var (entry, t) = FindManifest(zip);
                    // A zip without a mod.json but with a project.json at its root gets its own
                    // message pointing to the Play page.
                    if (entry == null)
                        return (null, zip.Entries.Any(e =>
                            e.FullName.Replace('\\', '/').TrimStart('/').Equals("project.json", StringComparison.OrdinalIgnoreCase))
                            ? "That's a shared project, not a mod: import it on the Play page."
                            : "That zip has no mod.json, so it isn't a mod.");
                    top = t;
                }
                // The temp folder's name ends in 8 hex characters of a new GUID, so separate
                // imports don't share a folder.
                temp = Path.Combine(Path.GetTempPath(), "Vendetta mod " + Guid.NewGuid().ToString("N")[..8]);
                Unzip(source, top, temp);
                stagedIn = temp;
                // When mod.json sits at the zip's root, top is empty and the zip's file name
                // stands in, so "Cool Arena.zip" gives "Cool Arena".
                top = top.Length > 0 ? top : Path.GetFileNameWithoutExtension(source);
            }
            else return (null, "A mod is a .zip file or a folder.");

            // top is passed as the folder name because the temp folder's own name means nothing.
            var mod = Read(stagedIn, top);
            if (mod == null) return (Fail(temp), "Its mod.json can't be read.");
            // FolderName becomes a directory under mods, so names with invalid characters, and "."
            // or "..", are refused.
            if (mod.FolderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || mod.FolderName is "." or "..")
                return (Fail(temp), $"\"{mod.FolderName}\" can't be a folder's name.");

            // The mod this one replaces: same id, else same folder, else same name in the same category
            var mods = List(folder, project);
            var replaces = mods.FirstOrDefault(m => m.Id.Equals(mod.Id, StringComparison.OrdinalIgnoreCase))
                ?? mods.FirstOrDefault(m => m.FolderName.Equals(mod.FolderName, StringComparison.OrdinalIgnoreCase))
                ?? mods.FirstOrDefault(m => m.Name.Equals(mod.Name, StringComparison.OrdinalIgnoreCase)
                    && m.Category.Equals(mod.Category, StringComparison.OrdinalIgnoreCase));
            // Importing an installed mod's own folder is refused. Paths are compared in full form,
            // ignoring case.
            if (replaces != null && Path.GetFullPath(replaces.Folder)
                .Equals(Path.GetFullPath(stagedIn), StringComparison.OrdinalIgnoreCase))
                return (Fail(temp), "That's the installed mod itself.");

            // What it needs, and whether this project already has it
            var needs = mod.Needs.Select(n => (
                Mod: mods.FirstOrDefault(m => m.Is(n))?.Name ?? n,
                Here: mods.Any(m => m.Is(n)))).ToList();

            // StagedIsTemp is true only for zip sources, so Discard deletes only temp folders and
            // never the folder a user picked.
            return (new ModPackage
            {
                Source = source, Staged = stagedIn, StagedIsTemp = temp != null,
                Mod = mod, Replaces = replaces, Needs = needs,
            }, null);
        }
        catch (Exception ex)
        {
            // Any exception removes the temp folder before reporting the message.
            Fail(temp);
            return (null, $"It can't be read: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null so that call sites can write (Fail(temp), message) as one expression.
    /// </summary>
    private static ModPackage? Fail(string? temp)
    {
        TryDelete(temp);
        return null;
    }

    public static void Discard(ModPackage? package)
    {
        // A folder the user picked is left alone; only a temp staging folder is deleted.
        if (package is { StagedIsTemp: true }) TryDelete(package.Staged);
    }

    private static void TryDelete(string? dir)
    {
        // A null or missing folder does nothing, and delete errors are swallowed.
        try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }

    /// <summary>
    /// mod.json at the top of the zip, or one folder down. Returns the folder the rest of the zip hangs off.
    /// </summary>
    internal static (ZipArchiveEntry? Entry, string Top) FindManifest(ZipArchive zip)
    {
        // Picks the shallowest mod.json, either at the root or one folder down; deeper ones are
        // ignored. Among entries of equal depth the first one wins, because equal depths are
        // skipped.
        ZipArchiveEntry? entry = null;
        int best = int.MaxValue;
        foreach (var e in zip.Entries)
        {
            var parts = e.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !parts[^1].Equals("mod.json", StringComparison.OrdinalIgnoreCase)) continue;
            if (parts.Length > 2 || parts.Length >= best) continue;
            entry = e;
            best = parts.Length;
        }
        if (entry == null) return (null, "");
        var p = entry.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // "MyMod/mod.json" gives top "MyMod", and a root "mod.json" gives "".
        return (entry, p.Length == 2 ? p[0] : "");
    }

    /// <summary>
    /// Unpack, rename it to what its mod.json says, take it in, put it where it belongs, and remember it.
    /// </summary>
    public static (string? Name, string? Error) Install(GameFolder folder, string project, ModPackage package,
        IReadOnlyDictionary<string, string> places)
    {
        var modsRoot = RootOf(folder, project);
        // A replacement keeps the old mod's folder name, so the project's order entry still points
        // at it.
        var name = package.Replaces?.FolderName ?? package.Mod.FolderName;
        var dest = Path.Combine(modsRoot, name);
        // The staging and backup folders have fixed names under mods; leftovers from an earlier
        // attempt are cleared before use.
        var staged = Path.Combine(modsRoot, ".installing");
        var backup = Path.Combine(modsRoot, ".replaced");
        string? movedFrom = null;
        try
        {
            Directory.CreateDirectory(modsRoot);
            TryDelete(staged);
            TryDelete(backup);
            CopyDir(package.Staged, staged);
            // The copy is checked before anything installed is touched, so a bad staging fails
            // with the old mod still in place.
            if (!File.Exists(Path.Combine(staged, "mod.json")))
                throw new InvalidOperationException("no mod.json after copying");

            // Its id, when it has none, and where its wrestlers go
            Write(staged, json =>
            {
                // An id is written only when missing or empty. The id derived at Open then stays
                // with the mod even if its folder is renamed.
                if (json["id"] is not JsonValue v || !v.TryGetValue(out string? id) || id.Length == 0)
                    json["id"] = package.Mod.Id;
                SetPlaces(json, package.Mod.Wrestlers, places);
            });

            // The old mod is moved aside rather than deleted. movedFrom records it so the catch
            // block can move it back.
            if (package.Replaces is { } old && Directory.Exists(old.Folder))
            {
                Directory.Move(old.Folder, backup);
                movedFrom = old.Folder;
            }
            // Anything still at the destination after the old mod has moved aside is deleted so
            // the move can succeed.
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.Move(staged, dest);
            // Cleared once the new mod is in place, so a later failure can't move the backup over
            // it.
            movedFrom = null;
            TryDelete(backup);

            // Remembered in the project's list of mods, unless it's already there
            var order = Projects.List(folder).FirstOrDefault(p => p.Name == project)?.Mods.ToList() ?? [];
            // Nothing is added when the name, or an entry matching the replaced mod, is already
            // listed, so a replacement keeps its position in the order.
            if (!order.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)
                || (package.Replaces?.Is(n) ?? false)))
                order.Add(name);
            Projects.SetMods(folder, project, order);
            return (name, null);
        }
        catch (Exception ex)
        {
            TryDelete(staged);
            // The old folder is restored only when its path is free again; errors here are
            // swallowed so the first error is the one reported.
            try { if (movedFrom != null && !Directory.Exists(movedFrom)) Directory.Move(backup, movedFrom); } catch { }
            return (null, $"Couldn't install it: {ex.Message}");
        }
    }

    /// <summary>Where each wrestler's files go, changed once it's in</summary>
    public static string? Place(ModInfo mod, IReadOnlyDictionary<string, string> places)
    {
        try
        {
            // Edits the installed mod.json in place, unlike Install, which edits the staging copy.
            Write(mod.Folder, json => SetPlaces(json, mod.Wrestlers, places));
            return null;
        }
        catch (Exception ex) { return $"Couldn't change where they go: {ex.Message}"; }
    }

    /// <summary>
    /// Sort each wrestler between "new" and its own line in the mod's "replace". <paramref name="places"/> has
    /// whatever just got edited; anything not in it keeps the place it had.
    /// </summary>
    private static void SetPlaces(JsonObject json, IReadOnlyList<WrestlerPlace> wrestlers,
        IReadOnlyDictionary<string, string> places)
    {
        // places maps a wrestler's folder to "" for a new wrestler or to the character it
        // replaces. For example, A (Place "") and B (Place "X") with places {A: "Y"} give
        // replace.wrestlers {Y: A, X: B} and no new.wrestlers. Two wrestlers given the same
        // character leave only the later one.
        if (wrestlers.Count == 0) return;
        var news = json["new"] as JsonObject ?? [];
        var replaces = json["replace"] as JsonObject ?? [];
        var added = new JsonArray();
        var swaps = new JsonObject();
        foreach (var w in wrestlers)
        {
            var place = places.TryGetValue(w.Folder, out var p) ? p : w.Place;
            if (place.Length == 0) added.Add(w.Folder);
            else swaps[place] = w.Folder;
        }
        news.Remove("wrestlers");
        replaces.Remove("wrestlers");
        if (added.Count > 0) news["wrestlers"] = added;
        if (swaps.Count > 0) replaces["wrestlers"] = swaps;

        // Both objects are detached before being added back: a JSON node can have only one parent,
        // and ones that end up empty are left out.
        json.Remove("new");
        json.Remove("replace");
        if (news.Count > 0) json["new"] = news;
        if (replaces.Count > 0) json["replace"] = replaces;
    }

    /// <summary>Edit the mod.json in <paramref name="modDir"/> and save it back where it was</summary>
    private static void Write(string modDir, Action<JsonObject> change)
    {
        var path = Path.Combine(modDir, "mod.json");
        // A document that parses to null becomes an empty object; a root that isn't an object
        // throws.
        var json = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? [];
        change(json);
        // Writes to a side file and then moves it over the old one, so a failed write leaves the
        // old mod.json as it was.
        var tmp = path + ".new";
        File.WriteAllText(tmp, json.ToJsonString(Indented) + "\n");
        File.Move(tmp, path, true);
    }

    private static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The files under <paramref name="top"/> in the zip, laid out at <paramref name="to"/></summary>
    internal static void Unzip(string zipPath, string top, string to)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // Only entries under top are unpacked, with top matched ignoring case; an empty top takes
        // the whole archive.
        var prefix = top.Length > 0 ? top + "/" : "";
        // The trailing separator stops a sibling such as "temp-x" from passing as inside "temp".
        var toFull = Path.GetFullPath(to) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(to);
        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var rel = name[prefix.Length..];
            // The top folder's own entry leaves an empty relative path and is skipped.
            if (rel.Length == 0) continue;
            var path = Path.GetFullPath(Path.Combine(to, rel));
            if (!path.StartsWith(toFull, StringComparison.OrdinalIgnoreCase)) continue; // ..\escapes
            // Entries ending in '/' are directories; files get their parent folders made first and
            // overwrite existing files.
            if (name.EndsWith('/')) Directory.CreateDirectory(path);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, true);
            }
        }
    }

    internal static void CopyDir(string from, string to)
    {
        // Copies recursively and overwrites files; a missing source does nothing.
        if (!Directory.Exists(from)) return;
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>Take a mod out: its folder, and its order. Everything else a project has stays as it was.</summary>
    public static string? Remove(GameFolder folder, string project, ModInfo mod)
    {
        try
        {
            // The order is rewritten before the folder is deleted, so a failed delete leaves the
            // folder on disk but no longer listed in the order.
            var p = Projects.List(folder).FirstOrDefault(p => p.Name == project);
            if (p != null)
                Projects.SetMods(folder, project, p.Mods.Where(m => !mod.Is(m)).ToList());
            Directory.Delete(mod.Folder, true);
            return null;
        }
        catch (Exception ex) { return $"Couldn't remove it: {ex.Message}"; }
    }
}
