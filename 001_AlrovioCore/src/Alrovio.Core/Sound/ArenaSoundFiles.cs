using System.Buffers.Binary;
using System.Text;
using Alrovio.Core.MoveFormat;

namespace Alrovio.Core.Sound;

/// <summary>One stage's sample set: the two audio banks it plays from plus the
/// ELF floor its events key on.</summary>
public sealed record GameSoundSet(int Set, int FlexSelector, string CrowdBank, string EffectsBank, Floor Floor);

/// <summary>Decoded PCM16 audio, one sample array per channel.</summary>
public sealed record DecodedSound(short[][] Channels, int Rate)
{
    public double Seconds => Channels.Length != 0 && Rate > 0 ? (double)Channels[0].Length / Rate : 0;
}

/// <summary>Reads the original audio files: each stage's sound set from the
/// executable's table, the stream bank for each stage in AUDIO/MAIN.VIV, and the
/// flexible-sound takes in AUDIO/FLEX.VIV.</summary>
public sealed class ArenaSoundFiles
{
    private const int ElfDelta = 1044480, SetTable = 2490920, SetSize = 48;

    public IReadOnlyList<GameSoundSet> Sets { get; }
    public SoundLibrary? Library => _library;
    private readonly SoundLibrary? _library;
    private readonly VivArchive? _main;
    private readonly Dictionary<string, byte[]?> _asts = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _audio;

    public ArenaSoundFiles(SoundLibrary? library, Game game)
    {
        _library = library;
        _audio = Path.Combine(game.GameDir, "AUDIO");
        _main = new(Path.Combine(_audio, "MAIN.VIV"));
        var elf = game.Elf.ToArray();
        var sets = new List<GameSoundSet>();
        for (var n = 0; n < 13; n++)
        {
            // Set 0 sits at file offset 1446440 (table address minus ElfDelta); each further set
            // is 48 bytes on.
            var at = SetTable - ElfDelta + SetSize * n;
            var select = BinaryPrimitives.ReadUInt32LittleEndian(elf.AsSpan(at + 4));
            // The selector is the lowest set bit of the mask (0x10 gives 4), or -1 when no bit is
            // set.
            sets.Add(new(n, select == 0 ? -1 : System.Numerics.BitOperations.TrailingZeroCount(select),
                Cs(at + 24), Cs(at + 34), (Floor)BinaryPrimitives.ReadInt32LittleEndian(elf.AsSpan(at + 44))));
            string Cs(int at) { var n = 0; while (n < 10 && elf[at + n] != 0) n++; return System.Text.Encoding.Latin1.GetString(elf, at, n); }
        }
        Sets = sets;
    }

    /// <summary>A sound event's cue list for a stage's bank: play lists, each a
    /// row of variants. Empty when the bank is unknown.</summary>
    public List<List<List<int>>> PlayLists(string bank, int ev)
        => _library!.Bank(bank) is { } b ? _library.Engine.PlayLists(b, ev) : [];

    /// <summary>A recording reference: the 0x4xxx class reads one of the bank's own
    /// samples; the 0xCxxx class reads one stream entry of the stage's stream bank,
    /// joining its second half when the entry is flagged as a pair.</summary>
    public DecodedSound? Recording(string bank, int reference)
    {
        if (_library!.Bank(bank) is not { } b)
            return null;
        // Low 12 bits pick the entry and the rest the class, so 0xC005 is stream entry 5.
        var n = reference & 0xFFF;
        switch (reference >> 12)
        {
            case 4:
                return b.Sample(n) is { } ps ? new(new[] { ps.Pcm }, ps.Rate) : null;
            case 12:
                return Stream(b, n);
            default:
                return null;
        }
    }

    private DecodedSound? Stream(SoundBank bank, int n)
    {
        var b = bank.Data;
        if (b.Length < 56)
            return null;
        // Entries are 12 bytes: flags at +3, where bit 0 marks a pair, then the offsets of both
        // halves in the stage's .ast data.
        var entries = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(52));
        var at = entries + 12 * n;
        if (entries <= 0 || at + 12 > b.Length)
            return null;
        var flags = b[at + 3];
        var left = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at + 4));
        var right = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at + 8));
        var ast = Ast(bank.Name);
        if (ast is null)
            return null;
        var mono = Schl(ast, left);
        if (mono is null || (flags & 1) == 0)
            return mono;
        var other = Schl(ast, right);
        // The halves are joined per channel only when rate and channel count match; otherwise the
        // first half plays alone.
        return other is null || other.Rate != mono.Rate || other.Channels.Length != mono.Channels.Length
            ? mono
            : new(mono.Channels.Select((c, i) => c.Concat(other.Channels[i]).ToArray()).ToArray(), mono.Rate);
    }

    private byte[]? Ast(string bank)
    {
        lock (_asts)
        {
            if (_asts.TryGetValue(bank, out var b))
                return b;
            // An exact path is tried before any entry ending in the bank name; misses are cached
            // as null and not searched again.
            var wanted = $"audio\\{bank}.ast";
            b = _main!.Has(wanted) ? _main.Read(wanted)
                : _main.Names.FirstOrDefault(n => n.EndsWith($"\\{bank}.ast", StringComparison.OrdinalIgnoreCase)) is { } hit ? _main.Read(hit) : null;
            return _asts[bank] = b;
        }
    }

    /// <summary>All takes of one flexible sound, each decoded from the offset the
    /// index gives it.</summary>
    public List<DecodedSound> FlexTakes(int selector)
        => FlexTakeOffsets(selector).Select(o => FlexTable() is { } t ? Schl(t.Table, o) : null).OfType<DecodedSound>().ToList();

    /// <summary>One take of one flexible sound; the index gives the take's byte
    /// offset directly.</summary>
    public DecodedSound? FlexTake(int selector, int take)
    {
        var offsets = FlexTakeOffsets(selector);
        return take >= 0 && take < offsets.Count && FlexTable() is { } t ? Schl(t.Table, offsets[take]) : null;
    }

    /// <summary>How many takes a selector has — 0 when the pack is absent or carries
    /// none.</summary>
    public int FlexTakeCount(int selector) => FlexTakeOffsets(selector).Count;

    private List<int> FlexTakeOffsets(int selector)
    {
        var list = new List<int>();
        if (selector < 0 || FlexTable() is not { } t || t.Index.Length < 12) return list;
        var index = t.Index;
        var count = index[5];
        // Offsets are in units of (byte 7 + 1) × 256: with byte 7 = 1, offset 0x12 gives 18 × 512
        // = 9216.
        var scale = (index[7] + 1) * 256;
        var script = index[4] & 0x0F;
        var at = 12;
        for (var n = 0; n < count && script > 0 && at + 2 + script <= index.Length; n++, at += 2 + script)
            if (index[at + 2] == selector)
                list.Add(BinaryPrimitives.ReadUInt16BigEndian(index.AsSpan(at)) * scale);
        return list;
    }

    /// <summary>How many takes each selector holds across the table.</summary>
    public Dictionary<int, int> FlexTakeCounts()
    {
        var counts = new Dictionary<int, int>();
        if (FlexTable() is not { } t || t.Index.Length < 12) return counts;
        var index = t.Index;
        var count = index[5];
        var script = index[4] & 0x0F;
        var at = 12;
        for (var n = 0; n < count && script > 0 && at + 2 + script <= index.Length; n++, at += 2 + script)
            counts[index[at + 2]] = counts.GetValueOrDefault(index[at + 2]) + 1;
        return counts;
    }

    /// <summary>The flexible-sound index and take table from FLEX.VIV, loaded once;
    /// null when the archive or either entry is missing.</summary>
    private (byte[] Index, byte[] Table)? FlexTable()
    {
        lock (_asts)
        {
            // Only a successful load is cached; a missing archive is checked again on every call.
            if (_q1 is { } c) return c;
            var path = Path.Combine(_audio, "FLEX.VIV");
            if (!File.Exists(path)) return null;
            var flex = new VivArchive(path);
            string? Find(string end) => flex.Names.FirstOrDefault(n => n.Replace('/', '\\').Split('\\')[^1].Equals(end, StringComparison.OrdinalIgnoreCase));
            return Find("q1.hdr") is { } hdr && Find("q1.dat") is { } dat
                ? _q1 = (flex.Read(hdr), flex.Read(dat))
                : null;
        }
    }
    private (byte[] Index, byte[] Table)? _q1;

    /// <summary>One SCHL stream (or a take of one) as PCM16: the header's channel
    /// count and rate, then each SCDl block's EA-XA ADPCM data, up to SCEl.</summary>
    public static DecodedSound? Schl(byte[] b, int at)
    {
        if (at < 0 || at + 12 > b.Length || b[at] != 'S' || b[at + 1] != 'C' || b[at + 2] != 'H' || b[at + 3] != 'l')
            return null;
        // Only the low 24 bits are the size, counted from the block's start, so data blocks begin
        // at at + total.
        var total = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at + 4)) & 0x00FFFFFF;
        var d = at + 8;
        if (b[d] != 0x50 || b[d + 1] != 0x54)        // PT
            return null;
        // A third header byte of 6 makes the SCDl fields and history samples big-endian.
        var big = b[d + 2] == 6;
        int Uo(int p) => (int)(big ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p)) : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p)));
        short Up(int p) => big ? BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(p)) : BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(p));
        int channels = 1, bits = 5, rate = 22050;
        d += 4;
        while (d < b.Length)
        {
            var tag = b[d++];
            if (tag == 0xFF) break;
            if (tag is >= 0xFC and <= 0xFE) continue;
            // Tags outside 0xFC–0xFE carry a length byte, where 0xFF means a 4-byte big-endian
            // length follows. Values are read big-endian from at most their first 4 bytes,
            // whatever the stream's byte order.
            int n = b[d++]; if (n == 0xFF) { n = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(d)); d += 4; }
            long value = 0; for (var k = 0; k < n && k < 4; k++) value = (value << 8) | b[d + k];
            d += n;
            if (tag == 0x82) channels = (int)value;
            else if (tag == 0xA0) bits = (int)value;
            else if (tag == 0x84) rate = (int)value;
        }
        // Bits defaults to 5, so a header without an 0xA0 tag of 0x0A is rejected.
        if (bits != 0x0A || channels is < 1 or > 2 || total < 8) return null;
        var segments = new List<(int Frames, int[] Offsets, int End)>();
        int pcmTotal = 0;
        for (var s = at + total; s + 8 <= b.Length;)
        {
            var id = Encoding.ASCII.GetString(b, s, 4);
            var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(s + 4)) & 0x00FFFFFF;
            // A size under 8 could not move past the block header, so the walk stops.
            if (size < 8) break;
            if (id == "SCDl" && s + 12 + 4 * channels <= b.Length)
            {
                // Frame count with the top bit dropped, then one offset per channel, relative to
                // the end of that offset table.
                var frames = Uo(s + 8) & 0x7FFFFFFF;
                var offsets = new int[channels];
                for (var i = 0; i < channels; i++)
                    offsets[i] = s + 12 + 4 * channels + Uo(s + 12 + 4 * i);
                segments.Add((frames, offsets, s + size));
                pcmTotal += frames;
            }
            s += size;
            if (id == "SCEl") break;
        }
        var pcm = Enumerable.Range(0, channels).Select(_ => new short[pcmTotal]).ToArray();
        var pos = 0;
        foreach (var (frames, offsets, end) in segments)
        {
            for (var ch = 0; ch < channels; ch++)
            {
                var p = offsets[ch];
                // A channel's data runs to the next higher channel offset, or to the block end.
                var q = offsets.Where(x => x > p).DefaultIfEmpty(end).Min();
                // The first 4 bytes are the channel's two history samples; packets follow.
                if (p + 4 <= q && q <= b.Length)
                    EaXa.Decode(b.AsSpan(p + 4, q - p - 4), frames, Up(p), Up(p + 2), pcm[ch], pos);
            }
            // Advances even when a channel is skipped, keeping channels aligned with silence in
            // the gap.
            pos += frames;
        }
        return new(pcm, rate);
    }
}

/// <summary>EA-XA ADPCM frame decoding.</summary>
public static class EaXa
{
    private static readonly int[] C1 = { 0, 240, 460, 392 }, C2 = { 0, 0, -208, -220 };

    /// <summary>Decodes whole 15-byte packets and returns the last two samples so a
    /// stream can be decoded segment by segment.</summary>
    public static (int H1, int H2) Decode(ReadOnlySpan<byte> frames, int count,
        int h1, int h2, short[] output, int at = 0)
    {
        // Each packet is one header byte plus 14 bytes holding 28 nibbles; a trailing partial
        // packet is ignored. Samples past count in the last packet still update the history, so
        // the returned pair comes from the packet's end.
        for (int o = 0, f = 0; f + 15 <= frames.Length && o < count; f += 15)
        {
            var head = frames[f];
            var c = head >> 4 & 3;
            var shift = (head & 0xF) + 8;
            var a = C1[c];
            var b = C2[c];
            for (var s = 0; s < 28; s++)
            {
                byte d = frames[f + 1 + (s >> 1)];
                // The high nibble comes first; values of 8 and above become -8..-1.
                int n = (s & 1) == 0 ? d >> 4 : d & 15;
                if (n >= 8) n -= 16;
                // The nibble goes to the top of an int and is shifted right by 8 to 23, then the
                // predictor terms (coefficients scaled by 256) and 0x80 for rounding are added; +
                // binds tighter than >>, so the whole sum is divided by 256. With n = 1, shift 8
                // and no history: (1048576 + 128) >> 8 = 4096.
                var sample = Math.Clamp((n << 28 >> shift) + h1 * a + h2 * b + 0x80 >> 8, short.MinValue, short.MaxValue);
                h2 = h1; h1 = sample;
                if (o < count) output[at + o++] = (short)sample;
            }
        }
        return (h1, h2);
    }

    public static short[] Decode(ReadOnlySpan<byte> frames, int count)
    {
        // Length is capped by whole packets: 45 bytes give 3 packets and at most 84 samples; a
        // negative count gives an empty array.
        var output = new short[Math.Max(0, Math.Min(count, frames.Length / 15 * 28))];
        Decode(frames, output.Length, 0, 0, output, 0);
        return output;
    }
}
