/*
 * Plain data holders for one piece of a model: vertices with position, normal and UV, bone
 * weights, triangle indices and optional rig, bone, gear and texture data. Every property is fixed
 * at construction except Texture, which has a setter and can be assigned after the piece is built.
 */
using System.Numerics;
using Alrovio.Core.Pose;

namespace Alrovio.Core.Model;

public readonly record struct ModelVertex(float X, float Y, float Z, float Nx, float Ny, float Nz, float U, float V);

public sealed class ModelPiece
{
    public required int Slot { get; init; }
    public required ModelVertex[] Vertices { get; init; }

    /// <summary>
    /// Jagged: each inner array holds its own list of Bone and Weight pairs.
    /// </summary>
    public required (int Bone, float Weight)[][] Skin { get; init; }

    public required int[] Triangles { get; init; }
    public bool Translucent { get; init; }

    public ModelRig? Rig { get; init; }

    public Skeleton? OwnBones { get; init; }
    public Matrix4x4[]? OwnInverseBind { get; init; }

    public string? GearName { get; init; }

    public string? GearPicture { get; init; }
    public (int Mdlx, int Offset)[]? GearSources { get; init; }
    public Matrix4x4[]? GearSteps { get; init; }

    public SkinTexture? Texture { get; set; }
}

public sealed class ModelRig
{
    /// <summary>
    /// Skeleton, InverseBind, Mount and Shift are required; the eye, lip and pose data may be
    /// absent.
    /// </summary>
    public required Skeleton Skeleton { get; init; }
    public required Matrix4x4[] InverseBind { get; init; }

    public Clip? Poses { get; init; }
    public required int Mount { get; init; }
    public required int Shift { get; init; }
    public Skeleton? EyeSkeleton { get; init; }
    public Skeleton? LipSkeleton { get; init; }
    public Clip? LipPoses { get; init; }
}
