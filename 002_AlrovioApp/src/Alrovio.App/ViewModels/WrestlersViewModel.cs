/*
 * Backs the page that lists the user's own wrestler profiles from the tool's home. It filters them
 * by a word search, keeps one selected, and runs a single dialog for create, rename, duplicate and
 * delete. Reload rebuilds the full list and Filter rebuilds the visible Rows, putting the
 * selection back by folder. Each selection change refreshes the "used by" list and the enabled
 * state of the selection commands. The game's own wrestlers are read lazily, once, and feed the
 * start picker for a new profile; Confirm carries out whichever dialog is open, then reloads with
 * the result selected.
 */
using System.Collections.ObjectModel;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

// Wrestlers → Custom: the library itself. One folder per profile in the
// tool's home.
public partial class WrestlersViewModel : ObservableObject
{
    /// <summary>
    /// The shared main view model: the home folder, game loading, status messages, projects and
    /// sharing all go through it.
    /// </summary>
    private readonly MainViewModel _main;

    public WrestlerFacts? Facts { get; private set; }
    public ObservableCollection<WrestlerRow> Rows { get; } = new();
    public ObservableCollection<StartChoice> StartChoices { get; } = new();
    /// <summary>
    /// Every profile, unfiltered; Rows is only the subset that matches Search, and Filter rebuilds
    /// it from this list.
    /// </summary>
    private List<WrestlerRow> _all = new();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _gameLoading;
    [ObservableProperty] private string _gameProblem = "";

    /// <summary>
    /// Changing the selection raises change for every Selected* display property and re-evaluates
    /// CanExecute on each command that needs a selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelected), nameof(SelectedHeading),
        nameof(SelectedShort), nameof(SelectedGameName), nameof(SelectedSource),
        nameof(SelectedSaved))]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand), nameof(AskDeleteCommand),
        nameof(AddToProjectCommand), nameof(ExportCommand), nameof(AskRenameCommand),
        nameof(AskDuplicateCommand), nameof(OpenFolderCommand))]
    private WrestlerRow? _selected;

    public UsedByList UsedBy { get; } = new();

    // Create / rename / duplicate / delete, a dialog the page carries.
    // Delete is the exception GameData's never is: these profiles the
    // tool made, which a project uses only by copy.
    public enum DialogKind { None, Create, Rename, Duplicate, Delete }

    /// <summary>
    /// Which dialog is open, with None meaning closed; a change refreshes every dialog-derived
    /// property the page binds to.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(IsCreate), nameof(IsName),
        nameof(IsDuplicate), nameof(IsDelete), nameof(DialogTitle), nameof(ConfirmText),
        nameof(NameProblem), nameof(HasNameProblem), nameof(CanConfirm))]
    private DialogKind _dialog = DialogKind.None;

    [ObservableProperty] private string _dialogError = "";
    [ObservableProperty] private string _dialogName = "";
    /// <summary>
    /// The last name PickStart filled in by itself, kept so a suggested name can be told apart from
    /// one the user typed.
    /// </summary>
    private string _autoName = "";

    /// <summary>
    /// Newline-joined names of roster wrestlers that use the selected profile, set by AskDelete;
    /// while it is non-empty, delete cannot be confirmed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private string _deleteUsers = "";

    /// <summary>
    /// The start for Create: its Value is a StartChoice for a game wrestler or a WrestlerItem for
    /// one of yours, and Confirm branches on which.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartText), nameof(CanConfirm))]
    private PickChoice? _start;

    public WrestlersViewModel(MainViewModel main)
    {
        _main = main;
        // Choices made in the picker are routed to PickStart, which also suggests a name.
        StartPicker = new ChoicePicker { Picked = PickStart };
        Reload();
    }

    // pick is the folder to keep the selection on; with none, the
    // selection stays if its folder is still there.
    public void Reload(string? pick = null)
    {
        // A row's author is the profile's own, else the author of the download it came from
        // (looked up by FromId), else null.
        var authors = DownloadLibrary.Authors(_main.Home);
        _all = WrestlerLibrary.List(_main.Home).Select(w => new WrestlerRow
        {
            Item = w,
            Author = w.Author ?? (w.FromId != null ? authors.GetValueOrDefault(w.FromId) : null)
        }).ToList();
        // An explicit pick wins over the current selection's folder.
        var keep = pick ?? Selected?.Item.Folder;
        Filter(keep);
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased, so "Mr. T-1" becomes "mrt1" and matching ignores
    /// case, spaces and punctuation.
    /// </summary>
    private static string Letters(string text)
        => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    partial void OnSearchChanged(string value) => Filter(Selected?.Item.Folder);

    private void Filter(string? keep)
    {
        // Words that Letters empties entirely, such as "-", are dropped; an empty search gives no
        // words, and All over no words is true, so every row shows.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(Letters).Where(w => w.Length > 0).ToList();
        Rows.Clear();
        foreach (var row in _all)
        {
            // Spaces are stripped from the haystack too, so a word can match across the name,
            // short name and source; "bigjo" would match "Big" followed by "Jo…".
            var hay = Letters(row.Name + " " + row.Item.ShortName + " " + row.Source);
            if (words.All(hay.Contains)) Rows.Add(row);
        }
        // Keeps the selection by folder if that row is still visible, else takes the first row,
        // else null when nothing matches.
        Selected = Rows.FirstOrDefault(r => r.Item.Folder == keep) ?? Rows.FirstOrDefault();
        // These depend on _all and Rows, which raise no change of their own, so they are announced
        // by hand.
        foreach (var prop in new[] { nameof(HasYours), nameof(HasRows),
                     nameof(NothingMatches), nameof(NothingMatchesText) })
            OnPropertyChanged(prop);
    }

    public bool HasYours => _all.Count > 0;
    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// Separates an empty library (HasYours false) from a search that hides every profile.
    /// </summary>
    public bool NothingMatches => _all.Count > 0 && Rows.Count == 0;
    public string NothingMatchesText => $"Nothing matches \"{Search.Trim()}\"";

    [RelayCommand]
    private void ClearSearch() => Search = "";

    // The game's own wrestlers, loaded once.
    public async Task<WrestlerFacts?> LoadFactsAsync()
    {
        // Cached only after a successful read; a failure leaves Facts null, so the next call tries
        // again.
        if (Facts is not null) return Facts;
        GameLoading = true;
        GameProblem = "";
        try
        {
            var (game, _, _) = await _main.LoadGameAsync();
            // The read runs on the thread pool so the page stays responsive while it works.
            Facts = await Task.Run(() => WrestlerFacts.Read(game));
            StartChoices.Clear();
            // One choice per attire, numbered on from First: a wrestler with First 40 and Count 3
            // gives 40, 41 and 42, labelled Attire 1 to 3.
            foreach (var w in Facts.Wrestlers)
                for (var i = 0; i < w.Count; i++)
                    StartChoices.Add(new StartChoice(w.First + i,
                        $"{w.Name} · Attire {i + 1}", w.Name, i + 1));
            foreach (var s in StandardWrestlers.All())
                StartChoices.Add(new StartChoice(s.Number, s.Name + " · the recomp's own", s.Name, 1));
            return Facts;
        }
        catch (Exception ex)
        {
            // The failure reason is shown through GameProblem and the caller gets null.
            GameProblem = ex.Message;
            return null;
        }
        finally
        {
            // Clears the loading flag on success and failure alike.
            GameLoading = false;
        }
    }

    // Selection
    public bool HasSelected => Selected is not null;
    public string SelectedHeading => Selected?.Name ?? "";
    public string SelectedShort => Selected?.Item.ShortName ?? "";
    public string SelectedGameName => Selected?.Item.GameName ?? "";

    public string SelectedSource
    {
        get
        {
            var source = Selected?.Source;
            if (source is null) return "";
            // Turns "Started from X, attire 2", the form Confirm passes when creating from the
            // game, into "X (Attire 2)"; a leading "From " is cut off; anything else shows as it
            // is.
            var m = System.Text.RegularExpressions.Regex.Match(
                source, @"^Started from (.+), attire (\d+)$");
            if (m.Success) return m.Groups[1].Value + " (Attire " + m.Groups[2].Value + ")";
            return source.StartsWith("From ", StringComparison.Ordinal) ? source[5..] : source;
        }
    }

    public string SelectedSaved => Selected?.SavedText.Replace("saved ", "") ?? "";

    /// <summary>
    /// Lists roster wrestlers whose Profile equals the selected folder name, or empties the list
    /// when nothing is selected.
    /// </summary>
    partial void OnSelectedChanged(WrestlerRow? value)
    {
        if (value is null)
        {
            UsedBy.Clear();
            return;
        }
        UsedBy.Show(new[]
        {
            new UsedByGroup
            {
                What = "wrestler",
                Names = RosterLibrary.WrestlersUsing(_main.Home,
                    a => a.Profile == value.Item.FolderName)
            }
        });
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private async Task Open()
    {
        // Guards against the selection having gone between the CanExecute check and the call.
        if (Selected is { } row) await _main.OpenWrestlerAsync(row.Item);
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        if (Selected is { } row) MainViewModel.OpenFolder(row.Item.Folder);
    }

    // Dialog
    public bool DialogOpen => Dialog != DialogKind.None;
    public bool IsCreate => Dialog == DialogKind.Create;
    public bool IsName => Dialog is DialogKind.Rename or DialogKind.Duplicate;
    public bool IsDuplicate => Dialog == DialogKind.Duplicate;
    public bool IsDelete => Dialog == DialogKind.Delete;

    public string DialogTitle => Dialog switch
    {
        DialogKind.Create => "A new profile",
        DialogKind.Rename => "Rename " + Selected?.Name,
        DialogKind.Duplicate => "Duplicate " + Selected?.Name,
        DialogKind.Delete => "Delete " + Selected?.Name + " from the tool?",
        _ => ""
    };

    public string ConfirmText => Dialog switch
    {
        DialogKind.Create => "Create",
        DialogKind.Rename => "Rename",
        DialogKind.Duplicate => "Duplicate",
        DialogKind.Delete => "Delete",
        _ => ""
    };

    // The name box: upper case as you type, the rule beside it while
    // you do, and Create and Duplicate don't light up until it's fit.
    partial void OnDialogNameChanged(string value)
    {
        var upper = value.ToUpperInvariant();
        // Writing the upper-case text back runs this handler again with a value that is already
        // upper case, so returning here stops the rest running twice: typing "abc" sets "ABC", and
        // only that second pass refreshes the rule.
        if (upper != value) { DialogName = upper; return; }
        // Any edit clears the error left by a previous confirm attempt.
        DialogError = "";
        OnPropertyChanged(nameof(NameProblem));
        OnPropertyChanged(nameof(HasNameProblem));
        OnPropertyChanged(nameof(CanConfirm));
    }

    /// <summary>
    /// A blank name shows no rule text, since CanConfirm already blocks it; Rename passes the
    /// profile being renamed to the check, and Delete has no name so no problem.
    /// </summary>
    public string NameProblem => DialogName.Trim().Length == 0 ? ""
        : Dialog is DialogKind.Create or DialogKind.Duplicate
            ? WrestlerLibrary.CheckName(_main.Home, DialogName) ?? ""
            : Dialog == DialogKind.Rename && Selected is { } s
                ? WrestlerLibrary.CheckName(_main.Home, DialogName, s.Item) ?? ""
                : "";

    public bool HasNameProblem => NameProblem.Length > 0;

    /// <summary>
    /// Create also needs a chosen start, Delete needs nothing using the profile, and with no dialog
    /// open the value is true.
    /// </summary>
    public bool CanConfirm => Dialog switch
    {
        DialogKind.Create => Start is not null && DialogName.Trim().Length > 0 && !HasNameProblem,
        DialogKind.Rename or DialogKind.Duplicate => DialogName.Trim().Length > 0 && !HasNameProblem,
        DialogKind.Delete => DeleteUsers.Length == 0,
        _ => true
    };

    public ChoicePicker StartPicker { get; }

    /// <summary>
    /// A StartChoice is a game wrestler, shown by its line; anything else is one of yours, copied
    /// and shown by its name.
    /// </summary>
    public string StartText => Start is null ? "Choose where it starts"
        : Start.Value is StartChoice ? $"{Start.Line} (in the game)" : $"{Start.Name} (a copy)";

    private void PickStart(PickChoice choice)
    {
        Start = choice;
        // Nothing of your own but the one you picked: so fill the name
        // in, in the game's own format and a number it hasn't taken.
        // Once you've typed one that's yours, it comes no more.
        if (DialogName.Trim().Length == 0 || DialogName == _autoName)
        {
            // A game start gets a numbered free name built on the wrestler's name; a copy of yours
            // gets an unnumbered free name built on the profile's.
            _autoName = choice.Value is StartChoice s
                ? WrestlerLibrary.FreeName(_main.Home, s.Name, numbered: true)
                : WrestlerLibrary.FreeName(_main.Home, choice.Name, numbered: false);
            DialogName = _autoName;
        }
    }

    // A picker choice matched by name, as its name or its line; a name
    // that isn't one of the choices changes nothing.
    public void PickStartFor(string name)
    {
        // Only real choices count, matched case-insensitively on name or line; the first match
        // wins.
        var choice = StartPicker.Items.FirstOrDefault(c => c.IsChoice
            && (c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || c.Line.Equals(name, StringComparison.OrdinalIgnoreCase)));
        if (choice is not null) PickStart(choice);
    }

    [RelayCommand]
    private void Cancel()
    {
        Dialog = DialogKind.None;
        DialogError = "";
    }

    // A new profile to edit, started from one of yours or copied from
    // one of the game's own wrestlers.
    [RelayCommand]
    private async Task CreateNew()
    {
        // Clearing the suggested and typed names lets the first pick fill a name in.
        _autoName = "";
        DialogName = "";
        DialogError = "";
        Start = null;
        // Yours at once: the new profile can start from one of yours,
        // and that list doesn't wait on the game.
        StartPicker.Show(("CUSTOM", ProfileChoices.Yours(_main.Home)));
        // The dialog opens before the game is read, so your own profiles are pickable while the
        // original wrestlers load.
        Dialog = DialogKind.Create;
        StartPicker.LoadingText = "Reading the original wrestlers…";
        var facts = await LoadFactsAsync();
        // On failure the loading line keeps the reason; on success it is cleared.
        StartPicker.LoadingText = facts is null
            ? "Original wrestlers can't be read: " + GameProblem : "";
        StartPicker.Show(("CUSTOM", ProfileChoices.Yours(_main.Home)),
                         ("ORIGINAL", ProfileChoices.Game(_main)));
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename()
    {
        // Rename starts from the current name so it can be edited in place.
        DialogName = Selected?.Name ?? "";
        DialogError = "";
        Dialog = DialogKind.Rename;
    }

    // Duplicate suggests a name of its own, the next free one.
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate()
    {
        DialogName = WrestlerLibrary.FreeName(_main.Home, Selected?.Name ?? "", numbered: false);
        DialogError = "";
        Dialog = DialogKind.Duplicate;
    }


    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete()
    {
        DialogError = "";
        // Worked out before the dialog opens so CanConfirm is already false when the profile is in
        // use.
        DeleteUsers = Selected is null ? ""
            : string.Join("\n", RosterLibrary.WrestlersUsing(_main.Home,
                a => a.Profile == Selected.Item.FolderName));
        Dialog = DialogKind.Delete;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private async Task AddToProject()
    {
        if (Selected is { } row) await _main.Projects.OpenAddAsync(RosterMod.ForProfile(row.Item));
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Export()
    {
        if (Selected is { } row) _main.Share.OpenExport(RosterMod.ForProfile(row.Item));
    }

    // From the menu chip, for a profile not in the tool's list: that list may
    // not be loaded yet, so select the folder first (a no-op when it is), then
    // do what the chip did.
    public async void AddToProjectFor(WrestlerItem item)
    {
        // If the search hides the profile, Reload cannot select it, the folder check fails and
        // nothing is added.
        Reload(item.Folder);
        if (Selected?.Item.Folder == item.Folder) await AddToProject();
    }

    public void ExportFor(WrestlerItem item)
    {
        Reload(item.Folder);
        if (Selected?.Item.Folder == item.Folder) Export();
    }

    // A wrestler's numbers, saved straight into a project, with the
    // project's next version.
    public string? SaveToProjectNow(WrestlerItem item, string project, string author)
    {
        // Returns a problem message or a summary line: it finds the project in the linked recomp,
        // builds the mod with an id for the author, plans its folder, writes the files with the
        // plan's next version, and reports "replaced" or "new" by whether the plan replaces an
        // existing one.
        var gp = ProjectSaver.Find(_main.Link, project);
        if (gp is null) return "no project called " + project + " in the linked recomp";
        var m = RosterMod.ForProfile(item);
        var id = RosterMod.IdFor(m, author);
        var plan = ProjectSaver.PlanFor(item.Name, gp, id, null);
        var (mod, files) = RosterMod.Mod(_main.Home, m, id, author, ProjectSaver.NextVersion(plan), null);
        var problem = ProjectSaver.SaveFiles(plan, mod, files, item.Name);
        return problem ?? (plan.Replaces != null ? "replaced " : "new ")
            + Path.Combine(gp.ModsFolder, plan.FolderName) + " · id " + id;
    }

    [RelayCommand]
    private async Task Confirm()
    {
        // Any exception in a case below lands in DialogError and leaves the dialog open.
        DialogError = "";
        try
        {
            switch (Dialog)
            {
                case DialogKind.Create:
                    {
                        var name = DialogName.Trim();
                        // The name is checked once more at confirm time; a problem keeps the
                        // dialog open with its message.
                        var problem = WrestlerLibrary.CheckName(_main.Home, DialogName);
                        if (problem is not null) { DialogError = problem; return; }
                        WrestlerItem made;
                        // A game start needs the loaded game; the created profile's source line is
                        // the one SelectedSource later shortens.
                        if (Start?.Value is StartChoice standard)
                        {
                            var (game, _, _) = await _main.LoadGameAsync();
                            made = await Task.Run(() => WrestlerLibrary.CreateFromGame(_main.Home,
                                game, standard.Record, standard.Name,
                                $"Started from {standard.Name}, attire {standard.Attire}", name));
                            _main.Message = made.Name + " is made from " + standard.Label
                                + ": every value is copied in, the names in the game too. Change any of them on its page.";
                        }
                        else if (Start?.Value is WrestlerItem source)
                        {
                            made = WrestlerLibrary.Duplicate(_main.Home, source, name);
                            _main.Message = made.Name + " is made, a copy of " + source.Name + ".";
                        }
                        else { DialogError = "Choose where it starts."; return; }
                        // Closes the dialog, selects the new folder, then opens the profile for
                        // editing.
                        Dialog = DialogKind.None;
                        Reload(made.Folder);
                        await _main.OpenWrestlerAsync(made);
                        return;
                    }
                // When nothing is selected, Rename, Duplicate and Delete skip their cases and fall
                // through to closing the dialog.
                case DialogKind.Rename when Selected is { } s:
                    {
                        var problem = WrestlerLibrary.CheckName(_main.Home, DialogName, s.Item);
                        if (problem is not null) { DialogError = problem; return; }
                        var moved = WrestlerLibrary.Rename(_main.Home, s.Item, DialogName);
                        Dialog = DialogKind.None;
                        Reload(moved.Folder);
                        _main.Message = "Renamed to " + moved.Name + ".";
                        return;
                    }
                case DialogKind.Duplicate when Selected is { } s:
                    {
                        var problem = WrestlerLibrary.CheckName(_main.Home, DialogName);
                        if (problem is not null) { DialogError = problem; return; }
                        var copy = WrestlerLibrary.Duplicate(_main.Home, s.Item, DialogName);
                        Dialog = DialogKind.None;
                        Reload(copy.Folder);
                        _main.Message = copy.Name + " is made, a copy of " + s.Name + ".";
                        return;
                    }
                case DialogKind.Delete when Selected is { } s:
                    // A profile still in use is not deleted; the dialog just closes.
                    if (DeleteUsers.Length > 0) { Dialog = DialogKind.None; return; }
                    WrestlerLibrary.Delete(s.Item);
                    Dialog = DialogKind.None;
                    // No folder to keep, since the deleted one is gone, so the first visible row
                    // becomes selected.
                    Reload();
                    _main.Message = s.Name + " is deleted from the tool (copies in projects stay).";
                    return;
            }
            // Reached with no dialog open, or when a case needing a selection found none.
            Dialog = DialogKind.None;
        }
        catch (Exception ex)
        {
            DialogError = ex.Message;
        }
    }
    // The screenshots need each dialog opened on its own, exactly as it
    // opens on this tab rather than as its own window: these do what each
    // menu chip does before the dialog appears.
    public async Task ShowCreateSampleAsync() => await CreateNew();

    /// <summary>
    /// Does nothing without a selection, as the menu chip would be disabled then.
    /// </summary>
    public async Task ShowAddToProjectSampleAsync()
    {
        if (!HasSelected) return;
        await AddToProject();
    }

    public void ShowExportSample()
    {
        if (HasSelected) Export();
    }
}
