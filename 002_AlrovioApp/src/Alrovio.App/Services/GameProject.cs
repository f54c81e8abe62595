namespace Alrovio.App.Services;

/// <summary>
/// A project: a name, a folder with its mods, and the mods that are on. The name is
/// fixed when the project is made.
/// </summary>
public sealed class GameProject
{
    public required string Name { get; init; }
    public required string Folder { get; init; }
    public required IReadOnlyList<string> On { get; init; }

    /// <summary>
    /// Derived from Folder, so a project in "C:/Games/P1" keeps its mods in "C:/Games/P1/mods".
    /// </summary>
    public string ModsFolder => Path.Combine(Folder, "mods");
}
