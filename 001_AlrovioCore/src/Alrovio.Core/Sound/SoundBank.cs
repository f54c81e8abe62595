/*
 * Reads one sound bank from a byte array. Modules walks fixed records that follow a header, while
 * Sample finds a "BNKl" block, parses one sample's "PT" tag list and decodes its data with PsAdpcm
 * or EaXa. Decoded results, including null for missing samples, are cached by index under a lock
 * on the cache, so each index is decoded at most once and concurrent callers share the result.
 */
using System.Buffers.Binary;

namespace Alrovio.Core.Sound;

/// <summary>A sound bank: sample headers with PS-ADPCM or EA-XA data.</summary>
public sealed class SoundBank(string name, byte[] data)
{
    public string Name { get; } = name;
    /// <summary>
    /// Keeps only the low 16 bits of the little-endian word at byte 20.
    /// </summary>
    public int Id => (int)BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(20)) & 0xFFFF;
    public byte[] Data { get; } = data;

    /// <summary>56-byte header, 28-byte module records.</summary>
    public readonly record struct Module(int Index, uint Hash, int Event, int Offset);

    public IReadOnlyList<Module> Modules()
    {
        // The count comes from byte 12, and record i starts at 56 + 28*i, so record 2 starts at
        // 112.
        var n = BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(12));
        var list = new List<Module>(n);
        for (var i = 0; i < n; i++)
        {
            var o = 56 + i * 28;
            list.Add(new Module(i,
                BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(o)),
                BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(o + 8)),
                BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(o + 12))));
        }
        return list;
    }

    readonly Dictionary<int, SoundSample?> _samples = new();

    public SoundSample? Sample(int n)
    {
        lock (_samples)
        {
            // Null results are cached as well, so a missing sample is not parsed again.
            if (_samples.TryGetValue(n, out var cached)) return cached;
            var result = Decode(n);
            _samples[n] = result;
            return result;
        }
    }

    /// <summary>Decodes sample n; null if the bank has no such sample.</summary>
    SoundSample? Decode(int n)
    {
        // Banks that don't start with "BNKl" hold the offset of one at +28.
        var off = Data.Length >= 4 && Data[0] == 'B' && Data[1] == 'N' && Data[2] == 'K'
               && Data[3] == 'l'
            ? 0 : BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(28));
        var b = Data.AsSpan(off);
        if (b.Length < 20 || b[0] is not (byte)'B' || b[1] is not (byte)'N' || b[2] is not (byte)'K'
                              || b[3] is not (byte)'l') return null;
        var count = BinaryPrimitives.ReadUInt16LittleEndian(b[6..]);
        if (n < 0 || n >= count) return null;
        // Each pointer is relative to its own slot, so entry n holding 100 places the header at
        // 120 + 4n; zero means the slot is empty.
        var poff = BinaryPrimitives.ReadUInt32LittleEndian(b[(20 + 4 * n)..]);
        if (poff == 0) return null;
        int pos = 20 + 4 * n + (int)poff;
        if (pos + 4 > b.Length || b[pos] != 'P' || b[pos + 1] != 'T') return null;

        int rate = 22050;
        int frames = 0;
        int loop = -1;
        var mode = 5;
        pos += 4;
        // Each tag is an opcode byte, then (except for 0xFC to 0xFE) a size byte and a big-endian
        // value of that many bytes, of which at most 8 are folded in. 0xFF ends the list, and
        // unlisted opcodes are read and dropped.
        while (pos < b.Length)
        {
            var op = b[pos++];
            if (op == 0xFF) break;
            if (op is >= 0xFC and <= 0xFE) continue;        // markers without a value
            var size = b[pos++];
            long v = 0;
            for (var j = 0; j < size && j < 8; j++) v = (v << 8) | b[pos + j];
            pos += size;
            switch (op)
            {
                case 0x84: rate = (int)v; break;
                case 0x85: frames = (int)v; break;
                case 0x88: loop = (int)v; break;
                case 0xA0: mode = (int)v; break;
            }
        }
        // The value stored in loop is used as the offset of the sample data within the block.
        if (loop < 0 || frames <= 0 || loop >= b.Length) return null;
        // Codec 10 is EA-XA (15 bytes per 28 samples); the rest is PS-ADPCM.
        if (mode == 10)
            return new SoundSample(EaXa.Decode(b.Slice(loop, Math.Min((frames + 27) / 28 * 15, b.Length - loop)), frames), rate);
        // Blocks of 16 bytes hold 28 samples each, rounded up: 100 frames need 4 blocks, which is
        // 64 bytes. The slice is then trimmed to what the block actually holds.
        var bytes = (frames + 27) / 28 * 16;
        return new SoundSample(PsAdpcm(b.Slice(loop, Math.Min(bytes, b.Length - loop)), frames), rate);
    }

    static readonly (int f0, int f1)[] Filters =
        [(0, 0), (60, 0), (115, -52), (98, -55), (122, -60)];

    public static short[] PsAdpcm(ReadOnlySpan<byte> data, int count)
    {
        var outp = new short[count];
        int y0 = 0, y1 = 0;
        int written = 0;
        for (var o = 0; o + 16 <= data.Length && written < count; o += 16)
        {
            // The low nibble is the shift; the high nibble picks a filter and is capped at 4 to
            // stay inside Filters.
            var range = data[o] & 0x0f;
            var filt = Math.Min(data[o] >> 4, 4);
            var (f0, f1) = Filters[filt];
            for (var i = 0; i < 28 && written < count; i++)
            {
                var b = data[o + 2 + i / 2];
                // The low nibble comes first. Shifting left by 12 puts the nibble in the top of a
                // 16-bit value, so nibble 0xF becomes -4096 after the short cast.
                int raw = ((i & 1) != 0 ? b >> 4 : b & 0x0f) << 12;
                int x = (short)raw >> range;               // sign-extend, shift down
                // Adds a prediction from the last two outputs, divided by 64 with rounding.
                x += (y0 * f0 + y1 * f1 + 32) >> 6;
                x = Math.Clamp(x, short.MinValue, short.MaxValue);
                y1 = y0; y0 = x;
                outp[written++] = (short)x;
            }
        }
        // If the data runs out before count samples, the remaining entries stay zero.
        return outp;
    }
}
