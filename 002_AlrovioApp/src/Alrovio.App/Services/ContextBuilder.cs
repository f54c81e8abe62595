/*
 * Builds the context a previewed move plays in: one chain of segments per wrestler, made of
 * lead-ins, the edited move's roles, the opponent's reaction and the way back to the stance, plus
 * the starts that place both wrestlers. Build is the main entry. It branches on the part's type
 * (holds, strikes, ground strikes, aerials, everything else) and returns the tracks with the
 * picture at which the move begins. Catalog clips are looked up by name through _ids, decoded once
 * into _clips and turned into segments by Play. Edited roles are read from the document's role
 * binaries, and After supplies each chain's tail. Picture counts come from frames as ceil(frames ×
 * 100 / speed) + 1.
 */
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.App.Services;

/// <summary>
/// Everything the move editor puts around the viewer's move: the lead-ins that bring
/// both wrestlers to their starts, the placement the game would solve, the opponent's
/// reaction and the way each wrestler gets back to the stance afterwards.
/// </summary>
public sealed class ContextBuilder
{
    private readonly Game _game;
    private readonly Alrovio.Core.Pose.Skeleton _sk;
    /// <summary>
    /// Ending codes mapped to their words. After reads the clip name inside a word's last
    /// parentheses, and Ending maps a word back to its code.
    /// </summary>
    private readonly IReadOnlyDictionary<int, string> _endings;

    /// <summary>
    /// ApronStance is an index into the shared clip names, used for the apron stance. RopeLine is
    /// the |X| or |Z| beyond which EndsOutside treats the hips as outside the ropes. ApronSpot is
    /// the X where a wrestler stands on the apron, facing 270.
    /// </summary>
    private const int ApronStance = 10;
    private const double RopeLine = 35;
    private const double ApronSpot = 38.5;
    /// <summary>
    /// Length of both the diver's L301 cover and the opponent's L305 pinned segment when an aerial
    /// ends in a cover.
    /// </summary>
    private const int CoverPictures = 150;

    public ContextBuilder(Game game, Alrovio.Core.Pose.Skeleton skeleton,
        IReadOnlyDictionary<int, string> endings)
    {
        _game = game;
        _sk = skeleton;
        _endings = endings;
        // Shared clips get ids offset by 10000, so one integer key space covers both catalogs and
        // PlayOf can split them apart again. TryAdd keeps the first id for a repeated name, and
        // shared names go in first, so a name found in both lists resolves to the shared clip.
        for (var i = 0; i < game.SharedClipNames.Count; i++)
            _ids.TryAdd(game.SharedClipNames[i], 10000 + i);
        for (var i = 0; i < game.ClipNames.Count; i++)
            _ids.TryAdd(game.ClipNames[i], i);
    }
    /// <summary>
    /// Field initializers run before the constructor body, so _ids already exists when the loops
    /// above fill it.
    /// </summary>
    private readonly Dictionary<string, int> _ids = new();

    /// <summary>
    /// Decodes a catalog clip on first use and caches it by id, so each clip's bytes are read at
    /// most once per builder.
    /// </summary>
    private Clip ClipOf(int id) => _clips.TryGetValue(id, out var c)
        ? c : _clips[id] = Clip.Read(_game.ClipBytes(id), _sk);
    private readonly Dictionary<int, Clip> _clips = new();

    /// <summary>
    /// The play settings row for a clip id. Ids under 10000 index Plays directly; larger ids drop
    /// the offset, so 10003 reads SharedPlays[3].
    /// </summary>
    private int[] PlayOf(int id) => id < 10000 ? _game.Plays[id] : _game.SharedPlays[id - 10000];

    /// <summary>
    /// A clip as played: forward, `pictures` pictures, carrying its own speed and
    /// looping flag. Null when the catalog doesn't name it.
    /// </summary>
    private Segment? Play(string name, int? pictures = null, bool blend = true,
        SegmentStart mode = SegmentStart.Continue, Start? at = null, string note = "")
    {
        // A name missing from both catalogs gives null. Callers either test for null or pass the
        // result through a null-skipping Add.
        if (!_ids.TryGetValue(name, out var id))
            return null;
        var c = ClipOf(id);
        var f = PlayOf(id);
        // A zero or negative speed falls back to 100, which also keeps the default picture count
        // below finite.
        var speed = f[16] > 0 ? f[16] : 100;
        var shakes = new List<ShakeCue>();
        // Only values from 0 to 2046 count. Negatives and 2047 or above (2047 is what WindowFrame
        // writes for "end") add no cue. The cue comes four pictures after the value.
        if (f[8] >= 0 && f[8] < 2047)
            shakes.Add(new ShakeCue(f[8] + 4, null));
        var ropes = new List<RopeWindow>();
        // Four window slots of three integers each, starting at index 18: from, to and kind. For
        // example, w = 2 reads f[24], f[25] and f[26]. Kind 25 adds a cue at each in-range end,
        // shaped as ShakesOf shapes screen-shake windows. Kinds that RopeBend.Bends accepts become
        // rope windows, and any other kind is dropped.
        for (var w = 0; w < 4; w++)
        {
            var from = f[18 + 3 * w];
            var to = f[19 + 3 * w];
            var what = f[20 + 3 * w];
            if (what == 25)
                shakes.AddRange(new[] { from, to }.Where(v => v >= 0 && v < 2047)
                    .Select(v => new ShakeCue(v + 4, 5)));
            else if (RopeBend.Bends(what))
                ropes.Add(new RopeWindow(from, to, what));
        }
        // Bit 0 of f[17] is passed on as the loop flag. Without an explicit count, a clip whose
        // last frame is 59 plays 60 pictures at speed 100 and 119 at speed 50 (ceil(118) + 1).
        return new Segment(name, c, speed, (f[17] & 1) != 0,
            pictures ?? (int)Math.Ceiling(c.LastFrame * 100.0 / speed) + 1,
            blend, mode, at, false, -1, 0, note)
        {
            Tag = MoveExport.SoundsJson(_game, name),
            Shakes = shakes,
            RopeWindows = ropes,
        };
    }

    /// <summary>
    /// The screen shakes one role's settings carry: its impact, and the start and end
    /// of each screen-shake window, four pictures late.
    /// </summary>
    public static IReadOnlyList<ShakeCue> ShakesOf(
        System.Text.Json.Nodes.JsonObject settings, int lastFrame)
    {
        var cues = new List<ShakeCue>();
        // The role's impact frame becomes one cue four pictures late. PyJson.TryInt must accept
        // the value and it must be under 2047.
        if (settings["impact"] is System.Text.Json.Nodes.JsonValue impJ
            && PyJson.TryInt(impJ, out var imp) && imp < 2047)
            cues.Add(new ShakeCue(imp + 4, null));
        if (settings["windows"] is System.Text.Json.Nodes.JsonArray wins)
            foreach (var w in wins)
            {
                if (w is not System.Text.Json.Nodes.JsonObject o) continue;
                // Only windows whose "what" is the text "screen shake" add cues here. Every other
                // window kind is skipped, including rope-bending ones, which RopesOf handles.
                if ((o["what"]?.ToString()) != "screen shake") continue;
                // Each end that reads as an integer below 2047 gives a cue four pictures late. An
                // end written as "end" fails TryInt and adds nothing.
                foreach (var which in new[] { "from", "to" })
                    if (o[which] is System.Text.Json.Nodes.JsonValue jv
                        && PyJson.TryInt(jv, out var v) && v < 2047)
                        cues.Add(new ShakeCue(v + 4, 5));
            }
        return cues;
    }

    /// <summary>
    /// The rope windows one role's settings carry: each window whose kind bends the ropes.
    /// </summary>
    public static IReadOnlyList<RopeWindow> RopesOf(System.Text.Json.Nodes.JsonObject settings)
    {
        var windows = new List<RopeWindow>();
        if (settings["windows"] is not System.Text.Json.Nodes.JsonArray wins)
            return windows;
        foreach (var w in wins)
        {
            if (w is not System.Text.Json.Nodes.JsonObject o)
                continue;
            // Both ends must parse through WindowFrame, so "end" becomes 2047 and a window with a
            // missing or unreadable end is skipped.
            if (!(WindowFrame(o["from"]) is { } from && WindowFrame(o["to"]) is { } to))
                continue;
            // The kind is either stored as a number or as a name looked up by value in
            // Spec.WindowWhat. An unmatched name yields the default key, which then goes through
            // RopeBend.Bends like any other code.
            var what = o["what"] is JsonValue wv && PyJson.TryInt(wv, out var wi) ? (int)wi
                : Spec.WindowWhat.FirstOrDefault(kv => kv.Value == o["what"]?.ToString()).Key;
            if (RopeBend.Bends(what))
                windows.Add(new RopeWindow(from, to, what));
        }
        return windows;
    }

    /// <summary>
    /// A stance held for `pictures` pictures; A101 where the style has none.
    /// </summary>
    private Segment Stance(int style, int pictures,
        SegmentStart mode = SegmentStart.Continue, Start? at = null, bool blend = true)
        => Play(_game.SharedClipNames[Math.Clamp(style, 0, 9)], pictures, blend, mode, at,
                "the stance")
            ?? Play("A101", pictures, blend, mode, at, "the stance")!;

    /// <summary>
    /// A null word, or a word no code maps to, gives 1. Code 1 falls to After's last branch, so the
    /// wrestler simply returns to the stance. If several codes share a word, the first one the
    /// dictionary enumerates wins.
    /// </summary>
    private static int Ending(string? word, IReadOnlyDictionary<int, string> endings)
    {
        if (word is null)
            return 1;
        var found = endings.FirstOrDefault(kv => kv.Value == word);
        return found.Value is not null ? found.Key : 1;
    }

    /// <summary>
    /// The rest of one wrestler's chain after an ending code: the way back up (from a
    /// crouch, doubled over, groggy, slumped in the corner or lying), then the stance.
    /// </summary>
    private (List<Segment> Segments, string Note) After(int code, bool own, int style,
        int hit, ContextChoices ch, int maxHealth = 240)
    {
        var list = new List<Segment>();
        void Add(Segment? s)
        {
            if (s is not null)
                list.Add(s);
        }
        var time = "";
        // Codes 51 to 78 are the lying endings. The word's text inside its last parentheses names
        // the lying clip: a word ending in "(V102)" gives V102, and a word with no parenthesis
        // gives V101. The slice drops the word's final character.
        if (code is >= 51 and <= 78)
        {
            var word = _endings.GetValueOrDefault(code, "");
            var open = word.LastIndexOf('(');
            var state = open < 0 ? "V101" : word[(open + 1)..^1];
            // Code 75 gets up like a knockout, and codes 72, 74 and 76 like a pin. Of the
            // remaining codes, odd ones use the J10x rise and even ones J20x.
            var ko = code == 75;
            var pin = code is 72 or 74 or 76;
            var fall = code % 2 != 0;
            // Health left after the hit, never below 1. For example, 50 percent of 240 is 120, and
            // a hit of 40 leaves 80.
            var rest = Math.Max(1, (ch.HealthPercent * maxHealth) / 100 - hit);
            // How hard the wrestler gets up: from the hit and the health left.
            var damage = 0;
            if (!own)
            {
                // Continuing the example, pct is 33.3 and hit 40 gives damage 2, because the hit
                // thresholds are tested before the health ones. A hit of 20 with 200 health left
                // (83 percent) gives 0. Knockouts and pins cap damage at 2, so their rise never
                // goes past K304 or K404.
                var pct = 100.0 * rest / maxHealth;
                damage = hit >= 55 ? 3
                    : hit >= 40 ? 2
                    : pct <= 25 ? 2
                    : pct <= 50 ? 1
                    : hit >= 30 ? 1
                    : 0;
                if (ko || pin)
                    damage = Math.Min(damage, 2);
            }
            // Damage only raises the clip number: 0 gives K302, K402, J101 or J201, and fall
            // damage 2 gives J103. A wrestler's own move always keeps damage 0.
            var rise = ko ? $"K30{2 + damage}" : pin ? $"K40{2 + damage}" : fall ? $"J10{1 + damage}" : $"J20{1 + damage}";
            if (own)
            {
                time = $"the wrestler's own move ends lying ({state}): up at once with {rise} → J105 → the stance";
            }
            else
            {
                // The time lying down grows with the hit and shrinks with the health and
                // momentum left; mashing halves it.
                var rolled = Math.Max(0, (int)(1.5 * hit + 150) - (rest + ch.Momentum) / 2 - 80) * 2;
                if (ch.Mashing)
                    rolled /= 2;
                var lay = Play(state, Math.Max(1, rolled), note: rolled <= 1 ? "lies 1 picture" : $"lies {rolled} pictures");
                // The lying clip is marked Wait. Only the receiver side lies here; the attacker's
                // own move goes straight to the rise.
                if (lay is not null)
                    list.Add(lay with { Wait = true });
                time = $"lies in {state} for {Math.Max(1, rolled)} picture{(rolled <= 1 ? "" : "s")} → gets up with {rise} → J105 → the stance";
            }
            // Both sides play the rise and then J105. Either one is skipped if its clip isn't in
            // the catalog.
            Add(Play(rise));
            Add(Play("J105"));
        }
        else if (code == 2)
        {
            Add(Play("J105"));
            time = "crouched → J105 stands up turning to face the attacker → the stance";
        }
        else if (code == 3)
        {
            Add(Play("Q601"));
            time = "Q601 doubled over → the stance";
        }
        else if (code == 4)
        {
            Add(Play("Q501", 60));
            Add(Play("Q502"));
            time = "groggy Q501 → Q502 → the stance";
        }
        else if (code is 21 or 22)
        {
            Add(Play("G104", 60));
            Add(Play("G106"));
            time = "slumped in the corner G104 → G106 steps out → the stance";
        }
        else
            time = "standing → the stance";
        // Every branch, including the standing default, ends in 40 pictures of the wrestler's
        // style stance.
        list.Add(Stance(style, 40));
        return (list, time);
    }

    /// <summary>
    /// The move's damage.hit, or the fallback when the damage object or its hit is missing. Build
    /// passes 2 for holds.
    /// </summary>
    private static int HitOf(JsonObject move, int fallback)
        => move["damage"] is JsonObject d && PyJson.TryInt(d["hit"], out var h) ? (int)h : fallback;

    /// <summary>
    /// A word that isn't in the list, or a null word, gives 0, the list's first entry.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> list, string? word)
    {
        for (var i = 0; i < list.Count; i++)
            if (list[i] == word) return i;
        return 0;
    }

    /// <summary>
    /// The lead-ins the game plays before a ground grapple, a corner move or a taunt:
    /// one list per wrestler (the attacker first), or null when the game has none.
    /// </summary>
    public List<Segment>[]? GameLeadIns(PartDoc part, int attackerStyle, int receiverStyle)
    {
        var move = part.Move;
        switch (part.Type)
        {
            case "ground grapple":
            {
                // The opponent's position defaults to face up, with the attacker at the head
                // unless "at" is "feet".
                var position = move["position"] as JsonObject;
                var lies = position?["opponent"]?.ToString() ?? "face up";
                var atFeet = position?["at"]?.ToString() == "feet";
                var pose = lies switch
                {
                    "face down" => "V102",
                    "sitting" => "K301",
                    "on all fours" => "K401",
                    _ => "V101",
                };
                // The lying opponent is placed at the origin on the ring's surface height, 10.5,
                // facing 0, and its hips (point 3 at frame 0) are measured in the world from
                // there.
                var lyingAt = new Start(new Vec3d(0, 10.5, 0), 0);
                var lying = Play(pose, 40, false, SegmentStart.Fresh, lyingAt, "lying, waiting");
                if (lying is null)
                    return null;
                var posed = PoseEngine.Pose(_sk, lying.Clip, 0);
                var hips = lyingAt.ToWorld(posed.Point(3));
                var turn = lyingAt.Facing + ChainPlayer.TurnOf(_sk, posed);
                // For face-down and all-fours poses the line the attacker stands on is flipped 180
                // from the body's turn.
                var along = turn + (lies is "face down" or "on all fours" ? 180 : 0);
                // A positive distance stands the attacker beyond the feet; a negative one stands
                // it behind the head. For example, along 0 and face up, the feet spot is hips +
                // (0, 0, 18.5) facing 180, and the head spot is hips + (0, 0, −14.5) facing 0.
                // Either way the attacker faces the body.
                var distance = atFeet
                    ? lies switch { "sitting" => 18.0, "on all fours" => 17.5, _ => 18.5 }
                    : lies switch { "sitting" => -8.5, "on all fours" => -15.5, _ => -14.5 };
                var rad = along * Math.PI / 180;
                var standAt = new Start(new Vec3d(hips.X + Math.Sin(rad) * distance, 10.5,
                    hips.Z + Math.Cos(rad) * distance), atFeet ? along + 180 : along);
                // The attacker holds its stance for 12 pictures at that spot, unblended, then the
                // J502 approach starts fresh from the same spot when the catalog has it.
                var attacker = new List<Segment> { Stance(attackerStyle, 12, SegmentStart.Fresh, standAt, false) };
                var approach = Play("J502", null, true, SegmentStart.Fresh, standAt, "the approach, crouching");
                if (approach is not null)
                    attacker.Add(approach);
                return new[] { attacker, new List<Segment> { lying } };
            }
            case "corner move":
            {
                // The receiver slumps in the corner facing 225, the direction of the ring's centre
                // from (31, 31). The attacker's spot is 7.5 ahead of it in the receiver's frame,
                // brought down to the surface height, facing back at the receiver.
                var slumped = new Start(new Vec3d(31, 10.5, 31), 225);
                var front = slumped.ToWorld(new Vec3d(0, 0, 7.5));
                front.Y = 10.5;
                var walkedIn = new Start(front, slumped.Facing + 180);
                var receiver = new List<Segment>();
                var attacker = new List<Segment>();
                var slump = Play("D402", 30, false, SegmentStart.Fresh, slumped, "slumped in the corner");
                if (slump is not null)
                    receiver.Add(slump);
                var walk = Play("D401", 30, false, SegmentStart.Fresh, walkedIn, "walked in, 7.5 in front of the opponent");
                if (walk is not null)
                    attacker.Add(walk);
                // The turnbuckle lead-in adds H401 to the attacker and H402 to the receiver after
                // the corner clips.
                if (move["lead-in"]?.ToString() == "onto the top turnbuckle")
                {
                    var up = Play("H401", note: "onto the top turnbuckle");
                    if (up is not null)
                        attacker.Add(up);
                    var lifted = Play("H402", note: "onto the top turnbuckle");
                    if (lifted is not null)
                        receiver.Add(lifted);
                }
                // If either wrestler got no clip, there is no lead-in at all. The attacker's list
                // comes first, as for the other types.
                return receiver.Count != 0 && attacker.Count != 0 ? new[] { attacker, receiver } : null;
            }
            case "taunt":
            {
                if (move["kind"]?.ToString() == "turnbuckle")
                {
                    // CornerPoint + Along(225, 8) is (29.34, 10.5, 29.34), about 8 in from the
                    // post on the diagonal, facing 45 toward the post.
                    var perch = new Start(CornerPoint + Along(225, 8), 45);
                    var climb = new List<Segment> { Stance(attackerStyle, 15, SegmentStart.Fresh, perch, false) };
                    var up = Play("H102", note: "climbs onto the top turnbuckle");
                    if (up is not null)
                        climb.Add(up);
                    var waiting = Play("H201", 20, note: "on top, waiting");
                    if (waiting is not null)
                        climb.Add(waiting);
                    // A taunt's lead-in has one list, the taunting wrestler's.
                    return new[] { climb };
                }
                if (move["kind"]?.ToString() == "apron")
                {
                    var spot = new Start(new Vec3d(ApronSpot, 10.5, 0), 270);
                    var stance = Play(_game.SharedClipNames[ApronStance], 20, false, SegmentStart.Fresh, spot, "the apron stance");
                    return stance is null ? null : new[] { new List<Segment> { stance } };
                }
                return null;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// For turnbuckle and apron taunts, the wrestler's tail is 40 more pictures of waiting on top
    /// or of the apron stance instead of After's way back. Other taunts and other types give null,
    /// so Build falls back to After.
    /// </summary>
    private System.ValueTuple<List<Segment>, string>? TauntAfter(PartDoc part)
    {
        if (part.Type != "taunt") return null;
        var kind = part.Move["kind"]?.ToString();
        var rec = kind switch
        {
            "turnbuckle" => Play("H201", 40, note: "on top, waiting"),
            "apron" => Play(_game.SharedClipNames[ApronStance], 40, note: "the apron stance"),
            _ => null,
        };
        if (rec is null) return null;
        return (new List<Segment> { rec },
            kind == "turnbuckle" ? "H201: back to waiting on top" : "the apron stance");
    }

    /// <summary>
    /// Where each wrestler stands when the move starts: for a hold that follows the
    /// document's first part, where that part's grapple leaves them; otherwise where the
    /// game's lead-ins end. Null when neither applies.
    /// </summary>
    public Start[]? GameStarts(MoveDocument doc, PartDoc part, int attackerStyle, int receiverStyle)
    {
        // This branch covers a hold, pin or submission that follows the document's first part,
        // provided that part has at least two roles. The recursive call is for Parts[0] itself, so
        // it never re-enters this branch.
        if (part.Type is "hold" or "pin" or "submission"
            && !ReferenceEquals(part, doc.Parts[0]) && doc.Parts[0].Roles.Count >= 2)
        {
            var first = doc.Parts[0];
            var starts = GameStarts(doc, first, attackerStyle, receiverStyle)
                ?? Placement.For(first.Type, 2).Item1;
            var clip0 = Clip.Read(first.Roles[0].Bin, _sk);
            var speed0 = PyJson.TryInt(first.Roles[0].Settings["speed"], out var s0) && s0 > 0 ? (int)s0 : 100;
            // Both wrestlers run for the number of pictures derived from role 0's clip and speed,
            // so both ends are taken at the same moment of the grapple.
            var pictures = (int)Math.Ceiling(clip0.LastFrame * 100.0 / speed0) + 1;
            var ends = new Start[2];
            for (var k = 0; k < 2; k++)
            {
                var clip = k == 0 ? clip0 : Clip.Read(first.Roles[1].Bin, _sk);
                var speed = PyJson.TryInt(first.Roles[k].Settings["speed"], out var sv) && sv > 0 ? (int)sv : 100;
                var seg = new Segment(first.Roles[k].Role, clip, speed, false, pictures, false,
                    SegmentStart.Fresh, starts[Math.Min(k, starts.Length - 1)], false, -1, 0, "");
                // The grapple is run as a one-segment chain, and the start that would follow it
                // becomes where this wrestler begins the hold.
                ends[k] = ChainPlayer.NextStart(_sk, ChainPlayer.Run(_sk, new[] { seg }, seg.Start!.Value));
            }
            return ends;
        }
        var leads = GameLeadIns(part, attackerStyle, receiverStyle);
        // Otherwise each lead-in list is run from its first segment's start, and its following
        // start is the wrestler's start. With no lead-ins the result is null.
        return leads?.Select(l => ChainPlayer.NextStart(_sk,
            ChainPlayer.Run(_sk, l, l[0].Start.GetValueOrDefault()))).ToArray();
    }

    /// <summary>
    /// A direction in degrees from an offset. Facing 0 points along +Z and 90 along +X, matching
    /// Along.
    /// </summary>
    private static double FacingTo(double dx, double dz) => Math.Atan2(dx, dz) * 180 / Math.PI;

    /// <summary>
    /// An offset of length d in the direction a facing points, in the floor plane. For example,
    /// Along(90, 10) is (10, 0, 0) and Along(225, 8) is about (−5.66, 0, −5.66).
    /// </summary>
    private static Vec3d Along(double facing, double d)
        => new(Math.Sin(facing * Math.PI / 180) * d, 0, Math.Cos(facing * Math.PI / 180) * d);

    // The reaction clips each reaction index maps to, by strength.
    private static readonly string[] Light = { "Q101", "Q103", "Q105", "Q107", "R111", "Q109", "Q101" };
    private static readonly string[] Big = { "Q201", "Q201", "Q203", "Q205", "R111", "Q201", "Q201" };
    private static readonly string[] Down = { "R101", "R103", "R105", "R107", "R111", "R101", "R109" };

    /// <summary>The corner post the corner lead-ins measure from.</summary>
    private static readonly Vec3d CornerPoint = new(35, 10.5, 35);

    /// <summary>The bone each body point names.</summary>
    private static readonly int[] PointBone =
    {
        1, 3, 4, 5, 6, 8, 10, 11, 12, 14, 16, 17, 18, 20, 25, 26, 29, 35, 36, 39,
    };

    /// <summary>
    /// A frame number as written in a role's settings: the number itself, or the word
    /// "end" for the clip's last frame. Null for anything else.
    /// </summary>
    private static double? FrameWord(System.Text.Json.Nodes.JsonNode? v, int last)
    {
        // A stored integer is returned as is. The text "end" gives the clip's last frame, and any
        // other value gives null, leaving the caller's default to apply.
        if (v is System.Text.Json.Nodes.JsonValue jv && PyJson.TryInt(jv, out var n))
            return n;
        return (v?.ToString()) == "end" ? last : null;
    }

    /// <summary>A window's frame: the number itself, or 2047 for "end".</summary>
    internal static int? WindowFrame(JsonNode? v)
    {
        // Unlike FrameWord, "end" maps to the 2047 sentinel rather than a clip's frame, so rope
        // windows can be read without a clip.
        if (v is JsonValue jv && PyJson.TryInt(jv, out var n))
            return (int)n;
        return v?.ToString() == "end" ? 2047 : null;
    }

    /// <summary>
    /// The role's ending word, or null when the setting is absent, which Ending turns into code 1.
    /// </summary>
    private static string? Label(RoleDoc r) => r.Settings["ending"]?.ToString();

    /// <summary>
    /// An aerial's setup: the diver's lead-in (a climb to the top turnbuckle, a wait on
    /// the apron or at the ropes), the flight, and where the opponent waits.
    /// Null when the part isn't an aerial.
    /// </summary>
    public AerialSetup? Aerial(MoveDocument doc, PartDoc part, int attackerStyle, int receiverStyle,
        int? slot = null)
    {
        if (part.Type != "aerial" || part.Roles.Count == 0)
            return null;
        var move = part.Move;
        // A slot that Spec.AerialKinds knows overrides the move's own kind, and a move with
        // neither gets the standing top-rope dive.
        var kind = slot is { } s && Spec.AerialKinds.TryGetValue(s, out var forSlot) ? forSlot
            : move["kind"]?.ToString() ?? "top rope onto a standing opponent";
        var diver1 = part.Roles[0];
        var diver = Clip.Read(diver1.Bin, _sk);
        // Missing settings default the take-off to frame 0, and the landing and the hit window's
        // start to the dive clip's last frame.
        var takeoff = FrameWord(diver1.Settings["takeoff"], diver.LastFrame) ?? 0;
        var landing = FrameWord(diver1.Settings["landing"], diver.LastFrame) ?? diver.LastFrame;
        var window = FrameWord((diver1.Settings["hit window"] as System.Text.Json.Nodes.JsonObject)?["from"], diver.LastFrame) ?? diver.LastFrame;
        // Without contact points the diver's contact is body point 1, and without "aims at" the
        // target on the opponent is point 2.
        var contact = move["contact points"] is System.Text.Json.Nodes.JsonArray cps && cps.Count > 0 ? IndexOf(Spec.BodyPoints, cps[0]?.ToString()) : 1;
        var aims = move["aims at"] is { } av ? IndexOf(Spec.BodyPoints, av.ToString()) : 2;
        // Reach is a percentage of 70, with 50 when it is absent: 50 gives 35 and 80 gives 56.
        var reach = (PyJson.TryInt(move["reach"], out var rn) ? rn : 50L) / 100.0 * 70.0;
        Vec3d aimLocal;
        var switches = move["switches"] as System.Text.Json.Nodes.JsonObject;
        // A switch counts as on only when it is stored as the JSON boolean true.
        bool On(string name) => switches?[name] is JsonValue sw && sw.TryGetValue<bool>(out var on) && on;
        // The opponent stands `dz` up, placed so that its aim point is at the spot given.
        Start OpponentAt(Vec3d spot, double facing, double dz)
        {
            var hip = new Start(new Vec3d(0, 0, 0), facing).ToWorld(aimLocal);
            return new Start(new Vec3d(spot.X - hip.X, dz, spot.Z - hip.Z), facing);
        }
        var backflip = On("backflip");
        var top = kind == "top rope onto a downed opponent";
        // A downed opponent lies in V101; otherwise it stands in the receiver's style stance.
        var pose = top ? "V101" : _game.SharedClipNames[Math.Clamp(receiverStyle, 0, 9)];
        // The opponent's reaction clip is V301 for a downed opponent, R702 for a dive out of the
        // ring or when the flattening switch is on, and R101 otherwise.
        var rest = top ? "V301" : kind == "dive out of the ring" || On("knocks them flat on the back") ? "R702" : "R101";
        var surface = PoseEngine.Pose(_sk, ClipOf(_ids.GetValueOrDefault(pose, _ids.GetValueOrDefault("A101"))), 0);
        // The aim point is measured on that pose at frame 0, with point 2 used if the index is
        // negative.
        aimLocal = BodyPoints.Of(surface, aims < 0 ? 2 : aims);
        var lead = new List<Segment>();
        var diverPose = PoseEngine.Pose(_sk, diver, 0);
        switch (kind)
        {
            case "top rope onto a standing opponent":
            case "top rope onto a downed opponent":
            {
                // The diver climbs the corner on its diagonal; the opponent waits at the
                // move's reach along it.
                var seat = 225.0;
                var perch = new Start(CornerPoint + Along(seat, 8), seat - 180);
                lead.Add(Stance(attackerStyle, 15, SegmentStart.Fresh, perch, false));
                var climb = Play(backflip ? "H101" : "H102", note: "climbs onto the top turnbuckle");
                if (climb is not null)
                    lead.Add(climb);
                var waiting = Play("H201", 20, note: "on top, waiting");
                if (waiting is not null)
                    lead.Add(waiting);
                // The climb is run from the perch so the diver's hips (point 1) on the last pose
                // can be taken in the world as the point the reach is measured from.
                var climbed = ChainPlayer.Run(_sk, lead, perch);
                ChainPlayer.NextStart(_sk, climbed);
                var onTop = climbed.Starts[^1].ToWorld(
                    BodyPoints.Of(PoseEngine.Build(_sk, climbed.Poses[^1]), 1));
                // The reach is at least 6. For example, a reach of 35 puts the spot about 24.7
                // lower in both X and Z than the hips, on the floor's height.
                var reachAlong = Math.Max(6, reach);
                var spot = new Vec3d(onTop.X, 10.5, onTop.Z) + Along(seat, reachAlong);
                // A downed opponent lies across the diagonal (facing 135). A standing one faces
                // the corner (45). The flight faces away from the corner, or toward it for a
                // backflip.
                var opp = OpponentAt(spot, top ? seat - 90 : seat - 180, 10.5);
                var flip = backflip ? seat - 180 : seat;
                var over = Play("H202", note: "turns on top to the take-off");
                if (over is not null)
                    lead.Add(over with { Flight = new Flight(0, 0, -1, null, flip, 0, 10.0 * over.Speed / 100) });
                // The lead is run again with the turn included, and its last start is where the
                // dive itself begins.
                var show = ChainPlayer.Run(_sk, lead, perch).Starts[^1];
                var flight = new Flight(takeoff, landing, contact, spot, flip, 0, 0);
                return new AerialSetup(lead, show, flight, opp, pose, top, rest,
                    top ? diver.LastFrame : Math.Max(window, landing),
                    $"From the top turnbuckle: the opponent {(top ? "lying" : "standing")} at the move's "
                    + $"reach ({reachAlong:0.#}) along the corner's diagonal, so the flight lands "
                    + $"the {Spec.BodyPoints[Math.Max(0, contact)]} on the opponent's "
                    + $"{Spec.BodyPoints[Math.Max(0, aims)]} at the landing frame.");
            }
            case "apron into the ring":
            case "springboard":
            {
                // The diver waits on the apron (or at the ropes for a springboard); the
                // opponent waits in the ring at the move's reach.
                var springboard = kind == "springboard";
                var hips = BodyPoints.Of(diverPose, 1);
                // A springboard starts inside at X 33 facing the ropes (90); an apron dive starts
                // at ApronSpot facing the ring (270).
                var x = springboard ? 33.0 : ApronSpot;
                var spot = new Start(new Vec3d(x, 10.5, 0), springboard ? 90 : 270);
                lead.Add(springboard ? Stance(attackerStyle, 20, SegmentStart.Fresh, spot, false) : ApronWait(spot));
                var wp = spot.ToWorld(hips);
                // The landing is at least 10 in from the diver's starting hips toward the ring's
                // centre (lower X). The opponent stands there facing 90, back toward the diver.
                var reachIn = Math.Max(10, reach);
                var land = new Vec3d(wp.X - reachIn, 10.5, wp.Z);
                var opp = OpponentAt(land, 90, 10.5);
                var flight = new Flight(takeoff, landing, contact, land, springboard ? 90 : 270, 0, 0);
                return new AerialSetup(lead, spot, flight, opp, pose, false, rest,
                    Math.Max(window, landing), springboard
                        ? "A springboard off the ropes: the wrestler faces the ropes, the flight carries "
                          + "the wrestler back into the ring onto the opponent at the move's reach."
                        : "From the apron into the ring: the flight lands the contact point on the "
                          + "opponent at the move's reach.");
            }
            default:
            {
                // Out of the ring: no flight, the clip carries the diver; the opponent
                // stands on the floor where the clip's contact point is at the hit.
                var toFloor = kind == "apron to the floor";
                var hips = BodyPoints.Of(diverPose, 1);
                var (hipsAhead, rise) = HighestHips(diver);
                // Slot 79 forces the over-the-top start and slot 80 forbids it. Any other slot
                // decides by whether the clip lifts the hips more than 12 above their start.
                var overTop = toFloor && slot switch { 79 => true, 80 => false, _ => rise > 12 };
                // Over the top, the diver starts so that its hips' forward offset at their highest
                // point reaches the rope line. From the apron, it starts at ApronSpot facing in. A
                // dive out of the ring starts in the ring at X 18.75 − hips.Z, with the clip's
                // hips X moved into Z, facing 90.
                var start = overTop ? new Start(new Vec3d(RopeLine - hipsAhead, 10.5, 0), 90)
                    : toFloor ? new Start(new Vec3d(ApronSpot, 10.5, 0), 270)
                    : new Start(new Vec3d(18.75 - hips.Z, 10.5, hips.X), 90);
                lead.Add(toFloor && !overTop ? ApronWait(start) : Stance(attackerStyle, 20, SegmentStart.Fresh, start, false));
                // The hit can't be later than the clip's last frame.
                var hitFrame = Math.Min(window, diver.LastFrame);
                var at = start.ToWorld(BodyPoints.Of(PoseEngine.Pose(_sk, diver, hitFrame), contact < 0 ? 1 : contact));
                // The opponent stands on the floor (height 0), at least at X 41.5, facing 270
                // toward the ring, so that its aim point is under where the diver's contact point
                // is at the hit.
                var opp = OpponentAt(new Vec3d(Math.Max(at.X, 41.5), 0, at.Z), 270, 0);
                return new AerialSetup(lead, start, null, opp,
                    _game.SharedClipNames[Math.Clamp(receiverStyle, 0, 9)], false, rest, hitFrame,
                    overTop
                        ? "Over the top rope to the floor: the wrestler stands in the ring at the ropes, the clip "
                          + "climbs onto the top rope and jumps; the opponent on the floor where the clip's contact "
                          + "point is at the hit."
                        : toFloor
                            ? "From the apron to the floor: no flight, the clip carries the wrestler; the opponent "
                              + "on the floor where the clip's contact point is at the hit."
                            : "A dive out of the ring: the wrestler runs at the ropes and dives when the hips are "
                              + "15.5 to 17 from them; no flight, the clip carries the wrestler over; the opponent "
                              + "on the floor where it lands.");
            }
        }
    }

    private bool EndsOutside(List<Segment> segs, Start first)
    {
        // Runs the chain from its first segment's start, or from `first` when it has none, and
        // tests the hips on its last pose against the rope line on either axis.
        var run = ChainPlayer.Run(_sk, segs, segs.Count > 0 ? segs[0].Start ?? first : first);
        var hips = run.Starts[^1].ToWorld(PoseEngine.Build(_sk, run.Poses[^1]).Point(1));
        return Math.Abs(hips.X) > RopeLine || Math.Abs(hips.Z) > RopeLine;
    }

    /// <summary>
    /// The apron stance clip, or style 0's stance when the catalog lacks it.
    /// </summary>
    private Segment ApronWait(Start at)
        => Play(_game.SharedClipNames[ApronStance], 20, false, SegmentStart.Fresh, at, "the apron stance")
            ?? Stance(0, 20, SegmentStart.Fresh, at, false);

    /// <summary>
    /// How far forward the hips are where they are highest in the clip, and how much
    /// higher than at its start.
    /// </summary>
    private (double Ahead, double Rise) HighestHips(Clip clip)
    {
        // Samples every second frame from 0 to the last. Frame 0 is included, so the rise is never
        // negative. On a tie the first highest frame is kept.
        var startY = BodyPoints.Of(PoseEngine.Pose(_sk, clip, 0), 1).Y;
        var highest = double.MinValue;
        var ahead = 0.0;
        for (var frame = 0.0; frame <= clip.LastFrame; frame += 2)
        {
            var hips = BodyPoints.Of(PoseEngine.Pose(_sk, clip, frame), 1);
            if (hips.Y > highest)
            {
                highest = hips.Y;
                // "Ahead" is the hips' Z in the clip's own frame, which callers treat as the
                // forward direction.
                ahead = hips.Z;
            }
        }
        return (ahead, highest - startY);
    }

    /// <summary>The outcomes an aerial can be previewed with: a key and its label.</summary>
    public static IReadOnlyList<(string, string)> AerialOutcomes(PartDoc part)
    {
        if (part.Type != "aerial")
            return Array.Empty<(string, string)>();
        var switches = part.Move["switches"] as JsonObject;
        bool On(string name) => switches?[name] is JsonValue sw && sw.TryGetValue<bool>(out var on) && on;
        // Every kind except the downed top-rope dive offers only a hit or a dodge.
        if (part.Move["kind"]?.ToString() != "top rope onto a downed opponent")
            return new[]
            {
                ("hit", "Hit"),
                ("dodged", "Dodged (the opponent's timed block, H601): the dive misses"),
            };
        var outcomes = new List<(string, string)>();
        // With the cover switch, a hit can be previewed with or without the cover. The rolled-away
        // choice depends on its own switch, and a plain miss is always listed.
        if (On("cover into a pin"))
        {
            outcomes.Add(("hit", "Hit: the cover into a pin (AA2)"));
            outcomes.Add(("no cover", "Hit, no cover (AA5: the diver isn't lying across)"));
        }
        else
            outcomes.Add(("hit", "Hit: the landing (AA2)"));
        outcomes.Add(("rolled away", On("rolled-away landing")
            ? "Rolled away: the diver crashes back first (AA3)"
            : "Rolled away: the miss crash (AA4)"));
        outcomes.Add(("miss", "Miss: the crash (AA4)"));
        return outcomes;
    }

    private Segment RoleSeg(PartDoc part, int index, Start? at, SegmentStart mode)
    {
        var r = part.Roles[index];
        var clip = Clip.Read(r.Bin, _sk);
        // A zero, negative or missing speed falls back to 100.
        var speed = r.Settings["speed"] is { } v && PyJson.TryInt(v, out var sp) && sp > 0 ? (int)sp : 100;
        // The edited role plays forward in full, once, with the role's index kept so its segments
        // can be told apart from catalog clips.
        return new Segment(r.Role, clip, speed, false, (int)Math.Ceiling(clip.LastFrame * 100.0 / speed) + 1,
            true, mode, at, true, index, 0, "")
        {
            Edited = true,
            Tag = r.Settings["sounds"],
            Shakes = ShakesOf(r.Settings, clip.LastFrame),
            RopeWindows = RopesOf(r.Settings),
        };
    }

    /// <summary>
    /// The starts an aerial places: the diver at its take-off, the others where the
    /// diver's flight ends (at the diver's height), and the diver's starts along the way.
    /// </summary>
    public (Start[] Entry, Start[] Landing)? AerialPlacement(MoveDocument doc, PartDoc part,
        int attackerStyle, int receiverStyle, int? slot = null)
    {
        var setup = Aerial(doc, part, attackerStyle, receiverStyle, slot);
        if (setup is null)
            return null;
        // The dive is run unblended with the setup's flight, from the diver's take-off start.
        var cam = RoleSeg(part, 0, setup.Diver, SegmentStart.Fresh) with { Blend = false, Flight = setup.Flight };
        var diver = ChainPlayer.Run(_sk, new[] { cam }, setup.Diver);
        var landing = new Start[part.Roles.Count];
        landing[0] = setup.Diver;
        var cur = ChainPlayer.NextStart(_sk, diver);
        // Slot 0 holds the diver's take-off start. Every other role starts where the dive ends,
        // but at the take-off height.
        for (var i = 1; i < landing.Length; i++)
            landing[i] = cur with { Anchor = cur.Anchor with { Y = setup.Diver.Anchor.Y } };
        // The first array is the per-role starts; the second is every start of the diver's run.
        return (landing, diver.Starts);
    }

    /// <summary>
    /// Drive each role's chain from its entry pose through this move and the after-move
    /// movement to its end: the attacker plays its ending, the receiver its reaction,
    /// both return to the style stance.
    /// </summary>
    public ContextPlan Build(MoveDocument doc, PartDoc part, LoadedAnimation anim,
        ContextChoices ch, int attackerStyle, int receiverStyle)
    {
        var tracks = new List<ContextTrack>();
        var kind = part.Type;
        var move = doc.Parts[0].Move;
        // The hit comes from the document's first part, with 16 when it has no damage.hit.
        var hit = move["damage"] is System.Text.Json.Nodes.JsonObject dmg && PyJson.TryInt(dmg["hit"], out var mh) ? (int)mh : 16;
        var moveStart = 0;
        var holds = kind is "hold" or "submission" or "pin";
        var strikes = kind is "standing strike" or "combo follow-up" or "hard strike" or "running attack"
            or "strike at a runner" or "rising strike";

        // Even roles take the attacker's style and odd roles the receiver's.
        int Style(int i) => i % 2 != 0 ? receiverStyle : attackerStyle;

        // Builds a segment from a loaded role animation starting fresh at `at`. It carries that
        // role's sounds, shakes and rope windows from the edited part's settings.
        Segment Part(RoleAnimation r, Start at, bool blend = true)
        {
            var settings = part.Roles[r.Index].Settings;
            return new Segment(r.Role, r.Clip, r.Speed, r.Loop,
                (int)Math.Ceiling(r.LastFrame * 100.0 / r.Speed) + 1, blend, SegmentStart.Fresh, at,
                true, r.Index, 0, "")
            {
                Edited = true,
                Tag = settings["sounds"],
                Shakes = ShakesOf(settings, r.LastFrame),
                RopeWindows = RopesOf(settings),
            };
        }

        if (holds && anim.Roles.Count > 0)
        {
            // Both wrestlers first play the end of the grapple that starts the hold, then
            // the hold itself, then its ending and the way back.
            var part1 = doc.Parts[0];
            var stage = 0;
            // The hold's ending roles sit after its first two roles: index 2 plus the wrestler's
            // index by default, 4 for a finish and 6 when the hold is broken up.
            var after = ch.StageEnding switch { "finish" => 4, "broken up" => 6, _ => 2 };
            for (var r = 0; r < 2; r++)
            {
                var segs = new List<Segment>();
                if (r < part1.Roles.Count)
                {
                    var roleH = part1.Roles[r];
                    var clip = Clip.Read(roleH.Bin, _sk);
                    var speed = roleH.Settings["speed"] is { } vs && PyJson.TryInt(vs, out var sq) && sq > 0
                        ? (int)sq : 100;
                    // The grapple segment begins 60 frames before role 0's last frame (or at 0)
                    // and plays ceil(6000 / speed) pictures, which is those 60 frames. Speed 100
                    // gives 60 pictures and 120 gives 50.
                    var stroke = Math.Max(0, (part1.Roles.Count > 0
                        ? Clip.Read(part1.Roles[0].Bin, _sk).LastFrame : clip.LastFrame) - 60);
                    var wrestlerStarts = GameStarts(doc, part1, attackerStyle, receiverStyle)
                        ?? Placement.For(part1.Type, part1.Roles.Count).Item1;
                    segs.Add(new Segment($"its grapple ({roleH.Role})", clip, speed, false,
                        (int)Math.Ceiling(6000.0 / speed), false, SegmentStart.Fresh,
                        wrestlerStarts[Math.Min(r, wrestlerStarts.Length - 1)],
                        false, -1, stroke, "its grapple, last 60 frames")
                    {
                        Tag = roleH.Settings["sounds"],
                        Shakes = ShakesOf(roleH.Settings, clip.LastFrame),
                        RopeWindows = RopesOf(roleH.Settings),
                    });
                }
                // Only the grapple's pictures count toward the move's start. The loop assigns it
                // per wrestler, so the last pass sets moveStart.
                stage = segs.Sum(s => s.Pictures);
                var ownRole = part.Roles.Count > r ? part.Roles[r] : null;
                if (ownRole is not null)
                {
                    var c = Clip.Read(ownRole.Bin, _sk);
                    var sp = ownRole.Settings["speed"] is { } v && PyJson.TryInt(v, out var q) && q > 0
                        ? (int)q : 100;
                    var pics = (int)Math.Ceiling(c.LastFrame * 100.0 / sp);
                    // The hold's loop plays its clip length times the loop count, and at least
                    // once.
                    segs.Add(new Segment($"loop × {ch.Loops}", c, sp, true, pics * Math.Max(1, ch.Loops),
                        true, SegmentStart.Continue, null, true, r, 0, "")
                    {
                        Edited = true,
                        Tag = ownRole.Settings["sounds"],
                        Shakes = ShakesOf(ownRole.Settings, c.LastFrame),
                        RopeWindows = RopesOf(ownRole.Settings),
                    });
                }
                var theirRole = part.Roles.Count > after + r ? part.Roles[after + r] : null;
                if (theirRole is not null)
                {
                    var c = Clip.Read(theirRole.Bin, _sk);
                    var sp = theirRole.Settings["speed"] is { } v && PyJson.TryInt(v, out var q) && q > 0
                        ? (int)q : 100;
                    var pics = (int)Math.Ceiling(c.LastFrame * 100.0 / sp) + 1;
                    segs.Add(new Segment(theirRole.Role, c, sp, false, pics, true, SegmentStart.Continue,
                        null, true, after + r, 0, "")
                    {
                        Edited = true,
                        Tag = theirRole.Settings["sounds"],
                        Shakes = ShakesOf(theirRole.Settings, c.LastFrame),
                        RopeWindows = RopesOf(theirRole.Settings),
                    });
                    // The attacker's way back is its own ending with no hit. The receiver's uses
                    // the hold's damage.hit, or 2.
                    var (list, time) = After(Ending(Label(theirRole), _endings), r == 0, r == 0 ? attackerStyle : receiverStyle, r == 0 ? 0 : HitOf(part.Move, 2), ch);
                    segs.AddRange(list);
                    tracks.Add(new ContextTrack(r == 0 ? "attacker" : "receiver", r, segs, segs.Count > 0 ? segs[0].Start ?? anim.Starts[0] : anim.Starts[0], time));
                }
                else
                {
                    tracks.Add(new ContextTrack(r == 0 ? "attacker" : "receiver", r, segs, segs.Count > 0 ? segs[0].Start ?? anim.Starts[0] : anim.Starts[0], ""));
                }
            }
            moveStart = stage;
            return new ContextPlan { Tracks = tracks, MoveStart = moveStart, Kind = kind };
        }

        if (strikes && anim.Roles.Count > 0)
        {
            // The receiver stands facing the attacker at the reach of the contact point at
            // the hit; the attacker holds at the hit for a short hit-stop.
            var ownRole = anim.Roles[0];
            var attackerStart = anim.Starts[0];
            moveStart = 20;
            var intro = new List<Segment> { Stance(attackerStyle, moveStart, SegmentStart.Fresh, attackerStart, false) };
            var hitWindow = part.Roles[ownRole.Index].Settings["hit window"] as System.Text.Json.Nodes.JsonObject;
            // The hit frame is the hit window's start, or half the last frame rounded down when
            // there is no window.
            var at = hitWindow is not null && PyJson.TryInt(hitWindow["from"], out var ft) ? (int)ft : ownRole.LastFrame / 2;
            // The receiver stands 8.5 ahead by default. With a known contact point it stands at
            // that bone's Z at the hit plus 1.5, but never closer than 4. For example, Z 10 gives
            // 11.5 and Z 1 gives 4.
            var gap = 8.5;
            if (move["contact points"] is System.Text.Json.Nodes.JsonArray cpsJ && cpsJ.Count > 0)
            {
                var cp = IndexOf(Spec.BodyPoints, cpsJ[0]?.ToString());
                if (cp >= 0 && cp < PointBone.Length)
                {
                    const double razor = 4.0;
                    var p = PoseEngine.Pose(_sk, ownRole.Clip, at).Point(PointBone[cp]);
                    gap = Math.Max(razor, p.Z + 1.5);
                }
            }
            var want = attackerStart.ToWorld(new Vec3d(0, 0, gap));
            // The receiver faces back at the attacker, at the attacker's height.
            var opening = new Start(new Vec3d(want.X, attackerStart.Anchor.Y, want.Z), attackerStart.Facing + 180);
            // Pictures to reach the hit frame, at least 1. For example, frame 30 at speed 100
            // gives 30.
            var hitHold = Math.Max(1, (int)Math.Ceiling(at * 100.0 / ownRole.Speed));
            var own = Part(ownRole, attackerStart);
            intro.Add(own with { Pictures = hitHold });
            // The hit-stop replays the same frame range at a quarter of the speed (at least 1) for
            // 3 pictures, unblended.
            var stop = Math.Max(1, ownRole.Speed / 4);
            intro.Add(own with { Label = $"{ownRole.Role} (the hit-stop)", Speed = stop, Pictures = 3, Blend = false,
                FromFrame = hitHold * ownRole.Speed / 100.0 });
            // Playback resumes past the slowed frames. At speed 100 with hitHold 30, stop is 25
            // and resume is 30 + 75 / 100.0 = 30.75. A last frame of 60 then gives ceil(29.25) + 1
            // = 31 more pictures.
            var resume = hitHold * ownRole.Speed / 100.0 + 3 * stop / 100.0;
            intro.Add(own with { Speed = ownRole.Speed,
                Pictures = Math.Max(1, (int)Math.Ceiling((ownRole.LastFrame - resume) * 100.0 / ownRole.Speed) + 1), Blend = false,
                FromFrame = resume });
            // The receiver's stance covers the 20-picture intro plus the pictures up to the hit,
            // so its reaction begins at the hit.
            var receiverWaits = moveStart + hitHold;
            var tag = IndexOf(Spec.Reactions, move["reaction"]?.ToString());
            if (tag < 0)
                tag = 0;
            string reaction;
            // A running attack uses the move's own running reaction, or R704 when there is none or
            // it is "none". Other strikes pick from the tables by strength.
            if (kind == "running attack")
            {
                var running = move["running reaction"]?.ToString();
                reaction = running is not null && running != "none" ? running : "R704";
            }
            else
                reaction = ch.Reaction switch
                {
                    "light stagger" => Light[tag],
                    "knocked down" => Down[tag],
                    _ => Big[tag],
                };
            var (ending, endingNote) = After(Ending(Label(part.Roles[ownRole.Index]), _endings), true, attackerStyle, 0, ch);
            intro.AddRange(ending);
            tracks.Add(new ContextTrack("attacker", 0, intro, attackerStart, endingNote));
            var receiver = new List<Segment> { Stance(receiverStyle, receiverWaits, SegmentStart.Fresh, opening, false) };
            var react = Play(reaction, note: $"the reaction ({ch.Reaction})");
            if (react is not null)
            {
                receiver.Add(react);
                // The reaction's play row, at index 11, gives the ending code that decides the way
                // back. The lookup can't miss because Play found the name.
                var (back, backNote) = After(PlayOf(_ids[reaction])[11], false, receiverStyle, hit, ch);
                receiver.AddRange(back);
                // The opponent's track is only added when the reaction clip exists.
                tracks.Add(new ContextTrack("opponent", 1, receiver, opening, $"{reaction} at the hit (frame {at}) → {backNote}"));
            }
            return new ContextPlan { Tracks = tracks, MoveStart = moveStart, Kind = kind };
        }

        if (kind == "ground strike" && anim.Roles.Count > 0)
        {
            // The opponent lies (or sits) so that its nearest body part is where the
            // attacker's contact point lands.
            var ownRole = anim.Roles[0];
            var attackerStart = anim.Starts[0];
            moveStart = 20;
            var attacker = new List<Segment>
            {
                Stance(attackerStyle, moveStart, SegmentStart.Fresh, attackerStart, false),
                Part(ownRole, attackerStart),
            };
            var (ending, endingNote) = After(Ending(Label(part.Roles[ownRole.Index]), _endings), true, attackerStyle, 0, ch);
            attacker.AddRange(ending);
            tracks.Add(new ContextTrack("attacker", 0, attacker, attackerStart, endingNote));
            // The hit frame defaults to half the last frame here, not rounded.
            var at = FrameWord((part.Roles[ownRole.Index].Settings["hit window"] as JsonObject)?["from"], ownRole.LastFrame)
                ?? ownRole.LastFrame / 2.0;
            var posed = PoseEngine.Pose(_sk, ownRole.Clip, at);
            var cp = move["contact points"] is JsonArray cps && cps.Count > 0
                ? IndexOf(Spec.BodyPoints, cps[0]?.ToString()) : -1;
            // Without a usable contact point, the lowest of the mapped body points at the hit is
            // used.
            var lands = cp >= 0 && cp < PointBone.Length
                ? posed.Point(PointBone[cp])
                : PointBone.Select(b => posed.Point(b)).MinBy(v => v.Y);
            var world = attackerStart.ToWorld(lands);
            // Slots 62 and 63 have the opponent sitting (K301); otherwise it lies face up (V101).
            var sitting = ch.Slot is 62 or 63;
            var downPose = sitting ? "K301" : "V101";
            // A one-picture play used to check that the down clip exists and to get it for posing.
            var probe = Play(downPose, 1, false, SegmentStart.Fresh, attackerStart, "");
            if (probe is null)
                return new ContextPlan { Tracks = tracks, MoveStart = moveStart, Kind = kind };
            var downPosed = PoseEngine.Pose(_sk, probe.Clip, 0);
            // A sitting opponent faces the attacker, while a lying one lies across the attacker's
            // line.
            var facing = sitting ? attackerStart.Facing + 180 : attackerStart.Facing + 90;
            // Among bones 3, 4, 5, 6 and 8 of the down pose, the one whose height is closest to
            // the contact's is chosen. The opponent is then moved so that bone sits under the
            // contact point in the world.
            var nearest = new[] { 3, 4, 5, 6, 8 }.Select(b => downPosed.Point(b))
                .MinBy(v => Math.Abs(v.Y - lands.Y));
            var offset = new Start(new Vec3d(0, 0, 0), facing).ToWorld(nearest);
            var lyingAt = new Start(new Vec3d(world.X - offset.X, attackerStart.Anchor.Y, world.Z - offset.Z), facing);
            // The opponent lies until the hit, counting the 20-picture intro.
            var waits = moveStart + (int)Math.Ceiling(at * 100.0 / ownRole.Speed);
            var receiver = new List<Segment>();
            var lying = Play(downPose, waits, false, SegmentStart.Fresh, lyingAt, sitting ? "sitting, waiting" : "lying, waiting");
            if (lying is not null)
                receiver.Add(lying with { Wait = true });
            // Heavier hits pick later clips. For example, a hit of 16 gives V302 lying and V302
            // sitting, and 31 or more gives V303 when lying.
            var hitPose = sitting
                ? hit <= 10 ? "V301" : "V302"
                : hit <= 10 ? "V301" : hit <= 30 ? "V302" : "V303";
            var receiverNote = "";
            var struck = Play(hitPose, note: "hit while down (state 17)");
            if (struck is not null)
            {
                receiver.Add(struck);
                var (back, backNote) = After(PlayOf(_ids[hitPose])[11], false, receiverStyle, hit, ch);
                receiver.AddRange(back);
                receiverNote = $"{hitPose} at the hit (frame {at:0}) → {backNote}";
            }
            if (receiver.Count > 0)
                tracks.Add(new ContextTrack("opponent", 1, receiver, lyingAt, receiverNote));
            return new ContextPlan { Tracks = tracks, MoveStart = moveStart, Kind = kind };
        }

        if (kind == "aerial")
        {
            var setup = Aerial(doc, part, attackerStyle, receiverStyle, ch.Slot);
            if (setup is not null)
            {
                var switches = part.Move["switches"] as JsonObject;
                bool On(string name) => switches?[name] is JsonValue sw && sw.TryGetValue<bool>(out var on) && on;
                // An outcome that this aerial doesn't offer falls back to "hit".
                var outcome = AerialOutcomes(part).Any(o => o.Item1 == ch.Aerial) ? ch.Aerial : "hit";
                var missed = outcome is "dodged" or "rolled away" or "miss";
                var cover = setup.OpponentLying && outcome == "hit" && On("cover into a pin");
                var diverSegs = new List<Segment>(setup.Lead);
                // Each lead segment counts for at least one picture toward the dive's start.
                moveStart = diverSegs.Sum(s => Math.Max(1, s.Pictures));
                var dive = RoleSeg(part, 0, setup.Diver, SegmentStart.Fresh) with { Flight = setup.Flight };
                diverSegs.Add(dive);
                var landingRole = 0;
                if (setup.OpponentLying && part.Roles.Count > 1)
                {
                    var roleName = outcome switch
                    {
                        "no cover" => "landing without a cover",
                        "rolled away" when On("rolled-away landing") => "rolled-away landing",
                        "rolled away" or "miss" => "miss",
                        _ => "landing or cover",
                    };
                    var found = part.Roles.FindIndex(rd => rd.Role == roleName);
                    // The landing role is looked up by name. A miss, or a match at 0 (the diver
                    // itself), falls back to role 1.
                    landingRole = found > 0 ? found : 1;
                    diverSegs.Add(RoleSeg(part, landingRole, null, SegmentStart.Continue));
                }
                List<Segment> diverRest;
                string diverNote;
                if (cover)
                {
                    var hold = Play("L301", CoverPictures, note: "the cover");
                    diverRest = hold is null ? new List<Segment>() : new List<Segment> { hold };
                    diverNote = $"the cover: L301 held {CoverPictures} pictures (the pin's count and its ending aren't shown)";
                }
                else
                {
                    var end = Ending(Label(part.Roles[landingRole]), _endings);
                    (diverRest, diverNote) = After(end, !missed, attackerStyle,
                        missed && end >= 51 && end <= 78 ? 15 : 0, ch with { HealthPercent = 100, Momentum = 0 });
                    if (missed)
                        diverNote = "after the miss: " + diverNote;
                }
                // When the opponent is outside and the diver's chain ends beyond the ropes, the
                // first way-back segment gets Ground 0, the floor's height rather than the ring's.
                if (setup.Outside && diverRest.Count > 0 && EndsOutside(diverSegs, setup.Diver))
                    diverRest[0] = diverRest[0] with { Ground = 0 };
                diverSegs.AddRange(diverRest);
                tracks.Add(new ContextTrack(part.Roles[0].Role, 0, diverSegs,
                    setup.Lead.Count > 0 ? setup.Lead[0].Start ?? setup.Diver : setup.Diver, diverNote));
                // The picture at which the dive's hit frame is reached.
                var hitAt = moveStart + (int)Math.Ceiling(setup.HitFrame * 100.0 / dive.Speed);
                var opponentSegs = new List<Segment>();
                var opponentNote = "";

                // The opponent waits in its pose until `pictures`.
                void Wait(int pictures)
                {
                    var waiting = Play(setup.OpponentPose, Math.Max(1, pictures), false, SegmentStart.Fresh,
                        setup.Opponent, setup.OpponentLying ? "lying, waiting" : "the stance");
                    if (waiting is not null)
                        opponentSegs.Add(waiting);
                }

                // The opponent plays `clip` and whatever follows its ending.
                string Reacts(string clip, string note, string what)
                {
                    // Returns an empty note when the clip is missing. Otherwise it plays the clip,
                    // then the way back that its play row's ending code gives, with no hit.
                    var played = Play(clip, note: note);
                    if (played is null)
                        return "";
                    opponentSegs.Add(played);
                    var (follow, followNote) = After(PlayOf(_ids[clip])[11], false, receiverStyle, 0, ch);
                    opponentSegs.AddRange(follow);
                    return $"{what} → {followNote}";
                }

                switch (outcome)
                {
                    case "dodged":
                        // A dodge starts 4 pictures before the hit.
                        Wait(hitAt - 4);
                        opponentNote = Reacts("H601", "the dodge (a timed block)", "H601 spins away as the diver arrives");
                        break;
                    case "rolled away":
                        var takeoff = FrameWord(part.Roles[0].Settings["takeoff"], dive.Clip.LastFrame) ?? 0;
                        // The roll away starts at the diver's take-off.
                        Wait(moveStart + (int)Math.Ceiling(takeoff * 100.0 / dive.Speed));
                        if (On("rolled-away landing"))
                        {
                            var roll = Play("H603", note: "rolls away face up");
                            if (roll is not null)
                                opponentSegs.Add(roll);
                            var stand = Play("H602", note: "sits up and stands");
                            if (stand is not null)
                                opponentSegs.Add(stand);
                            opponentSegs.Add(Stance(receiverStyle, 40));
                            opponentNote = "H603 rolls away during the flight → H602 sits up and stands → the stance";
                            break;
                        }
                        opponentNote = Reacts("H603", "rolls away face up", "H603 rolls away during the flight");
                        break;
                    case "miss":
                        Wait(hitAt);
                        // The opponent replays its waiting pose as the "reaction", so it stays
                        // down.
                        opponentNote = Reacts(setup.OpponentPose, "still lying", "stays lying (the dive missed)");
                        break;
                    default:
                        Wait(hitAt);
                        // The cover path only completes when the reaction clip exists. Otherwise
                        // it falls through to the plain reaction and the way back.
                        if (cover)
                        {
                            var covered = Play(setup.Reaction, note: "the reaction to the dive");
                            if (covered is not null)
                            {
                                opponentSegs.Add(covered);
                                var pinned = Play("L305", CoverPictures, note: "pinned");
                                if (pinned is not null)
                                    opponentSegs.Add(pinned);
                                opponentNote = $"{setup.Reaction} at the hit → L305 pinned under the cover";
                                break;
                            }
                        }
                        var struck = Play(setup.Reaction, note: "the reaction to the dive");
                        if (struck is not null)
                        {
                            opponentSegs.Add(struck);
                            var (back, backNote) = After(PlayOf(_ids[setup.Reaction])[11], false, receiverStyle, hit, ch);
                            opponentSegs.AddRange(back);
                            opponentNote = $"{setup.Reaction} at the hit (frame {setup.HitFrame:0}) → {backNote}";
                        }
                        break;
                }
                if (opponentSegs.Count > 0)
                    tracks.Add(new ContextTrack("opponent", 1, opponentSegs, setup.Opponent, opponentNote));
                // The setup's explanation is added to the plan's notes.
                return new ContextPlan { Tracks = tracks, MoveStart = moveStart, Kind = kind, Notes = { setup.Note } };
            }
        }

        var leads = GameLeadIns(part, attackerStyle, receiverStyle);
        for (var i = 0; i < anim.Roles.Count; i++)
        {
            var r = anim.Roles[i];
            var start = anim.Starts[Math.Min(i, anim.Starts.Length - 1)];
            var segs = new List<Segment>();
            // The game's own lead-in replaces the generic stance and lock-up.
            var auth = leads is not null;
            if (auth)
            {
                segs.AddRange(leads![i % 2]);
                start = segs[0].Start ?? start;
            }
            else switch (kind)
            {
                // A front grapple's lock-up is D201 for the attacker's side and D202 for the
                // receiver's; from behind it is D301 and D302. The lock-up is only added for a
                // positive length.
                case "front grapple" or "Blazin' from the front" or "ring-edge grapple":
                {
                    segs.Add(Stance(Style(i), 20, SegmentStart.Fresh, start, false));
                    var la = Play(i % 2 != 0 ? "D202" : "D201", ch.LockUp, true, SegmentStart.Fresh, start, "the lock-up");
                    if (la is not null && ch.LockUp > 0) segs.Add(la);
                    break;
                }
                case "back grapple" or "Blazin' from behind":
                {
                    segs.Add(Stance(Style(i), 20, SegmentStart.Fresh, start, false));
                    var lb = Play(i % 2 == 0 ? "D301" : "D302", ch.LockUp, true, SegmentStart.Fresh, start, "the lock-up");
                    if (lb is not null && ch.LockUp > 0) segs.Add(lb);
                    break;
                }
                default:
                    segs.Add(Stance(Style(i), 20, SegmentStart.Fresh, start, false));
                    break;
            }
            var stage = segs.Sum(s => s.Pictures);
            // The move starts once the longest lead-in has played.
            moveStart = Math.Max(moveStart, stage);
            // After a game lead-in, the move continues from where the lead-in left the wrestler
            // rather than starting fresh.
            segs.Add(auth ? Part(r, start) with { StartMode = SegmentStart.Continue, Start = null } : Part(r, start));
            var isA = i % 2 == 0;
            // Going on into a hold: the hold's clip looped, then its ending.
            if (ch.IntoStage && doc.Parts.Count > 1 && ReferenceEquals(part, doc.Parts[0])
                && doc.Parts[1].Type is "hold" or "submission" or "pin"
                && doc.Parts[1].Roles.Count > i)
            {
                var lyingPart = doc.Parts[1];
                var lyingRole = lyingPart.Roles[i];
                var lying = Clip.Read(lyingRole.Bin, _sk);
                var sp = lyingRole.Settings["speed"] is { } v && PyJson.TryInt(v, out var q) && q > 0
                    ? (int)q : 100;
                segs.Add(new Segment($"its {lyingPart.Type} × {ch.Loops}", lying, sp, true,
                    (int)Math.Ceiling(lying.LastFrame * 100.0 / sp) * Math.Max(1, ch.Loops),
                    true, SegmentStart.Continue, null, false, -1, 0, "")
                {
                    Edited = true,
                    Tag = lyingRole.Settings["sounds"],
                    Shakes = ShakesOf(lyingRole.Settings, lying.LastFrame),
                    RopeWindows = RopesOf(lyingRole.Settings),
                });
                // The same ending index rule as for holds: 2, 4 or 6 plus the wrestler's index.
                var after = ch.StageEnding switch { "finish" => 4, "broken up" => 6, _ => 2 };
                if (lyingPart.Roles.Count > after + i)
                {
                    var role = lyingPart.Roles[after + i];
                    var c2 = Clip.Read(role.Bin, _sk);
                    var sp2 = role.Settings["speed"] is { } v2 && PyJson.TryInt(v2, out var q2) && q2 > 0
                        ? (int)q2 : 100;
                    segs.Add(new Segment(role.Role, c2, sp2, false,
                        (int)Math.Ceiling(c2.LastFrame * 100.0 / sp2) + 1, true, SegmentStart.Continue,
                        null, false, -1, 0, "")
                    {
                        Edited = true,
                        Tag = role.Settings["sounds"],
                        Shakes = ShakesOf(role.Settings, c2.LastFrame),
                        RopeWindows = RopesOf(role.Settings),
                    });
                    // The receiver's way back uses the hold's damage.hit, or 2.
                    var (later, lt) = After(Ending(Label(role), _endings), isA, Style(i),
                        isA ? 0 : HitOf(lyingPart.Move, 2), ch);
                    segs.AddRange(later);
                    tracks.Add(new ContextTrack(r.Role, i, segs, start,
                        $"its {lyingPart.Type}, {ch.Loops} loops, {ch.StageEnding} → {lt}"));
                    // Skips the grapple's own ending, already replaced by the hold's.
                    continue;
                }
            }
            // Taunts on the turnbuckle or apron keep waiting; everything else returns to the
            // stance through After.
            var (rest, time) = TauntAfter(part) ?? After(Ending(Label(part.Roles[r.Index]), _endings), isA, Style(i), isA ? 0 : hit, ch);
            segs.AddRange(rest);
            tracks.Add(new ContextTrack(r.Role, i, segs, start, time));
        }
        // Every track waits until the move starts.
        foreach (var t in tracks)
        {
            // Sums the pictures before the first move segment and lengthens the track's first
            // segment so every track reaches the move at moveStart. For example, moveStart 32 and
            // 20 pictures of lead-in add 12.
            var own = t.Segments.TakeWhile(s => !s.IsMove).Sum(s => s.Pictures);
            if (own < moveStart && t.Segments.Count > 0)
                t.Segments[0] = t.Segments[0] with { Pictures = t.Segments[0].Pictures + moveStart - own };
        }
        return new ContextPlan { Tracks = tracks, MoveStart = moveStart, Kind = kind };
    }

    /// <summary>An aerial's lead-in, flight and the opponent's place and reaction.</summary>
    public sealed record AerialSetup(List<Segment> Lead, Start Diver, Flight? Flight, Start Opponent,
        string OpponentPose, bool OpponentLying, string Reaction, double HitFrame, string Note)
    {
        /// <summary>The opponent waits outside the ring, below the ring's surface.</summary>
        public bool Outside => Opponent.Anchor.Y < 9.5;
    }
}
