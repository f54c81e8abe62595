namespace Alrovio.Core.Model;

/// <summary>
/// Pure build output of <c>ArenaChunkMesher</c>: one blend-uniform, texture-single part's raw quads
/// (<c>SPEC-D51</c>). Carries no Unity object — <see cref="Slot"/> is an opaque number that the adapter's
/// material dictionary resolves (-1 ⇒ the Unity built-in default solid). <see cref="Blend"/> is the ONLY
/// caller/model contract: <see cref="ArenaBlend.Alpha"/> ⇒ premultiplied alpha surface,
/// <see cref="ArenaBlend.Cutout"/> ⇒ alpha cutout.
///
/// Colors are RGBA float4-per-vertex in 0..1; Triangles are int32 vertex indices.
/// </summary>
public sealed class ArenaPart
{
    /// <summary>Texture for this part.</summary>
    public SkinTexture? Texture { get; init; }

    /// <summary>
    /// Material slot resolved by the caller's material dictionary;
    /// -1 ⇒ the Unity built-in default solid.
    /// </summary>
    public int Slot { get; init; } = -1;

    /// <summary>
    /// Required with init, so every initializer must set all four arrays; the properties cannot be
    /// reassigned afterwards, but the arrays stay mutable and are shared by reference with the code
    /// that supplied them.
    /// </summary>
    public required float[] Positions { get; init; }
    public required float[] Uvs { get; init; }
    /// <summary>
    /// Four floats per vertex, so the length is four times the vertex count; one quad's 4 vertices
    /// take 16 floats.
    /// </summary>
    public required float[] Colors { get; init; }
    public required int[] Triangles { get; init; }

    /// <summary>The part's draw <see cref="ArenaBlend"/> — the sole material contract (Alpha ⇒ surface, Cutout ⇒ cutout).</summary>
    public required ArenaBlend Blend { get; init; }
}
