namespace Alrovio.App.Services;

/// <summary>
/// The test-match setup as one value instead of loose fields.
/// </summary>
public sealed record TestMatchSetup(
    bool CpuThrows, TestSlot Slot, int Attacker, int Receiver, bool OpponentFightsBack, int Stage, bool Again, bool SkipMovies);

/// <summary>A monster slot, named from the game's own table.</summary>
public sealed record TestSlot(int Slot, string Name)
{
    /// <summary>The name followed by the slot in parentheses -- the part shown beside a field.</summary>
    public string Label => $"{Name} (slot {Slot})";
}

/// <summary>A stage the match starts on. The name is what the battle screen shows.</summary>
public sealed record StageChoice(int Stage, string Name)
{
    /// <inheritdoc/>
    public override string ToString() => Name;
}
