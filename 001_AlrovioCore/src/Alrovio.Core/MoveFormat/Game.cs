namespace Alrovio.Core.MoveFormat;

using System.Buffers.Binary;
using System.Text;
using Alrovio.Core.Model;

/// <summary>
/// The linked game: the disc's files under <see cref="GameDir"/> (<c>files/game</c> of a recomp).
/// The executable and DATA.BIN are read as the disc has them (chunk table in the executable,
/// chunk 125 the camera PAK). The move bank, the roster and the select screen have no layout in
/// the code: they come from <c>DATA/BANK.PAK</c>, the stand-in game's own layout (see
/// <see cref="StandIn"/>); without it those lists are empty. Nothing changes after
/// <see cref="Open"/>; DATA.BIN is read per call.
/// </summary>
public sealed class Game
{
    /// <summary>
    /// Chunk table entries are 8 bytes each (u32 sector, u32 byte size), so the table is 722 × 8
    /// bytes from this offset. Clip ids at or above SharedBase index the shared clip lists.
    /// </summary>
    const int ChunkTable = 0x157F40, ChunkCount = 722, CameraPak = 125, SharedBase = 10000;

    /// <summary>The disc's files: SLUS_206.39, DATA/, AUDIO/.</summary>
    public string GameDir { get; }
    /// <summary>The executable, SLUS_206.39.</summary>
    public ReadOnlyMemory<byte> Elf { get; }

    public IReadOnlyList<int[]> Movesets { get; private init; } = [];
    public IReadOnlyList<int[]> Moves { get; private init; } = [];
    public IReadOnlyList<int[]> SharedMoves { get; private init; } = [];
    public IReadOnlyList<string> MoveNames { get; private init; } = [];
    public IReadOnlyList<int[]> Plays { get; private init; } = [];
    public IReadOnlyList<int[]> SharedPlays { get; private init; } = [];
    public IReadOnlyList<string> ClipNames { get; private init; } = [];
    public IReadOnlyList<string> SharedClipNames { get; private init; } = [];
    /// <summary>Each roster record's stance style, 0-9.</summary>
    public IReadOnlyList<int> Stances { get; private init; } = [];
    /// <summary>Animations of the JSON-backed game data; this game has none.</summary>
    public IReadOnlyList<Animation> Animations { get; } = [];
    public sealed record Animation(string JsonPath);

    /// <summary>Bits each move-record field holds in the game (the largest value a field takes is 2^bits - 1).</summary>
    public static IReadOnlyList<int> MoveBits { get; } =
        [8, 6, 6, 8, 1, 3, 3, 5, 5, 5, 5, 5, 4, 4, 4, 4, 4, 4, 8, 7, 4, 4, 4, 6, 32, 7, 7, 7, 16, 12, 12];

    /// <summary>
    /// These empty defaults are what the bank-less constructor leaves, so every list and lookup
    /// answers "none" rather than null.
    /// </summary>
    readonly Roster[] _roster = [];
    readonly (int Record, int Attires)[] _grid = [];
    readonly Dictionary<string, SoundEvent[]> _sounds = new();
    readonly byte[] _bank = [];
    readonly Range _clips, _sharedClips, _eyes, _pictures;

    internal sealed record Roster(string Full, int Attire, int ModelChunk, int Render, int Icon, int Logo, int Stance, byte[] Fight);

    Game(string gameDir, byte[] elf)
    {
        GameDir = gameDir;
        Elf = elf;
    }

    Game(string gameDir, byte[] elf, byte[] bank) : this(gameDir, elf)
    {
        _bank = bank;
        // A bank under 12 bytes yields no entries, so the indexing below throws
        // IndexOutOfRangeException, which Open reports as a FormatError.
        var e = StandIn.Entries(bank, ..bank.Length);
        MoveNames = StandIn.Strings(bank, e[StandIn.MoveNames]);
        Moves = StandIn.Rows(bank, e[StandIn.Moves]);
        SharedMoves = StandIn.Rows(bank, e[StandIn.SharedMoves]);
        Plays = StandIn.Rows(bank, e[StandIn.Plays]);
        SharedPlays = StandIn.Rows(bank, e[StandIn.SharedPlays]);
        ClipNames = StandIn.Strings(bank, e[StandIn.ClipNames]);
        SharedClipNames = StandIn.Strings(bank, e[StandIn.SharedClipNames]);
        Movesets = StandIn.MovesetRows(bank, e[StandIn.Movesets]);
        // The roster must be read before Stances, which keeps one stance per roster record in the
        // same order.
        _roster = StandIn.Rosters(bank, e[StandIn.Roster]);
        Stances = [.. _roster.Select(r => r.Stance)];
        _grid = StandIn.Grid(bank, e[StandIn.SelectGrid]);
        _sounds = StandIn.Sounds(bank, e[StandIn.SoundEvents]);
        (_clips, _sharedClips, _eyes, _pictures) =
            (e[StandIn.Clips], e[StandIn.SharedClips], e[StandIn.EyeTracks], e[StandIn.SelectPictures]);
    }

    /// <summary>Reads the game in <paramref name="gameDir"/>; FormatError when its executable or bank can't be read.</summary>
    public static Game Open(string gameDir)
    {
        string elfPath = Path.Combine(gameDir, "SLUS_206.39");
        byte[] elf;
        try { elf = File.ReadAllBytes(elfPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new FormatError($"The game's executable {elfPath} can't be read: {e.Message}", e);
        }
        string bankPath = Path.Combine(gameDir, "DATA", StandIn.File);
        // A missing bank is not an error: the game opens with empty move, roster and select lists.
        if (!File.Exists(bankPath)) return new Game(gameDir, elf);
        // The bank parsers index raw bytes. A truncated or malformed bank surfaces as these
        // exceptions (a negative count gives OverflowException, a missing NUL gives
        // ArgumentException), and each is reported as a FormatError.
        try { return new Game(gameDir, elf, File.ReadAllBytes(bankPath)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or IndexOutOfRangeException or InvalidOperationException or OverflowException)
        {
            throw new FormatError($"{bankPath} can't be read: {e.Message}", e);
        }
    }

    /// <summary>Chunk <paramref name="index"/> of DATA.BIN, by the executable's chunk table; empty when its size is 0.</summary>
    public byte[] Chunk(int index)
    {
        var elf = Elf.Span;
        // For example, chunk 125 lies at 0x157F40 + 8 × 125 = 0x158328.
        int at = ChunkTable + 8 * index;
        // Checked before any read, so a short executable gives a FormatError and not a span
        // exception.
        if (index < 0 || index >= ChunkCount || at + 8 > elf.Length)
            throw new FormatError($"DATA.BIN has no chunk {index}.");
        // The sector is widened to long because sector × 2048 passes int.MaxValue past sector
        // 1,048,575.
        long sector = BinaryPrimitives.ReadUInt32LittleEndian(elf[at..]);
        int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(elf[(at + 4)..]);
        // A zero-size chunk returns without opening DATA.BIN, so a missing DATA.BIN goes unnoticed
        // for it.
        if (size == 0) return [];
        string path = Path.Combine(GameDir, "DATA", "DATA.BIN");
        try
        {
            using var data = File.OpenRead(path);
            var bytes = new byte[size];
            data.Seek(sector * 2048, SeekOrigin.Begin);
            // A DATA.BIN shorter than sector × 2048 + size ends in EndOfStreamException, an
            // IOException, and so in a FormatError.
            data.ReadExactly(bytes);
            return bytes;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new FormatError($"Chunk {index} of {path} can't be read: {e.Message}", e);
        }
    }

    /// <summary>Camera <paramref name="index"/> of the camera PAK (chunk 125): 0-11 the fly-ins, then the moves' cameras.</summary>
    public CameraPath Camera(int index)
    {
        // DATA.BIN is read again on every call; nothing is cached.
        var pak = Chunk(CameraPak);
        if (pak.Length < 12 || index < 0 || index >= BinaryPrimitives.ReadInt32LittleEndian(pak.AsSpan(8)))
            throw new FormatError($"The camera PAK has no camera {index}.");
        // Each offset is relative to its own slot. For example, camera 0 with a stored value of 52
        // starts at 12 + 0 + 52 = 64.
        int at = 12 + 4 * index + BinaryPrimitives.ReadInt32LittleEndian(pak.AsSpan(12 + 4 * index));
        int frames = BinaryPrimitives.ReadInt32LittleEndian(pak.AsSpan(at));
        int n = (int)BinaryPrimitives.ReadUInt32LittleEndian(pak.AsSpan(at + 4));
        var keys = new CameraKey[n];
        for (int k = 0; k < n; k++)
        {
            // Each key is 36 bytes: an i32 frame, two Vec3 of three floats, then two floats. The
            // keys follow the 8-byte frames/count header.
            int b = at + 8 + 36 * k;
            float F(int o) => BinaryPrimitives.ReadSingleLittleEndian(pak.AsSpan(b + o));
            keys[k] = new CameraKey(BinaryPrimitives.ReadInt32LittleEndian(pak.AsSpan(b)),
                new Vec3(F(4), F(8), F(12)), new Vec3(F(16), F(20), F(24)), F(28), F(32));
        }
        return new CameraPath(frames, keys);
    }

    /// <summary>The name of a clip: below 10000 the game's own, else shared; never throws.</summary>
    public string ClipName(int clip) =>
        clip >= 0 && clip < ClipNames.Count ? ClipNames[clip]
        : clip >= SharedBase && clip - SharedBase < SharedClipNames.Count ? SharedClipNames[clip - SharedBase]
        : $"clip {clip}";

    /// <summary>The clip file of a clip id (10000 and up: shared).</summary>
    public byte[] ClipBytes(int clip) =>
        (clip >= SharedBase ? StandIn.Entry(_bank, _sharedClips, clip - SharedBase) : StandIn.Entry(_bank, _clips, clip))
        ?? throw new FormatError($"The game has no clip {clip}.");

    /// <summary>The sound events of a clip, by its name; empty when it has none.</summary>
    public IReadOnlyList<SoundEvent> Sounds(string clipName) => _sounds.GetValueOrDefault(clipName) ?? [];

    /// <summary>Eye track <paramref name="index"/> (an .erd).</summary>
    public byte[] EyeTrack(int index) =>
        StandIn.Entry(_bank, _eyes, index) ?? throw new FormatError($"The game has no eye track {index}.");

    /// <summary>Every attire: its roster record, the wrestler's full name, its model chunk.</summary>
    public IReadOnlyList<(int Number, string Full, int ModelChunk)> Attires() =>
        [.. _roster.Select((r, i) => (i, r.Full, r.ModelChunk))];

    /// <summary>Every attire with its select pictures (-1 none).</summary>
    public IEnumerable<GameAttire> GameAttires() => _roster.Select((r, i) => new GameAttire(
        i, r.Full, r.Attire, _roster.Count(o => o.Full == r.Full), r.Render, r.Icon, r.Logo, r.ModelChunk));

    /// <summary>A select-screen picture; null when the game has none.</summary>
    public SkinTexture? SelectPicture(SelectPictureKind kind, int number) =>
        number is >= 0 and < 256 && StandIn.Entry(_bank, _pictures, (int)kind * 256 + number) is { } b
            ? SkinTexture.Read(b) : null;

    /// <summary>The select screen's squares: (first roster record, how many attires).</summary>
    public IReadOnlyList<(int Record, int Attires)> SelectGrid() => _grid;

    /// <summary>The wrestler each intro and victory scene belongs to, by move record.</summary>
    public Dictionary<int, string> SceneOwners()
    {
        // Only rows present in both Movesets and the roster are read. Slots 84, 85, 95 and 96 hold
        // scene moves; 0xFFFF is empty, and the low 12 bits are the move record. TryAdd keeps the
        // first row's owner for a shared scene.
        var owners = new Dictionary<int, string>();
        for (int row = 0; row < Movesets.Count && row < _roster.Length; row++)
            foreach (int slot in (int[])[84, 85, 95, 96])
                if (Movesets[row][slot] != 0xFFFF)
                    owners.TryAdd(Movesets[row][slot] & 0xFFF, _roster[row].Full);
        return owners;
    }

    /// <summary>A move's name as the game shows it: a scene is named with its owner.</summary>
    public string ShownName(int record, IReadOnlyDictionary<int, string> owners)
    {
        // A record past the name list shows as an empty name, or as "owner: " for a scene.
        string name = record < MoveNames.Count ? MoveNames[record].Trim() : "";
        return owners.TryGetValue(record, out var owner) ? $"{owner}: {name}" : name;
    }

    /// <summary>A roster record's name and 224-byte fight record.</summary>
    public (string Name, byte[] Fight) CharacterRecord(int row) =>
        row >= 0 && row < _roster.Length ? (_roster[row].Full, (byte[])_roster[row].Fight.Clone())
            : throw new FormatError($"The game has no roster record {row}.");

    /// <summary>A value of the JSON-backed game tables; here only <c>wrestlerMission</c> (<c>v</c> + slot: the moveset's move, -1 none).</summary>
    public int Number(string table, int row, string field)
    {
        // The field's first character is skipped, so "v12" reads slot 12.
        if (table != "wrestlerMission" || row < 0 || row >= Movesets.Count || !int.TryParse(field.AsSpan(1), out int slot)
            || slot < 0 || slot >= Movesets[row].Length)
            throw new FormatError($"The game has no {table} value {field} in row {row}.");
        int e = Movesets[row][slot];
        // As in SceneOwners: 0xFFFF is none (-1), and otherwise the low 12 bits are the move
        // record.
        return e == 0xFFFF ? -1 : e & 0xFFF;
    }

    /// <summary>
    /// The stand-in game's own layout, <c>DATA/BANK.PAK</c>: what the code reads from the game and
    /// no file defines. A PAK (bytes 0-7 "PAK " + size, i32 count @8, i32 @12 + 4i: entry i starts
    /// at 12 + 4i + value and runs to the next entry's start; zero length = none), entries:
    /// 0 move names, 6 clip names, 7 shared clip names (i32 n, n NUL-terminated Latin-1 strings);
    /// 1 moves, 2 shared moves, 4 plays, 5 shared plays (i32 n, i32 fields, n × fields i32);
    /// 3 movesets (i32 records, records × 128 u16); 8 roster (i32 n, n × 280 bytes: char[32]
    /// full name, i32 attire number, model chunk, render, icon, logo (-1 none), stance, 224-byte
    /// fight record); 9 select grid (i32 n, n × (first record, attire count)); 10 sound events (i32 clips;
    /// per clip its name, i32 count, per event i32 frame, u32 id, i32 k, k × i32); 11 clips,
    /// 12 shared clips (entry i = clip 10000 + i), 13 eye tracks, 14 select pictures (entry
    /// kind × 256 + number, GS uploads): PAKs of the same layout.
    /// </summary>
    public static class StandIn
    {
        public const string File = "BANK.PAK";
        public const int MoveNames = 0, Moves = 1, SharedMoves = 2, Movesets = 3, Plays = 4, SharedPlays = 5,
            ClipNames = 6, SharedClipNames = 7, Roster = 8, SelectGrid = 9, SoundEvents = 10, Clips = 11,
            SharedClips = 12, EyeTracks = 13, SelectPictures = 14, Count = 15;
        public const int MoveFields = 31, PlayFields = 30, MovesetSlots = 128, RosterSize = 280, FightSize = 224;

        static int I32(byte[] b, int at) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at));

        /// <summary>Where each entry of the PAK at <paramref name="pak"/> lies.</summary>
        public static Range[] Entries(byte[] b, Range pak)
        {
            var (start, length) = pak.GetOffsetAndLength(b.Length);
            // An empty or short range, such as the default 0..0 of a bank-less game, has no
            // entries.
            if (length < 12) return [];
            int n = I32(b, start + 8);
            var r = new Range[n];
            int end = start + length;
            // The walk runs backwards because each entry ends where the next one starts and the
            // last one ends at the PAK's end. Starts must not decrease. For example, a 30-byte PAK
            // with n 2 and slot values 8 and 6 gives entry 0 = 20..22 and entry 1 = 22..30.
            for (int i = n - 1; i >= 0; i--)
            {
                int at = start + 12 + 4 * i + I32(b, start + 12 + 4 * i);
                if (at < start || at > end) throw new InvalidOperationException($"entry {i} lies outside its PAK");
                r[i] = at..end;
                end = at;
            }
            return r;
        }

        /// <summary>Entry <paramref name="i"/> of a nested PAK; null when absent or empty.</summary>
        public static byte[]? Entry(byte[] b, Range pak, int i)
        {
            // An empty bank, as in a game opened without BANK.PAK, has no entries at all.
            if (b.Length == 0 || i < 0) return null;
            var e = Entries(b, pak);
            return i < e.Length && e[i].GetOffsetAndLength(b.Length).Length > 0 ? b[e[i]] : null;
        }

        /// <summary>A PAK holding <paramref name="entries"/> (null = none).</summary>
        public static byte[] Pak(IReadOnlyList<byte[]?> entries)
        {
            using var s = new MemoryStream();
            using var w = new BinaryWriter(s);
            // This is the inverse of Entries: each slot stores its entry's start minus the slot's
            // own offset, and a null entry takes no bytes. For example, entries of 3 and 5 bytes
            // give head 20, slot values 8 and 7, and a size field of 28.
            int head = 12 + 4 * entries.Count, at = head;
            w.Write("PAK "u8);
            w.Write(head + entries.Sum(e => e?.Length ?? 0));
            w.Write(entries.Count);
            for (int i = 0; i < entries.Count; i++) { w.Write(at - (12 + 4 * i)); at += entries[i]?.Length ?? 0; }
            foreach (var e in entries) w.Write(e ?? []);
            return s.ToArray();
        }

        public static IReadOnlyList<string> Strings(byte[] b, Range r)
        {
            // The count and strings are read from the range's start. A string without a NUL makes
            // IndexOf return -1 and GetString throw.
            int at = r.Start.Value, n = I32(b, at);
            var list = new string[n];
            at += 4;
            for (int i = 0; i < n; i++)
            {
                int end = Array.IndexOf(b, (byte)0, at);
                list[i] = Encoding.Latin1.GetString(b, at, end - at);
                at = end + 1;
            }
            return list;
        }

        public static IReadOnlyList<int[]> Rows(byte[] b, Range r)
        {
            // Rows are row-major, so field f of row i is at start + 8 + 4 × (i × fields + f). For
            // example, with 31 fields, row 2 field 0 is at start + 256.
            int at = r.Start.Value, n = I32(b, at), fields = I32(b, at + 4);
            var rows = new int[n][];
            for (int i = 0; i < n; i++)
            {
                rows[i] = new int[fields];
                for (int f = 0; f < fields; f++) rows[i][f] = I32(b, at + 8 + 4 * (i * fields + f));
            }
            return rows;
        }

        public static IReadOnlyList<int[]> MovesetRows(byte[] b, Range r)
        {
            // Slots are u16 values widened to int, 128 per record, so each record is 256 bytes.
            int at = r.Start.Value + 4, n = I32(b, r.Start.Value);
            return [.. Enumerable.Range(0, n).Select(i => Enumerable.Range(0, MovesetSlots)
                .Select(s => (int)BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at + 2 * (i * MovesetSlots + s)))).ToArray())];
        }

        internal static Roster[] Rosters(byte[] b, Range r)
        {
            int n = I32(b, r.Start.Value);
            return [.. Enumerable.Range(0, n).Select(i =>
            {
                int at = r.Start.Value + 4 + RosterSize * i;
                // A name with no NUL within its 32 bytes takes all 32.
                int name = Array.IndexOf(b, (byte)0, at, 32);
                // Record layout: name 0-31, then i32 attire, model chunk, render, icon, logo and
                // stance at 32-52, then the fight record at 56-279. 56 + 224 = RosterSize.
                return new Roster(Encoding.Latin1.GetString(b, at, (name < 0 ? at + 32 : name) - at),
                    I32(b, at + 32), I32(b, at + 36), I32(b, at + 40), I32(b, at + 44), I32(b, at + 48), I32(b, at + 52),
                    b[(at + 56)..(at + 56 + FightSize)]);
            })];
        }

        internal static (int, int)[] Grid(byte[] b, Range r) =>
            [.. Enumerable.Range(0, I32(b, r.Start.Value)).Select(i => (I32(b, r.Start.Value + 4 + 8 * i), I32(b, r.Start.Value + 8 + 8 * i)))];

        internal static Dictionary<string, SoundEvent[]> Sounds(byte[] b, Range r)
        {
            var d = new Dictionary<string, SoundEvent[]>();
            int at = r.Start.Value, clips = I32(b, at);
            at += 4;
            for (int c = 0; c < clips; c++)
            {
                int end = Array.IndexOf(b, (byte)0, at);
                string name = Encoding.Latin1.GetString(b, at, end - at);
                at = end + 1;
                var events = new SoundEvent[I32(b, at)];
                at += 4;
                for (int e = 0; e < events.Length; e++)
                {
                    // An event is frame, id, k and then k values, so it takes 12 + 4k bytes. The
                    // cursor must advance by exactly that.
                    int k = I32(b, at + 8);
                    events[e] = new SoundEvent(I32(b, at), (uint)I32(b, at + 4),
                        [.. Enumerable.Range(0, k).Select(v => I32(b, at + 12 + 4 * v))]);
                    at += 12 + 4 * k;
                }
                // A repeated clip name replaces the earlier one's events.
                d[name] = events;
            }
            return d;
        }
    }
}
