namespace Alrovio.App.Services;

/// <summary>
/// The folders of the tool's libraries are named after what they hold: renaming a thing takes its
/// folder along, and a start clears what an interrupted change left behind.
/// </summary>
public static class FolderNames
{
    /// <summary>The folder moved to the new name (or the next free one beside it); its path now.
    /// Where it can't be moved (a file in it is open) it stays, under its old name.</summary>
    public static string Follow(string folder, string newName)
    {
        string parent = Path.GetDirectoryName(folder)!;
        string safe = ModExport.SafeName(newName);
        if (Path.GetFileName(folder) == safe)
            return folder;
        string target = Path.Combine(parent, safe);
        for (int n = 2; Directory.Exists(target) && !Same(target, folder); n++)
            target = Path.Combine(parent, $"{safe} {n}");
        try
        {
            if (Same(target, folder))
            {
                // Only the letters' case changes: through a name of its own on a system that doesn't tell them apart.
                string between = folder + ".renaming";
                Directory.Move(folder, between);
                Directory.Move(between, target);
            }
            else
                Directory.Move(folder, target);
            return target;
        }
        catch (IOException) { return Directory.Exists(folder) ? folder : target; }
        catch (UnauthorizedAccessException) { return folder; }
    }

    private static bool Same(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase)
           && Directory.Exists(a) && Directory.Exists(b);

    /// <summary>The leftovers of a change that stopped half way: scratch folders and half-written files.</summary>
    public static void Tidy(ToolHome home)
    {
        foreach (var library in new[] { home.Work, home.Profiles, home.Roster, home.Models, home.Pictures, home.Arenas,
                     home.ArenaModels, home.FlyIns, home.SoundSets, home.MenuThemes, home.VideoThemes, home.VideoFiles,
                     home.MusicThemes, home.MusicFiles })
        {
            if (!Directory.Exists(library)) continue;
            try
            {
                foreach (var dir in Directory.GetDirectories(library))
                {
                    string name = Path.GetFileName(dir);
                    if (name is ".adding" or ".copying" || name.EndsWith(".making") || name.EndsWith(".replacing"))
                        Directory.Delete(dir, true);
                    else if (name.EndsWith(".renaming") && !Directory.Exists(dir[..^".renaming".Length]))
                        Directory.Move(dir, dir[..^".renaming".Length]);
                }
                foreach (var file in Directory.GetFiles(library, "*.new"))
                    File.Delete(file);
            }
            catch (IOException) { /* in use: left for the next start */ }
            catch (UnauthorizedAccessException) { }
        }
    }
}
