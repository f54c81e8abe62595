/*
 * Manages the mods unpacked under the tool's downloaded folder. It reads each folder's mod.json
 * into a DownloadedMod and stages a zip in a hidden ".opening" folder so it can be checked. On
 * import it moves that folder into place and makes the move cards, wrestlers, arenas and themes
 * the mod describes. Library items made from a mod point back to it through a "from" object (id
 * and version) in their about.json or animation.json, which is how Remove and the changed-check
 * find them. A ".moves-made.txt" record lists the mod folders whose moves are already cards, and
 * Open must run before Import or Discard.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

// The downloaded mods: one folder each under the tool's "downloaded" folder,
// each described by its mod.json, and what importing one makes in the library.

public static class DownloadLibrary
{
    /// <summary>
    /// Lists the subfolders of home.Downloaded, skipping hidden ones and any whose mod.json Read
    /// rejects, sorted by Title ignoring case. Most methods here call it afresh, so every call
    /// rereads every mod.json on disk.
    /// </summary>
    public static List<DownloadedMod> List(ToolHome home)
    {
        var result = new List<DownloadedMod>();
        // With no downloaded folder yet, the result is an empty list, not an exception from
        // GetDirectories.
        if (!Directory.Exists(home.Downloaded))
            return result;
        foreach (string dir in Directory.GetDirectories(home.Downloaded))
        {
            if (Path.GetFileName(dir).StartsWith('.'))
                continue;                        // the .opening folder and the like
            DownloadedMod mod = Read(dir);
            if (mod != null)
                result.Add(mod);
        }
        result.Sort((a, b) => string.Compare(
            a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase));
        return result;
    }

    // Each mod's id → who it's by (mod.json's "author"; mods that don't say are left out).
    public static Dictionary<string, string> Authors(ToolHome home)
    {
        // Ids compare ignoring case. TryAdd keeps the first author met, so with two copies of one
        // id, the copy whose title sorts first in List gives the author.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DownloadedMod mod in List(home))
            if (mod.Author.Length > 0)
                result.TryAdd(mod.Id, mod.Author);
        return result;
    }

    // The installed mod with that id, highest version first.
    public static DownloadedMod FindById(ToolHome home, string id)
        => List(home)
           .Where(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
           .OrderByDescending(m => m.Version, StringComparer.OrdinalIgnoreCase)
           .FirstOrDefault();

    // The folder's mod.json, or null where it can't be read.
    public static DownloadedMod Read(string dir)
    {
        try
        {
            // A missing mod.json or bad JSON throws, and so does a root that isn't an object,
            // since AsObject does. The catch at the end turns each of these into null.
            JsonObject json = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "mod.json")))?.AsObject();
            // A string value comes back as is, and a number or bool as its JSON text (e.g.
            // "version": 2 gives "2"). A missing key, null, object or array gives "". It reads
            // json, so it is only called after the null check below.
            string Text(string key) => json[key] is JsonValue value
                ? (value.TryGetValue(out string text) ? text : value.ToJsonString()) : "";
            // A mod.json holding just null parses to a null node, which also makes the folder no
            // mod.
            if (json == null)
                return null;
            // "replace": the wrestlers this mod replaces, place → folder;
            // "new": the wrestlers it adds, by their folder.
            var wrestlers = new List<string>();
            // Maps each wrestler folder to the place key it replaces. TryAdd keeps the first place
            // when one folder is named twice, while the list itself is de-duplicated later with
            // Distinct.
            var places = new Dictionary<string, string>();
            // Indexing a node that isn't an object by key throws, so a "replace" or "new" that is
            // an array or string makes the whole mod.json unreadable.
            if (json["replace"]?["wrestlers"] is JsonObject replaced)
                foreach (var (place, node) in replaced)
                {
                    // ToString gives a string value's text unquoted. A null or empty value is
                    // passed over, so it neither lists a wrestler nor takes a place.
                    string match = node?.ToString();
                    if (match?.Length > 0)
                    {
                        wrestlers.Add(match);
                        places.TryAdd(match, place);
                    }
                }
            // Null entries become "" and are dropped along with empty strings.
            if (json["new"]?["wrestlers"] is JsonArray added)
                foreach (string match in added.Select(n => n?.ToString() ?? "").Where(s => s.Length > 0))
                {
                    wrestlers.Add(match);
                    // A null place marks a wrestler that is added rather than replacing one.
                    // MakeWrestler later passes Places.GetValueOrDefault(folder), so added
                    // wrestlers get null.
                    places.TryAdd(match, null);
                }
            // "new": the move folders this mod brings.
            List<string> made = json["new"]?["moves"] is JsonArray moves
                ? moves.Select(n => n?.ToString() ?? "").Where(s => s.Length > 0).ToList()
                : new List<string>();
            // The arenas, the same way the wrestlers are.
            var arenas = new List<string>();
            // Same shape as places. MakeArena turns the place text into a number through
            // ArenaMod.PlaceOf.
            var arenaPlaces = new Dictionary<string, string>();
            if (json["replace"]?["arenas"] is JsonObject replacedArenas)
                foreach (var (place, node) in replacedArenas)
                {
                    string folder = node?.ToString();
                    if (folder?.Length > 0)
                    {
                        arenas.Add(folder);
                        arenaPlaces.TryAdd(folder, place);
                    }
                }
            if (json["new"]?["arenas"] is JsonArray newArenas)
                foreach (string folder in newArenas.Select(n => n?.ToString() ?? "").Where(s => s.Length > 0))
                {
                    arenas.Add(folder);
                    arenaPlaces.TryAdd(folder, null);
                }
            // Name falls back to the folder's name. Id falls back to IdPart of that name and is
            // lowercased invariantly, so ids read here agree with the case-insensitive id checks
            // elsewhere. Version and Author may stay "".
            string name = Text("name");
            string id = Text("id");
            // Each Has flag is true only when its key holds an object. A string or array under
            // "menus", for instance, counts as no menus.
            return new DownloadedMod
            {
                Folder = dir,
                Name = name.Length > 0 ? name : Path.GetFileName(dir),
                Id = (id.Length > 0 ? id : WorkLibrary.IdPart(Path.GetFileName(dir))).ToLowerInvariant(),
                Version = Text("version"),
                Author = Text("author"),
                Wrestlers = wrestlers.Distinct().ToList(),
                Places = places,
                Moves = made,
                Arenas = arenas.Distinct().ToList(),
                ArenaPlaces = arenaPlaces,
                HasMenus = json["menus"] is JsonObject,
                HasVideos = json["videos"] is JsonObject,
                HasMusic = json["music"] is JsonObject,
                HasSong = json["music song"] is JsonObject,
            };
        }
        catch { return null; }              // not a mod: left out of the list
    }

    // ---- Open a zip: stage it, read it, check it ----------------------------

    static readonly JsonSerializerOptions Indented = new()
        { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // Unpacked into ".opening" first; nothing is imported until Import.
    public static (ImportPackage Package, string Refused) Open(ToolHome home, string zip)
    {
        // The staging folder is a fixed path, and any earlier staging is deleted first. Only one
        // zip can be open at a time: opening another throws away the first one's unimported files.
        string staged = Path.Combine(home.Downloaded, ".opening");
        try
        {
            if (Directory.Exists(staged))
                Directory.Delete(staged, true);
            Directory.CreateDirectory(staged);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                // The shallowest mod.json decides where the mod starts inside the zip.
                string base0 = archive.Entries
                    .Where(e => Path.GetFileName(e.FullName).Equals("mod.json", StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.FullName[..^"mod.json".Length])
                    .OrderBy(p => p.Count(c => c == '/'))
                    .FirstOrDefault();
                // base0 is the part of the path before the shallowest mod.json. For example,
                // entries "pack/mymod/mod.json" and "pack/mymod/extra/mod.json" give
                // "pack/mymod/", and a top-level mod.json gives "". Equal depths go to the first
                // in archive order, because OrderBy is stable.
                if (base0 == null)
                    return (null, "There's no mod.json in it: it isn't a mod.");
                // The trailing separator stops a sibling such as ".opening2" from passing the
                // prefix test below.
                string staged1 = Path.GetFullPath(staged) + Path.DirectorySeparatorChar;
                // Only entries under base0 are extracted, with the prefix cut off. Names ending in
                // "/" are folder entries and are skipped, since folders come from the file paths
                // instead.
                foreach (ZipArchiveEntry entry in archive.Entries)
                    if (entry.FullName.StartsWith(base0, StringComparison.Ordinal)
                        && !entry.FullName.EndsWith('/'))
                    {
                        string target = Path.GetFullPath(Path.Combine(staged, entry.FullName[base0.Length..]));
                        // A target that resolves outside staging, for example through "../x", is
                        // skipped quietly instead of failing the open.
                        if (target.StartsWith(staged1, StringComparison.OrdinalIgnoreCase))     // nothing ".." can do
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // Overwrite is on, so when two entries share a name, the later one in
                            // the archive is the file kept.
                            entry.ExtractToFile(target, true);
                        }
                    }
            }
            // The mod.json found at base0 now sits at the staging root, so it is read like an
            // installed mod.
            DownloadedMod mod = Read(staged);
            if (mod == null)
                return (null, "Its mod.json can't be read.");
            // The highest-version installed copy with this id, if any. Import uses it to decide
            // whether replacing removes anything.
            DownloadedMod existing = FindById(home, mod.Id);
            // What was changed since an installed copy of the same mod was imported.
            List<string> changed = List(home)
                .Where(m => m.Id.Equals(mod.Id, StringComparison.OrdinalIgnoreCase))
                .SelectMany(m => ChangedOf(home, m))
                .Distinct().ToList();
            // Changed names the items made by any installed copy with this id that were saved over
            // after they were made. These are the items Import with replace would delete through
            // Remove.
            return (new ImportPackage { Zip = zip, Staged = staged, Mod = mod, Existing = existing,
                                        Changed = changed }, null);
        }
        catch (Exception ex)
        {
            // On failure the partly filled staging folder is left behind; Discard or the next Open
            // clears it.
            return (null, $"It can't be opened: {ex.Message}");
        }
    }

    // The names of what a mod made and has since been saved over.
    static List<string> ChangedOf(ToolHome home, DownloadedMod mod)
    {
        // An item counts as changed when the text of about.json's "created" differs from its
        // "saved". When both are missing they compare equal (null and null), so the item counts as
        // unchanged, and an unreadable about.json is passed over.
        var changed = new List<string>();
        foreach (string dir in FromDirs(home.Roster, mod)
                     .Concat(FromDirs(home.Profiles, mod))
                     .Concat(FromDirs(home.Arenas, mod))
                     .Concat(FromDirs(home.FlyIns, mod))
                     .Concat(FromDirs(home.SoundSets, mod))
                     .Concat(FromDirs(home.MenuThemes, mod))
                     .Concat(FromDirs(home.VideoThemes, mod))
                     .Concat(FromDirs(home.MusicThemes, mod)))
            try
            {
                // The reported name is about.json's "name" when non-empty, else the folder's name.
                JsonObject about = JsonNode.Parse(
                    File.ReadAllText(Path.Combine(dir, "about.json")))?.AsObject();
                if (about?["created"]?.ToString() != about?["saved"]?.ToString())
                    changed.Add(about?["name"]?.ToString() is { Length: > 0 } n
                        ? n : Path.GetFileName(dir));
            }
            catch { }
        // Move cards get the same created-versus-saved test on their animation.json and are
        // reported under the card's name.
        foreach (WorkItem work in FromWork(home, mod))
            try
            {
                JsonObject anim = JsonNode.Parse(
                    File.ReadAllText(Path.Combine(work.Folder, "animation.json")))?.AsObject();
                if (anim?["created"]?.ToString() != anim?["saved"]?.ToString())
                    changed.Add(work.Name);
            }
            catch { }
        // Two folders can carry the same name, so the names are made distinct.
        return changed.Distinct().ToList();
    }

    /// <summary>
    /// Yields the direct subfolders of root whose about.json "from" id and version equal the mod's,
    /// compared exactly with case included. It is lazy: each about.json is read only as enumeration
    /// reaches it, so Remove calls ToList before deleting anything.
    /// </summary>
    internal static IEnumerable<string> FromDirs(string root, DownloadedMod mod)
    {
        if (!Directory.Exists(root))
            yield break;
        foreach (string dir in Directory.GetDirectories(root))
        {
            JsonObject origin = null;
            // An unreadable or missing about.json leaves origin null, and its id is then null,
            // which never equals the mod's non-null Id.
            try { origin = JsonNode.Parse(
                  File.ReadAllText(Path.Combine(dir, "about.json")))?["from"] as JsonObject; }
            catch { }
            if (origin?["id"]?.ToString() == mod.Id
                && origin?["version"]?.ToString() == mod.Version)
                yield return dir;
        }
    }

    /// <summary>
    /// Same origin test as FromDirs, applied to every work card's animation.json.
    /// </summary>
    static IEnumerable<WorkItem> FromWork(ToolHome home, DownloadedMod mod)
    {
        foreach (WorkItem work in WorkLibrary.List(home))
        {
            JsonObject origin = null;
            try { origin = JsonNode.Parse(
                  File.ReadAllText(Path.Combine(work.Folder, "animation.json")))?["from"] as JsonObject; }
            catch { }
            if (origin?["id"]?.ToString() == mod.Id
                && origin?["version"]?.ToString() == mod.Version)
                yield return work;
        }
    }

    // The mod folders whose moves have already been made into work cards.

    static string MovesMadePath(ToolHome home) => Path.Combine(home.Downloaded, ".moves-made.txt");

    /// <summary>
    /// Lines are trimmed and blank ones dropped. A missing or unreadable file gives an empty list,
    /// which makes MakeOldMoves and Moves treat every mod as not done.
    /// </summary>
    static List<string> MovesMade(ToolHome home)
    {
        try
        {
            return File.Exists(MovesMadePath(home))
                ? File.ReadAllLines(MovesMadePath(home)).Select(l => l.Trim())
                      .Where(l => l.Length > 0).ToList()
                : new List<string>();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Names are de-duplicated ignoring case. When the list is empty and no record exists, nothing
    /// is written, so an empty file is never created from nothing.
    /// </summary>
    static void SetMovesMade(ToolHome home, IEnumerable<string> folders)
    {
        var list = folders.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0 && !File.Exists(MovesMadePath(home)))
            return;
        Directory.CreateDirectory(home.Downloaded);
        // Writing to a ".new" file and then moving it over the record leaves the old record whole
        // if the write fails partway.
        File.WriteAllLines(MovesMadePath(home) + ".new", list);
        File.Move(MovesMadePath(home) + ".new", MovesMadePath(home), true);
    }

    // One mod's moves made into work cards: label → the work name it was made under.
    static Dictionary<string, string> MakeMoves(ToolHome home, DownloadedMod mod)
    {
        // Turns each move folder the mod names into a work card. The label comes from move.json's
        // "name" (trimmed), else the folder's name. Folders outside the mod, or with an unreadable
        // move.json, are skipped. The returned label-to-card-name map lets wrestlers' move
        // references be renamed to the cards.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        JsonObject from = mod.FromJson();
        foreach (string move in mod.Moves)
        {
            string dir = Inside(mod, move);
            if (dir == null)
                continue;                        // not within the mod: skipped
            string label;
            try
            {
                string said = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "move.json")))?["name"]
                    ?.ToString();
                label = said is { Length: > 0 } ? said.Trim() : Path.GetFileName(dir);
            }
            catch { continue; }                  // not a move folder: skipped
            // The first folder with a given label makes the card; later folders with the same
            // label (ignoring case) make none.
            if (map.ContainsKey(label))
                continue;                        // said twice: the one label, one card
            // FreeName gives a card name not yet taken. The card's id is the mod id, a dot, and
            // IdPart of the move folder's name.
            string name = WorkLibrary.FreeName(home, label);
            WorkLibrary.CreateImported(home, dir, name, from, mod.Author,
                                       mod.Id + "." + WorkLibrary.IdPart(Path.GetFileName(dir)));
            map[label] = name;
        }
        return map;
    }

    // Makes the moves of mods imported before moves were made at import time.
    public static void MakeOldMoves(ToolHome home)
    {
        // Mods are skipped by folder name, not id, so two copies with one id are tracked apart.
        // The catch wraps the whole loop: one failing mod stops the mods after it as well, and the
        // failing one is not recorded.
        try
        {
            List<string> done = MovesMade(home);
            foreach (DownloadedMod mod in List(home))
            {
                if (done.Contains(Path.GetFileName(mod.Folder), StringComparer.OrdinalIgnoreCase))
                    continue;
                // A mod is recorded even when it makes no cards, so it is not tried again at the
                // next start.
                Dictionary<string, string> map = MakeMoves(home, mod);
                if (map.Count > 0)
                    WrestlerLibrary.MovesTaken(home, mod.Id, map);
                MarkMovesMade(home, mod);
            }
        }
        catch { }     // an old mod that won't apply never stops startup
    }

    /// <summary>
    /// Rereads the whole record, appends one folder name and rewrites it; SetMovesMade drops the
    /// duplicates.
    /// </summary>
    static void MarkMovesMade(ToolHome home, DownloadedMod mod)
        => SetMovesMade(home, MovesMade(home).Append(Path.GetFileName(mod.Folder)));

    // "downloaded · <from>" with " · by <author>" where there's an author; null without a source.
    public static string Tag(string from, string author)
        => from == null ? null
           : "downloaded · " + from + (author is { Length: > 0 } ? " · by " + author : "");

    // Throws away a staged zip that wasn't imported.
    public static void Discard(ImportPackage package)
    {
        // A null package or a staging folder already gone does nothing, and errors while deleting
        // are swallowed.
        try
        {
            if (package != null && Directory.Exists(package.Staged)) Directory.Delete(package.Staged, true);
        }
        catch { }
    }

    /// <summary>
    /// Needs a package from Open whose staged folder still exists. With replace, every installed
    /// copy sharing the existing copy's id is removed, not just Existing. Errors after the move
    /// propagate and leave the new mod folder in downloaded.
    /// </summary>
    public static DownloadedMod Import(ToolHome home, ImportPackage package, bool replace)
    {
        if (replace && package.Existing != null)
            foreach (DownloadedMod old in List(home)
                .Where(m => m.Id.Equals(package.Existing.Id, StringComparison.OrdinalIgnoreCase)))
                Remove(home, old);
        // The folder is named after the mod; a name taken already gets " 2" and so on.
        string clean  = ModExport.SafeName(package.Mod.Title);
        // The mod's title made safe as a folder name.
        string target = Path.Combine(home.Downloaded, clean);
        // For example, if "Ring Pack" exists the mod goes to "Ring Pack 2", and if that exists
        // too, to "Ring Pack 3".
        for (int n = 2; Directory.Exists(target); n++)
            target = Path.Combine(home.Downloaded, $"{clean} {n}");
        // This moves the staging folder away, so the same package can't be imported twice and
        // Discard on it afterwards does nothing.
        Directory.Move(package.Staged, target);
        // Reading back sets Folder to the final location, which Inside needs to resolve every
        // folder mod.json names.
        DownloadedMod mod = Read(target)
            ?? throw new InvalidOperationException("The imported mod couldn't be read back.");
        // Moves come first so their label-to-card map is ready for renaming move references in
        // each wrestler below.
        Dictionary<string, string> taken = MakeMoves(home, mod);
        foreach (string folder in mod.Wrestlers)
            MakeWrestler(home, mod, folder, taken);
        foreach (string folder in mod.Arenas)
            MakeArena(home, mod, folder);
        if (mod.HasMenus)
            MenuThemeLibrary.CreateImported(home, mod);
        if (mod.HasVideos)
            VideoThemeLibrary.CreateImported(home, mod);
        if (mod.HasMusic)
            MusicThemeLibrary.CreateImported(home, null, mod);
        if (mod.HasSong)
            MusicFileLibrary.ImportSong(home, null, mod);
        // Recorded so that MakeOldMoves and Moves skip this mod.
        MarkMovesMade(home, mod);   // its moves are made already
        return mod;
    }

    // Takes away everything the mod brought: its themes, music, wrestlers with
    // their models and pictures, profiles, arenas, fly-ins, sound sets and move cards.
    public static void Remove(ToolHome home, DownloadedMod mod)
    {
        // Order: themes, music, wrestlers with their models and pictures, profiles, arenas,
        // fly-ins, sound sets, move cards, then the mod folder and its record. Each FromDirs
        // result is listed fully before deleting. Nothing is caught, so a failure partway leaves
        // the rest, the mod folder and the record in place.
        foreach (string dir in FromDirs(home.MenuThemes, mod).ToList())
            Directory.Delete(dir, true);
        foreach (string dir in FromDirs(home.VideoThemes, mod).ToList())
            VideoThemeLibrary.DeleteImported(home, dir);
        foreach (string dir in FromDirs(home.MusicThemes, mod).ToList())
            Directory.Delete(dir, true);
        // Songs are only looked for when the mod has music or a song.
        if (mod.HasMusic || mod.HasSong)
            MusicFileLibrary.RemoveBrought(home, mod);   // songs it brought in
        foreach (string dir in FromDirs(home.Roster, mod).ToList())
        {
            // Models and pictures are looked up by the keys each attire holds, and keys that find
            // nothing are passed over.
            RosterWrestler saved = RosterLibrary.Read(home, dir);
            if (saved != null)
                foreach (AttireParts attire in saved.Attires)    // its own models and pictures
                {
                    ModelItem model = ModelLibrary.Find(home, attire.Model);
                    if (model != null)
                        ModelLibrary.Delete(model);
                    foreach (string pick in new[] { attire.Render, attire.Icon, attire.Logo })
                    {
                        PictureItem picture = PictureLibrary.Find(home, pick);
                        if (picture != null)
                            PictureLibrary.Delete(picture);
                    }
                }
            // The roster folder itself goes after its models and pictures.
            Directory.Delete(dir, true);
        }
        foreach (string dir in FromDirs(home.Profiles, mod).ToList())
            Directory.Delete(dir, true);
        foreach (string dir in FromDirs(home.Arenas, mod).ToList())
        {
            // A readable arena is removed through the libraries, along with its model (unless
            // standard) and its three pictures. An arena that can't be read has its folder deleted
            // directly.
            ArenaItem arena = ArenaLibrary.Read(dir);
            if (arena != null)
            {
                ArenaLibrary.Delete(arena);
                ArenaModelItem model = arena.ModelItem;
                // A model marked Standard is left in place.
                if (model != null && !model.Standard)
                    ArenaModelLibrary.Delete(home, model);   // the game's standard models stay
                foreach (string pick in new[] { arena.Parts.Picture, arena.Parts.Thumbnail,
                                                arena.Parts.NameStrip })
                {
                    PictureItem picture = PictureLibrary.Find(home, pick);
                    if (picture != null)
                        PictureLibrary.Delete(home, picture);
                }
            }
            else
                Directory.Delete(dir, true);             // one that can't be read
        }
        foreach (string dir in FromDirs(home.FlyIns, mod).ToList())
        {
            // A fly-in or sound-set folder that can't be read is left in place.
            FlyInItem fly = FlyInLibrary.Read(dir);
            if (fly != null)
                FlyInLibrary.Delete(home, fly);
        }
        foreach (string dir in FromDirs(home.SoundSets, mod).ToList())
        {
            SoundSetItem sounds = SoundSetLibrary.Read(dir);
            if (sounds != null)
                SoundSetLibrary.Delete(home, sounds);
        }
        foreach (WorkItem work in FromWork(home, mod).ToList())
            WorkLibrary.Delete(work);                    // the move cards the mod brought
        // The mod folder goes after the library items, so FromDirs and FromWork above still match
        // by the mod's id and version.
        Directory.Delete(mod.Folder, true);
        // The record last, once the mod's folder is gone.
        SetMovesMade(home, MovesMade(home).Where(
            f => !f.Equals(Path.GetFileName(mod.Folder), StringComparison.OrdinalIgnoreCase)));
    }

    // A wrestler a mod brought in: one roster entry per look (attires/1..3, else the
    // wrestler's folder as its one look), with the mod's moves renamed to their cards.
    static void MakeWrestler(ToolHome home, DownloadedMod mod, string folder,
                             IReadOnlyDictionary<string, string> moves)
    {
        // A folder outside the mod, or missing on disk, makes no wrestler.
        string root = Inside(mod, folder);
        if (root == null || !Directory.Exists(root))
            return;
        var looks = new List<string>();
        // Looks are attires/1, 2, 3 in order, stopping at the first missing or empty one. For
        // example, attires/1 and attires/3 without 2 give one look.
        for (int n = 1; n <= 3; n++)
        {
            string attire = Path.Combine(root, "attires", $"{n}");
            if (!Directory.Exists(attire) || !Directory.EnumerateFileSystemEntries(attire).Any())
                break;
            looks.Add(attire);
        }
        if (looks.Count == 0)                        // no attires/ folder: ONE look
            looks.Add(root);
        // look and shown are set in the loop below and read by the local functions OfThe and Look,
        // so each call depends on which look is current.
        JsonObject info = mod.FromJson();
        JsonObject shared = ReadJson(Path.Combine(root, "wrestler.json"));
        var attires = new List<AttireParts>();
        string nickname = null;                            // the mod's own words for the name
        var made = new Dictionary<string, string>();      // what the wrestler says → roster folder
        string look = null, shown = null;

        // A file among names in the look's folder, then the wrestler's; else the
        // attire.json pick for that part.
        (string File, GamePick Pick) OfThe(string part, string[] names)
        {
            // When the look is the wrestler's own folder it is checked once, not twice.
            string[] dirs = look == root ? new[] { look } : new[] { look, root };
            foreach (string dir in dirs)
            {
                // Each folder is searched fully, first for a file with one of the names in order
                // and then for an attire.json pick, before moving on to the wrestler's folder.
                string found = names.Select(name => Path.Combine(dir, name)).FirstOrDefault(File.Exists);
                if (found != null)
                    return (found, null);
                GamePick pick = GamePick.FromJson(ReadJson(Path.Combine(dir, "attire.json"))?[part]);
                if (pick != null)
                    return (null, pick);
            }
            return (null, null);
        }

        // The attire.json part is the file name without ".png", e.g. "render.png" gives "render".
        // A file found is added as a picture titled with shown, a pick gives its key, and neither
        // gives null.
        string Look(PictureKind kind, string name)
        {
            (string found, GamePick pick) = OfThe(name[..^4], new[] { name });
            if (found == null)
                return pick?.Key;
            return PictureLibrary.Add(home, kind, found, shown + " " + PictureLibrary.Words(kind)).Key;
        }

        for (int n = 0; n < looks.Count; n++)
        {
            look = looks[n];
            // A fresh deep copy per look keeps one look's overrides out of the next.
            JsonObject words = shared?.DeepClone()?.AsObject() ?? new JsonObject();
            // A look's own words override the wrestler's.
            if (look != root)
            {
                // Overrides are top-level only: a look's "profile" replaces the whole shared
                // "profile" object, not single fields in it.
                JsonObject own = ReadJson(Path.Combine(look, "wrestler.json"));
                if (own != null)
                    foreach (var (key, value) in own)
                        words[key] = value?.DeepClone();
            }
            string isLook = null;
            // Move names the wrestler uses are renamed to the card names in the map MakeMoves
            // returned.
            WrestlerLibrary.RenameMoves(words, WrestlerLibrary.TakenMoves(mod.Id, moves, true));
            // With no words at all, no roster wrestler is made, and the attire's wrestler key
            // stays null.
            if (words.Count > 0)
            {
                // Looks with identical JSON text share one wrestler; for example, three attires
                // without their own wrestler.json all use the same one.
                string text = words.ToJsonString();
                // Looks that say the same thing share one wrestler.
                if (!made.TryGetValue(text, out isLook))
                {
                    // The look's own voice folder is preferred over the wrestler's.
                    string said = Directory.Exists(Path.Combine(look, "voice"))
                        ? Path.Combine(look, "voice") : Path.Combine(root, "voice");
                    isLook = WrestlerLibrary.CreateImported(home, words, said, info).FolderName;
                    made[text] = isLook;
                }
                // The roster name comes from the first look with words: the profile's "full name",
                // else its "name". If neither is set it stays null and the folder's name is used
                // below.
                if (nickname == null)
                {
                    string said = words["profile"]?["full name"]?.ToString();
                    nickname = said is { Length: > 0 } ? said : words["profile"]?["name"]?.ToString();
                }
            }
            // For example, root folder "Big Jim" on its second look gives "Big Jim 2". This is the
            // title new models and pictures get.
            shown = $"{Path.GetFileName(root)} {n + 1}";
            string render = null;
            (string file, GamePick wearing) = OfThe("model",
                ModelLibrary.Extensions.Select(e => "model" + e).ToArray());
            if (file != null)
                render = ModelLibrary.Add(home, file, shown).FolderName;
            else
                render = wearing?.Key;
            attires.Add(new AttireParts(
                isLook, render,
                Look(PictureKind.Render, "render.png"),
                Look(PictureKind.Icon, "icon.png"),
                Look(PictureKind.Logo, "logo.png")));
        }
        // One roster entry holds every look. Its id is the mod id, a dot, and IdPart of the
        // wrestler folder's name, and its place is looked up by the folder text as mod.json gives
        // it, so added wrestlers get null.
        RosterLibrary.CreateImported(home, nickname ?? Path.GetFileName(root), attires, info,
                                     mod.Author,
                                     mod.Id + "." + WorkLibrary.IdPart(Path.GetFileName(root)),
                                     mod.Places.GetValueOrDefault(folder));
    }

    // What an arena is: its name, the game venue it's made from (or -1), and the
    // names its own fly-in and sound set would get (null where it brings none).
    public static (string Title, int MadeFrom, string FlyIn, string Sounds)
        ArenaFacts(DownloadedMod mod, string folder)
    {
        // A folder outside the mod still gets a title, but no venue, fly-in or sounds.
        string root = Inside(mod, folder);
        if (root == null)
            return (ArenaMod.NameIn(mod.Folder, folder), -1, null, null);
        JsonObject json = ReadJson(Path.Combine(root, "arena.json"));
        string title = ArenaMod.NameIn(mod.Folder, folder);
        // Venue order: a game venue named under "from the game", then a standard arena's model
        // venue, then the facts of the arena's own model.arena, else -1.
        int fromGame = FromTheGame(json, "model");
        if (fromGame < 0)
        {
            string said = FromStandard(json, "model");
            fromGame = said == null ? ArenaModelFacts.Read(Path.Combine(root, "model.arena"), out _)?.Venue ?? -1
                : StandardArenas.Model(said)?.Facts?.Venue ?? -1;
        }
        string flyIn = null, sounds = null;
        // An own fly-in needs an object with no "game" key that parses as a FlyInPath. Its name is
        // "name" trimmed, else the title plus " FLY-IN", e.g. "Steel Dome FLY-IN".
        if (json?["fly-in"] is JsonObject flyInSaid2 && flyInSaid2["game"] == null
            && FlyInPath.FromJson(flyInSaid2, out _) != null)
            flyIn = flyInSaid2["name"] is JsonValue v && v.TryGetValue(out string s) && s.Trim().Length > 0
                ? s.Trim() : title + " FLY-IN";
        // An own sound set needs an object that parses as SoundPieces. A plain string here, which
        // MakeArena reads as a game arena to reuse, gives null.
        if (json?["sounds"] is JsonObject soundsSaid2
            && SoundPieces.FromJson(soundsSaid2, out _) != null)
            sounds = soundsSaid2["name"] is JsonValue v2 && v2.TryGetValue(out string s2) && s2.Trim().Length > 0
                ? s2.Trim() : title + " SOUNDS";
        return (title, fromGame, flyIn, sounds);
    }

    // An arena a mod brought in: from a game venue, a standard arena or its own model.arena.
    static void MakeArena(ToolHome home, DownloadedMod mod, string folder)
    {
        // Returns without making anything when the arena has no model source at all: no game
        // venue, no standard arena and no model.arena file.
        string root = Inside(mod, folder);
        if (root == null)
            return;
        string model = Path.Combine(root, "model.arena");
        JsonObject json = ReadJson(Path.Combine(root, "arena.json"));
        int fromGame  = FromTheGame(json, "model");
        string standard = fromGame < 0 ? FromStandard(json, "model") : null;
        if (fromGame < 0 && standard == null
            && !System.IO.File.Exists(model))
            return;
        JsonObject info = mod.FromJson();
        (string title, int made, string flyIn, string sounds) = ArenaFacts(mod, folder);

        // A game venue's fly-in or sounds, unless it's the venue the arena is made from.
        string Reused(string arena)
        {
            // An unknown arena name gives no key, and so does the venue the arena is made from.
            int venue = GameArenas.Venue(arena);
            return venue < 0 || venue == made ? null : ArenaParts.GameKey(venue);
        }

        string Look(PictureKind kind, string file, string part)
        {
            // Each picture's source, in order: a game venue's part, a standard arena's part, the
            // arena's own file. If none applies, the result is null.
            int partFromGame = FromTheGame(json, part);
            if (partFromGame >= 0)
                return ArenaParts.GameKey(partFromGame);
            string partStandard = FromStandard(json, part);
            if (partStandard != null)
                return StandardArenas.Key(partStandard);
            string picture = Path.Combine(root, file);
            if (!System.IO.File.Exists(picture))
                return null;
            return PictureLibrary.Add(home, kind, picture, title + " " + PictureLibrary.Words(kind)).Key;
        }

        string flyInKey = null, soundsKey = null;
        // A fly-in object with a string "game" reuses that arena's fly-in. Otherwise, when
        // ArenaFacts found an own fly-in, a new one is made under a free name.
        if (json?["fly-in"] is JsonObject flyInSaid)
        {
            if (flyInSaid["game"] is JsonValue flyInGame && flyInGame.TryGetValue(out string flyInArena))
                flyInKey = Reused(flyInArena);
            else if (flyIn != null)
            {
                FlyInPath flyInPath = FlyInPath.FromJson(flyInSaid, out _);
                if (flyInPath != null)
                    flyInKey = FlyInLibrary.CreateImported(home, FlyInLibrary.FreeName(home, flyIn),
                                                           flyInPath, info, mod.Author).FolderName;
            }
        }
        // "sounds" as a string reuses that game arena's set, and as an object makes a new set
        // under a free name.
        if (json?["sounds"] is JsonValue soundsGame && soundsGame.TryGetValue(out string soundsArena))
            soundsKey = Reused(soundsArena);
        else if (sounds != null)
        {
            SoundPieces pieces = SoundPieces.FromJson(json?["sounds"], out _);
            if (pieces != null)
                soundsKey = SoundSetLibrary.CreateImported(home, SoundSetLibrary.FreeName(home, sounds),
                                                           pieces, info, mod.Author).FolderName;
        }
        ArenaParts parts = new(
            flyInKey, soundsKey,
            Look(PictureKind.StagePicture,   "picture.png",   "picture"),
            Look(PictureKind.StageThumbnail, "thumbnail.png", "thumbnail"),
            Look(PictureKind.StageName,      "name.png",      "name"));
        // Ring is 6 only when ring.sides is exactly 6; any other value, or none, leaves it null.
        parts = parts with { Ring = json?["ring"]?["sides"] is JsonValue sidesSaid
                     && sidesSaid.TryGetValue(out int sides) && sides == 6 ? 6 : null };
        // The venue follows the same order as the model source check: game venue, standard arena,
        // else the arena's model.arena added to the model library.
        string venue = fromGame >= 0 ? ArenaParts.GameKey(fromGame)
            : standard != null ? StandardArenas.Key(standard)
            : ArenaModelLibrary.Add(home, model, title).FolderName;
        string placeSaid = mod.ArenaPlaces.GetValueOrDefault(folder);
        // A replace place unknown to PlaceOf, or an added arena, gives -1 and an empty place name.
        int place = placeSaid != null ? ArenaMod.PlaceOf(placeSaid) : -1;
        ArenaLibrary.CreateImported(home, venue, ArenaLibrary.FreeName(home, title),
                                    parts, info,
                                    mod.Author, place >= 0 ? ArenaMod.PlaceName(place) : "",
                                    mod.Id + "." + WorkLibrary.IdPart(Path.GetFileName(root)));
    }

    // "from the game": the game venue a part is taken from, or -1.
    static int FromTheGame(JsonObject json, string part)
        => json?["from the game"]?[part] is JsonValue v
           && v.TryGetValue(out string said) ? GameArenas.Venue(said) : -1;
    // "from the game": the standard arena a part is taken from, or null.
    static string FromStandard(JsonObject json, string part)
        => json?["from the game"]?[part] is JsonValue v
           && v.TryGetValue(out string said) ? StandardArenas.Named(said): null;

    // A folder mod.json names, on disk; null where it would lie outside the mod's folder.
    static string Inside(DownloadedMod mod, string folder)
    {
        // For example, mod folder "...\downloaded\Pack" with "wrestlers/Jim" gives
        // "...\Pack\wrestlers\Jim". "../Other" resolves to "...\downloaded\Other" and gives null.
        // The mod folder itself, as "." names it, is accepted. Paths compare ignoring case.
        string root = Path.GetFullPath(mod.Folder);
        string path = Path.GetFullPath(Path.Combine(root, folder.Replace('/', Path.DirectorySeparatorChar)));
        // The separator on the prefix stops a sibling such as "Pack 2" from counting as inside
        // "Pack".
        string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return path.Equals(root, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    /// <summary>
    /// A missing file, bad JSON or a root that isn't an object gives null.
    /// </summary>
    static JsonObject ReadJson(string path)
    {
        try { return System.IO.File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() : null; }
        catch { return null; }
    }

    // ---- What a mod uses that isn't in YOUR library -------------------------
    // The moves of mods whose moves haven't been made into cards yet:
    // "<mod id>/<label>", the label, the move's folder and its mod.
    public static List<(string Id, string Label, string Folder, DownloadedMod Mod)>
        Moves(ToolHome home)
    {
        // Only mods not in the moves-made record are listed. Each move gets an id "<mod
        // id>/<card>", where card is move.json's "name" or else the folder's name. Folders outside
        // the mod and unreadable move.json files are skipped.
        var list = new List<(string Id, string Label, string Folder, DownloadedMod Mod)>();
        List<string> made = MovesMade(home);
        foreach (DownloadedMod mod in List(home)
            .Where(m => !made.Contains(Path.GetFileName(m.Folder), StringComparer.OrdinalIgnoreCase)))
            foreach (string move in mod.Moves)
            {
                string folder = Inside(mod, move);
                if (folder == null)
                    continue;
                try
                {
                    string said = JsonNode.Parse(
                        File.ReadAllText(Path.Combine(folder, "move.json")))?["name"]?.ToString();
                    string card = said is { Length: > 0 } ? said : Path.GetFileName(folder);
                    list.Add((mod.Id + "/" + card, card, folder, mod));
                }
                catch { }
            }
        return list;
    }

    // The mods whose moves the values name, by id first, then by label.
    public static List<DownloadedMod> Used(ToolHome home,
        IEnumerable<string> values)
    {
        // Each value is matched against ids first and only then against labels, both ignoring
        // case. The first hit's mod is added once, compared by folder, and values matching nothing
        // are passed over.
        var moves = Moves(home);
        var result = new List<DownloadedMod>();
        foreach (string v in values)
        {
            var ids = moves.Where(m => m.Id.Equals(v, StringComparison.OrdinalIgnoreCase)).ToList();
            if (ids.Count == 0)
                ids = moves.Where(m => m.Label.Equals(v, StringComparison.OrdinalIgnoreCase)).ToList();
            var hit = ids.FirstOrDefault();
            // With no hit, FirstOrDefault gives a default tuple whose Mod is null.
            if (hit.Mod != null && !result.Any(m => m.Folder == hit.Mod.Folder))
                result.Add(hit.Mod);
        }
        return result;
    }

    // Every file of the mod but its top mod.json: relative path and path on disk.
    public static IEnumerable<(string Path, string Disk)> Files(DownloadedMod mod)
        => Directory.EnumerateFiles(mod.Folder, "*", SearchOption.AllDirectories)
           .Where(f => !(Path.GetFileName(f).Equals("mod.json", StringComparison.OrdinalIgnoreCase)
               && Path.GetDirectoryName(f) == mod.Folder))
           .Select(f => (Path.GetRelativePath(mod.Folder, f).Replace('\\', '/'), f));

    // The videos a mod's video list names, by their catalogue names where known.
    public static List<string> VideoMovies(DownloadedMod mod)
    {
        // The file named by mod.json's videos "list" must lie inside the mod and exist. Its
        // "videos" keys become catalogue full names where known, else stay as written, and any
        // read error gives an empty list.
        try
        {
            string share = ModJson(mod)["videos"]?["list"]?.ToString();
            if (share == null || share.Length == 0)
                return new List<string>();
            string root = Inside(mod, share);
            if (root == null || !File.Exists(root))
                return new List<string>();
            return JsonNode.Parse(File.ReadAllText(root))?["videos"] is JsonObject videos
                ? videos.Select(v => VideoCatalogue.Find(v.Key)?.FullName ?? v.Key).ToList()
                : new List<string>();
        }
        catch { return new List<string>(); }
    }

    // One line on a mod's music list: its songs counted, the 3-on-1 fight's song
    // and whether the song box shows. Empty where there's no list.
    public static string MusicLine(DownloadedMod mod)
    {
        try
        {
            // For example, a list with one song and no other keys gives "1 song · 3-on-1 fight:
            // RANDOM · song box: SHOWN".
            string share = ModJson(mod)["music"]?["list"]?.ToString();
            if (share == null || share.Length == 0)
                return "";
            string root = Inside(mod, share);
            if (root == null || !File.Exists(root))
                return "";
            JsonNode json = JsonNode.Parse(File.ReadAllText(root));
            int songs = (json?["songs"] as JsonObject)?.Count ?? 0;
            // The fight song is the game's only when "3-on-1" is exactly "game". The box is HIDDEN
            // only for an explicit false, and a "song box" that isn't a bool makes GetValue throw,
            // so the whole line becomes "".
            return $"{songs} song{(songs == 1 ? "" : "s")} · 3-on-1 fight: "
                   + (json?["3-on-1"]?.ToString() == "game" ? "the game's song" : "RANDOM")
                   + " · song box: " + (json is { } && json["song box"]?.GetValue<bool>() == false
                       ? "HIDDEN" : "SHOWN");
        }
        catch { return ""; }
    }

    // The mod's mod.json, read fresh each time.
    public static JsonObject ModJson(DownloadedMod mod) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(mod.Folder, "mod.json")))?.AsObject() ?? new JsonObject();
}
