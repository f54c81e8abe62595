using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>
/// Works out a project's lists from what its mods say: what each one would put where if the list were
/// not there. Two jobs. It turns a project written as mods and folders into one with lists, and
/// says what is wrong with a project - a mod that is off, a wrestler it no longer has, an attire.
/// This is where it also says what two mods disagree about, in the order they were turned on -
/// first on, first noted.
/// </summary>
public static class ProjectConvert
{
    /// <summary>Looks a wrestler up in the game: the name the game has for them and how many attires
    /// it gives them, or null if the game doesn't have them.</summary>
    public delegate (string Name, int Attires)? GameWrestler(string name);

    public sealed record Result(ProjectList List, List<string> Notes);

    /// <summary>A project either has all its lists, or - an older one - none, and is the mods and
    /// folders deal, which is what this turns it into.</summary>
    public static bool NeedsList(GameProject project)
    {
        var list = ProjectList.Read(project);
        // A project missing any one list counts as needing one.
        return !list.HasRoster || !list.HasStages || !list.HasThemes;
    }

    /// <summary>Makes the project's lists from its mods, in the order they were turned on, and says what
    /// was not kept of them: two mods that want the same place, one that changes an arena the game
    /// doesn't have, the bit of someone's roster another mod already gave.</summary>
    public static Result FromMods(GameProject project, GameWrestler gameWrestler)
    {
        // All three lists are marked present, so NeedsList is false for the result.
        var list = new ProjectList { HasRoster = true, HasStages = true, HasThemes = true };
        var notes = new List<string>();
        var slots = new List<Slot>();
        var venues = new Dictionary<int, string>();
        foreach (var copy in ProjectPlaces.OnInOrder(project))
        {
            foreach (var p in ProjectPlaces.Of(copy))
            {
                var has = AttireFolders(copy.Folder, p.Folder);
                if (p.Replaces == null)
                {
                    /// A wrestler the game doesn't have: a new slot, with whatever it brings.
                    list.NewSlots.Add(ProjectPlaces.AttiresOf(copy.Folder, p.Folder).Select(n => SlotPlace.Of(copy.Id, p.Folder, n)).ToList());
                    continue;
                }
                if (gameWrestler(p.Replaces) is not (var game, var gameAttires))
                {
                    notes.Add($"{copy.Name} replaces {p.Replaces}, who isn't in the game: left out.");
                    continue;
                }
                // Names match ignoring case, so mods spelling a wrestler differently share one
                // slot under the game's name.
                var slot = slots.FirstOrDefault(s => s.Wrestler.Equals(game, StringComparison.OrdinalIgnoreCase));
                if (slot == null) slots.Add(slot = new Slot(game, gameAttires));
                // Attires within the game's count are replacements. The first mod on keeps each
                // one, and later ones only get a note.
                foreach (var n in has.Where(n => n <= slot.Attires))
                {
                    if (slot.TakenBy.TryGetValue(n, out var by))
                        notes.Add($"{by} and {copy.Name} both replace {game}{(n > 1 ? "'s attire " + n : "")}: {by} keeps it.");
                    else
                    {
                        slot.Places[n - 1] = SlotPlace.Of(copy.Id, p.Folder, n);
                        slot.TakenBy[n] = copy.Name;
                    }
                }
                // Attires past the game's count are additions. Only one mod per wrestler may add
                // them.
                var added = has.Where(n => n > slot.Attires).ToList();
                if (added.Count > 0 && slot.AddedBy != null)
                {
                    notes.Add($"{copy.Name} adds attires to {game}, but {slot.AddedBy} already does: left out.");
                    continue;
                }
                foreach (var n in added)
                {
                    // Additions must follow on with no gap and stop at 3. A game with 1 attire and
                    // a mod with 1 and 3 gets no attire 3, and no note.
                    if (n != slot.Places.Count + 1) break;
                    if (slot.Places.Count >= 3) break;
                    slot.Places.Add(SlotPlace.Of(copy.Id, p.Folder, n));
                    slot.AddedBy = copy.Name;
                }
            }
            foreach (var arena in ArenaMod.Of(copy))
            {
                // An empty key means the arena is new, not a replacement.
                if (arena.Key.Length == 0)
                {
                    list.NewPlaces.Add(StagePlace.Of(copy.Id, arena.Folder));
                    continue;
                }
                // A negative venue means the game has no arena by that key.
                if (arena.Venue < 0)
                {
                    notes.Add($"{copy.Name} replaces the arena \"{arena.Key}\", which isn't in the game: left out.");
                    continue;
                }
                if (venues.TryGetValue(arena.Venue, out var by))
                    notes.Add($"{by} and {copy.Name} both replace {ArenaMod.PlaceName(arena.Venue)}: {by} keeps it.");
                else
                {
                    venues[arena.Venue] = copy.Name;
                    list.Stages.Add((ArenaMod.PlaceName(arena.Venue), StagePlace.Of(copy.Id, arena.Folder)));
                }
            }
            /// A project has one of each theme kind - the last mod on that sets it gets it, with a note
            /// naming the one it replaced.
            foreach (var kind in ThemeKinds(copy))
            {
                // Anything but menus or videos is music.
                var current = kind switch { "menus" => list.Menus, "videos" => list.Videos, _ => list.Music };
                // Later mods overwrite earlier ones, so the last one on wins. Each replacement
                // adds a note.
                if (current != null)
                    notes.Add($"{NameOf(project, current)} is no longer the {Words(kind)}: {copy.Name} is (a project has one).");
                if (kind == "menus") list.Menus = copy.Id;
                else if (kind == "videos") list.Videos = copy.Id;
                else list.Music = copy.Id;
            }
        }
        // A slot that still matches the game's own attires is left out of the list.
        foreach (var s in slots)
            if (!SlotRules.IsGamesOwn(s.Places, s.Attires)) list.Slots.Add((s.Wrestler, s.Places));
        return new Result(list, notes);
    }

    /// <summary>What is wrong with it. Each one is a sentence to put in front of a person, because each one
    /// is something they can do something about - turn the mod on, take the wrestler off the roster.</summary>
    public static List<string> Problems(GameProject project, ProjectList list, GameWrestler gameWrestler)
    {
        var problems = new List<string>();
        // Mod ids must be unique ignoring case, or ToDictionary throws.
        var on = ProjectPlaces.OnInOrder(project).ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
        void Places(string where, IReadOnlyList<SlotPlace> places, int ownAttires)
        {
            if (places.Count == 0) problems.Add($"{where} has no attires.");
            if (places.Count > 3) problems.Add($"{where} has more than 3 attires.");
            foreach (var p in places)
            {
                if (p.IsGame)
                {
                    // New slots pass 0 for the game's count, so any game attire in them is
                    // reported.
                    if (p.Game > ownAttires) problems.Add($"{where} names an attire the game doesn't have.");
                    continue;
                }
                if (!on.TryGetValue(p.Mod, out var copy)) { problems.Add($"{where} uses {NameOf(project, p.Mod)}, which is off or isn't in the project."); continue; }
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(copy.Folder, p.Wrestler))) problems.Add($"{where} uses a wrestler {copy.Name} doesn't have.");
                else if (!System.IO.Directory.Exists(System.IO.Path.Combine(copy.Folder, p.Wrestler, "attires", p.Attire.ToString())))
                {
                    // Attire 1 with no attires folder at all is fine, as in AttireFolders.
                    if (p.Attire == 1 && !System.IO.Directory.Exists(System.IO.Path.Combine(copy.Folder, p.Wrestler, "attires"))) continue;
                    problems.Add($"{where} uses an attire {copy.Name} doesn't have.");
                }
            }
        }
        void Arena(string where, StagePlace place)
        {
            if (!on.TryGetValue(place.Mod, out var copy)) { problems.Add($"{where} uses {NameOf(project, place.Mod)}, which is off or isn't in the project."); return; }
            if (!System.IO.Directory.Exists(System.IO.Path.Combine(copy.Folder, place.Arena))) problems.Add($"{where} uses an arena {copy.Name} doesn't have.");
        }
        if (list.HasRoster)
        {
            foreach (var (game, slot) in list.Slots)
            {
                (string Name, int Attires)? g = gameWrestler(game);
                if (g == null) { problems.Add($"{project.Name} has a slot for {game}, who isn't in the game."); continue; }
                Places($"{SlotRules.Possessive(game)} slot", slot, g.Value.Attires);
            }
            for (var i = 0; i < list.NewSlots.Count; i++) Places($"New slot {i + 1}", list.NewSlots[i], 0);
        }
        if (list.HasStages)
        {
            foreach (var (name, place) in list.Stages)
            {
                if (ArenaMod.PlaceOf(name) < 0) { problems.Add($"{project.Name} has a place for \"{name}\", which isn't in the game."); continue; }
                Arena($"{SlotRules.Possessive(name)} place", place);
            }
            for (var i = 0; i < list.NewPlaces.Count; i++) Arena($"New place {i + 1}", list.NewPlaces[i]);
        }
        if (list.HasThemes)
            foreach (var (kind, id) in new (string, string?)[] { ("menus", list.Menus), ("videos", list.Videos), ("music", list.Music) })
            {
                if (id == null) continue;
                if (!on.TryGetValue(id, out var copy)) { problems.Add($"Its {Words(kind)} is {NameOf(project, id)}, which is off or isn't in the project."); continue; }
                if (!ThemeKinds(copy).Contains(kind)) problems.Add($"Its {Words(kind)} is {copy.Name}, which isn't a {Words(kind)}.");
            }
        return problems;
    }

    sealed class Slot
    {
        public string Wrestler { get; }
        public int Attires { get; }
        public List<SlotPlace> Places { get; }
        public Dictionary<int, string> TakenBy { get; }
        public string? AddedBy { get; set; }
        public Slot(string wrestler, int attires)
        {
            Wrestler = wrestler;
            // Attires is at least 1, so attire 1 can be replaced even for a wrestler the game
            // reports with none.
            Attires = Math.Max(attires, 1);
            Places = SlotRules.GamesOwn(attires);
            TakenBy = [];
        }
    }

    /// <summary>Which of menus, videos, and music a mod sets, read from the objects in its mod.json.</summary>
    public static List<string> ThemeKinds(InstalledCopy copy)
    {
        try
        {
            // A missing or unreadable mod.json gives no kinds. Only object values count.
            var json = JsonNode.Parse(File.ReadAllText(System.IO.Path.Combine(copy.Folder, "mod.json")))?.AsObject();
            return new[] { "menus", "videos", "music" }
                .Where(k => json?[k] is JsonObject).ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>What a theme is called, as the project names it.</summary>
    public static string Words(string kind) => kind switch { "menus" => "menu theme", "videos" => "video theme", _ => "music theme" };

    /// <summary>A project pointing at a mod that is not there - removed, never installed, left here by a
    /// backup - shows its id rather than nothing.</summary>
    public static string NameOf(GameProject project, string id)
        => ProjectSaver.Copies(project).FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.Name ?? id;

    /// <summary>The attire folders a wrestler has that aren't empty. A wrestler with no attires folder
    /// at all counts as having attire 1.</summary>
    static List<int> AttireFolders(string modDir, string folder)
    {
        var found = new List<int>();
        for (var n = 1; n <= 3; n++)
        {
            var attire = System.IO.Path.Combine(modDir, folder, "attires", n.ToString());
            // An empty attire folder does not count.
            if (Directory.Exists(attire) && Directory.EnumerateFileSystemEntries(attire).Any()) found.Add(n);
        }
        // An attires folder that exists but has nothing in it gives an empty list, not attire 1.
        if (found.Count > 0 || Directory.Exists(System.IO.Path.Combine(modDir, folder, "attires"))) return found;
        return [1];
    }
}
