namespace Alrovio.Core.Pose;

/// <summary>A camera: where the eye is, where it aims, its field of view and
/// its roll.</summary>
public readonly record struct CameraShot(
    Vec3d Eye, Vec3d Aim, double Fov = 30, double Roll = 0);

/// <summary>A followed point and the anchor it is followed around.</summary>
public readonly record struct Followed(
    Vec3d Point, Vec3d Anchor, bool InRing = true);
