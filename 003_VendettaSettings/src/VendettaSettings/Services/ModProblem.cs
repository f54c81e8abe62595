namespace VendettaSettings.Services;

public sealed class ModProblem
{
    public required ProblemKind Kind { get; init; }
    public required string Text { get; init; }
    /// <summary>The mod that needs something.</summary>
    public required string Mod { get; init; }
    /// <summary>What it needs; empty when there is nothing to name.</summary>
    public string Other { get; init; } = "";
}
