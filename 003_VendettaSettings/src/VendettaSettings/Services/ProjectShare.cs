using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VendettaSettings.Services;

/// <summary>What an export will put in the zip: the project's mods that are on and installed, in their order.</summary>
public sealed class ExportPlan
{
    public required Project Project { get; init; }
    public required IReadOnlyList<ModInfo> Mods { get; init; }
    public required long ModBytes { get; init; }
    /// <summary>Mods that are on but not installed, so they can't go in.</summary>
    public required IReadOnlyList<string> Missing { get; init; }
}

/// <summary>A mod a shared project brings.</summary>
public sealed class ImportMod
{
    public required ModInfo Mod { get; init; }
}

/// <summary>A shared project unpacked into a temporary folder, waiting for its name.</summary>
public sealed class ImportPlan
{
    public required string Name { get; init; }
    /// <summary>The zip it came from.</summary>
    public required string Source { get; init; }
    public required IReadOnlyList<ImportMod> Mods { get; init; }
    public required bool HasSaves { get; init; }
    /// <summary>Mods it has on that didn't come with it.</summary>
    public required IReadOnlyList<string> Missing { get; init; }
    /// <summary>The temporary folder it is unpacked in.</summary>
    public required string Staged { get; init; }
}

/// <summary>
/// A project as one zip to share: project.json at the top ("format" 1, its name, the mods it has
/// on), mods/&lt;folder&gt;/ for each mod it carries, its picture, and saves/ when asked.
/// </summary>
public static class ProjectShare
{
    private static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static ExportPlan PlanExport(GameFolder folder, Project project)
    {
        var installed = ProjectMods.List(folder, project.Name);
        var mods = new List<ModInfo>();
        var missing = new List<string>();
        foreach (var name in project.Mods.Where(m => !m.StartsWith("original.", StringComparison.OrdinalIgnoreCase)))
        {
            if (installed.FirstOrDefault(m => m.Is(name)) is { } mod) { if (!mods.Contains(mod)) mods.Add(mod); }
            else missing.Add(name);
        }
        long bytes = mods.Sum(m => Directory.EnumerateFiles(m.Folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length));
        return new ExportPlan { Project = project, Mods = mods, ModBytes = bytes, Missing = missing };
    }

    public static string DefaultFileName(string project) => project + ".zip";

    /// <summary>"23 MB".</summary>
    public static string Size(long bytes) => string.Format(CultureInfo.InvariantCulture,
        bytes >= 1e9 ? "{0:0.0} GB" : bytes >= 1e6 ? "{1:0} MB" : "{2:0} KB", bytes / 1e9, bytes / 1e6, Math.Max(1, bytes / 1e3));

    /// <summary>Writes the zip, replacing one that's there. Null, or why it wasn't written.</summary>
    public static string? Export(ExportPlan plan, bool saves, string target)
    {
        var part = target + ".part";
        try
        {
            var project = plan.Project;
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(project.Folder, "project.json")))?.AsObject() ?? [];
            json.Remove("format");
            json.Insert(0, "format", 1);
            json["name"] = project.Name;
            json.Remove("picture");
            using (var zip = ZipFile.Open(part, ZipArchiveMode.Create))
            {
                if (project.Picture is { } picture)
                {
                    json["picture"] = Path.GetFileName(picture);
                    zip.CreateEntryFromFile(picture, Path.GetFileName(picture));
                }
                using (var writer = new StreamWriter(zip.CreateEntry("project.json").Open()))
                    writer.Write(json.ToJsonString(Indented) + "\n");
                foreach (var mod in plan.Mods)
                    AddFolder(zip, mod.Folder, "mods/" + mod.FolderName);
                if (saves)
                    AddFolder(zip, Path.Combine(project.Folder, "saves"), "saves");
            }
            File.Move(part, target, overwrite: true);
            return null;
        }
        catch (Exception e)
        {
            try { File.Delete(part); } catch { }
            return "Couldn't export it: " + e.Message;
        }
    }

    private static void AddFolder(ZipArchive zip, string dir, string prefix)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            zip.CreateEntryFromFile(file, prefix + "/" + Path.GetRelativePath(dir, file).Replace('\\', '/'));
    }

    /// <summary>
    /// Unpacks a shared project into a temporary folder and says what it holds; nothing lands
    /// outside that folder. A mod's zip, or a zip with neither, is refused with the reason.
    /// </summary>
    public static (ImportPlan? Plan, string? Fault) OpenImport(GameFolder folder, string path)
    {
        if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            return (null, "A shared project is a .zip file.");
        string staged = Path.Combine(Path.GetTempPath(), "Vendetta import " + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                if (!zip.Entries.Any(e => e.FullName.Replace('\\', '/').TrimStart('/').Equals("project.json", StringComparison.OrdinalIgnoreCase)))
                    return (null, ProjectMods.FindManifest(zip).Entry != null
                        ? "That's a mod, not a shared project: add it to a project with the mod kit."
                        : "That zip has no project.json, so it isn't a shared project.");
            }
            ProjectMods.Unzip(path, "", staged);
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(staged, "project.json")))?.AsObject();
            if (json == null) { Discard(staged); return (null, "Its project.json can't be read."); }

            var on = json["mods"] is JsonArray list
                ? list.OfType<JsonValue>().Select(v => v.TryGetValue(out string? s) ? s : "").Where(s => s.Length > 0).ToList()
                : [];
            var carried = Directory.Exists(Path.Combine(staged, "mods"))
                ? Directory.GetDirectories(Path.Combine(staged, "mods")).Select(d => ProjectMods.Read(d)).OfType<ModInfo>().ToList()
                : [];
            carried = [.. carried.OrderBy(m => on.FindIndex(m.Is) is var i && i >= 0 ? i : int.MaxValue)];
            string savesDir = Path.Combine(staged, "saves");
            return (new ImportPlan
            {
                Name = CleanName(json["name"] is JsonValue n && n.TryGetValue(out string? given) ? given : "", path),
                Source = path,
                Mods = [.. carried.Select(m => new ImportMod { Mod = m })],
                HasSaves = Directory.Exists(savesDir) && Directory.EnumerateFiles(savesDir, "*", SearchOption.AllDirectories).Any(),
                Missing = [.. on.Where(m => !m.StartsWith("original.", StringComparison.OrdinalIgnoreCase) && !carried.Any(c => c.Is(m)))],
                Staged = staged,
            }, null);
        }
        catch (Exception e)
        {
            Discard(staged);
            return (null, "That zip can't be read: " + e.Message);
        }
    }

    /// <summary>A name a folder can have: what Windows refuses becomes a space; none left, the zip's name.</summary>
    private static string CleanName(string name, string zip)
    {
        foreach (var name0 in new[] { name, Path.GetFileNameWithoutExtension(zip) })
        {
            var clean = string.Join(' ', name0.Split(Projects.BadChars, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).TrimEnd('.', ' ');
            if (clean.Length > Projects.MaxNameLength) clean = clean[..Projects.MaxNameLength].TrimEnd('.', ' ');
            if (clean.Length > 0) return clean;
        }
        return "Shared project";
    }

    /// <summary>The project made from the zip, with its own copies of the mods, and its saves if wanted. Null, or why not.</summary>
    public static string? Import(GameFolder folder, ImportPlan plan, string name, bool useSaves)
    {
        if (Projects.CheckName(folder, name, null) is { } problem) return problem;
        var dir = Projects.FolderOf(folder, name);
        try
        {
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(plan.Staged, "project.json")))!.AsObject();
            json.Remove("format");
            json["name"] = name;
            Directory.CreateDirectory(dir);
            ProjectMods.CopyDir(Path.Combine(plan.Staged, "mods"), Path.Combine(dir, "mods"));
            Directory.CreateDirectory(Path.Combine(dir, "saves", "mc0"));
            if (useSaves) ProjectMods.CopyDir(Path.Combine(plan.Staged, "saves"), Path.Combine(dir, "saves"));
            if (json["picture"] is JsonValue p && p.TryGetValue(out string? picture) && Path.GetFileName(picture) == picture
                && File.Exists(Path.Combine(plan.Staged, picture)))
                File.Copy(Path.Combine(plan.Staged, picture), Path.Combine(dir, picture), overwrite: true);
            else json.Remove("picture");
            File.WriteAllText(Path.Combine(dir, "project.json"), json.ToJsonString(Indented) + "\n");
            Discard(plan);
            return null;
        }
        catch (Exception e)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch { }
            return "Couldn't import it: " + e.Message;
        }
    }

    /// <summary>The temporary folder goes.</summary>
    public static void Discard(ImportPlan? plan)
    {
        if (plan != null) Discard(plan.Staged);
    }

    private static void Discard(string staged)
    {
        try { if (Directory.Exists(staged)) Directory.Delete(staged, recursive: true); } catch { }
    }
}
