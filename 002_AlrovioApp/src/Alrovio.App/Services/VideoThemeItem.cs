/*
 * Holds one saved set of changed entries with its folder, name, source and save time; the folder's
 * last part and the entry count are worked out on each read.
 */
namespace Alrovio.App.Services;

public sealed class VideoThemeItem
{
    public required string Folder { get; init; }
    /// <summary>
    /// Only the last part of the path is kept, so a folder given with a trailing separator yields
    /// an empty name.
    /// </summary>
    public string FolderName => Path.GetFileName(Folder);
    public required string Name { get; init; }
    public required string Source { get; init; }
    public required DateTime Saved { get; init; }
    public string? From { get; init; }
    public string? Author { get; init; }
    public required IReadOnlyDictionary<string, string> Entries { get; init; }
    public int Changed => Entries.Count;
    public string StartedFrom { get; init; } = "";
    public string Problem { get; init; } = "";
}
