using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Alrovio.Core.Model;

/// <summary>The arena's moving pieces, as a scene's <c>DRAW</c> block
/// describes them.</summary>
public sealed class ArenaMarks {
    /// <summary>What the scene's <c>DRAW</c> block has to say, or null
    /// when there is no such block at the given offset or it runs past
    /// the scene's end. A block that does not read gives no pieces.</summary>
    public static ArenaMarks FromDraw(byte[] scene, int at) {
        // The header is four tag bytes and a 32-bit size, and both must fit before the size is
        // read.
        if (at < 0 || at + 8 > scene.Length ||
            !scene.AsSpan(at, 4).SequenceEqual("DRAW"u8)) {
            return null;
        }
        int size = (int)System.Buffers.Binary.BinaryPrimitives
            .ReadUInt32LittleEndian(scene.AsSpan(at + 4));
        // A size of 2^31 or more turns negative after the cast. The end is summed in long so a
        // large size cannot wrap past the check. For example, at = 100 and size = 50 need a scene
        // of at least 158 bytes.
        if (size < 0 || at + 8L + size > scene.Length) {
            return null;
        }
        // Trailing NUL padding is cut off before the text is parsed.
        string text = System.Text.Encoding.UTF8.GetString(
            scene, at + 8, size).TrimEnd('\0');
        try {
            return Parse(text);
        } catch (Exception e) when (e is JsonException or InvalidOperationException) {
            return new ArenaMarks { Pieces = Array.Empty<Piece>() };
        }
    }

    /// <summary>What the block's mark objects have to say about
    /// the arena's pieces, in file order. Reads:
    /// <c>pieces[].{part, blend, scroll, slide.by + slide.speed,
    /// faces camera, copies, flip.frames, flip.slot}</c>.</summary>
    public static ArenaMarks Parse(string json) {
        using var document = JsonDocument.Parse(json);
        var pieces = new List<Piece>();
        // Only the first entry for a part number is kept; later entries for the same part are
        // skipped whole.
        var claimed = new HashSet<int>();
        if (document.RootElement.TryGetProperty("pieces", out var values) &&
            values.ValueKind == JsonValueKind.Array) {
            foreach (var value in values.EnumerateArray()) {
                bool Yes(string key) => value.TryGetProperty(
                    key, out var field) &&
                    field.ValueKind == JsonValueKind.True;
                if (value.ValueKind != JsonValueKind.Object ||
                    !value.TryGetProperty("part", out var partValue) ||
                    partValue.ValueKind != JsonValueKind.Number) {
                    continue;
                }
                // The part number is truncated toward zero, so 4.9 and 4 claim the same part.
                int part = (int)partValue.GetDouble();
                if (Reserved(part) || !claimed.Add(part)) {
                    continue;
                }
                // Glow wins when both flags are set.
                ArenaBlend blend = Yes("glow") ? ArenaBlend.Glow :
                    Yes("see-through") ? ArenaBlend.SeeThrough : ArenaBlend.Solid;
                (double, double)? scroll = null;
                if (value.TryGetProperty("scroll", out var scrollValue) &&
                    scrollValue.ValueKind == JsonValueKind.Array &&
                    scrollValue.GetArrayLength() >= 2) {
                    // Entries past the second are ignored.
                    scroll = (scrollValue[0].GetDouble(),
                              scrollValue[1].GetDouble());
                }
                (double, double, double, double)? slide = null;
                if (value.TryGetProperty("slide", out var slideValue) &&
                    slideValue.ValueKind == JsonValueKind.Object &&
                    slideValue.TryGetProperty("by", out var by) &&
                    by.ValueKind == JsonValueKind.Array &&
                    by.GetArrayLength() >= 3) {
                    double speed = Num(slideValue, "speed", 0);
                    // A slide with a missing or non-positive speed, or an all-zero offset, is
                    // dropped, so a non-null Slide always means motion.
                    if (speed > 0 &&
                        (by[0].GetDouble() != 0 ||
                         by[1].GetDouble() != 0 ||
                         by[2].GetDouble() != 0)) {
                        slide = (by[0].GetDouble(), by[1].GetDouble(),
                                 by[2].GetDouble(), speed);
                    }
                }
                bool faces = Yes("faces camera");
                var copies = new List<Copy>();
                // Only camera-facing pieces read copies; all other pieces get an empty list.
                if (faces &&
                    value.TryGetProperty("copies", out var copiesValue) &&
                    copiesValue.ValueKind == JsonValueKind.Array) {
                    foreach (var copy in copiesValue.EnumerateArray()) {
                        // A copy without a three-entry "at" sits at the origin.
                        double x = 0, z = 0, y = 0;
                        if (copy.TryGetProperty("at", out var at) &&
                            at.ValueKind == JsonValueKind.Array &&
                            at.GetArrayLength() >= 3) {
                            x = at[0].GetDouble();
                            z = at[1].GetDouble();
                            y = at[2].GetDouble();
                        }
                        copies.Add(new Copy(x, z, y,
                            Num(copy, "start", 0)));
                    }
                }
                // A camera-facing piece always has at least one copy, at the origin with start 0.
                if (faces && copies.Count == 0) {
                    copies.Add(new Copy(0, 0, 0, 0));
                }
                var flips = new List<Flip>();
                var readings = new List<JsonElement>();
                // Entries of "flips" come first and a single "flip" object last, so a piece may
                // use both.
                if (value.TryGetProperty("flips", out var many) &&
                    many.ValueKind == JsonValueKind.Array) {
                    readings.AddRange(many.EnumerateArray());
                }
                if (value.TryGetProperty("flip", out var single) &&
                    single.ValueKind == JsonValueKind.Object) {
                    readings.Add(single);
                }
                foreach (var reader in readings) {
                    var frames = new List<Frame>();
                    if (reader.TryGetProperty("frames", out var framesValue) &&
                        framesValue.ValueKind == JsonValueKind.Array) {
                        foreach (var frame in framesValue.EnumerateArray()) {
                            frames.Add(new Frame(
                                (uint)Num(frame, "picture", 0),
                                (uint)Num(frame, "palette", 0),
                                (int)Num(frame, "steps", 1)));
                        }
                    }
                    int width = (int)Num(reader, "width", 0);
                    int height = (int)Num(reader, "height", 0);
                    // A flip with no frames, or a zero width or height, is left out.
                    if (frames.Count != 0 && width != 0 && height != 0) {
                        flips.Add(new Flip(
                            (int)Num(reader, "slot", 0),
                            width,
                            height,
                            (int)Num(reader, "bits", 8),
                            Num(reader, "length",
                                frames.Sum(x => x.Steps)),
                            Num(reader, "start", 0),
                            frames));
                    }
                }
                pieces.Add(new Piece(part, blend,
                    blend == ArenaBlend.SeeThrough &&
                    Yes("writes depth"),
                    scroll, slide, faces, copies, flips));
            }
        }
        return new ArenaMarks { Pieces = pieces };
    }

    private static double Num(JsonElement o, string key,
        double fallback) {
        return o.TryGetProperty(key, out var v) &&
            v.ValueKind == JsonValueKind.Number
            ? v.GetDouble()
            : fallback;
    }

    /// <summary>The memory picture a given steps count plays: frames
    /// take steps in order.</summary>
    public static Frame FrameAt(Flip f, double clock) {
        // With frame steps 2 and 3, clocks up to 2 give the first frame and clocks 3 to 5 the
        // second. Past the total, or at a negative clock, the first frame comes back. Parse never
        // builds a flip without frames, so Frames[0] exists for those.
        long clockSteps = (long)Math.Truncate(clock);
        foreach (var frame in f.Frames) {
            clockSteps -= frame.Steps;
            if (clockSteps <= 0) {
                return frame;
            }
        }
        return f.Frames[0];
    }

    /// <summary>Where a given step belongs in a flip's cycle, starting
    /// off the clock's start and wrapped into the flip's length.</summary>
    public static double ClockAt(Flip f, double start, double steps) {
        double clock = start + steps;
        // A clock at or below Length is kept as it is, and a larger one wraps into (0, Length].
        // The 1e-9 keeps an exact multiple at Length instead of 0: with Length 10, a clock of 25
        // gives 5 and a clock of 20 gives 10. A zero or negative Length never wraps.
        if (f.Length > 0 && clock > f.Length) {
            clock -= Math.Floor((clock - 1e-9) / f.Length) * f.Length;
        }
        return clock;
    }

    /// <summary>The texture registers a video tile draws with, built
    /// the way the draw space's texture constructor packs them: the
    /// picture's base, its byte width rounded up to 64-byte pieces,
    /// the block bits, the two sizes' base-2 logs, and the palette's
    /// base.</summary>
    public static ulong FrameTex0(
        int width, int height, int bits,
        uint picture, uint palette) {
        // This gives floor(log2 v), and 0 for v below 2; 100 gives 6. The cap of 15 keeps the
        // result inside four bits. The shift applies to log + 1, since + binds tighter than <<.
        static uint Log2(int v) {
            uint log = 0;
            while ((1 << (int)log + 1) <= v && log < 15) {
                log++;
            }
            return log;
        }
        // Bit depths other than 4, 8, 16 and 24 give code 0.
        uint codes = bits switch {
            4 => 20, 8 => 19, 16 => 2, 24 => 1, _ => 0,
        };
        // The width is counted in 64-byte pieces rounded up, so a width of 100 gives 2.
        var lo = picture
            | ((uint)((width + 63) >>> 6) << 14)
            | (codes << 20)
            | (Log2(width) << 26)
            | (Log2(height) << 30);
        // The height log straddles the two words: its low two bits sit at bits 30-31 of lo and the
        // rest at the bottom of hi. The palette starts at bit 5 of hi.
        var hi = (Log2(height) >> 2) | 0x2000_0004u | (palette << 5);
        return lo | ((ulong)hi << 32);
    }

    /// <summary>One frame of a memory picture: a display picture
    /// plus its palette, and how many steps it is kept for.</summary>
    public sealed record Frame(
        uint Picture,
        uint Palette,
        int Steps);

    /// <summary>One memory picture on one piece: a slot, a
    /// size, and the frames that run it.</summary>
    public sealed record Flip(
        int Slot,
        int Width,
        int Height,
        int Bits,
        double Length,
        double Start,
        IReadOnlyList<Frame> Frames);

    /// <summary>One carrier copied to its own mark point.</summary>
    public sealed record Copy(
        double X,
        double Y,
        double Z,
        double Start);

    /// <summary>What the file says for one part.</summary>
    public sealed record Piece(
        int Part,
        ArenaBlend Blend,
        bool WritesDepth,
        (double Easting, double Northing)? Scroll,
        (double X, double Z, double Y, double Speed)? Slide,
        bool Faces,
        IReadOnlyList<Copy> Copies,
        IReadOnlyList<Flip> Flips)
    {
        /// <summary>True for a part that scrolls, slides or
        /// flips.</summary>
        public bool Moves => Scroll.HasValue || Slide.HasValue ||
            Flips.Count > 0;
    }

    /// <summary>
    /// One piece per part at most, in file order.
    /// </summary>
    public required IReadOnlyList<Piece> Pieces { get; init; }

    /// <summary>The parts the file may not describe: negative ones,
    /// 2, 81..92, 98 and 99.</summary>
    public static bool Reserved(int part) =>
        part < 0 || part == 2 || (part >= 81 && part <= 92) ||
        part == 98 || part == 99;
}
