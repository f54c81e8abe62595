using Avalonia.Media.Imaging;

namespace Alrovio.App.Services;

/// <summary>One wrestler slot of a project: one of the game's (Key its short name) or a new one ("new:N"), and the
/// attires placed in it.</summary>
public sealed class Slot
{
    public required string Key { get; init; }
    public string Short { get; init; } = "";
    /// <summary>How many attires the game's wrestler has.</summary>
    public int Count { get; init; }
    public int Number { get; init; }
    /// <summary>The game's own wrestler, as the game has him.</summary>
    public bool IsOwn { get; init; }
    public List<SlotPlace> Places { get; init; } = [];
    public bool IsNew => Key.StartsWith("new", StringComparison.Ordinal);

    /// <summary>Whether a search finds it: by its name, or by the wrestlers placed in it.</summary>
    public bool Matches(string find)
    {
        find = find.Trim();
        return find.Length == 0 || Short.Contains(find, StringComparison.OrdinalIgnoreCase)
            || Places.Any(p => p.Wrestler.Contains(find, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>One stage of a project: a venue of the game's or the recomp's, or a new one, and the arena placed on it.</summary>
public sealed class Stage
{
    private bool _isNew;
    public required string Key { get; init; }
    public string Name { get; init; } = "";
    public int Number { get; init; }
    public int Venue { get; init; }
    public StagePlace? Arena { get; set; }
    public bool IsNew { get => _isNew || Key.StartsWith("new:", StringComparison.Ordinal); init => _isNew = value; }
}

/// <summary>An update waiting for one of a project's installed copies: the files it brings (null when unknown) and
/// what puts it in, which answers with a problem or null.</summary>
public sealed class UpdatePlan(InstalledCopy copy, List<string>? paths, Func<Task<string?>> run)
{
    public InstalledCopy Copy { get; } = copy;
    public List<string>? Paths { get; } = paths;
    public Task<string?> Run() => run();
}

/// <summary>The kinds of a project's own artwork folders.</summary>
public static class ProjectSlots
{
    /// <summary>The project's own arena places, made here for its new stages.</summary>
    public const string Arenas = "arenas";
}

/// <summary>A stage's pictures as a project has them.</summary>
public static class Pictures
{
    private static string FileName(PictureKind kind) => kind switch
    {
        PictureKind.StageThumbnail => "thumbnail.png",
        PictureKind.StageName => "name.png",
        _ => "picture.png",
    };

    private static Bitmap? Open(string? file)
    {
        try { return file is not null && File.Exists(file) ? new Bitmap(file) : null; }
        catch { return null; }
    }

    /// <summary>One of an installed arena's pictures, or null when it has none of the kind.</summary>
    public static Bitmap? DecodeArenaPicture(InstalledCopy copy, string arena, PictureKind kind)
        => Open(Path.Combine(copy.Folder, arena.Replace('/', Path.DirectorySeparatorChar), FileName(kind)));

    /// <summary>A standard arena's picture: the big one or its thumbnail.</summary>
    public static Bitmap? DecodeStandardArena(string name, bool big, bool recomp)
        => Open(StandardArenas.PictureFile(name, big ? PictureKind.StagePicture : PictureKind.StageThumbnail));
}

/// <summary>The arena places a project makes for itself, in its own artwork folder.</summary>
public static class ModPreview
{
    /// <summary>A new stage's arena place: the picked library arena's files (or, with none picked, the original
    /// venue's), under name in the project's arenas folder. The id of the mod that folder is.</summary>
    public static string NewStagePlace(string artworkFolder, string name, string picked, int originalVenue, string label)
    {
        var dir = Path.Combine(artworkFolder, name);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        if (picked.Length > 0)
            WorkLibrary.CopyDir(picked, dir);
        else
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "arena.json"), new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = label, ["model"] = new System.Text.Json.Nodes.JsonObject { ["game"] = GameArenas.Name(originalVenue) },
            }.ToJsonString() + "\n");
        }
        return ProjectSlots.Arenas;
    }

    /// <summary>The mod a library arena's place is in: the arena's own once it's built, the project's own until then.</summary>
    public static string StagePlace(bool fine, string bundledId) => fine ? bundledId : ProjectSlots.Arenas;
}
