using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Wrestlers;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Services;

/// <summary>
/// The tool's Wrestlers folder: one folder each, with wrestler.json (what the mod exports is built
/// from, and what the game is given when the wrestler is made) and about.json (the profile's name
/// and where it came from, like a move's about.json).
/// </summary>
public static class WrestlerLibrary
{
    /// <summary>At most this many letters of a name.</summary>
    public const int MaxNameLength = 150;

    /// <summary>At most this many letters of a short name: ring name and entrance announcement.</summary>
    public const int MaxShortName = 150;

    private static readonly JsonSerializerOptions Indented = new()
    { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Every wrestler profile in the library, newest first.</summary>
    public static List<WrestlerItem> List(ToolHome home)
    {
        var items = new List<WrestlerItem>();
        if (!Directory.Exists(home.Profiles))
            return items;
        foreach (var folder in Directory.GetDirectories(home.Profiles))
        {
            var item = Read(folder);
            if (item != null)
                items.Add(item);
        }
        // Profiles are sorted newest first by Saved.
        items.Sort((a, b) => b.Saved.CompareTo(a.Saved));
        return items;
    }

    /// <summary>Reads one wrestler folder. Null if it isn't a readable profile.</summary>
    public static WrestlerItem? Read(string dir)
    {
        try
        {
            // Any failure (a missing file, bad JSON, or a root that isn't an object) lands in the
            // catch, and the folder is left out of List.
            var about = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "about.json")))?.AsObject();
            var wrestler = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "wrestler.json")))?.AsObject();
            if (about == null || wrestler == null)
                return null;
            var profile = wrestler["profile"] as JsonObject;
            string fullName = Text(profile, "full name");
            string shortName = Text(profile, "name");
            // Name prefers about.json's name, then the full name, then the short name. GameName
            // prefers the wrestler's own names first. Saved falls back to the folder's write time
            // when "saved" is missing or won't parse.
            var item = new WrestlerItem
            {
                Folder = dir,
                Name = Text(about, "name") is { Length: > 0 } aboutName ? aboutName : fullName.Length > 0 ? fullName : shortName,
                GameName = fullName.Length > 0 ? fullName : shortName.Length > 0 ? shortName : Text(about, "name"),
                ShortName = shortName,
                Source = Text(about, "source"),
                Saved = about["saved"] is JsonValue v
                    && DateTime.TryParse(v.GetValue<string>(), null, DateTimeStyles.RoundtripKind, out var d)
                    ? d : Directory.GetLastWriteTime(dir)
            };
            // With "from" present but no name or version, From is "" rather than null.
            item.From = about["from"] is JsonObject f ? $"{Text(f, "name")} {Text(f, "version")}".Trim() : null;
            item.FromId = about["from"] is JsonObject g && Text(g, "id") is { Length: > 0 } gid ? gid : null;
            item.Author = about["from"] is JsonObject ga && Text(ga, "author") is { Length: > 0 } gan ? gan : null;
            return item;
        }
        catch { return null; }
    }

    /// <summary>Its wrestler.json.</summary>
    public static JsonObject Load(WrestlerItem item)
        => JsonNode.Parse(File.ReadAllText(item.JsonPath))?.AsObject()
           ?? throw new FormatError("Its wrestler.json can't be read.");

    // A field that was never written reads as empty, not as an error.
    private static string Text(JsonObject? o, string key)
        => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>Null if name is fit to take, else why not.</summary>
    public static string? CheckName(ToolHome home, string name, WrestlerItem? renaming = null)
    {
        // The name is checked trimmed, so "  " counts as empty.
        if (name.Trim().Length == 0)
            return "A name is needed.";
        if (name.Trim().Length > MaxNameLength)
            return $"At most {MaxNameLength} letters.";
        // The name is compared case-blind against every profile's display Name. The profile being
        // renamed is skipped, so it can keep its name or change only its case.
        foreach (var other in List(home))
            if (other.Folder != renaming?.Folder
                && other.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
                return $"Another profile in the tool is called {name.Trim()}: type another name.";
        return null;
    }

    private static string FreeFolder(ToolHome home, string name)
    {
        string folder = ModExport.SafeName(name);
        string path = Path.Combine(home.Profiles, folder);
        // Folders run "X", "X 2", "X 3"..., so a folder name can differ from its profile's name.
        for (int n = 2; Directory.Exists(path); n++)
            path = Path.Combine(home.Profiles, $"{folder} {n}");
        return path;
    }

    /// <summary>New tool wrestler from a wrestler of the game's roster.</summary>
    public static WrestlerItem CreateFromGame(ToolHome home, Game game, int record, string name, string source, string? toolName = null)
    {
        name = NameRow.Clean(name, MaxNameLength).Trim();
        var json = StartJson(game, record, name);
        // The tool's name when one is supplied, else the wrestler's name, numbered.
        string profileName = string.IsNullOrWhiteSpace(toolName)
            ? FreeName(home, name, true)
            : toolName!.Trim();
        string folder = FreeFolder(home, profileName);
        // The profile is built in a ".making" folder and moved into place whole, so the final
        // folder only ever appears with both files written. A leftover from a run that stopped
        // midway is cleared first.
        string temp = folder + ".making";
        if (Directory.Exists(temp))
            Directory.Delete(temp, true);
        Directory.CreateDirectory(temp);
        File.WriteAllText(Path.Combine(temp, "wrestler.json"), json.ToJsonString(Indented) + "\n");
        WriteAbout(temp, profileName, source, created: true);
        Directory.Move(temp, folder);
        return Read(folder) ?? throw new InvalidOperationException("The new wrestler couldn't be read back.");
    }

    /// <summary>
    /// wrestler.json for a fresh wrestler of the game's: the tool's standard wrestler where it has
    /// one, else the game's own, with the name on the card.
    /// </summary>
    public static JsonObject StartJson(Game game, int record, string name)
    {
        JsonObject json;
        var standard = StandardWrestlers.ByNumber(record);
        if (standard != null)
            json = StandardWrestlers.StartFrom(standard, name)
                   ?? throw new InvalidOperationException($"{standard.Name}'s files couldn't be read.");
        else lock (game)
            json = WrestlerFile.StartFrom(game, record, name);
        ((JsonObject)json["profile"]!)["name"] = NameRow.Clean(name, MaxNameLength).Trim();
        return json;
    }

    /// <summary>
    /// Into the library as itself: a mod's wrestler opens as a wrestler, so this tool recognises
    /// it, keeps following it, and exports it the way it came in. From is where it's a mod's.
    /// </summary>
    public static WrestlerItem CreateImported(ToolHome home, JsonObject json,
                                              string? voiceFolder, JsonObject from)
    {
        var profile = json["profile"] as JsonObject;
        // The wrestler's name rather than the tool's: a mod's wrestler is someone to the game.
        string name = Text(profile, "full name"); if (name.Length == 0) name = Text(profile, "name"); if (name.Length == 0) name = "WRESTLER";
        name = FreeName(home, name);
        string folder = FreeFolder(home, name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "wrestler.json"), json.ToJsonString(Indented) + "\n");
        if (voiceFolder != null && Directory.Exists(voiceFolder))
            WorkLibrary.CopyDir(voiceFolder, Path.Combine(folder, "voice"));
        // WriteAbout sets the name, source and stamps; "from" is added afterwards by reopening the
        // file. A missing name or version leaves a space at an end, which Trim removes.
        WriteAbout(folder, name, $"From {from["name"]} {from["version"]}".Trim(), created: true);
        // about.json gets the source it came from, for matching it again when its mod is next read.
        string aboutPath = Path.Combine(folder, "about.json");
        var about = JsonNode.Parse(File.ReadAllText(aboutPath))!.AsObject();
        // A JsonNode can have only one parent, so from is cloned. Adding the caller's node itself
        // would throw if it already sits in another object.
        about["from"] = from.DeepClone();
        File.WriteAllText(aboutPath, about.ToJsonString(Indented) + "\n");
        return Read(folder) ?? throw new InvalidOperationException("The imported profile couldn't be read back.");
    }

    /// <summary>The working copy's json, saved.</summary>
    public static WrestlerItem Save(WrestlerItem item, JsonObject json)
    {
        // The file is written beside the old one and moved over it, so a write that fails partway
        // leaves the old wrestler.json as it was.
        string tmp = item.JsonPath + ".new";
        File.WriteAllText(tmp, json.ToJsonString(Indented) + "\n");
        File.Move(tmp, item.JsonPath, true);
        // A fresh saved stamp moves this profile to the top of List.
        WriteAbout(item.Folder, item.Name, item.Source, created: false);
        return Read(item.Folder)!;
    }

    /// <summary>The profile, and everything in it.</summary>
    public static void Delete(WrestlerItem item) => Directory.Delete(item.Folder, recursive: true);

    /// <summary>A name that's free: name itself, else name with a number on the end. New wrestlers
    /// start numbered, duplicating keeps donor's number (Foo 3 becomes Foo 4).</summary>
    public static string FreeName(ToolHome home, string start, bool numbered = false)
    {
        string name = start.Trim();
        if (!numbered && CheckName(home, name) == null)
            return name;
        int space = name.LastIndexOf(' ');
        // New wrestlers always get a number: "Foo" becomes "Foo 1" if that is free.
        int first = numbered ? 1 : 2;
        // A trailing positive number is taken as the donor's, so "Foo 3" tries "Foo 4" onward.
        // "Foo" or "Foo 0" keep the whole name as base and start at 2.
        if (!numbered && space > 0
            && int.TryParse(name[(space + 1)..], out int donor) && donor > 0)
        {
            first = donor + 1;
            name = name[..space];
        }
        // After 1000 taken numbers, the bare base name is returned without a check.
        for (int n = first; n < first + 1000; n++)
            if (CheckName(home, $"{name} {n}") == null)
                return $"{name} {n}";
        return name;
    }

    /// <summary>The profile renamed: its folder too, so the name is all it's known by there.</summary>
    public static WrestlerItem Rename(ToolHome home, WrestlerItem item, string name)
    {
        WriteAbout(item.Folder, name.Trim(), item.Source, created: false);
        // RosterLibrary gets the old and new folder names only when the path actually changed.
        string moved = FolderNames.Follow(item.Folder, name);
        if (moved != item.Folder) RosterLibrary.ProfileMoved(home, item.FolderName, Path.GetFileName(moved));
        return Read(moved)!;
    }

    /// <summary>The profile (and its voice folder) copied under name.</summary>
    public static WrestlerItem Duplicate(ToolHome home, WrestlerItem item, string name)
    {
        name = name.Trim();
        string into = FreeFolder(home, name);
        // The whole folder is copied, voice included. Only the folder is made free; the profile
        // name isn't checked here.
        WorkLibrary.CopyDir(item.Folder, into);
        // km.id belongs to one profile: carried along it's two profiles making themselves from one
        // mod's wrestler, and removed not to be.
        string about = Path.Combine(into, "about.json");
        var copy = JsonNode.Parse(File.ReadAllText(about))?.AsObject();
        if (copy != null && copy.Remove("id"))
            File.WriteAllText(about, copy.ToJsonString(Indented) + "\n");
        // created: true gives the copy its own created stamp rather than the donor's.
        WriteAbout(into, name, $"Copy of {item.Name}", created: true);
        return Read(into)!;
    }

    // The profile's notes: its name and source; created is stamped on the first save, saved on every save.
    private static void WriteAbout(string dir, string name, string source, bool created)
    {
        string path = Path.Combine(dir, "about.json");
        // Existing keys (from, id, created) are kept; only format, name, source and the stamps are
        // overwritten. An about.json that isn't valid JSON throws here.
        JsonObject notes = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? []
            : [];
        notes["format"] = 1;
        notes["name"] = name;
        notes["source"] = source;
        // This is local time in round-trip "o" form, which Read parses back with RoundtripKind for
        // sorting.
        string stamp = DateTime.Now.ToString("o");
        if (created) notes["created"] = stamp;
        notes["saved"] = stamp;
        File.WriteAllText(path, notes.ToJsonString(Indented) + "\n");
    }

    /// <summary>
    /// Mod export identity for this profile: the kept km.id, else one built in
    /// the same shape ModExport uses, stamped into about.json for next time.
    /// </summary>
    public static string IdFor(WrestlerItem item, string author)
    {
        string? kept = IdOf(item);
        if (kept != null)
            return kept;
        string part = WorkLibrary.IdPart(author);
        // The id takes the form "author part.name part" only when the author yields a part;
        // otherwise it is the name part alone.
        string id = part.Length > 0 && author.Trim().Length > 0
            ? $"{part}.{WorkLibrary.IdPart(item.Name)}"
            : WorkLibrary.IdPart(item.Name);
        string path = Path.Combine(item.Folder, "about.json");
        var a = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? [];
        // The id is stored so later exports reuse it, even after a rename changes item.Name.
        a["id"] = id;
        File.WriteAllText(path, a.ToJsonString(Indented) + "\n");
        return id;
    }

    /// <summary>The km.id kept in the profile's about.json, if there is one.</summary>
    public static string? IdOf(WrestlerItem item)
    {
        try
        {
            var a = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "about.json")))?.AsObject();
            // An empty id counts as none.
            return a?["id"] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The manifest and file list of this wrestler as a mod: its json, its voice, and the moves of
    /// its moveset that are in the library, each whole.
    /// </summary>
    public static (JsonObject Manifest, List<(string Entry, string File)> Files) Mod(
        WrestlerItem item, string id, string author, string version, ToolHome? home = null)
    {
        // Entry paths use "/" whatever the platform, and are built from SafeName of the display
        // name.
        string prefix = "wrestlers/" + ModExport.SafeName(item.Name);
        var manifest = new JsonObject
        {
            ["name"] = item.Name,
            ["id"] = id,
            ["category"] = "Wrestlers",
            ["author"] = author,
            ["version"] = version,
            ["description"] = "",
            ["new"] = new JsonObject { ["wrestlers"] = new JsonArray(prefix) }
        };
        var files = new List<(string, string)> { ($"{prefix}/wrestler.json", item.JsonPath) };
        string voice = Path.Combine(item.Folder, "voice");
        if (Directory.Exists(voice))
            foreach (string f in Directory.GetFiles(voice).Order())
                files.Add(($"{prefix}/voice/{Path.GetFileName(f)}", f));
        // Without home, only the json and the voice files go in.
        if (home != null)
        {
            // Each move of the moveset there in the library goes along, whole, in moves/.
            var needed = MovesetNames(item);
            var moves = new JsonArray();
            foreach (var work in WorkLibrary.List(home))
                if (needed.Contains(MoveName(work)))
                {
                    files.AddRange(ModExport.MoveFiles(work));
                    moves.Add("moves/" + ModExport.SafeName(work.Name));
                }
            // "moves" is left out of the manifest when no moveset move is in the library.
            if (moves.Count > 0)
                ((JsonObject)manifest["new"]!)["moves"] = moves;
        }
        return (manifest, files);
    }

    /// <summary>
    /// The moveset names a profile's JSON files use (specialty, strong and weak moves): standard
    /// moves sit in a key group of their own and don't count, "none" isn't a move.
    /// </summary>
    public static HashSet<string> MovesetNames(WrestlerItem item)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every wrestler.json under the folder counts, subfolders included.
        foreach (string path in Directory.EnumerateFiles(item.Folder, "wrestler.json", SearchOption.AllDirectories))
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(path))?["moveset"] is not JsonObject moveset)
                    continue;
                foreach (var (_, entry) in moveset)
                {
                    // An entry is either an object with "move" or a plain value.
                    string n = (entry is JsonObject o ? o["move"]?.ToString() : entry?.ToString())?.Trim() ?? "";
                    if (n.Length > 0 && !n.Equals("none", StringComparison.OrdinalIgnoreCase)
                        && !n.StartsWith("game move ", StringComparison.OrdinalIgnoreCase)   // the game's, not ours
                        && !StandardMoves.IsKey(n)) names.Add(n);
                }
            }
            catch { /* Not parseable: left out rather than crashing. */ }
        }
        return names;
    }

    /// <summary>A move renamed in the library: every profile that has it follows.</summary>
    public static void MoveRenamed(ToolHome home, string oldName, string newName)
    {
        oldName = oldName.Trim();
        newName = newName.Trim();
        // An ordinally equal name is a no-op, but a change of case alone still goes through.
        if (oldName.Length == 0 || newName.Length == 0 || oldName.Equals(newName, StringComparison.Ordinal))
            return;
        foreach (var item in List(home))
            foreach (string path in Directory.EnumerateFiles(item.Folder, "wrestler.json", SearchOption.AllDirectories))
            {
                JsonObject? json;
                try { json = JsonNode.Parse(File.ReadAllText(path))?.AsObject(); }
                catch { continue; }
                if (json?["moveset"] is not JsonObject moveset)
                    continue;
                bool changed = false;
                // The entries are copied to a list first, because moveset[key] is replaced inside
                // the loop and that would break enumerating the object itself.
                foreach (var (key, entry) in moveset.ToList())
                {
                    // Object entries change their "move"; plain entries are replaced in the
                    // moveset.
                    if (entry is JsonObject o && o["move"] is JsonNode m && IsName(m, oldName))
                    { o["move"] = newName; changed = true; }
                    else if (IsName(entry, oldName))
                    { moveset[key] = newName; changed = true; }
                }
                if (changed)
                {
                    // This uses the same write-then-move as Save, so a failed write keeps the old
                    // file.
                    File.WriteAllText(path + ".new", json!.ToJsonString(Indented) + "\n");
                    File.Move(path + ".new", path, true);
                }
            }
    }

    /// <summary>
    /// Moves renamed in one wrestler.json: each moveset entry map gives a new name takes it;
    /// true if anything changed.
    /// </summary>
    public static bool RenameMoves(JsonObject json, Func<string, string?> map)
    {
        if (json["moveset"] is not JsonObject moveset)
            return false;
        bool changed = false;
        // The entries are copied first for the same reason as in MoveRenamed: entries are replaced
        // while looping.
        foreach (var (key, entry) in moveset.ToList())
        {
            // An object's move must be a plain value. When map gives null, the entry stays as it
            // is.
            if (entry is JsonObject o && o["move"] is JsonValue m
                && map(m.ToString().Trim()) is { } was)
            { o["move"] = was; changed = true; continue; }
            if (entry is JsonValue v && map(v.ToString().Trim()) is { } ns)
            { moveset[key] = ns; changed = true; }
        }
        return changed;
    }

    /// <summary>
    /// What a wrestler's moveset hands the imported set, for ApplyMoves. A name the library uses
    /// ("X" or module.json's "M/X") follows it; a name the mod goes away from is back to the base
    /// game's ("ModName X" in names). fromIt: this profile makes itself from that mod, so its
    /// leftovers from it revert; unpacked its un-prefixed names hit the import's own files
    /// instead, so from it only prefixed names count.
    /// </summary>
    public static Func<string, string?> TakenMoves(string modId,
        IReadOnlyDictionary<string, string> names, bool fromIt)
        => value =>
        {
            int slash = value.IndexOf('/');
            // "M/X" counts only when M is this mod's id, and X is then looked up case-blind in
            // names. With modId "km", "km/Suplex" and names mapping "Suplex" to "ModName Suplex",
            // the result is "ModName Suplex". A miss gives a default pair whose Value is null, so
            // the pattern fails.
            if (slash > 0 && value[..slash].Equals(modId, StringComparison.OrdinalIgnoreCase)
                && names.FirstOrDefault(n => n.Key.Equals(value[(slash + 1)..], StringComparison.OrdinalIgnoreCase)).Value is { } named)
                return named;
            // Un-prefixed names are mapped only for a profile made from this mod. A value that
            // maps to itself gives null, so RenameMoves reports no change and the file isn't
            // rewritten.
            return fromIt
                && names.FirstOrDefault(n => n.Key.Equals(value, StringComparison.OrdinalIgnoreCase)).Value is { } v
                && !v.Equals(value, StringComparison.Ordinal) ? v : null;
        };

    /// <summary>
    /// Reverts a mod's moves in the profiles: each of a wrestler's moveset entries that's a move
    /// the library has (or "M/X"'s own X from the library) follows the library to what it does now
    /// (TakenMoves): the id matches the mod a profile is from, older imports and
    /// older-format profiles do too since they'll be taken the same way they came in.
    /// </summary>
    public static void MovesTaken(ToolHome home, string modId,
                                  IReadOnlyDictionary<string, string> names)
    {
        foreach (var item in List(home))
        {
            bool fromIt = false;
            try
            {
                // A missing or unreadable about.json, or one without from.id, counts as not from
                // this mod.
                string? id = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "about.json")))
                                 ?["from"]?["id"]?.ToString();
                fromIt = id != null && id.Equals(modId, StringComparison.OrdinalIgnoreCase);
            }
            catch { /* no notes: treat as not from it */ }
            var map = TakenMoves(modId, names, fromIt);
            foreach (string path in Directory.EnumerateFiles(item.Folder, "wrestler.json",
                                                             SearchOption.AllDirectories))
            {
                JsonObject? json;
                try { json = JsonNode.Parse(File.ReadAllText(path))?.AsObject(); }
                catch { continue; }
                if (json != null && RenameMoves(json, map))
                {
                    File.WriteAllText(path + ".new", json.ToJsonString(Indented) + "\n");
                    File.Move(path + ".new", path, true);
                }
            }
        }
    }

    /// <summary>One work's move.json name; falls back to the work's name.</summary>
    public static string MoveName(WorkItem work)
    {
        try
        {
            var move = JsonNode.Parse(File.ReadAllText(Path.Combine(work.MoveFolder, "move.json")));
            string? name = move?["name"]?.ToString();
            // A missing or unreadable move.json, or an empty name, falls back to the work's name.
            if (!string.IsNullOrEmpty(name)) return name;
        }
        catch { }
        return work.Name;
    }

    // A plain moveset value that is name, case-blind.
    private static bool IsName(JsonNode? value, string name)
        => value is JsonValue && value.ToString().Trim().Equals(name, StringComparison.OrdinalIgnoreCase);
}
