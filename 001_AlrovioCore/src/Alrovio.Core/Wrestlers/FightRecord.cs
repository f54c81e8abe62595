/*
 * Converts a packed record of fight settings into a JSON object and back again. Unpack and Pack
 * both walk Fields in order, then the sixteen flag bits, five combos and a 23-bit tail, so the
 * JSON layout mirrors the bit layout. BitReader and BitWriter handle bits most significant first
 * within each byte. Pack checks every value and records a message for each bad one, writing zero
 * in its place and carrying on. It returns bytes only when there were no problems and exactly 1792
 * bits were written; Problems reuses it just to collect the messages. MovesetJson separately turns
 * raw slot values into move names.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Alrovio.Core.Wrestlers;

/// <summary>
/// The wrestler's fight settings.
/// </summary>
public static class FightRecord
{
    /// <summary>
    /// Key for the upper five of the sixteen flag bits, kept as one number 0-31 because Flags names
    /// only the lower eleven.
    /// </summary>
    public const string FlagsRest = "bits 0x800-0x8000 (never read)";
    public const string Personality = "personality (the game replaces these)";
    public const string StorySkill = "skill in story";
    public const string OtherSkill = "skill in other modes";
    public const string Tail = "never read (the last 23 bits)";

    public const int Combos = 5;
    public const int ComboSteps = 5;
    public const int ComboNameBytes = 32;
    /// <summary>
    /// One less than ComboNameBytes, so a packed name always keeps at least one zero byte, which
    /// Unpack uses to find the end.
    /// </summary>
    public const int NameMax = 31;

    public static readonly string[] Areas = ["head", "body", "arms", "legs", "whole body"];
    public static readonly string[] Stats = ["power", "speed", "grapple", "defense", "stamina", "charisma"];

    /// <summary>
    /// Entry i names flag bit i, counted from the least significant bit of the 16-bit flags value.
    /// </summary>
    public static readonly string[] Flags =
    [
        "man (never read)", "woman get-up animations", "state 94 other animation",
        "ring in and out: athletic A", "ring in and out: heavy",
        "ring out: athletic B", "ring out: athletic C", "ring in and out: woman",
        "fewer running grabs", "story: KO never counts", "story: never taps out",
    ];

    /// <summary>
    /// Bit widths of the twelve personality values, in the order they sit in the record; the count
    /// also fixes the list length Pack expects.
    /// </summary>
    private static readonly int[] PersonalityWidths = [2, 2, 7, 3, 3, 7, 3, 2, 2, 3, 3, 2];

    /// <summary>
    /// The order here is the bit order of the record, and Pack and Unpack both walk it, so moving
    /// or resizing an entry shifts every later field.
    /// </summary>
    public static readonly IReadOnlyList<FightField> Fields = BuildFields();

    private static List<FightField> BuildFields()
    {
        List<FightField> f =
        [
            new("styles", "stance", 4),
            new("styles", "block and dodge", 3), new("styles", "run", 2),
            new("styles", "pin", 3), new("styles", "reversal and parry", 2),
            new("styles", "knockdown chance (never used)", 2), new("styles", "dive reach", 3),
            new("styles", "never read", 2), new("styles", "grab reach", 2),
        ];

        f.AddRange(Areas.Select(a => new FightField("attack", a)));
        f.AddRange(Areas.Select(a => new FightField("defence", a)));
        f.AddRange(Stats.Select(s => new FightField("stats", s)));

        // A non-negative Index marks one entry of a list; entries sharing a key become one JSON
        // array filled in Index order.
        f.AddRange(PersonalityWidths.Select((w, i) => new FightField("computer", Personality, w, Index: i)));
        f.AddRange(Enumerable.Range(0, 3).Select(i => new FightField("computer", StorySkill, 7, Index: i)));
        f.AddRange(Enumerable.Range(0, 3).Select(i => new FightField("computer", OtherSkill, 7, Index: i)));
        return f;
    }

    // ---- unpacking ---------------------------------------------------------

    public static JsonObject Unpack(byte[] record)
    {
        BitReader r = new(record);
        JsonObject fight = new();

        foreach (FightField field in Fields)
        {
            // Fetches the group object, creating it the first time its group name comes up.
            JsonNode group = fight[field.Group] as JsonObject ?? (JsonNode)(fight[field.Group] = new JsonObject());
            JsonObject g = (JsonObject)group;

            // Reads Width bits and scales by Step, so the JSON holds the scaled value.
            int v = r.Take(field.Width) * field.Step;
            if (field.Index < 0)
                g[field.Key] = v;
            else
            {
                g[field.Key] ??= new JsonArray();
                ((JsonArray)g[field.Key]!).Add(v);
            }
        }

        JsonObject flags = new();
        int bits = r.Take(16);
        // Each named flag becomes a boolean from its own bit, e.g. bits 0x0005 sets flags 0 and 2.
        for (int i = 0; i < Flags.Length; i++) flags[Flags[i]] = (bits >> i & 1) == 1;
        flags[FlagsRest] = bits >> 11;
        fight["flags"] = flags;

        JsonArray combos = new();
        for (int c = 0; c < Combos; c++)
        {
            List<int> steps = new();
            for (int s = 0; s < ComboSteps; s++)
            {
                int step = r.Take(8);
                // Raw values 128-255 name shared moves as 10000 plus the offset, e.g. 130 becomes
                // 10002; lower values are slots.
                steps.Add(step < 128 ? step : 10000 + step - 128);
            }
            while (steps.Count > 0 && steps[^1] == 0) steps.RemoveAt(steps.Count - 1);

            // Points are stored in tens, so 14 bits reach up to 163830.
            int points = r.Take(14) * 10;
            int momentum = r.Take(7);

            byte[] nameBytes = new byte[ComboNameBytes];
            for (int i = 0; i < ComboNameBytes; i++) nameBytes[i] = (byte)r.Take(8);
            int end = Array.IndexOf(nameBytes, (byte)0);
            // With no zero byte present, all 32 bytes are taken as the name.
            string name = Encoding.Latin1.GetString(nameBytes, 0, end < 0 ? ComboNameBytes : end);

            combos.Add(new JsonObject
            {
                ["name"] = name,
                ["steps"] = new JsonArray(steps.Select(s => (JsonNode)s).ToArray()),
                ["points"] = points,
                ["momentum"] = momentum,
            });
        }
        fight["combos"] = combos;

        fight[Tail] = r.Take(23);

        return fight;
    }

    // ---- packing -----------------------------------------------------------

    public static List<string> Problems(JsonObject fight)
    {
        List<string> p = [];
        Pack(fight, p);
        return p;
    }

    public static byte[]? Pack(JsonObject fight, List<string>? problems = null)
    {
        problems ??= [];
        BitWriter w = new();

        // Reached only after a BitWriter is built, so a null input still reports a problem rather
        // than throwing.
        if (fight == null) { problems.Add("no \"fight\""); return null; }

        foreach (FightField f in Fields)
        {
            JsonNode? here = (fight[f.Group] as JsonObject)?[f.Key];
            string where = $"\"{f.Group}\": \"{f.Key}\"";

            if (f.Index >= 0)
            {
                int length = f.Key == Personality ? PersonalityWidths.Length : 3;
                JsonArray? list = here as JsonArray;
                // Only the first entry of a list reports a wrong length, so each list gives at
                // most one message; missing entries then fall through as null and are reported as
                // numbers.
                if (f.Index == 0 && (list == null || list.Count != length))
                    problems.Add($"\"{f.Group}\": \"{f.Key}\": a list of {length} numbers");
                here = list != null && f.Index < list.Count ? list[f.Index] : null;
                where += $" [{f.Index}]";
            }

            w.Put(Number(here, where, f.Max, f.Step), f.Width);
        }

        JsonObject? flags = fight["flags"] as JsonObject;
        long bits = 0;
        for (int i = 0; i < Flags.Length; i++)
        {
            if (flags?[Flags[i]] is JsonValue v && v.TryGetValue(out bool on))
                bits |= on ? 1L << i : 0;
            else
                problems.Add($"\"flags\": \"{Flags[i]}\": true or false");
        }
        // The spare flag bits must form a whole number 0-31, placed at bits 11-15.
        bits |= Number(flags?[FlagsRest], $"\"flags\": \"{FlagsRest}\"", 31) << 11;
        w.Put(bits, 16);

        JsonArray? combos = fight["combos"] as JsonArray;
        if (combos == null || combos.Count != Combos)
            problems.Add($"\"combos\": a list of {Combos}");

        for (int c = 0; c < Combos; c++)
        {
            JsonObject? combo = combos != null && c < combos.Count ? combos[c] as JsonObject : null;
            string where = $"combo {c + 1}";

            JsonArray? steps = combo?["steps"] as JsonArray;
            // Fewer than five steps is allowed and padded with zero; more than five is reported.
            if (steps == null || steps.Count > ComboSteps)
                problems.Add($"{where}: \"steps\": a list of up to {ComboSteps}");
            for (int s = 0; s < ComboSteps; s++)
            {
                long move = steps != null && s < steps.Count ? StepNumber(steps[s], $"{where} step {s + 1}", problems) : 0;
                // Shared moves map back to 128 and above, e.g. 10005 is written as 133.
                w.Put(move >= 10000 ? move - 10000 + 128 : move, 8);
            }

            // Points must be a multiple of ten and are stored divided by ten.
            w.Put(Number(combo?["points"], $"{where}: \"points\"", 163_830, 10) / 10, 14);
            w.Put(Number(combo?["momentum"], $"{where}: \"momentum\"", 127), 7);

            string? name = combo?["name"] is JsonValue v && v.TryGetValue(out string? text) ? text : null;
            // Characters above 0xFF have no Latin-1 byte, so they are reported.
            if (name == null || name.Length > NameMax || name.Any(ch => ch > 0xFF))
                problems.Add($"{where}: \"name\": up to {NameMax} letters");
            // Padding with zeros and then cutting gives exactly 32 bytes, even for a name already
            // reported as too long.
            foreach (byte b in Encoding.Latin1.GetBytes((name ?? "").PadRight(ComboNameBytes, '\0')[..ComboNameBytes]))
                w.Put(b, 8);
        }

        w.Put(Number(fight[Tail], $"\"{Tail}\"", 0x7F_FFFF), 23);

        // 1792 bits fill the 224-byte buffer exactly.
        return problems.Count == 0 && w.At == 1792 ? w.Bytes : null;

        // Accepts whole numbers from 0 to max that are multiples of step; anything else is
        // reported and becomes 0 so packing can continue.
        long Number(JsonNode? node, string where, long max, int step = 1)
        {
            if (TryNumber(node, out double v) && v >= 0 && v <= max && v == Math.Floor(v) && (long)v % step == 0)
                return (long)v;
            problems.Add($"{where}: a whole number 0-{max}" + (step > 1 ? $" in steps of {step}" : ""));
            return 0;
        }
    }

    /// <summary>A step's slot, or one of the move sets it can reach into.</summary>
    private static long StepNumber(JsonNode? node, string where, List<string> problems)
    {
        if (TryNumber(node, out double v) && v == Math.Floor(v) && (v is >= 0 and <= 127 or >= 10000 and <= 10127))
            return (long)v;
        problems.Add($"{where}: a slot 0-127, or a shared move 10000-10127");
        return 0;
    }

    /// <summary>
    /// Only JSON numbers count, so a quoted number such as "5" is rejected; the text is parsed with
    /// the invariant culture.
    /// </summary>
    public static bool TryNumber(JsonNode? node, out double value)
    {
        value = 0;
        return node is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
            double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Which move each slot gives, and any flags stored in the bits above those that
    /// hold the move number.
    /// </summary>
    public static JsonObject MovesetJson(System.Collections.Generic.IReadOnlyList<int> slots,
        System.Collections.Generic.IReadOnlyList<string> moveNames)
    {
        JsonObject o = new();
        for (int i = 0; i < slots.Count; i++)
        {
            int v = slots[i];
            // 0xFFFF marks an empty slot.
            if (v == 0xFFFF)
            {
                o[$"{i}"] = "none";
                continue;
            }
            // The low 12 bits hold the move number and any higher bits are flags, e.g. 0x3005
            // gives move 5 with flags 3.
            int m = v & 0xFFF;
            // A number beyond moveNames gets no name, only "game move" and the number.
            string name = $"game move {m} {(m < moveNames.Count ? moveNames[m].Trim() : "")}".TrimEnd();
            o[$"{i}"] = v >> 12 == 0 ? name : new JsonObject { ["move"] = name, ["flags"] = v >> 12 };
        }
        return o;
    }

    private sealed class BitReader(byte[] b)
    {
        private int _at;

        public int Take(int width)
        {
            int v = 0;
            for (int i = 0; i < width; i++, _at++)
                v = v << 1 | (b[_at >> 3] >> (7 - (_at & 7)) & 1);
            return v;
        }
    }

    private sealed class BitWriter
    {
        public readonly byte[] Bytes = new byte[224];
        private int _at;

        public void Put(long value, int width)
        {
            // Writes only the low width bits, top first, and only sets bits, relying on Bytes
            // starting at zero.
            for (int i = width - 1; i >= 0; i--, _at++)
                if (value >> i != 0 && ((ulong)value >> i & 1) != 0)
                    Bytes[_at >> 3] |= (byte)(0x80 >> (_at & 7));
        }

        public int At => _at;
    }
}
