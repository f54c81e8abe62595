using Alrovio.Core.Pose;

namespace Alrovio.App.Views;

/// <summary>The projection-time camera: where the eye sits, where it
/// faces, and the pixel focal length / principal point.</summary>
public readonly record struct ViewCamera(
    Vec3d Eye,
    Vec3d Forward,
    Vec3d Right,
    Vec3d Up,
    double Focal,
    double CentreX,
    double CentreY);
