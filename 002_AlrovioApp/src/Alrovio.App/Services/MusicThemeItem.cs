/*
 * Holds one saved soundtrack theme for listing; every property is fixed at creation through init,
 * and Changed is derived from Entries.
 */
namespace Alrovio.App.Services;

/// <summary>A saved soundtrack theme, as the library lists it.</summary>
public sealed class MusicThemeItem
{
    public required string Folder { get; init; }
    public required string Name { get; init; }
    public required string Source { get; init; }
    public required DateTime Saved { get; init; }
    public string? From { get; init; }
    public string? Author { get; init; }
    public string Problem { get; init; } = "";
    public string StartedFrom { get; init; } = "";

    public string Fight { get; init; } = "random";

    public bool SongBox { get; init; } = true;

    public required IReadOnlyDictionary<string, string> Entries { get; init; }
    /// <summary>
    /// Counts the keys in Entries, so a key can add only one.
    /// </summary>
    public int Changed => Entries.Count;
}
