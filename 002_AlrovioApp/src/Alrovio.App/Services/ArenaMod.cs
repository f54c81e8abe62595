using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>
/// Mods that add arenas to Choose Stage. A mod says where the arena goes,
/// with its own category and a list of arenas:
///
///     { "new": { "arenas": ["ring"] } }               a new place of its own
///     { "replace": { "arenas": { "casino": "ring" } } } in place of an existing one
///
/// "new" places come after the game's thirteen and the standard ones.
/// </summary>
public static class ArenaMod
{
    public const string Category = "Arenas";

    /// <summary>
    /// The place of a game arena or a standard one, by its name
    /// </summary>
    public static int PlaceOf(string name)
    {
        var place = GameArenas.Venue(name);
        // A game venue wins over a standard arena with the same name.
        return place >= 0 ? place : StandardArenas.Place(name);
    }

    /// <summary>
    /// The name of a place (a game venue's, or a standard arena's)
    /// </summary>
    public static string PlaceName(int place)
        => place < 100 ? GameArenas.Name(place) : StandardArenas.NameOfPlace(place) ?? "place " + place;

    /// <summary>
    /// The place of the first new one (after the game's thirteen and the
    /// standard list)
    /// </summary>
    public static int FirstNewPlace => 13 + StandardArenas.Names().Count;

    /// <summary>
    /// The ring table of a model with six sides: three rope heights, the
    /// apron, the ring side and the outside wall, in the model's own units.
    /// </summary>
    public static JsonObject SixSidedRing() => new()
    {
        ["sides"] = 6,
        ["rope distance"] = 35,
        ["mat height"] = 10.5,
        ["rope heights"] = new JsonArray(24.1, 19.3, 14.5),
        ["slump distance"] = 31,
        ["apron"] = new JsonObject { ["inner"] = 34, ["line"] = 38.5, ["outer"] = 43 },
        ["ring side"] = 41,
        ["outside wall"] = 77
    };

    /// <summary>
    /// The id an arena's mod will keep, saved in its about.json the first time
    /// one is needed, and never changed after
    /// </summary>
    public static string IdFor(ArenaItem item, string author)
    {
        // An id already saved in about.json is returned as it is, so the id never changes once
        // written.
        var kept = IdOf(item.Folder);
        if (kept != null) return kept;
        var by = WorkLibrary.IdPart(author);
        var made = WorkLibrary.IdPart(item.Name) + "-arena";
        // With an author that gives no id part, the id is only the arena part, for example
        // "ring-arena".
        var id = by.Length > 0 ? by + "." + made : made;
        // not the id of another item here
        var taken = Directory.GetParent(item.Folder)!.GetDirectories()
            .Where(dir => dir.FullName != item.Folder)
            .Select(dir => IdOf(dir.FullName))
            .OfType<string>().ToHashSet();
        var unique = id;
        // The count starts at 2, so if "ring-arena" is taken the next tries are "ring-arena-2",
        // then "ring-arena-3", until one is free.
        for (var i = 2; taken.Contains(unique); i++) unique = $"{id}-{i}";
        var about = Path.Combine(item.Folder, "about.json");
        // about.json has to exist already, or ReadAllText throws. Every other key in it is kept
        // when "id" is set.
        var work = JsonNode.Parse(File.ReadAllText(about))?.AsObject() ?? new JsonObject();
        work["id"] = unique;
        File.WriteAllText(about, work.ToJsonString(Indented) + "\n");
        return unique;
    }
    
    public static string? IdOf(ArenaItem item) => IdOf(item.Folder);

    private static string? IdOf(string folder)
    {
        try
        {
            var node = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "about.json")))?.AsObject();
            // Only a non-empty string counts as an id. A missing file, bad JSON or a non-string
            // "id" all give null.
            return (node?["id"] as JsonValue)?.TryGetValue<string>(out var id) == true && id.Length > 0 ? id : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// What keeps this arena from being exactly as it is here: no model or one
    /// that can't be read, a fly-in or sound set that no longer exists, lights
    /// that don't fit, picture pieces that are gone or can't be read, and
    /// (making it as a new place) no pictures for Choose Stage.
    /// </summary>
    public static List<string> Problems(ToolHome home, ArenaItem item, bool asNew)
    {
        var problems = new List<string>();
        // Without a model, or with one that can't be read, nothing else can be checked, so that
        // single problem is returned.
        if (!item.HasModel)
        {
            problems.Add("It has no model, so the game would leave it out: pick one on the Arena tab.");
            return problems;
        }
        if (!item.IsGameModel && item.Model == null)
        {
            problems.Add("Its model can't be read (" + item.ModelProblem + "): the game would leave it out.");
            return problems;
        }
        if (item.Parts.FlyIn is { } fly && ArenaParts.GameVenue(fly) < 0
            && FlyInLibrary.Find(home, fly) is not { Camera: not null })
            problems.Add("Its fly-in isn't in Fly-ins any more: it would fly in as " + item.MadeFrom + " does.");
        if (item.Parts.Sounds is { } sounds && ArenaParts.GameVenue(sounds) < 0
            && SoundSetLibrary.Find(home, sounds) is not { Pieces: not null })
            problems.Add("Its sound set isn't in Sounds any more: it would sound as " + item.MadeFrom + " does.");
        if (item.IsGameModel)
        {
            // the original lights go with the model from the game
            if (ArenaLibrary.ReadLights(item).Item1 != null)
                problems.Add("Its own lights don't go with " + item.MadeFrom + "'s model from the game: the original lights are used.");
            return PictureProblems(home, item, asNew, problems);
        }
        try
        {
            var model = File.ReadAllBytes(item.ModelPath);
            var lights = ArenaLibrary.ReadLights(item).Item1 ?? ArenaLightsFile.ReadModel(model);
            // The set count comes from the lights when there are any, and from the game's default
            // for the model's venue when there are none. With three sets (0 to 2), a crowd using
            // set 3 is reported.
            var gameSets = lights?.Sets.Count ?? ArenaLightsFile.GameSets(item.Model!.Venue);
            // crowd sets past the ones the lights have
            foreach (var (set, people) in ArenaLightsFile.CrowdSets(model).Where(kv => kv.Key >= gameSets).OrderBy(kv => kv.Key))
                problems.Add($"Its lights have no set {set}, which {people} {(people == 1 ? "person" : "people")} in the crowd use: give set {set} lights on the Lights tab.");
        }
        catch (Exception e) { problems.Add("Its model can't be read: " + e.Message); }
        var pictures = ArenaModelLibrary.PicturesOf(item.TexturesPath);
        if (pictures.List) problems.Add("Its pictures.json can't be read: the model's own pictures would be drawn.");
        foreach (var file in pictures.Gone) problems.Add("Its picture " + file + " isn't in the model's folder: the model's own would be drawn there.");
        foreach (var file in pictures.Unreadable) problems.Add("Its picture " + file + " can't be read: the model's own would be drawn there.");
        return PictureProblems(home, item, asNew, problems);
    }

    private static List<string> PictureProblems(ToolHome home, ArenaItem item, bool asNew, List<string> problems)
    {
        foreach (var (kind, picture, what) in new[]
        {
            (PictureKind.StagePicture, item.Parts.Picture, "picture"),
            (PictureKind.StageThumbnail, item.Parts.Thumbnail, "thumbnail"),
            (PictureKind.StageName, item.Parts.NameStrip, "name strip")
        })
        {
            // The branches are exclusive. A library picture that is gone, a standard one missing
            // from the linked game, and a missing picture (reported only for a new place) each
            // give at most one line per kind.
            if (picture != null && ArenaParts.GameVenue(picture) < 0 && !StandardArenas.IsKey(picture)
                && PictureLibrary.Find(home, picture) == null)
                problems.Add("Its Choose Stage " + what + " isn't in Stage pictures any more.");
            // the pictures the standard arenas bring
            else if (StandardArenas.IsKey(picture)
                && StandardArenas.PictureFile(StandardArenas.NameOf(picture)!, kind) == null)
                problems.Add($"Its Choose Stage {what} is the recomp's {picture["standard:".Length..]}'s, which isn't in the linked game.");
            // a new place with a missing picture
            else if (picture == null && asNew)
                problems.Add("It has no Choose Stage " + what +
                    (kind == PictureKind.StageThumbnail ? ": Choose Stage would show a \"?\" tile for it."
                    : $": Choose Stage would show {(kind == PictureKind.StageName ? "no name" : "no picture")} for it."));
        }
        return problems;
    }

    /// <summary>
    /// The mod.json and files of an arena's mod
    /// </summary>
    public static ArenaModFiles Mod(ToolHome home, IReadOnlyList<GameFlyIn> gameFlyIns, ArenaItem item, string id, string author, string version, string? replaces)
    {
        // This is the same check as Problems, but here it throws, because no mod can be made
        // without a model.
        if (!item.IsGameModel && item.Model == null)
            throw new InvalidOperationException(item.HasModel
                ? "Its model can't be read: " + item.ModelProblem
                : "It has no model: pick one on the Arena tab.");
        var venue = item.Venue;
        var place = "arenas/" + ModExport.SafeName(item.Name);
        var mod = new JsonObject
        {
            ["name"] = item.Name,
            ["id"] = id,
            ["category"] = Category,
            ["author"] = item.Author ?? author,
            ["version"] = version,
            ["description"] = ""
        };
        // in place of one of the game's, or on a new place
        if (replaces != null)
            mod["replace"] = new JsonObject
            {
                ["arenas"] = new JsonObject { [replaces] = place }
            };
        else
            mod["new"] = new JsonObject { ["arenas"] = new JsonArray(place) };
        // Each call gets its own scratch folder. The caller disposes the returned files, and on
        // failure they are disposed before the exception is rethrown.
        var folder = Path.Combine(Path.GetTempPath(), "alrovio", "arena " + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var files = new ArenaModFiles { ModJson = mod, Files = new(), Scratch = folder };
        try
        {
            var lights = item.IsGameModel ? null : ArenaLibrary.ReadLights(item).Item1;
            // A standard model with no lights of its own is borrowed by name rather than copied.
            // Once it has lights, it is written into the mod like the tool's own models.
            var gameModel = item.StandardModel != null && lights == null;
            // a model of the tool's own goes in the mod, with its lights written
            // into it; one from the game or a standard one is not copied
            if (!item.IsGameModel && !gameModel)
            {
                if (lights != null)
                {
                    var written = Path.Combine(folder, "model.arena");
                    // The lights go into a copy of the model in the scratch folder, so the model
                    // at ModelPath is left as it is.
                    File.WriteAllBytes(written, ArenaLightsFile.WriteModel(File.ReadAllBytes(item.ModelPath), lights));
                    files.Files.Add((place + "/model.arena", written));
                }
                else files.Files.Add((place + "/model.arena", item.ModelPath));
            }
            if (!item.IsGameModel && !gameModel && Directory.Exists(item.TexturesPath))
                foreach (var file in Directory.EnumerateFiles(item.TexturesPath, "*", SearchOption.AllDirectories))
                    files.Files.Add((place + "/textures/" + Path.GetRelativePath(item.TexturesPath, file).Replace('\\', '/'), file));
            var json = new JsonObject { ["name"] = item.Name };
            // what it takes from the game, by the game's own names
            var borrow = new JsonObject();
            foreach (var (key, what) in new[] { (item.Parts.Model, "model"), (item.Parts.Picture, "picture"),
                (item.Parts.Thumbnail, "thumbnail"), (item.Parts.NameStrip, "name") })
            {
                var game = ArenaParts.GameVenue(key);
                if (game >= 0) borrow[what] = GameArenas.Name(game);
                else if (StandardArenas.NameOf(key) is { } standard && (what != "model" || gameModel))
                    // a standard model only where the model isn't written into the mod
                    borrow[what] = standard;
            }
            if (borrow.Count > 0) json["from the game"] = borrow;
            if (item.Parts.Sides == 6) json["ring"] = SixSidedRing();
            var sounds = SoundSetLibrary.Find(home, item.Parts.Sounds);
            // the game's own wins over a library set that set the same sounds
            if (sounds?.Pieces is { } pieces && ArenaParts.GameVenue(item.Parts.Sounds) < 0)
            {
                var block = pieces.ToJson();
                // Inserting at 0 makes "name" the first key written in the block.
                block.Insert(0, "name", sounds.Name);
                json["sounds"] = block;
            }
            else json["sounds"] = GameArenas.Name(ArenaParts.GameVenue(item.Parts.Sounds) is >= 0 and var selfVenue ? selfVenue : venue);
            // a library fly-in, unless it is the game's own
            var flyIn = FlyInLibrary.Find(home, item.Parts.FlyIn);
            if (flyIn?.Camera is { } camera && ArenaParts.GameVenue(item.Parts.FlyIn) < 0)
            {
                var shot = camera.ToJson();
                // its name first
                shot.Insert(0, "name", flyIn.Name);
                json["fly-in"] = shot;
            }
            else
            {
                // Here the game's fly-in is copied, so the game's fly-ins must be given. A null
                // list, or one without this venue, throws.
                var self = ArenaParts.GameVenue(item.Parts.FlyIn);
                var taken = self >= 0 ? self : venue;
                var watching = gameFlyIns?.FirstOrDefault(g => g.Venue == taken);
                if (watching == null)
                    throw new InvalidOperationException(
                        GameArenas.Name(taken) + "'s fly-in can't be read from the game: link the recomp on Linked games.");
                var shot = watching.Camera.ToJson();
                shot.Insert(0, "game", GameArenas.Name(taken));
                json["fly-in"] = shot;
            }
            var jsonPath = Path.Combine(folder, "arena.json");
            File.WriteAllText(jsonPath, json.ToJsonString(Indented) + "\n");
            files.Files.Add((place + "/arena.json", jsonPath));
            // pictures the tool has
            foreach (var (picture, file) in new[]
            {
                (item.Parts.Picture, "picture.png"),
                (item.Parts.Thumbnail, "thumbnail.png"),
                (item.Parts.NameStrip, "name.png")
            })
            {
                var owned = PictureLibrary.Find(home, picture);
                // Only pictures found in the tool's library are copied. Game and standard pictures
                // reach the mod through "from the game".
                if (owned != null) files.Files.Add((place + "/" + file, owned.File));
            }
            return files;
        }
        catch { files.Dispose(); throw; }
    }

    /// <summary>
    /// The arenas a copy of the mod puts onto Choose Stage, by what its
    /// mod.json says: those in place of the game's, then the new places, in
    /// the order the mod lists them
    /// </summary>
    public static List<PlacedArena> Of(InstalledCopy copy)
    {
        var placed = new List<PlacedArena>();
        try
        {
            // Any read or parse failure ends the list where it was. That is an empty list, or the
            // arenas found before the failure.
            var mod = JsonNode.Parse(File.ReadAllText(Path.Combine(copy.Folder, "mod.json")))?.AsObject();
            // in place of the game's arenas, by their names
            var replaced = mod?["replace"]?["arenas"] as JsonObject;
            if (replaced != null)
                foreach (var (gameName, folder) in replaced)
                    if (folder is JsonValue { } at && at.TryGetValue<string>(out var here) && here.Length > 0)
                        placed.Add(new PlacedArena(copy, here, NameIn(copy.Folder, here), PlaceOf(gameName), gameName));
            // places of its own, in the order the mod lists them
            if (mod?["new"]?["arenas"] is JsonArray they)
                foreach (var them in they)
                    if (them is JsonValue { } label && label.TryGetValue<string>(out var folder) && folder.Length > 0)
                        placed.Add(new PlacedArena(copy, folder, NameIn(copy.Folder, folder), -1, ""));
        }
        catch { }
        return placed;
    }

    /// <summary>
    /// The name in the arena's own arena.json, or the folder's name when it
    /// has none
    /// </summary>
    public static string NameIn(string modDir, string folder)
    {
        try
        {
            // Folders in mod.json use '/', which is turned into the platform separator for the
            // file check.
            var json = Path.Combine(modDir, folder.Replace('/', Path.DirectorySeparatorChar), "arena.json");
            if (File.Exists(json)
                && JsonNode.Parse(File.ReadAllText(json))?["name"] is JsonValue { } own
                && own.TryGetValue<string>(out var name) && name.Trim().Length > 0)
                return name.Trim();
        }
        catch { }
        // The trailing separator is trimmed so "arenas/ring/" gives "ring".
        return Path.GetFileName(folder.TrimEnd('/', '\\'));
    }

    /// <summary>
    /// The new places the project's copies that are on put on Choose Stage,
    /// in order
    /// </summary>
    public static List<PlacedArena> NewPlaces(GameProject project)
        => ProjectPlaces.OnInOrder(project).SelectMany(Of).Where(p => p.Venue < 0).ToList();

    /// <summary>
    /// The places of the game's arenas that the project's other copies that
    /// are on already take
    /// </summary>
    public static List<PlacedArena> Taken(GameProject project, string? ownId)
        => ProjectSaver.Copies(project).Where(c => c.Id != ownId && ProjectPlaces.IsOn(project, c))
            .SelectMany(Of).Where(p => p.Venue >= 0).ToList();

    /// <summary>
    /// Takes an arena out of the place it replaces in its mod, and with
    /// toNewPlace adds it as a new place instead
    /// </summary>
    public static string? MoveOut(PlacedArena taken, bool toNewPlace)
    {
        try
        {
            var path = Path.Combine(taken.Copy.Folder, "mod.json");
            var mod = JsonNode.Parse(File.ReadAllText(path))?.AsObject()
                ?? throw new InvalidOperationException("its mod.json can't be read");
            // its replace arena place is given back
            if (mod["replace"] is JsonObject replaced && replaced["arenas"] is JsonObject places)
            {
                // Emptied containers are removed, so a mod with no replacements left has no
                // "replace" key at all.
                places.Remove(taken.Key);
                // an emptied list of places goes
                if (places.Count == 0) replaced.Remove("arenas");
                // and a replace object left with nothing in it goes with them
                if (replaced.Count == 0) mod.Remove("replace");
            }
            if (toNewPlace)
            {
                var added = mod["new"] as JsonObject ?? (JsonObject)(mod["new"] = new JsonObject());
                var arenas = added["arenas"] as JsonArray ?? (JsonArray)(added["arenas"] = new JsonArray());
                // A folder already in the new list isn't added again.
                if (!arenas.Any(n => n?.ToString() == taken.Folder)) arenas.Add(taken.Folder);
            }
            // Writing to a side file and then moving it over mod.json leaves mod.json as it was if
            // the write fails.
            File.WriteAllText(path + ".new", mod.ToJsonString(Indented) + "\n");
            File.Move(path + ".new", path, true);
            return null;
        }
        catch (Exception e) { return "Couldn't move " + taken.Name + ": " + e.Message; }
    }

    /// <summary>
    /// What the project's copy means on Choose Stage: not on it, in place of
    /// one of the game's, or a new place, and whether it is off
    /// </summary>
    public static string Words(GameProject project, InstalledCopy copy)
    {
        var on = ProjectPlaces.IsOn(project, copy);
        var first = Of(copy).FirstOrDefault();
        var named = first == null ? "not on Choose Stage"
            : first.Venue >= 0 ? "in place of " + PlaceName(first.Venue)
            : (on ? NewPlaces(project).FindIndex(p => p.Copy.Folder == copy.Folder && p.Folder == first.Folder) : -1) is >= 0 and var n
                ? $"new place {FirstNewPlace + n} on Choose Stage" : "a new place on Choose Stage";
        return on ? named : named + " · off";
    }

    /// <summary>
    /// "made to replace X", with X the name of the place where it is known, or
    /// "made as a new place on Choose Stage"
    /// </summary>
    public static string MadeForWords(string? replaces, bool capital)
    {
        string words;
        if (!string.IsNullOrEmpty(replaces))
        {
            var place = PlaceOf(replaces);
            // A name with no known place is shown upper-cased, for example "casino" as "CASINO".
            words = "made to replace " + (place >= 0 ? PlaceName(place) : replaces.ToUpperInvariant());
        }
        else words = "made as a new place on Choose Stage";
        // Both branches give non-empty words, so words[0] always exists.
        return capital ? char.ToUpperInvariant(words[0]) + words[1..] : words;
    }

    /// <summary>
    /// How each installed copy of a mod reads on Choose Stage, by project,
    /// and nothing where there is no id
    /// </summary>
    public static List<string> Lines(RecompLink link, string id)
        => id == null ? new List<string>()
            : ProjectSaver.Where(link, id).Select(p => p.Item1.Name + " · " + Words(p.Item1, p.Item2)).ToList();

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
