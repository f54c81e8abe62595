using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>
/// Where a project's mods put their wrestlers, and whether a copy is on in a project.
/// </summary>
public static class ProjectPlaces
{
    /// <summary>Is this copy currently turned on in this project?</summary>
    public static bool IsOn(GameProject project, InstalledCopy copy)
        => LoadIndex(project, copy) >= 0;

    /// <summary>Where this copy stands in turn-on order, from 0, or -1 when it is off.</summary>
    public static int LoadIndex(GameProject project, InstalledCopy copy)
            => ProjectSaver.OnCopies(project).FindIndex(c => c != null
                                                             && c.FolderName.Equals(
                                                                 copy.FolderName,
                                                                 StringComparison.OrdinalIgnoreCase));

    /// <summary>The wrestlers one mod adds, in the order its own file lists them.</summary>
    public static List<PlacedWrestler> Of(InstalledCopy copy)
    {
        var found = new List<PlacedWrestler>();
        // A missing or malformed mod.json ends the read. Wrestlers found before the failure are
        // still returned.
        try
        {
            // Read loosely, so a value that is not a name is skipped rather than mistaken
            // for one.
            var doc = JsonNode.Parse(File.ReadAllText(Path.Combine(copy.Folder, "mod.json")))?.AsObject();

            // Wrestlers that take the place of the one at a slot.
            if (doc?["replace"]?["wrestlers"] is JsonObject replacing)
            {
                // Keys are slot names. Entries that are not non-empty strings are skipped.
                foreach (var (slot, node) in replacing)
                    if (node is JsonValue v && v.TryGetValue<string>(out var file) && file.Length > 0)
                        found.Add(new PlacedWrestler(copy, file, WrestlerName(copy.Folder, file), slot, AttiresOf(copy.Folder, file)));
            }

            // Wrestlers added as new characters.
            if (doc?["new"]?["wrestlers"] is JsonArray added)
            {
                // New characters get a null Replaces. NewSlots and Words rely on this to tell them
                // from replacements.
                foreach (var node in added)
                    if (node is JsonValue v && v.TryGetValue<string>(out var file) && file.Length > 0)
                        found.Add(new PlacedWrestler(copy, file, WrestlerName(copy.Folder, file), null!, AttiresOf(copy.Folder, file)));
            }
        }
        catch { }
        return found;
    }

    /// <summary>Every copy that is on, in the order its mod took effect.</summary>
    public static List<InstalledCopy> OnInOrder(GameProject project)
        => ProjectSaver.OnCopies(project).Where(c => c != null).Select(c => c!).ToList();

    /// <summary>
    /// Every new character the whole project adds, in the order things take effect.
    /// </summary>
    public static List<PlacedWrestler> NewSlots(GameProject project)
        => OnInOrder(project).SelectMany(c => Of(c).Where(p => p.Replaces == null)).ToList();

    /// <summary>
    /// Where a copy's first wrestler goes in a project, in words, with " · off" added
    /// when the copy is off there.
    /// </summary>
    public static string Words(GameProject project, InstalledCopy copy)
    {
        bool on = IsOn(project, copy);
        var placed = Of(copy).FirstOrDefault();

        string s;
        if (placed is null) s = "not in Choose Fighter";
        else if (placed.Replaces is { } spot) s = "in place of " + spot.ToUpperInvariant();
        else
        {
            // n is 1-based among all new characters of the project. When the copy is off or no
            // match is found, n is 0 and the text is plain "new slot".
            int n = on ? NewSlots(project).FindIndex(p => p.Copy.Folder == copy.Folder && p.Folder == placed.Folder) + 1 : 0;
            s = n > 0 ? $"new slot {n}" : "new slot";
        }

        return on ? s : s + " · off";
    }

    /// <summary>What a wrestler was made for, as a phrase, capitalised on request.</summary>
    public static string MadeForWords(string? replaces, bool capital)
    {
        var s = replaces is null ? "made as a new slot" : "made to replace " + replaces.ToUpperInvariant();
        // s is never empty, so s[0] is safe: "made as a new slot" becomes "Made as a new slot".
        return capital ? char.ToUpperInvariant(s[0]) + s[1..] : s;
    }

    /// <summary>
    /// Everything one mod id is available from, as lines ready to show:
    /// the project's name, then that project's words for it.
    /// </summary>
    public static List<string> Lines(RecompLink link, string id)
        => id is null
            ? new List<string>()
            : ProjectSaver.Where(link, id)
                .Select(x => x.Project.Name + " · " + Words(x.Project, x.Copy))
                .ToList();

    /// <summary>
    /// The costumes a character's own folder has in it, from 1 up to 3, stopping at the
    /// first one that is empty or missing. With none found, costume 1 is given.
    /// </summary>
    public static List<int> AttiresOf(string modDir, string folder)
    {
        var found = new List<int>();
        // Costumes stop at the first gap, so having 1 and 3 without 2 gives [1].
        for (int n = 1; n <= 3; n++)
        {
            string dir = Path.Combine(modDir, folder, "attires", n.ToString());
            if (!Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any()) break;
            found.Add(n);
        }
        // The result is never empty.
        return found.Count > 0 ? found : new List<int> { 1 };
    }

    /// <summary>
    /// The name a character's folder calls itself: the profile name from its own
    /// wrestler.json, else from the first costume's, else the folder name.
    /// </summary>
    public static string WrestlerName(string modDir, string folder)
    {
        var files = new[]
        {
            Path.Combine(modDir, folder, "wrestler.json"),
            Path.Combine(modDir, folder, "attires", "1", "wrestler.json"),
        };
        foreach (var file in files)
        {
            try
            {
                if (File.Exists(file))
                {
                    // A file that fails to parse is skipped by the catch, and the next file is
                    // tried.
                    var profile = JsonNode.Parse(File.ReadAllText(file))?["profile"]?["name"];
                    if (profile is JsonValue v && v.TryGetValue<string>(out var name) && name.Length > 0) return name;
                }
            }
            catch { }
        }
        // Trailing separators are trimmed so "Foo/" gives "Foo" rather than an empty name.
        return Path.GetFileName(folder.TrimEnd('/', '\\'));
    }
}
