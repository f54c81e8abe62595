using System;
using System.Linq;
namespace Alrovio.Core.Pose;

/// <summary>A pose that is yours to carry: each joint's rotation and position at one instant.
/// <c>null</c> is <i>no key at this frame</i> — only placed joints are set.</summary>
public sealed record PoseCopy(Key?[] Rotations, Key?[] Positions);

public static class PoseKeys
{
    /// <summary>The pose at <paramref name="t"/> as it stands now, interpolated values and all.</summary>
    public static PoseCopy Take(Clip c, Skeleton sk, int t)
    {
        t = Math.Clamp(t, 0, c.LastFrame);
        // Setting an empty edit bakes every track with a key at t. First relies on that and throws
        // if no key sits at t.
        var bake = ClipWriter.SetPose(c, sk, t, new Dictionary<int, BonePose>());
        var r = new Key?[sk.Count];
        var p = new Key?[sk.Count];
        for (int b = 0; b < sk.Template.Length && b < sk.Count; b++)
        {
            var tb = sk.Template[b];
            // Unkeyed joints and bone 41 get no entry.
            if (!tb.Keyed || b == 41) continue;
            if (tb.HasRot)
                r[b] = bake.Rotations[b] is { Length: > 0 } list
                    ? list.First(k => k.Frame == t)
                    : RestRot(tb, t);
            if (tb.HasPos)
                p[b] = bake.Positions[b] is { Length: > 0 } list
                    ? list.First(k => k.Frame == t)
                    : ClipWriter.PosKey(t, tb.RestPosition);
        }
        return new PoseCopy(r, p);
    }

    /// <summary>Paste over whatever is at <paramref name="t"/>: the copied joints replace their own
    /// track's key, the others are left alone.</summary>
    public static Clip Put(Clip c, Skeleton sk, int t, PoseCopy p)
    {
        t = Math.Clamp(t, 0, c.LastFrame);
        var bake = ClipWriter.SetPose(c, sk, t, new Dictionary<int, BonePose>());
        // Only the outer arrays are copied. Placed builds new inner arrays, so the baked tracks
        // are not changed.
        var rots = (Key[][])bake.Rotations.Clone();
        var poss = (Key[][])bake.Positions.Clone();
        for (int b = 0; b < sk.Template.Length && b < sk.Count; b++)
        {
            var tb = sk.Template[b];
            if (!tb.Keyed || b == 41) continue;
            // A joint with no copied key, or no track, keeps what it had.
            if (tb.HasRot && p.Rotations[b] is { } rk && rots[b] is { } rl)
                rots[b] = Placed(rl, rk with { Frame = t }, RestRot(tb, 0), c.LastFrame);
            if (tb.HasPos && p.Positions[b] is { } ps && poss[b] is { } pl)
                poss[b] = Placed(pl, ps with { Frame = t }, ClipWriter.PosKey(0, tb.RestPosition),
                    c.LastFrame);
        }
        return new Clip { LastFrame = c.LastFrame, PoseWords = c.PoseWords,
            Rotations = rots, Positions = poss };
    }

    /// <summary>The mirror of a pose: each joint's partner carries this one's, reflected in YZ.</summary>
    public static PoseCopy Mirror(PoseCopy p)
    {
        var r = new Key?[p.Rotations.Length];
        var po = new Key?[p.Positions.Length];
        for (int b = 0; b < r.Length; b++)
        {
            // Bones 9–14 swap with 15–20 and 21–30 with 31–40; all others map to themselves.
            int to = Partner(b);
            // Skips a partner that lies past the end of this copy.
            if (to >= r.Length) continue;
            if (p.Rotations[b] is { } k)
                r[to] = b switch
                {
                    1 or 41 => k with { Y = Neg(k.Y), Z = Neg(k.Z) },
                    2 => k with { X = Neg(k.X), Z = Turn(12860 - k.Z) },
                    _ => k with { X = Neg(k.X), Z = Neg(k.Z) },
                };
            if (p.Positions[b] is { } q)
                po[to] = q with { X = Neg(q.X) };
        }
        return new PoseCopy(r, po);
    }

    /// <summary>The same pose put down at another place: the body's own stance, moved so its hips
    /// stand where those of <paramref name="here"/> do. For sitting, which begins at the chair.</summary>
    public static PoseCopy WithHipsAt(PoseCopy pose, PoseCopy here)
    {
        if (pose.Positions.Length <= 1 || here.Positions.Length <= 1
            || pose.Positions[1] is not { } hip || here.Positions[1] is not { } at)
            return pose;
        var p = (Key?[])pose.Positions.Clone();
        // Only X and Z are taken; the hips keep the pose's own height.
        p[1] = hip with { X = at.X, Z = at.Z };
        return pose with { Positions = p };
    }

    /// <summary>The pose given back as a clip that holds still: each value a single key at frame 0,
    /// joints without one left empty.</summary>
    public static Clip AsClip(PoseCopy p, Skeleton sk)
    {
        int n = sk.Template.Length;
        var rots = new Key[n][];
        var poss = new Key[n][];
        for (int b = 0; b < n; b++)
        {
            var tb = sk.Template[b];
            // A bone that has no such channel gets a null track. A joint with the channel but no
            // key gets an empty one.
            if (tb.HasRot)
                rots[b] = b < p.Rotations.Length && p.Rotations[b] is { } r
                    ? [r with { Frame = 0 }] : [];
            if (tb.HasPos)
                poss[b] = b < p.Positions.Length && p.Positions[b] is { } x
                    ? [x with { Frame = 0 }] : [];
        }
        return new Clip { LastFrame = 0, PoseWords = [], Rotations = rots, Positions = poss };
    }

    /// <summary>A bone's word mirrored: the five-bit fields at bits 15 and 10 swap places,
    /// all else stays where it was.</summary>
    public static uint MirrorWord(uint w)
    {
        // For example, w = 3<<15 | 5<<10 becomes 5<<15 | 3<<10.
        uint x = w >> 15 & 31, y = w >> 10 & 31;
        // Clears bits 10 to 19, both fields, before they are written back.
        w &= ~(1023u << 10);
        return w | y << 15 | x << 10;
    }

    public static int Partner(int bone) => bone switch
    {
        >= 9 and <= 14 => bone + 6,
        >= 15 and <= 20 => bone - 6,
        >= 21 and <= 30 => bone + 10,
        >= 31 and <= 40 => bone - 10,
        _ => bone,
    };

    static Key[] Placed(Key[] list, Key k, Key rest, int lastFrame)
    {
        // On an empty track, a key equal to rest adds nothing. Otherwise rest keys go at 0 and
        // lastFrame around it, so lastFrame 30 with a key at 10 gives 0, 10, 30.
        if (list.Length == 0)
            return k.X == rest.X && k.Y == rest.Y && k.Z == rest.Z ? list
                : new[] { 0, lastFrame }.Distinct().Where(f => f != k.Frame)
                    .Select(f => rest with { Frame = f }).Prepend(k).OrderBy(x => x.Frame).ToArray();
        var a = list.ToArray();
        int i = Array.FindIndex(a, x => x.Frame == k.Frame);
        // A key at the same frame is replaced; otherwise the key is inserted in frame order.
        if (i >= 0) { a[i] = k; return a; }
        return a.Append(k).OrderBy(x => x.Frame).ToArray();
    }

    static Key RestRot(TemplateBone tb, int t) => GameAngles.ToKey(t, tb.RestRotation, null);

    /// <summary>-v, kept inside the range of a short.</summary>
    static short Neg(short v) => Turn(-v);

    /// <summary>
    /// Out-of-range values move by 25736, so Neg(-32768) = Turn(32768) = 7032.
    /// </summary>
    static short Turn(int v) => (short)(v > 32767 ? v - 25736 : v < -32768 ? v + 25736 : v);
}
