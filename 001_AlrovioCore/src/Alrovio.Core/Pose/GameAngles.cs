using System;

namespace Alrovio.Core.Pose;

public static class GameAngles
{
    /// <summary>The rotation as its three axis angles in radians, X, Y and Z.
    /// When Y is at a quarter turn, X is taken as 0 and Z carries the rest.</summary>
    public static (double X, double Y, double Z) Principal(Quat q)
    {
        double a = q.X, b = q.Y, c = q.Z, d = -q.W;   // xyzw, normalised
        double n = Math.Sqrt(a * a + b * b + c * c + d * d);
        a /= n; b /= n; c /= n; d /= n;

        double d1 = 2 * (d * b - c * a);
        double r = Math.Sqrt(Sq(1 - 2 * (a * a + b * b)) + Sq(2 * (d * a + b * c)));
        // An r near zero means Y is at a quarter turn, where X and Z can't be told apart. X is
        // then 0 and Z holds both.
        if (r < 1e-9)
            return (0, Math.Atan2(d1, r), Math.Atan2(-2 * (a * b - d * c), 1 - 2 * (a * a + c * c)));
        return (Math.Atan2(2 * (d * a + b * c), 1 - 2 * (a * a + b * b)),
                Math.Atan2(d1, r),
                Math.Atan2(2 * (d * c + a * b), 1 - 2 * (b * b + c * c)));
    }

    /// <summary>The angles that play this rotation, written as one key. Of
    /// the principal decomposition and its alternative, the one closer to
    /// <paramref name="near"/> is returned (closer to zero when there is no
    /// such key), so a held pose keeps its own phase.</summary>
    public static Key ToKey(int frame, Quat q, Key? near)
    {
        (double X, double Y, double Z) p = Principal(q), alt =
            (Wrap(p.X + Math.PI), Wrap(Math.PI - p.Y), Wrap(p.Z + Math.PI));
        (double X, double Y, double Z) n = near is Key k
            ? (k.X / 4096.0, k.Y / 4096.0, k.Z / 4096.0) : default;
        (double X, double Y, double Z) g = Dist(alt, n) < Dist(p, n) ? alt : p;
        // A word is 1/4096 radian, so 0.5 gives 2048. All three angles lie within ±π, about
        // ±12868, so the clamp is not reached.
        return new Key(frame, S16(g.X), S16(g.Y), S16(g.Z));
    }

    /// <summary>The angle between two rotations, in degrees; 0 when they are
    /// the same rotation.</summary>
    // A quaternion and its negation are one rotation, so the angle between
    // them is 2 acos |a.b|, not the acos of the product.
    public static double Between(Quat a, Quat b)
    {
        var ca = Math.Abs(a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W)
               / Math.Sqrt((a.X * a.X + a.Y * a.Y + a.Z * a.Z + a.W * a.W)
                         * (b.X * b.X + b.Y * b.Y + b.Z * b.Z + b.W * b.W));
        // Min keeps rounding just above 1 from making Acos return NaN.
        return 2 * Math.Acos(Math.Min(1, ca)) * 180 / Math.PI;
    }

    private static double Sq(double v) => v * v;
    private static short S16(double a)
        => (short)Math.Clamp(Math.Round(a * 4096.0), -32768, 32767);

    private static double Wrap(double a)
    {
        // The % result keeps a's sign, inside ±2π. The steps below fold it into (-π, π].
        a %= 2 * Math.PI;
        if (a <= -Math.PI) a += 2 * Math.PI;
        else if (a > Math.PI) a -= 2 * Math.PI;
        return a;
    }

    /// <summary>
    /// Squared distance over wrapped differences, so angles on either side of ±π count as close.
    /// </summary>
    private static double Dist((double X, double Y, double Z) a, (double X, double Y, double Z) b)
        => Sq(Wrap(a.X - b.X)) + Sq(Wrap(a.Y - b.Y)) + Sq(Wrap(a.Z - b.Z));
}
