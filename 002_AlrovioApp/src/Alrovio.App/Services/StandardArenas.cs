using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>The arenas a game install itself came with, kept in its standard/arenas folder.</summary>
public static class StandardArenas
{
    public const string Prefix = "standard:";

    /// <summary>The install's folder (the one holding the .exe), set by whatever knows where it is; the arena's folder is standard/arenas inside it.</summary>
    public static string? GameDir { get; set; }

    /// <summary>
    /// Null until GameDir is set, and then Names is empty and Folder gives null.
    /// </summary>
    private static string? Root => GameDir is null ? null : Path.Combine(GameDir, "standard", "arenas");

    /// <summary>The arena names on disk: folders that have a model.</summary>
    public static List<string> Names()
    {
        var names = new List<string>();
        try
        {
            var root = Root;
            if (root is not null && Directory.Exists(root))
            {
                foreach (var dir in Directory.GetDirectories(root))
                {
                    if (File.Exists(Path.Combine(dir, "model.arena")))
                        names.Add(Path.GetFileName(dir));
                }
            }
        }
        catch { }
        // Ordinal order fixes Place numbers, so changing the sort changes every standard arena's
        // place.
        names.Sort(StringComparer.Ordinal);
        return names;
    }

    /// <summary>The arena's folder, matching on the name case-blind and without its leading "The".</summary>
    public static string? Folder(string name)
    {
        if (string.IsNullOrEmpty(name) || Root is not { } root) return null;
        // Both sides are made plain, so "The Dome" and "dome" match; if two folders fold to the
        // same name, the first in sorted order wins.
        var hit = Names().FirstOrDefault(n => Plain(n) == Plain(name));
        return hit is null ? null : Path.Combine(root, hit);
    }

    public static string Plain(string name)
    {
        var n = name.Trim().ToUpperInvariant();
        // Example: " the Pit " becomes "PIT".
        return n.StartsWith("THE ") ? n[4..] : n;
    }

    /// <summary>A standard arena's list and settings key, which never matches a mod's.</summary>
    public static string Key(string name) => Prefix + name;

    /// <summary>The arena a key points at, or null for any other key.</summary>
    public static string? NameOf(string key) => key is not null && key.StartsWith(Prefix, StringComparison.Ordinal) ? Folder(key[Prefix.Length..]) is { } f ? Path.GetFileName(f) : null : null;
    /// <summary>
    /// Checks only the prefix; NameOf also needs the arena's folder on disk.
    /// </summary>
    public static bool IsKey(string key) => key is not null && key.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>The name on disk of the standard arena with this name, or null when there is none.</summary>
    public static string? Named(string name)
        => Folder(name) is { } folder ? Path.GetFileName(folder) : null;

    /// <summary>An arena's own model, as an item of the arena list.</summary>
    public static ArenaModelItem? Model(string name)
    {
        var folder = Folder(name);
        if (folder is null || !File.Exists(Path.Combine(folder, "model.arena"))) return null;
        return new ArenaModelItem { Folder = folder, File = Path.Combine(folder, "model.arena"), Key = Key(Path.GetFileName(folder)), Standard = true };
    }

    /// <summary>An arena's own picture of a given kind, from the files kept beside model.arena in its folder.</summary>
    public static string? PictureFile(string name, PictureKind kind)
    {
        var folder = Folder(name);
        var file = folder is null ? null : Path.Combine(folder, kind switch { PictureKind.StagePicture => "picture.png", PictureKind.StageThumbnail => "thumbnail.png", _ => "name.png" });
        return file is not null && File.Exists(file) ? file : null;
    }

    public static int Sides(string name)
    {
        try
        {
            var folder = Folder(name);
            // Four sides when the arena can't be found or anything fails.
            if (folder is null) return 4;

            // The arena's own settings name its ring, which wins over reading the model.
            var settings = Path.Combine(folder, "arena.json");
            if (File.Exists(settings))
            {
                var known = JsonNode.Parse(File.ReadAllText(settings))?["ring"]?["sides"] as JsonValue;
                // Only an integer ring.sides counts; anything else falls back to reading the
                // model.
                if (known is not null && known.TryGetValue(out int n)) return n;
            }

            return Alrovio.Core.Model.ArenaRing.SidesOf(File.ReadAllBytes(Path.Combine(folder, "model.arena")));
        }
        catch { return 4; }
    }

    /// <summary>The fight screen's place for a standard arena: 100 plus its place among the sorted names, or -1 when there is none.</summary>
    public static int Place(string name)
    {
        var named = Named(name);
        // 100 plus the index in sorted order: the second name gives 101. Places shift when an
        // arena folder is added or removed.
        return named is null ? -1 : 100 + Names().IndexOf(named);
    }

    /// <summary>
    /// The reverse of Place; anything below 100 or past the end of the list gives null.
    /// </summary>
    public static string? NameOfPlace(int place)
        => place >= 100 && place - 100 < Names().Count ? Names()[place - 100] : null;
}
