/*
 * Defines the move bank format as static tables: closed word lists, id-to-name maps for windows,
 * sounds and slots, switch-bit vocabularies, frame key words and a registry of move types. The
 * helpers S, U and B build sets and bit dictionaries by copying and extending earlier ones, so the
 * field initializers depend on their textual order. The static constructor then registers each
 * move type through Typ into TypesTable, which is exposed read-only as Types. SlotType searches
 * that registry by slot number, and Endings reads ending clip codes out of a game's executable
 * image.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrovio.Core.MoveFormat;

/// The move bank format: option vocabularies, switch bits, frame key words, and the
/// move types with the slots, roles, fields and switches each of them takes.
public static class Spec
{
    /// <summary>
    /// NEVER and NONE are frame values that the word maps below (FrameKeys, SingleKeys,
    /// WindowFrameWords) print as words instead of numbers. NEVER becomes "never", and NONE becomes
    /// "end" or "none" depending on the key.
    /// </summary>
    public const int NEVER = 2046;
    public const int NONE = 2047;

    /// Switch flag bit for the repeat penalty.
    public const uint FirstTimeOnly = 0x10000000;

    // ----- closed option vocabularies -----
    public static readonly IReadOnlyList<string> Areas = ["head", "body", "arms", "legs", "whole body"];
    /// <summary>
    /// Matches Areas entry for entry except the last one, which is "none" here and "whole body" in
    /// Areas.
    /// </summary>
    public static readonly IReadOnlyList<string> Hits = ["head", "body", "arms", "legs", "none"];
    /// <summary>
    /// Both sides get their entries in the same order: collarbone, shoulder, elbow, fist for the
    /// arms and hip, knee, ankle for the legs, left side before right.
    /// </summary>
    public static readonly IReadOnlyList<string> BodyPoints = ["pelvis", "hips", "belly", "chest", "neck", "head",
        "left collarbone", "left shoulder", "left elbow", "left fist", "right collarbone", "right shoulder", "right elbow", "right fist",
        "left hip", "left knee", "left ankle", "right hip", "right knee", "right ankle", "both arms", "both legs", "whole body"];
    /// <summary>
    /// These names are kept exactly as written, including the parenthesised hints.
    /// </summary>
    public static readonly IReadOnlyList<string> Reactions = ["head snap", "twisting snap (hooks, chops)", "doubles over (body shots)",
        "knee buckles (leg kicks)", "low blow (sinks and falls)", "big arch back", "head snap, second kind"];
    /// <summary>
    /// Index 0, "where they are", is the only entry that names no place.
    /// </summary>
    public static readonly IReadOnlyList<string> Leaves = ["where they are", "in the ring", "outside on the floor", "on the apron"];

    /// Window ids and what each one is.
    public static readonly OrderedDictionary<int, string> WindowWhat = new OrderedDictionary<int, string>
    {
        [1] = "ropes, own side 1", [2] = "ropes, own side 2", [3] = "ropes, own side 3", [4] = "ropes, nearest side", [5] = "ropes, corner",
        [6] = "ring shakes", [7] = "top rope, right hand", [8] = "middle rope, right hand", [9] = "bottom rope, right hand",
        [10] = "top rope, left hand", [11] = "middle rope, left hand", [12] = "bottom rope, left hand",
        [13] = "top rope, both hands", [14] = "middle rope, both hands", [15] = "bottom rope, both hands",
        [16] = "top rope, right foot", [17] = "middle rope, right foot", [18] = "bottom rope, right foot",
        [19] = "top rope, left foot", [20] = "middle rope, left foot", [21] = "bottom rope, left foot",
        [22] = "top rope, both feet", [23] = "middle rope, both feet", [24] = "bottom rope, both feet",
        [25] = "screen shake", [26] = "extra hit",
    };
    /// The sound table.
    public static readonly OrderedDictionary<uint, string> Sounds = new OrderedDictionary<uint, string>
    {
        [9] = "Footstep", [31] = "Footstep, running", [11] = "Swing", [4] = "Grab", [0] = "Hit", [55] = "Struggle",
        [29] = "Slap", [3] = "Body hit", [6] = "Impact on the floor", [8] = "Block", [56] = "Body on the mat",
        [7] = "Heavy fall", [5] = "Stomp", [10] = "Ropes", [28] = "Clap", [13] = "Grunt", [73] = "Hurt cry",
        [65555] = "Voice: intro line", [65556] = "Voice: win line",
        [58] = "Special punch", [68] = "Special kick", [57] = "Special corkscrew", [71] = "Special chest hit",
        [69] = "Special (chest, women)", [70] = "Special (behind)",
        [17] = "Crowd: knockdown cheer", [65554] = "FLEX shout", [65538] = "Music event",
        [65541] = "Crowd bed: start", [65542] = "Crowd bed: stop",
        [65545] = "Quieten the game", [65544] = "Sound back to normal",
        [65547] = "Blazin' sound: start", [65548] = "Blazin' sound: stop",
        [65559] = "Controller vibration",
    };
    /// <summary>
    /// The four corners are listed in a fixed order around the ring: far right, near right, near
    /// left, far left.
    /// </summary>
    public static readonly IReadOnlyList<string> Corners = ["far right corner", "near right corner", "near left corner", "far left corner"];

    /// <summary>
    /// Both keys and values cover 0 to 3 exactly once, so the map is a one-to-one shuffle with
    /// nothing lost or repeated; for example, key 1 gives 3 and key 3 gives 2.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, int> CornerOffset = new Dictionary<int, int>
    {
        [0] = 1, [1] = 3, [2] = 0, [3] = 2,
    };

    // ----- option-field membership sets -----
    private static readonly HashSet<int> GR_M = S(0, 1, 2, 3, 5, 6, 12, 13, 14, 15, 16, 26);
    /// <summary>
    /// This holds the same numbers as GR_M but is a separate set, so the two can be changed
    /// independently.
    /// </summary>
    private static readonly HashSet<int> DMG_M = S(0, 1, 2, 3, 5, 6, 12, 13, 14, 15, 16, 26);
    /// <summary>
    /// U copies DMG_M into a new set and adds the extras, so DMG_M itself is not changed. This only
    /// works because DMG_M is declared above: static fields initialise in textual order, and a
    /// field placed later would still be null here and make U throw.
    /// </summary>
    private static readonly HashSet<int> ST_M = U(DMG_M, 7, 8, 9, 11);
    /// <summary>
    /// AIR_M shares 7, 8 and 9 with ST_M but adds 10, 19 and 25 instead of 11.
    /// </summary>
    private static readonly HashSet<int> AIR_M = U(DMG_M, 7, 8, 9, 10, 19, 25);

    // ----- switch vocabularies -----
    private static readonly OrderedDictionary<uint, string> COMMON_B = new()
    {
        [0x08000000] = "no damage", [FirstTimeOnly] = "repeat penalty", [0x20000000] = "counts for combos",
    };
    /// <summary>
    /// Each B call returns a fresh copy that extends the one before it. COMMON_B, then GRAPPLE_B,
    /// then STAGE_B form a chain, so every bit in a parent also appears in every descendant, listed
    /// first and in the parent's order.
    /// </summary>
    private static readonly OrderedDictionary<uint, string> GRAPPLE_B = B(COMMON_B, (0x00800000, "receiver counts as standing"));
    /// <summary>
    /// The bits 0x000004 and 0x000008 are also added, with the same words, to the corner move's
    /// switches in the static constructor.
    /// </summary>
    private static readonly OrderedDictionary<uint, string> STAGE_B = B(GRAPPLE_B,
        (0x000100, "rope break"), (0x000004, "receiver stays down"), (0x000002, "attacker ends knocked down"),
        (0x000008, "reversed facing"), (0x200000, "held wrestler can't crawl to the ropes"), (0x400000, "corner hold"));
    /// <summary>
    /// AIR_B also uses 0x00000008, but with a different word than STAGE_B, because the two
    /// dictionaries descend separately from COMMON_B.
    /// </summary>
    private static readonly OrderedDictionary<uint, string> AIR_B = B(COMMON_B, (0x00000008, "backflip"),
        (0x00000040, "knocks them flat on the back"), (0x00000100, "never hits a lying opponent"),
        (0x00000200, "cover into a pin"), (0x00000010, "rolled-away landing"), (0x00100000, "turn round into the cover"));
    /// <summary>
    /// Called with no extras, B gives a plain copy of COMMON_B, which the static constructor
    /// extends further into strikeB.
    /// </summary>
    private static readonly OrderedDictionary<uint, string> STRIKE_B = B(COMMON_B);
    /// <summary>
    /// TAUNT_B is built directly rather than with B, so it leaves out COMMON_B's "no damage" bit
    /// while keeping the other two bits.
    /// </summary>
    private static readonly OrderedDictionary<uint, string> TAUNT_B = new()
    {
        [FirstTimeOnly] = "repeat penalty", [0x20000000] = "counts for combos",
    };

    // ----- role sets by group -----
    private static readonly HashSet<int> GA = S(2, 3, 4, 7, 10, 11, 16, 17);
    /// <summary>
    /// GRC is GA without 7, plus 8, 9 and 12.
    /// </summary>
    private static readonly HashSet<int> GRC = S(2, 3, 4, 8, 9, 10, 11, 12, 16, 17);
    private static readonly HashSet<int> STK = S(0, 1, 2, 3, 8, 11, 16, 17);
    private static readonly HashSet<int> AIRP = S(0, 1, 2, 3, 5, 6, 8, 10, 11, 16, 17);
    private static readonly HashSet<int> LAND = S(2, 3, 8, 10, 11, 16, 17);
    private static readonly HashSet<int> TAUNT = S(2, 3, 7, 11, 15, 16, 17);
    private static readonly HashSet<int> SCENE = S(14, 15, 16, 17);
    private static readonly HashSet<int> PARRY = S(2, 3, 4, 8, 9, 10, 11, 16, 17);
    private static readonly HashSet<int> REACH = S(0, 1, 2, 3, 11, 16, 17);

    /// <summary>
    /// STAGE_ROLES holds eight roles: the two loops, each with its own set, and six
    /// released/finish/broken-up roles. Those six share one list of numbers, but because S runs
    /// inside the Select lambda, each role gets its own HashSet instance.
    /// </summary>
    private static readonly MoveRole[] STAGE_ROLES =
    [
        new("attacker loop", S(2, 3, 4, 7, 8, 11, 16, 17)), new("receiver loop", S(2, 3, 4, 8, 11, 12, 16, 17)),
        .. new[] { "attacker released", "receiver released", "attacker finish", "receiver finish", "attacker broken up", "receiver broken up" }
            .Select(r => new MoveRole(r, S(2, 3, 4, 7, 8, 9, 10, 11, 16, 17))),
    ];
    /// <summary>
    /// PAIR shares the GA and GRC set instances, and this one array is handed to every grapple type
    /// that uses it.
    /// </summary>
    private static readonly MoveRole[] PAIR =
    [
        new("attacker", GA), new("receiver", GRC),
    ];

    // ----- the types -----
    private static readonly OrderedDictionary<string, MoveType> TypesTable = new();
    /// <summary>
    /// Types is a read-only view over TypesTable. Because Spec has an explicit static constructor,
    /// any first access to a static member runs all the initializers and every Typ call, so readers
    /// never see a partly filled registry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, MoveType> Types = TypesTable;
    public static readonly IReadOnlyDictionary<int, string> AerialKinds = new OrderedDictionary<int, string>
    {
        [73] = "top rope onto a standing opponent", [74] = "top rope onto a standing opponent",
        [75] = "top rope onto a downed opponent", [76] = "top rope onto a downed opponent",
        [77] = "dive out of the ring", [78] = "dive out of the ring", [94] = "dive out of the ring",
        [79] = "apron to the floor", [80] = "apron to the floor",
        [81] = "apron into the ring", [82] = "apron into the ring", [83] = "springboard",
    };
    /// <summary>
    /// The aerial type is registered with f21 set to null. Per-kind values can be found by going
    /// through AerialKinds and then this map; for example, slot 77 gives "dive out of the ring",
    /// which gives 1.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> AerialF21 = new Dictionary<string, int>
    {
        ["top rope onto a standing opponent"] = 3, ["top rope onto a downed opponent"] = 1,
        ["dive out of the ring"] = 1, ["apron to the floor"] = 3, ["apron into the ring"] = 1, ["springboard"] = 3,
    };
    public static readonly IReadOnlyList<MoveRole> DownedRoles =
    [
        new("dive", AIRP), new("landing or cover", LAND), new("rolled-away landing", LAND),
        new("miss", LAND), new("landing without a cover", LAND),
    ];
    public static readonly IReadOnlyDictionary<int, string> TauntKinds = new OrderedDictionary<int, string>
    {
        [86] = "standing", [87] = "standing", [88] = "standing", [89] = "Blazin'", [90] = "crouched",
        [92] = "turnbuckle", [93] = "apron",
    };
    /// <summary>
    /// The keys 60–63 are exactly the ground strike slots R(60, 64), and GroundStrikeF19 uses the
    /// same keys.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> GroundStrikeFrom = new OrderedDictionary<int, string>
    {
        [60] = "standing", [61] = "running", [62] = "standing, opponent half down", [63] = "running, opponent half down",
    };
    public static readonly IReadOnlyDictionary<int, int> GroundStrikeF19 = new Dictionary<int, int>
    {
        [60] = 2, [61] = 3, [62] = 0, [63] = 3,
    };
    /// <summary>
    /// The keys 35–38 are exactly the slots of "grapple across the ropes", R(35, 39).
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> RopesApron = new Dictionary<int, string>
    {
        [35] = "opponent", [36] = "opponent", [37] = "attacker", [38] = "attacker",
    };
    /// For each ground grapple slot: which end of the downed opponent, and in what posture.
    public static readonly IReadOnlyDictionary<int, (string Wrestler, string Posture)> GroundPosition =
        new Dictionary<int, (string Wrestler, string Posture)>
        {
            // The keys 65–72 are exactly the ground grapple slots R(65, 73). Head and feet each
            // get the same four postures.
            [65] = ("head", "face up"), [66] = ("head", "face down"),
            [69] = ("head", "sitting"), [70] = ("head", "on all fours"),
            [67] = ("feet", "face up"), [68] = ("feet", "face down"),
            [71] = ("feet", "sitting"), [72] = ("feet", "on all fours"),
        };

    /// The two wrestler-frame keys.
    public static readonly IReadOnlyDictionary<string, FrameKey> FrameKeys = new OrderedDictionary<string, FrameKey>
    {
        ["hit window"] = new(0, 1, new OrderedDictionary<int, string> { [NEVER] = "never", [NONE] = "end" }),
        ["can't be grabbed"] = new(2, 3, new OrderedDictionary<int, string> { [NONE] = "end" }),
    };
    /// <summary>
    /// The key numbers here (4–9 and 12) do not overlap the pairs 0/1 and 2/3 used by FrameKeys.
    /// </summary>
    public static readonly IReadOnlyList<SingleKey> SingleKeys =
    [
        new(4, "pushed together until", new OrderedDictionary<int, string> { [NONE] = "end" }),
        new(5, "takeoff", new OrderedDictionary<int, string> { [NONE] = "none" }),
        new(6, "landing", new OrderedDictionary<int, string> { [NONE] = "end" }),
        new(7, "replay mark", new OrderedDictionary<int, string> { [NONE] = "none" }),
        new(8, "impact", new OrderedDictionary<int, string> { [NONE] = "none" }),
        new(9, "release", new OrderedDictionary<int, string> { [NONE] = "none" }),
        new(12, "damage frame", new OrderedDictionary<int, string> { [NEVER] = "never", [NONE] = "end" }),
    ];
    /// The value words written after the two frame numbers.
    public static readonly IReadOnlyDictionary<int, string> WindowFrameWords = new OrderedDictionary<int, string> { [NONE] = "end" };

    /// <summary>
    /// Registration order sets the iteration order of Types, and so also the order in which
    /// SlotType searches.
    /// </summary>
    static Spec()
    {
        // strikeB is the base for every strike type. Standing strike receives this instance
        // itself, while the other strike types get their own copies through B(strikeB).
        var strikeB = B(STRIKE_B, (0x00010000, "also hits sitting or kneeling"), (0x00020000, "also hits lying down"));
        // This is the only place the reversible dictionary is used: front grapple gets it. Back
        // grapple, the ropes, ring-edge and ground grapples each build an equal but separate
        // dictionary.
        var reversible = B(GRAPPLE_B, (0x00000001, "can be reversed"));

        Typ("front grapple", R(1, 17), PAIR, U(GR_M, 22, 29, 27), reversible, 3);
        // Back grapple is the only type that passes sw2000: false.
        Typ("back grapple", R(21, 25), PAIR, U(GR_M, 29, 27), B(GRAPPLE_B, (0x00000001, "can be reversed")), 1, sw2000: false);
        // Both Blazin' types, the Irish whip catch and the running catch pass the shared GRAPPLE_B
        // instance, so they have no "can be reversed" bit.
        Typ("Blazin' from the front", [17], PAIR, U(GR_M, 4, 29, 27), GRAPPLE_B, 5);
        Typ("Blazin' from behind", [25], PAIR, U(GR_M, 4, 29, 27), GRAPPLE_B, 5);
        // Hold, pin and submission have no slots, so SlotType never returns them. They share
        // STAGE_ROLES, DMG_M and STAGE_B.
        Typ("hold", [], STAGE_ROLES, DMG_M, STAGE_B, 1);
        Typ("pin", [], STAGE_ROLES, DMG_M, STAGE_B, 1);
        Typ("submission", [], STAGE_ROLES, DMG_M, STAGE_B, 1);
        Typ("Irish whip catch", R(29, 33), [new("reach", REACH), new("catcher", GA), new("runner", GRC)],
            U(GR_M, 29, 27), GRAPPLE_B, 3);
        Typ("running catch at an edge", [41], [new("reach", REACH), new("catcher", GA), new("runner", GRC)],
            U(GR_M, 7, 8, 9, 29, 27), GRAPPLE_B, 1);
        // GA.Where(f => f != 4) feeds U a filtered sequence, so the new sets leave out 4 while GA
        // and GRC themselves stay unchanged.
        Typ("corner move", [33, 34],
            [new("attacker", U(GA.Where(f => f != 4))), new("receiver", U(GRC.Where(f => f != 4)))],
            U(GR_M, 29, 27),
            B(GRAPPLE_B, (0x00100000, "lead-in onto the top turnbuckle"), (0x000004, "receiver stays down"), (0x000008, "reversed facing")),
            1, fill: new() { ["bits"] = 0x400001 });
        // R(35, 39) covers slots 35–38, leaving 39 and 40 to the ring-edge grapple on the next
        // line.
        Typ("grapple across the ropes", R(35, 39), PAIR, U(GR_M, 29, 27), B(GRAPPLE_B, (0x00000001, "can be reversed")), 1);
        Typ("ring-edge grapple", [39, 40], PAIR, U(GR_M, 22, 29, 27), B(GRAPPLE_B, (0x00000001, "can be reversed")), 1);
        Typ("ground grapple", R(65, 73), PAIR, U(GR_M, 29, 27), B(GRAPPLE_B, (0x00000001, "can be reversed")), 1);
        Typ("standing strike", R(46, 50), [new("striker", STK)], U(ST_M, 23, 30), strikeB, 1,
            fill: new() { ["bits"] = 0x800000 });
        Typ("combo follow-up", [], [new("striker", STK)], U(ST_M, 23, 30), B(strikeB), 1,
            fill: new() { ["bits"] = 0x800000 });
        Typ("hard strike", R(50, 54), [new("striker", STK)], U(ST_M, 30), B(strikeB), 1);
        // The parrier and the striker share the same PARRY set instance, and the type uses
        // COMMON_B itself.
        Typ("parry pair", [], [new("parrier", PARRY), new("striker", PARRY)], DMG_M, COMMON_B, 1);
        Typ("running attack", R(54, 59), [new("striker", STK)], U(ST_M, 18, 30), B(strikeB), 1,
            fill: new() { ["f10"] = 2 });
        Typ("strike at a runner", [59], [new("striker", STK)], ST_M, B(strikeB), 1);
        Typ("ground strike", R(60, 64), [new("striker", STK)], U(DMG_M, 7, 8, 9), STRIKE_B, 1);
        Typ("rising strike", [64], [new("striker", STK)], ST_M, B(strikeB), 1,
            fill: new() { ["f20"] = 2 });
        // Slots come from the keys of AerialKinds: 73–83 and 94.
        Typ("aerial", AerialKinds.Keys, [new("diver", AIRP)], AIR_M, AIR_B, null);
        // Slots come from the keys of TauntKinds, so 91 is not included.
        Typ("taunt", TauntKinds.Keys, [new("taunter", TAUNT)], S(1, 2, 26), TAUNT_B, 1);
        // Intro and victory get an empty field set and an empty switch dictionary rather than
        // null.
        Typ("intro", [84, 85], [new("wrestler", SCENE)], new HashSet<int>(), new OrderedDictionary<uint, string>(), 1);
        Typ("victory", [95, 96], [new("wrestler", SCENE)], new HashSet<int>(), new OrderedDictionary<uint, string>(), 1);
    }

    /// <summary>
    /// If a name is registered twice, the later entry replaces the earlier one in TypesTable and
    /// keeps the earlier entry's position.
    /// </summary>
    private static void Typ(
        string name,
        IEnumerable<int> slots,
        MoveRole[] roles,
        IReadOnlySet<int> fields,
        OrderedDictionary<uint, string> switches,
        int? f21,
        bool sw2000 = true,
        Dictionary<string, int> fill = null)
    {
        // The spread enumerates the slots right here, so a lazy Range from R is turned into
        // concrete values once. A null fill becomes an empty dictionary.
        TypesTable[name] = new MoveType(
            name,
            [.. slots],
            roles,
            fields,
            switches,
            f21,
            sw2000,
            (IReadOnlyDictionary<string, int>)(fill ?? new Dictionary<string, int>()));
    }

    /// <summary>
    /// R is half-open: R(1, 17) gives 1 through 16. Enumerable.Range throws straight away if
    /// toExclusive is less than from, because the count would be negative.
    /// </summary>
    private static IEnumerable<int> R(int from, int toExclusive) => Enumerable.Range(from, toExclusive - from);

    /// Names each ending code; codes 51-78 take the clip named by the position
    /// words stored in the executable.
    public static Dictionary<int, string> Endings(Game game)
    {
        // A new dictionary is built on every call, so callers can change the result without
        // affecting other callers.
        var d = new Dictionary<int, string>
        {
            [0] = "standing (code 0)", [1] = "standing", [2] = "standing, turned", [3] = "crouched (Q601)",
            [4] = "groggy", [21] = "slumped in the corner", [22] = "slumped in the corner (code 22)",
        };
        // The span must reach at least offset 0x137AA8 + 112. Otherwise the slice or the 4-byte
        // read throws.
        ReadOnlySpan<byte> elf = game.Elf.Span;
        for (int i = 0; i < 28; i++)
        {
            // Entry i is a little-endian 32-bit value located 4 * i bytes past the table start;
            // for example, i = 3 is read at 0x137AA8 + 12.
            int c = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(elf[(0x137AA8 + 4 * i)..]);
            int code = 51 + i;
            string clip = game.ClipName(c);
            // The special cases are checked before the parity rule. Code 75 gives "sitting"; 72,
            // 74 and 76 give "on all fours"; every other code is "face up" when odd (51, 73) and
            // "face down" when even (52, 78).
            if (code == 75) d[code] = $"sitting ({clip})";
            else if (code is 72 or 74 or 76) d[code] = $"on all fours ({clip})";
            else d[code] = $"lying face {(code % 2 != 0 ? "up" : "down")} ({clip})";
        }
        return d;
    }

    /// <summary>
    /// Duplicate values collapse into one entry.
    /// </summary>
    private static HashSet<int> S(params int[] v) { var h = new HashSet<int>(); foreach (int x in v) h.Add(x); return h; }
    /// <summary>
    /// U returns a new set holding everything in a plus b, leaving both inputs unchanged.
    /// </summary>
    private static HashSet<int> U(IEnumerable<int> a, params int[] b) { var h = new HashSet<int>(); foreach (int x in a) h.Add(x); foreach (int x in b) h.Add(x); return h; }
    private static OrderedDictionary<uint, string> B(OrderedDictionary<uint, string> a, params (uint, string)[] more)
    {
        var d = new OrderedDictionary<uint, string>();
        // A key that already exists keeps its position in the OrderedDictionary and only has its
        // text replaced.
        foreach (var kv in a) d[kv.Key] = kv.Value;
        foreach (var (k, v) in more) d[k] = v;
        return d;
    }

    public static string SlotType(int slot)
    {
        // SlotType returns the first registered type whose slots contain the slot. Gaps such as
        // 18–20, 26–28 or 42–45 return null; for example, 37 gives "grapple across the ropes".
        foreach (var t in Types.Values) if (t.Slots.Contains(slot)) return t.Name;
        return null;
    }
}
