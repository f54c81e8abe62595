/*
 * Describes the drawn body's bones in one static table and answers three questions about a bone:
 * which entry it has, which three-bone chain moves when its hand or foot is dragged, and which
 * axes it can be turned about, in what order and under what labels. Only the lookup reads the
 * table.
 */
using System.Collections.Generic;
using System.Linq;
namespace Alrovio.Core.Pose;
/// <summary>A bone of the drawn body, the bone it points to, and what it is called.</summary>
public readonly record struct BodyPart(int Bone, int To, string Name);

public static class BodyParts
{
    /// <summary>
    /// Bones without an entry here, such as 2, 9 or 23, get nothing from Of.
    /// </summary>
    public static readonly IReadOnlyList<BodyPart> All = new[]
    {
        new BodyPart(1, 3, "hips"),
        new BodyPart(3, 4, "lower back"),
        new BodyPart(4, 5, "middle of the back"),
        new BodyPart(5, 6, "upper back"),
        new BodyPart(6, 7, "neck"),
        new BodyPart(7, 8, "head"),

        new BodyPart(10, 11, "left collarbone"),
        new BodyPart(11, 12, "left upper arm"),
        new BodyPart(12, 13, "left forearm"),
        new BodyPart(13, 14, "left hand"),

        new BodyPart(16, 17, "right collarbone"),
        new BodyPart(17, 18, "right upper arm"),
        new BodyPart(18, 19, "right forearm"),
        new BodyPart(19, 20, "right hand"),

        new BodyPart(22, 24, "left side of the pelvis"),
        new BodyPart(25, 26, "left thigh"),
        new BodyPart(26, 29, "left shin"),
        new BodyPart(29, 30, "left foot"),

        new BodyPart(32, 34, "right side of the pelvis"),
        new BodyPart(35, 36, "right thigh"),
        new BodyPart(36, 39, "right shin"),
        new BodyPart(39, 40, "right foot"),
    };

    /// <summary>
    /// FirstOrDefault on this struct yields a default whose Name is null, so a miss becomes null.
    /// For example, Of(2) returns null.
    /// </summary>
    public static BodyPart? Of(int bone) =>
        All.FirstOrDefault(p => p.Bone == bone) is { Name: not null } found ? found : null;

    /// <summary>The three bones that move together when their hand or foot is dragged.</summary>
    public static (int A, int B, int C)? Limb(int bone) => bone switch
    {
        13 => (11, 12, 13),
        19 => (17, 18, 19),
        29 => (25, 26, 29),
        39 => (35, 36, 39),
        _ => null,
    };

    public const int Hips = 1;

    /// <summary>
    /// Each pair is an axis index and its label. The upper arms, hands and pelvis sides bend about
    /// axis 2, the hips lean about axis 0, and every other bone bends about axis 1.
    /// </summary>
    public static IReadOnlyList<(int Axis, string Name)> Turns(int bone) => bone switch
    {
        Hips => new[] { (0, "Lean"), (2, "Lean sideways"), (1, "Turn") },
        11 or 13 or 17 or 19 or 22 or 32 => new[]
            { (2, "Bend"), (1, "Bend sideways"), (0, "Twist") },
        _ => new[] { (1, "Bend"), (2, "Bend sideways"), (0, "Twist") },
    };

}
