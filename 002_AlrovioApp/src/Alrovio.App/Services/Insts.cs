namespace Alrovio.App.Services;

/// <summary>A wrestler in an installed mod: its folder, its name, whom it replaces, and its attires.</summary>
public sealed record PlacedWrestler(InstalledCopy Copy, string Folder, string Name, string Replaces, IReadOnlyList<int> Attires);
