using System.Text.Json;
using System.Text.Json.Nodes;
using JsonValue = System.Text.Json.Nodes.JsonValue;

namespace Alrovio.App.Services;

/// <summary>
/// A copy in a project's mods folder. It carries what its manifest says about
/// it, not the folder's name, because makers rename the folders themselves.
/// It is a record, so another search can agree it's the same copy.
/// </summary>
public sealed record InstalledCopy(string FolderName, string Folder, string Name,
                                   string Id, string Version, DateTime Written);

/// <summary>
/// Puts a move into a game project's mods folder, the way its own mods
/// folder looks: mods/NAME/mod.json with its files, and the project.json
/// listing what's on. The folder is NAME, NAME 2, NAME 3, ... up to the
/// first that's free, and saving again rewrites that folder clean.
/// </summary>
public static class ProjectSaver
{
    private static readonly JsonSerializerOptions Indented =
        new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string RootOf(RecompLink link) => Path.Combine(link.DataDir, "projects");

    /// <summary>The game projects on a copy of the recomp, with what's on in them.</summary>
    public static List<GameProject> List(RecompLink link)
    {
        var projects = new List<GameProject>();
        // A null link or no projects folder gives an empty list.
        if (link == null || !Directory.Exists(RootOf(link))) return projects;
        foreach (string dir in Directory.GetDirectories(RootOf(link)))
        {
            var project = Read(dir);
            // A folder whose project.json is missing or unreadable isn't a project and is skipped.
            if (project != null) projects.Add(project);
        }
        // Sorted by name under the current culture, ignoring case.
        projects.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return projects;
    }

    /// <summary>
    /// An empty name finds no project.
    /// </summary>
    public static GameProject? Find(RecompLink link, string name) =>
        string.IsNullOrEmpty(name)
            ? null
            : List(link).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static GameProject? Read(string dir)
    {
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "project.json")))?.AsObject();
            if (root == null) return null;
            var on = new List<string>();
            if (root["mods"] is JsonArray mods)
                foreach (var m in mods)
                    if (m is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0) on.Add(s);
            // The name is the folder's name, not any "name" in project.json.
            return new GameProject { Name = Path.GetFileName(dir), Folder = dir, On = on };
        }
        catch { return null; }
    }

    /// <summary>The copies in a project's mods folder, by their manifests.</summary>
    public static List<InstalledCopy> Copies(GameProject project)
    {
        var copies = new List<InstalledCopy>();
        if (!Directory.Exists(project.ModsFolder)) return copies;
        foreach (string folder in Directory.GetDirectories(project.ModsFolder))
        {
            string fname = Path.GetFileName(folder);
            // Dot folders such as .saving and .replaced, which SaveFiles works in, never count as
            // copies.
            if (fname.StartsWith('.')) continue;
            try
            {
                string manifest = Path.Combine(folder, "mod.json");
                var root = JsonNode.Parse(File.ReadAllText(manifest))?.AsObject();
                if (root == null) continue;
                // Ids are lowercased, and callers compare them with ==. A copy with no id takes
                // one from its folder name.
                string id = Text(root, "id").ToLowerInvariant();
                copies.Add(new InstalledCopy(fname, folder,
                    Name: Text(root, "name") is { Length: > 0 } n ? n : fname,
                    Id: id.Length > 0 ? id : WorkLibrary.IdPart(fname),
                    Version: Text(root, "version"),
                    Written: File.GetLastWriteTime(manifest)));
            }
            catch { }
        }
        return copies;
    }

    /// <summary>The copies the project's own list turns on, in its order. Each
    /// copy is matched once. An entry that isn't found in the mods folder
    /// comes out as null, so the result has one item for each entry.</summary>
    public static List<InstalledCopy?> OnCopies(GameProject project, IReadOnlyList<string>? entries = null)
    {
        var copies = Copies(project);
        var found = new List<InstalledCopy?>();
        foreach (string want in entries ?? project.On)
        {
            // Matched by folder name, then id, then display name, all ignoring case. A matched
            // copy is removed, so a second entry naming it finds null.
            var copy = copies.FirstOrDefault(c => c.FolderName.Equals(want, StringComparison.OrdinalIgnoreCase))
                ?? copies.FirstOrDefault(c => c.Id.Equals(want, StringComparison.OrdinalIgnoreCase))
                ?? copies.FirstOrDefault(c => c.Name.Equals(want, StringComparison.OrdinalIgnoreCase));
            if (copy != null) copies.Remove(copy);
            found.Add(copy);
        }
        return found;
    }

    /// <summary>The projects that have a copy of a mod (any version of it).</summary>
    public static List<(GameProject Project, InstalledCopy Copy)> Where(RecompLink link, string id)
    {
        var on = new List<(GameProject, InstalledCopy)>();
        foreach (var project in List(link))
        {
            var copy = Copies(project).FirstOrDefault(c => c.Id == id);
            if (copy != null) on.Add((project, copy));
        }
        return on;
    }

    /// <summary>
    /// Where a work would go, and which copy of it the project replaces.
    /// A project keeps one copy of a mod, so saving another version takes
    /// the old one's place.
    /// </summary>
    public static Plan PlanFor(WorkItem item, GameProject project, string id) =>
        PlanFor(item.Name, project, id, ProblemWith(item));

    /// <summary>The same, by name and with a problem found already.</summary>
    public static Plan PlanFor(string name, GameProject project, string id, string? problem = null)
    {
        var existing = Copies(project).FirstOrDefault(c => c.Id == id);
        string safe = ModExport.SafeName(name);
        // An existing copy keeps its folder while that folder still follows this name. Otherwise a
        // free folder is picked, and SaveFiles deletes the old one.
        string folder = existing != null && Follows(existing.FolderName, safe)
            ? existing.FolderName
            : FreeFolder(project, safe);
        return new Plan(project, id, existing, folder, problem);
    }

    /// <summary>Whether a folder belongs to this name: NAME, or NAME 2, NAME 3, ...</summary>
    private static bool Follows(string folder, string name)
    {
        if (folder.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        // "Ace 2" follows "Ace"; "Ace 2b" and "Ace " don't.
        return folder.Length > name.Length + 1
               && folder.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase)
               && int.TryParse(folder[(name.Length + 1)..], out _);
    }

    private static string? ProblemWith(WorkItem item)
    {
        try
        {
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(item.MoveFolder, "move.json")))
                ?.AsObject();
            if (json == null) return "Its move.json can't be read.";
            if (json["animations"] is JsonObject anims)
                foreach (var (role, node) in anims)
                    if (node is JsonValue v && v.TryGetValue<string>(out var file)
                        && !File.Exists(Path.Combine(item.MoveFolder, file)))
                        return $"Its {role} animation ({file}) is missing from the tool's folder.";
            return null;
        }
        catch (Exception e) { return "Its files can't be read: " + e.Message; }
    }

    private static string FreeFolder(GameProject project, string name)
    {
        string candidate = name;
        // Ace, Ace 2, Ace 3, ... up to the first that doesn't exist.
        for (int n = 2; Directory.Exists(Path.Combine(project.ModsFolder, candidate)); n++)
            candidate = $"{name} {n}";
        return candidate;
    }

    /// <summary>Writes the move into its project and turns it on.</summary>
    public static string? Save(WorkItem item, Plan plan, string author, string description) =>
        SaveFiles(plan, ModExport.ModJson(item, plan.Id, author, NextVersion(plan), description),
            ModExport.MoveFiles(item), item.Name);

    /// <summary>The version after the copy being replaced.</summary>
    public static string NextVersion(Plan plan) =>
        int.TryParse(plan.Replaces?.Version, out int n) ? (n + 1).ToString() : "1";

    /// <summary>Writes the move's manifest and files into its project and turns it on.</summary>
    public static string? SaveFiles(Plan plan, JsonObject modJson, IEnumerable<(string, string)> files, string name)
    {
        string dir = plan.Project.ModsFolder;
        string staging = Path.Combine(dir, ".saving");
        string target = Path.Combine(dir, plan.FolderName);
        string backup = Path.Combine(dir, ".replaced");
        try
        {
            Directory.CreateDirectory(dir);
            // Leftovers from an earlier failed save are cleared first.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            Directory.CreateDirectory(staging);
            File.WriteAllText(Path.Combine(staging, "mod.json"), ModExport.ModJsonText(modJson));
            // Everything is copied into staging before the target is touched, so a failed copy
            // leaves the old folder in place.
            foreach (var (rel, source) in files)
            {
                string dest = Path.Combine(staging, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(source, dest, true);
            }
            // The old folder is moved aside, staging moved in, and then the old one deleted. A
            // failure in between puts the backup back in the catch.
            if (Directory.Exists(target)) Directory.Move(target, backup);
            Directory.Move(staging, target);
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            // Replacing another copy: its old folder is deleted, and its entry in
            // the project's list moves to the new folder.
            var old = plan.Replaces;
            // A folder differing only in case counts as the same folder.
            if (old != null && !old.FolderName.Equals(plan.FolderName, StringComparison.OrdinalIgnoreCase))
            {
                if (Directory.Exists(old.Folder)) Directory.Delete(old.Folder, true);
                RenameIn(plan.Project, old.FolderName, plan.FolderName);
            }
            TurnOn(plan.Project, plan.FolderName, plan.Id, name);
            return null;
        }
        catch (Exception e)
        {
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            // The backup is restored only when the target is gone, so a finished swap isn't
            // undone.
            try { if (Directory.Exists(backup) && !Directory.Exists(target)) Directory.Move(backup, target); } catch { }
            return "Couldn't save it to " + plan.Project.Name + ": " + e.Message;
        }
    }

    /// <summary>Takes a copy out of its project's list. The folder stays, so
    /// the copy can be turned on again.</summary>
    public static void TurnOff(GameProject project, InstalledCopy copy)
    {
        string file = Path.Combine(project.Folder, "project.json");
        var root = JsonNode.Parse(File.ReadAllText(file))?.AsObject() ?? new JsonObject();
        // With no mods list there's nothing to take out, and the file isn't rewritten.
        if (root["mods"] is not JsonArray mods) return;
        var entries = mods.Select(m => m is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").ToList();
        // Entries are matched the way OnCopies does it, so an entry naming this copy by folder, id
        // or name is removed.
        var found = OnCopies(project, entries);
        var kept = new JsonArray();
        for (int i = 0; i < entries.Count; i++)
            if (found[i] == null || !found[i]!.FolderName.Equals(copy.FolderName, StringComparison.OrdinalIgnoreCase))
                kept.Add(entries[i]);
        root["mods"] = kept;
        string tmp = file + ".new";
        // Written beside it and moved over, so a failed write leaves project.json as it was.
        File.WriteAllText(tmp, root.ToJsonString(Indented) + "\n");
        File.Move(tmp, file, true);
    }

    /// <summary>Turns on a copy that's already installed.</summary>
    public static void TurnOnCopy(GameProject project, InstalledCopy copy) =>
        TurnOn(project, copy.FolderName, copy.Id, copy.Name);

    private static void TurnOn(GameProject project, string folderName, string id, string name)
    {
        string file = Path.Combine(project.Folder, "project.json");
        var root = JsonNode.Parse(File.ReadAllText(file))?.AsObject() ?? new JsonObject();
        var mods = root["mods"] as JsonArray ?? new JsonArray();
        var entries = mods.Select(m => m is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").ToList();
        // Already listed under any spelling, so nothing is written. Otherwise the folder is added
        // at the end.
        if (OnCopies(project, entries).Any(c => c != null && c.FolderName.Equals(folderName, StringComparison.OrdinalIgnoreCase)))
            return;
        mods.Add(folderName);
        // A JsonNode can have only one parent, and mods may already belong to root, so a clone is
        // assigned.
        root["mods"] = mods.DeepClone();
        string tmp = file + ".new";
        File.WriteAllText(tmp, root.ToJsonString(Indented) + "\n");
        File.Move(tmp, file, true);
    }

    /// <summary>Points the project's list at another folder (the renamed copy).</summary>
    private static void RenameIn(GameProject project, string oldFolder, string newFolder)
    {
        string file = Path.Combine(project.Folder, "project.json");
        var root = JsonNode.Parse(File.ReadAllText(file))?.AsObject() ?? new JsonObject();
        if (root["mods"] is not JsonArray mods) return;
        bool changed = false;
        for (int i = 0; i < mods.Count; i++)
            if (mods[i] is JsonValue v && v.TryGetValue<string>(out var s)
                && s.Equals(oldFolder, StringComparison.OrdinalIgnoreCase))
            { mods[i] = newFolder; changed = true; }
        if (!changed) return;
        string tmp = file + ".new";
        File.WriteAllText(tmp, root.ToJsonString(Indented) + "\n");
        File.Move(tmp, file, true);
    }

    private static string Text(JsonObject o, string key)
    {
        // A missing or non-string value gives "".
        return o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    }

    /// <summary>Where the move goes, which copy it replaces, and any problem with it.</summary>
    public sealed record Plan(GameProject Project, string Id, InstalledCopy? Replaces,
                              string FolderName, string? Problem);
}
