namespace Alrovio.App.Services;

/// <summary>
/// Which attires a project's wrestlers put in their slots: each place is
/// either one of the game's own attires or one a mod on the project's load
/// order adds. An entry in the project decides for its wrestler; without one
/// the game's own attires are used.
/// </summary>
public static class SlotRules
{
    /// <summary>The story wrestlers, whose game attire numbers change what the match uses them as.</summary>
    public static readonly IReadOnlyList<string> Heroes = ["BRIGGS", "TANK", "PROOF", "SPIDER"];

    /// <summary>
    /// Always at least one place, even when attires is zero or negative: 3 gives game attires 1, 2,
    /// 3, and 0 gives just game attire 1.
    /// </summary>
    public static List<SlotPlace> GamesOwn(int attires) => [.. Enumerable.Range(1, Math.Max(attires, 1)).Select(SlotPlace.Own)];
    /// <summary>
    /// True only for the game's attires in their own order, one per place: game attires 2, 1 or 1,
    /// 3 don't count, and neither does a list of the wrong length.
    /// </summary>
    public static bool IsGamesOwn(IReadOnlyList<SlotPlace> places, int attires) =>
        places.Count == Math.Max(attires, 1) && places.Select((p, i) => p.IsGame && p.Game == i + 1).All(same => same);

    /// <summary>A wrestler's attires as the project sets them - the game's own when the project has none for it.</summary>
    public static List<SlotPlace> Of(ProjectList list, string wrestler, int attires)
    {
        // The first entry whose name matches, ignoring case, wins. A copy is returned, so a
        // caller's edits don't change the project until Set is called.
        foreach (var (name, places) in list.Slots)
            if (name.Equals(wrestler, StringComparison.OrdinalIgnoreCase)) return [.. places];
        return GamesOwn(attires);
    }

    /// <summary>
    /// Files the wrestler's attires in the project's list - taken out of it
    /// when they're just the game's own.
    /// </summary>
    public static void Set(ProjectList list, string wrestler, IReadOnlyList<SlotPlace> places, int attires)
    {
        // This is set even when the call only removes an entry.
        list.HasRoster = true;
        var at = list.Slots.FindIndex(s => s.Wrestler.Equals(wrestler, StringComparison.OrdinalIgnoreCase));
        // A list equal to the game's own is stored as no entry at all. Of then gives the same
        // places back through GamesOwn.
        if (IsGamesOwn(places, attires))
        {
            if (at >= 0) list.Slots.RemoveAt(at);
            return;
        }
        // An existing entry keeps its stored name's casing; only its places change.
        if (at >= 0) list.Slots[at] = (list.Slots[at].Wrestler, [.. places]);
        else list.Slots.Add((wrestler, [.. places]));
    }

    /// <summary>Why another attires can't be given, null if it can.</summary>
    public static string? WhyNotAdd(IReadOnlyList<SlotPlace> places) =>
        places.Count >= 3 ? "A slot holds 3 attires at most." : null;
    /// <summary>Why one can't be taken away - a slot keeps at least one.</summary>
    public static string? WhyNotRemove(IReadOnlyList<SlotPlace> places) =>
        places.Count > 1 ? null : "A slot keeps at least one attire.";

    /// <summary>
    /// At three places the list comes back unchanged, as a copy, with no error. WhyNotAdd gives the
    /// reason.
    /// </summary>
    public static List<SlotPlace> Add(IReadOnlyList<SlotPlace> places, SlotPlace place) =>
        WhyNotAdd(places) != null ? [.. places] : [.. places, place];
    /// <summary>
    /// A list of one, or an index out of range, gives back an unchanged copy.
    /// </summary>
    public static List<SlotPlace> Remove(IReadOnlyList<SlotPlace> places, int index) =>
        WhyNotRemove(places) != null || index < 0 || index >= places.Count ? [.. places] : [.. places.Where((_, i) => i != index)];
    /// <summary>
    /// An out-of-range index matches no place, so the copy comes back unchanged.
    /// </summary>
    public static List<SlotPlace> Change(IReadOnlyList<SlotPlace> places, int index, SlotPlace place) =>
        [.. places.Select((p, i) => i == index ? place : p)];
    public static List<SlotPlace> Move(IReadOnlyList<SlotPlace> places, int from, int to)
    {
        var list = places.ToList();
        if (from < 0 || from >= list.Count || to < 0 || to >= list.Count || from == to) return list;
        // Inserting into the shortened list puts the item at `to` in the result: [A, B, C] moved 0
        // to 2 gives [B, C, A].
        var moved = list[from]; list.RemoveAt(from); list.Insert(to, moved); return list;
    }

    /// <summary>
    /// What putting a whole wrestler in a slot gives: the attires it brought
    /// along first, then the slot's current ones once they run out, up to
    /// three.
    /// </summary>
    public static List<SlotPlace> PutWhole(IReadOnlyList<SlotPlace> current, IReadOnlyList<SlotPlace> wrestlerAttires)
    {
        var taken = wrestlerAttires.Take(3).ToList();
        // The slot's places fill in only past the brought ones: current [G1, G2, G3] with brought
        // [X, Y] gives [X, Y, G3], and current [G1] gives [X, Y].
        return [.. taken.Concat(current.Skip(taken.Count)).Take(3)];
    }

    /// <summary>The places that take an attire from a mod other than the given one.</summary>
    public static List<SlotPlace> Others(IReadOnlyList<SlotPlace> places, string modId) =>
        places.Where(p => !p.IsGame && !p.Mod.Equals(modId, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>The wrestler's place tag, saying which of its look that place is as the story uses it.</summary>
    public static string StoryTag(string gameWrestler, int gameAttires, IReadOnlyList<SlotPlace> places, int place)
    {
        // Trimmed and upper-cased to match Heroes and to be written in the tag.
        var wrestler = gameWrestler.Trim().ToUpperInvariant();
        // An empty tag for anyone else, and for a place outside 1..gameAttires.
        if (!Heroes.Contains(wrestler) || place < 1 || place > gameAttires) return "";
        var shown = place <= places.Count ? places[place - 1] : null;
        // An empty place, or one holding a different game attire, gives OWN LOOK. A mod's attire,
        // or the game attire of the same number, gives STORY LOOK.
        return shown == null || shown.IsGame && shown.Game != place
            ? $"STORY: {Possessive(wrestler)} OWN LOOK {place}" : $"STORY LOOK {place}";
    }

    /// <summary>
    /// Examples: "BRIGGS" gives "BRIGGS'", "TANK" gives "TANK'S", and "Tank" gives "Tank's". A
    /// lowercase letter anywhere picks the lowercase "'s".
    /// </summary>
    public static string Possessive(string name) =>
        name + (name.EndsWith('s') || name.EndsWith('S') ? "'" : name.Any(char.IsLower) ? "'s" : "'S");
}
