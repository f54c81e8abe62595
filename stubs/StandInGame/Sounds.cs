// The stand-in game's sound: the executable's sound tables (speech rows, record map, grunt and special bank names,
// the 13 sound sets, the event-graph node sizes) and AUDIO/: MAIN.VIV (eventsys.aem and one .abk per bank name, the
// arena banks and crowd streams of ArenaSounds), SPEECH.VIV (one .bnk per line bank), FLEX.VIV and VOLUMES.TXT. WCommon1 plays one short beep on events 0 and 9; every line
// bank holds it too. Layouts as Core's SoundLibrary, SoundEngine, SoundBank, ArenaSoundFiles and VivArchive read them.
using System.Buffers.Binary;
using System.Text;

namespace Alrovio.StandIn;

static class Sounds
{
    const int SpeechTable = 0x160938, RecordMap = 0x15A9B8, SoundSets = 0x161228, GruntNames = 0x1620BC,
        SpecialNames = 0x162190, NodeTable = 0x166338;

    /// <summary>Speech rows 0-8 (the rest are empty): line bank name, grunt set, special set.</summary>
    static readonly (string Line, int Grunts, int Special)[] Voices =
    [
        ("BRIGGS", 1, 1), ("PROOF", 2, 2), ("SPIDER", 3, 3), ("TANK", 4, 4), ("REDMAN", 5, 5),
        ("CAPONE", 6, 6), ("GHOST", 7, 1), ("METHOD", 8, 2), ("DMX", 9, 3),
    ];

    // The 13 sound sets: crowd bank, effects bank, floor, Flex selector.
    static readonly string[] Crowds = ["CRSMINT", "CRSMINT", "CRSMINT", "CRSMINT", "CRSMEXT", "CRSMINT",
        "CRSMEXT", "CRSMINT", "CRSMEXT", "CRBIG", "CRSMINT", "CRNULL", "CRNULL"];
    static readonly string[] Effects = ["WHSFX", "WHSFX", "SANCTSFX", "DRGNSFX", "LEFRKSFX", "FACE1SFX",
        "BRDGESFX", "LUDASFX", "JUNKSFX", "DJAM1SFX", "CLUBSFX", "FACE2SFX", "DJAM2SFX"];
    static readonly int[] SetFloors = [2, 2, 2, 3, 2, 2, 3, 2, 3, 2, 2, 2, 2];
    static readonly int[] Selectors = [2, 2, 6, 7, 11, 10, 4, 5, 12, 0, 9, 10, 0];

    static string Grunt(int set) => $"GRUNT{set}";
    static string Special(int set) => $"SPECIAL{set}";

    /// <summary>The sound tables in the executable; <paramref name="speechRows"/> is each roster record's speech row.</summary>
    public static void Tables(byte[] elf, IReadOnlyList<int> speechRows)
    {
        for (int r = 0; r < speechRows.Count; r++) Body.Put(elf, RecordMap + 4 * r, speechRows[r]);
        for (int row = 0; row < 44; row++)
        {
            int o = SpeechTable + 52 * row;
            bool has = row < Voices.Length;
            Body.Put(elf, o + 12, has ? 1 + row % 3 : 0);
            Body.Put(elf, o + 16, has ? 1 : 0);
            Body.Put(elf, o + 20, has ? Voices[row].Grunts : 0);
            Body.Put(elf, o + 28, has ? Voices[row].Special : 0);
            Text(elf, o + 32, has ? Voices[row].Line + "INT" : "*");
            Text(elf, o + 42, has ? Voices[row].Line + "EXT" : "*");
        }
        for (int s = 0; s < 13; s++)
        {
            int o = SoundSets + 48 * s;
            Body.Put(elf, o + 4, 1 << Selectors[s]);
            Text(elf, o + 24, Crowds[s]);
            Text(elf, o + 34, Effects[s]);
            Body.Put(elf, o + 44, SetFloors[s]);
        }
        for (int g = 1; g <= 9; g++) Text(elf, GruntNames + 24 * (g - 1), Grunt(g));
        for (int s = 1; s <= 6; s++) Text(elf, SpecialNames + 20 * s, Special(s));
        // The event graphs' node sizes: 3 start, 4 play a list, 20 a number.
        foreach (var (type, size) in new[] { (3, 12), (4, 16), (20, 16) })
        {
            Body.Put(elf, NodeTable + 8 * type, 1);
            Body.Put(elf, NodeTable + 8 * type + 4, size);
        }
    }

    static void Text(byte[] d, int o, string s) => Encoding.Latin1.GetBytes(s).CopyTo(d, o);

    /// <summary>AUDIO/: MAIN.VIV, SPEECH.VIV, VOLUMES.TXT.</summary>
    public static void Write(string audio)
    {
        Directory.CreateDirectory(audio);
        var aem = new byte[0x1020];
        Body.Put(aem, 0x18, 0x20);          // 128 events of 32 bytes, none with numbers
        var main = new List<(string, byte[])> { (@"audio\eventsys.aem", aem) };
        var banks = new[] { "WCommon1", "WCommon2", "Djam1Sfx", "JunkSfx", "CrSmInt" }
            .Concat(Crowds).Concat(Effects).Concat(ArenaSounds.Banks)
            .Concat(Enumerable.Range(1, 9).Select(Grunt)).Concat(Enumerable.Range(1, 6).Select(Special))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        for (int b = 0; b < banks.Count; b++)
        {
            var arena = ArenaSounds.Bank(banks[b].ToUpperInvariant(), b + 1);
            main.Add(($@"audio\{banks[b]}.abk", b == 0 ? Beeping(b + 1) : arena?.Abk ?? Silent(b + 1)));
            if (arena?.Ast is { } ast) main.Add(($@"audio\{banks[b]}.ast", ast));
        }
        File.WriteAllBytes(Path.Combine(audio, "MAIN.VIV"), Big(main));
        var (index, takes) = ArenaSounds.Flex();
        File.WriteAllBytes(Path.Combine(audio, "FLEX.VIV"), Big([(@"audio\q1.hdr", index), (@"audio\q1.dat", takes)]));
        File.WriteAllBytes(Path.Combine(audio, "SPEECH.VIV"), Big([.. Voices.SelectMany(v => new[] { "INT", "EXT" }
            .Select(end => ($@"audio\speech\{v.Line}{end}.bnk", Bnkl(1, Beep()))))]));
        File.WriteAllText(Path.Combine(audio, "VOLUMES.TXT"),
            "; Stand-in game: no #VOLUME overrides (the engine's own values).\r\n", Encoding.Latin1);
    }

    /// <summary>A BIGF archive (big-endian): size, count, header length, then offset, size and name per file.</summary>
    static byte[] Big(IReadOnlyList<(string Name, byte[] Data)> files)
    {
        int head = 16 + files.Sum(f => 9 + f.Name.Length);
        int at = (head + 15) & ~15;
        var offsets = new List<int>();
        foreach (var f in files) { offsets.Add(at); at = (at + f.Data.Length + 15) & ~15; }
        var b = new byte[at];
        "BIGF"u8.CopyTo(b);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(4), b.Length);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(8), files.Count);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(12), head);
        int p = 16;
        for (int i = 0; i < files.Count; i++)
        {
            BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(p), offsets[i]);
            BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(p + 4), files[i].Data.Length);
            Text(b, p + 8, files[i].Name);
            p += 9 + files[i].Name.Length;
            files[i].Data.CopyTo(b, offsets[i]);
        }
        return b;
    }

    /// <summary>An .abk with no modules and no samples.</summary>
    static byte[] Silent(int id)
    {
        var b = new byte[56];
        Body.Put(b, 20, id);
        return b;
    }

    /// <summary>An .abk whose modules for events 0 and 9 run one graph: a start node and two numbers (pitch 4096,
    /// volume) feeding a node that plays list item 0x4000 (its sample 0, the beep, in the BNKl at +28).</summary>
    static byte[] Beeping(int id)
    {
        int[] events = [0, 9];
        int graph = 56 + 28 * events.Length, links = graph + 12 + 16 * 3, pairs = links + 24, list = pairs + 12, end = list + 12;
        var b = new byte[end];
        Body.Put(b, 12, events.Length); Body.Put(b, 20, id); Body.Put(b, 28, end);
        for (int m = 0; m < events.Length; m++)
        {
            Body.Put(b, 56 + 28 * m, 0x1000 + m); Body.Put(b, 56 + 28 * m + 8, events[m]); Body.Put(b, 56 + 28 * m + 12, graph);
        }
        // Nodes: u32 hash, u8 type, u8 inputs, u16 link slots, u32 link table, then the words.
        void Node(int o, int type, int inputs, int slots, int table, int? word = null)
        {
            Body.Put(b, o, 0x100 + type); b[o + 4] = (byte)type; b[o + 5] = (byte)inputs;
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(o + 6), (ushort)slots);
            Body.Put(b, o + 8, table);
            if (word is int w) Body.Put(b, o + 12, w);
        }
        Node(graph, 3, 0, 1, links);
        Node(graph + 12, 20, 0, 1, links + 8, 4096);
        Node(graph + 28, 20, 0, 1, links + 16, 24000);
        Node(graph + 44, 4, 8, 0, 0, list);
        // Each link slot: (pairs, 1); a pair is input << 16 | node: start → input 7, pitch → 0, volume → 2 of node 3.
        int[] inputs = [7, 0, 2];
        for (int k = 0; k < 3; k++)
        {
            Body.Put(b, links + 8 * k, pairs + 4 * k); Body.Put(b, links + 8 * k + 4, 1);
            Body.Put(b, pairs + 4 * k, inputs[k] << 16 | 3);
        }
        Body.Put(b, list, list + 8); Body.Put(b, list + 4, 1); Body.Put(b, list + 8, 0x4000);
        return [.. b, .. Bnkl(1, Beep())];
    }

    /// <summary>A BNKl of <paramref name="count"/> samples: a pointer each (from 20) to its PT header (22050 Hz, its
    /// frames, where its data starts, its codec), all playing the one PS-ADPCM sound bar the EA-XA sample
    /// <paramref name="eaXa"/> names.</summary>
    public static byte[] Bnkl(int count, byte[] adpcm, (int Sample, int Frames, byte[] Data)? eaXa = null)
    {
        byte[] longSound = eaXa?.Data ?? [];
        int pt = 20 + 4 * count, data = pt + 24 * count;
        var b = new byte[data + adpcm.Length + longSound.Length];
        "BNKl"u8.CopyTo(b);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), (ushort)count);
        adpcm.CopyTo(b, data);
        longSound.CopyTo(b, data + adpcm.Length);
        for (int n = 0; n < count; n++)
        {
            int p = pt + 24 * n;
            bool isLong = eaXa?.Sample == n;
            Body.Put(b, 20 + 4 * n, p - (20 + 4 * n));
            "PT"u8.CopyTo(b.AsSpan(p));
            byte[] tags = [0x84, 2, 0x56, 0x22, 0x85, 4, 0, 0, 0, 0, 0x88, 4, 0, 0, 0, 0, 0xA0, 1, (byte)(isLong ? 10 : 5), 0xFF];
            BinaryPrimitives.WriteInt32BigEndian(tags.AsSpan(6), isLong ? eaXa!.Value.Frames : adpcm.Length / 16 * 28);
            BinaryPrimitives.WriteInt32BigEndian(tags.AsSpan(12), isLong ? data + adpcm.Length : data);
            tags.CopyTo(b, p + 4);
        }
        return b;
    }

    /// <summary>A quarter second of a 441 Hz square wave in PS-ADPCM (filter 0, shift 1: ±8192).</summary>
    static byte[] Beep()
    {
        const int blocks = 197;
        var b = new byte[16 * blocks];
        for (int k = 0; k < blocks; k++)
        {
            b[16 * k] = 1;
            for (int i = 0; i < 28; i++)
            {
                int n = (28 * k + i) % 50 < 25 ? 4 : 0xC;
                b[16 * k + 2 + i / 2] |= (byte)(n << (i % 2 * 4));
            }
        }
        return b;
    }
}
