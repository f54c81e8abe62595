/*
 * Builds the project screen's list of installed mods, runs the commands that turn mods on, off or
 * out, and handles copying, renaming and deleting whole projects, plus the fighter and stage order
 * and the four starters. Each Installed row is made from the project's copies, the copies that are
 * on, and what the loaded slots and stages place from each mod. The commands that change a project
 * end in Refresh, which reads the project again so rows, slots and warnings stay in step.
 * AskRemove keeps the chosen copy in _removing for ConfirmRemove to use, so removal always takes
 * those two calls in that order.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class ProjectsViewModel : ObservableObject
{
    // ---------- Installed ----------

    /// <summary>What a mod is, guessed from what it holds.</summary>
    private static string KindOf(InstalledCopy copy)
    {
        // The label is built from counts in the mod's JSON: new plus replaced wrestlers, then
        // arenas, then theme kinds, then moves, animations and movesets, joined with a dot. For
        // example, one new wrestler and two replaced arenas give "Wrestler · 2 arenas".
        JsonObject? mod = ModJson(copy);
        List<string> parts = new();
        Add(Count(mod?["new"]?["wrestlers"]) + Count(mod?["replace"]?["wrestlers"]), "Wrestler", "wrestlers");
        Add(Count(mod?["new"]?["arenas"]) + Count(mod?["replace"]?["arenas"]), "Arena", "arenas");
        foreach (string kind in ProjectConvert.ThemeKinds(copy))
        {
            parts.Add(char.ToUpperInvariant(ProjectConvert.Words(kind)[0]) + ProjectConvert.Words(kind)[1..]);
        }

        int moves = Count(mod?["new"]?["moves"]);
        if (moves > 0)
        {
            // A lone move reads "Move" only when it is all the mod holds; next to other parts it
            // reads "1 move". For example, a wrestler with three new moves gives "Wrestler · 3
            // moves".
            parts.Add(parts.Count == 0 && moves == 1 ? "Move" : moves == 1 ? "1 move" : $"{moves} moves");
        }

        int animations = Count(mod?["new"]?["animations"]) + Count(mod?["replace"]?["animations"]);
        // Animations are named only when there are no new moves, so a moves mod's own animations
        // don't add a second part.
        if (animations > 0 && moves == 0)
        {
            parts.Add(animations == 1 ? "Animation" : $"{animations} animations");
        }

        // Top-level wrestler entries count as movesets only when nothing else was found, so they
        // never lengthen a fuller label.
        if (Count(mod?["wrestlers"]) > 0 && parts.Count == 0)
        {
            parts.Add("Movesets");
        }

        return parts.Count > 0 ? string.Join(" · ", parts) : "Mod";

        // Captures parts; a count of one gives the singular label, more gives the number and the
        // plural, and zero adds nothing.
        void Add(int n, string one, string many)
        {
            if (n > 0)
            {
                parts.Add(n == 1 ? one : $"{n} {many}");
            }
        }
    }

    /// <summary>What a mod has to bring with it to work, as ids another mod
    /// can provide.</summary>
    private static List<string> NeedsOf(InstalledCopy copy) => ProjectRemoval.NeedsOf(copy);

    /// <summary>Whether a mod supplies the wrestler or arena a need names.</summary>
    private static bool Provides(InstalledCopy c, string need) => ProjectRemoval.Provides(c, need);

    /// <summary>What in this project a mod provides, as short lines.</summary>
    private List<string> UsesOf(InstalledCopy copy)
    {
        List<string> lines = new();

        // Positions are one-based and skip the game's own places. For a slot with three places
        // where only the second is from this mod, the line is "X's slot: attire 2"; if all three
        // are, it is just "X's slot".
        foreach (Slot s in _slots)
        {
            // Every place in the slot, not just the first.
            List<int> ats = s.Places
                .Select((p, i) => (p, i))
                .Where(x => !x.p.IsGame && x.p.Mod.Equals(copy.Id, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.i + 1)
                .ToList();
            if (ats.Count > 0)
            {
                lines.Add((s.IsNew ? $"New slot {s.Number}" : SlotRules.Possessive(s.Short.ToUpperInvariant()) + " slot")
                          + (ats.Count == s.Places.Count ? "" : ": attire " + string.Join(", ", ats)));
            }
        }

        // Only stages with an arena from this mod count; stages with no arena are skipped.
        foreach (Stage s in _stages.Where(s => s.Arena != null && s.Arena.Mod.Equals(copy.Id, StringComparison.OrdinalIgnoreCase)))
        {
            lines.Add(s.IsNew ? $"New place {s.Number}" : SlotRules.Possessive(s.Name) + " place");
        }

        foreach (string kind in new[] { "menus", "videos", "music" })
        {
            // A theme counts as used when the project's theme id for that kind is this copy's id.
            if (copy.Id.Equals(ThemeId(kind), StringComparison.OrdinalIgnoreCase))
            {
                lines.Add("The " + ProjectConvert.Words(kind));
            }
        }

        return lines;
    }

    private void ReadInstalled()
    {
        GameProject? project = _project;
        // With no project loaded, the list and the counts keep what they last showed.
        if (project == null) return;

        List<InstalledCopy> copies = ProjectSaver.Copies(project);
        List<InstalledCopy> on = ProjectPlaces.OnInOrder(project);
        // The set of on folder names is kept in _on, case-insensitive, for later lookups.
        _on = new HashSet<string>(on.Select(c => c.FolderName), StringComparer.OrdinalIgnoreCase);
        FindUpdates(project, copies);
        // Started fresh each read and filled below with one sentence for each on mod that has an
        // unmet need, whether or not its row passes the filter.
        _needProblems = new List<string>();

        string find = InstalledSearch.Trim();
        Installed.Clear();
        // Ids of every roster, arena and theme in the user's own library; OfType drops ids that
        // came back null.
        HashSet<string> custom = new(RosterLibrary.List(_main.Home).Select(RosterMod.IdOf).Concat(ArenaLibrary.List(_main.Home).Select(ArenaMod.IdOf)).Concat(LibraryThemes("menus").Concat(LibraryThemes("videos")).Concat(LibraryThemes("music")).Select(t => t.Item2)).OfType<string>(), StringComparer.OrdinalIgnoreCase);
        HashSet<string> downloaded = new(DownloadLibrary.List(_main.Home).Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
        // On copies come first in their own order, then the off ones; copies whose id is an
        // original are left out.
        foreach (InstalledCopy copy in on.Concat(copies.Where(c => !_on.Contains(c.FolderName))).Where(c => !IsOriginal(c.Id)))
        {
            bool isOn = _on.Contains(copy.FolderName);
            List<string> uses = UsesOf(copy);
            // Names of the other on mods that need something this copy provides.
            List<string> used = on.Where(o => o.FolderName != copy.FolderName && NeedsOf(o).Any(n => Provides(copy, n))).Select(o => o.Name.ToUpperInvariant()).ToList();

            string warn = "";
            InstalledCopy? fix = null;
            if (isOn)
            {
                // One it says its kit needs that nothing here provides.
                foreach (string? need in NeedsOf(copy))
                {
                    if (on.Any(o => o.FolderName != copy.FolderName && Provides(o, need)))
                    {
                        continue;
                    }

                    InstalledCopy? off = copies.FirstOrDefault(c => Provides(c, need));
                    warn = off != null ? "Needs " + off.Name.ToUpperInvariant() + ", which is off"
                        : "Needs " + need + ", which isn't in the project";
                    fix = off;
                    _needProblems.Add(copy.Name + " needs " + (off?.Name ?? need) + ".");
                    break;
                }
            }
            else if (uses.Count > 0)
            {
                // An off mod the project still places is flagged, and its fix is turning itself
                // on.
                warn = "Off · " + string.Join(" · ", uses) + " needs it";
                fix = copy;
            }

            // An off row shows who needs it; an on row shows its uses, else who uses it, else "Not
            // placed".
            string line = !isOn ? used.Count > 0 ? "Off · needed by " + string.Join(", ", used) : "Off"
                : uses.Count > 0 ? string.Join(" · ", uses)
                : used.Count > 0 ? "Used by " + string.Join(", ", used)
                : "Not placed";

            // Custom and Downloaded are about where a mod came from rather than
            // what it is.
            string source = custom.Contains(copy.Id) && !downloaded.Contains(copy.Id) ? "CUSTOM"
                : downloaded.Contains(copy.Id) ? "DOWNLOADED" : "IN THIS PROJECT";

            InstalledRow row = new()
            {
                Copy = copy,
                Kind = KindOf(copy),
                Source = source,
                IsCustom = source == "CUSTOM",
                Line = line,
                IsOn = isOn,
                Warn = warn,
                FixCopy = fix,
                HasUpdate = _updates.ContainsKey(copy.FolderName),
            };
            // Rows are built before filtering, so the kind filter and the search only hide rows.
            // The search matches the name or the kind, ignoring case.
            if (InFilter(row.Kind) && (find.Length == 0 || row.Name.Contains(find, StringComparison.OrdinalIgnoreCase) || row.Kind.Contains(find, StringComparison.OrdinalIgnoreCase)))
            {
                Installed.Add(row);
            }
        }

        // The project is right about the count whatever the search is.
        InstalledCount = copies.Count(c => !IsOriginal(c.Id)).ToString();
        InstalledHeading = $"IN {project.Name.ToUpperInvariant()} · {copies.Count} · {on.Count} ON";
    }

    /// <summary>
    /// Reads the project again, then redraws the slots, so every change shows up in both the rows
    /// and the slots.
    /// </summary>
    private void Refresh()
    {
        ReadProject();
        ShowSlots();
    }

    [RelayCommand]
    private void ToggleInstalled(InstalledRow? row)
    {
        GameProject? project = _project;
        if (row == null || project == null) return;

        // A row that is on is turned off; an off row is turned on, then everything is read again.
        if (row.IsOn)
        {
            ProjectSaver.TurnOff(project, row.Copy);
        }
        else
        {
            ProjectSaver.TurnOnCopy(project, row.Copy);
        }
        Refresh();
    }

    /// <summary>Turns on the copy a row's warning asks for.</summary>
    [RelayCommand]
    private void FixInstalled(InstalledRow? row)
    {
        if (row?.FixCopy == null) return;
        GameProject? p = _project;
        if (p == null) return;
        ProjectSaver.TurnOnCopy(p, row.FixCopy);
        Refresh();
    }

    /// <summary>Turns on the copy an attire card's problem offers.</summary>
    [RelayCommand]
    private void TurnOnFor(AttireCardRow? card)
    {
        if (card?.FixCopy == null) return;
        GameProject? p = _project;
        if (p == null) return;
        ProjectSaver.TurnOnCopy(p, card.FixCopy);
        Refresh();
    }

    /// <summary>Says what a removal takes down with it, before it is done.</summary>
    [RelayCommand]
    private void AskRemove(InstalledRow? row)
    {
        GameProject? project = _project;
        if (row == null || project == null) return;

        // Kept for ConfirmRemove. The dialog lists each place that would lose the copy, then each
        // copy PlanDrops says would be left with no use once this one goes.
        _removing = row.Copy;
        RemoveTitle = $"Remove {row.Name} from {project.Name}?";
        RemoveLines.Clear();
        foreach (string line in UsesOf(row.Copy))
        {
            RemoveLines.Add(line + " loses it");
        }

        List<InstalledCopy> orphans = PlanDrops(project, Array.Empty<InstalledCopy>(), new() { row.Copy });
        foreach (InstalledCopy o in orphans)
        {
            RemoveLines.Add(o.Name.ToUpperInvariant() + " is removed too, nothing else uses it");
        }

        RemoveOpen = true;
    }

    [RelayCommand]
    private void CancelRemove()
    {
        RemoveOpen = false;
    }

    [RelayCommand]
    private void ConfirmRemove()
    {
        RemoveOpen = false;
        InstalledCopy? copy = _removing;
        GameProject? project = _project;
        if (copy == null || project == null) return;

        // Measured first, while the places still name the copy; it decides below whether the list
        // is saved.
        bool hadUses = UsesOf(copy).Count > 0;
        ProjectRemoval.TakeOut(_list!, [copy.Id], GameWrestler, false);
        List<InstalledCopy> drop = PlanDrops(project, Array.Empty<InstalledCopy>(), new() { copy });
        List<string> dropped = new();
        // Only copies actually removed are named, so the message appears only when something
        // beyond the chosen copy went too.
        if (RemoveCopy(project, copy))
        {
            dropped.Add(copy.Name.ToUpperInvariant());
        }

        foreach (InstalledCopy c in drop)
        {
            if (RemoveCopy(project, c))
            {
                dropped.Add(c.Name.ToUpperInvariant());
            }
        }

        if (dropped.Count > 1)
        {
            _main.Message = DroppedMessage(dropped, project.Name);
        }

        // Both selections are cleared before Refresh redraws.
        _picked = "";
        _stagePicked = "";
        // The list is saved only when the copy had places in the project or _ownList is set.
        if (hadUses || _ownList)
        {
            Save();
        }
        Refresh();
    }

    // ---------- Copy, rename, delete ----------

    /// <summary>Whether a copy, rename or delete is open.</summary>
    public bool ManageOpen => CopyingProject || RenamingProject || DeletingProject;
    public bool ManageNaming => CopyingProject || RenamingProject;

    public string ManageTitle => CopyingProject ? "Copy " + ProjectName
        : RenamingProject ? "Rename " + ProjectName
        : DeletingProject ? "Delete " + ProjectName + ", its mods and its saves?"
        : "";

    /// <summary>
    /// Empty when there is no game link, no copy or rename open, or no name typed yet. Renaming
    /// passes the current name to CheckName; copying passes null.
    /// </summary>
    public string ManageNameProblem
    {
        get
        {
            RecompLink? game = _main.Link;
            if (game == null || !ManageNaming || ManageName.Length == 0) return "";
            return ProjectManage.CheckName(game, ManageName, RenamingProject ? ProjectName : null) ?? "";
        }
    }

    public bool HasManageNameProblem => ManageNameProblem.Length > 0;
    public bool CanManageName => ManageName.Length > 0 && !HasManageNameProblem;

    /// <summary>Whether the game is running; says so if it is.</summary>
    private bool GameOpen()
    {
        Process? game = GameTest.RunningGame();
        if (game == null) return false;
        game.Dispose();
        _main.Message = "Close the game first.";
        return true;
    }

    [RelayCommand]
    private void AskCopyProject()
    {
        if (_project == null || _main.Link is not { } game || GameOpen()) return;
        // The suggested name is the project's name plus " copy" in capitals, passed through
        // FreeName.
        ManageName = ProjectManage.FreeName(game, (ProjectName + " copy").ToUpperInvariant());
        ManageError = "";
        CopyingProject = true;
    }

    [RelayCommand]
    private void AskRenameProject()
    {
        if (_project == null || GameOpen()) return;
        ManageName = ProjectName.ToUpperInvariant();
        ManageError = "";
        RenamingProject = true;
    }

    [RelayCommand]
    private void AskDeleteProject()
    {
        if (_project == null || GameOpen()) return;
        ManageError = "";
        DeletingProject = true;
    }

    [RelayCommand]
    private void CancelManage()
    {
        // Closes the dialog by clearing all three modes at once.
        CopyingProject = RenamingProject = DeletingProject = false;
    }

    [RelayCommand]
    private async Task ConfirmManage()
    {
        // The game is checked again here, since it may have been started after the dialog opened.
        if (_project == null || _main.Link is not { } game || GameOpen()) return;
        string name = ManageName, from = _project.Name;

        if (CopyingProject)
        {
            string? error = ProjectManage.Copy(game, from, name);
            // On error the dialog stays open and shows the error, and nothing is reloaded.
            if (error != null)
            {
                ManageError = error;
                return;
            }
            CopyingProject = false;
            _picked = "";
            // The copy is opened under its new name before the project list is refreshed.
            await ReloadAsync(name);
            _main.RefreshProjects();
            _main.Message = name + " is made, a copy of " + from + ".";
        }
        else if (RenamingProject)
        {
            string? error = ProjectManage.Rename(game, from, name);
            if (error != null)
            {
                ManageError = error;
                return;
            }
            RenamingProject = false;
            await ReloadAsync(name);
            _main.RefreshProjects();
            _main.Message = "Renamed to " + name + ".";
        }
        else if (DeletingProject)
        {
            string? error = ProjectManage.Delete(game, from);
            if (error != null)
            {
                ManageError = error;
                return;
            }
            DeletingProject = false;

            // Opening it again would find nothing behind its name, and save a
            // project that is not there.
            JsonObject settings = _main.Home.LoadSettings();
            // The saved current project is forgotten only when it names the deleted one, ignoring
            // case.
            string? current = settings["project"]?.ToString();
            if (current != null && current.Equals(from, StringComparison.OrdinalIgnoreCase))
            {
                settings.Remove("project");
                _main.Home.SaveSettings(settings);
            }

            // With the project gone, the view goes back to the project list, filled from what is
            // left on disk.
            _project = null;
            _picked = "";
            ProjectName = "";
            ShowList = true;
            List<GameProject> rest = ProjectSaver.List(game);
            FillCards(rest, null);
            HasProjects = rest.Count > 0;
            _main.Project = null;
            _main.RefreshProjects();
            _main.Message = from + " is deleted.";
        }
    }

    // ---------- Order ----------

    public bool IsOrder => Tab == "ORDER";

    [RelayCommand]
    private void ShowOrder() => Tab = "ORDER";

    /// <summary>A fighter's name in the order: its short name in capitals.</summary>
    private static string FighterName(Slot s) => s.Short.ToUpperInvariant();

    /// <summary>The number of a new slot, read from its key.</summary>
    private int NewSlotNumber(Slot s) => int.Parse(s.Key[4..]) + 1;

    private OrderEntry EntryOf(Slot s) =>
        s.IsNew ? OrderEntry.Added(NewSlotNumber(s)) : OrderEntry.Named(FighterName(s));

    /// <summary>The slots in the written order, then every slot it leaves out.
    /// A named entry matches a slot's short name or its game name.</summary>
    private List<Slot> FighterOrdered()
    {
        List<Slot> ordered = new();
        // Each written entry claims its first matching slot; entries that match nothing or a slot
        // already taken are skipped. Slots not named follow in _slots order: with slots A, B, C
        // and the order B, A, the result is B, A, C.
        foreach (OrderEntry e in _list!.FighterOrder ?? new())
        {
            Slot? s = e.IsNew
                ? _slots.FirstOrDefault(s => s.IsNew && NewSlotNumber(s) == e.New)
                : _slots.FirstOrDefault(s => !s.IsNew && (s.Short.Equals(e.Name, StringComparison.OrdinalIgnoreCase)
                    || _game.Any(g => g.Item1 == s.Short && g.Item2.Equals(e.Name, StringComparison.OrdinalIgnoreCase))));
            if (s != null && !ordered.Contains(s)) ordered.Add(s);
        }
        ordered.AddRange(_slots.Where(s => !ordered.Contains(s)));
        return ordered;
    }

    private static string StageNameOf(Stage s) => s.Name.ToUpperInvariant();

    private int NewPlaceNumber(Stage s) => int.Parse(s.Key[4..]) + 1;

    private OrderEntry EntryOf(Stage s) =>
        s.IsNew ? OrderEntry.Added(NewPlaceNumber(s)) : OrderEntry.Named(StageNameOf(s));

    private List<Stage> StageOrdered()
    {
        List<Stage> ordered = new();
        // Works like FighterOrdered, but named entries match only the stage's name.
        foreach (OrderEntry e in _list!.StageOrder ?? new())
        {
            Stage? s = e.IsNew
                ? _stages.FirstOrDefault(s => s.IsNew && NewPlaceNumber(s) == e.New)
                : _stages.FirstOrDefault(s => !s.IsNew && s.Name.Equals(e.Name, StringComparison.OrdinalIgnoreCase));
            if (s != null && !ordered.Contains(s)) ordered.Add(s);
        }
        ordered.AddRange(_stages.Where(s => !ordered.Contains(s)));
        return ordered;
    }

    /// <summary>The four starting fighters: each written start that is a known
    /// starter, else the game's own for that place.</summary>
    private List<string> Starters()
    {
        List<string> names = new();
        // For each of the four places, the written start is looked up as a game wrestler. It is
        // replaced by the game's own starter for that place when unknown, repeated or not a
        // starter. For example, starts "X", "X" seat X first and GameStarters[1] second.
        for (int i = 0; i < 4; i++)
        {
            string current = _list!.FighterStarts?.ElementAtOrDefault(i) ?? "";
            string? named = GameWrestler(current)?.Item1.ToUpperInvariant();
            if (named == null || names.Contains(named) || !StarterNames().Contains(named))
            {
                named = GameStarters[i];
            }
            if (names.Contains(named))
            {
                // The same name is never seated twice.
                named = GameStarters.First(g => !names.Contains(g));
            }
            names.Add(named);
        }
        return names;
    }

    /// <summary>The names that can start: the unlocked starters, then every
    /// standard wrestler, by their game names.</summary>
    private List<string> StarterNames()
    {
        List<string> names = new();
        // Unlocked starters come first, then the standard wrestlers. Names the game doesn't know
        // and repeats are skipped, and each name is kept in capitals.
        foreach (string want in StartUnlocked.Concat(StandardWrestlers.All().Select(w => w.Name)))
        {
            if (GameWrestler(want) is { } found && !names.Contains(found.Item1.ToUpperInvariant()))
            {
                names.Add(found.Item1.ToUpperInvariant());
            }
        }
        return names;
    }
}
