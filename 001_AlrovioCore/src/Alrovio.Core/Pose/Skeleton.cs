namespace Alrovio.Core.Pose;

using System.Buffers.Binary;
using MoveFormat;

/// <summary>
/// A wrestler's resting skeleton, read from the wrestler model (WRS) in DATA.BIN. From offset 16
/// the model holds 32 relative 32-bit pointers (-1 where a section is absent). Slot 1 or 2 is the
/// bone table: its size, then the bone count at [8] and a zero word at [12], then
/// <see cref="BoneSize"/> bytes per bone from [16]: the first child, the next sibling, and a 4x4
/// resting transform at [80]. Slot 8 is the body template: a count, then 32-byte entries.
/// </summary>
public sealed class Skeleton
{
    public const int BoneSize = 400;
    public const int SlotTable = 16;
    public const int SlotCount = 32;
    public const int TemplateSlot = 8;
    public const int GameBones = 42;

    /// <summary>Parent index per bone; -1 at the root.</summary>
    public required int[] Parent { get; init; }
    /// <summary>The resting transform per bone.</summary>
    public required Mat4[] RestLocal { get; init; }
    /// <summary>The body template, at most 42 entries.</summary>
    public required TemplateBone[] Template { get; init; }
    /// <summary>Parents before children: the order activations multiply in.</summary>
    public required int[] Order { get; init; }

    public int Count => Parent.Length;

    /// <summary>Read the resting skeleton from the game's disc; throws when the model is absent.</summary>
    public static Skeleton Load(Game game)
    {
        var wrs = FindModel(game) ?? throw new FormatError(
            "No wrestler model (WRS) was found in DATA.BIN: not the original disc?");
        return FromWrs(wrs);
    }

    /// <summary>
    /// The wrestler model inside DATA.BIN: the first entry of the ELF's chunk table whose data
    /// opens with the WRS header; null when none does.
    /// </summary>
    static byte[] FindModel(Game game)
    {
        var elf = game.Elf.Span;
        using var data = System.IO.File.OpenRead(System.IO.Path.Combine(game.GameDir, "DATA", "DATA.BIN"));
        var d = new byte[SlotTable];
        // The chunk table sits at a fixed offset in the ELF, with up to 4096 entries of 8 bytes
        // each: a sector number, then a word that must be nonzero.
        for (int i = 0; i < 4096; i++)
        {
            int off = 0x157F40 + i * 8;
            if (off + 8 > elf.Length) break;
            uint sector = BinaryPrimitives.ReadUInt32LittleEndian(elf[off..]);
            if (BinaryPrimitives.ReadUInt32LittleEndian(elf[(off + 4)..]) == 0) continue;
            // Sectors are 2048 bytes; the 16-byte header must fit inside DATA.BIN.
            if ((long)sector * 2048 + SlotTable > data.Length) continue;
            data.Seek((long)sector * 2048, System.IO.SeekOrigin.Begin);
            // The magic is "WRS" followed by a space (0x20).
            if (data.Read(d, 0, SlotTable) == SlotTable
                && d[0] == 'W' && d[1] == 'R' && d[2] == 'S' && d[3] == 0x20)
                return game.Chunk(i);
        }
        return null;
    }

    static uint U32(byte[] d, int o) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o));
    static int I32(byte[] d, int o) => BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(o));
    static float F32(byte[] d, int o) => BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(o));

    public static Skeleton FromWrs(byte[] d)
    {
        // WRS[4] plus eight is the model's size; pointers reaching past it are ignored.
        int size = Math.Min((int)U32(d, 4) + 8, d.Length);
        var ptr = new List<(int Slot, int Table)>();
        for (int s = 0; s < SlotCount; s++)
        {
            uint v = U32(d, SlotTable + s * 4);
            if (v == uint.MaxValue) continue;
            // Each pointer counts from its own slot: slot 1 sits at 20, so the value 200 points to
            // 220.
            int table = SlotTable + s * 4 + (int)v;
            // A target must lie past the 128-byte pointer table and leave its 16-byte header
            // inside the model.
            if (table >= SlotTable + 128 && table + SlotTable <= size) ptr.Add((s, table));
        }

        int? bones = null; int count = 0;
        foreach (int slot in new[] { 1, 2 })
        {
            var (_, table) = ptr.FirstOrDefault(x => x.Slot == slot);
            // A missing slot yields table 0, which no valid table can be, since valid tables start
            // at 144 or later.
            if (table == 0) continue;
            uint sec = U32(d, table), n = U32(d, table + 8), unused = U32(d, table + 12);
            // The section must hold its header plus n bones; slot 1 is tried before slot 2.
            if (n is >= GameBones and <= 4096 && unused == 0 && sec >= SlotTable + n * (uint)BoneSize)
            {
                bones = table; count = (int)n; break;
            }
        }
        if (bones is not { } chunk)
            throw new FormatError("The wrestler model has no body of 42 bones or more.");
        int template = ptr.FirstOrDefault(x => x.Slot == TemplateSlot).Table;
        if (template == 0)
            throw new FormatError("The wrestler model has no BODY template.");

        var child = new int[count];
        var next = new int[count];
        var rest = new Mat4[count];
        for (int i = 0; i < count; i++)
        {
            // Bone records start after the table's 16-byte header.
            int o = chunk + SlotTable + i * BoneSize;
            child[i] = I32(d, o);
            next[i] = I32(d, o + 4);
            var m = new double[16];
            // The 4x4 transform is 16 floats starting at +80.
            for (int k = 0; k < SlotTable; k++) m[k] = F32(d, o + 80 + 4 * k);
            rest[i] = new Mat4(m);
        }
        var parent = new int[count];
        Array.Fill(parent, -1);
        for (int p = 0; p < count; p++)
        {
            int node = child[p];
            // Walk the child, then its siblings. The step cap ends a looping sibling list, and an
            // index out of range ends the walk.
            for (int steps = 0; node >= 0 && node < count && steps++ < 256; node = next[node])
                parent[node] = p;
        }

        // The template is capped at 42 entries, whatever count it declares.
        int templateCount = (int)Math.Min(U32(d, template), GameBones);
        var templateChains = new TemplateBone[templateCount];
        for (int i = 0; i < templateCount; i++)
        {
            // Entries are 32 bytes each, after a 4-byte count.
            int o = template + 4 + i * SlotCount;
            templateChains[i] = new TemplateBone(
                (int)U32(d, o),
                new Quat(F32(d, o + 4), F32(d, o + 8), F32(d, o + 12), F32(d, o + 16)),
                new Vec3d(F32(d, o + 20), F32(d, o + 24), F32(d, o + 28)));
        }

        var emitted = new List<int>();
        var seen = new bool[count];
        // Emitting the parent first puts parents before children, and seen keeps each bone to one
        // entry.
        void emit(int i)
        {
            if (seen[i]) return;
            if (parent[i] >= 0) emit(parent[i]);
            seen[i] = true; emitted.Add(i);
        }
        for (int i = 0; i < count; i++) emit(i);

        return new Skeleton { Parent = parent, RestLocal = rest, Template = templateChains, Order = emitted.ToArray() };
    }
}
