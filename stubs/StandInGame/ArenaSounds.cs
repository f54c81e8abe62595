// The stand-in game's arena sounds: the crowd banks (CRBIG, CRSMINT, CRSMEXT, CRNULL) and the arenas' effects banks
// with the recordings their events list, the crowd banks' streams (.ast) and Flex's welcome lines (FLEX.VIV: q1.hdr,
// q1.dat). Counts as the tool's own tables and checks state them (App GameSoundSets, SoundGroups, ArenaSoundTest);
// layouts as Core's SoundEngine.PlayLists, SoundBank, ArenaSoundFiles and VivArchive read them. The recordings are
// noise or a tone in EA-XA (the banks' samples share one short PS-ADPCM sound); the lists' modules are not wired to
// a start node (the stand-in's event system gives them no numbers), so a fight plays none of them.
using System.Buffers.Binary;

namespace Alrovio.StandIn;

static class ArenaSounds
{
    const int Rate = 22050;

    /// <summary>Crowd banks: the calm and tense shouts, the other recordings of the noise, and its three sample loops.</summary>
    static readonly Dictionary<string, (int Calm, int Tense, int More, int[] Loops)> Crowds = new()
    {
        ["CRBIG"] = (30, 30, 7, [12, 8, 13]), ["CRSMINT"] = (30, 29, 0, [4, 8, 5]), ["CRSMEXT"] = (31, 30, 6, [9, 5, 10]),
    };

    /// <summary>Effects banks: background recordings (event 15), and whether the arena has a loop (event 60).</summary>
    static readonly Dictionary<string, (int Background, bool Loop)> Effects = new()
    {
        ["WHSFX"] = (8, true), ["SANCTSFX"] = (3, true), ["DRGNSFX"] = (9, false), ["LEFRKSFX"] = (5, false),
        ["FACE1SFX"] = (9, false), ["BRDGESFX"] = (9, true), ["LUDASFX"] = (9, false), ["JUNKSFX"] = (11, false),
        ["DJAM1SFX"] = (0, false), ["CLUBSFX"] = (9, false), ["FACE2SFX"] = (5, false), ["DJAM2SFX"] = (5, false),
    };

    /// <summary>Flex's takes per selector 0-12 (1, 3 and 8 are the lines no arena uses).</summary>
    static readonly int[] FlexTakes = [15, 7, 16, 6, 10, 13, 7, 9, 6, 11, 7, 7, 11];

    public static IEnumerable<string> Banks => Crowds.Keys.Append("CRNULL").Concat(Effects.Keys);

    static int Ref(int kind, int n) => kind << 12 | n;

    /// <summary>An arena bank and, for a crowd bank, its stream bank (.ast); null for a name that isn't one.</summary>
    public static (byte[] Abk, byte[]? Ast)? Bank(string name, int id)
    {
        var modules = new List<(int Event, int[][] Lists)>();
        int samples = 0;
        int[] Samples(int n, int[] skip)
        {
            var list = new List<int>();
            while (list.Count < n) { if (!skip.Contains(samples)) list.Add(Ref(4, samples)); samples++; }
            return [.. list];
        }
        if (name == "CRNULL")
        {
            modules.Add((54, [Samples(4, [])]));
            return (Abk(id, modules, [], Bnkl(samples)), null);
        }
        if (Crowds.TryGetValue(name, out var c))
        {
            // Event 15: the excited and calm beds (streams 0 and 1), the calm and tense shouts, then the rest with the
            // boos and the sample loops; 54 a sound some moves start, 16 reactions, 17 knockdown cheers, 18 boos, 63 the pin count.
            int[] moves = Samples(4, c.Loops), reactions = Samples(3, c.Loops), cheers = Samples(3, c.Loops),
                boos = Samples(8, c.Loops), pin = Samples(3, c.Loops), more = Samples(c.More, c.Loops);
            int[] shouts = [.. Enumerable.Range(2, c.Calm + c.Tense).Select(s => Ref(12, s))];
            modules.Add((15, [[Ref(12, 0)], [Ref(12, 1)]]));
            modules.Add((15, [shouts[..c.Calm], shouts[c.Calm..]]));
            modules.Add((15, [[.. c.Loops.Select(l => Ref(4, l)), .. boos, .. more]]));
            modules.AddRange([(54, [moves]), (16, [reactions]), (17, [cheers]), (18, [boos]), (63, [pin])]);
            samples = Math.Max(samples, c.Loops.Max() + 1);

            // The streams, 128 bytes apart: the excited bed, the calm bed in two parts, a shout for each shout entry.
            // The big crowd's are the disc's 70 streams of 41452244 samples (ArenaSoundTest): beds of over four
            // minutes, one-second shouts, and seven more streams that no list of the stand-in's plays.
            var ast = new List<byte>();
            int Stream(byte[] s) { int at = ast.Count; ast.AddRange(s); ast.AddRange(new byte[(128 - s.Length % 128) % 128]); return at; }
            bool big = name == "CRBIG";
            int bed = big ? 6_000_000 : 2 * Rate, shoutLength = big ? Rate : Rate / 2;
            int excited = Stream(Schl(2, bed, Noise(1, 2))), calmA = Stream(Schl(2, bed, Noise(2, 3))), calmB = Stream(Schl(2, bed, Noise(3, 3)));
            var shout = Noise(4, 1);
            var streams = new List<(bool, int, int)> { (false, excited, 0), (true, calmA, calmB) };
            streams.AddRange(shouts.Select(_ => (false, Stream(Schl(1, shoutLength, shout)), 0)));
            for (int extra = 0; big && extra < 7; extra++) Stream(Schl(1, 589_892, shout));
            // The big crowd's sample 3 (a sound some moves start) is nearly ten seconds of EA-XA.
            byte[] bnkl = Bnkl(samples, big ? (3, 213333) : null);
            return (Abk(id, modules, streams, bnkl), [.. ast]);
        }
        if (Effects.TryGetValue(name, out var e))
        {
            // The background, the loop, and what every arena shares: 4 stomps, 13 impacts, the heavy fall, 3 footsteps.
            if (e.Background > 0) modules.Add((15, [Samples(e.Background, [])]));
            if (e.Loop) modules.Add((60, [Samples(1, [])]));
            modules.AddRange([(5, [Samples(4, [])]), (6, [Samples(13, [])]), (7, [Samples(1, [])]), (9, [Samples(3, [])])]);
            return (Abk(id, modules, [], Bnkl(samples)), null);
        }
        return null;
    }

    /// <summary>An .abk: the 56-byte header (modules @12, id @20, the BNKl @28, the stream table @52), 28 bytes a module
    /// (hash, event, graph), each graph's list-playing nodes (type 4, a list each) ended by zeros, the lists (where the
    /// items are, how many), the stream table (12 bytes an entry: byte 3 bit 0 two parts, the parts' .ast offsets), the BNKl.</summary>
    static byte[] Abk(int id, IReadOnlyList<(int Event, int[][] Lists)> modules, IReadOnlyList<(bool Pair, int Left, int Right)> streams, byte[] bnkl)
    {
        int at = 56 + 28 * modules.Count;
        var graphs = new int[modules.Count];
        for (int m = 0; m < modules.Count; m++) { graphs[m] = at; at += 16 * modules[m].Lists.Length + 16; }
        var lists = modules.Select(m => m.Lists.Select(l => { int o = at; at += 8 + 4 * l.Length; return o; }).ToArray()).ToArray();
        int table = streams.Count > 0 ? at : 0;
        at += 12 * streams.Count;
        var d = new byte[at + bnkl.Length];
        Body.Put(d, 12, modules.Count); Body.Put(d, 20, id); Body.Put(d, 28, at); Body.Put(d, 52, table);
        for (int m = 0; m < modules.Count; m++)
        {
            Body.Put(d, 56 + 28 * m, 0x1000 + m); Body.Put(d, 56 + 28 * m + 8, modules[m].Event); Body.Put(d, 56 + 28 * m + 12, graphs[m]);
            for (int k = 0; k < modules[m].Lists.Length; k++)
            {
                int node = graphs[m] + 16 * k, list = lists[m][k];
                Body.Put(d, node, 0x104 + k); d[node + 4] = 4; d[node + 5] = 8; Body.Put(d, node + 12, list);
                int[] items = modules[m].Lists[k];
                Body.Put(d, list, list + 8); Body.Put(d, list + 4, items.Length);
                for (int i = 0; i < items.Length; i++) Body.Put(d, list + 8 + 4 * i, items[i]);
            }
        }
        for (int s = 0; s < streams.Count; s++)
        {
            d[table + 12 * s + 3] = (byte)(streams[s].Pair ? 1 : 0);
            Body.Put(d, table + 12 * s + 4, streams[s].Left); Body.Put(d, table + 12 * s + 8, streams[s].Right);
        }
        bnkl.CopyTo(d, at);
        return d;
    }

    /// <summary>A BNKl of <paramref name="count"/> samples (<see cref="Sounds.Bnkl"/>), all but the long one playing the
    /// same short PS-ADPCM sound.</summary>
    static byte[] Bnkl(int count, (int Sample, int Frames)? eaXa = null)
    {
        byte[] shortSound = new byte[16 * 40];
        for (int k = 0; k < 40; k++) { shortSound[16 * k] = 0x02; for (int i = 2; i < 16; i++) shortSound[16 * k + i] = (byte)(k * 37 + i * 11); }
        return Sounds.Bnkl(count, shortSound, eaXa is { } l ? (l.Sample, l.Frames, Noise(5, 2)(l.Frames)) : null);
    }

    /// <summary>EA-XA noise: 15-byte packets (no prediction, the given loudness), random nibbles from a fixed seed (each
    /// call, e.g. each channel of a stream, goes on from where the last one left it).</summary>
    static Func<int, byte[]> Noise(int seed, int loud)
    {
        var rng = new Random(seed);
        return samples => NoiseOf(rng, samples, loud);
    }

    static byte[] NoiseOf(Random rng, int samples, int loud)
    {
        int packets = (samples + 27) / 28;
        var b = new byte[15 * packets];
        for (int p = 0; p < packets; p++)
        {
            b[15 * p] = (byte)(4 - loud);
            for (int i = 1; i < 15; i++) b[15 * p + i] = (byte)rng.Next(256);
        }
        return b;
    }

    /// <summary>EA-XA square wave at <paramref name="hz"/>.</summary>
    static Func<int, byte[]> Tone(int hz) => samples =>
    {
        int packets = (samples + 27) / 28;
        var b = new byte[15 * packets];
        for (int p = 0; p < packets; p++)
        {
            b[15 * p] = 3;
            for (int s = 0; s < 28; s++)
            {
                int n = (28 * p + s) * hz * 2 / Rate % 2 == 0 ? 4 : 0xC;
                b[15 * p + 1 + s / 2] |= (byte)(s % 2 == 0 ? n << 4 : n);
            }
        }
        return b;
    };

    /// <summary>A SCHl stream: the header (PT: channels, rate, EA-XA), SCDl blocks of 22400 frames or fewer (frames, each
    /// channel's offset, then its two history words and packets), SCEl.</summary>
    static byte[] Schl(int channels, int samples, Func<int, byte[]> sound)
    {
        var s = new List<byte>();
        s.AddRange([.. "SCHl"u8, 24, 0, 0, 0, .. "PT"u8, 0, 0, 0x82, 1, (byte)channels, 0x84, 2, Rate >> 8, Rate & 0xFF, 0xA0, 1, 10, 0xFF, 0]);
        byte[][] all = [.. Enumerable.Range(0, channels).Select(_ => sound(samples))];
        for (int done = 0; done < samples; done += 28 * 800)
        {
            int frames = Math.Min(28 * 800, samples - done), bytes = 15 * ((frames + 27) / 28), size = 12 + 4 * channels + channels * (4 + bytes);
            s.AddRange([.. "SCDl"u8, .. BitConverter.GetBytes(size), .. BitConverter.GetBytes(frames)]);
            for (int ch = 0; ch < channels; ch++) s.AddRange(BitConverter.GetBytes(ch * (4 + bytes)));
            for (int ch = 0; ch < channels; ch++) s.AddRange([0, 0, 0, 0, .. all[ch].AsSpan(15 * (done / 28), bytes).ToArray()]);
        }
        s.AddRange([.. "SCEl"u8, 8, 0, 0, 0]);
        return [.. s];
    }

    /// <summary>FLEX.VIV: q1.hdr (record size 4 = 2 + 2 at byte 4, the count at 5, offsets in 256-byte units (byte 7
    /// 0); records from 12: u16 big-endian offset, selector, take) and q1.dat (a SCHl each take, over half a second).</summary>
    public static (byte[] Index, byte[] Takes) Flex()
    {
        int count = FlexTakes.Sum();
        var index = new byte[12 + 4 * count];
        index[4] = 2; index[5] = (byte)count;
        var dat = new List<byte>();
        int n = 0;
        for (int selector = 0; selector < FlexTakes.Length; selector++)
            for (int take = 0; take < FlexTakes[selector]; take++, n++)
            {
                BinaryPrimitives.WriteUInt16BigEndian(index.AsSpan(12 + 4 * n), (ushort)(dat.Count / 256));
                index[14 + 4 * n] = (byte)selector; index[15 + 4 * n] = (byte)take;
                byte[] s = Schl(1, Rate * 6 / 10, Tone(220 + 20 * selector + 5 * take));
                dat.AddRange(s);
                dat.AddRange(new byte[(256 - s.Length % 256) % 256]);
            }
        return (index, [.. dat]);
    }
}
