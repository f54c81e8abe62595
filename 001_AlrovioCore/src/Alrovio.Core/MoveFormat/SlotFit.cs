using System.Text.Json.Nodes;

namespace Alrovio.Core.MoveFormat;

/// <summary>
/// Which slots a move "fits", keyed off its `type` and a few optional fields of the move.
/// Consecutive slots are one group, and a move always fits whole groups. Returned as a set so a
/// slot on the boundary of two role groups can fit either.
/// </summary>
public static class SlotFit
{
    /// <summary>
    /// Inclusive on both ends, so the count is to - from + 1; R(35, 38) gives 35, 36, 37, 38. A to
    /// of from - 1 gives an empty array, and anything lower makes Enumerable.Range throw on the
    /// negative count.
    /// </summary>
    private static int[] R(int from, int to) => [.. Enumerable.Range(from, to - from + 1)];

    /// <summary>All consecutive-slot groups; a move's group is the group containing its first slot.</summary>
    public static readonly IReadOnlyList<int[]> Groups =
    [
        R(1, 17), R(21, 25), R(29, 32), [33, 34], [35, 36], [37, 38], [39, 40], [41],
        R(46, 53), R(54, 58), [59], [60], [61], [62], [63], [64], [65], [66], [67], [68], [69],
        [70], [71], [72], [73, 74], [75, 76], [77, 78, 94], [79], [80], [81], [82], [83],
        [84, 85], R(86, 89), [90], [92], [93], [95, 96],
    ];

    /// <summary>`generated_from` for a move-request slot: its full group, or empty if it belongs to none.</summary>
    public static int[] GroupOf(int slot) =>
        Groups.FirstOrDefault(g => g.Contains(slot)) ?? [];

    /// <summary>Union of the full groups of <paramref name="slots"/> — what a move occupying exactly those slots fits.</summary>
    public static HashSet<int> ForSlots(IEnumerable<int> slots) =>
        slots.SelectMany(GroupOf).ToHashSet();

    /// <summary>
    /// Slots a move of this `type`, <paramref name="move"/> fits — a `type` alone is too coarse
    /// (a taunt's destination depends on its kind, a grapple across the ropes on its side).
    /// Empty set = no rule, leave it wherever it is.
    /// </summary>
    public static HashSet<int> ForMove(string type, JsonObject move) => type switch
    {
        "front grapple" or "Blazin' from the front" => [.. Enumerable.Range(1, 17)],
        "back grapple" or "Blazin' from behind" => [.. Enumerable.Range(21, 25 - 21 + 1)],
        "Irish whip catch" => [.. Enumerable.Range(29, 32 - 29 + 1)],
        "corner move" => [.. Enumerable.Range(33, 34 - 33 + 1)],
        "grapple across the ropes" => MoveRole(move, "on the apron") is { } side
            ? Reduce(Spec.RopesApron, v => v == side, R(35, 38))
            : Fit(R(35, 38)),
        "ring-edge grapple" => [.. Enumerable.Range(39, 40 - 39 + 1)],
        "running catch at an edge" => [41],
        "hard strike" or "standing strike" => [.. Enumerable.Range(46, 53 - 46 + 1)],
        "running attack" => [.. Enumerable.Range(54, 58 - 54 + 1)],
        "strike at a runner" => [.. Enumerable.Range(59, 59 - 59 + 1)],
        // 60-63: a `from` picks its slot; no `from` is the whole block.
        "ground strike" => MoveRole(move, "from") is { } from
            ? Reduce(Spec.GroundStrikeFrom, v => v == from, R(60, 63))
            : Fit(R(60, 63)),
        "rising strike" => [.. Enumerable.Range(64, 64 - 64 + 1)],
        // 65-72: the attacker's and opponent's positions pick the slot; lacking either, the whole block.
        "ground grapple" => move?["position"] is JsonObject position
            && position["at"]?.ToString() is { } at
            && position["opponent"]?.ToString() is { } opp
            ? Reduce(Spec.GroundPosition, v => v.Item1 == at && v.Item2 == opp, R(65, 72))
            : Fit(R(65, 72)),
        "aerial" => MoveRole(move, "kind") is { } kind
            ? Reduce(Spec.AerialKinds, v => v == kind, Spec.AerialKinds.Keys)
            : Fit(Spec.AerialKinds.Keys),
        "taunt" => MoveRole(move, "kind") is { } tk
            ? Reduce(Spec.TauntKinds, v => v == tk, Spec.TauntKinds.Keys)
            : Fit(Spec.TauntKinds.Keys),
        // 84-85 are the entrance; the exit song is its own group, 95-96.
        "intro" => [.. Enumerable.Range(84, 85 - 84 + 1)],
        "victory" => [.. Enumerable.Range(95, 96 - 95 + 1)],
        _ => [],
    };

    /// <summary>The string value of an optional move field, if set.</summary>
    private static string? MoveRole(JsonObject move, string key) => (move?[key] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;

    /// <summary>The full groups of <paramref name="slots"/>.</summary>
    internal static HashSet<int> Fit(IEnumerable<int> slots) => ForSlots(slots);

    /// <summary>
    /// Reduce slot candidates to the table's slots whose value matches; with no match, all of
    /// <paramref name="all"/>. Either way widened to full groups.
    /// </summary>
    internal static HashSet<int> Reduce<T>(IReadOnlyDictionary<int, T> table, Func<T, bool> matches, IEnumerable<int> all)
    {
        // Materialised once, so Count is tested without running matches a second time. The keys
        // come from a dictionary, so a slot can appear at most once.
        var hit = table.Where(kv => matches(kv.Value)).Select(kv => kv.Key).ToList();
        // The fallback to all applies only when nothing matched, never as well as a match. Fit
        // then widens every slot to its whole group, so a single hit on 37 yields {37, 38}. A slot
        // that lies in no group contributes nothing, so the result can be empty.
        return Fit(hit.Count > 0 ? hit : all);
    }
}
