namespace VendettaSettings.Services;

/// <summary>A project: its folder, the mods it uses in their order, and its picture.</summary>
public sealed class Project
{
    public required string Name { get; init; }

    public required string Folder { get; init; }

    public required IReadOnlyList<string> Mods { get; init; }

    public string? Picture { get; init; }

    /// <summary>The memory card folder the project's saves are kept in</summary>
    public string SavesPath => Path.Combine(Folder, "saves", "mc0");

    /// <summary>
    /// A project has a save only once its memory card folder holds this game data folder.
    /// </summary>
    public bool HasSave => Directory.Exists(Path.Combine(SavesPath, "BASLUS-20639GAMEDATA"));
}
