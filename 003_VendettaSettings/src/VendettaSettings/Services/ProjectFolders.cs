using System.Text.Json;
using System.Text.Json.Nodes;

namespace VendettaSettings.Services;

/// <summary>
/// The projects in the game folder (files/projects/&lt;name&gt;): listing, making, copying,
/// renaming and deleting them. A project's folder is its name.
/// </summary>
public static class Projects
{
    /// <summary>The most letters in a project's name.</summary>
    public const int MaxNameLength = 60;

    /// <summary>What Windows refuses in a folder's name, on every system, so a project travels.</summary>
    internal static readonly char[] BadChars = [.. "\\/:*?\"<>|", .. Enumerable.Range(0, 32).Select(c => (char)c)];

    private static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static string RootOf(GameFolder folder) => Path.Combine(folder.Data, "projects");

    public static string FolderOf(GameFolder folder, string name) => Path.Combine(RootOf(folder), name);

    /// <summary>Every folder of projects/ with a readable project.json, by name.</summary>
    public static List<Project> List(GameFolder folder)
    {
        var projects = new List<Project>();
        if (!Directory.Exists(RootOf(folder))) return projects;
        foreach (var dir in Directory.GetDirectories(RootOf(folder)))
        {
            try
            {
                var json = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "project.json")))?.AsObject();
                if (json == null) continue;
                var mods = json["mods"] is JsonArray list
                    ? list.OfType<JsonValue>().Select(v => v.TryGetValue(out string? s) ? s : "").Where(s => s.Length > 0).ToList()
                    : [];
                string? picture = json["picture"] is JsonValue p && p.TryGetValue(out string? file)
                    && file.Length > 0 && Path.GetFileName(file) == file && File.Exists(Path.Combine(dir, file))
                    ? Path.Combine(dir, file) : null;
                projects.Add(new Project { Name = Path.GetFileName(dir), Folder = dir, Mods = mods, Picture = picture });
            }
            catch { /* not a project */ }
        }
        projects.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return projects;
    }

    /// <summary>Rewrites the project's list of mods that are on, in their order.</summary>
    public static void SetMods(GameFolder folder, string project, IReadOnlyList<string> mods) =>
        Change(FolderOf(folder, project), json => json["mods"] = new JsonArray([.. mods.Select(m => (JsonNode)m)]));

    /// <summary>Why this name can't be used, or null. Two projects can't share a name in any case.</summary>
    public static string? CheckName(GameFolder folder, string name, string? renaming)
    {
        if (name.Length == 0) return "Give it a name.";
        if (name != name.Trim() || name.EndsWith('.')) return "A name can't start or end with a space, or end with a dot.";
        if (name.Length > MaxNameLength) return $"At most {MaxNameLength} letters.";
        if (name.IndexOfAny(BadChars) >= 0) return "A name can't hold any of \\ / : * ? \" < > |";
        string[] reserved = ["CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1", "LPT2", "LPT3"];
        if (reserved.Contains(name.Split('.')[0].ToUpperInvariant())) return "Windows keeps that name for itself.";
        if (name.Equals("Original game", StringComparison.OrdinalIgnoreCase)) return "That is the original game's name.";
        if (renaming is null || !renaming.Equals(name, StringComparison.OrdinalIgnoreCase))
            if (Directory.Exists(RootOf(folder)) && Directory.GetDirectories(RootOf(folder))
                    .Any(d => Path.GetFileName(d).Equals(name, StringComparison.OrdinalIgnoreCase)))
                return "A project has that name already.";
        return null;
    }

    public static bool IsPicture(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg";

    /// <summary>
    /// A new project with no mods. Its memory card: empty (<paramref name="saveFrom"/> null), a copy
    /// of the original game's ("") or of another project's. Null, or why it wasn't made.
    /// </summary>
    public static string? Create(GameFolder folder, string name, string? saveFrom, string? picture)
    {
        if (CheckName(folder, name, null) is { } problem) return problem;
        var dir = FolderOf(folder, name);
        try
        {
            Directory.CreateDirectory(dir);
            var json = new JsonObject { ["name"] = name, ["mods"] = new JsonArray() };
            if (picture != null)
            {
                string copy = "picture" + Path.GetExtension(picture).ToLowerInvariant();
                File.Copy(picture, Path.Combine(dir, copy), overwrite: true);
                json["picture"] = copy;
            }
            File.WriteAllText(Path.Combine(dir, "project.json"), json.ToJsonString(Indented) + "\n");
            Directory.CreateDirectory(Path.Combine(dir, "saves", "mc0"));   // the memory card, empty until a save
            if (saveFrom != null)
                ProjectMods.CopyDir(saveFrom.Length == 0 ? folder.SavesPath : Path.Combine(FolderOf(folder, saveFrom), "saves", "mc0"),
                    Path.Combine(dir, "saves", "mc0"));
            return null;
        }
        catch (Exception e)
        {
            try { Directory.Delete(dir, recursive: true); } catch { }
            return "Couldn't make the project: " + e.Message;
        }
    }

    /// <summary>A copy of the whole folder under a new name. Null, or why it wasn't made.</summary>
    public static string? Copy(GameFolder folder, string from, string name)
    {
        if (CheckName(folder, name, null) is { } problem) return problem;
        var destination = FolderOf(folder, name);
        try
        {
            ProjectMods.CopyDir(FolderOf(folder, from), destination);
            Change(destination, json => json["name"] = name);
            return null;
        }
        catch (Exception e)
        {
            try { if (Directory.Exists(destination)) Directory.Delete(destination, recursive: true); } catch { }
            return "Couldn't copy the project: " + e.Message;
        }
    }

    /// <summary>The folder, its project.json and the settings' pick follow the new name; a change of case alone is allowed.</summary>
    public static string? Rename(GameFolder folder, string from, string name)
    {
        if (CheckName(folder, name, renaming: from) is { } problem) return problem;
        if (from == name) return null;
        try
        {
            var source = FolderOf(folder, from);
            var destination = FolderOf(folder, name);
            if (from.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                // a folder's name may not carry case, so the move goes through a free name
                Directory.Move(source, destination + ".renaming");
                Directory.Move(destination + ".renaming", destination);
            }
            else Directory.Move(source, destination);
            Change(destination, json => json["name"] = name);
            FollowInSettings(folder, from, name);
            return null;
        }
        catch (Exception e) { return "Couldn't rename the project: " + e.Message; }
    }

    /// <summary>The folder and everything in it goes; a game set to play it goes back to the original.</summary>
    public static string? Delete(GameFolder folder, string name)
    {
        try
        {
            Directory.Delete(FolderOf(folder, name), recursive: true);
            FollowInSettings(folder, name, "");
            return null;
        }
        catch (Exception e) { return "Couldn't delete the project: " + e.Message; }
    }

    private static void FollowInSettings(GameFolder folder, string from, string to)
    {
        if (GameSettings.LoadProject(folder.SettingsPath).Equals(from, StringComparison.OrdinalIgnoreCase))
            GameSettings.SaveProject(folder.SettingsPath, to);
    }

    private static void Change(string dir, Action<JsonObject> change)
    {
        var path = Path.Combine(dir, "project.json");
        var json = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? [];
        change(json);
        File.WriteAllText(path, json.ToJsonString(Indented) + "\n");
    }
}
