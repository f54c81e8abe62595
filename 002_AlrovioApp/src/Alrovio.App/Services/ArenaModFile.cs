using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>A placed arena: the installed copy and folder it sits in, its name, venue and key.</summary>
public sealed record PlacedArena(InstalledCopy Copy, string Folder, string Name, int Venue, string Key);

/// <summary>
/// Owns a scratch folder, deleted with everything in it on dispose.
/// </summary>
public sealed class ArenaModFiles : IDisposable
{
  public required JsonObject ModJson { get; init; }
  public required List<(string Source, string Entry)> Files { get; init; }
  public required string Scratch { get; init; }

  public void Dispose()
  {
    // Deletion errors are swallowed, so disposing never throws.
    try { if (Directory.Exists(Scratch)) Directory.Delete(Scratch, true); } catch { }
  }
}
