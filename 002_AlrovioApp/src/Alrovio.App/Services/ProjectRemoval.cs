using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>
/// Take a mod out of a project: every place the project's list names it, the copies
/// that go with it, and the copy's own folder.
/// </summary>
public static class ProjectRemoval
{
    public const string StatusName = "kit-status.json";

    /// <summary>Ids starting with this are a project's originals, not mods.</summary>
    public const string OriginalPrefix = "original.";

    /// <summary>
    /// A null id is never an original. Case is ignored, so "Original.X" counts as one too.
    /// </summary>
    public static bool IsOriginal(string id) => id != null && id.StartsWith(OriginalPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Write how many mods are on and the problems found into the project's folder.
    /// </summary>
    public static void WriteStatus(GameProject project, System.Collections.Generic.List<string> problems)
    {
        // Writing the status is best effort. Any failure is swallowed and the file is left as it
        // was.
        try
        {
            var shown = new JsonObject();
            // Originals are left out of the count, so the number is mods only.
            shown["mods"] = ProjectPlaces.OnInOrder(project).Count(c => !IsOriginal(c.Id));

            var all = new JsonArray();
            foreach (var p in problems) all.Add(p);
            shown["problems"] = all;

            string path = Path.Combine(project.Folder, StatusName);
            string text = shown.ToJsonString(Indented);
            // Only when it differs, so an unchanged status is not rewritten.
            if (!File.Exists(path) || File.ReadAllText(path) != text)
                File.WriteAllText(path, text);
        }
        catch { }
    }

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The names a mod's own file says it needs — "needs": ["Patch"].
    /// </summary>
    public static System.Collections.Generic.List<string> NeedsOf(InstalledCopy copy)
    {
        string path = Path.Combine(copy.Folder, "mod.json");
        try
        {
            // A missing file or a root that is not an object gives no needs. Malformed JSON is
            // caught below.
            var doc = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
            if (doc?["needs"] is not JsonArray a) return new System.Collections.Generic.List<string>();
            // Non-string and empty entries are dropped, so ["Patch", 3, ""] gives ["Patch"].
            return a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "")
                    .Where(s => s.Length > 0)
                    .ToList();
        }
        catch { return new System.Collections.Generic.List<string>(); }
    }

    /// <summary>Is this copy one of the things somebody said they need, whichever way they said it?</summary>
    public static bool Provides(InstalledCopy c, string need)
        => c.Id.Equals(need, StringComparison.OrdinalIgnoreCase)
           || c.FolderName.Equals(need, StringComparison.OrdinalIgnoreCase)
           || c.Name.Equals(need, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Which mod ids the project still needs: placed wrestlers and stages, plus the
    /// picked menus, videos and music.
    /// </summary>
    public static System.Collections.Generic.HashSet<string> UsedIds(ProjectList list)
    {
        // Ids differing only in case count once.
        var used = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The game's own fighters never tie a mod. An empty Mod means no mod.
        foreach (var p in list.Slots.SelectMany(s => s.Places).Concat(list.NewSlots.SelectMany(s => s)))
            if (!p.IsGame && p.Mod.Length > 0) used.Add(p.Mod);

        foreach (var p in list.Stages.Select(s => s.Place).Concat(list.NewPlaces))
            if (p.Mod.Length > 0) used.Add(p.Mod);

        foreach (var id in new[] { list.Menus, list.Videos, list.Music })
            if (!string.IsNullOrEmpty(id)) used.Add(id);

        return used;
    }

    /// <summary>
    /// Pull copies out of a list everywhere they are named. Returns whether anything
    /// was taken out.
    ///
    /// gameWrestler answers, for a wrestler, whether it is the game's own fighter and
    /// where it sits, so its slot goes back to it rather than being forgotten.
    ///
    /// fixOrders: also take removed new characters and stages out of the saved orders.
    /// </summary>
    public static bool TakeOut(ProjectList list, System.Collections.Generic.IReadOnlyCollection<string> ids,
                               ProjectConvert.GameWrestler gameWrestler, bool fixOrders)
    {
        // Ids are matched ignoring case.
        var set = new System.Collections.Generic.HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        bool changed = false;

        // Fighters, one slot at a time: the mod comes out of each slot it was in, and
        // whatever else was stacked there stays.
        foreach (var (wrestler, places) in list.Slots.Where(s => s.Places.Any(p => !p.IsGame && set.Contains(p.Mod))).ToList())
        {
            var keep = places.Where(p => p.IsGame || !set.Contains(p.Mod)).ToList();
            changed = true;
            // When nothing stacked stays, the game's own places are put back at its position
            // instead of emptying the slot.
            if (gameWrestler?.Invoke(wrestler) is { } game)
            {
                // The game's own fighter goes back to its own place.
                SlotRules.Set(list, wrestler, keep.Count > 0 ? keep : SlotRules.GamesOwn(game.Item2), game.Item2);
            }
            else
            {
                // The slot is found by wrestler name ignoring case. With nothing kept, the slot
                // goes entirely.
                int index = list.Slots.FindIndex(s => s.Wrestler.Equals(wrestler, StringComparison.OrdinalIgnoreCase));
                if (keep.Count == 0) list.Slots.RemoveAt(index);
                else list.Slots[index] = (list.Slots[index].Wrestler, keep);
            }
        }

        var goneSlots = new List<int>();
        // This walks backwards so RemoveAt does not shift slots not yet visited. goneSlots
        // therefore holds original positions, highest first.
        for (int i = list.NewSlots.Count - 1; i >= 0; i--)
            if (list.NewSlots[i].Any(p => !p.IsGame && set.Contains(p.Mod)))
            {
                changed = true;
                list.NewSlots[i] = list.NewSlots[i].Where(p => p.IsGame || !set.Contains(p.Mod)).ToList();
                if (list.NewSlots[i].Count == 0)
                {
                    list.NewSlots.RemoveAt(i);
                    goneSlots.Add(i);
                }
            }

        // A stage goes whole when its place's mod is removed.
        changed |= list.Stages.RemoveAll(s => set.Contains(s.Place.Mod)) > 0;
        var goneStages = new List<int>();
        // This walks backwards for the same reason as the new slots, recording original positions.
        for (int i = list.NewPlaces.Count - 1; i >= 0; i--)
            if (set.Contains(list.NewPlaces[i].Mod))
            {
                list.NewPlaces.RemoveAt(i);
                goneStages.Add(i);
                changed = true;
            }

        if (list.Menus != null && set.Contains(list.Menus)) { list.Menus = null; changed = true; }
        if (list.Videos != null && set.Contains(list.Videos)) { list.Videos = null; changed = true; }
        if (list.Music != null && set.Contains(list.Music)) { list.Music = null; changed = true; }

        // Without this, saved orders keep entries pointing at removed or shifted new lines.
        if (fixOrders)
        {
            list.FighterOrder = Follow(list.FighterOrder, goneSlots);
            list.StageOrder = Follow(list.StageOrder, goneStages);
        }
        return changed;
    }

    /// <summary>
    /// Take the removed new places out of a saved order, and renumber every new line
    /// that came after one of them.
    /// </summary>
    static List<OrderEntry>? Follow(List<OrderEntry>? order, List<int> gone)
    {
        // Nothing to do returns the same list object, or null.
        if (order is null || gone.Count == 0) return order;
        // New is 1-based and gone is 0-based. With gone {1}, New 2 is dropped, New 3 becomes 2,
        // and New 1 stays.
        return order.Where(e => !e.IsNew || !gone.Contains(e.New - 1))
                    .Select(e => !e.IsNew ? e
                                          : OrderEntry.Added(e.New - gone.Count(g => g < e.New - 1)))
                    .ToList();
    }

    /// <summary>
    /// The copies that go when these do: candidates, and copies the going ones need,
    /// that the project does not use otherwise and no loaded copy that stays needs.
    /// Empty means nothing more goes.
    /// </summary>
    public static List<InstalledCopy> PlanDrops(GameProject project,
        System.Collections.Generic.HashSet<string> usedIds,
        System.Collections.Generic.IEnumerable<InstalledCopy> candidates,
        List<InstalledCopy> gone)
    {
        var everyone = ProjectSaver.Copies(project);
        var loaded = ProjectPlaces.OnInOrder(project);
        // Going copies are tracked by folder name, ignoring case.
        var goneIds = new System.Collections.Generic.HashSet<string>(
            gone.Select(c => c.FolderName), StringComparer.OrdinalIgnoreCase);
        // What only the going copies used no longer ties anything to the project.
        var tied = new System.Collections.Generic.HashSet<string>(usedIds, StringComparer.OrdinalIgnoreCase);
        // The going copies' own ids stop counting as used, so they cannot hold anything back.
        foreach (var c in gone) tied.Remove(c.Id);
        var pool = candidates.ToList();
        var drop = new List<InstalledCopy>();

        // This repeats until a pass drops nothing, so chains of needs are followed. Each repeat
        // adds a folder to goneIds, and such folders are skipped, so the loop ends.
        for (bool again = true; again;)
        {
            again = false;
            // What is on its way out so far.
            var going = everyone.Where(c => goneIds.Contains(c.FolderName)).Concat(gone).ToList();
            // Both the given candidates and any copy a going copy needs are considered.
            foreach (var copy in pool.Concat(everyone.Where(c => going.Any(g => NeedsOf(g).Any(n => Provides(c, n))))).ToList())
            {
                // A copy that is already going, or still used by the project, stays.
                if (goneIds.Contains(copy.FolderName) || tied.Contains(copy.Id)) continue;
                // A copy goes only if no loaded copy that stays needs it. A copy needing itself
                // does not count.
                if (!loaded.Any(o => !goneIds.Contains(o.FolderName) && o.FolderName != copy.FolderName
                                   && NeedsOf(o).Any(n => Provides(copy, n))))
                {
                    goneIds.Add(copy.FolderName);
                    drop.Add(copy);
                    again = true;
                }
            }
        }
        // Only the extra copies are returned. gone itself is not in this list.
        return drop;
    }

    /// <summary>
    /// Turn a copy off in a project and delete its folder.
    /// Returns an error message, or null when it went.
    /// </summary>
    public static string? RemoveCopy(GameProject project, InstalledCopy copy)
    {
        try
        {
            // The copy is turned off first. If the delete then fails, it stays off with its folder
            // still there, and the message is returned.
            ProjectSaver.TurnOff(project, copy);
            Directory.Delete(copy.Folder, recursive: true);
            return null;
        }
        catch (Exception ex) { return "Couldn't remove " + copy.Name + ": " + ex.Message; }
    }
}
