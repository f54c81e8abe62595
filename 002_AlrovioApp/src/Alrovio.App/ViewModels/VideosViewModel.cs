/*
 * Holds the Videos page state. Reload pulls the custom themes from VideoThemeLibrary into _all,
 * and Filter copies the rows matching the search into Rows and picks a selection, which in turn
 * rebuilds UsedBy and refreshes the commands. One shared dialog is driven by flags: Creating for a
 * new theme, and Deleting, Duplicating or Renaming for the selected one. CreateNew and the Ask
 * commands set the name, clear the error and then raise a flag; ConfirmCreate or Confirm act on
 * the flag that is up. A successful act lowers its flag and reloads, selecting the new or renamed
 * folder.
 */
using System.Collections.ObjectModel;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// <para>
/// <b>The Videos page</b> — your custom video themes. `VideoThemeRow`, a row: the theme,
/// searchable by its name, where it started from, where it came from and its author.
/// The Search box.
/// </para>
/// <para>
/// Commands: create (with "Start from what" — `Original videos`, or an existing theme to
/// copy), duplicate and rename (both checked by `VideoThemeLibrary.CheckName`), delete,
/// open, open its folder, add to a project, export, and show where it is used.
/// </para>
/// </summary>
public partial class VideosViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Every theme from the last Reload; Rows holds the matching subset of these same row objects.
    /// </summary>
    private List<VideoThemeRow> _all = [];

    public ObservableCollection<VideoThemeRow> Rows { get; } = new();

    /// <summary>
    /// A change re-evaluates CanExecute for every command that needs a selection, and
    /// OnSelectedChanged rebuilds UsedBy.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelected), nameof(HasProblem), nameof(ProblemText))]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand), nameof(OpenFolderCommand),
        nameof(AskDeleteCommand), nameof(AskDuplicateCommand), nameof(AskRenameCommand),
        nameof(AddToProjectCommand),nameof(ExportCommand))]
    private VideoThemeRow? _selected;

    [ObservableProperty] private string _search = "";
    public UsedByList UsedBy { get; } = new();

    // ---- The create / duplicate / rename dialog ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NameProblem), nameof(HasNameProblem), nameof(CanName), nameof(CanCreate))]
    private bool _creating;

    /// <summary>
    /// The last failure text; each open and each confirm clears it first, and a failure leaves the
    /// dialog open to show it.
    /// </summary>
    [ObservableProperty] private string _dialogError = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle))]
    private bool _deleting;

    /// <summary>
    /// Also notifies the name properties, since NameProblem checks differently while duplicating or
    /// renaming.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle),
        nameof(Naming), nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private bool _duplicating;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle),
        nameof(Naming), nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private bool _renaming;

    /// <summary>
    /// Always held in capitals by OnDialogNameChanged.
    /// </summary>
    [ObservableProperty] private string _dialogName = "";

    /// <summary>
    /// A choice whose Theme is null means starting from the original videos; CanCreate needs some
    /// choice picked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private VideoStartChoice? _startFrom;

    /// <summary>"ORIGINAL VIDEOS", then one entry per existing custom theme.</summary>
    public ObservableCollection<VideoStartChoice> StartChoices { get; } = new();

    public VideosViewModel(MainViewModel main)
    {
        _main = main;
    }

    /// <summary>Loads the custom themes, keeping the selected one where it still is.</summary>
    public void Reload(string? pick = null)
    {
        // Fresh row objects are built on every call, so the selection is carried over by folder,
        // not by row.
        _all = VideoThemeLibrary.List(_main.Home)
            .Select(t => new VideoThemeRow {
                Item = t
            })
            .ToList();
        // The pick wins over the current selection: after a rename, Reload(renamed.Folder) selects
        // the renamed theme though its old folder is gone.
        Filter(pick ?? Selected?.Item.Folder);
    }

    private void Filter(string? keep)
    {
        // Each space-separated word must appear somewhere in name, started-from, from or author,
        // ignoring case; "sea old" matches a theme named SEA started from OLD VIDEOS. An empty
        // search gives no words, so All is true and every row shows.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Rows.Clear();
        foreach (var r in _all) {
            if (words.All(w => (r.Name + " " + r.Item.StartedFrom + " " + r.Item.From
                    + " " + r.Item.Author).Contains(w, StringComparison.OrdinalIgnoreCase)))
                Rows.Add(r);
        }
        // Clearing first makes the setter fire even when the same row is picked again, so UsedBy
        // and the command states refresh after the list changed.
        Selected = null;
        // Falls back to the first row, and stays null only when nothing matches.
        Selected = Rows.FirstOrDefault(r => r.Item.Folder == keep) ?? Rows.FirstOrDefault();
        // These depend on _all and Rows, which raise no notifications for them, so they are raised
        // here.
        foreach (var p in new[] { nameof(HasAny), nameof(HasRows), nameof(Heading) })
            OnPropertyChanged(p);
    }

    public bool HasAny => _all.Count > 0;
    public bool HasRows => Rows.Count > 0;
    public string Heading => $"CUSTOM · {Rows.Count}";

    /// <summary>Search changed: keep the selection where it still is.</summary>
    partial void OnSearchChanged(string value) => Filter(Selected?.Item.Folder);
    /// <summary>
    /// Also serves as CanExecute for the selection-only commands.
    /// </summary>
    public bool HasSelected => Selected is not null;
    /// <summary>
    /// True only for a Problem of at least one character.
    /// </summary>
    public bool HasProblem => Selected?.Item?.Problem is { Length: > 0 };
    public string ProblemText => Selected?.Item.Problem ?? "";

    /// <summary>The project(s) the selected theme is in, under the list.</summary>
    public void ShowPlaces()
    {
        // Cleared first, so with no selection or no link the list is left empty.
        UsedBy.Clear();
        if (Selected is not { } sel || _main.Link is null) return;
        var lines = VideoThemeLibrary.Lines(_main.Link, VideoThemeLibrary.IdOf(sel.Item));
        // The heading counts with a plural: 1 gives "In 1 project", 3 gives "In 3 projects".
        UsedBy.Show(new UsedByGroup {
            What = "project", Names = lines,
            Heading = $"In {lines.Count} project" + (lines.Count == 1 ? "" : "s"),
            EmptyHeading = "Not in any project",
        });
    }

    /// <summary>
    /// Runs on every selection change, including the null set in Filter.
    /// </summary>
    partial void OnSelectedChanged(VideoThemeRow? value) => ShowPlaces();

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Open() { if (Selected is { } s) _main.OpenVideoTheme(s.Item); }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        if (Selected is { } s) MainViewModel.OpenFolder(s.Item.Folder);
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AddToProject() { if (Selected is { } s) _main.Projects.OpenAddAsync(s.Item); }
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Export() { if (Selected is { } s) _main.Share.OpenExport(s.Item); }

    // ---------- The create / duplicate / rename / delete / cancel / OK act ----------

    /// <summary>True while delete, duplicate or rename needs its confirmation.</summary>
    public bool DialogOpen => Deleting || Duplicating || Renaming;

    /// <summary>True while the dialog is naming a video theme (not deleting one).</summary>
    public bool Naming => Duplicating || Renaming;
    /// <summary>
    /// Deleting is checked first; the commands raise only one flag at a time.
    /// </summary>
    public string DialogTitle => Deleting ? $"Delete the video theme {Selected?.Name}?"
        : Duplicating ? $"Duplicate {Selected?.Name}"
        : Renaming ? $"Rename {Selected?.Name}" : "";
    /// <summary>
    /// An empty or blank name gives no problem text, yet CanName stays false. Create and duplicate
    /// check against the existing names; rename passes the theme itself to CheckName; with no
    /// naming dialog up the result is empty.
    /// </summary>
    public string NameProblem
    {
        get
        {
            if (DialogName.Trim().Length == 0) return "";
            if (Creating || Duplicating)
                return VideoThemeLibrary.CheckName(_main.Home, DialogName) ?? "";
            if (!Renaming || Selected is null) return "";
            return VideoThemeLibrary.CheckName(_main.Home, DialogName, Selected.Item) ?? "";
        }
    }
    public bool HasNameProblem => NameProblem.Length > 0;
    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;
    public bool CanCreate => StartFrom is not null && CanName;

    /// <summary>What happens to the video theme if it is deleted: its videos stay in
    /// Video files, and a project that has it keeps a copy.</summary>
    public string DeleteText => Selected is not { } sel ? ""
        : (VideoThemeLibrary.Lines(_main.Link, VideoThemeLibrary.IdOf(sel.Item)) is { Count:  > 0 } inUse
            ? $"The video theme is taken out of the tool (its videos stay in Video files). Its copy in "
              + string.Join(", ", inUse) + " stays."
            : "The video theme is taken out of the tool (its videos stay in Video files).");

    [RelayCommand]
    private void CreateNew()
    {
        // Switches to the Videos page first, so the dialog shows on it.
        if (_main.PageIndex != MainViewModel.VideosPage) _main.PageIndex = MainViewModel.VideosPage;
        DialogError = "";
        StartChoices.Clear();
        // This first choice has no theme, and is the default picked below.
        StartChoices.Add(new VideoStartChoice("ORIGINAL VIDEOS", null));
        foreach (var t in VideoThemeLibrary.List(_main.Home))
            StartChoices.Add(new VideoStartChoice("A COPY OF " + t.Name, t));
        StartFrom = StartChoices[0];
        // Starts from a name FreeName finds free, based on NEW VIDEOS.
        DialogName = VideoThemeLibrary.FreeName(_main.Home, "NEW VIDEOS");
        Creating = true;
    }

    [RelayCommand]
    private void CancelCreate() => Creating = false;

    partial void OnDialogNameChanged(string value)
    {
        // Setting the capitalised value runs this handler again, and the return stops the refresh
        // from running twice: typing "sea" sets "SEA", whose own pass does the notifications.
        if (value.ToUpperInvariant() != value) {
            DialogName = value.ToUpperInvariant();  // names are kept in capitals
            return;
        }
        DialogError = "";
        // These are computed from DialogName and raise nothing by themselves.
        OnPropertyChanged(nameof(NameProblem));
        OnPropertyChanged(nameof(HasNameProblem));
        OnPropertyChanged(nameof(CanName));
        OnPropertyChanged(nameof(CanCreate));
    }

    [RelayCommand]
    private void ConfirmCreate()
    {
        DialogError = "";
        // With no start choice nothing happens and the dialog stays open.
        if (StartFrom is not { } source) return;
        // The name is checked again at confirm time; a problem is shown in the dialog, which stays
        // open.
        var problem = VideoThemeLibrary.CheckName(_main.Home, DialogName);
        if (problem is not null) {
            DialogError = problem;
            return;
        }
        try {
            // A null source.Theme starts from the original videos; any failure from Create lands
            // in DialogError.
            var item = VideoThemeLibrary.Create(_main.Home, DialogName, source.Theme);
            Creating = false;
            // The list is reloaded selecting the new folder before the theme is opened.
            Reload(item.Folder);
            _main.OpenVideoTheme(item);
        } catch (Exception e) {
            DialogError = e.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete()
    {
        DialogError = "";
        // DeleteText has no notification of its own, so it is raised before the dialog shows.
        OnPropertyChanged(nameof(DeleteText));
        Deleting = true;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate()
    {
        // Opens with a free name based on the selected theme's name, so the default passes the
        // duplicate check.
        DialogName = VideoThemeLibrary.FreeName(_main.Home, Selected?.Name ?? "");
        DialogError = "";
        Duplicating = true;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename()
    {
        // Starts from the current name; Confirm gives CheckName the theme itself.
        DialogName = Selected?.Name ?? "";
        DialogError = "";
        Renaming = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Creating is not touched here; CancelCreate closes that dialog.
        Deleting = false;
        Duplicating = false;
        Renaming = false;
    }

    [RelayCommand]
    private void Confirm()
    {
        DialogError = "";
        try {
            // Only the raised flag's branch runs; with no selection none does and the dialog stays
            // up.
            if (Duplicating && Selected is { } toCopy) {
                var problem = VideoThemeLibrary.CheckName(_main.Home, DialogName);
                if (problem is not null) {
                    DialogError = problem;
                    return;
                }
                var copy = VideoThemeLibrary.Duplicate(_main.Home, toCopy.Item, DialogName);
                Duplicating = false;
                Reload(copy.Folder);
                _main.Message = copy.Name + " is made, a copy of " + toCopy.Name + ".";
            } else if (Renaming && Selected is { } toRename) {
                var problem = VideoThemeLibrary.CheckName(_main.Home, DialogName, toRename.Item);
                if (problem is not null) {
                    DialogError = problem;
                    return;
                }
                // Rename hands back the theme with its new folder, which the reload then selects.
                var renamed = VideoThemeLibrary.Rename(toRename.Item, DialogName);
                Renaming = false;
                Reload(renamed.Folder);
                _main.Message = "Renamed to " + renamed.Name + ".";
            } else if (Deleting && Selected is { } toDelete) {
                VideoThemeLibrary.Delete(toDelete.Item);
                Deleting = false;
                // With no pick, Filter looks for the deleted row's folder, finds nothing and falls
                // to the first row.
                Reload();
                // The name comes from the old row object, still held after the reload.
                _main.Message = toDelete.Name + " is deleted from the tool (copies in projects stay).";
            }
        } catch (Exception e) {
            // Any exception leaves the flag raised, so the dialog stays open with the message.
            DialogError = e.Message;
        }
    }
}
