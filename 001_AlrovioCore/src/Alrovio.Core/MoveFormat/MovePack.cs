/*
 * Reads a move folder back into the game's numbers. Pack loads move.json and checks its type and
 * kind against Spec. It then fills a 31-number move record through the local Num and the Pick,
 * Text, Bool and Obj readers. Next it reads each animation in the order the type's roles list
 * them, with Play turning that animation's settings file into a 30-number record and a list of
 * sounds. Every reader throws a FormatError that names the file and the key, so the first bad
 * value stops the whole pack and nothing partial is returned. Field 24 collects flag bits from
 * several steps by OR.
 */
namespace Alrovio.Core.MoveFormat;

using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>A move as the game holds it: its type, its move record and its animations in order.</summary>
public sealed record PackedMove(string Type, int[] Record, IReadOnlyList<PackedRole> Roles);

/// <summary>
/// The import half of <see cref="MoveExport"/>: a move folder (<c>move.json</c>, each animation's
/// <c>.bin</c> and <c>.json</c>, its eyes) read back into the game's numbers. What the game could not
/// hold is refused with a <see cref="FormatError"/> that says why. The records a move links to (its
/// second stage, next hit or parry), its animations' clip, camera and eye-track numbers are given by
/// whoever places it in the game, so they are left 0 here.
/// </summary>
public static class MovePack
{
    /// <param name="endings">The name of every ending, by its number (<see cref="Spec.Endings"/>).</param>
    /// <param name="game">The game whose shared clips a running reaction is named after; without one a
    /// named running reaction is left 0.</param>
    public static PackedMove Pack(string folder, IReadOnlyDictionary<int, string> endings, Game? game = null)
    {
        // The root must be a JSON object; a list or a bare value at the top is refused just as an
        // unreadable file is.
        var j = Load(folder, "move.json") as JsonObject ?? throw new FormatError("move.json holds no move.");
        var type = Text(j["type"], "move.json: \"type\"");
        if (!Spec.Types.TryGetValue(type, out var my))
            throw new FormatError($"move.json: \"type\" \"{type}\" is not a kind of move the game has.");
        // Each field stays 0 unless a step below sets it. Field 24 is a bit field that several
        // steps OR into, so its flags add up rather than replace one another.
        var m = new int[31];
        var f = my.Fields;
        // Only aerials and taunts have a kind, and for them it is required. The kind later chooses
        // the downed roles and, for types with no F21 of their own, field 21.
        string? kind = type is "aerial" or "taunt" ? Text(j["kind"], "move.json: \"kind\"") : null;
        if (kind is not null && !(type == "aerial" ? Spec.AerialKinds : Spec.TauntKinds).Values.Contains(kind))
            throw new FormatError($"move.json: \"kind\" \"{kind}\" is not a kind of {type}.");

        // Reads a whole number into a field and checks it against the width Game.MoveBits gives
        // that field: n bits take 0 to 2^n−1. For widths of 32 or more, only the lower bound is
        // checked.
        void Num(int field, JsonNode? n, string where)
        {
            var v = Int(n, where);
            // Example: an opponent momentum of −3 becomes 61, the six-bit pattern of −3. Values
            // below −64 are still negative after the shift and are refused.
            if (field == 2 && v < 0) v += 64;   // the opponent's momentum is kept as six bits with a sign
            var bits = Game.MoveBits[field];
            if (v < 0 || bits < 32 && v >= 1L << bits)
                throw new FormatError($"move.json: {where} is {v}: the game keeps it in {bits} bits, 0 to {(1L << bits) - 1}.");
            m[field] = (int)v;
        }

        // Each block runs only when the type's Fields hold its field. Keys that a type lacks are
        // never read, and a type that has them must supply them.
        if (f.Contains(0))
        {
            var d = Obj(j["damage"], "\"damage\"");
            Num(0, d["hit"], "\"damage\" \"hit\"");
            Num(3, d["lasting"], "\"damage\" \"lasting\"");
            m[5] = Pick(Spec.Areas, d["attacks with"], "\"damage\" \"attacks with\"");
            m[6] = Pick(Spec.Hits, d["hits"], "\"damage\" \"hits\"");
            var areas = Obj(d["areas"], "\"damage\" \"areas\"");
            for (var i = 0; i < Spec.Areas.Count; i++)
                Num(12 + i, areas[Spec.Areas[i]], $"\"damage\" \"areas\" \"{Spec.Areas[i]}\"");
        }
        if (f.Contains(1))
        {
            var mo = Obj(j["momentum"], "\"momentum\"");
            Num(1, mo["gained"], "\"momentum\" \"gained\"");
            Num(2, mo["opponent"], "\"momentum\" \"opponent\"");
        }
        if (f.Contains(26)) Num(26, j["points"], "\"points\"");
        // The reversal object is also read for a type whose switches use bit 1, which is the bit
        // "can be reversed" ORs into field 24.
        if (f.Contains(22) || my.Switches.ContainsKey(1))
        {
            var r = Obj(j["reversal"], "\"reversal\"");
            if (Bool(r["can be reversed"], "\"reversal\" \"can be reversed\"")) m[24] |= 1;
            if (f.Contains(22)) Num(22, r["set"], "\"reversal\" \"set\"");
        }
        if (f.Contains(4)) m[4] = Bool(j["Blazin' KO"], "\"Blazin' KO\"") ? 1 : 0;
        // The "from" word is found in GroundStrikeFrom, and its key picks field 19's number from
        // GroundStrikeF19. If the type also carries field 19, "miss costs" below overwrites it.
        if (type == "ground strike")
        {
            var from = Text(j["from"], "\"from\"");
            m[19] = Spec.GroundStrikeFrom.FirstOrDefault(kv => kv.Value == from) is { Value: not null } at
                ? Spec.GroundStrikeF19[at.Key]
                : throw new FormatError($"move.json: \"from\" \"{from}\" is not one of: {string.Join(", ", Spec.GroundStrikeFrom.Values)}.");
        }
        // A corner move must give a lead-in. Only the top-turnbuckle lead-in sets a bit; any other
        // word leaves field 24 as it is.
        if (type == "corner move" && Text(j["lead-in"], "\"lead-in\"") == "onto the top turnbuckle") m[24] |= 0x100000;
        if (f.Contains(7))
        {
            if (j["contact points"] is not JsonArray { Count: 3 } cp)
                throw new FormatError("move.json: \"contact points\" is a list of three body points.");
            for (var i = 0; i < 3; i++) m[7 + i] = Pick(Spec.BodyPoints, cp[i], "\"contact points\"");
        }
        if (f.Contains(10)) m[10] = Pick(Spec.BodyPoints, j["aims at"], "\"aims at\"");
        if (f.Contains(25)) Num(25, j["reach"], "\"reach\"");
        if (f.Contains(19)) Num(19, j["miss costs"], "\"miss costs\"");
        if (f.Contains(11)) m[11] = Pick(Spec.Reactions, j["reaction"], "\"reaction\"");
        // Shared clips from index 452 on are the running reactions, stored as their offset: a name
        // at index 455 gives 3. An unknown name gives −1 and is refused. "none", or no game passed
        // in, leaves field 18 at 0.
        if (f.Contains(18) && Text(j["running reaction"], "\"running reaction\"") is var running && running != "none"
            && game is not null)
            m[18] = game.SharedClipNames.ToList().IndexOf(running) is var c and >= 452 ? c - 452
                : throw new FormatError($"move.json: \"running reaction\" \"{running}\" is none of the game's reactions.");
        if (f.Contains(23)) Num(23, j["combo window"], "\"combo window\"");
        // Only that exact word sets the parry bit; any other value, or no value, leaves it clear.
        // Standing strikes and combo follow-ups never get it.
        if (f.Contains(30) && type is not ("standing strike" or "combo follow-up") && j["parry"] is JsonValue pv
            && pv.TryGetValue(out string? parry) && parry == "shared, running hit")
            m[24] |= 0x40000;
        if (j["switches"] is JsonObject sw)
            foreach (var (name, on) in sw)
            {
                // Each switch's key is the bit it sets in field 24. A switch set to false sets
                // nothing, but its name must still be a switch the type has.
                var bit = my.Switches.FirstOrDefault(kv => kv.Value == name);
                if (bit.Value is null)
                    throw new FormatError($"move.json: \"{name}\" is not a switch a {type} has.");
                if (Bool(on, $"\"switches\" \"{name}\"")) m[24] |= (int)bit.Key;
            }
        // These are bits and values the type always carries. The key "bits" ORs into field 24; any
        // other key names a field by the number after its first character and overwrites that
        // field.
        if (my.Sw2000) m[24] |= 0x2000;
        foreach (var (key, value) in my.Fill)
            if (key == "bits") m[24] |= value;
            else m[int.Parse(key[1..], CultureInfo.InvariantCulture)] = value;
        // A type with no F21 takes field 21 from its aerial kind, so kind must already be read by
        // this point.
        m[21] = my.F21 ?? Spec.AerialF21[kind!];
        // The chain slot is optional and is stored in field 27; it is read only for types that
        // carry field 29.
        if (f.Contains(29) && j["then"] is JsonObject then && then["chain into slot"] is { } chain)
            Num(27, chain, "\"then\" \"chain into slot\"");

        // The animations, in the order the type has them.
        var roles = type == "aerial" && kind == "top rope onto a downed opponent" ? Spec.DownedRoles : my.Roles;
        var animations = Obj(j["animations"], "\"animations\"");
        // The animation keys must be exactly the role names in the roles' order. A missing, extra
        // or reordered key fails, because PackedMove keeps the animations in that order.
        if (!animations.Select(a => a.Key).SequenceEqual(roles.Select(r => r.Role)))
            throw new FormatError($"move.json: a {type} has the animations {string.Join(", ", roles.Select(r => r.Role))}; "
                + $"this one has {(animations.Count == 0 ? "none" : string.Join(", ", animations.Select(a => a.Key)))}.");
        var packed = roles.Select(r =>
        {
            var file = Text(animations[r.Role], $"\"animations\" \"{r.Role}\"");
            var data = Bytes(folder, file);
            if (data.Length < 3) throw new FormatError($"{file} is too short to be an animation.");
            // The settings file sits beside its animation under the same name with .json, so
            // "hit.bin" reads "hit.json".
            var settings = Path.ChangeExtension(file, ".json");
            var s = Load(folder, settings) as JsonObject ?? throw new FormatError($"{settings} holds no settings.");
            var (play, sounds) = Play(s, r.Carried, r.Role, endings, settings);
            var eyes = s["eyes"] is { } e ? Bytes(folder, Text(e, $"{settings}: \"eyes\"")) : [];
            // The camera is deep-cloned because a JsonNode can have only one parent. A missing
            // camera gives an empty list, and missing eyes give an empty array.
            return new PackedRole(r.Role, data, play, sounds, s["camera"]?.DeepClone() ?? new JsonArray(), eyes);
        }).ToList();
        return new PackedMove(type, m, packed);
    }

    /// <summary>An animation's settings as its record of 30 numbers, and its sounds.</summary>
    static (int[] Play, List<SoundEvent> Sounds) Play(JsonObject s, IReadOnlySet<int> carried, string role,
        IReadOnlyDictionary<int, string> endings, string file)
    {
        // Defaults for the 30 numbers: 0–1 are the hit window (never), 2–3 the can't-be-grabbed
        // span, 4–9 and 12 single frames (none), 10 is leaves, 11 ending, 16 speed, 17 loop, and
        // 18–29 are four windows of from, to and what, where 127 marks an unused window.
        int[] p = [Spec.NEVER, Spec.NEVER, Spec.NONE, Spec.NONE, .. Enumerable.Repeat(Spec.NONE, 6), 0, 0, Spec.NONE,
                   0, 0, 0, 0, 0, .. Enumerable.Repeat<int[]>([Spec.NONE, Spec.NONE, 127], 4).SelectMany(w => w)];
        // A frame is either a word from the given words, stored as that word's key, or a whole
        // number from 0 to Retime.MaxLast.
        int Frame(JsonNode? n, IReadOnlyDictionary<int, string> words, string where)
        {
            if (n is JsonValue v && v.TryGetValue(out string? w))
                return words.FirstOrDefault(kv => kv.Value == w) is { Value: not null } kv ? kv.Key
                    : throw new FormatError($"{file}: {where} \"{w}\" is a frame number or one of: {string.Join(", ", words.Values)}.");
            var f = Int(n, $"{file}: {where}");
            return f is >= 0 and <= Pose.Retime.MaxLast ? (int)f
                : throw new FormatError($"{file}: {where} is frame {f}: the game counts frames 0 to {Pose.Retime.MaxLast}.");
        }
        void Span(string key, int at, IReadOnlyDictionary<int, string> words)
        {
            var o = Obj(s[key], $"\"{key}\"", file);
            (p[at], p[at + 1]) = (Frame(o["from"], words, $"\"{key}\" \"from\""), Frame(o["to"], words, $"\"{key}\" \"to\""));
        }

        // Speed and loop are required in every settings file. Every other field is read only when
        // the role's carried set holds its index; otherwise it keeps its default.
        p[16] = (int)Int(s["speed"], $"{file}: \"speed\"");
        p[17] = Bool(s["loop"], $"\"loop\"", file) ? 1 : 0;
        if (carried.Contains(0))
        {
            // A reach animation calls its window "catch window", but it fills the same two fields
            // and uses the hit window's words.
            var title = role == "reach" ? "catch window" : "hit window";
            if (s[title] is JsonValue nv && nv.TryGetValue(out string? never) && never == "never") (p[0], p[1]) = (Spec.NEVER, Spec.NEVER);
            else Span(title, 0, Spec.FrameKeys["hit window"].Words);
        }
        if (carried.Contains(2))
        {
            var g = s["can't be grabbed"] is JsonValue gv && gv.TryGetValue(out string? gw) ? gw : null;
            // "never" gives no span at all; "whole animation" starts the span at frame 0 and gives
            // it no end.
            if (g == "never") (p[2], p[3]) = (Spec.NONE, Spec.NONE);
            else if (g == "whole animation") (p[2], p[3]) = (0, Spec.NONE);
            else Span("can't be grabbed", 2, Spec.FrameKeys["can't be grabbed"].Words);
        }
        foreach (var k in Spec.SingleKeys)
            if (carried.Contains(k.Field)) p[k.Field] = Frame(s[k.Key], k.Words, $"\"{k.Key}\"");
        if (carried.Contains(10)) p[10] = Pick(Spec.Leaves, s["leaves them"], "\"leaves them\"", file);
        // The ending may be a name from endings, stored as its number, or a number given directly,
        // which is not checked against endings.
        if (carried.Contains(11))
            p[11] = s["ending"] is JsonValue ev && ev.TryGetValue(out string? ending)
                ? endings.FirstOrDefault(kv => kv.Value == ending) is { Value: not null } kv ? kv.Key
                    : throw new FormatError($"{file}: \"ending\" \"{ending}\" is not an ending the game has.")
                : (int)Int(s["ending"], $"{file}: \"ending\"");

        if (s["windows"] is JsonArray windows)
        {
            // Up to four windows fill slots 18, 21, 24 and 27 in order. Slots beyond the list keep
            // their defaults.
            if (windows.Count > 4)
                throw new FormatError($"{file}: {windows.Count} windows; an animation holds up to four.");
            for (var i = 0; i < windows.Count; i++)
            {
                var w = Obj(windows[i], $"window {i + 1}", file);
                p[18 + 3 * i] = Frame(w["from"], Spec.WindowFrameWords, $"window {i + 1} \"from\"");
                p[19 + 3 * i] = Frame(w["to"], Spec.WindowFrameWords, $"window {i + 1} \"to\"");
                p[20 + 3 * i] = w["what"] is JsonValue wv && wv.TryGetValue(out string? what)
                    ? Spec.WindowWhat.FirstOrDefault(kv => kv.Value == what) is { Value: not null } kv ? kv.Key
                        : throw new FormatError($"{file}: window {i + 1} \"what\" \"{what}\" is not a window the game has.")
                    : (int)Int(w["what"], $"{file}: window {i + 1} \"what\"");
            }
        }

        var sounds = new List<SoundEvent>();
        foreach (var (n, i) in (s["sounds"] as JsonArray ?? []).Select((n, i) => (n, i)))
        {
            var o = Obj(n, $"sound {i + 1}", file);
            var name = Text(o["sound"], $"{file}: sound {i + 1}");
            // A sound is a name from Spec.Sounds or a hex id written "0x…", so "0x1A" gives 26.
            // "first time only" ORs a flag into the id.
            uint id = Spec.Sounds.FirstOrDefault(kv => kv.Value == name) is { Value: not null } kv ? kv.Key
                : name.StartsWith("0x") && uint.TryParse(name[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) ? hex
                : throw new FormatError($"{file}: sound {i + 1} \"{name}\" is not a sound the game has.");
            if (o["first time only"] is { } first && Bool(first, $"sound {i + 1} \"first time only\"", file)) id |= Spec.FirstTimeOnly;
            // Values go through uint so that numbers up to 4294967295 keep all 32 bits: 4294967295
            // is stored as −1. A sound may give "value", "values" or neither.
            int[] values = o["value"] is { } one ? [(int)(uint)Int(one, $"{file}: sound {i + 1} \"value\"")]
                : o["values"] is JsonArray many ? [.. many.Select(v => (int)(uint)Int(v, $"{file}: sound {i + 1} \"values\""))] : [];
            sounds.Add(new SoundEvent((int)Int(o["frame"], $"{file}: sound {i + 1} \"frame\""), id, values));
        }
        return (p, sounds);
    }

    static JsonNode? Load(string folder, string file)
    {
        // Read, access and JSON errors become FormatErrors that name the file and keep the cause
        // as the inner exception; any other exception passes through unchanged.
        try { return PyJson.Load(Path.Combine(folder, file)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            throw new FormatError($"{file} can't be read: {e.Message}", e);
        }
    }

    static byte[] Bytes(string folder, string file)
    {
        try { return File.ReadAllBytes(Path.Combine(folder, file)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new FormatError($"{file} can't be read: {e.Message}", e);
        }
    }

    /// <summary>
    /// Where adds the move.json prefix only when the place has no file name in it yet, which is why
    /// settings-file callers pass "file: where".
    /// </summary>
    static long Int(JsonNode? n, string where) =>
        PyJson.TryInt(n, out var v) ? v : throw new FormatError($"{Where(where)} is {Shown(n)}: it must be a whole number.");

    static bool Bool(JsonNode? n, string where, string file = "move.json") =>
        n is JsonValue v && v.TryGetValue(out bool b) ? b
            : throw new FormatError($"{file}: {where} is {Shown(n)}: it must be true or false.");

    static string Text(JsonNode? n, string where) =>
        n is JsonValue v && v.TryGetValue(out string? s) ? s : throw new FormatError($"{Where(where)} is {Shown(n)}: it must be a word.");

    static JsonObject Obj(JsonNode? n, string where, string file = "move.json") =>
        n as JsonObject ?? throw new FormatError($"{file}: {where} is {Shown(n)}: it must be a dictionary.");

    /// <summary>
    /// The stored number is the word's position in the list, so the order of the list is part of
    /// the format.
    /// </summary>
    static int Pick(IReadOnlyList<string> words, JsonNode? n, string where, string file = "move.json")
    {
        var w = Text(n, $"{file}: {where}");
        var i = words.ToList().IndexOf(w);
        return i >= 0 ? i : throw new FormatError($"{file}: {where} \"{w}\" is not one of: {string.Join(", ", words)}.");
    }

    static string Where(string where) => where.Contains(": ") ? where : $"move.json: {where}";
    static string Shown(JsonNode? n) => n is null ? "missing" : n.ToJsonString();
}
