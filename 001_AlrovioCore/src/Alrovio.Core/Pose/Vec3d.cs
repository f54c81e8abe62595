namespace Alrovio.Core.Pose;

/// <summary>A point or a direction, in game units (a position key over 128).</summary>
public record struct Vec3d(double X, double Y, double Z)
{
    public readonly double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public static Vec3d operator +(Vec3d a, Vec3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3d operator -(Vec3d a, Vec3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3d operator *(Vec3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);

    public static double Distance(Vec3d a, Vec3d b) => (a - b).Length;
}
