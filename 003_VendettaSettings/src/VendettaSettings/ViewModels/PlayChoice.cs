using Avalonia.Media.Imaging;

namespace VendettaSettings.ViewModels;

/// <summary>
/// What a launch represents, for display on Play.
/// </summary>
public sealed class PlayChoice
{
    /// <summary>The game played on its own, rather than a mod.</summary>
    public bool IsOriginal => Key.Length == 0;
    /// <summary>A mod's picture, when it has one.</summary>
    public Bitmap? Picture { get; init; }
    public bool HasPicture => Picture is not null;
    /// <summary>
    /// Only mods show the placeholder; the original game never does.
    /// </summary>
    public bool ShowNoPicture => Picture is null && !IsOriginal;
    /// <summary>
    /// An empty key means the game played on its own.
    /// </summary>
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required string Line { get; init; }
    public required IReadOnlyList<string> Mods { get; init; }
    public required string SaveLine { get; init; }
    public required string SavesPath { get; init; }
    public required string Folder { get; init; }
    public IReadOnlyList<string> Problems { get; init; } = [];

    public bool HasProblems => Problems.Count > 0;
    /// <summary>
    /// Starts with a separator so it can be appended to another line; 3 gives " · 3 problems".
    /// </summary>
    public string ProblemsText => Problems.Count switch
    {
        0 => "",
        1 => " · 1 problem",
        var n => $" · {n} problems"
    };
}
