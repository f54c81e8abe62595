namespace Alrovio.Core.MoveFormat;

using System.Numerics;

/// <summary>
/// The move catalogue read from the movesets: every move's descriptor slots, its type (the first
/// in <see cref="TypeOrder"/> among its slots' types), and the follow-ups reached from grapples
/// (pins, submissions and holds), standing strikes (combo follow-ups) and hard or running strikes
/// (parry pairs), each with the move it follows.
/// </summary>
public sealed class Catalog
{
    public Game Game { get; }
    readonly OrderedDictionary<int, SortedSet<int>> _slots = new();
    readonly OrderedDictionary<int, string> _types = new();
    readonly OrderedDictionary<int, int> _parent = new();

    public IReadOnlyDictionary<int, SortedSet<int>> Slots => _slots;
    public IReadOnlyDictionary<int, string> Types => _types;
    public IReadOnlyDictionary<int, int> Parent => _parent;

    // The action types in order of precedence.
    public static readonly IReadOnlyList<string> TypeOrder =
    [
        "front grapple", "back grapple", "Blazin' from the front", "Blazin' from behind",
        "Irish whip catch", "running catch at an edge", "corner move", "grapple across the ropes",
        "ring-edge grapple", "ground grapple", "standing strike", "hard strike", "running attack",
        "strike at a runner", "ground strike", "rising strike", "aerial", "taunt", "intro", "victory",
    ];
    public static readonly IReadOnlySet<string> Grapples = new HashSet<string>
    {
        "front grapple", "back grapple", "Blazin' from the front", "Blazin' from behind",
        "Irish whip catch", "running catch at an edge", "corner move", "grapple across the ropes",
        "ring-edge grapple", "ground grapple",
    };

    public Catalog(Game game)
    {
        Game = game;
        foreach (int[] movesets in game.Movesets)
            for (int descriptor = 0; descriptor < movesets.Length; descriptor++)
            {
                int entry = movesets[descriptor];
                // 0xFFFF marks an empty entry; descriptors with no slot type are skipped too, so
                // every move in _slots has a type.
                if (entry == 0xFFFF || Spec.SlotType(descriptor) is null) continue;
                // Only the low 12 bits name the move, e.g. 0x3012 gives move 0x012.
                int move = entry & 0xFFF;
                if (!_slots.TryGetValue(move, out var descriptors)) _slots[move] = descriptors = new();
                descriptors.Add(descriptor);
            }
        foreach ((int move, var descriptors) in _slots)
        {
            var found = descriptors.Select(Spec.SlotType).ToHashSet();
            // First throws when none of the move's slot types appears in TypeOrder.
            _types[move] = TypeOrder.First(found.Contains);
        }

        // The loop walks a snapshot because _types grows inside it; children added here are not
        // visited, so grapple follow-ups go one level deep.
        foreach (var (move, type) in _types.ToList())
        {
            int[] snap = game.Moves[move];
            if (Grapples.Contains(type) && snap[29] != 0)
            {
                int child = snap[29];
                // A pin is flagged on the grapple itself (bit 512); a submission is flagged on the
                // child (bit 128); anything else is a hold.
                string ctype = (snap[24] & 512) != 0 ? "pin"
                    : (game.Moves[child][24] & 128) != 0 ? "submission" : "hold";
                // A move that already has a type keeps it, and the first grapple to reach a child
                // stays its parent.
                _types.TryAdd(child, ctype);
                _parent.TryAdd(child, move);
            }
        }

        // Combo follow-ups chain on from standing strikes and from each other, so they take a
        // few passes; parry pairs then follow hard strikes and running attacks once.
        for (int rounds = 0; rounds < 4; rounds++)
            foreach (var (move, type) in _types.ToList())
            {
                // Each round walks a snapshot, so it extends every chain by one link; four rounds
                // reach four follow-ups past a standing strike.
                int child = game.Moves[move][30];
                // A move already typed is never retyped, which also ends a chain that loops back
                // on itself.
                if (child == 0 || type is not ("standing strike" or "combo follow-up") || _types.ContainsKey(child)) continue;
                _types[child] = "combo follow-up";
                _parent[child] = move;
            }
        foreach (var (move, type) in _types.ToList())
        {
            int child = game.Moves[move][30];
            // Parry pairs take one link only, and never displace a type given earlier.
            if (child == 0 || type is not ("hard strike" or "running attack") || _types.ContainsKey(child)) continue;
            _types[child] = "parry pair";
            _parent[child] = move;
        }
    }

    /// <summary>The lowest descriptor slot a move plays in; null when it has none.</summary>
    public int? FirstSlot(int r) =>
        _slots.TryGetValue(r, out var d) && d.Count > 0 ? d.Min() : null;
}
