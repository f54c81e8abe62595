namespace Alrovio.Core.Pose;

/// <summary>Where a wrestler stands: the anchor the clip's own frame is laid at, and the way it
/// faces, in degrees about the vertical.</summary>
public record struct Start(Vec3d Anchor, double Facing)
{
    /// <summary>A point of the clip's own frame, in the world (the inverse of <c>Filler.ToOwn</c>).</summary>
    public readonly Vec3d ToWorld(Vec3d p)
    {
        double t = Facing * Math.PI / 180, c = Math.Cos(t), s = Math.Sin(t);
        return Anchor + new Vec3d(p.X * c + p.Z * s, p.Y, -p.X * s + p.Z * c);
    }
}
