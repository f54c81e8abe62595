using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>
/// Mods as the tool writes them: a .zip with mod.json at its top and the files it names. A saved work
/// goes as one move, in moves/ under its name.
/// </summary>
public static class ModExport
{
    private static readonly JsonSerializerOptions Indented = new()
    { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static readonly char[] Unsafe = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>A name as a file or folder name on any system: the letters no system takes become _, and
    /// it doesn't end in a dot or a space.</summary>
    public static string SafeName(string name)
    {
        var chars = name.Trim().Select(c => c < ' ' || Unsafe.Contains(c) ? '_' : c).ToArray();
        var safe = new string(chars).TrimEnd('.', ' ');
        return safe.Length == 0 ? "_" : safe;
    }

    /// <summary>The zip's name offered for a work.</summary>
    public static string DefaultFileName(WorkItem item) => SafeName(item.Name) + ".zip";

    /// <summary>The work as a mod in a .zip: null when done, else why not.</summary>
    public static string? Export(WorkItem item, string zipPath, string author, string version, string description)
    {
        try
        {
            return Zip(zipPath, ModJson(item, WorkLibrary.IdFor(item, author), author, version, description), MoveFiles(item));
        }
        catch (Exception e) { return "It couldn't be exported: " + e.Message; }
    }

    /// <summary>mod.json of a work: one new move.</summary>
    public static JsonObject ModJson(WorkItem item, string id, string author, string version, string description) => new()
    {
        ["name"] = item.Name,
        ["id"] = id,
        ["category"] = "Moves",
        ["author"] = author,
        ["version"] = version,
        ["description"] = description,
        ["new"] = new JsonObject { ["moves"] = new JsonArray("moves/" + SafeName(item.Name)) },
    };

    public static string ModJsonText(JsonObject modJson) => modJson.ToJsonString(Indented) + "\n";

    /// <summary>Every file of the work's move, under moves/ and its name in a mod.</summary>
    public static IEnumerable<(string Relative, string Source)> MoveFiles(WorkItem item)
    {
        string prefix = "moves/" + SafeName(item.Name) + "/";
        return Directory.GetFiles(item.MoveFolder, "*", SearchOption.AllDirectories)
            .Where(f => !Path.GetFileName(f).StartsWith('_'))
            .Order(StringComparer.Ordinal)
            .Select(f => (prefix + Path.GetRelativePath(item.MoveFolder, f).Replace('\\', '/'), f))
            .ToList();
    }

    /// <summary>The mod written as a .zip at path: mod.json then the files. Null when done, else why not.</summary>
    public static string? Zip(string path, JsonObject modJson, IEnumerable<(string, string)> files)
    {
        string temp = path + ".new";
        try
        {
            if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir) Directory.CreateDirectory(dir);
            if (File.Exists(temp)) File.Delete(temp);
            using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                var entry = zip.CreateEntry("mod.json");
                using (var w = new StreamWriter(entry.Open()))
                    w.Write(ModJsonText(modJson));
                var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "mod.json" };
                foreach (var (relative, source) in files)
                    if (written.Add(relative))
                        zip.CreateEntryFromFile(source, relative);
            }
            File.Move(temp, path, overwrite: true);
            return null;
        }
        catch (Exception e)
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            return "The mod couldn't be written: " + e.Message;
        }
    }
}
