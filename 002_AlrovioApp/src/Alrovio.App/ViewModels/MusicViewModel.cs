/*
 * Backs the music themes page: it loads the themes from MusicThemeLibrary under the main model's
 * Home, filters them by the search words into Rows, and keeps one row selected. Each change of
 * selection refreshes UsedBy and the enabled state of the row commands, which open, show, add or
 * export the theme through the main model. Create, duplicate, rename and delete each run on a
 * flag: an opening command fills the name box and sets the flag, then ConfirmCreate or Confirm
 * checks the name, calls the library, clears the flag and reloads with the new folder picked.
 * Exceptions from those library calls end up in DialogError.
 */
using System.Collections.ObjectModel;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

// The MUSIC folder page: the list of the music themes. A theme's songs themselves
// are in Music files.
public partial class MusicViewModel : ObservableObject
{
    /// <summary>
    /// Gives the library Home and Link, the page index, the message line and the other pages.
    /// </summary>
    private readonly MainViewModel _main;
    // The rows behind the list as the search leaves them.
    private List<MusicThemeRow> _all = [];
    /// <summary>
    /// Each change refilters the rows through OnSearchChanged.
    /// </summary>
    [ObservableProperty] private string _search = "";
    public ObservableCollection<MusicThemeRow> Rows { get; } = [];
    /// <summary>
    /// The single-theme commands are enabled only while this is set, and each change refills UsedBy
    /// through OnSelectedChanged.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenCommand)),
     NotifyCanExecuteChangedFor(nameof(OpenFolderCommand)),
     NotifyCanExecuteChangedFor(nameof(AskDeleteCommand)),
     NotifyCanExecuteChangedFor(nameof(AskDuplicateCommand)),
     NotifyCanExecuteChangedFor(nameof(AskRenameCommand)),
     NotifyCanExecuteChangedFor(nameof(AddToProjectCommand)),
     NotifyCanExecuteChangedFor(nameof(ExportCommand)),
     NotifyPropertyChangedFor(nameof(HasSelected)), NotifyPropertyChangedFor(nameof(HasProblem)),
     NotifyPropertyChangedFor(nameof(ProblemText))]
    private MusicThemeRow? _selected;
    /// <summary>
    /// One flag per dialog; DialogOpen is true while any of the three is set.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogOpen)), NotifyPropertyChangedFor(nameof(DialogTitle))]
    private bool _deleting;
    /// <summary>
    /// Duplicating and renaming share the name box, so they also recheck the name properties.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogOpen)), NotifyPropertyChangedFor(nameof(DialogTitle)),
     NotifyPropertyChangedFor(nameof(Naming)), NotifyPropertyChangedFor(nameof(NameProblem)),
     NotifyPropertyChangedFor(nameof(HasNameProblem)), NotifyPropertyChangedFor(nameof(CanName))]
    private bool _duplicating;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogOpen)), NotifyPropertyChangedFor(nameof(DialogTitle)),
     NotifyPropertyChangedFor(nameof(Naming)), NotifyPropertyChangedFor(nameof(NameProblem)),
     NotifyPropertyChangedFor(nameof(HasNameProblem)), NotifyPropertyChangedFor(nameof(CanName))]
    private bool _renaming;
    /// <summary>
    /// Cleared when a dialog opens and on each settled name change; holds a name problem or an
    /// exception message.
    /// </summary>
    [ObservableProperty] private string _dialogError = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))] private MusicStartChoice? _startFrom;
    /// <summary>
    /// The new theme panel has its own flag and is not part of DialogOpen.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameProblem)), NotifyPropertyChangedFor(nameof(HasNameProblem)),
     NotifyPropertyChangedFor(nameof(CanName)), NotifyPropertyChangedFor(nameof(CanCreate))]
    private bool _creating;

    // New and rename share one name box.
    [ObservableProperty]
    private string _dialogName = "";

    /// <summary>
    /// Rebuilt on each CreateNew, so new themes appear as copy sources.
    /// </summary>
    public ObservableCollection<MusicStartChoice> StartChoices { get; } = [];

    // Which projects hold the selected theme.
    public UsedByList UsedBy { get; } = new();

    public MusicViewModel(MainViewModel main) { _main = main; }

    // The rows, filtered and sorted by name.
    public void Reload(string? pick = null)
    {
        // Reads the library afresh each time, so every row is a new object.
        _all = MusicThemeLibrary.List(_main.Home).Select(t => new MusicThemeRow { Item = t }).ToList();
        // Without a pick, the current selection's folder is kept if it still exists.
        Filter(pick ?? Selected?.Item.Folder);
    }

    private void Filter(string? keep)
    {
        // Every word must appear, case-insensitively, in the name, start, source or author. For
        // example, "rain bob" keeps a row named RAIN whose author is Bob. An empty search keeps
        // all rows.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Rows.Clear();
        foreach (var r in _all)
            if (words.All(w => (r.Name + " " + r.Item.StartedFrom + " " + r.Item.From + " " + r.Item.Author)
                .Contains(w, StringComparison.OrdinalIgnoreCase)))
                Rows.Add(r);
        // Clearing first makes the next assignment raise a change even when the same row is picked
        // again, so UsedBy and the commands refresh.
        Selected = null;
        // The kept folder is used first, then the first row, then null when nothing matches.
        Selected = Rows.FirstOrDefault(r => r.Item.Folder == keep) ?? Rows.FirstOrDefault();
        // These are computed, not generated, so their changes are raised by hand.
        foreach (var n in new[] { nameof(HasAny), nameof(HasRows), nameof(Heading) })
            OnPropertyChanged(n);
    }

    public bool HasAny => _all.Count > 0;
    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// Counts only the filtered rows. For example, 2 matches of 5 themes shows "CUSTOM · 2".
    /// </summary>
    public string Heading => $"CUSTOM · {Rows.Count}";

    public bool HasSelected => Selected != null;

    // The selected theme has a problem to show.
    public bool HasProblem => Selected?.Item?.Problem is { Length: > 0 };
    public string ProblemText => Selected?.Item.Problem ?? "";

    // The projects that hold the selected theme.
    public void ShowPlaces()
    {
        // Cleared first, so with no selection or no Link the list stays empty.
        UsedBy.Clear();
        if (Selected is not { } r || _main.Link is null) return;
        var lines = MusicThemeLibrary.Lines(_main.Link, MusicThemeLibrary.IdOf(r.Item));
        UsedBy.Show(new UsedByGroup
        {
            What = "project",
            Names = lines,
            Heading = $"In {lines.Count} project" + (lines.Count == 1 ? "" : "s"),
            EmptyHeading = "Not in any project",
        });
    }

    // The theme's own screen, with its songs.
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Open()
    {
        if (Selected is { } r) _main.OpenMusicTheme(r.Item);
    }

    // It shows in the file manager.
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        if (Selected is { } r) MainViewModel.OpenFolder(r.Item.Folder);
    }

    // It goes onto a project's music themes list.
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AddToProject()
    {
        // The add flow's task is not awaited.
        if (Selected is { } r) _ = _main.Projects.OpenAddAsync(r.Item);
    }

    // It is exported.
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Export()
    {
        if (Selected is { } r) _main.Share.OpenExport(r.Item);
    }

    // The page: New theme, a dialog over it the rest.
    public bool DialogOpen => Deleting || Duplicating || Renaming;
    public bool Naming => Duplicating || Renaming;
    /// <summary>
    /// Duplicating is tested first, then Renaming, then Deleting.
    /// </summary>
    public string DialogTitle => Duplicating ? "Duplicate " + Selected?.Name
        : Renaming ? "Rename the music theme " + Selected?.Name
        : Deleting ? "Delete the music theme " + Selected?.Name + "?" : "";

    /// <summary>
    /// Renaming passes the selected theme's item to CheckName; creating and duplicating pass null.
    /// With no naming dialog open, the result is "".
    /// </summary>
    public string NameProblem => Creating || Duplicating
        ? WhenNamed(MusicThemeLibrary.CheckName(_main.Home, DialogName, null))
        : Renaming && Selected is { } s ? WhenNamed(MusicThemeLibrary.CheckName(_main.Home, DialogName, s.Item)) : "";
    // "" while there is nothing typed yet: no problem to show before that.
    private string WhenNamed(string? p) => DialogName.Trim().Length == 0 ? "" : p ?? "";
    public bool HasNameProblem => NameProblem.Length > 0;
    /// <summary>
    /// For example, "   " cannot be used: it trims to nothing.
    /// </summary>
    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;
    /// <summary>
    /// A start choice is needed as well as a usable name.
    /// </summary>
    public bool CanCreate => StartFrom is not null && CanName;

    // The delete dialog names the projects the theme still sits in.
    public string DeleteText
    {
        get
        {
            if (Selected is not { } r) return "";
            var copies = MusicThemeLibrary.Lines(_main.Link, MusicThemeLibrary.IdOf(r.Item));
            // With copies in two projects it reads "... Its copy in A, B stays."
            return "The music theme is taken out of the tool (its songs stay in Music files)."
                + (copies.Count == 0 ? "" : " Its copy in " + string.Join(", ", copies) + " stays.");
        }
    }

    // New theme: starts from the tool's original music or a copy of a theme you
    // already have.
    [RelayCommand]
    private void CreateNew()
    {
        // Switches to the music page first so the panel shows there.
        if (_main.PageIndex != MainViewModel.MusicPage) _main.PageIndex = MainViewModel.MusicPage;
        DialogError = "";
        StartChoices.Clear();
        // The first choice carries a null theme, which Create takes as the original music.
        StartChoices.Add(new MusicStartChoice("ORIGINAL MUSIC", null));
        foreach (var t in MusicThemeLibrary.List(_main.Home))
            StartChoices.Add(new MusicStartChoice("A COPY OF " + t.Name, t));
        StartFrom = StartChoices[0];
        DialogName = MusicThemeLibrary.FreeName(_main.Home, "NEW MUSIC");
        Creating = true;
    }

    [RelayCommand] private void CancelCreate() => Creating = false;

    [RelayCommand]
    private void ConfirmCreate()
    {
        DialogError = "";
        // With no start choice the confirm does nothing.
        if (StartFrom is not { } start) return;
        // The name is checked again here; a problem keeps the panel open with its text.
        if (MusicThemeLibrary.CheckName(_main.Home, DialogName, null) is { } problem) { DialogError = problem; return; }
        try
        {
            var t = MusicThemeLibrary.Create(_main.Home, DialogName, start.Theme);
            // The flag is cleared only after Create succeeds, so a failure leaves the panel open
            // with the message.
            Creating = false;
            Reload(t.Folder);
            _main.OpenMusicTheme(t);
        }
        catch (Exception exc) { DialogError = exc.Message; }
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete()
    {
        DialogError = "";
        // DeleteText is computed, so it is raised before the dialog shows to list the current
        // projects.
        OnPropertyChanged(nameof(DeleteText));
        Deleting = true;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate()
    {
        // The suggested copy name comes from FreeName, built on the selected theme's name.
        DialogName = MusicThemeLibrary.FreeName(_main.Home, Selected?.Name ?? "");
        DialogError = "";
        Duplicating = true;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename()
    {
        // Renaming starts from the current name.
        DialogName = Selected?.Name ?? "";
        DialogError = "";
        Renaming = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Clears all three dialogs; the new theme panel has CancelCreate.
        Deleting = false;
        Duplicating = false;
        Renaming = false;
    }

    [RelayCommand]
    private void Confirm()
    {
        DialogError = "";
        try
        {
            // Only the branch for the open dialog runs; the selected row is the one the dialog was
            // opened on.
            if (Duplicating && Selected is { } src)
            {
                if (MusicThemeLibrary.CheckName(_main.Home, DialogName, null) is { } problem) { DialogError = problem; return; }
                var t = MusicThemeLibrary.Duplicate(_main.Home, src.Item, DialogName);
                Duplicating = false;
                // Reload picks the copy's folder, so the new theme becomes selected.
                Reload(t.Folder);
                _main.Message = t.Name + " is made, a copy of " + src.Name + ".";
            }
            else if (Renaming && Selected is { } r)
            {
                if (MusicThemeLibrary.CheckName(_main.Home, DialogName, r.Item) is { } problem) { DialogError = problem; return; }
                var t = MusicThemeLibrary.Rename(r.Item, DialogName);
                Renaming = false;
                Reload(t.Folder);
                _main.Message = "Renamed to " + t.Name + ".";
            }
            else if (Deleting && Selected is { } d)
            {
                MusicThemeLibrary.Delete(d.Item);
                Deleting = false;
                // With no pick, Reload looks for the deleted folder, does not find it and selects
                // the first row.
                Reload();
                _main.Message = d.Name + " is deleted from the tool (copies in projects stay).";
            }
        }
        catch (Exception exc) { DialogError = exc.Message; }
    }

    /// <summary>
    /// The current theme stays selected if it still matches.
    /// </summary>
    partial void OnSearchChanged(string value) => Filter(Selected?.Item.Folder);
    partial void OnSelectedChanged(MusicThemeRow? value) => ShowPlaces();

    partial void OnDialogNameChanged(string value)
    {
        // Typed names are forced to upper case: "rain" is set back as "RAIN", which re-enters this
        // handler and then takes the else branch.
        var upper = value.ToUpperInvariant();
        if (upper != value)
        {
            DialogName = upper;
        }
        else
        {
            // Runs only for the settled upper-case value, so the name checks are raised once per
            // edit.
            DialogError = "";
            foreach (var n in new[] { nameof(NameProblem), nameof(HasNameProblem), nameof(CanName), nameof(CanCreate) })
                OnPropertyChanged(n);
        }
    }
}
