/*
 * Reads and writes the arena's scripted lights in two forms, the binary .lit and a JSON array,
 * both converted to and from the same ArenaLights record. FromLit and FromJson build sets of four
 * light slots, and ToLit and ToJson turn them back. FromLit and ToLit share KeySize, so both agree
 * on how many bytes a key takes for each kind. The binary layout is a 12-byte header, then a table
 * of slot offsets relative to each table entry, then each used light's 20-byte header followed by
 * its keys. Either reader returns null, not a partial result, when the input breaks that layout.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>
/// The arena's scripted lights (.lit), in sets of four slots.
/// Each light keeps its kind, time, loop, start and key frames; an unused slot is <c>null</c>.
/// </summary>
public sealed record ArenaLights(IReadOnlyList<ArenaLightSet> Sets)
{
    const uint Magic = 0x2054494C;
    /// <summary>
    /// Bytes per key: a time float plus three colour floats for every kind, three position floats
    /// more for Directional and Point, and two more (Full, Zero) for Point, giving 16, 28 and 36.
    /// </summary>
    static int KeySize(LightKind kind) => kind switch
    {
        LightKind.Directional => 28, LightKind.Point => 36, _ => 16,
    };

    /// <summary>True when both hold the same number of sets and each set is the same.</summary>
    public bool Same(ArenaLights? other)
        => other != null && Sets.Count == other.Sets.Count && Sets.Zip(other.Sets).All(p => p.First.Same(p.Second));

    /// <summary>A copy with the set at <paramref name="index"/> replaced.</summary>
    public ArenaLights WithSet(int index, ArenaLightSet set)
        => new(Sets.Select((s, i) => i == index ? set : s).ToList());

    /// <param name="span">the bytes of a .lit</param>
    public static ArenaLights? FromLit(ReadOnlySpan<byte> span)
    {
        // Copied to an array so the local reader F can capture it, since a span can't be captured
        // by a local function.
        var lit = span.ToArray();
        float F(int at) => BinaryPrimitives.ReadSingleLittleEndian(lit.AsSpan(at));
        if (lit.Length < 12 || BinaryPrimitives.ReadUInt32LittleEndian(lit) != Magic) return null;
        // The length field counts the bytes after the first eight. Adding 8 in long keeps a large
        // field from overflowing, and Min clamps end to the bytes really present, so later bounds
        // checks stay inside the array. n is the slot count.
        int end = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(lit.AsSpan(4)) + 8L, lit.Length), n = (int)BinaryPrimitives.ReadUInt32LittleEndian(lit.AsSpan(8));
        // A count above int.MaxValue turns negative after the cast and is rejected here. The table
        // of n four-byte offsets must also fit before end.
        if (n < 0 || n > 256 || 12 + 4 * n > end) return null;
        var sets = new List<ArenaLightSet>();
        // Slots are grouped four to a set, rounding up: n = 6 gives 2 sets, and the second set
        // holds slots 4 and 5 with its last two left null.
        for (int set = 0; set < (n + 3) / 4; set++)
        {
            var slots = new ArenaLight?[4];
            for (int k = 0; k < 4 && 4 * set + k < n; k++)
            {
                int po = 12 + 4 * (4 * set + k), off = BinaryPrimitives.ReadInt32LittleEndian(lit.AsSpan(po));
                if (off == -1) continue;                              // unused slot
                // Offsets are relative to their own table entry po, not to the start of the file.
                int o = po + off;
                // The 20-byte light header holds kind, time, loop and start, then the key count at
                // +16.
                if (o < 0 || o + 20 > end) return null;
                var kind = (LightKind)BinaryPrimitives.ReadUInt32LittleEndian(lit.AsSpan(o));
                if (kind is not (LightKind.Directional or LightKind.Point or LightKind.Camera or LightKind.Ambient)) return null;
                int k2 = (int)BinaryPrimitives.ReadUInt32LittleEndian(lit.AsSpan(o + 16)), size = KeySize(kind);
                // The product is taken in long so that a huge key count can't wrap past the end
                // check.
                if (k2 < 0 || o + 20 + (long)size * k2 > end) return null;
                var keys = new List<LightKey>(k2);
                for (int i = 0; i < k2; i++)
                {
                    int q = o + 20 + size * i;
                    // Camera and Ambient keys carry no position, so At stays default and colour
                    // starts at q + 4. Only Point reads Full and Zero.
                    keys.Add(kind switch
                    {
                        LightKind.Directional => new(F(q), new(F(q + 4), F(q + 8), F(q + 12)), new(F(q + 16), F(q + 20), F(q + 24)), 0, 0),
                        LightKind.Point => new(F(q), new(F(q + 4), F(q + 8), F(q + 12)), new(F(q + 16), F(q + 20), F(q + 24)), F(q + 28), F(q + 32)),
                        _ => new(F(q), default, new(F(q + 4), F(q + 8), F(q + 12)), 0, 0),
                    });
                }
                slots[k] = new(kind, F(o + 4), F(o + 8), F(o + 12), keys);
            }
            sets.Add(new(slots));
        }
        return new(sets);
    }

    /// <summary>Writes the lights as a .lit: header, one offset per slot, then each light with its keys.</summary>
    public byte[] ToLit()
    {
        int start = 4 * Sets.Count;                                  // slot count; one little-endian offset each, -1 = unused slot
        // Each set is written as exactly four slots: missing slots become null and any beyond the
        // fourth are dropped, so the header count is always four per set.
        var slots = Sets.SelectMany(s => Enumerable.Range(0, 4).Select(k => k < s.Slots.Count ? s.Slots[k] : null)).ToList();
        // Example: one set with a Point light of two keys in slot 0 gives 12 + 16 + (20 + 36 * 2)
        // = 120 bytes, and the length field written next is 112.
        int size = 12 + 4 * start + slots.Sum(l => l == null ? 0 : 20 + KeySize(l.Kind) * l.Keys.Count);
        var b = new byte[size];
        void F(int at, float v) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(at), v);
        BinaryPrimitives.WriteUInt32LittleEndian(b, Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), (uint)(size - 8));
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8), (uint)start);
        // Lights are packed in slot order straight after the offset table, and o tracks where the
        // next one goes.
        int o = 12 + 4 * start;
        for (int i = 0; i < slots.Count; i++)
        {
            int po = 12 + 4 * i;
            if (slots[i] is not {} l) { BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(po), -1); continue; }
            // Stored relative to po to match FromLit's po + off. In the example above this is 28 -
            // 12 = 16.
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(po), o - po);
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o), (uint)l.Kind);
            F(o + 4, l.Time); F(o + 8, l.Loop); F(o + 12, l.Start);
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o + 16), (uint)l.Keys.Count);
            int size2 = KeySize(l.Kind);
            for (int i2 = 0; i2 < l.Keys.Count; i2++)
            {
                int q = o + 20 + size2 * i2; var k = l.Keys[i2];
                F(q, k.T);
                if (l.Kind is LightKind.Directional or LightKind.Point)
                { F(q + 4, k.At.X); F(q + 8, k.At.Y); F(q + 12, k.At.Z); F(q + 16, k.Colour.X); F(q + 20, k.Colour.Y); F(q + 24, k.Colour.Z); }
                else { F(q + 4, k.Colour.X); F(q + 8, k.Colour.Y); F(q + 12, k.Colour.Z); }
                // Directional keys stop at 28 bytes, so their Full and Zero are not written and
                // read back as 0.
                if (l.Kind == LightKind.Point) { F(q + 28, k.Full); F(q + 32, k.Zero); }
            }
            o += 20 + size2 * l.Keys.Count;
        }
        return b;
    }

    /// <summary>Same values and slot layout as <see cref="ToLit"/>, as JSON: one array per set, one object (or <c>null</c>) per slot.</summary>
    public JsonArray ToJson()
        => new(Sets.Select(s => new JsonArray(s.Slots.Select(LightJson).ToArray())).ToArray<JsonNode?>());

    /// <summary>
    /// Any kind value outside the four named ones is written as "ambient".
    /// </summary>
    static string KindName(LightKind k) => k switch { LightKind.Directional => "directional", LightKind.Point => "point", LightKind.Camera => "camera", _ => "ambient" };
    /// <summary>
    /// An unknown name gives null, which FromJson treats as invalid input.
    /// </summary>
    static LightKind? KindOf(string? s) => s switch { "directional" => LightKind.Directional, "point" => LightKind.Point, "camera" => LightKind.Camera, "ambient" => LightKind.Ambient, _ => null };
    internal static JsonArray JsonVec(Vec3 v) => new(JsonValue.Create(v.X), JsonValue.Create(v.Y), JsonValue.Create(v.Z));
    /// <summary>A light, or <c>null</c> on an unused slot.</summary>
    internal static JsonNode? LightJson(ArenaLight? l)
        => l == null ? null : new JsonObject
        {
            ["type"] = KindName(l.Kind), ["time"] = JsonValue.Create(l.Time), ["loop"] = JsonValue.Create(l.Loop), ["start"] = JsonValue.Create(l.Start),
            ["keys"] = new JsonArray(l.Keys.Select(k => { var o = new JsonObject { ["t"] = JsonValue.Create(k.T) };
                if (l.Kind is LightKind.Directional or LightKind.Point) o["at"] = JsonVec(k.At);
                o["colour"] = JsonVec(k.Colour);
                if (l.Kind == LightKind.Point) { o["full"] = JsonValue.Create(k.Full); o["zero"] = JsonValue.Create(k.Zero); }
                return (JsonNode)o; }).ToArray())
        };
    /// <summary>
    /// A missing or non-numeric node reads as 0, and the double is narrowed to float.
    /// </summary>
    internal static float Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? (float)d : 0;
    /// <summary>
    /// Anything other than a three-element array reads as the zero vector.
    /// </summary>
    internal static Vec3 VecOf(JsonNode? n) => n is JsonArray a && a.Count == 3 ? new(Num(a[0]), Num(a[1]), Num(a[2])) : default;

    /// <summary>Sets of slot <see cref="JsonArray"/>s, or <c>null</c> if it isn't one</summary>
    public static ArenaLights? FromJson(JsonNode? node)
    {
        if (node is not JsonArray sets) return null;
        var res = new List<ArenaLightSet>();
        foreach (var s in sets)
        {
            if (s is not JsonArray slots) return null;
            var arr = new ArenaLight?[4];
            // Slots past the fourth are ignored, and a slot that is null or not an object stays
            // unused.
            for (int k = 0; k < 4 && k < slots.Count; k++)
                if (slots[k] is JsonObject o)
                {
                    // A single slot with an unknown type or no keys array makes the whole result
                    // null.
                    if (KindOf(o["type"]?.ToString()) is not {} kind || o["keys"] is not JsonArray ks) return null;
                    // Every key field is read whatever the kind, so a camera key keeps an "at"
                    // value here even though ToLit never writes one. Missing fields become 0.
                    arr[k] = new(kind, Num(o["time"]), Num(o["loop"]), Num(o["start"]),
                        ks.Select(key => new LightKey(Num(key?["t"]), VecOf(key?["at"]), VecOf(key?["colour"]), Num(key?["full"]), Num(key?["zero"]))).ToList());
                }
            // A set with fewer than four slots is padded with unused ones.
            res.Add(new(arr));
        }
        return new(res);
    }
}
