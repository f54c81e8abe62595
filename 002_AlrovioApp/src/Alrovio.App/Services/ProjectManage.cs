using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>
/// Copying, renaming and deleting a project's folder from its card and right-click menu.
/// </summary>
public static class ProjectManage
{
    /// <summary>The most letters in a project's name.</summary>
    public const int MaxNameLength = 60;

    private static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Why this name can't be used, or null - the folder a project's in being its own name, two projects can't share one.</summary>
    public static string? CheckName(RecompLink link, string name, string? renaming = null)
    {
        if (name.Length == 0) return "Give it a name.";
        if (name != name.Trim() || name.EndsWith('.')) return "A name can't start or end with a space, or end with a dot.";
        if (name.Length > MaxNameLength) return $"At most {MaxNameLength} letters.";
        // This system's invalid characters plus Windows' set, so a name made here also works on
        // Windows.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0) return "A name can't hold any of \\ / : * ? \" < > |";
        string[] reserved = ["CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1", "LPT2", "LPT3"];
        // Only the part before the first dot is compared, so "con.txt" is refused too.
        if (reserved.Contains(name.Split('.')[0].ToUpperInvariant())) return "Windows keeps that name for itself.";
        if (name.Equals("Original game", StringComparison.OrdinalIgnoreCase)) return "That is the original game's name.";
        // a folder's name doesn't carry upper and lower case, but a two-step rename from "notes" to "Notes" does
        if (renaming is null || !renaming.Equals(name, StringComparison.OrdinalIgnoreCase))
            if (Directory.Exists(ProjectSaver.RootOf(link)) && Directory.GetDirectories(ProjectSaver.RootOf(link))
                    .Any(d => Path.GetFileName(d).Equals(name, StringComparison.OrdinalIgnoreCase))) return "A project has that name already.";
        return null;
    }

    /// <summary>A name free of the others', from <paramref name="start"/> on - "Mine" becomes "Mine 2".</summary>
    public static string FreeName(RecompLink link, string start)
    {
        var name = start;
        // Tries "start 2" up to "start 99". It returns "start 99" without checking it, and Copy's
        // own check still stands.
        for (var n = 2; CheckName(link, name) is not null && n < 100; n++) name = $"{start} {n}";
        return name;
    }

    /// <summary>Null, or why the copy couldn't be made - the copy's own project.json is renamed to <paramref name="name"/>, nothing else is touched.</summary>
    public static string? Copy(RecompLink link, string from, string name)
    {
        if (CheckName(link, name) is { } problem) return problem;
        var source = Path.Combine(ProjectSaver.RootOf(link), from);
        var destination = Path.Combine(ProjectSaver.RootOf(link), name);
        try
        {
            // the copy is the project's folder as it stands, everything in it
            CopyDir(source, destination);
            SetName(destination, name);
            return null;
        }
        catch (Exception e)
        {
            // CheckName refused any existing folder of this name, so what's deleted here is only
            // the partial copy.
            try { if (Directory.Exists(destination)) Directory.Delete(destination, recursive: true); } catch { }
            return "Couldn't copy the project: " + e.Message;
        }
    }

    /// <summary>Null, or why the rename couldn't be made - the folder, its project.json and the settings' project follow it.</summary>
    public static string? Rename(RecompLink link, string from, string name)
    {
        if (CheckName(link, name, renaming: from) is { } problem) return problem;
        // Only an exact match does nothing. A case-only change goes through the temporary name
        // below.
        if (from == name) return null;
        try
        {
            var source = Path.Combine(ProjectSaver.RootOf(link), from);
            var destination = Path.Combine(ProjectSaver.RootOf(link), name);
            if (from.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                // a folder's name doesn't carry upper and lower case, so "notes" to "Notes" moves through a name
                // that's free either way - and which is the one being renamed mustn't matter
                var temp = destination + ".renaming";
                Directory.Move(source, temp);
                Directory.Move(temp, destination);
            }
            else Directory.Move(source, destination);
            SetName(destination, name);
            // Settings follow only once the folder has moved, so a failed move leaves them
            // pointing at the folder that's still there.
            FollowInSettings(link, from, name);
            return null;
        }
        catch (Exception e) { return "Couldn't rename the project: " + e.Message; }
    }

    /// <summary>Null, or why the project couldn't be deleted - the folder and everything in it goes.</summary>
    public static string? Delete(RecompLink link, string name)
    {
        try
        {
            Directory.Delete(Path.Combine(ProjectSaver.RootOf(link), name), recursive: true);
            // Runs only after the delete succeeded.
            FollowInSettings(link, name, ""); // back to the stock game
            return null;
        }
        catch (Exception e) { return "Couldn't delete the project: " + e.Message; }
    }

    private static void SetName(string dir, string name)
    {
        var json = Path.Combine(dir, "project.json");
        // A project.json that parses to null gets a fresh object with just the name. A missing one
        // throws, and the caller cleans up.
        var root = JsonNode.Parse(File.ReadAllText(json))?.AsObject() ?? new JsonObject();
        root["name"] = name;
        File.WriteAllText(json, root.ToJsonString(Indented) + "\n");
    }

    /// <summary>
    /// The settings' project is the folder's name - a rename that left it pointing at the old name would put an
    /// empty project on the title screen. "" sends it back to the stock game.
    /// </summary>
    private static void FollowInSettings(RecompLink link, string from, string to)
    {
        var path = Path.Combine(link.DataDir, "settings.toml");
        if (!File.Exists(path)) return;
        try
        {
            // Edited line by line, so every other line keeps its text and layout. Line endings
            // come out as "\n".
            var lines = File.ReadAllText(path).Replace("\r\n", "\n").Split('\n');
            string section = "";
            var changed = false;
            for (var i = 0; i < lines.Length; i++)
            {
                var body = lines[i].Trim();
                if (body.StartsWith('[') && body.Contains(']'))
                {
                    // Section names are compared lowercased. Only a project key under [play] is
                    // changed.
                    section = body[1..body.IndexOf(']')].Trim().ToLowerInvariant();
                    continue;
                }
                var eq = body.IndexOf('=');
                if (section != "play" || eq < 0 || !body[..eq].Trim().Equals("project", StringComparison.OrdinalIgnoreCase)) continue;
                var value = body[(eq + 1)..].Trim();
                // For example, project = "Old" # mine has q = 4, so "Old" is matched and " # mine"
                // is kept, giving project = "New" # mine.
                var q = value.StartsWith('"') ? value.IndexOf('"', 1) : -1;
                if ((q > 0 ? value[1..q] : value.Split('#')[0].Trim()).Equals(from, StringComparison.OrdinalIgnoreCase))
                {
                    // The line's own leading whitespace is kept.
                    var indent = lines[i][..^lines[i].TrimStart().Length];
                    var comment = q > 0 ? value[(q + 1)..] : "";
                    lines[i] = $"{indent}{body[..eq].Trim()} = \"{to}\"{comment}";
                    changed = true;
                }
            }
            if (!changed) return;
            var temp = path + ".new";
            // Written without a byte order mark, then moved over, so a failed write leaves the
            // settings as they were.
            File.WriteAllText(temp, string.Join("\n", lines), new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        catch { /* leaving the settings as they were is no worse than what it was */ }
    }

    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Files are copied with overwrite, then each subfolder is copied recursively.
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.GetDirectories(from)) CopyDir(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
}
