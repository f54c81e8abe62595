/*
 * Init-only types: one holds a mod's metadata, content lists and content flags, and ImportPackage
 * pairs such a mod with two strings, Zip and Staged, an optional second mod and a list of changed
 * entries.
 */
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

public sealed class DownloadedMod
{
    public required string Folder { get; init; }
    public required string Name { get; init; }
    public required string Id { get; init; }
    public required string Version { get; init; }
    public required string Author { get; init; }
    public required IReadOnlyList<string> Wrestlers { get; init; }
    public required IReadOnlyList<string> Moves { get; init; }
    public IReadOnlyDictionary<string, string> Places { get; init; }
        = new Dictionary<string, string>();
    public IReadOnlyList<string> Arenas { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> ArenaPlaces { get; init; }
        = new Dictionary<string, string>();

    public bool HasMenus { get; init; }
    public bool HasVideos { get; init; }
    public bool HasMusic { get; init; }
    public bool HasSong { get; init; }

    /// <summary>
    /// Trim drops the joining space when Version is empty, so Name "Pack" with Version "" gives
    /// "Pack".
    /// </summary>
    public string Title => (Name + " " + Version).Trim();

    /// <summary>
    /// Writes only the four identity fields into the JSON object; the content lists, place maps and
    /// flags are left out.
    /// </summary>
    public JsonObject FromJson() => new()
    {
        ["name"] = Name,
        ["id"] = Id,
        ["version"] = Version,
        ["author"] = Author,
    };
}

public sealed class ImportPackage
{
    public required string Zip { get; init; }
    public required string Staged { get; init; }
    public required DownloadedMod Mod { get; init; }
    /// <summary>
    /// This is the only member that is neither required nor defaulted, so it stays null unless the
    /// initializer sets it.
    /// </summary>
    public DownloadedMod? Existing { get; init; }
    public required IReadOnlyList<string> Changed { get; init; }
}
