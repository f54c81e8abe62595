namespace Alrovio.Core.MoveFormat;

/// <summary>One sound occurrence in a move's animation chain: the frame it fires at, the
/// effect's ID and its parameter words, equal words being equal effects.</summary>
public readonly record struct SoundEvent(int Frame, uint Id, int[] Values)
{
    /// <summary>
    /// Values are compared by content; default record equality would compare array references.
    /// </summary>
    public bool Equals(SoundEvent other) =>
        Frame == other.Frame && Id == other.Id && Values.AsSpan().SequenceEqual(other.Values);
    /// <summary>
    /// Hashing only the length keeps equal contents hashing alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Frame, Id, Values.Length);
}
