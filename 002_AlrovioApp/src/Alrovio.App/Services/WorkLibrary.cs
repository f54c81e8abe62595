namespace Alrovio.App.Services;

/// A saved work in the tool: its folder, name, kind and source, what it was made from, who
/// made it, when it was saved, and its animations.
public sealed class WorkItem
{
    public required string Folder { get; init; }
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required string Source { get; init; }
    public string? From { get; init; }
    public string? FromId { get; init; }
    public string? Author { get; init; }
    public required DateTime Saved { get; init; }
    public required IReadOnlyList<(string Name, int Version)> Animations { get; init; }
    public string MoveFolder => Path.Combine(Folder, "move");
    public string FolderName => Path.GetFileName(Folder);
}
