namespace Alrovio.App.Services;

/// <summary>A recording in a bank, by its reference, or a flex one picked by selector and take.</summary>
public sealed record ArenaRecording(string Bank, int Ref, int Selector = -1, int Take = -1)
{
    /// <summary>
    /// Flex recordings always use bank "FLEX" and reference 0.
    /// </summary>
    public static ArenaRecording Flex(int selector, int take) => new("FLEX", 0, selector, take);

    /// <summary>
    /// Only Selector decides this; Take isn't looked at.
    /// </summary>
    public bool IsFlex => Selector >= 0;
}
