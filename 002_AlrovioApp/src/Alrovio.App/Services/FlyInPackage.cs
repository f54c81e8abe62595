using System.Collections.Frozen;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;
namespace Alrovio.App.Services;

//@ A fly-in as kept in its own folder: its name, where it came from and its camera.
public sealed class FlyInItem
{
    public string FolderName => Path.GetFileName(Folder);
    public required string Folder { get; init; }
    public required string Name { get; init; }

    //@ The camera file read as a path, or why it could not be.
    public FlyInPath? Camera { get; init; }
    public string CameraProblem { get; init; } = "";
    public required string Source { get; init; }
    public required DateTime Saved { get; init; }
    public string From { get; init; }
    public string FromId { get; init; }
    public string Author { get; init; }
    public string StartedFrom { get; init; } = "";
    /// <summary>
    /// "Anna" → "Anna's"; nothing given → "Empty".
    /// </summary>
    public string StartedFromText => StartedFrom.Length > 0 ? StartedFrom + "'s" : "Empty";
}
