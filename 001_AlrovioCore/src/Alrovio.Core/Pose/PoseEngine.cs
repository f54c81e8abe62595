using System.Numerics;

namespace Alrovio.Core.Pose;

/// Pose evaluation: every keyed channel of a clip sampled at a frame, then built
/// into local and world matrices per bone down the skeleton's hierarchy.
///
/// No file format and no simulation in here: it reads a parsed <see cref="Skeleton"/>
/// and a resolved <see cref="Clip"/> and returns matrices.
public static class PoseEngine
{
    /// The two keys to blend between, and how far.
    static (int a, int b, double w) Pick(Key[] keys, double t)
    {
        // a is the last key strictly before t, or 0 when none is; b is the key after it, held at
        // the last key.
        int a = 0;
        for (int i = 0; i < keys.Length; i++) if (keys[i].Frame < t) a = i;
        int b = Math.Min(a + 1, keys.Length - 1);
        int f = keys[b].Frame - keys[a].Frame;
        // w is key a's weight: keys at 0 and 10 with t=4 give w=0.6. Past the last key a and b are
        // the same key, f is zero and w is 1.
        return (a, b, f == 0 ? 1 : 1 - (t - keys[a].Frame) / f);
    }

    /// <summary>
    /// Key angles are divided by 4096 before conversion, so X=2048 passes 0.5.
    /// </summary>
    static Quat RotKey(Key k) => Quat.FromEuler(k.X / 4096.0, k.Y / 4096.0, k.Z / 4096.0);

    /// The pose at frame t.
    public static Posed Pose(Skeleton sk, Clip clip, double t) => Build(sk, Sample(sk, clip, t));

    /// What the channels say at the frame: a rotation and a position per keyed bone.
    /// Null for the bones nothing is authored for.
    public static BonePose?[] Sample(Skeleton sk, Clip clip, double t)
    {
        int nb = sk.Count;
        var pose = new BonePose?[nb];
        for (int i = 0; i < nb; i++)
        {
            // Bones past the template's end stay null, so Build gives them their rest matrix.
            if (i >= sk.Template.Length) continue;
            TemplateBone tb = sk.Template[i];
            if (!tb.Keyed) continue;

            // Without a rotation channel this stays null, and Build keeps the rest matrix's
            // rotation with only the position swapped in.
            Quat? q = null;
            if (tb.HasRot)
            {
                Key[] ks = clip.Rotations[i];
                // A rotation channel with no keys still yields the rest rotation, so Build
                // rebuilds the matrix from it.
                if (ks == null || ks.Length == 0) q = tb.RestRotation;
                else
                {
                    var (a, b, w) = Pick(ks, t);
                    q = Quat.Slerp(RotKey(ks[a]), RotKey(ks[b]), w);
                }
            }

            Vec3d p = tb.RestPosition;
            if (tb.HasPos)
            {
                Key[] ks = clip.Positions[i];
                if (ks != null && ks.Length > 0)
                {
                    var (a, b, w) = Pick(ks, t);
                    // Stored positions are divided by 128, so a key at 256 gives 2.0.
                    p = new Vec3d(
                        (ks[a].X * w + ks[b].X * (1 - w)) / 128.0,
                        (ks[a].Y * w + ks[b].Y * (1 - w)) / 128.0,
                        (ks[a].Z * w + ks[b].Z * (1 - w)) / 128.0);
                }
            }
            pose[i] = new BonePose(q, p);
        }
        return pose;
    }

    /// Two sampled poses blended: rotations spherically, positions linearly, w being
    /// the first pose's position weight. A bone only the first pose has keeps its own.
    public static BonePose?[] Blend(BonePose?[] a, BonePose?[] b, double w)
    {
        var outp = new BonePose?[a.Length];
        for (int i = 0; i < a.Length; i++)
        {
            // Bones that only b has stay null in the result. b must be at least as long as a.
            if (a[i] is not BonePose x) continue;
            if (b[i] is not BonePose y) { outp[i] = x; continue; }
            // If either side lacks a rotation, the first pose's rotation is kept, even when it is
            // null.
            Quat? q = x.Rotation is Quat qa && y.Rotation is Quat qb
                ? Quat.Slerp(qa, qb, w) : x.Rotation;
            outp[i] = new BonePose(q, x.Position * w + y.Position * (1 - w));
        }
        return outp;
    }

    public static Posed Build(Skeleton sk, BonePose?[] pose)
    {
        int nb = sk.Count;
        var local = new Mat4[nb];
        for (int i = 0; i < nb; i++)
            local[i] = pose[i] is not BonePose bp ? sk.RestLocal[i]
                : bp.Rotation is Quat q ? Mat4.FromQuat(q, bp.Position)
                : sk.RestLocal[i].WithTranslation(bp.Position);

        var world = new Mat4[nb];
        // Order must list every parent before its children, since a child reads its parent's world
        // matrix. A bone missing from Order keeps a default matrix.
        foreach (int i in sk.Order)
            world[i] = sk.Parent[i] < 0 ? local[i] : local[i] * world[sk.Parent[i]];

        return new Posed { World = world };
    }
}

/// One bone's sampled content: its rotation (null where the channel says nothing)
/// and its position.
public readonly record struct BonePose(Quat? Rotation, Vec3d Position);

/// One pose key: the frame it lands on, then which pose.
public readonly record struct PoseKey(int Frame, int Pose);

/// The four pose rigs, five bits each at their shift in a per-frame word, and the
/// clip's section of those words.
public static class PoseWords
{
    /// <summary>
    /// These are shifts. Each rig reads the five bits starting at its shift, so values run 0 to 31,
    /// and the low five bits belong to none of the rigs.
    /// </summary>
    public const int Face = 20, LeftHand = 15, RightHand = 10, Lips = 5;
    public static readonly int[] Rigs = [Face, LeftHand, RightHand, Lips];

    /// Any frame's pose: the last key at or before it, else the first key's.
    public static int PoseAt(IReadOnlyList<PoseKey> keys, double frame)
    {
        // No keys reads as pose 0, the value Keys treats as no key.
        if (keys.Count == 0) return 0;
        int p = keys[0].Pose;
        // This relies on keys being in frame order. A frame before every key takes the first key's
        // pose.
        foreach (var k in keys) if (k.Frame <= frame) p = k.Pose;
        return p;
    }

    /// Every change over the record, as frame and pose, one list per rig. Two keys
    /// on a frame: the first wins.
    public static Dictionary<int, List<PoseKey>> Keys(
        IReadOnlyList<(int Frame, uint Word)> words, int lastFrame)
    {
        var d = Rigs.ToDictionary(r => r, _ => new List<PoseKey>());
        foreach (var (frame, word) in words)
            foreach (int r in Rigs)
            {
                int p = (int)(word >>> r & 31);
                // Pose 0 in a rig's bits means that rig has no key on that frame.
                if (p == 0) continue;
                // This only catches a repeat when the words for the same frame are adjacent, as
                // they are in frame-ordered input.
                if (d[r].Count != 0 && d[r][^1].Frame == frame) continue;
                d[r].Add(new PoseKey(frame, p));
            }
        return d;
    }

    /// The keys packed back into per-frame words, in frame order.
    public static List<(int Frame, uint Word)> Compose(
        IReadOnlyDictionary<int, List<PoseKey>> keys, int lastFrame)
    {
        var changes = new SortedDictionary<int, uint>();
        foreach (var (r, ks) in keys)
            foreach (var k in ks)
            {
                // Poses outside 1 to 31 do not fit five bits, and frames must fit the u16 that
                // Write stores. Such keys are dropped without notice.
                if (k.Pose <= 0 || k.Pose >= 32 || k.Frame is < 0 or > 65535) continue;
                changes.TryGetValue(k.Frame, out uint w);
                // The rig's bits are cleared first, so a second key for the same rig and frame
                // replaces the first instead of being ORed into it.
                changes[k.Frame] = (w & ~((uint)31 << r)) | ((uint)k.Pose << r);
            }
        // Write stores the word count in a single byte.
        if (changes.Count > 255) throw new MoveFormat.FormatError(
            "An animation holds at most 255 face and hand keys (frames with a key).");
        return changes.Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// The same clip with its word section replaced.
    public static byte[] Write(byte[] clip, IReadOnlyList<(int Frame, uint Word)> words)
    {
        // The layout is two leading bytes, a count byte, then six bytes per word (u16 frame, u32
        // word). gb is where the rest starts: 3 old words end at 21.
        int oldWords = clip[2], gb = 3 + 6 * oldWords;
        var outClip = new byte[3 + 6 * words.Count + clip.Length - gb];
        // The leading frame number is copied unchanged.
        clip.AsSpan(0, 2).CopyTo(outClip);
        outClip[2] = (byte)words.Count;
        for (int i = 0; i < words.Count; i++)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(outClip.AsSpan(3 + 6 * i), (ushort)words[i].Frame);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(outClip.AsSpan(5 + 6 * i), words[i].Word);
        }
        // Everything after the old words is moved, unchanged, to follow the new ones.
        clip.AsSpan(gb).CopyTo(outClip.AsSpan(3 + 6 * words.Count));
        return outClip;
    }

    /// The clip's leading frame number, and the words.
    public static (int PoseLast, List<(int Frame, uint Word)> Words) Read(ReadOnlySpan<byte> clip)
    {
        int poseLast = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(clip);
        int oldWords = clip[2];
        var words = new List<(int, uint)>(oldWords);
        for (int i = 0; i < oldWords; i++)
            words.Add(((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(clip[(3 + 6 * i)..]),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(clip[(5 + 6 * i)..])));
        return (poseLast, words);
    }

}
