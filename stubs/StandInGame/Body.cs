// The stand-in game's wrestler: one WRS model (the 42-bone body, a mesh of crossed quads, a texture page) and
// the animation clips, written through Core's ClipWriter. Layouts as Core's readers take them: Skeleton.Load and
// WrsModel.Read the model, Clip.Read the clips. The model's face and hands, rigged with their poses, are in Rigs.cs.
using System.Buffers.Binary;
using Alrovio.Core.Pose;

namespace Alrovio.StandIn;

static partial class Body
{
    /// <summary>Per bone: its parent and its place from it, along the hips' axes. The pelvis rests turned a quarter
    /// round Z (its X along the spine, as the disc's), and the back and the limbs hang from it unturned.</summary>
    static readonly (int Parent, float X, float Y, float Z)[] Bones =
    [
        (-1, 0, 0, 0), (0, 0, 10, 0), (1, 0, 0, 0), (2, 0, 1, 0), (3, 0, 1.5f, 0), (4, 0, 1.5f, 0),   // 0 root, 1 hips, 2 pelvis, 3-5 back
        (5, 0, 2, 0), (6, 0, 1, 0), (7, 0, 1.5f, 0), (5, 0.5f, 1.5f, 0),                              // 6 neck, 7 head, 8 top
        (9, 0, 0, 0), (10, 1.2f, 0, 0), (11, 2.5f, 0, 0), (12, 2.5f, 0, 0), (13, 1, 0, 0),              // 9-14 left arm
        (5, -0.5f, 1.5f, 0), (15, 0, 0, 0), (16, -1.2f, 0, 0), (17, -2.5f, 0, 0), (18, -2.5f, 0, 0), (19, -1, 0, 0), // 15-20 right arm
        (2, 1, -0.5f, 0), (21, 0, 0, 0), (22, 0, 0, 0), (22, 0, -0.5f, 0), (24, 0, 0, 0), (25, 0, -4.5f, 0), // 21-26 left leg
        (26, 0, 0, 0), (26, 0, 0, 0), (26, 0, -4, 0), (29, 0, -0.5f, 1.2f),                            // 27-30
        (2, -1, -0.5f, 0), (31, 0, 0, 0), (32, 0, 0, 0), (32, 0, -0.5f, 0), (34, 0, 0, 0), (35, 0, -4.5f, 0), // 31-36 right leg
        (36, 0, 0, 0), (36, 0, 0, 0), (36, 0, -4, 0), (39, 0, -0.5f, 1.2f),                            // 37-40
        (0, 0, 0, 0),                                                                                  // 41 facing
    ];

    public const int Count = 42;
    public const float HipsHeight = 10;

    /// <summary>The bones in the pelvis' turned frame: a place along the hips' axes (x, y, z) is (y, -x, z) there.</summary>
    static bool Turned(int i) => i is >= 3 and <= 40;
    static (float X, float Y, float Z) Local(int i) => Turned(i) ? (Bones[i].Y, -Bones[i].X, Bones[i].Z) : (Bones[i].X, Bones[i].Y, Bones[i].Z);

    static float[] World(int i)
    {
        var p = new float[3];
        for (int b = i; b >= 0; b = Bones[b].Parent) { p[0] += Bones[b].X; p[1] += Bones[b].Y; p[2] += Bones[b].Z; }
        return p;
    }

    /// <summary>The WRS: header with 32 slot pointers, slot 1 the body (bones, then its VIF geometry), slot 8 the
    /// template, slot 18 the texture page; the face and the hands in theirs (Rigs).</summary>
    public static byte[] Model()
    {
        byte[] vif = Geometry();
        int headerSize = 16 + 400 * Count;
        var body = new byte[headerSize + vif.Length];
        Put(body, 0, headerSize); Put(body, 4, vif.Length); Put(body, 8, Count);
        for (int i = 0; i < Count; i++)
        {
            int o = 16 + 400 * i;
            int child = Array.FindIndex(Bones, b => b.Parent == i);
            int sibling = Array.FindIndex(Bones, i + 1, b => b.Parent == Bones[i].Parent && Bones[i].Parent >= 0);
            Put(body, o, child); Put(body, o + 4, sibling); Put(body, o + 8, i);
            var w = World(i);
            if (Turned(i) || i == 2) Matrix(body, o + 16, -w[1], w[0], -w[2], -1);   // inverse bind: the rest world undone
            else Matrix(body, o + 16, -w[0], -w[1], -w[2]);
            var l = Local(i);
            Matrix(body, o + 80, l.X, l.Y, l.Z, i == 2 ? 1 : 0);          // rest local
        }
        vif.CopyTo(body, headerSize);

        var template = new byte[4 + 32 * Count];
        Put(template, 0, Count);
        for (int i = 0; i < Count; i++)
        {
            int o = 4 + 32 * i;
            Put(template, o, i is 0 or 2 ? 0 : i == 1 ? 3 : 1);                   // the root and the pelvis hold still
            if (i == 2) { PutF(template, o + 12, MathF.Sqrt(.5f)); PutF(template, o + 16, MathF.Sqrt(.5f)); }   // quaternion xyzw
            else PutF(template, o + 16, 1);
            var l = Local(i);
            PutF(template, o + 20, l.X); PutF(template, o + 24, l.Y); PutF(template, o + 28, l.Z);
        }
        // The skin's checks above, the face's colours below (colour c in columns 3c to 3c + 2).
        byte[] texture = Pictures.Indexed(16, 32, (x, y) => y >= 16 ? x / 3 : (x / 4 + y / 4) % 2 == 0 ? 1 : 2,
            [0x000000, 0xB07850, 0x8A5A3A, 0xF0F0F0, 0x803030]);

        (int Slot, byte[] Data)[] parts = [(1, body), (8, template), (18, texture), .. Rigs()];
        int at = 144;
        var starts = new int[parts.Length];
        for (int p = 0; p < parts.Length; p++) { starts[p] = at; at = (at + parts[p].Data.Length + 15) & ~15; }
        var wrs = new byte[at];
        "WRS "u8.CopyTo(wrs);
        Put(wrs, 4, at - 8);
        for (int s = 0; s < 32; s++) Put(wrs, 0x10 + 4 * s, -1);
        for (int p = 0; p < parts.Length; p++)
        {
            Put(wrs, 0x10 + 4 * parts[p].Slot, starts[p] - (0x10 + 4 * parts[p].Slot));
            parts[p].Data.CopyTo(wrs, starts[p]);
        }
        return wrs;
    }

    /// <summary>The body's geometry: its drawn bones' quads.</summary>
    static byte[] Geometry() =>
        Quads(BodyParts.All.Select(p => (p.Bone, World(p.Bone), World(p.To), p.Bone is 1 or 3 or 4 or 5 or 7 ? 1.4f : 0.6f, -1)));

    /// <summary>Two crossed quads along each part (its bone, ends, half width, and colour: -1 the skin's checks),
    /// one VIF batch (UNPACK V4-32 to row 0) per quad: a header
    /// row, three rows per vertex (uv and bone address, normal, position), then one four-vertex strip.</summary>
    static byte[] Quads(IEnumerable<(int Bone, float[] A, float[] B, float Width, int Colour)> parts)
    {
        using var s = new MemoryStream();
        using var w = new BinaryWriter(s);
        foreach (var part in parts)
        {
            float[] a = part.A, b = part.B;
            var dir = Norm([b[0] - a[0], b[1] - a[1], b[2] - a[2]]);
            var side = Norm(Cross(dir, Math.Abs(dir[1]) > 0.9f ? [1, 0, 0] : [0, 1, 0]));
            var front = Cross(dir, side);
            float width = part.Width;
            foreach (var (across, normal) in new[] { (side, front), (front, side) })
            {
                w.Write((ushort)0); w.Write((byte)15); w.Write((byte)0x6C);
                w.Write(4); w.Write(0); w.Write(1); w.Write(0);
                foreach (var end in new[] { a, b })
                    foreach (float sign in new[] { -1f, 1f })
                    {
                        w.Write(part.Colour >= 0 ? (3 * part.Colour + 1.5f) / 16 : sign < 0 ? 0f : 1f);
                        w.Write(part.Colour >= 0 ? .75f : end == a ? 0f : .5f); w.Write(0f); w.Write(0x40 + 8 * part.Bone);
                        w.Write(normal[0]); w.Write(normal[1]); w.Write(normal[2]); w.Write(0f);
                        w.Write(end[0] + sign * width * across[0]); w.Write(end[1] + sign * width * across[1]);
                        w.Write(end[2] + sign * width * across[2]); w.Write(1f);
                    }
                foreach (int v in new[] { 4, 1, 4, 7, 10, 0, 0, 0 }) w.Write(v);
            }
        }
        w.Flush();
        return s.ToArray();
    }

    static float[] Norm(float[] v) { float l = MathF.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]); return [v[0] / l, v[1] / l, v[2] / l]; }
    static float[] Cross(float[] a, float[] b) => [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]];

    /// <summary>A row-vector matrix: turned a quarter round Z (sin 1: local X to Y, -1: back), then moved.</summary>
    static void Matrix(byte[] d, int o, float x, float y, float z, int sin = 0)
    {
        for (int k = 0; k < 16; k++) PutF(d, o + 4 * k, k % 5 == 0 ? (k < 10 && sin != 0 ? 0 : 1) : k == 1 ? sin : k == 4 ? -sin : 0);
        PutF(d, o + 48, x); PutF(d, o + 52, y); PutF(d, o + 56, z);
    }

    public static void Put(byte[] d, int o, int v) => BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(o), v);
    public static void PutF(byte[] d, int o, float v) => BinaryPrimitives.WriteSingleLittleEndian(d.AsSpan(o), v);

    // ---- clips ----------------------------------------------------------------------------------------

    /// <summary>One key of a made clip: the frame, bone turns in radians, and where the hips are.</summary>
    public sealed record Pose(int At, IReadOnlyDictionary<int, (double X, double Y, double Z)> Turns, (double X, double Y, double Z)? Hips = null);

    /// <summary>A clip through ClipWriter: a rotation track for each bone any key turns (the others hold their
    /// rest), the hips' position at every key, and the face and hand words.</summary>
    public static byte[] Clip(Skeleton sk, int last, IReadOnlyList<Pose> keys, IReadOnlyList<(int Frame, uint Word)>? words = null)
    {
        var rotations = new Key[sk.Template.Length][];
        var positions = new Key[sk.Template.Length][];
        var turned = keys.SelectMany(k => k.Turns.Keys).ToHashSet();
        for (int i = 0; i < sk.Template.Length; i++)
        {
            if (turned.Contains(i))
                rotations[i] = [.. keys.Select(k => k.Turns.TryGetValue(i, out var t)
                    ? Turn(i, k.At, t) : new Key(k.At, 0, 0, 0))];
            else if (sk.Template[i].HasRot) rotations[i] = [];
            if (sk.Template[i].HasPos)
                positions[i] = [.. keys.Select(k => ClipWriter.PosKey(k.At, k.Hips is { } h ? new Vec3d(h.X, h.Y, h.Z) : sk.Template[i].RestPosition))];
        }
        return ClipWriter.Write(new Clip { LastFrame = last, PoseWords = words ?? [], Rotations = rotations, Positions = positions }, sk);

        static short S(double radians) => (short)Math.Round(radians * 4096);
        // A turn given along the hips' axes, as a key in the bone's own frame (for a bone in the pelvis' turned frame, R·T·R⁻¹).
        static Key Turn(int i, int at, (double X, double Y, double Z) t)
        {
            if (!Turned(i)) return new Key(at, S(t.X), S(t.Y), S(t.Z));
            var m = Mat4.FromQuat(Quat.FromEuler(t.X, t.Y, t.Z), default);
            var r = new Mat4([0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);
            var back = new Mat4([0, -1, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);
            return GameAngles.ToKey(at, Mat4.ToQuat(r * m * back), null);
        }
    }

    // Turns the clips are made of, in radians.
    public static readonly Dictionary<int, (double, double, double)> ArmsDown = new() { [11] = (0, 0, -1.3), [17] = (0, 0, 1.3) };
    public static readonly Dictionary<int, (double, double, double)> Guard = new()
    {
        [11] = (0, 0, -1.1), [12] = (0, -1.9, 0), [17] = (0, 0, 1.1), [18] = (0, 1.9, 0), [25] = (-0.15, 0, 0), [35] = (0.15, 0, 0),
    };
    public static readonly Dictionary<int, (double, double, double)> ArmsUp = new() { [11] = (0, 0, 1.2), [17] = (0, 0, -1.2), [7] = (-0.3, 0, 0) };

    public static Dictionary<int, (double, double, double)> With(Dictionary<int, (double, double, double)> pose, params (int Bone, double X, double Y, double Z)[] more)
    {
        var d = new Dictionary<int, (double, double, double)>(pose);
        foreach (var m in more) d[m.Bone] = (m.X, m.Y, m.Z);
        return d;
    }
}
