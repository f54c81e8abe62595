namespace Alrovio.Core.Pose;

/// <summary>
/// One bone of the body template: a flag mask (bit 0 rotation, bit 1 position, bit 2 skip,
/// which keys neither; a zero mask keys nothing), the rest rotation and the rest position.
/// </summary>
public readonly record struct TemplateBone(int Flags, Quat RestRotation, Vec3d RestPosition)
{
    public const int Rot = 1, Pos = 2, Skip = 4;

    /// <summary>
    /// Skip outranks the other bits: flags 5 keys nothing even though the rotation bit is set.
    /// </summary>
    public bool Keyed => Flags != 0 && (Flags & Skip) == 0;
    public bool HasRot => Keyed && (Flags & Rot) != 0;
    public bool HasPos => Keyed && (Flags & Pos) != 0;
}
