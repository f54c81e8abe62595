namespace Alrovio.Core.MoveFormat;

using System.Buffers.Binary;

/// <summary>One playable attire of a wrestler; its display name adds the attire number when the
/// wrestler has more than one.</summary>
public sealed record GameAttire(
    int Row, string Name, int Attire, int Of, int Render, int Icon, int Logo,
    int ModelChunk)
{
    /// <summary>
    /// Of is the wrestler's attire count: attire 2 of 3 shows "Name · Attire 2".
    /// </summary>
    public override string ToString() =>
        Of == 1 ? Name : $"{Name} · Attire {Attire}";
}
