/*
 * Loads a behaviour-event file from an archive and simulates one refresh of an event's
 * trigger-module graphs to produce sound plays. The constructor reads node sizes and
 * behaviour-variable names from an ELF image, applies #VOLUME overrides from optional text, and
 * precomputes per-parameter engine values. Graph parses each module's node array and caches it per
 * bank and offset. Run builds one variable table per module from caller numbers and those engine
 * values; RunModule then pushes values through the nodes in three passes and collects SoundPlay
 * entries from list-playing nodes. PlayLists reads the same graphs to list each module's sound ids
 * without running them.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace Alrovio.Core.Sound;

/// <summary>
/// Reproduces R.U.S.E.'s own behaviour system (eventsys.aem, a.k.a. ACSEngine): events own
/// trigger-module networks of typedef nodes with entrypoints, inputs, outputs and links; module
/// variables parameterise them; list-playing modules (typedef 4) enqueue sounds into mixer groups.
/// The game refreshes its modules from this network, and its behaviour variables
/// (AEMS_GLOBAL_PARAM_*, ELF 2500688) are overridden by any [USERS]-scoped #VOLUME edit.
/// </summary>
public sealed class SoundEngine
{
    const int ElfDelta = 0x0FF000; // 1044480: offsets from decompiled instructions minus this give file offsets
    const int NodeTable = 2511672;
    const int EngineVarNames = 2500688;

    readonly byte[] _aem;
    readonly Dictionary<int, int> _nodeSize = [];          // typedef type -> size, ELF table NodeTable
    readonly List<(int B, int M, uint V, int Value)> _engine = [];        // file-equal engine defaults
    readonly Dictionary<(SoundBank, int), Node[]> _graphs = [];

    public SoundEngine(VivArchive main, ReadOnlySpan<byte> elf, string? volumesTxt)
    {
        _aem = main.Read(@"audio\eventsys.aem");
        // Reads 33 eight-byte entries; a type gets a size only when its first word is nonzero, and
        // that size is the low byte of the second word.
        for (int t = 0; t < 33; t++)
        {
            int o = NodeTable - ElfDelta + 8 * t;
            uint sz = BinaryPrimitives.ReadUInt32LittleEndian(elf[o..]);
            uint entry = BinaryPrimitives.ReadUInt32LittleEndian(elf[(o + 4)..]);
            if (sz != 0) _nodeSize[t] = (int)entry & 0xFF;
        }
        // Behaviour-variable table: 72-byte name entries + int32 ids until the first non-match.
        var gp = new Dictionary<string, int>();
        for (int o = EngineVarNames - ElfDelta; o + 72 <= elf.Length; o += 72)
        {
            var raw = elf.Slice(o, 64);
            int z = raw.IndexOf((byte)0);
            string name = Encoding.Latin1.GetString(z < 0 ? raw : raw[..z]);
            // Stops at the first entry whose name lacks the prefix; the key drops the prefix so it
            // matches #VOLUME names written either way.
            if (!name.StartsWith("AEMS_GLOBAL_PARAM_", StringComparison.Ordinal)) break;
            gp[name["AEMS_GLOBAL_PARAM_".Length..]] = BinaryPrimitives.ReadInt32LittleEndian(elf[(o + 64)..]);
        }
        // Starts from a copy of Setup so overrides never alter the shared static defaults; keys
        // found in neither read as 0 below.
        var vals = new Dictionary<int, int>(Setup);
        // Each match gives a name, with or without the prefix, and a signed integer; names missing
        // from the ELF table are skipped, and a later line for the same id replaces an earlier
        // one.
        if (volumesTxt != null)
            foreach (Match m in Regex.Matches(volumesTxt,
                         @"#VOLUME\s+(?:AEMS_GLOBAL_PARAM_)?(\S+)\s+(-?\d+)"))
                if (gp.TryGetValue(m.Groups[1].Value, out int v))
                    vals[v] = int.Parse(m.Groups[2].Value);

        // The event count is a 16-bit field at 0x0E and the event table offset a 32-bit field at
        // 0x1C; each table entry is a (list offset, count) pair of parameter indexes.
        int nEvents = U16(_aem, 0x0E), tbl = (int)U32(_aem, 0x1C);
        for (int e = 0; e < nEvents; e++)
        {
            uint d = U32(_aem, tbl + 8 * e), c = U32(_aem, tbl + 8 * e + 4);
            // Every parameter of event e gets the value stored under key e, or 0; these entries
            // later replace the clamped caller numbers in Run.
            foreach (var p in Params((int)d, (int)c))
                _engine.Add((p.Bank, p.Module, p.Var, vals.GetValueOrDefault(e, 0)));
        }
    }

    static uint U32(byte[] d, int p) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p));
    static int I32(byte[] d, int p) => BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p));
    static int U16(byte[] d, int p) => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p));

    readonly record struct Param(int Min, int Max, int Bank, int Module, uint Var);

    Param ParamAt(int i)
    {
        // Parameter records are 24 bytes, in a table whose offset sits at 0x10: min, max, a word
        // with bank in the low 16 bits and module in the high 16, then the variable id. Example:
        // word 0x00050002 gives bank 2, module 5.
        int o = (int)U32(_aem, 0x10) + i * 24;
        uint bm = U32(_aem, o + 8);
        return new Param(I32(_aem, o), I32(_aem, o + 4), (int)(bm & 0xFFFF), (int)(bm >> 16), U32(_aem, o + 12));
    }

    IEnumerable<Param> Params(int list, int count)
    {
        // Each list entry is a 32-bit parameter index, not an offset; the sequence is lazy and
        // rereads the file on every enumeration.
        for (int j = 0; j < count; j++) yield return ParamAt((int)U32(_aem, list + 4 * j));
    }

    // Event entries: (count, offset) -> per-number param-id lists.
    List<List<Param>> EventNumbers(int ev)
    {
        // Event records are 32 bytes each, from the table at 0x18; only the first two words, a
        // count and an offset to (list, count) pairs, are read. Index i of the result pairs with
        // numbers[i] in Run.
        int entry = (int)U32(_aem, 0x18) + ev * 32;
        int count = (int)U32(_aem, entry);
        int tbl = (int)U32(_aem, entry + 4);
        var r = new List<List<Param>>();
        for (int i = 0; i < count; i++)
            r.Add(Params((int)U32(_aem, tbl + 8 * i), (int)U32(_aem, tbl + 8 * i + 4)).ToList());
        return r;
    }

    /// <summary>
    /// Outs holds the offset of the node's link-slot table rather than an output value; W and Iw
    /// are the same payload words read unsigned and signed.
    /// </summary>
    sealed class Node
    {
        public required int Type, Ins, Outs;
        public required uint Hash;
        public required uint[] W;
        public required int[] Iw;
        public (int Slot, int Dst)[][] Links = [];
    }

    /// <summary>
    /// The lock covers both the cache lookup and the parse, so concurrent callers share one parsed
    /// array per bank and offset.
    /// </summary>
    Node[] Graph(SoundBank bank, int offset)
    {
        lock (_graphs)
        {
            if (_graphs.TryGetValue((bank, offset), out var g)) return g;
            var d = bank.Data;
            var nodes = new List<Node>();
            int pos = offset, region = d.Length;
            // Each node is a 12-byte header (hash, type byte, input-count byte, 16-bit link count,
            // link-table offset) plus size - 12 bytes of payload words; parsing stops at an
            // unknown type, a size below 12 or the region end.
            while (pos + 12 <= region)
            {
                if (!_nodeSize.TryGetValue(d[pos + 4], out int size) || size < 12) break;
                var n = new Node
                {
                    Type = d[pos + 4], Hash = U32(d, pos), Ins = d[pos + 5],
                    Outs = (int)U32(d, pos + 8),
                    W = Enumerable.Range(0, (size - 12) / 4).Select(k => U32(d, pos + 12 + 4 * k)).ToArray(),
                    Iw = Enumerable.Range(0, (size - 12) / 4).Select(k => I32(d, pos + 12 + 4 * k)).ToArray(),
                };
                int nLinks = U16(d, pos + 6);
                if (nLinks > 0) region = Math.Min(region, n.Outs); // real node array ends at first link table
                n.Links = new (int, int)[nLinks][];
                nodes.Add(n);
                pos += size;
            }
            // Link tables are read after all nodes, once the region is settled; slot s is an
            // 8-byte (pointer, count) pair, and each link word holds the destination input
            // position in its high 16 bits and the node index in its low 16. Example: 0x00070003
            // feeds input 7 of node 3.
            foreach (var n in nodes)
                for (int s = 0; s < n.Links.Length; s++)
                {
                    int ptr = (int)U32(d, n.Outs + 8 * s), cnt = (int)U32(d, n.Outs + 8 * s + 4);
                    n.Links[s] = Enumerable.Range(0, cnt).Select(j =>
                    {
                        uint pair = U32(d, ptr + 4 * j);
                        return ((int)(pair >> 16), (int)(pair & 0xFFFF));
                    }).ToArray();
                }
            var arr = nodes.ToArray();
            return _graphs[(bank, offset)] = arr;
        }
    }

    // Trigger modules of one event: the sound lists of their list-playing nodes.
    public List<List<List<int>>> PlayLists(SoundBank bank, int ev)
    {
        var d = bank.Data;
        var modules = new List<List<List<int>>>();
        foreach (var m in bank.Modules())
        {
            if (m.Event != ev) continue;
            var module = new List<List<int>>();
            foreach (var n in Graph(bank, m.Offset))
            {
                // Only list-playing nodes with payload count; W[0] points to a (list offset,
                // count) header, and a negative count yields an empty list.
                if (n.Type != 4 || n.W.Length == 0) continue;
                int ids = (int)U32(d, (int)n.W[0]), cnt = (int)U32(d, (int)n.W[0] + 4);
                module.Add(Enumerable.Range(0, Math.Max(0, cnt)).Select(k => (int)U32(d, ids + 4 * k)).ToList());
            }
            modules.Add(module);
        }
        return modules;
    }

    /// <summary>One refresh: clamps from `numbers`, engine-variable overrides, graph
    /// traversal of every module of the event in the given banks.</summary>
    public List<SoundPlay> Run(int ev, IReadOnlyList<int> numbers,
                               IEnumerable<SoundBank> banks, Random rng)
    {
        var plays = new List<SoundPlay>();
        // Entry i holds the parameters driven by numbers[i]; extra entries on either side are
        // ignored.
        var engineNumbers = EventNumbers(ev);
        foreach (var bank in banks)
        foreach (var mod in bank.Modules())
        {
            if (mod.Event != ev) continue;
            // Parameters name modules by the low 16 bits of the module hash, so matching uses only
            // that half.
            int mod16 = (int)(mod.Hash & 0xFFFF);
            // Build the module's variable table: queue clamps + engine overrides.
            var vars = new Dictionary<uint, int>();
            for (int i = 0; i < numbers.Count && i < engineNumbers.Count; i++)
                foreach (var p in engineNumbers[i])
                    if (p.Bank == bank.Id && p.Module == mod16)
                        vars[p.Var] = Math.Clamp(numbers[i], p.Min, p.Max);
            // Applied after the clamps, so engine values win over caller numbers for the same
            // variable.
            foreach (var (b, mo, vr, val) in _engine)
                if (b == bank.Id && mo == mod16) vars[vr] = val;

            // All modules append to one list, so plays come out in bank order, then module order.
            RunModule(bank, Graph(bank, mod.Offset), vars, rng, plays);
        }
        return plays;
    }

    static void RunModule(SoundBank bank, Node[] nodes, Dictionary<uint, int> vars,
                          Random rng, List<SoundPlay> plays)
    {
        var d = bank.Data;
        // Inputs get at least 16 slots so fixed indexes such as x[6] and x[7] stay in range
        // whatever Ins says.
        var ins = nodes.Select(n => new int[Math.Max(n.Ins, 16)]).ToArray();
        var outs = new int[nodes.Length];
        var oneShot = new bool[nodes.Length];       // typedef-3 per-run latch
        var chance = new int[nodes.Length];         // wait-chance hold latch: 0 = no win, 1 = play now
        var queued = new bool[nodes.Length];        // typedef triggers enqueue once per run

        // Type 1 reads the variable keyed by the node hash (0 if missing), type 3 starts at 1 and
        // type 20 emits its first payload word.
        for (int i = 0; i < nodes.Length; i++)      // entry inputs
            outs[i] = nodes[i].Type switch { 1 => vars.GetValueOrDefault(nodes[i].Hash), 3 => 1,
                                             20 => nodes[i].Iw[0], _ => 0 };

        // Nodes run in array order, so a value crossing a link to an earlier node waits for the
        // next pass; three passes carry values across up to two such backward links.
        for (int level = 0; level < 3; level++)     // three propagation passes
            for (int n = 0; n < nodes.Length; n++)
            {
                var node = nodes[n];
                var x = ins[n];
                switch (node.Type)
                {
                    // Outputs 1 on the first pass and 0 afterwards, giving downstream nodes one
                    // pulse per run.
                    case 3:  if (outs[n] > 0) { if (oneShot[n]) outs[n] = 0; else oneShot[n] = true; } break;
                    case 30: outs[n] = Curve(d, node, x[0]); break;
                    // A new pick happens only when the gate is positive and the held value is 0.
                    // When W[3]'s low byte is 0, bytes at W[2] are percentage weights for
                    // min..max: with min 2, max 4, weights 30, 50, 20 and roll 60, the sum passes
                    // 60 at k 1, giving 3; a roll beyond all weights keeps min. Otherwise the pick
                    // is uniform over min..max.
                    case 8:  if (x[0] > 0 && chance[n] == 0)
                             {
                                 int min = node.Iw[0], max = node.Iw[1];
                                 if ((node.W[3] & 0xFF) == 0)
                                 {
                                     int roll = rng.Next(100), acc = 0, win = min;
                                     for (int k = 0; k <= max - min; k++)
                                     { acc += d[(int)node.W[2] + k]; if (roll < acc) { win = min + k; break; } }
                                     outs[n] = win;
                                 }
                                 else outs[n] = rng.Next(min, max + 1);
                             }
                             chance[n] = x[0];    // a running or recently decided wait holds its gate
                             break;
                    // Sums the first Iw[0] inputs and caps the sum at Iw[1]. Example: inputs 5, 7,
                    // 9 with Iw[0] 2 and Iw[1] 10 give min(12, 10) = 10.
                    case 11: outs[n] = Math.Min(x.Take(Math.Clamp(node.Iw[0], 0, x.Length)).Sum(), node.Iw[1]); break;
                    // Difference of the first two inputs, with Iw[0] as a floor.
                    case 12: outs[n] = Math.Max(x[0] - x[1], node.Iw[0]); break;
                    case 13: {
                        double v = x[0];             // running Truncate(acc*x[i]/iw[0]) in 53-bit doubles
                        // Iw[1] bounds how many inputs are folded in. Example: x 100, 50, 20 with
                        // Iw[0] 100 and Iw[1] 3 gives 50, then 10.
                        for (int i = 1; i < node.Iw[1] && i < x.Length; i++)
                            v = Math.Truncate(v * x[i] / node.Iw[0]);
                        outs[n] = (int)v;
                        break;
                    }
                    // The product is formed in 64 bits before the Iw[0] cap, so large inputs are
                    // capped rather than wrapped.
                    case 14: outs[n] = (int)Math.Min((long)x[0] * x[1], node.Iw[0]); break;
                    // Floor division, so -7 / 2 gives -4; a divisor of 0 or below yields 0.
                    case 15: outs[n] = x[1] > 0 ? (int)Math.Floor((double)x[0] / x[1]) : 0; break;
                    // Input 0 picks which other input passes through; an index of 0 or beyond the
                    // slots gives 0.
                    case 9:  outs[n] = x[0] > 0 && x[0] < x.Length ? x[x[0]] : 0; break;
                    // Fires when input 7 is exactly 1, at most once per node per run; x[6] picks
                    // the list item, clamped so out-of-range picks take the first or last entry.
                    case 4:  if (x[7] == 1 && !queued[n])
                             {   // play index (clamped), volume/FX/pan (clamped)
                                 int ids = (int)node.W[0], @id = (int)U32(d, ids),
                                     cnt = (int)U32(d, ids + 4);
                                 if (cnt > 0)
                                 {
                                     uint item = U32(d, id + 4 * Math.Clamp(x[6], 0, cnt - 1));
                                     // Only items whose bits above the low 12 equal 4 become
                                     // plays, with the low 12 bits as the element index; 0x4005
                                     // gives element 5. Other items still mark the node as queued.
                                     if (item >> 12 == 4)       // list items are sound elements
                                         plays.Add(new SoundPlay(bank, (int)item & 0xFFF,
                                             Math.Clamp(x[0], 0, 65535), Math.Clamp(x[2], 0, 0x7FFF), (short)(x[3] & 0xFFFF)));
                                 }
                                 queued[n] = true; outs[n] = 1;
                             }
                             break;
                    default: break;
                }
                // Only slot 0 carries the node's output; links on other slots write 0 into their
                // destinations, and out-of-range destinations are skipped.
                for (int slot = 0; slot < node.Links.Length; slot++)
                {
                    int v = slot == 0 ? outs[n] : 0;
                    foreach (var (pos, dst) in node.Links[slot])
                        if (dst < ins.Length && pos < ins[dst].Length) ins[dst][pos] = v;
                }
            }
    }

    static int Curve(byte[] d, Node n, int x)
    {
        // Maps x onto Iw[1] table steps across low..high: with low 0, high 99, max 10 and x 55,
        // the index is 550 / 100 = 5. Iw[4] selects 16-bit, 32-bit or signed 8-bit entries at
        // W[0].
        int p = (int)n.W[0], max = n.Iw[1], low = n.Iw[2], high = n.Iw[3], fmt = n.Iw[4];
        x = Math.Clamp(x, low, high);
        int i = (int)((long)(x - low) * max / (high - low + 1));
        return fmt == 2 ? BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(p + 2 * i))
             : fmt == 4 ? I32(d, p + 4 * i)
             :            (sbyte)d[p + i];
    }

    // Default behaviour-variable values by id.
    static readonly Dictionary<int, int> Setup = new() {
        [0] = 32767, [1] = 32767, [3] = 1000, [4] = 0, [5] = 0, [6] = 32767, [7] = 500,
        [8] = 32000, [9] = 32000, [10] = 32000, [11] = 32000, [12] = 32000, [13] = 32000,
        [14] = 16383, [15] = 16383, [16] = 16383, [17] = 16383, [18] = 16383, [19] = 16383,
        [20] = 16383, [21] = 16383, [22] = 16383, [23] = 16383, [24] = 16383, [25] = 16383,
        [27] = 32767, [28] = 32767, [29] = 16383, [30] = 32000, [31] = 16383, [34] = 16383,
        [35] = 32500, [36] = 16383 };
}
