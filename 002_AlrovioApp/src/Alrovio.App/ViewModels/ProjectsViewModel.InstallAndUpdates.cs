/*
 * Installs a picked wrestler, arena, theme or downloaded package into the open project and places
 * it in the rows the user chose. It also finds, confirms and runs updates for copies already
 * installed. ConfirmInstall writes the mod's files first, then reads the project again, applies
 * each row's choice to _list, saves and refreshes. FindUpdates fills _updates with one plan per
 * copy folder name. Update, UpdateAll and UpdateFor pass folder names to RunUpdatesAsync, which
 * first asks when an update would drop attire places and keeps the folders in _askFolders so
 * ConfirmUpdateAsk can rerun it with asked set.
 */
namespace Alrovio.App.ViewModels;

using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public partial class ProjectsViewModel : ObservableObject
{
    [RelayCommand]
    private async Task ConfirmInstall()
    {
        // Held in a local so every step, including those after the arena await, works on the same
        // project.
        var project = _project;
        if (project is null) return;
        // A project still read from its mods keeps that list as it is now, so what goes in is placed once.
        if (!_ownList) Save();
        bool menus = false, videos = false, music = false;
        // Maps each where-row to the folder its installed files went to; the package path fills
        // every row, the wrestler and arena paths only the first row.
        var folders = new Dictionary<WhereRow, string>();
        string slotId;
        // A pending downloaded package is installed in preference to whatever _adding holds.
        if (_package is { } pack)
        {
            DownloadedMod mod;
            // The third argument tells Import whether the package already exists; a failure sets
            // Error and stops before anything is saved.
            try { mod = DownloadLibrary.Import(_main.Home, pack, pack.Existing is not null); }
            catch (Exception ex) { Error = "Couldn't bring it into the kit: " + ex.Message; return; }
            string? saved = ProjectSaver.SaveFiles(
                ProjectSaver.PlanFor(mod.Name, project, mod.Id), DownloadLibrary.ModJson(mod),
                DownloadLibrary.Files(mod), mod.Name);
            // SaveFiles returns null on success, otherwise a message that is shown and ends the
            // install.
            if (saved is not null) { Error = saved; return; }
            slotId = mod.Id;
            (menus, videos, music) = (mod.HasMenus, mod.HasVideos, mod.HasMusic);
            foreach (var row in WhereRows) folders[row] = row.Folder;
            // Cleared so a later install does not pick up the same package again.
            _package = null;
        }
        else
        {
            string? failed;
            switch (_adding)
            {
                case RosterWrestler wrestler:
                    (failed, slotId, var folder) = ProjectInstall.Wrestler(_main.Home, project, wrestler, _main.Author);
                    folders[WhereRows[0]] = folder;
                    break;
                case ArenaItem arena:
                    (failed, slotId, var arenaFolder) = await ProjectInstall.ArenaAsync(_main, project, arena);
                    folders[WhereRows[0]] = arenaFolder;
                    break;
                default:
                    (failed, var themeId) = ProjectInstall.Theme(_main, project, _adding!);
                    // A theme with no id leaves an empty slot id.
                    slotId = themeId ?? "";
                    break;
            }
            if (failed is not null) { Error = failed; return; }
            // These type tests decide which project-wide theme entries receive the slot id once
            // the rows are applied.
            menus = _adding is MenuThemeItem;
            videos = _adding is VideoThemeItem;
            music = _adding is MusicThemeItem;
        }
        InstallOpen = false;
        // When updating, the copy keeps its existing placements, so the row choices are not
        // applied.
        if (_updating)
        {
            _main.Message = "Installed: it keeps its places.";
            Refresh();
            return;
        }
        // The project is read again before rows are applied, and the Save below writes the result.
        ReadProject();
        foreach (var row in WhereRows)
        {
            string folder = folders[row];
            if (row.IsArena)
            {
                // An arena row becomes one stage place; "In place of X" maps X to a venue and sets
                // it only when a current stage has that venue, otherwise the row changes nothing.
                var place = StagePlace.Of(slotId, folder);
                if (row.Choice == NewPlaceChoice) _list.NewPlaces.Add(place);
                else if (row.Choice.StartsWith("In place of "))
                {
                    var venue = ArenaMod.PlaceOf(row.Choice["In place of ".Length..]);
                    var stage = _stages.FirstOrDefault(s => s.Venue == venue);
                    if (stage is not null) _list.SetStage(stage.Venue, place);
                }
                continue;
            }
            if (row.Choice == NewSlotChoice)
            {
                // A new slot is added only when the copy yields at least one place; a row with a
                // preview swaps its "?incoming" places for places in this copy, otherwise it makes
                // one place per listed attire.
                if (copyAttires(folder) is { Count: > 0 } scripts) _list.NewSlots.Add(scripts);
                continue;
            }
            var target = TargetSlot(row);
            if (target is null) continue;
            // For a new slot the index follows the key's first four characters, so a key ending in
            // "2" replaces NewSlots[2]; existing slots go through SlotRules.Set with the target's
            // count.
            if (target.IsNew) _list.NewSlots[int.Parse(target.Key[4..])] = copyAttires(folder);
            else SlotRules.Set(_list, target.Short, copyAttires(folder), target.Count);
            // Only the last row's target is remembered.
            _picked = target.Key;

            // The row's places once installed: the preview's own, each incoming attire as the copy has it.
            List<SlotPlace> copyAttires(string folder) => row.Result is { } result
                ? result.Select(p => p.Mod == "?incoming" ? SlotPlace.Of(slotId, folder, p.Attire) : p).ToList()
                : row.Attires.Select(a => SlotPlace.Of(slotId, folder, a)).ToList();
        }
        if (menus) _list.Menus = slotId;
        if (videos) _list.Videos = slotId;
        if (music) _list.Music = slotId;
        Save();
        Refresh();
        // Turns the title into a status line, for example "Install X into Y" becomes "X is in Y.".
        _main.Message = InstallTitle.Replace("Install ", "").Replace("Add ", "")
            .Replace(" into ", " is in ").Replace(" to ", " is in ") + ".";
    }

    // ── Installed ─────────────────────────────────────────────────────────
    public bool IsInstalled => Tab == "INSTALLED";

    [RelayCommand] private void ShowInstalled() => Tab = "INSTALLED";

    public bool FilterAll => InstalledFilter == "ALL";
    public bool FilterWrestlers => InstalledFilter == "WRESTLERS";
    public bool FilterArenas => InstalledFilter == "ARENAS";
    public bool FilterThemes => InstalledFilter == "THEMES";
    public bool FilterMoves => InstalledFilter == "MOVES";

    [RelayCommand]
    private void FilterInstalled(string? kind)
    {
        // A null kind resets the filter to ALL.
        InstalledFilter = kind ?? "ALL";
        ReadInstalled();
    }

    /// <summary>
    /// Substring tests skip the first letter so both cases match, e.g. "Wrestler" and "wrestler";
    /// MOVES also takes animation kinds, and any other filter passes everything.
    /// </summary>
    private bool InFilter(string kind) => InstalledFilter switch
    {
        "WRESTLERS" => kind.Contains("restler"),
        "ARENAS" => kind.Contains("rena"),
        "THEMES" => kind.Contains("theme"),
        "MOVES" => kind.Contains("ove") || kind.Contains("nimation"),
        _ => true,
    };

    /// <summary>Every file as a forward-slashed path, or null when they can't be read.</summary>
    private static List<string>? Paths(Func<IEnumerable<(string Path, string Data)>> files)
    {
        // Any exception while enumerating gives null, which Lost treats as nothing lost.
        try { return [.. files().Select(f => f.Path.Replace('\\', '/'))]; }
        catch { return null; }
    }

    /// <summary>
    /// Returns the non-game places in slots and new slots that point to the plan's copy and whose
    /// attire has no folder in the new files.
    /// </summary>
    private List<SlotPlace> Lost(UpdatePlan plan)
    {
        if (plan.Paths is not { } paths) return [];
        // A place of this copy is lost when the new files have no folder for its attire.
        bool Kept(SlotPlace p)
        {
            // With wrestler "w", attire 2 is kept if any path starts "w/attires/2/"; attire 1 is
            // also kept when the wrestler has files but no attires folder at all.
            var under = paths.Where(f => f.StartsWith(p.Wrestler + "/", StringComparison.OrdinalIgnoreCase)).ToList();
            return under.Any(f => f.StartsWith($"{p.Wrestler}/attires/{p.Attire}/", StringComparison.OrdinalIgnoreCase))
                || (p.Attire == 1 && under.Count > 0 && !under.Any(f => f.StartsWith(p.Wrestler + "/attires/", StringComparison.OrdinalIgnoreCase)));
        }
        // Distinct because one place can sit in several slots.
        return _list.Slots.SelectMany(x => x.Places).Concat(_list.NewSlots.SelectMany(x => x))
            .Where(p => !p.IsGame && p.Mod.Equals(plan.Copy.Id, StringComparison.OrdinalIgnoreCase) && !Kept(p))
            .Distinct().ToList();
    }

    private async Task RunUpdatesAsync(List<string> folders, bool asked)
    {
        // Folders with no plan are skipped.
        var batch = folders.Where(_updates.ContainsKey).Select(f => _updates[f]).ToList();
        if (batch.Count == 0) return;
        var lost = batch.Select(p => (Plan: p, Spots: Lost(p))).ToList();
        // Asks only on the first pass and only when something would be lost, writing one line for
        // every slot that holds each lost place.
        if (!asked && lost.Any(x => x.Spots.Count > 0))
        {
            UpdateAskLines.Clear();
            foreach (var (plan, spots) in lost)
                foreach (var p in spots)
                {
                    // The wrestler is shown by the last segment of its path, in upper case.
                    string wrestler = Path.GetFileName(p.Wrestler.TrimEnd('/')).ToUpperInvariant();
                    foreach (var slot in _list.Slots.Where(x => x.Places.Contains(p)).Select(x => x.Wrestler)
                        .Concat(_list.NewSlots.Where(x => x.Contains(p)).Select(_ => NewSlotChoice)))
                        UpdateAskLines.Add($"{slot} loses attire {p.Attire} of {wrestler}: " +
                            $"the new {plan.Copy.Name.ToUpperInvariant()} doesn't have it.");
                }
            UpdateAskTitle = batch.Count == 1 ? $"Update {batch[0].Copy.Name.ToUpperInvariant()}?" : $"Update {batch.Count} mods?";
            // Kept so ConfirmUpdateAsk can run the same batch with asked set.
            _askFolders = folders;
            UpdateAskOpen = true;
            return;
        }
        string error = "";
        // Every plan runs even after a failure; only the last error message is kept.
        foreach (var plan in batch) if (await plan.Run() is { } e) error = e;

        var gone = lost.SelectMany(x => x.Spots).ToHashSet();
        // Lost places are pruned only when no plan failed; slots left empty are dropped entirely.
        if (gone.Count > 0 && error.Length == 0)
        {
            ReadProject();
            var slots = _list.Slots
                .Select(x => (x.Wrestler, Kept: x.Places.Where(p => !gone.Contains(p)).ToList()))
                .Where(x => x.Kept.Count > 0).ToList();
            _list.Slots.Clear(); _list.Slots.AddRange(slots);
            var news = _list.NewSlots.Select(x => x.Where(p => !gone.Contains(p)).ToList()).Where(x => x.Count > 0).ToList();
            _list.NewSlots.Clear(); _list.NewSlots.AddRange(news);
            Save();
        }
        Refresh();
        Error = error;
    }

    [RelayCommand] private void CancelUpdateAsk() => UpdateAskOpen = false;

    [RelayCommand]
    private async Task ConfirmUpdateAsk()
    {
        UpdateAskOpen = false;
        await RunUpdatesAsync(_askFolders!, asked: true);
    }
    private void FindUpdates(GameProject project, List<InstalledCopy> copies)
    {
        // Keys compare case-insensitively, matching the folder names passed in by the commands.
        _updates = new Dictionary<string, UpdatePlan>(StringComparer.OrdinalIgnoreCase);
        // When copies share an id, the first one wins.
        var copyById = copies.GroupBy(c => c.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        string author = _main.Author;
        foreach (var item in RosterLibrary.List(_main.Home))
            try
            {
                // An item is skipped when it has no id, no installed copy, or files that IsNewer
                // does not judge newer than the copy's folder.
                if (RosterMod.IdOf(item) is not { } id || !copyById.TryGetValue(id, out var copy)) continue;
                if (!ProjectInstall.IsNewer(RosterMod.Mod(_main.Home, item, id, author, version: copy.Version, replaces: null).Files, copy.Folder)) continue;
                _updates[copy.FolderName] = new UpdatePlan(copy,
                    Paths(() => RosterMod.Mod(_main.Home, item, id, author, version: copy.Version, replaces: null).Files),
                    () => Task.FromResult(ProjectInstall.Wrestler(_main.Home, project, item, author, refresh: true).Failed));
            }
            catch { }
        foreach (var item in ArenaLibrary.List(_main.Home))
            try
            {
                if (ArenaMod.IdOf(item) is not { } id || !copyById.TryGetValue(id, out var copy)) continue;
                // The attempt is disposed after the check; arena plans carry null paths, so Lost
                // reports nothing for them.
                using var attempt = ArenaMod.Mod(_main.Home, null, item, id, author, copy.Version, null);
                if (!ProjectInstall.IsNewer(attempt.Files, copy.Folder)) continue;
                _updates[copy.FolderName] = new UpdatePlan(copy, null, async () => (await ProjectInstall.ArenaAsync(_main, project, item, refresh: true)).Failed);
            }
            catch { }
        foreach (var kind in new[] { "menus", "videos", "music" })
            foreach (var (_, id, thing, _) in LibraryThemes(kind))
                try
                {
                    if (id is null || !copyById.TryGetValue(id, out var copy)) continue;
                    var files = thing switch
                    {
                        MenuThemeItem theme => MenuThemeLibrary.Mod(theme, id, author, copy.Version).Item2,
                        VideoThemeItem theme => VideoThemeLibrary.Mod(_main.Home, _main.Link, theme, id, author, copy.Version).Item2,
                        MusicThemeItem theme => MusicThemeLibrary.Mod(_main.Home, _main.Link, theme, id, author, copy.Version).Files,
                        _ => null,
                    };
                    // Theme items of any other type give null files and are skipped.
                    if (files is null || !ProjectInstall.IsNewer(files, copy.Folder)) continue;
                    _updates[copy.FolderName] = new UpdatePlan(copy, null,
                        () => Task.FromResult(ProjectInstall.Theme(_main, project, thing).Failed));
                }
                catch { }
        // A downloaded mod whose version differs from the installed copy.
        foreach (var mod in DownloadLibrary.List(_main.Home))
            if (copyById.TryGetValue(mod.Id, out var copy) && mod.Version.Length > 0 && mod.Version != copy.Version
                && !_updates.ContainsKey(copy.FolderName))
                _updates[copy.FolderName] = new UpdatePlan(copy, Paths(() => DownloadLibrary.Files(mod)),
                    () => Task.FromResult(ProjectSaver.SaveFiles(ProjectSaver.PlanFor(mod.Name, project, mod.Id), DownloadLibrary.ModJson(mod),
                        DownloadLibrary.Files(mod), mod.Name)));
        // For example, 3 plans give "3 UPDATES" and 0 gives "0 UPDATES".
        HasUpdates = _updates.Count > 0;
        UpdatesText = _updates.Count == 1 ? "1 UPDATE" : $"{_updates.Count} UPDATES";
    }

    [RelayCommand]
    private async Task Update(InstalledRow? row)
    {
        if (row is null) return;
        await RunUpdatesAsync([row.Copy.FolderName], asked: false);
    }

    [RelayCommand]
    private Task UpdateAll() => RunUpdatesAsync([.. _updates.Keys], asked: false);

    /// <summary>Runs the update an attire card points to.</summary>
    [RelayCommand]
    private async Task UpdateFor(AttireCardRow? card)
    {
        // Cards without an update folder do nothing.
        if (card?.UpdateFolder is not { } folder) return;
        await RunUpdatesAsync([folder], asked: false);
    }

    private static System.Text.Json.Nodes.JsonObject? ModJson(InstalledCopy copy)
    {
        // Gives null when mod.json is missing, fails to parse or is not a JSON object, since
        // AsObject throws there.
        try { return System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(copy.Folder, "mod.json")))?.AsObject(); }
        catch { return null; }
    }

    /// <summary>
    /// Entries in an array or object; any other node counts as 0.
    /// </summary>
    private static int Count(System.Text.Json.Nodes.JsonNode node) => node switch
    {
        System.Text.Json.Nodes.JsonArray a => a.Count,
        System.Text.Json.Nodes.JsonObject o => o.Count,
        _ => 0,
    };
}
