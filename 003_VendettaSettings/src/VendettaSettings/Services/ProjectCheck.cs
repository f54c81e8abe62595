/*
 * Finds what would go wrong with a project's enabled mods. It scans the project's mod folders,
 * optionally overlaying one staged folder, and reads each mod.json. It then matches the project's
 * wanted names to mods and keeps only mods whose needs are met by other enabled mods. Those mods,
 * plus the game's standard mod where it applies, are checked for wrestler and arena replacements,
 * move animations and moveset references against the game roster, the game arenas and each other.
 * Every finding goes into one list that drops repeated texts. The data types below carry what a
 * mod brings and build its one-line tile text.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VendettaSettings.Services;

/// <summary>Checks a project's mods against each other and the game, and lists what would go wrong.</summary>
public static class ProjectCheck
{
    /// <summary>
    /// An arena folder counts as usable when its arena.json names a game arena model that
    /// GameArenas.Find knows, or when model.arena has a full 64-byte header that starts with the
    /// tag and whose unsigned value at byte 12 is below 12; any exception counts as unusable.
    /// </summary>
    private static bool UsableArena(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return false;
            string json = Path.Combine(dir, "arena.json");
            // An arena.json that exists but names no known model does not decide the result; the
            // check falls through to model.arena.
            if (File.Exists(json)
                && JsonNode.Parse(File.ReadAllText(json))?["from the game"]?["model"] is JsonValue model
                && model.TryGetValue<string>(out var modelName) && GameArenas.Find(modelName) >= 0)
                return true;

            string file = Path.Combine(dir, "model.arena");
            if (!File.Exists(file)) return false;
            using var stream = File.OpenRead(file);
            var header = new byte[64];
            // A file shorter than 64 bytes fails here before the tag is compared.
            if (stream.Read(header, 0, header.Length) != header.Length
                || Encoding.ASCII.GetString(header, 0, 8) != "DJARENA1")
                return false;
            return BitConverter.ToUInt32(header, 12) < 12u;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Same check with nothing staged.
    /// </summary>
    public static List<ModProblem> Problems(GameFolder folder, string project) => Problems(folder, project, null, null);

    /// <summary>
    /// The staged pair lets a mod still being installed be checked as if it were already in the
    /// project: its folder name joins the wanted list, and its path replaces any same-named folder.
    /// </summary>
    public static List<ModProblem> Problems(GameFolder folder, string project, string? stagedFolderName, string? staged)
    {
        var problems = new List<ModProblem>();

        // Deduplicates by message text alone, so the first kind and mod recorded for a text win;
        // "A needs X" and "B needs X" differ and are both kept.
        void Add(ProblemKind kind, string text, string mod, string other = "")
        {
            if (!problems.Any(p => p.Text == text))
                problems.Add(new ModProblem { Kind = kind, Text = text, Mod = mod, Other = other });
        }

        var match = Projects.List(folder).FirstOrDefault(p => p.Name == project);
        // An unknown project yields an empty list, not an error.
        if (match == null) return problems;

        var wanted = match.Mods.ToList();
        // The case-insensitive test stops the staged mod being wanted twice when the project
        // already lists it.
        if (stagedFolderName != null && !wanted.Any(n => n.Equals(stagedFolderName, StringComparison.OrdinalIgnoreCase)))
            wanted.Add(stagedFolderName);

        // Folder names are keyed case-insensitively, and folders whose names start with a dot are
        // skipped.
        var folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string root = ProjectMods.RootOf(folder, project);
        if (Directory.Exists(root))
            foreach (var dir in Directory.GetDirectories(root))
                if (!Path.GetFileName(dir).StartsWith('.'))
                    folders[Path.GetFileName(dir)] = dir;
        // This runs after the scan, so the staged path overrides an installed folder of the same
        // name.
        if (stagedFolderName != null && staged != null)
            folders[stagedFolderName] = staged;

        var installed = new List<ModInfo>();
        var unreadable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, dir) in folders)
        {
            // A folder without mod.json is neither installed nor unreadable, so a wanted name
            // pointing at it is reported as not installed.
            if (!File.Exists(Path.Combine(dir, "mod.json"))) continue;
            var mod = ProjectMods.Read(dir, name);
            if (mod != null) installed.Add(mod);
            else unreadable.Add(name);
        }

        var enabled = new List<ModInfo>();
        foreach (var want in wanted)
        {
            // A wanted name matches a mod's folder name or display name, not its Id, and the first
            // installed mod that matches wins.
            var mod = installed.FirstOrDefault(m => m.FolderName.Equals(want, StringComparison.OrdinalIgnoreCase)
                                                    || m.Name.Equals(want, StringComparison.OrdinalIgnoreCase));
            if (mod != null)
            {
                // Two wanted entries that resolve to the same mod, one by folder and one by name,
                // still enable it once.
                if (!enabled.Contains(mod)) enabled.Add(mod);
            }
            else if (unreadable.Contains(want))
                Add(ProblemKind.Unreadable, want + "'s mod.json can't be read.", want);
            else
                Add(ProblemKind.NotInstalled, want + " is on but isn't installed in this project.", want);
        }

        // Only mods whose every need is met go on to the deeper checks.
        var usable = new List<ModInfo>();
        foreach (var mod in enabled)
        {
            bool met = true;
            foreach (var need in mod.Needs)
            {
                // A need counts as met only by a different enabled mod; that mod may itself have
                // unmet needs, and the standard mod is not consulted here.
                if (enabled.Any(o => o != mod && o.Is(need))) continue;
                // The message uses the matching installed mod's display name when there is one,
                // otherwise the raw need text; the same string goes into Other.
                string needName = installed.FirstOrDefault(a => a.Is(need))?.Name ?? need;
                Add(ProblemKind.NeedMissing, mod.Name + " needs " + needName + ".", mod.FolderName, needName);
                met = false;
            }
            if (met) usable.Add(mod);
        }

        // The standard mod is put first in all, which feeds the move, animation and moveset
        // checks; the wrestler and arena clash checks use usable only.
        string standardDir = Path.Combine(folder.Data, "game", "standard");
        var standard = File.Exists(Path.Combine(standardDir, "mod.json")) ? ProjectMods.Read(standardDir, "standard") : null;
        var all = standard == null ? usable : usable.Prepend(standard).ToList();

        // project.json sits in the folder above the mods root. When it lists its own roster or
        // stages, the matching clash check below is skipped entirely.
        var (rosterListed, stagesListed) = OwnLists(Path.Combine(Path.GetDirectoryName(root) ?? "", "project.json"));

        // Keyed by the game wrestler's full name and the attire number, valued with the first mod
        // that claimed that spot.
        var replacedBy = new Dictionary<(string Wrestler, int Attire), string>();
        if (!rosterListed)
            foreach (var mod in usable)
                foreach (var place in mod.Wrestlers.Where(w => !w.IsNew))
                {
                    string dir = Path.Combine(mod.Folder, place.Folder);
                    // A listed wrestler folder that does not exist is skipped without a problem.
                    if (!Directory.Exists(dir)) continue;
                    // The game roster is tried first, then the new wrestlers that the standard mod
                    // adds.
                    var game = GameRoster.Find(place.Place) ?? StandardWrestler(standard, place.Place);
                    if (game is null)
                    {
                        Add(ProblemKind.NoSuchWrestler, mod.Name + " replaces " + place.Place + ", who isn't in the game.", mod.FolderName, place.Folder);
                        continue;
                    }
                    // Attires past the wrestler's count are ignored. With 2 attires and a mod
                    // filling 1 and 3, only attire 1 is claimed; mods earlier in usable order
                    // claim first, and later ones are reported as clashes.
                    foreach (int attire in AttireSpots(dir).Where(n => n <= game.Attires))
                    {
                        // Attire 1 is named without a suffix, so the text reads "both replace X"
                        // rather than "X's attire 1".
                        if (replacedBy.TryGetValue((game.Full, attire), out var other))
                            Add(ProblemKind.Clash, $"{other} and {mod.Name} both replace {place.Place}{(attire > 1 ? "'s attire " + attire : "")}.", mod.FolderName, place.Folder);
                        else
                            replacedBy[(game.Full, attire)] = mod.Name;
                    }
                }

        var arenaTaken = new Dictionary<int, string>();
        if (!stagesListed)
            foreach (var mod in usable)
                foreach (var (arena, dir) in mod.ArenaReplacements)
                {
                    int index = GameArenas.Find(arena);
                    if (index < 0)
                        Add(ProblemKind.NoSuchArena, mod.Name + " replaces the arena \"" + arena + "\", which isn't in the game.", mod.FolderName, dir);
                    else if (arenaTaken.TryGetValue(index, out var other))
                        Add(ProblemKind.Clash, $"{other} and {mod.Name} both replace {GameArenas.Names[index]}.", mod.FolderName, dir);
                    else if (dir.Length != 0 && UsableArena(Path.Combine(mod.Folder, dir)))
                        arenaTaken[index] = mod.Name;
                }

        // Holds each move's name and folder name, both bare and prefixed with the mod's Id, so
        // movesets can refer to a move either way.
        var moves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in all)
            foreach (var move in mod.Moves)
            {
                string moveDir = Path.Combine(mod.Folder, move);
                JsonObject? json = null;
                try
                {
                    // A move whose move.json is missing, can't be parsed or isn't an object is
                    // skipped silently.
                    json = JsonNode.Parse(File.ReadAllText(Path.Combine(moveDir, "move.json")))?.AsObject();
                }
                catch
                {
                }
                if (json == null) continue;

                // Trailing separators are trimmed first so that "moves/kick/" still yields "kick".
                string folderName = Path.GetFileName(move.TrimEnd('/', '\\'));
                // A missing, non-string or empty name falls back to the folder name.
                string moveName = json["name"] is JsonValue nameValue && nameValue.TryGetValue<string>(out var given) && given.Length > 0
                    ? given
                    : folderName;
                foreach (var moveKey in new[] { moveName, folderName })
                {
                    moves.Add(moveKey);
                    moves.Add(mod.Id + "/" + moveKey);
                }

                // The standard mod's animations are never checked, and neither are moves whose
                // "animations" is not an object.
                if (mod == standard || json["animations"] is not JsonObject animations) continue;
                foreach (var (_, node) in animations)
                {
                    if (node is not JsonValue value || !value.TryGetValue<string>(out var anim)) continue;
                    // "other.id/anims/a.anim" gives the prefix "other.id". If a mod in all has
                    // that Id, the file is looked up under its folder as "anims/a.anim"; otherwise
                    // the whole text is resolved against the move's own folder.
                    int slash = anim.IndexOf('/');
                    string prefix = slash > 0 ? anim.Substring(0, slash) : "";
                    var owner = prefix.Length > 0
                        ? all.FirstOrDefault(u => u.Id.Equals(prefix, StringComparison.OrdinalIgnoreCase))
                        : null;
                    string path = owner != null ? Path.Combine(owner.Folder, anim.Substring(slash + 1)) : Path.Combine(moveDir, anim);
                    if (File.Exists(path)) continue;

                    string what = mod.Name + "'s move " + moveName;
                    // Three wordings: another usable mod that lacks the file; a prefix naming an
                    // installed mod that isn't usable, or one containing a dot; otherwise a
                    // generic missing animation. A mod's own prefix falls into the generic case.
                    if (owner != null && owner != mod)
                        Add(ProblemKind.AnimationMissing, what + " needs an animation " + owner.Name + " no longer has.", mod.FolderName);
                    else if (owner == null && prefix.Length > 0
                             && (installed.Any(a => a.Id.Equals(prefix, StringComparison.OrdinalIgnoreCase)) || prefix.Contains('.')))
                        Add(ProblemKind.AnimationMissing, what + " needs " + (installed.FirstOrDefault(a => a.Id.Equals(prefix, StringComparison.OrdinalIgnoreCase))?.Name ?? prefix) + ".", mod.FolderName);
                    else
                        Add(ProblemKind.AnimationMissing, what + " is missing one of its animations.", mod.FolderName);
                }
            }

        // Animation file names without their extension, bare and Id-prefixed, so a moveset entry
        // may name an animation directly.
        var animationNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in all)
            foreach (var file in mod.Animations)
            {
                string name = Path.GetFileNameWithoutExtension(file);
                animationNames.Add(name);
                animationNames.Add(mod.Id + "/" + name);
            }

        // Reads the file and, when key is given, the object under that key; a parse error, a
        // missing key or a non-object all become one "can't be read" problem for the file.
        void CheckMoveset(ModInfo mod, string wrestler, string file, string? key = null)
        {
            JsonObject? moveset = null;
            try
            {
                var whole = JsonNode.Parse(File.ReadAllText(file))?.AsObject();
                moveset = key != null ? whole?[key]?.AsObject() : whole;
            }
            catch
            {
            }
            if (moveset == null)
            {
                Add(ProblemKind.MoveMissing, wrestler + "'s moveset in " + mod.Name + " can't be read.", mod.FolderName);
                return;
            }
            foreach (var (_, entry) in moveset)
            {
                // An entry is either a plain string or an object whose "move" is a string;
                // anything else is skipped.
                if ((entry is JsonObject slot ? slot["move"] : entry) is not JsonValue value
                    || !value.TryGetValue<string>(out var given))
                    continue;
                // Accepted without a problem: "none", a numbered game move, a known move or a
                // known animation name.
                if (given.Equals("none", StringComparison.OrdinalIgnoreCase) || IsGameMove(given)
                    || moves.Contains(given) || animationNames.Contains(given))
                    continue;
                int slash = given.IndexOf('/');
                // The message drops everything up to the first slash, so "mymod/kick" is shown as
                // "kick".
                Add(ProblemKind.MoveMissing, $"{mod.Name} gives {wrestler} the move {(slash < 0 ? given : given.Substring(slash + 1))}, which isn't in this project.", mod.FolderName);
            }
        }

        // Collects new wrestlers' folder names and names from every mod, including the standard
        // one; it is complete before the moveset-change loop reads it.
        var newWrestlers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in all)
            foreach (var place in mod.Wrestlers)
            {
                string dir = Path.Combine(mod.Folder, place.Folder);
                if (place.IsNew)
                {
                    newWrestlers.Add(Path.GetFileName(place.Folder.TrimEnd('/', '\\')));
                    newWrestlers.Add(place.Name);
                }
                // The standard mod's wrestler files are collected above but not checked for
                // movesets.
                if (mod == standard) continue;
                // Checks the wrestler's top wrestler.json and those of attires 1 to 3, but only
                // files that have a "moveset" key.
                foreach (var file in new[] { Path.Combine(dir, "wrestler.json") }
                             .Concat(Enumerable.Range(1, 3).Select(n => Path.Combine(dir, "attires", n.ToString(), "wrestler.json"))))
                    if (File.Exists(file) && HasKey(file, "moveset"))
                        CheckMoveset(mod, place.Name, file, "moveset");
            }

        foreach (var mod in usable)
            foreach (var (wrestler, file) in mod.MovesetChanges)
            {
                // The wrestler must be in the game roster or be a new wrestler added by the
                // standard mod or a usable mod.
                if (GameRoster.Find(wrestler) == null && !newWrestlers.Contains(wrestler))
                {
                    Add(ProblemKind.NoSuchWrestler, mod.Name + " changes " + wrestler + "'s moves, but there's no wrestler called that.", mod.FolderName);
                }
                else
                {
                    string path = Path.Combine(mod.Folder, file);
                    // A moveset file that does not exist is skipped without a problem.
                    if (File.Exists(path))
                        CheckMoveset(mod, wrestler, path);
                }
            }

        return problems;
    }

    /// <summary>A new wrestler the game's standard mod adds, found by name, full name or folder.</summary>
    private static GameRoster.Wrestler? StandardWrestler(ModInfo? standard, string name)
    {
        // The trimmed name is compared case-insensitively with each new wrestler's name, its
        // profile full name and its folder name; the first match is returned with an attire count
        // from AttireSpots.
        string want = name.Trim();
        foreach (var place in standard?.Wrestlers.Where(w => w.IsNew) ?? Array.Empty<WrestlerPlace>())
        {
            // The null-forgiving operator is reached only when standard is non-null, because
            // otherwise the loop runs over an empty array.
            string dir = Path.Combine(standard!.Folder, place.Folder);
            string fullName = place.Name;
            try
            {
                // An unreadable wrestler.json or a missing or empty full name leaves the place's
                // own name as the full name.
                if (JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "wrestler.json")))?["profile"]?["full name"] is JsonValue value
                    && value.TryGetValue<string>(out var given) && given.Length > 0)
                    fullName = given;
            }
            catch
            {
            }
            if (new[] { place.Name, fullName, Path.GetFileName(place.Folder.TrimEnd('/', '\\')) }
                    .Any(n => n.Equals(want, StringComparison.OrdinalIgnoreCase)))
                return new GameRoster.Wrestler(place.Name, fullName.ToUpperInvariant(), place.Name.ToUpperInvariant(), AttireSpots(dir).Count);
        }
        return null;
    }

    private static bool HasKey(string file, string key)
    {
        try
        {
            // A root that isn't an object, or any read or parse failure, gives false.
            return JsonNode.Parse(File.ReadAllText(file)) is JsonObject json && json.ContainsKey(key);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsGameMove(string value)
    {
        const string prefix = "game move ";
        // "game move 12" gives the digits "12" and passes; "game move 7abc" passes on "7"; "game
        // move x", "game move 999" and the bare prefix fail. The prefix is compared
        // case-insensitively.
        if (value.Length <= prefix.Length || !value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        string digits = new string(value.Substring(prefix.Length).TakeWhile(char.IsAsciiDigit).ToArray());
        // A digit run too long for an int fails TryParse and so returns false.
        return digits.Length > 0 && int.TryParse(digits, out int number) && number < 999;
    }

    /// <summary>The attire numbers a wrestler folder fills; a folder without attires counts as attire 1.</summary>
    public static List<int> AttireSpots(string dir)
    {
        // Only attires/1 to attires/9 are examined. An attire counts when it holds any listed file
        // or a textures folder.
        string[] files = { "wrestler.json", "render.png", "icon.png", "logo.png", "model.wrs", "model.glb", "model.gltf" };
        var spots = new List<int>();
        bool anyAttire = false;
        for (int n = 1; n <= 9; n++)
        {
            string attire = Path.Combine(dir, "attires", n.ToString());
            if (!Directory.Exists(attire)) continue;
            anyAttire = true;
            if (files.Any(f => File.Exists(Path.Combine(attire, f))) || Directory.Exists(Path.Combine(attire, "textures")))
                spots.Add(n);
        }
        // The fallback applies only when no attire folder exists at all, so a folder whose attire
        // folders are all empty returns an empty list.
        if (!anyAttire) spots.Add(1);
        return spots;
    }

    /// <summary>Whether the project file lists its own roster and its own stages.</summary>
    private static (bool Roster, bool Stages) OwnLists(string projectJson)
    {
        try
        {
            // Comments and trailing commas are tolerated; a missing or malformed file lands in the
            // catch and means neither list.
            using var doc = JsonDocument.Parse(File.ReadAllText(projectJson),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var rootElement = doc.RootElement;
            if (rootElement.ValueKind != JsonValueKind.Object) return (false, false);
            // Either of the two keys is enough for each flag, and only their presence matters, not
            // their values.
            return (rootElement.TryGetProperty("roster", out _) || rootElement.TryGetProperty("new slots", out _),
                    rootElement.TryGetProperty("stages", out _) || rootElement.TryGetProperty("new places", out _));
        }
        catch (Exception)
        {
            return (false, false);
        }
    }
}

/// <summary>One wrestler a mod brings: a new one, or one that replaces a wrestler in the game.</summary>
public sealed class WrestlerPlace
{
    public required string Folder { get; init; }          // relative to the mod's folder
    public required string Name { get; init; }
    public required string Place { get; init; }           // "" for a new wrestler; else the name of the wrestler it replaces

    public bool IsNew => Place.Length == 0;
    /// <summary>
    /// Uses the game roster's display name when the replaced wrestler is found, otherwise the
    /// stored text.
    /// </summary>
    public string PlaceText => IsNew ? "New wrestler"
                                     : "Replaces " + (GameRoster.Find(Place)?.Name ?? Place);
}

/// <summary>
/// What one mod folder declares: identity, needs, wrestlers, moves, animations, moveset changes and
/// arenas, plus the short texts a tile shows.
/// </summary>
public sealed class ModInfo
{
    public required string Folder { get; init; }
    public required string FolderName { get; init; }
    public required string Name { get; init; }
    public string Author { get; init; } = "";
    public string Version { get; init; } = "";
    public required string Id { get; init; }
    public required string Category { get; init; }
    public required IReadOnlyList<string> Needs { get; init; }
    public required string Contents { get; init; }        // shown when it neither places wrestlers nor brings arenas
    public required IReadOnlyList<WrestlerPlace> Wrestlers { get; init; }
    public required IReadOnlyList<string> Moves { get; init; }           // the folders of the moves it brings
    public required IReadOnlyList<string> Animations { get; init; }      // the animation FILES it brings, with their extensions
    /// <summary>The moveset files it changes wrestlers with: who, and the file.</summary>
    public required IReadOnlyList<(string Wrestler, string File)> MovesetChanges { get; init; }
    /// <summary>The game's arenas it replaces, each with the folder that holds the replacement;
    /// and the arenas it adds.</summary>
    public IReadOnlyList<(string Arena, string Dir)> ArenaReplacements { get; init; } = Array.Empty<(string Arena, string Dir)>();
    public IReadOnlyList<string> NewArenas { get; init; } = Array.Empty<string>();

    /// <summary>True when NAME is THIS mod — the folder, the given name, or the mod's own id.</summary>
    public bool Is(string name) => name.Equals(FolderName, StringComparison.OrdinalIgnoreCase)
                                   || name.Equals(Name, StringComparison.OrdinalIgnoreCase)
                                   || name.Equals(Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>Who and what it is, on one line, for a tile.</summary>
    public string Summary => string.Join(" · ", new[] { PlacesSummary, ArenasSummary }
                                .Where(s => s.Length > 0)) is { Length: > 0 } s ? s : Contents;

    /// <summary>
    /// One wrestler gives a phrase. Three wrestlers with two replacements give "2 replace · 1 new";
    /// none gives "", which Summary drops.
    /// </summary>
    public string PlacesSummary
    {
        get
        {
            if (Wrestlers.Count == 0) return "";
            if (Wrestlers.Count == 1) return Wrestlers[0].IsNew ? "new wrestler"
                                                                : "replaces " + (GameRoster.Find(Wrestlers[0].Place)?.Name ?? Wrestlers[0].Place);
            int taken = Wrestlers.Count(w => !w.IsNew);
            var bits = new List<string>();
            if (taken > 0) bits.Add($"{taken} replace");
            if (Wrestlers.Count - taken > 0) bits.Add($"{Wrestlers.Count - taken} new");
            return string.Join(" · ", bits);
        }
    }

    /// <summary>Which arenas it puts in — how many replaced and how many new.</summary>
    public string ArenasSummary
    {
        get
        {
            // Two replaced arenas and one new one give "2 arenas replaced · 1 new arena". A single
            // arena gives a phrase that uses the game's name when GameArenas knows it.
            int n = ArenaReplacements.Count + NewArenas.Count;
            if (n == 0) return "";
            if (n == 1) return ArenaReplacements.Count == 1 ? "replaces " + (GameArenas.Find(ArenaReplacements[0].Arena) is var i && i >= 0
                                                                                ? GameArenas.Names[i]
                                                                                : ArenaReplacements[0].Arena)
                                                             : "new arena";
            var bits = new List<string>();
            if (ArenaReplacements.Count > 0) bits.Add(ArenaReplacements.Count == 1 ? "1 arena replaced" : $"{ArenaReplacements.Count} arenas replaced");
            if (NewArenas.Count > 0) bits.Add(NewArenas.Count == 1 ? "1 new arena" : $"{NewArenas.Count} new arenas");
            return string.Join(" · ", bits);
        }
    }
}

/// <summary>
/// Ties a mod's source to its staged folder and the mod read from it, with the installed mod it
/// would replace when there is one.
/// </summary>
public sealed class ModPackage
{
    public required string Source { get; init; }

    public required string Staged { get; init; }

    public required bool StagedIsTemp { get; init; }

    public required ModInfo Mod { get; init; }

    public ModInfo? Replaces { get; init; }

    /// <summary>
    /// Each need is paired with a flag whose meaning is set by the code that fills it.
    /// </summary>
    public required IReadOnlyList<(string, bool)> Needs { get; init; }
}
