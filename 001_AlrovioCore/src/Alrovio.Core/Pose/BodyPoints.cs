namespace Alrovio.Core.Pose;

/// <summary>Where each of the move format's body points (<see cref="MoveFormat.Spec.BodyPoints"/>) is
/// on a posed body.</summary>
public static class BodyPoints
{
    // pelvis, hips, belly, chest, neck, head; left collarbone, shoulder, elbow, fist; the same on
    // the right; left hip, knee, ankle; the same on the right. Both arms, both legs and the whole
    // body are taken apart below.
    static readonly int[] Bones = [1, 3, 4, 5, 6, 7, 10, 11, 12, 13, 16, 17, 18, 19, 25, 26, 29, 35, 36, 39];

    /// <summary>The point in the body's own frame.</summary>
    public static Vec3d Of(Posed posed, int point) => point switch
    {
        20 => Mid(posed, Human.LeftHand, Human.RightHand),
        21 => Mid(posed, Human.LeftFoot, Human.RightFoot),
        >= 0 and < 20 => posed.Point(Bones[point]),
        _ => posed.Point(Human.Hips),
    };

    static Vec3d Mid(Posed posed, int a, int b) => (posed.Point(a) + posed.Point(b)) * 0.5;
}
