namespace Alrovio.Core.Pose;

/// <summary>A rotation as the files store it, x y z w.</summary>
public readonly record struct Quat(double X, double Y, double Z, double W)
{
    /// <summary>The rotation a key's three angles (radians, the key over 4096) play: the exact
    /// inverse of <see cref="GameAngles.Principal"/>, which reads (x, y, z, -w) as Z·Y·X.</summary>
    public static Quat FromEuler(double x, double y, double z)
    {
        double cx = Math.Cos(x / 2), sx = Math.Sin(x / 2);
        double cy = Math.Cos(y / 2), sy = Math.Sin(y / 2);
        double cz = Math.Cos(z / 2), sz = Math.Sin(z / 2);
        double d = cx * cy * cz + sx * sy * sz;
        double a = sx * cy * cz - cx * sy * sz;
        double b = cx * sy * cz + sx * cy * sz;
        double c = cx * cy * sz - sx * sy * cz;
        return new Quat(a, b, c, -d);
    }

    /// <summary>The short way between two rotations; <paramref name="w"/> is the weight of
    /// <paramref name="a"/> (1 gives <paramref name="a"/>, 0 gives <paramref name="b"/>).</summary>
    public static Quat Slerp(Quat a, Quat b, double w)
    {
        double dot = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        double sign = 1;
        if (dot < 0) { dot = -dot; sign = -1; }
        double t = 1 - w, ka, kb;
        if (dot > 0.9999995) { ka = 1 - t; kb = t; }
        else
        {
            double th = Math.Acos(Math.Min(dot, 1)), s = Math.Sin(th);
            ka = Math.Sin((1 - t) * th) / s;
            kb = Math.Sin(t * th) / s;
        }
        kb *= sign;
        double x = ka * a.X + kb * b.X, y = ka * a.Y + kb * b.Y,
               z = ka * a.Z + kb * b.Z, v = ka * a.W + kb * b.W;
        double n = Math.Sqrt(x * x + y * y + z * z + v * v);
        return n < 1e-12 ? a : new Quat(x / n, y / n, z / n, v / n);
    }
}
