using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;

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
    public required IReadOnlyList<(string Role, string Clip, string Label, int Frames)> Animations { get; init; }
    public string MoveFolder => Path.Combine(Folder, "move");
    public string FolderName => Path.GetFileName(Folder);
}

/// <summary>
/// The tool's saved works, one folder each under the home's animations folder: animation.json (its
/// name, where it came from, when it was saved, the tool's notes) and move/, the move as its files.
/// </summary>
public static class WorkLibrary
{
    /// <summary>At most this many letters of a name.</summary>
    public const int MaxNameLength = 60;

    private static readonly JsonSerializerOptions Indented = new()
    { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Every saved work, newest first.</summary>
    public static List<WorkItem> List(ToolHome home)
    {
        var items = new List<WorkItem>();
        // With no work folder yet, the list is empty and nothing is created.
        if (!Directory.Exists(home.Work))
            return items;
        foreach (var folder in Directory.GetDirectories(home.Work))
            if (Read(folder) is { } item)
                items.Add(item);
        items.Sort((a, b) => b.Saved.CompareTo(a.Saved));
        return items;
    }

    /// <summary>One work's folder read, or null if it isn't one.</summary>
    public static WorkItem? Read(string folder)
    {
        try
        {
            var about = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "animation.json")))?.AsObject();
            var move = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "move", "move.json")))?.AsObject();
            // A work needs both animation.json and move/move.json; a missing one throws and is
            // caught, giving null.
            if (about == null || move == null)
                return null;
            var from = about["from"] as JsonObject;
            return new WorkItem
            {
                Folder = folder,
                Name = Text(about, "name") is { Length: > 0 } n ? n : Path.GetFileName(folder),
                Kind = Text(move, "type"),
                Source = Text(about, "source"),
                From = from != null ? $"{Text(from, "name")} {Text(from, "version")}".Trim() : null,
                FromId = from != null && Text(from, "id") is { Length: > 0 } fid ? fid : null,
                Author = Text(about, "author") is { Length: > 0 } a ? a
                    : from != null && Text(from, "author") is { Length: > 0 } fa ? fa : null,
                Saved = about["saved"] is JsonValue v && v.TryGetValue<string>(out var s)
                    && DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out var d)
                    ? d : Directory.GetLastWriteTime(folder),
                Animations = AnimationsOf(Path.Combine(folder, "move")),
            };
        }
        catch { return null; }
    }

    // Every animation of the move and of the parts that travel with it, with its length in frames.
    private static List<(string Role, string Clip, string Label, int Frames)> AnimationsOf(string moveFolder)
    {
        var found = new List<(string, string, string, int)>();
        var doc = MoveDocument.Load(moveFolder);
        for (var i = 0; i < doc.Parts.Count; i++)
        {
            var part = doc.Parts[i];
            foreach (var role in part.Roles)
            {
                // The first two bytes as a ushort, plus one: on a little-endian machine bytes 0x1D
                // 0x00 give 30. A bin shorter than two bytes gives 0.
                int frames = role.Bin.Length >= 2 ? BitConverter.ToUInt16(role.Bin, 0) + 1 : 0;
                // The first part's roles keep their plain name; the others are prefixed with their
                // folder, with forward slashes.
                string label = i == 0 ? role.Role : $"{part.RelativeFolder.Replace('\\', '/')} {role.Role}";
                found.Add((role.Role, role.BinFile.Replace('\\', '/'), label, frames));
            }
        }
        return found;
    }

    private static string Text(JsonObject? o, string key)
        => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>Null if the name is fit to take, else why not. A work keeps its own name.</summary>
    public static string? CheckName(ToolHome home, string name, WorkItem? renaming = null)
    {
        name = name.Trim();
        if (name.Length == 0)
            return "A name is needed.";
        // Counted after trimming.
        if (name.Length > MaxNameLength)
            return $"At most {MaxNameLength} letters.";
        foreach (var other in List(home))
            if (other.Folder != renaming?.Folder && other.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return $"Another animation in the tool is called {name}: type another name.";
        // A name can't clash with a standard move either, as profiles know moves by name.
        if (StandardMoves.Find(name) is not null)
            return $"The recomp has a move called {name}: type another name.";
        return null;
    }

    /// <summary>The name itself when it's free, else the next number along (a copy of Foo 3 is Foo 4).</summary>
    public static string FreeName(ToolHome home, string start)
    {
        var name = start.Trim();
        if (CheckName(home, name) == null)
            return name;
        int space = name.LastIndexOf(' ');
        int first = 2;
        if (space > 0 && int.TryParse(name[(space + 1)..], out int had) && had > 0)
        {
            first = had + 1;
            name = name[..space];
        }
        for (int n = first; n < first + 1000; n++)
            if (CheckName(home, $"{name} {n}") == null)
                return $"{name} {n}";
        return name;
    }

    private static string FreeFolder(ToolHome home, string name)
    {
        string folder = ModExport.SafeName(name);
        string path = Path.Combine(home.Work, folder);
        for (int n = 2; Directory.Exists(path); n++)
            path = Path.Combine(home.Work, $"{folder} {n}");
        return path;
    }

    // A new work: its move is written into a folder beside the library first, which becomes the work
    // only once it's whole.
    private static WorkItem Make(ToolHome home, string name, string source, Action<string> writeMove,
                                 Action<JsonObject>? about = null)
    {
        name = name.Trim();
        string folder = FreeFolder(home, name);
        // Built under "<folder>.making" and moved into place only when whole, so List never reads
        // a half-written work. A leftover from an earlier failure is cleared first.
        string temp = folder + ".making";
        if (Directory.Exists(temp))
            Directory.Delete(temp, true);
        Directory.CreateDirectory(temp);
        try
        {
            writeMove(Path.Combine(temp, "move"));
            // The move's name must match the work's name before the work exists.
            NameMove(Path.Combine(temp, "move"), name);
            WriteAbout(temp, name, source, created: true, about);
            Directory.Move(temp, folder);
        }
        catch
        {
            // On failure nothing is left behind, and the exception goes on to the caller.
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            throw;
        }
        return Read(folder) ?? throw new InvalidOperationException("The new animation couldn't be read back.");
    }

    /// <summary>A new work from one of the game's moves, exported as the tool's files.</summary>
    public static WorkItem CreateFromGame(ToolHome home, Game game, Catalog catalog,
        IReadOnlyDictionary<int, string> moveNames, int move, string name)
    {
        string based;
        // The same lock as the export, since the game is shared.
        lock (game) based = game.MoveNames[move].Trim();
        return Make(home, name, $"From the recomp, based on {based}", dir =>
        {
            lock (game) MoveExport.Export(game, catalog, move, dir, moveNames);
        });
    }

    /// <summary>A new work from one of the tool's standard moves (a move folder).</summary>
    public static WorkItem CreateFromStandard(ToolHome home, string folder, string moveName, string name)
        => Make(home, name, $"From the standard moves, based on {moveName}", dir => CopyDir(folder, dir));

    /// <summary>A mod's move made into a work: from is the mod it came from, id the move's km.id.</summary>
    public static void CreateImported(ToolHome home, string dir, string name, JsonObject from, string author, string? id)
        => Make(home, name, $"From {from["name"]} {from["version"]}".Trim(), into => CopyDir(dir, into), about =>
        {
            // Cloned because the caller's node may already have a parent.
            about["from"] = from.DeepClone();
            if (author.Length > 0) about["author"] = author;
            // The id is kept only when there is one, so an empty id doesn't stop IdFor from making
            // one.
            if (!string.IsNullOrEmpty(id)) about["id"] = id;
        });

    /// <summary>A copy of the work under another name. Its km.id stays with the original.</summary>
    public static WorkItem Duplicate(ToolHome home, WorkItem item, string name)
    {
        name = name.Trim();
        string folder = FreeFolder(home, name);
        string temp = folder + ".making";
        // Clears a ".making" folder left by an earlier failed copy.
        if (Directory.Exists(temp))
            Directory.Delete(temp, true);
        CopyDir(item.Folder, temp);
        string aboutPath = Path.Combine(temp, "animation.json");
        var about = JsonNode.Parse(File.ReadAllText(aboutPath))?.AsObject() ?? [];
        // The copy drops the km.id so it can't take the original's place when exported.
        about.Remove("id");
        File.WriteAllText(aboutPath, about.ToJsonString(Indented) + "\n");
        NameMove(Path.Combine(temp, "move"), name);
        WriteAbout(temp, name, $"Copy of {item.Name}", created: true);
        Directory.Move(temp, folder);
        return Read(folder) ?? throw new InvalidOperationException("The copy couldn't be read back.");
    }

    /// <summary>The work renamed, its folder too; the profiles that use its move follow the new name.</summary>
    public static WorkItem Rename(ToolHome home, WorkItem item, string name)
    {
        name = name.Trim();
        // Read before anything changes, so the profiles can be moved from the old name.
        string before = WrestlerLibrary.MoveName(item);
        WriteAbout(item.Folder, name, item.Source, created: false);
        NameMove(item.MoveFolder, name);
        // After the move is renamed, so the profiles point at the name it now has.
        WrestlerLibrary.MoveRenamed(home, before, name);
        string moved = FolderNames.Follow(item.Folder, name);
        return Read(moved) ?? Read(item.Folder)!;
    }

    // The move is known to the profiles by its move.json name: that is the work's name.
    private static void NameMove(string moveFolder, string name)
    {
        string path = Path.Combine(moveFolder, "move.json");
        // A move.json that doesn't load as an object is left as it is.
        if (PyJson.Load(path) is JsonObject move)
        {
            move["name"] = name;
            PyJson.WriteFile(path, move, 2);
        }
    }

    /// <summary>The work and everything in its folder.</summary>
    public static void Delete(WorkItem item) => Directory.Delete(item.Folder, recursive: true);

    /// <summary>A folder and everything under it, copied.</summary>
    public static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.GetDirectories(from))
            CopyDir(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// <summary>Text as a part of a mod id: small letters and digits, other runs as one hyphen.</summary>
    public static string IdPart(string text)
    {
        // Example: "  Café Rumble 2!" gives "caf-rumble-2". Text with no letters or digits gives
        // "".
        var sb = new System.Text.StringBuilder();
        foreach (char c in text.Trim().ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
                sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-')
                sb.Append('-');
        }
        return sb.ToString().Trim('-');
    }

    /// <summary>The km.id kept in the work's animation.json, if there is one.</summary>
    public static string? IdOf(WorkItem item)
    {
        try
        {
            var a = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "animation.json")))?.AsObject();
            return a?["id"] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
        }
        catch { return null; }
    }

    /// <summary>The work's km.id: the kept one, else author.name, stamped in for next time.</summary>
    public static string IdFor(WorkItem item, string author)
    {
        if (IdOf(item) is { } kept)
            return kept;
        string part = IdPart(author);
        // Example: author "Studio Nine", work "Big Slam" gives "studio-nine.big-slam"; with no
        // author part, just "big-slam".
        string id = part.Length > 0 ? $"{part}.{IdPart(item.Name)}" : IdPart(item.Name);
        string path = Path.Combine(item.Folder, "animation.json");
        var a = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? [];
        a["id"] = id;
        File.WriteAllText(path, a.ToJsonString(Indented) + "\n");
        return id;
    }

    // animation.json: the name and source; created is stamped on the first save, saved on every save.
    private static void WriteAbout(string dir, string name, string source, bool created, Action<JsonObject>? more = null)
    {
        string path = Path.Combine(dir, "animation.json");
        // Keys already in the file are kept; only format, name, source and the stamps are set
        // here.
        JsonObject about = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? [] : [];
        about["format"] = 1;
        about["name"] = name;
        about["source"] = source;
        string stamp = DateTime.Now.ToString("o");
        if (created) about["created"] = stamp;
        about["saved"] = stamp;
        // Runs after the standard keys, so the caller can add from, author and id.
        more?.Invoke(about);
        // Written beside the file and moved over it, so a failed write leaves the old
        // animation.json whole.
        File.WriteAllText(path + ".new", about.ToJsonString(Indented) + "\n");
        File.Move(path + ".new", path, overwrite: true);
    }
}
