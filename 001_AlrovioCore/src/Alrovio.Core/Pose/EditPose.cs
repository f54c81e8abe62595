using System;
using System.Collections.Generic;
namespace Alrovio.Core.Pose;
/// <summary>A whole body, editable at once. Turning a bone carries its children with it;
/// the hands reach for wherever they are dragged.</summary>
public sealed class EditPose
{
    readonly Skeleton _sk;
    public Posed Posed { get; private set; }

    /// <summary>The pose, one entry per joint. What edits change.</summary>
    public BonePose?[] Pose { get; private set; }

    public EditPose(Skeleton sk, BonePose?[] pose)
    {
        _sk = sk;
        // Edits replace entries in this copy, so the caller's array keeps its own entries.
        Pose = (BonePose?[])pose.Clone();
        Posed = PoseEngine.Build(sk, Pose);
    }

    public Vec3d Point(int bone) => Posed.Point(bone);

    /// <summary>Turn a bone about an axis through its own joint, its children following.</summary>
    public void Turn(int bone, Vec3d axis, double degrees)
    {
        // A joint with no rotation is left as it is, with no error.
        if (Pose[bone] is not { Rotation: not null } now) return;
        // Matrices act on row vectors, with the translation in the bottom row. Multiplying the
        // world rotation on the right by the transposed axis-angle matrix turns the bone about a
        // world-space axis.
        var eff = Rot(Posed.World[bone]);
        var rw = Mul(eff, Transpose(AxisAngle(Norm(axis), degrees * Math.PI / 180)));
        int p = _sk.Parent[bone];
        // A rotation's transpose is its inverse, so multiplying on the right by the parent's
        // transpose leaves the local rotation. A root bone takes the world rotation as it is.
        var local = p < 0 ? rw : Mul(rw, Transpose(Rot(Posed.World[p])));
        // Only the rotation changes; the joint's own position is kept.
        Pose[bone] = now with { Rotation = Mat4.ToQuat(ToMat4(local, now.Position)) };
        Posed = PoseEngine.Build(_sk, Pose);
    }

    /// <summary>Give a bone the given world rotation, under wherever its parent now stands.</summary>
    public void KeepWorldTurn(int bone, Mat4 world)
    {
        if (Pose[bone] is not { Rotation: not null } now) return;
        int p = _sk.Parent[bone];
        var local = p < 0 ? Rot(world) : Mul(Rot(world), Transpose(Rot(Posed.World[p])));
        Pose[bone] = now with { Rotation = Mat4.ToQuat(ToMat4(local, now.Position)) };
        Posed = PoseEngine.Build(_sk, Pose);
    }

    /// <summary>Put each foot back where, and turned as, it was in <paramref name="before"/>.</summary>
    public void KeepFeet(Posed before)
    {
        // Reaching turns the hip and knee, and that carries the ankle's world turn with them, so
        // the ankle is turned back only after the reach.
        foreach (var (hip, knee, ankle) in new[] { (25, 26, 29), (35, 36, 39) })
        {
            Reach(hip, knee, ankle, before.Point(ankle));
            KeepWorldTurn(ankle, before.World[ankle]);
        }
    }

    /// <summary>Set a bone's own rotation outright.</summary>
    public void SetRotation(int bone, Quat q)
    {
        if (Pose[bone] is not { Rotation: not null } now) return;
        Pose[bone] = now with { Rotation = q };
        Posed = PoseEngine.Build(_sk, Pose);
    }

    /// <summary>Move a bone's own position, the children along.</summary>
    public void Move(int bone, Vec3d by)
    {
        if (Pose[bone] is not { } now) return;
        Pose[bone] = now with { Position = now.Position + by };
        Posed = PoseEngine.Build(_sk, Pose);
    }

    /// <summary>Bring joint <paramref name="c"/> to the target: bend at <paramref name="b"/> until
    /// the distance from <paramref name="a"/> fits, then turn <paramref name="a"/> so the end points
    /// at it. Returns how far the end is left from the target.</summary>
    public double Reach(int a, int b, int c, Vec3d target)
    {
        var pa = Point(a); var pb = Point(b); var pc = Point(c);
        double la = (pb - pa).Length, lb = (pc - pb).Length;
        // Keeps the wanted distance inside what the two lengths can span, with a small margin so
        // the cosine below stays in range. For example, la=3 and lb=2 give 1.0001 to 4.9999.
        double reach = Math.Clamp((target - pa).Length, Math.Abs(la - lb) + 1e-4, la + lb - 1e-4);

        var bend = Cross(pb - pa, pc - pb);
        // A nearly straight limb gives almost no cross product, so the bend axis falls back to one
        // perpendicular to world up.
        if (bend.Length < 1e-3 * la * lb) bend = Cross(pb - pa, new Vec3d(0, 1, 0));
        bend = Norm(bend);

        // angA is the present angle at b. needA comes from the law of cosines, so la=3, lb=4,
        // reach=5 gives 90 degrees.
        double angA = Math.Acos(Math.Clamp(Dot(Norm(pa - pb), Norm(pc - pb)), -1, 1));
        double needA = Math.Acos(Math.Clamp(
            (la * la + lb * lb - reach * reach) / (2 * la * lb), -1, 1));

        // try bending either way and keep the one that comes closest
        var before = (BonePose?[])Pose.Clone();
        double bestDist = double.MaxValue;
        // If both tries give NaN, the pose before the bend is kept.
        var best = before;
        foreach (double sign in new[] { 1.0, -1.0 })
        {
            Pose = (BonePose?[])before.Clone();
            Posed = PoseEngine.Build(_sk, Pose);
            Turn(b, bend, sign * (angA - needA) * 180 / Math.PI);
            // This measures only the a-to-c distance against reach; the direction is fixed by the
            // turn below.
            double d = Math.Abs((Point(c) - pa).Length - reach);
            if (!double.IsNaN(d) && d < bestDist) { bestDist = d; best = (BonePose?[])Pose.Clone(); }
        }
        Pose = best;
        Posed = PoseEngine.Build(_sk, Pose);

        // then turn the first bone so the end points at the target
        var now = Norm(Point(c) - pa);
        var want = Norm(target - pa);
        var final = Cross(now, want);
        // When the end already points at the target, there is no axis to turn about, so nothing is
        // turned.
        if (final.Length > 1e-9)
            Turn(a, final, Math.Acos(Math.Clamp(Dot(now, want), -1, 1)) * 180 / Math.PI);

        // Is nonzero when the target lay outside the clamped range.
        return (Point(c) - target).Length;
    }

    /// <summary>The 3x3 rotation part of a matrix, row by row.</summary>
    static double[] Rot(Mat4 m) =>
        [m[0, 0], m[0, 1], m[0, 2], m[1, 0], m[1, 1], m[1, 2], m[2, 0], m[2, 1], m[2, 2]];

    /// <summary>A rotation and a position made into one matrix.</summary>
    static Mat4 ToMat4(double[] r, Vec3d t) => new(new double[] {
        r[0], r[1], r[2], 0, r[3], r[4], r[5], 0, r[6], r[7], r[8], 0, t.X, t.Y, t.Z, 1 });

    /// <summary>The product of two 3x3 rotations.</summary>
    static double[] Mul(double[] a, double[] b)
    {
        var r = new double[9];
        // Both matrices are row-major 3x3 arrays; the result is a times b.
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                r[i * 3 + j] = a[i * 3] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
        return r;
    }

    static double[] Transpose(double[] a) => [a[0], a[3], a[6], a[1], a[4], a[7], a[2], a[5], a[8]];

    static double[] AxisAngle(Vec3d u, double th)
    {
        double c = Math.Cos(th), s = Math.Sin(th), t = 1 - c;
        double x = u.X, y = u.Y, z = u.Z;
        return [c + x * x * t, x * y * t - z * s, x * z * t + y * s,
                y * x * t + z * s, c + y * y * t, y * z * t - x * s,
                z * x * t - y * s, z * y * t + x * s, c + z * z * t];
    }

    public static double Dot(Vec3d a, Vec3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vec3d Cross(Vec3d a, Vec3d b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>
    /// Vectors shorter than 1e-12 come back unchanged instead of being divided by a near-zero
    /// length.
    /// </summary>
    public static Vec3d Norm(Vec3d v) => v.Length < 1e-12 ? v : v * (1 / v.Length);

    /// <summary>Only the joints this edit changed.</summary>
    public Dictionary<int, BonePose> ChangedFrom(BonePose?[] from)
    {
        var d = new Dictionary<int, BonePose>();
        // Joints that are null in Pose are never reported. from must be at least as long as Pose.
        for (int b = 0; b < Pose.Length; b++)
            if (Pose[b] is { } now && !now.Equals(from[b]))
                d[b] = now;
        return d;
    }
}

/// <summary>The world matrix of every bone; <see cref="Point"/> reads a bone's position.</summary>
public sealed class Posed
{
    public required Mat4[] World { get; init; }

    public Vec3d Point(int bone) => World[bone].Translation;
}
