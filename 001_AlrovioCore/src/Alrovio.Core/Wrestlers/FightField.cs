namespace Alrovio.Core.Wrestlers;

/// <summary>One value of the fight record: its JSON group and key, its width in bits, the
/// step its value is counted in, and its place in the key's list (-1 where the key holds one value).</summary>
public sealed record FightField(string Group, string Key, int Width = 4, int Step = 1, int Index = -1)
{
    /// <summary>The largest value the field holds.</summary>
    public long Max => ((1L << Width) - 1) * Step;
}
