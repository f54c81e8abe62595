using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Services;

// The Add → Install path of each addable kind. Saving adds its files — never
// removes: what a mod brought in by editing is removed by reverting, which the
// drawer gets from its selection, and what another mod brought in, turning off.
public static class ProjectInstall
{
    /// <summary>
    /// Adds a wrestler to the project, or switches on the copy already there when nothing in it
    /// would change, then adds each mod it needs. Failed is null on success. ModId and Folder come
    /// back either way.
    /// </summary>
    public static (string? Failed, string ModId, string Folder) Wrestler(ToolHome home, GameProject project,
        RosterWrestler item, string author, bool refresh = false)
    {
        var id = RosterMod.IdFor(item, author);
        var folder = "wrestlers/" + ModExport.SafeName(item.Name);
        var copy = ProjectSaver.Copies(project).FirstOrDefault(c => c.Id == id);
        // A new copy is written when asked to refresh, when there's no copy, when the copy lacks
        // this wrestler's folder, or when the tools would now make different files for it.
        if (refresh || copy is null || !Directory.Exists(Path.Combine(copy.Folder, folder)) || ToolsIsNewer(home, item, id, author, copy))
        {
            var plan = ProjectSaver.PlanFor(item.Name, project, id);
            // The version is one past the copy being replaced, or "1" when there is none.
            var made = RosterMod.Mod(home, item, id, author, ProjectSaver.NextVersion(plan), null);
            var error = ProjectSaver.SaveFiles(plan, made.MainFile, made.Files, item.Name);
            if (error is not null)
            {
                return (error, id, folder);
            }
        }
        else
        {
            // Same as the one already in the project: switch it on, don't add it a second time.
            ProjectSaver.TurnOnCopy(project, copy);
        }
        // A need with any copy in the project, on or off, is left as it is. Only needs with no
        // copy are added.
        foreach (var need in RosterMod.Needs(home, item))
        {
            if (ProjectSaver.Copies(project).Any(c => c.Id == need.Id))
            {
                continue;
            }
            var error = ProjectSaver.SaveFiles(
                ProjectSaver.PlanFor(need.Name, project, need.Id),
                DownloadLibrary.ModJson(need), DownloadLibrary.Files(need), need.Name);
            if (error is not null)
            {
                // A failed need returns with the wrestler and any needs before it already saved.
                return (error, id, folder);
            }
        }
        return (null, id, folder);
    }

    /// <summary>
    /// Builds the wrestler again at the copy's own version, so only the files themselves can
    /// differ. Any failure building it counts as not newer, and the copy is kept.
    /// </summary>
    private static bool ToolsIsNewer(ToolHome home, RosterWrestler item, string id, string author, InstalledCopy copy)
    {
        try
        {
            var made = RosterMod.Mod(home, item, id, author, copy.Version, null);
            return IsNewer(made.Files, copy.Folder);
        }
        catch
        {
            return false;
        }
    }

    // Is any of these files newer than what's in this copy already? A wrestler or
    // theme changed in an older tools build keeps the copy it was installed as
    // until it's asked for again; asked for again, a copy that no longer matches
    // goes out with a higher number. Bytes rather than dates settle it: macOS
    // doesn't keep the date a file lands with, so hour-old copies kept looking
    // new.
    public static bool IsNewer(IEnumerable<(string RelativePath, string File)> files, string copyFolder)
    {
        foreach (var (relative, file) in files)
        {
            // Relative paths are written with '/', turned into this system's separator.
            var kept = new FileInfo(Path.Combine(copyFolder, relative.Replace('/', Path.DirectorySeparatorChar)));
            var now = new FileInfo(file);
            if (!now.Exists)
            {
                // A file the tools didn't produce is skipped, not counted as a change.
                continue;
            }
            if (!kept.Exists || kept.Length != now.Length)
            {
                return true;
            }
            // Files up to 2 MiB (2 × 1024 × 1024 = 2,097,152 bytes) are compared byte for byte.
            // Larger ones of equal length fall back to write times.
            var small = now.Length <= 2L * 1024 * 1024;
            if (small
                ? !File.ReadAllBytes(now.FullName).AsSpan().SequenceEqual(File.ReadAllBytes(kept.FullName))
                : now.LastWriteTimeUtc > kept.LastWriteTimeUtc)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Saves a menu, video or music theme. The id comes back with the save's result. A failure
    /// before the save, or any exception, comes back with a null id.
    /// </summary>
    public static (string? Failed, string? ModId) Theme(MainViewModel main, GameProject project, object theme)
    {
        var author = main.Author;
        try
        {
            switch (theme)
            {
                // This case has to stay above the plain menu case, so a menu with a recorded
                // problem is never saved.
                case MenuThemeItem menu when menu.Problem.Length > 0:
                    return (menu.Problem, null);
                case MenuThemeItem menu:
                {
                    var id = MenuThemeLibrary.IdFor(menu, author);
                    var plan = ProjectSaver.PlanFor(menu.Name, project, id);
                    var made = MenuThemeLibrary.Mod(menu, id, author, ProjectSaver.NextVersion(plan));
                    return (ProjectSaver.SaveFiles(plan, made.Item1, made.Item2, menu.Name), id);
                }
                case VideoThemeItem video:
                {
                    var problems = VideoThemeLibrary.Checks(main.Home, main.Link, video);
                    // A null list of problems counts as passing.
                    if (problems is not null && problems.Count > 0)
                    {
                        return ("Fix its checks first: " + string.Join(" ", problems), null);
                    }
                    var id = VideoThemeLibrary.IdFor(video, author);
                    var plan = ProjectSaver.PlanFor(video.Name, project, id);
                    var made = VideoThemeLibrary.Mod(main.Home, main.Link, video, id, author, ProjectSaver.NextVersion(plan));
                    return (ProjectSaver.SaveFiles(plan, made.Item1, made.Item2, video.Name), id);
                }
                case MusicThemeItem music:
                {
                    var problems = MusicThemeLibrary.Checks(main.Home, main.Link, music);
                    if (problems is not null && problems.Count > 0)
                    {
                        return ("Fix its checks first: " + string.Join(" ", problems), null);
                    }
                    var id = MusicThemeLibrary.IdFor(music, author);
                    var plan = ProjectSaver.PlanFor(music.Name, project, id);
                    var made = MusicThemeLibrary.Mod(main.Home, main.Link, music, id, author, ProjectSaver.NextVersion(plan));
                    return (ProjectSaver.SaveFiles(plan, made.Item1, made.Item2, music.Name), id);
                }
                default:
                    return ("That isn't a theme.", null);
            }
        }
        catch (Exception ex)
        {
            return (ex.Message, null);
        }
    }

    // Is any of an arena's files newer than what's in this copy already.
    private static bool ArenaIsNewer(MainViewModel main, ArenaItem item, string id, InstalledCopy copy)
    {
        try
        {
            // Built at the copy's own version so only content differs; a failure keeps the copy.
            using var made = ArenaMod.Mod(main.Home, null, item, id, main.Author, copy.Version, null);
            return IsNewer(made.Files, copy.Folder);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Switches on an unchanged arena copy. Otherwise it builds the arena again with the game's
    /// fly-ins and saves it.
    /// </summary>
    public static async System.Threading.Tasks.Task<(string? Failed, string ModId, string Folder)> ArenaAsync(
        MainViewModel main, GameProject project, ArenaItem item, bool refresh = false)
    {
        var id = ArenaMod.IdFor(item, main.Author);
        var folder = "arenas/" + ModExport.SafeName(item.Name);
        var copy = ProjectSaver.Copies(project).FirstOrDefault(c => c.Id == id);
        if (!refresh && copy is not null && Directory.Exists(Path.Combine(copy.Folder, folder)) && !ArenaIsNewer(main, item, id, copy))
        {
            ProjectSaver.TurnOnCopy(project, copy);
            return (null, id, folder);
        }
        // Fly-ins that can't be loaded leave landing null, and the arena is built without them.
        IReadOnlyList<GameFlyIn>? landing = null;
        try
        {
            landing = await main.LoadGameFlyInsAsync();
        }
        catch
        {
        }
        try
        {
            var plan = ProjectSaver.PlanFor(item.Name, project, id);
            // made is disposed only at the end of this block, after SaveFiles has copied its
            // files.
            using var made = ArenaMod.Mod(main.Home, landing, item, id, main.Author,
                ProjectSaver.NextVersion(plan), null);
            var error = ProjectSaver.SaveFiles(plan, made.ModJson, made.Files, item.Name);
            return (error, id, folder);
        }
        catch (Exception ex)
        {
            return (ex.Message, id, folder);
        }
    }
}

// Which PC copy the wear part of a save button points at, as the save's patch
// names it: Game above 0 for the one in the game's own save, or else the
// attire of a mod's wrestler folder.
// Immutable.
public sealed record SlotPlace(string Mod, string Wrestler, int Attire, int Game)
{
    /// <summary>
    /// The attire goes into Game, so IsGame holds only for attire 1 or more. Read passes only
    /// those.
    /// </summary>
    public static SlotPlace Own(int attire) => new("", "", 0, attire);

    /// <summary>
    /// Records compare by value, so ids are lowercased, folders get '/' and lose slashes at either
    /// end, and attire is raised to at least 1. For example, "\wrestlers\Ace\" becomes
    /// "wrestlers/Ace".
    /// </summary>
    public static SlotPlace Of(string modId, string wrestlerFolder, int attire) =>
        new(modId.ToLowerInvariant(), wrestlerFolder.Replace('\\', '/').Trim('/'), Math.Max(attire, 1), 0);

    public bool IsGame => Game > 0;
}

// Which PC copy the arena part of a stages save points at, as the save's patch
// names it — the wear trick with one level fewer: the mod and the arena's
// folder in it.
// Immutable.
public sealed record StagePlace(string Mod, string Arena)
{
    /// <summary>
    /// Same normalising as SlotPlace.Of, so equal places compare equal.
    /// </summary>
    public static StagePlace Of(string modId, string arenaFolder) =>
        new(modId.ToLowerInvariant(), arenaFolder.Replace('\\', '/').Trim('/'));
}

// A wrestler's place among the game's own names, in the order its save is
// filled from: name, 0 where it's taken over one in the game's own names, or
// a number where it's new.
// Immutable.
public sealed record OrderEntry(string Name, int New)
{
    public static OrderEntry Named(string name) => new(name, 0);

    /// <summary>
    /// Name stays empty. IsNew needs number 1 or more, and Order only passes those.
    /// </summary>
    public static OrderEntry Added(int number) => new("", number);

    public bool IsNew => New > 0;
}
