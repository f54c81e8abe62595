namespace Alrovio.Core.Pose;

/// <summary>The game's 42 bones by their humanoid names, as <see cref="BodyParts"/> and
/// <see cref="EditPose.KeepFeet"/> number them.</summary>
public static class Human
{
    public const int Hips = 1, Neck = 6, Head = 7;
    public const int LeftShoulder = 10, LeftUpperArm = 11, LeftLowerArm = 12, LeftHand = 13, LeftMiddle3 = 14;
    public const int RightShoulder = 16, RightUpperArm = 17, RightLowerArm = 18, RightHand = 19, RightMiddle3 = 20;
    public const int LeftUpperLeg = 25, LeftLowerLeg = 26, LeftFoot = 29, LeftToes = 30;
    public const int RightUpperLeg = 35, RightLowerLeg = 36, RightFoot = 39, RightToes = 40;

    /// <summary>The bone the fill leaves alone: 41, the one that carries the facing and does not
    /// animate (<see cref="ClipWriter.Facing"/>), so a fill never rewrites the facing track.</summary>
    public const int Chest = ClipWriter.Facing;
}
