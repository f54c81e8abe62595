namespace Alrovio.Core.Model;

/// <summary>A model put in a pose and a place: per vertex its position, normal (3 floats each) and
/// texture coordinates (2), its triangles with the opaque ones first, and what it is painted with.</summary>
public sealed record PosedModel
{
    public required float[] Positions { get; init; }
    public required float[] Normals { get; init; }
    public required float[] Uvs { get; init; }
    public required int[] Triangles { get; init; }
    /// <summary>Where the translucent triangles start in <see cref="Triangles"/>.</summary>
    public int FirstTranslucent { get; init; }
    public SkinTexture? Texture { get; init; }
    /// <summary>The light on each vertex, red, green and blue, 1 being full (the game's 128); null unlit.</summary>
    public float[]? Light { get; init; }

    public PosedModel WithLight(float[] light) => this with { Light = light };
}
