using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.Core.Model;

/// <summary>
/// A wrestler model (WRS) decoded for display: its skeleton, its geometry and which bone each
/// piece follows.
/// </summary>
public sealed class WrsModel
{
    public const int BoneSize = 400;

    // WRS parts: 1 body, 3 face, 4/5 hands, 6/7 alpha cards, 18 the texture page.
    private const int SlotBody = 1, SlotFace = 3, SlotLHand = 4, SlotRHand = 5;
    private const int SlotAlpha1 = 6, SlotAlpha2 = 7;
    private const int SlotTexture = 18;
    /// <summary>Slot 19: the costume.</summary>
    public const int SlotGear = 19;
    private const uint GearMagic = 0x52414547; // "GEAR" read little-endian
    private const int Head = 7, LeftWrist = 13, RightWrist = 19, FaceBones = 11, HandBones = 13;
    private const int Alpha1Posed = 9;
    private const uint VuRows = 1024;    // the VU1 data memory is 16384 bytes, 1024 16-byte rows

    public required Skeleton Body { get; init; }
    /// <summary>Inverse-bind matrix per body bone, in skeleton order (for the moves' own geometry).</summary>
    public required Matrix4x4[] BodyInverseBind { get; init; }
    public required IReadOnlyList<ModelPiece> Pieces { get; init; }
    /// <summary>The wrestler's texture page, where the model has one.</summary>
    public SkinTexture? Texture { get; init; }
    public int TriangleCount => Pieces.Sum(p => p.Triangles.Length / 3);

    /// <summary>
    /// Each followed part (3 face, 4/5 hands) by slot, with its own skeleton, inverse binds and
    /// pose clips.
    /// </summary>
    public IReadOnlyDictionary<int, ModelRig> Rigs { get; init; } = new Dictionary<int, ModelRig>();

    /// <summary>
    /// Reads past the end give 0, or -1 for I32, and never throw, so truncated data decodes as zero
    /// values and missing links.
    /// </summary>
    private static uint U32(byte[] d, int o) => o + 4 <= d.Length
        ? BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o)) : 0;
    private static int I32(byte[] d, int o) => o + 4 <= d.Length
        ? BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(o)) : -1;
    private static float F32(byte[] d, int o) => o + 4 <= d.Length
        ? BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(o)) : 0;
    /// <summary>A matrix stored with one row per 16-byte record, as these models store some of theirs.</summary>
    private static Matrix4x4 M(byte[] d, int o) => new(F32(d, o), F32(d, o + 4), F32(d, o + 8), F32(d, o + 12),
        F32(d, o + 16), F32(d, o + 20), F32(d, o + 24), F32(d, o + 28),
        F32(d, o + 32), F32(d, o + 36), F32(d, o + 40), F32(d, o + 44),
        F32(d, o + 48), F32(d, o + 52), F32(d, o + 56), F32(d, o + 60));

    public static WrsModel Read(byte[] d)
    {
        // The 16-byte header and the 32 four-byte slot offsets fill the first 144 bytes (0x10 + 32
        // * 4).
        if (d.Length < 144 || d[0] != 'W' || d[1] != 'R' || d[2] != 'S' || d[3] != ' ')
            throw new FormatError("Not a wrestler model (no WRS header).");
        // The declared size counts from byte 8 and is clamped to the array.
        var total = (int)Math.Min(U32(d, 4) + 8L, d.Length);

        // Parts by slot; a part ends where the next one on disc begins.
        var starts = new SortedDictionary<int, int>();
        for (var s = 0; s < 32; s++)
        {
            // Each offset is relative to its own table entry, and 0xFFFFFFFF marks an empty slot.
            // For example, slot 1's entry at 0x14 with value 0x100 puts the part at 0x114.
            var rel = U32(d, 0x10 + s * 4);
            if (rel == 0xFFFFFFFF)
                continue;
            // Starts inside the table, or with under 16 bytes left, are ignored.
            var at = 0x10 + s * 4 + rel;
            if (at >= 144 && at + 16 <= total)
                starts[s] = (int)at;
        }
        var ends = starts.Values.Order().ToList();
        // A part runs to the next start or to the end of the declared size.
        int ByteLen(int slot) => ends.FirstOrDefault(e => e > starts[slot], total) - starts[slot];

        var body = Skeleton.FromWrs(d);
        if (!starts.TryGetValue(SlotBody, out var bodyPart) || U32(d, bodyPart + 8) < Skeleton.GameBones)
            throw new FormatError("The wrestler model has no High Poly body.");

        var bodyBones = Bones(d, bodyPart);
        var bodyBind = bodyBones.Select(b => b.InverseBind).ToArray();

        // Each followed part: the slot of the template it is posed against, the slot of its
        // clip, the bone it mounts on and its shift.
        var rigs = new Dictionary<int, ModelRig>();
        (int slot, int parent, int own, int mount, int shift, int least)[] followed =
            [(SlotFace, 9, 14, Head, PoseWords.Face, FaceBones),
             (SlotLHand, 12, 16, LeftWrist, PoseWords.LeftHand, HandBones),
             (SlotRHand, 13, 17, RightWrist, PoseWords.RightHand, HandBones)];
        foreach (var f in followed)
        {
            if (!starts.TryGetValue(f.slot, out var part) || !starts.TryGetValue(f.parent, out var host))
                continue;
            var bones = Bones(d, part);
            // A template fits when it has at least the part's least bones and no more than the
            // part carries.
            bool Fits(TemplateBone[] tb) => tb.Length >= f.least && tb.Length <= bones.Count;
            var hostTemplate = Template(d, host);
            // No rig is built without enough bones and a fitting template. Without a rig, that
            // part's geometry is also never added below.
            if (bones.Count < f.least || !Fits(hostTemplate))
                continue;
            var skeleton = SkeletonOf(bones, hostTemplate);

            Clip? poses = null;
            if (starts.TryGetValue(f.own, out var m))
                try { poses = Clip.Read(d.AsSpan(m, ByteLen(f.own)), skeleton); } catch (FormatError) { }

            // The face's eye skeleton, from the template in slot 11.
            Skeleton? eyeSkel = null;
            // FaceBones doubles here as the slot number 11.
            if (f.slot == SlotFace && starts.TryGetValue(FaceBones, out var ePart)
                && Template(d, ePart) is { } eyeTemplate && Fits(eyeTemplate))
                eyeSkel = SkeletonOf(bones, eyeTemplate);

            // The face's lipsync skeleton, from the template in slot 10, and its clip in slot 15.
            Skeleton? lipSkel = null;
            Clip? lipPoses = null;
            if (f.slot == SlotFace && starts.TryGetValue(10, out var lipLoc)
                && Template(d, lipLoc) is { } lipBones && Fits(lipBones))
            {
                lipSkel = SkeletonOf(bones, lipBones);
                if (starts.TryGetValue(15, out var lp))
                    try { lipPoses = Clip.Read(d.AsSpan(lp, ByteLen(15)), lipSkel); } catch (FormatError) { }
            }
            rigs[f.slot] = new ModelRig
            {
                Skeleton = skeleton,
                InverseBind = bones.Select(b => b.InverseBind).ToArray(),
                Poses = poses,
                Mount = f.mount,
                Shift = f.shift,
                EyeSkeleton = eyeSkel,
                LipSkeleton = lipSkel,
                LipPoses = lipPoses,
            };
        }

        var pieces = new List<ModelPiece>();
        var bySegment = new Dictionary<int, int>();
        // TryAdd keeps the first bone for each segment, so later bones that share the segment
        // never receive vertices.
        for (var i = 0; i < bodyBones.Count; i++) bySegment.TryAdd(bodyBones[i].Segment, i);
        if (Geometry(d, bodyPart, a => Segment(a, bySegment)) is { } body1)
            pieces.Add(Piece(SlotBody, body1, null, false));

        foreach (var slot in new[] { SlotFace, SlotLHand, SlotRHand })
        {
            if (!starts.TryGetValue(slot, out var part) || !rigs.TryGetValue(slot, out var rig))
                continue;
            var bones = Bones(d, part);
            var seg = new Dictionary<int, int>();
            for (var i = 0; i < bones.Count; i++) seg.TryAdd(bones[i].Segment, i);
            if (Geometry(d, part, a => Segment(a, seg)) is { } m)
                pieces.Add(Piece(slot, m, rig, false));
        }

        // The alpha cards, drawn translucent, each skinned to its own bones.
        if (starts.TryGetValue(SlotAlpha1, out var a1))
        {
            var am = Alpha(d, a1, ByteLen(SlotAlpha1));
            if (am is not null)
            {
                // Card 6 is posed against the body's first nine template bones.
                var alphaBones = AlphaBones(d, a1);
                // Card 6 needs at least nine bones; it has no rig.
                if (alphaBones is not null && alphaBones.Count >= Alpha1Posed)
                {
                    var skel = SkeletonOf(alphaBones, body.Template.Take(Alpha1Posed).ToArray());
                    pieces.Add(Piece(SlotAlpha1, am, null, true, skel,
                        alphaBones.Select(b => b.InverseBind).ToArray()));
                }
            }
        }
        // Card 7 is built only when the face rig is, using that rig's template.
        if (starts.TryGetValue(SlotAlpha2, out var a2) && rigs.TryGetValue(SlotFace, out var fr))
        {
            var am = Alpha(d, a2, ByteLen(SlotAlpha2));
            if (am is not null)
            {
                var ab = AlphaBones(d, a2);
                if (ab is not null && ab.Count >= fr.Skeleton.Template.Length)
                {
                    var skel = SkeletonOf(ab, fr.Skeleton.Template);
                    pieces.Add(Piece(SlotAlpha2, am, fr, true, skel,
                        ab.Select(b => b.InverseBind).ToArray()));
                }
            }
        }

        // The costume's pieces.
        if (starts.TryGetValue(SlotGear, out var gear))
            pieces.AddRange(Gear(d, gear, ByteLen(SlotGear)));

        var texture = starts.TryGetValue(SlotTexture, out var tex)
            ? SkinTexture.Read(d.AsSpan(tex, ByteLen(SlotTexture))) : null;

        return new WrsModel
        {
            Body = body,
            BodyInverseBind = bodyBind,
            Pieces = pieces,
            Texture = texture,
            Rigs = rigs,
        };
    }

    /// <summary>
    /// A costume's pieces: each entry's geometry, its name and picture, and per bone the source
    /// its keys come from and its matrix.
    /// </summary>
    private static List<ModelPiece> Gear(byte[] d, int at, int size)
    {
        // Each string is a 4-byte length followed by UTF-8 bytes, at an offset from the gear part.
        // A string that would run past the part reads as empty.
        string Text(uint off) => off + 4 > size ? ""
            : Encoding.UTF8.GetString(d, at + (int)off + 4, (int)U32(d, at + (int)off)
                is var n && off + 4 + n <= size ? n : 0);
        var pieces = new List<ModelPiece>();
        // Without the magic and version 1, the costume gives no pieces.
        if (size < 16 || U32(d, at) != GearMagic || U32(d, at + 4) != 1) return pieces;
        // The count is capped by the table room: an 80-byte part holds 4 entries.
        var count = (int)Math.Min(U32(d, at + 8), (uint)((size - 16) / 16));
        for (var i = 0; i < count; i++)
        {
            var e = at + 16 + 16 * i;
            var off = U32(d, e);
            var len = U32(d, e + 4);
            // An entry must start on a 16-byte boundary, lie inside the part and take at least 16
            // bytes.
            if (off % 16 != 0 || off + len > size || len < 16) continue;
            var p = at + (int)off;
            var bones = (int)U32(d, p + 8);
            if (bones <= 0 || 16L + bones * (long)BoneSize > len) continue;
            var records = Bones(d, p);
            var source = new (int Segment, int Pose)[bones];
            var trans = new Matrix4x4[bones];
            var seg = new Dictionary<int, int>();
            for (var b = 0; b < bones; b++)
            {
                var r = p + 16 + b * BoneSize;
                var packed = U32(d, r + 12);
                // The high 16 bits hold the segment and the low 16 bits the pose.
                source[b] = ((int)(packed >> 16), (int)(packed & 0xFFFF));
                trans[b] = M(d, r + 16);
                seg.TryAdd(records[b].Segment, b);
            }
            if (Geometry(d, p, a => Segment(a, seg)) is not { } g) continue;
            pieces.Add(new ModelPiece
            {
                Slot = SlotGear,
                Vertices = g.Vertices.ToArray(),
                Skin = g.Skin.ToArray(),
                Triangles = g.Triangles.ToArray(),
                GearName = Text(U32(d, e + 8)),
                GearPicture = Text(U32(d, e + 12)),
                GearSources = source,
                GearSteps = trans,
            });
        }
        return pieces;
    }

    /// <summary>
    /// One part's own skeleton, rest geometry and deformation, for assembling a wrestler by parts.
    /// </summary>
    public static (Skeleton Skeleton, Matrix4x4[] InverseBind, ModelPiece? Piece)? ReadPart(
        byte[] d, int part, TemplateBone[] template)
    {
        if (part < 0 || part + 16 > d.Length) return null;
        var bones = (int)U32(d, part + 8);
        // Here the bone count must equal the template's length exactly, unlike the looser fit in
        // Read.
        if (bones <= 0 || bones != template.Length || part + 16 + bones * (long)BoneSize > d.Length) return null;
        var records = Bones(d, part);
        var seg = new Dictionary<int, int>();
        for (var i = 0; i < records.Count; i++) seg.TryAdd(records[i].Segment, i);
        var mesh = Geometry(d, part, a => Segment(a, seg));
        return (SkeletonOf(records, template), records.Select(b => b.InverseBind).ToArray(),
            mesh is null ? null : Piece(1, mesh, null, false));
    }

    public static TemplateBone[] ReadTemplate(byte[] d, int off)
        => off < 0 || off + 4 > d.Length ? [] : Template(d, off);

    private sealed record BoneRecord(int Child, int Sibling, int Segment, Matrix4x4 InverseBind, Mat4 Local);

    private sealed record Mesh(List<ModelVertex> Vertices, List<(int Bone, float Weight)[]> Skin, List<int> Triangles);

    private static List<BoneRecord> Bones(byte[] d, int part)
    {
        // No more bones than the data after the part's header can hold.
        var room = (uint)Math.Max(0L, ((long)d.Length - part - 16) / BoneSize);
        var bones = (int)Math.Min(U32(d, part + 8), room);
        var list = new List<BoneRecord>(bones);
        for (var i = 0; i < bones; i++)
        {
            var bo = part + 16 + i * BoneSize;
            var local = new double[16];
            for (var k = 0; k < 16; k++)
                local[k] = F32(d, bo + 0x50 + 4 * k);
            list.Add(new BoneRecord(
                I32(d, bo), I32(d, bo + 4), I32(d, bo + 8),
                M(d, bo + 16), new Mat4(local)));
        }
        return list;
    }

    private static TemplateBone[] Template(byte[] d, int off)
    {
        var bones = (int)U32(d, off);
        // Template entries are 32 bytes each. A count of 0, above 4096, or running past the data
        // gives an empty template.
        if (bones <= 0 || bones > 4096 || off + 4 + bones * 32 > d.Length) return [];
        var t = new TemplateBone[bones];
        for (var i = 0; i < bones; i++)
        {
            var p = off + 4 + i * 32;
            t[i] = new TemplateBone((int)U32(d, p),
                new Quat(F32(d, p + 4), F32(d, p + 8), F32(d, p + 12), F32(d, p + 16)),
                new Vec3d(F32(d, p + 20), F32(d, p + 24), F32(d, p + 28)));
        }
        return t;
    }

    private static Skeleton SkeletonOf(List<BoneRecord> bones, TemplateBone[] template)
    {
        var n = bones.Count;
        var parent = Enumerable.Repeat(-1, n).ToArray();
        for (var i = 0; i < n; i++)
        {
            var c = bones[i].Child;
            // A bone becomes the parent of its child and of that child's whole sibling chain. The
            // guard stops a looping sibling chain after 256 steps, and an out-of-range link ends
            // the walk.
            for (var guard = 0; c >= 0 && c < n && guard++ < 256; c = bones[c].Sibling)
                parent[c] = i;                // child, then the rest of its siblings
        }
        var order = new List<int>();
        var seen = new bool[n];
        void Visit(int i)
        {
            // Walk up to the first placed ancestor, then place the chain from the top down;
            // a link back into the chain makes its last bone a root.
            var chain = new List<int>();
            var onChain = new HashSet<int>();
            for (var c = i; c >= 0 && !seen[c]; c = parent[c])
            {
                if (!onChain.Add(c))
                {
                    parent[chain[^1]] = -1;
                    break;
                }
                chain.Add(c);
            }
            for (var k = chain.Count - 1; k >= 0; k--)
            {
                seen[chain[k]] = true;
                order.Add(chain[k]);
            }
        }
        // Every bone ends up in Order exactly once, after its parent.
        for (var i = 0; i < n; i++) Visit(i);
        return new Skeleton
        {
            Parent = parent,
            RestLocal = bones.Select(b => b.Local).ToArray(),
            Template = template,
            Order = order.ToArray(),
        };
    }

    /// <summary>The bone a data address names by its segment, or -1 where none does.</summary>
    private static int Segment(uint address, Dictionary<int, int> bySegment)
        => address < 0x40 || (address - 0x40) % 8 != 0
            || !bySegment.TryGetValue((int)((address - 0x40) / 8), out var b) ? -1 : b;
    /// <summary>One part as a piece: its mesh, the bone a move may place it on, and how to draw it.</summary>
    private static ModelPiece Piece(int slot, Mesh m, ModelRig? rig, bool translucent,
        Skeleton? own = null, Matrix4x4[]? ownInverseBind = null) => new()
    {
        Slot = slot, Vertices = m.Vertices.ToArray(), Skin = m.Skin.ToArray(),
        Triangles = m.Triangles.ToArray(), Rig = rig, Translucent = translucent,
        OwnBones = own, OwnInverseBind = ownInverseBind,
    };

    /// <summary>A vertex's one or two bone weights, renormalised.</summary>
    private static (int Bone, float Weight)[] Weights(int b0, float w0, int b1, float w1)
    {
        // With no bone at all, the vertex follows bone 0 fully. A missing second bone, or a
        // non-positive second weight, leaves the first bone alone. Weights 3 and 1 become 0.75 and
        // 0.25.
        if (b0 < 0 && b1 < 0) return [(0, 1f)];
        if (b1 < 0 || w1 <= 0) return [(b0 < 0 ? b1 : b0, 1f)];
        if (b0 < 0) return [(b1, 1f)];
        var t = w0 + w1;
        return t > 0 ? [(b0, w0 / t), (b1, w1 / t)] : [(b0, 1f)];
    }

    /// <summary>
    /// A part's geometry, from its VIF stream: each full-row unpack to row 0 is decoded as a
    /// batch, the other commands are skipped by their length, and an unknown one ends the walk.
    /// </summary>
    private static Mesh? Geometry(byte[] d, int part, Func<uint, int> bone)
    {
        var size = U32(d, part);
        var len = U32(d, part + 4);
        // The part's first word is the stream's offset from the part, and its second word is the
        // stream's length.
        if (len == 0 || part + size + len > d.Length) return null;
        var mesh = new Mesh([], [], []);
        var p = (int)(part + size);
        var end = (int)(p + len);
        while (p + 4 <= end)
        {
            // Only the low 10 bits of the immediate are kept, and bit 7 of the command byte is
            // dropped.
            var immediate = (d[p] | d[p + 1] << 8) & 0x3FF;
            var num = d[p + 2];
            var code = d[p + 3] & 0x7F;
            p += 4;
            if (code >= 0x60)    // UNPACK: a run of vectors at row `immediate`
            {
                var vl = code >> 2 & 3;              // components per vector, minus one
                var cl = code & 3;                   // element size: 32, 16, 8 bits
                // The VIF fill count, where zero means 256.
                var count = num == 0 ? 256 : num;
                // A four-component 32-bit unpack of 5 vectors takes 80 bytes. A single
                // three-component 8-bit vector takes 3 bytes, padded to 4.
                var size2 = (count * (vl + 1) * (32 >> cl) / 8 + 3) & ~3;   // padded to whole words
                // Only four-component 32-bit unpacks to address 0 are decoded; all other unpacks
                // are stepped over.
                if (immediate == 0 && vl == 3 && cl == 0)
                    Batch(d, p, count, mesh, bone);
                p += size2;
            }
            else if (code > 7)    // codes 0-7 carry nothing beyond the command itself
                switch (code)
                {
                    case 0b0010000:  // FLUSHE
                    case 0b0010001:  // FLUSH
                    case 0b0010011:  // FLUSHA
                    case 0b0010100:  // MSCAL
                    case 0b0010101:  // MSCALF
                    case 0b0010111:  // MSCNT
                        break;
                    case 0b0100000:  // STMASK, one word
                        p += 4;
                        break;
                    case 0b0110000:  // STROW
                    case 0b0110001:  // STCOL
                        p += 16;
                        break;
                    case 0b1001010:  // MPG, eight bytes per count
                        p += (num == 0 ? 256 : num) * 8;
                        break;
                    case 0b1010000:  // DIRECT
                    case 0b1010001:  // DIRECTHL
                        p += (immediate == 0 ? 65536 : immediate) * 16;
                        break;
                    default:
                        // An unknown command ends the walk, but the triangles found so far are
                        // kept.
                        return mesh.Triangles.Count > 0 ? mesh : null;
                }
        }
        return mesh.Triangles.Count > 0 ? mesh : null;
    }

    /// <summary>
    /// One unpack batch (rows of 16 bytes): a header row of counts, the vertex rows, then the
    /// index runs, whose addresses are read back as the vertex rows they point at.
    /// </summary>
    private static void Batch(byte[] d, int data, int rows, Mesh mesh, Func<uint, int> bone)
    {
        // The header row plus at least four more rows are needed.
        if (rows < 5) return;
        int vertices = (int)U32(d, data), strips = (int)U32(d, data + 4),
            nextPrim = (int)U32(d, data + 8), nextLoose = (int)U32(d, data + 12) & 0x7FFF;
        if (vertices is < 0 or > 4000 || strips is < 0 or > 4000 || nextPrim is < 0 or > 4000
            || nextPrim + nextLoose == 0) return;
        // With 10 vertices and 2 strips, the index rows start at row 39. The shorter layout would
        // put them at row 15.
        var stripsIndex = 1 + 3 * vertices + 4 * strips;   // the index runs follow the vertex rows
        var loopIndex = 1 + vertices + 2 * strips;         // where a shorter layout would put them
        var runs = Strips(d, data, rows, stripsIndex, nextPrim, nextLoose);
        if (runs is null) return;
        // The batch is left out where the shorter layout fits its addresses better.
        var loop = Strips(d, data, rows, loopIndex, nextPrim, nextLoose);
        if (loop is not null && Score(loop, loopIndex) < Score(runs, stripsIndex))
            return;

        // The rows a vertex starts at: three per plain vertex, then four per strip vertex.
        var reset = new List<int>(vertices + strips);
        // With 2 vertices and 1 strip, the vertex starts are rows 1, 4 and 7.
        for (var row = 0; row < vertices; row++) reset.Add(1 + 3 * row);
        for (var strip = 0; strip < strips; strip++) reset.Add(1 + 3 * vertices + 4 * strip);
        var rowSet = reset.ToHashSet();
        var consecutive = runs.SelectMany(s => s).ToList();
        var low = consecutive.Min();
        long top = low - 1L;
        // The base address: whichever puts the most addresses on a vertex's first row.
        var best = -1;
        foreach (var i in reset)
        {
            var t = low - i;
            var score = consecutive.Count(addr => rowSet.Contains((int)(addr - t)));
            if (score > best) { best = score; top = t; }
        }
        var index = new Dictionary<uint, int>();   // data address → vertex index
        foreach (var run in runs)
            for (var v = 0; v + 2 < run.Count; v++)
            {
                var a = run[v];
                var b = run[v + 1];
                var c = run[v + 2];
                if ((v & 1) != 0) (b, c) = (c, b);                 // alternate winding
                // Skip degenerate triangles and any corner that is not a vertex row.
                if (a != b && b != c && a != c
                    && rowSet.Contains((int)(a - top)) && rowSet.Contains((int)(b - top))
                    && rowSet.Contains((int)(c - top)))
                {
                    mesh.Triangles.Add(MeshAddress(a));
                    mesh.Triangles.Add(MeshAddress(b));
                    mesh.Triangles.Add(MeshAddress(c));
                }
            }

        // Each distinct address becomes one vertex the first time it is met, and repeats reuse it.
        int MeshAddress(uint addr)
        {
            if (index.TryGetValue(addr, out var at)) return at;
            var row = (int)(addr - top);
            var primRow = row >= 1 + 3 * vertices;   // strip vertices carry two bones and weights
            var q = data + row * 16;
            mesh.Vertices.Add(new ModelVertex(
                F32(d, q + 32), F32(d, q + 36), F32(d, q + 40),
                F32(d, q + 16), F32(d, q + 20), F32(d, q + 24),
                F32(d, q), F32(d, q + 4)));
            // A strip vertex reads two bone addresses and weights at bytes 48 to 60. A plain
            // vertex reads one bone address at byte 12 with full weight.
            mesh.Skin.Add(primRow
                ? Weights(bone(U32(d, q + 48)), F32(d, q + 52), bone(U32(d, q + 56)), F32(d, q + 60))
                : Weights(bone(U32(d, q + 12)), 1f, -1, 0));
            at = mesh.Vertices.Count - 1;
            index[addr] = at;
            return at;
        }
    }

    /// <summary>
    /// The index runs from row `index` on: each primitive's length and then its addresses, then
    /// the loose triangles, three addresses apiece.
    /// </summary>
    private static List<List<uint>>? Strips(byte[] d, int data, int rows, int index, int nextPrim,
        int nextLoose)
    {
        // An index row past the batch rejects this layout, and index == rows leaves no values.
        if (index < 1 || index > rows) return null;                // the index rows are after the header
        var joint = new List<uint>((rows - index) * 4);            // the rows as four data values each
        for (var row = index; row < rows; row++)
            for (var j = 0; j < 4; j++) joint.Add(U32(d, data + row * 16 + j * 4));
        var strips = new List<List<uint>>(nextPrim + nextLoose);
        var p = 0;
        for (var prim = 0; prim < nextPrim; prim++)        // each primitive's length, then its values
        {
            if (p >= joint.Count) return null;
            var n = (int)joint[p++];
            // Each primitive takes 3 to 300 addresses.
            if (n is < 3 or > 300 || p + n > joint.Count + 8) return null;
            strips.Add(joint.GetRange(p, Math.Min(n, joint.Count - p)));
            p += n;
        }

        // guarded against over-reading a corrupt packet.
        if (p + 3 * nextLoose > joint.Count) return null;
        for (var strip = 0; strip < nextLoose; strip++)
        {
            var triple = joint.GetRange(p, 3);
            // Every loose triangle address must fall inside the 1024 rows.
            if (triple.Exists(x => x >= VuRows)) return null;       // nothing beyond VU data memory
            strips.Add(triple);
            p += 3;
        }
        // No runs at all rejects this layout.
        return strips.Count > 0 ? strips : null;
    }

    /// <summary>How far the runs' address span is from the rows before `index`; lower fits better.</summary>
    private static long Score(List<List<uint>> strips, int index)
    {
        var lo = uint.MaxValue;
        var hi = 0u;
        foreach (var strip in strips)
            foreach (var v in strip)
            {
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
        // The span is compared with the index row minus one. Addresses 5 to 20 with index 15 score
        // |15 - 14| = 1. Runs with no addresses score the maximum.
        return hi >= lo ? Math.Abs(hi - lo - (index - 1)) : long.MaxValue;
    }

    /// <summary>
    /// An alpha card's mesh: counts of bones, vertices and triangles, the bones, 72-byte vertices
    /// weighted to up to two of the card's own bones, and the triangles, all within the part.
    /// </summary>
    private static Mesh? Alpha(byte[] d, int off, int size)
    {
        var bones = U32(d, off);
        var verts = U32(d, off + 4);
        var triangles = U32(d, off + 8);
        // The fourth header word must be 0. The counts are bounded: up to 255 bones, 4096 vertices
        // and 8192 triangles.
        if (bones is 0 or > 255 || verts is 0 or > 4096 || triangles is 0 or > 8192
            || U32(d, off + 12) != 0) return null;
        // With 2 bones and 3 vertices, the vertices start at off + 832, the triangles at off +
        // 1048, and the card ends at off + 1084.
        var vPos = off + 32 + bones * BoneSize;
        var tPos = vPos + verts * 72;
        var end = tPos + triangles * 12;
        if (end > off + size || end > d.Length) return null;       // the card runs past its part
        var mesh = new Mesh([], [], []);
        for (var v = 0; v < verts; v++)
        {
            var q = (int)vPos + v * 72;
            mesh.Vertices.Add(new ModelVertex(
                F32(d, q), F32(d, q + 4), F32(d, q + 8),
                F32(d, q + 12), F32(d, q + 16), F32(d, q + 20),
                F32(d, q + 24), F32(d, q + 28)));
            var b0 = I32(d, q + 32);              // the part's own bones (signed: -1 is no bone)
            var b1 = I32(d, q + 36);
            // The first bone is required, and the second must be -1 or in range. One bad vertex
            // discards the whole card.
            if (b0 < 0 || b0 >= bones || b1 != -1 && (b1 < 0 || b1 >= bones)) return null;
            mesh.Skin.Add(Weights(b0, F32(d, q + 40), b1, F32(d, q + 44)));
        }
        for (var t = 0; t < triangles; t++)
        {
            var ti = (int)tPos + t * 12;
            var a = U32(d, ti);
            var b = U32(d, ti + 4);
            var c = U32(d, ti + 8);
            if (a >= verts || b >= verts || c >= verts) return null;   // a stray triangle
            mesh.Triangles.Add((int)a);
            mesh.Triangles.Add((int)b);
            mesh.Triangles.Add((int)c);
        }
        return mesh;
    }

    /// <summary>An alpha card's bones, kept only if their links reach each bone once from bone zero.</summary>
    private static List<BoneRecord>? AlphaBones(byte[] d, int off)
    {
        var n = (int)U32(d, off);
        // The size is computed in long so a large count cannot wrap past the length check.
        if (n <= 0 || off + 32 + n * (long)BoneSize > d.Length) return null;
        var bones = new List<BoneRecord>(n);
        for (var i = 0; i < n; i++)
        {
            var bo = off + 32 + i * BoneSize;
            var local = new double[16];
            for (var k = 0; k < 16; k++)
                local[k] = F32(d, bo + 16 + 4 * k);
            bones.Add(new BoneRecord(I32(d, bo), I32(d, bo + 4), I32(d, bo + 8),
                M(d, bo + 144), new Mat4(local)));
        }
        // Bones link each to its child and the child's siblings, from bone zero.
        var seen = new bool[n];
        var stack = new Stack<int>();
        stack.Push(0);
        var count = 0;
        while (stack.Count > 0)
        {
            var i = stack.Pop();
            // Reaching a bone a second time by any path rejects the set. Only bone 0's tree,
            // covering all n bones, is accepted.
            if (seen[i]) return null;                 // a cycle
            seen[i] = true;
            count++;
            foreach (var next in new[] { bones[i].Child, bones[i].Sibling })
                if (next != -1)
                {
                    if (next < 0 || next >= n) return null;
                    stack.Push(next);
                }
        }
        return count == n ? bones : null;
    }
}
