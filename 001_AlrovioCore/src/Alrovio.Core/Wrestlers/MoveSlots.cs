/*
 * Builds the whole slot table once, on the class's first use, from three helpers. Pad makes four
 * directional slots with consecutive numbers, From turns one of Spec's dictionaries into slots
 * keyed by its numbers, and G wraps slots into a titled group. The slot numbers written here are
 * set by hand, so they have to stay in step with the move files. Find and GroupOf both search the
 * finished list from the start, so the first group holding a number wins.
 */
using Alrovio.Core.MoveFormat;

namespace Alrovio.Core.Wrestlers;

/// <summary>
/// The moveset's slots as a player reaches them, in the game's own reading order: each group's
/// title, its input and a note, and per slot the buttons and the situation. The game holds no such
/// table; the groups follow <see cref="SlotFit.Groups"/> and <see cref="Spec"/>'s kinds, and the
/// inputs are the tool's own wording: □ strike, △ hard strike, ○ grapple, ✕ run, R1 Blazin'.
/// </summary>
public static class MoveSlots
{
    /// <summary>
    /// The direction order that Pad and the strike groups count in: up, right, down, left, so the
    /// first of each four slots is the up input.
    /// </summary>
    static readonly string[] Ways = ["↑", "→", "↓", "←"];

    /// <summary>
    /// Four slots numbered first to first+3 in Ways order, each with its own input pair; Pad(5,
    /// "○", ...) gives 5 ↑○, 6 →○, 7 ↓○ and 8 ←○.
    /// </summary>
    static MoveSlot[] Pad(int first, string button, string situation) =>
        [.. Ways.Select((w, i) => new MoveSlot(first + i, [w, button], situation))];

    static SlotGroup G(string title, string[] input, string note, params MoveSlot[] slots) => new(title, input, note, slots);

    /// <summary>
    /// One slot per entry of a Spec dictionary, in the dictionary's enumeration order: the key
    /// becomes the slot number and text turns the value into the situation. Every slot from one
    /// call shares the same input array.
    /// </summary>
    static MoveSlot[] From<T>(IReadOnlyDictionary<int, T> kinds, string[] input, Func<T, string> text) =>
        [.. kinds.Select(kv => new MoveSlot(kv.Key, input, text(kv.Value)))];

    /// <summary>
    /// Groups keep this order in the list, and slots keep the order given within a group, including
    /// the spread arrays from Pad and the Ways selections.
    /// </summary>
    public static IReadOnlyList<SlotGroup> Groups { get; } =
    [
        G("Front Grapples", ["○"], "Tap ○ facing the opponent, then a direction and a button",
            [.. Pad(1, "□", "front grapple"), .. Pad(5, "○", "front grapple")]),
        G("Strong Front Grapples", ["hold", "○"], "Hold ○ facing the opponent, then a direction and a button",
            [.. Pad(9, "□", "strong front grapple"), .. Pad(13, "○", "strong front grapple")]),
        G("Blazin' Move from the Front", ["R1"], "With the Blazin' meter full, in a front grapple",
            new MoveSlot(17, ["R1", "○"], "front grapple, Blazin'")),
        G("Back Grapples", ["○"], "Grapple from behind, then a direction and a button",
            [.. Pad(21, "○", "from behind")]),
        G("Blazin' Move from Behind", ["R1"], "With the Blazin' meter full, grappling from behind",
            new MoveSlot(25, ["R1", "○"], "from behind, Blazin'")),
        G("Irish Whip", ["○", "✕"], "Whip the opponent to the ropes and catch them coming back",
            [.. Pad(29, "○", "the opponent running back")]),
        G("Corner", ["○"], "The opponent in the corner",
            new MoveSlot(33, ["○"], "opponent in the corner"), new MoveSlot(34, ["↑", "○"], "opponent in the corner")),
        G("Across the Ropes", ["○"], "One wrestler in the ring, the other on the apron",
            From(Spec.RopesApron, ["○"], on => on == "opponent" ? "opponent on the apron" : "from the apron")),
        G("Ring Edge", ["○"], "The opponent against the ropes",
            new MoveSlot(39, ["○"], "opponent at the ropes"), new MoveSlot(40, ["↑", "○"], "opponent at the ropes")),
        G("Running Catch", ["✕", "○"], "Catching a runner at the ring's edge",
            new MoveSlot(41, ["✕", "○"], "runner at the edge")),
        G("Strikes", ["□"], "Standing, facing the opponent",
            [.. Ways.Select((w, i) => new MoveSlot(46 + i, [w, "□"], "standing strike")),
             .. Ways.Select((w, i) => new MoveSlot(50 + i, [w, "△"], "hard strike"))]),
        G("Running Attacks", ["✕"], "While running",
            [.. Ways.Select((w, i) => new MoveSlot(54 + i, ["✕", w, "□"], "running")),
             new MoveSlot(58, ["✕", "△"], "running")]),
        G("Strike at a Runner", ["□"], "The opponent running at you",
            new MoveSlot(59, ["□"], "opponent running")),
        G("Ground Strikes", ["□"], "The opponent down",
            From(Spec.GroundStrikeFrom, ["□"], from => from)),
        G("Rising Strike", ["□"], "Getting up", new MoveSlot(64, ["□"], "getting up")),
        G("Ground Grapples", ["○"], "Grappling a downed opponent",
            From(Spec.GroundPosition, ["○"], p => $"at the {p.Wrestler}, opponent {p.Posture}")),
        G("Aerials", ["○"], "From the turnbuckle, the apron or the ropes",
            From(Spec.AerialKinds, ["○"], kind => kind)),
        G("Intro", [], "The entrance", new MoveSlot(84, [], "entrance"), new MoveSlot(85, [], "entrance")),
        G("Taunts", ["R1"], "Showing off",
            From(Spec.TauntKinds, ["R1"], kind => kind)),
        G("Victory", [], "The win", new MoveSlot(95, [], "victory"), new MoveSlot(96, [], "victory")),
    ];

    /// <summary>
    /// Walks every group's slots in order; with no slot of that number it returns FirstOrDefault's
    /// default.
    /// </summary>
    public static MoveSlot? Find(int slot) => Groups.SelectMany(g => g.Slots).FirstOrDefault(s => s.Slot == slot);

    /// <summary>
    /// The first group whose slots include the number, or FirstOrDefault's default when none does.
    /// </summary>
    public static SlotGroup? GroupOf(int slot) => Groups.FirstOrDefault(g => g.Slots.Any(s => s.Slot == slot));

    /// <summary>The text of an input token that is not a face button.</summary>
    public static string ChipText(string token) => token switch
    {
        "hold" => "HOLD",
        _ => token,
    };
}
