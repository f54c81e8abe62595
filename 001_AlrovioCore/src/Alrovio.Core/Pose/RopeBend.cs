/*
 * Turns rope contacts into per-picture bends of twelve ropes, numbered side * 3 + rope, so three
 * ropes on each of four sides. Pulls maps a contact type and a point lookup to the ropes it
 * presses and where. Run calls its pulls function once per picture, turns each pressed point into
 * that rope's own frame, and then lets every offset spring back picture by picture. SideOf,
 * Outward and OnLine share one side numbering: 0 faces -Z, 1 faces +X, 2 faces +Z and 3 faces -X.
 */
namespace Alrovio.Core.Pose;

/// <summary>Where bodies press into the ropes, and how the ropes bend and spring back.</summary>
public static class RopeBend
{
    public const double Post = 35;
    private const double BottomLift = 15.95;
    private const double Settle = 0.01;
    /// <summary>
    /// Rope heights from index 0 to 2, falling, so the rope index within a side is the Heights
    /// index; type 1 uses index 2 with its own BottomLift height.
    /// </summary>
    private static readonly double[] Heights = { 24.35, 19.8, 15.25 };

    /// <summary>Whether a contact type bends the ropes.</summary>
    public static bool Bends(int type) => type >= 1 && type <= 24;

    /// <summary>The ring side a point faces: 0 to 3.</summary>
    public static int SideOf(Vec3d p)
    {
        // Atan2(X, Z) is 0 along +Z. For (10, 0, -30) it gives about 161.6, so side 0; exactly
        // -135 also lands on side 0.
        double angle = System.Math.Atan2(p.X, p.Z) * 180 / System.Math.PI;
        if (angle > 135) return 0;
        if (angle > 45) return 1;
        if (angle > -45) return 2;
        if (angle > -135) return 3;
        return 0;
    }

    /// <summary>
    /// Moves the point d units away from the ring centre on the given side, matching SideOf's
    /// numbering.
    /// </summary>
    private static Vec3d Outward(Vec3d p, int side, double d)
    {
        switch (side)
        {
            case 0: p.Z -= d; break;
            case 1: p.X += d; break;
            case 2: p.Z += d; break;
            default: p.X -= d; break;
        }
        return p;
    }

    /// <summary>
    /// Snaps the point's side coordinate onto the rope line at ±Post and keeps the other
    /// coordinate.
    /// </summary>
    private static Vec3d OnLine(Vec3d p, int side)
    {
        switch (side)
        {
            case 0: p.Z = -Post; break;
            case 1: p.X = Post; break;
            case 2: p.Z = Post; break;
            default: p.X = -Post; break;
        }
        return p;
    }

    /// <summary>
    /// The rope contacts of a contact type: rope index (side * 3 + rope), width of the
    /// pressed stretch, and the point pressed.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<(int Rope, double Width, Vec3d Point)> Pulls(
        int type, System.Func<int, Vec3d> point)
    {
        // Evaluated when enumeration starts, even for types whose contact comes from another
        // point; types 0 and below match no case and yield nothing.
        var origin = point(1);
        if (type >= 7)
        {
            if (type > 24) yield break;
            // Types 7 to 24 form six groups of three: the row picks the rope, the group picks the
            // point. Type 7 gives row 0 at point 13, and type 24 gives row 2 at the midpoint of
            // points 16 and 19.
            int row = (type - 7) % 3;
            var at = ((type - 7) / 3) switch
            {
                0 => point(13),
                1 => point(9),
                2 => (point(9) + point(13)) * 0.5,
                3 => point(19),
                4 => point(16),
                _ => (point(16) + point(19)) * 0.5,
            };
            yield return (SideOf(at) * 3 + row, 0, at);
            yield break;
        }

        int side;
        switch (type)
        {
            case 1:
                side = SideOf(origin);
                yield return (side * 3 + 2, 0, OnLine(origin with { Y = BottomLift }, side));
                break;
            case 2:
                side = SideOf(origin);
                for (int rope = 0; rope < 3; ++rope)
                    yield return (side * 3 + rope, 4, Outward(origin, side, 3) with { Y = Heights[rope] });
                break;
            case 3:
                side = SideOf(origin);
                yield return (side * 3, 0, Outward(point(4), side, 1.5) with { Y = Heights[0] });
                yield return (side * 3 + 1, 0, Outward(origin, side, 1.5) with { Y = Heights[1] });
                yield return (side * 3 + 2, 0, origin with { Y = Heights[2] });
                break;
            case 4:
                side = SideOf(origin);
                for (int rope = 0; rope < 3; ++rope)
                    yield return (side * 3 + rope, 0, Outward(origin, side, 4) with { Y = Heights[rope] });
                break;
            case 5:
                // Picks a corner quadrant, not a side by angle. Its three ropes get the start
                // points and the three ropes of the next side, (side + 1) & 3, get the end points.
                side = origin.X >= 0 ? (origin.Z <= 0 ? 0 : 1) : (origin.Z >= 0 ? 2 : 3);
                var starts = new[]
                {
                    new Vec3d(29, 0, -35.7), new Vec3d(35.7, 0, 29),
                    new Vec3d(-29, 0, 35.7), new Vec3d(-35.7, 0, -29),
                };
                var ends = new[]
                {
                    new Vec3d(35.7, 0, -29), new Vec3d(29, 0, 35.7),
                    new Vec3d(-35.7, 0, 29), new Vec3d(-29, 0, -35.7),
                };
                for (int rope = 0; rope < 3; ++rope)
                    yield return (side * 3 + rope, 0, starts[side] with { Y = Heights[rope] - 0.7 });
                for (int rope = 0; rope < 3; ++rope)
                    yield return (((side + 1) & 3) * 3 + rope, 0, ends[side] with { Y = Heights[rope] - 0.7 });
                break;
            case 6:
                var mids = new[]
                {
                    new Vec3d(0, 0, -36), new Vec3d(36, 0, 0),
                    new Vec3d(0, 0, 36), new Vec3d(-36, 0, 0),
                };
                for (side = 0; side < 4; ++side)
                    for (int rope = 0; rope < 3; ++rope)
                        yield return (side * 3 + rope, 0, mids[side] with { Y = Heights[rope] - 0.7 });
                break;
        }
    }

    /// <summary>
    /// The twelve ropes' shapes per picture, with each push springing back afterwards;
    /// null when nothing touched a rope.
    /// </summary>
    public static RopeShape[][]? Run(int pictures,
        System.Collections.Generic.IReadOnlyList<RopePlace> places, double spring,
        System.Func<int, System.Collections.Generic.IEnumerable<(int Rope, double Width, Vec3d Point)>> pulls)
    {
        // These arrays outlive each picture. Along and width keep the last contact's values after
        // it ends, while only the offsets spring back.
        var along = new double[12];
        var width = new double[12];
        var offset = new double[12, 2];
        var speed = new double[12, 2];
        var shapes = new RopeShape[System.Math.Max(0, pictures)][];
        bool touched = false;
        for (int f = 0; f < shapes.Length; ++f)
        {
            foreach (var (rope, wide, p) in pulls(f))
            {
                // Contacts for ropes without a place are dropped. When several contacts hit one
                // rope in a picture, the last one wins.
                if (rope < 0 || rope > 11 || rope >= places.Count) continue;
                var place = places[rope];
                double cos = System.Math.Cos(place.Angle * System.Math.PI / 180);
                double sin = System.Math.Sin(place.Angle * System.Math.PI / 180);
                double dx = p.X - place.X;
                double dz = p.Z - place.Z;
                // Rotates the horizontal distance by the rope's angle: along runs the length of
                // the rope and out runs across it, and up is the height above the rope's place.
                along[rope] = dx * cos - dz * sin;
                width[rope] = wide;
                offset[rope, 0] = p.Y - place.Y;
                offset[rope, 1] = dx * sin + dz * cos;
                touched = true;
            }

            // Recorded before the spring step, so the picture of a contact shows the full press.
            var frame = new RopeShape[12];
            for (int r = 0; r < 12; ++r)
                frame[r] = new RopeShape(along[r], width[r], offset[r, 0], offset[r, 1]);
            shapes[f] = frame;

            for (int r = 0; r < 12; ++r)
            {
                for (int k = 0; k < 2; ++k)
                {
                    offset[r, k] += speed[r, k];
                    // With spring 0.8, an offset of 2 at rest keeps 2 and gets speed -0.4. The
                    // next picture gives offset 1.6 and speed -0.64. Once both fall under Settle
                    // they snap to zero.
                    speed[r, k] += (spring - 1) * (speed[r, k] + offset[r, k]);
                    if (System.Math.Abs(speed[r, k]) < Settle && System.Math.Abs(offset[r, k]) < Settle)
                        offset[r, k] = speed[r, k] = 0;
                }
            }
        }
        // Null only when no pulls call yielded a usable rope. Zero or negative pictures give an
        // empty array only if touched, otherwise null.
        return touched ? shapes : null;
    }
}
