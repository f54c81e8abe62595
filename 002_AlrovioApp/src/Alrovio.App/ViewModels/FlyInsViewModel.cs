using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;
using Alrovio.App.Views;
using Alrovio.Core.Pose;

namespace Alrovio.App.ViewModels;

/// <summary>The fly-ins page: our fly-ins, with counts, length and keys.
/// Open takes you back to the editor. Originals are listed to start from.
/// Delete, Duplicate and Rename only ever run on our fly-ins.</summary>
public partial class FlyInsViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public FlyInsViewModel(MainViewModel main)
    {
        _main = main;
    }

    public ObservableCollection<FlyInRow> Rows { get; } = new();
    public ObservableCollection<FlyInRow> Yours { get; } = new();
    [ObservableProperty] private FlyInRow? _pickYours;
    List<FlyInRow> _all = new();
    /// <summary>Filters our fly-ins. Words split by spaces all have to match.</summary>
    [ObservableProperty] private string _search = "";
    public UsedByList UsedBy { get; } = new();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelected), nameof(FramesText), nameof(KeysText), nameof(CutsText), nameof(StartedFromText), nameof(SavedLong), nameof(HasProblem), nameof(ProblemText))]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand), nameof(OpenFolderCommand), nameof(AskDeleteCommand), nameof(AskDuplicateCommand), nameof(AskRenameCommand))]
    private FlyInRow? _selected;

    FlyInView? _fly;
    /// <summary>The camera of the selected fly-in, played back. Its camera is null
    /// when its file didn't load (the problem shows instead).</summary>
    public FlyInView Fly => _fly ??= new FlyInView(_main);
    FlyInView? _startFly;
    /// <summary>The camera of the fly-in being made, played back while it is
    /// being made.</summary>
    public FlyInView StartFly => _startFly ??= new FlyInView(_main);
    /// <summary>
    /// Opening needs a camera that loaded; OpenFolder needs only a selection, so it still works for
    /// a fly-in whose file failed.
    /// </summary>
    private bool CanOpen => Selected?.Item.Camera != null;

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private void Open()
    {
        if (Selected is { } row) _main.OpenFlyIn(row.Item);
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        if (Selected is { } row) MainViewModel.OpenFolder(row.Item.Folder);
    }

    // ---- delete / duplicate / rename ----
    // A dialog opens over the fly-ins.

    /// <summary>A dialog is open, over the fly-ins.</summary>
    public bool DialogOpen => Deleting || Naming;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))] private bool _creating;
    /// <summary>The dialog asks for a name: duplicate into a new name, or rename.</summary>
    public bool Naming => Duplicating || Renaming;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle))] private bool _deleting;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle), nameof(Naming), nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))] private bool _duplicating;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle), nameof(Naming), nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))] private bool _renaming;

    public string DialogTitle
        => Deleting ? $"Delete {Selected?.Name} from the tool?" :
           Duplicating ? $"Duplicate {Selected?.Name}" :
           Renaming ? $"Rename {Selected?.Name}" : "";
    [ObservableProperty] private string _dialogError = "";
    /// <summary>The name of the fly-in being made, or the new name being asked for.</summary>
    [ObservableProperty] private string _dialogName = "";

    async Task FillThumbsAsync(IReadOnlyList<FlyInRow> rows)
    {
        foreach (var r in rows)
        {
            // Any failure here is dropped, so one fly-in that can't be drawn leaves its row
            // without a thumbnail and the rest still get theirs.
            try
            {
                var cam = r.Item.Camera;
                if (cam == null) continue;
                var fly = new FlyInView(_main);
                // The thumbnail is the middle frame: for 300 frames that is frame 150.0.
                fly.ShowAt(cam, cam.Frames / 2.0, false);
                r.Thumb = await ArenaThumb.MakeAsync(fly.View,
                    FlyInView.ShotAt(cam, cam.Frames / 2.0), 320, 180);
            }
            catch { }
        }
    }

    /// <summary>"Delete X from the tool?" Says what the delete does: the fly-in
    /// goes, and the arenas that use it go back to the original they were made
    /// from.</summary>
    public string DeleteText
    {
        get
        {
            var row = Selected;
            if (row == null) return "";
            var uses = ArenaLibrary.ArenasUsingFlyIn(ArenaLibrary.List(_main.Home), row.Item.FolderName);
            return uses.Count == 0 ? "The fly-in is taken out of the tool. No arena uses it."
                 : uses.Count == 1 ? $"The fly-in is taken out of the tool. {uses[0]} uses it: it goes back to the fly-in of the arena it was made from."
                 : $"The fly-in is taken out of the tool. {string.Join(", ", uses)} use it: they go back to the fly-ins of the arenas they were made from.";
        }
    }

    /// <summary>Keeps the name in upper case; a change clears the error and
    /// checks the name again.</summary>
    partial void OnDialogNameChanged(string value)        // the dialog keeps to upper case
    {
        // Setting the upper-case name runs this handler again, and that second run does the
        // refresh below. Returning here keeps it from running twice.
        if (value.ToUpperInvariant() != value) { DialogName = value.ToUpperInvariant(); return; }
        DialogError = ""; OnPropertyChanged(nameof(NameProblem)); OnPropertyChanged(nameof(HasNameProblem)); OnPropertyChanged(nameof(CanName)); OnPropertyChanged(nameof(CanCreate));
    }

    /// <summary>
    /// A blank name is no problem here; CanName turns it down instead. Renaming passes the selected
    /// fly-in to CheckName. Creating and duplicating don't, and with no naming dialog open the
    /// result is empty.
    /// </summary>
    public string NameProblem => DialogName.Trim().Length == 0 ? "" :
        !Creating && !Duplicating
            ? (!Renaming || Selected == null ? "" : FlyInLibrary.CheckName(_main.Home, DialogName, Selected.Item) ?? "")
            : FlyInLibrary.CheckName(_main.Home, DialogName) ?? "";
    public bool HasNameProblem => NameProblem.Length > 0;
    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete()
    {
        DialogError = "";
        // Worked out again on each ask, since the arenas that use the fly-in may have changed.
        OnPropertyChanged(nameof(DeleteText));
        Deleting = true;
    }

    /// <summary>
    /// Duplicate and Rename also need a camera that loaded.
    /// </summary>
    private bool CanCopy => Selected?.Item.Camera != null;

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private void AskDuplicate()
    {
        // Suggests a name for the copy, starting from the selected fly-in's name.
        DialogName = FlyInLibrary.FreeName(_main.Home, Selected?.Name ?? "");
        DialogError = "";
        Duplicating = true;
    }

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private void AskRename()
    {
        DialogName = Selected?.Name ?? "";
        DialogError = "";
        Renaming = true;
    }

    [RelayCommand]
    private void Cancel()
    {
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
            if (Duplicating && Selected is { } dupRow)
            {
                var problem = FlyInLibrary.CheckName(_main.Home, DialogName);
                if (problem != null) { DialogError = problem; return; }
                var copy = FlyInLibrary.Duplicate(_main.Home, dupRow.Item, DialogName);
                // The flags are cleared only after the work succeeds. A name problem or an
                // exception leaves the dialog open, showing the error.
                Duplicating = false;
                // Reloading with the copy's folder selects the copy.
                Reload(copy.Folder);
                _main.Message = copy.Name + " is made, a copy of " + dupRow.Name + ".";
            }
            else if (Renaming && Selected is { } renameRow)
            {
                var problem = FlyInLibrary.CheckName(_main.Home, DialogName, renameRow.Item);
                if (problem != null) { DialogError = problem; return; }
                var renamed = FlyInLibrary.Rename(_main.Home, renameRow.Item, DialogName);
                Renaming = false;
                Reload(renamed.Folder);
                _main.Message = $"Renamed to {renamed.Name}.";
            }
            else if (Deleting && Selected is { } delRow)
            {
                FlyInLibrary.Delete(_main.Home, delRow.Item);
                Deleting = false;
                // With no pick, Reload keeps the deleted fly-in's folder. It is no longer listed,
                // so the first of ours gets selected.
                Reload(null);
                _main.Message = delRow.Name + " is deleted from the tool.";
            }
        }
        catch (Exception e) { DialogError = e.Message; }
    }

    // ---- making a new one ----

    public ObservableCollection<FlyInStart> Starts { get; } = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StartHeading), nameof(StartLength), nameof(CanCreate))] private FlyInStart? _start;
    [ObservableProperty] private bool _needsLink;
    string _autoName = "";

    /// <summary>Opens the dialog for making a new one, with Empty to start from.
    /// The original fly-ins to start from need the link to the game, so they
    /// load when asked, and say so when they won't.</summary>
    [RelayCommand]
    private async Task CreateNew()
    {
        // Switches to this page first, so the dialog can be opened from another page.
        if (_main.PageIndex != MainViewModel.FlyInsPage) _main.PageIndex = MainViewModel.FlyInsPage;  // "Make a new one" from another page
        _autoName = "";
        DialogName = "";
        DialogError = "";
        Starts.Clear();
        // Venue -1 marks Empty as not being an original. StartHeading, the suggested name and
        // ConfirmCreate all test Venue >= 0.
        Starts.Add(new FlyInStart { Name = "Empty", Line = "one key at frame 0", Venue = -1, Camera = FlyInPath.Empty(300), Page = this });
        Start = Starts[0];
        Creating = true;
        // Without the link only Empty is offered.
        NeedsLink = _main.Link == null;
        if (NeedsLink) return;
        try
        {
            var found = await _main.LoadGameFlyInsAsync();
            // The dialog may have closed while the originals loaded, or another open may already
            // have added them. Either way the list is left alone, so no original is listed twice.
            if (!Creating || Starts.Count > 1) return;   // closed while it loaded
            foreach (var g in found)
                Starts.Add(new FlyInStart { Name = g.Name, Line = g.Camera.Counts, Venue = g.Venue, Camera = g.Camera, Page = this });
            // A start whose Venue is 10 is picked first when one is listed; otherwise it stays on
            // Empty.
            Start = Starts.FirstOrDefault(s => s.Venue == 10) ?? Starts[0];
        }
        catch (Exception e) { DialogError = "Original fly-ins couldn't be read: " + e.Message; }
    }

    partial void OnCreatingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCreate));
        // Closing the dialog stops the start's playback.
        if (!value) _startFly?.Stop();
    }

    partial void OnStartChanged(FlyInStart? oldValue, FlyInStart? newValue)
    {
        // Only the picked start is marked on.
        if (oldValue != null) oldValue.IsOn = false;
        if (newValue == null) return;
        newValue.IsOn = true;
        StartFly.Camera = newValue.Camera;
        // The suggested name is replaced only while the user hasn't typed one: the name is blank,
        // or it is still the last name suggested.
        if (DialogName.Trim().Length == 0 || DialogName == _autoName)
        {
            _autoName = FlyInLibrary.FreeName(_main.Home,
                newValue.Venue >= 0 ? $"{newValue.Name} FLY-IN" : "NEW FLY-IN");
            DialogName = _autoName;
        }
    }

    /// <summary>Whose fly-in it takes: an original to start from, or empty.</summary>
    public string StartHeading => Start is not { Venue: >= 0 } s ? "EMPTY" : $"{s.Name}'S";
    public string StartLength => Start is { } s ? $"/ {s.Camera.Frames}" : "";
    public bool CanCreate => Start != null && CanName;

    [RelayCommand]
    private void PickStart(FlyInStart? start) => Start = start;

    [RelayCommand]
    private void CancelCreate() => Creating = false;

    [RelayCommand]
    private void ShowLinked()
    {
        Creating = false;
        _main.ShowLinkedCommand.Execute(null);
    }

    /// <summary>Names it and makes it, then opens it in the editor. One made from
    /// an original keeps the name of the original it started from.</summary>
    [RelayCommand]
    private void ConfirmCreate()
    {
        DialogError = "";
        if (Start == null) return;
        var problem = FlyInLibrary.CheckName(_main.Home, DialogName);
        if (problem != null) { DialogError = problem; return; }
        try
        {
            var made = FlyInLibrary.Create(_main.Home, DialogName, Start.Camera,
                Start.Venue >= 0 ? Start.Name : "");
            Creating = false;
            Reload(made.Folder);
            _main.OpenFlyIn(made);
        }
        catch (Exception e) { DialogError = e.Message; }
    }

    /// <summary>Refills the rows. <paramref name="pick"/> is the folder name to
    /// select afterwards; without it the selection stays on the same fly-in.</summary>
    public void Reload(string? pick = null)
    {
        _all = FlyInLibrary.List(_main.Home).Select(f => new FlyInRow { Item = f }).ToList();
        // Not awaited: the rows show at once and the thumbnails fill in afterwards.
        FillThumbsAsync(_all);
        Filter(pick ?? Selected?.Item.Folder);
    }

    void Filter(string? keep)
    {
        // An empty search has no words, so every fly-in matches.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Rows.Clear();
        foreach (var r in _all)
            if (words.All(w => (r.Name + " " + r.Item.StartedFrom + " " + r.Item.From + " " + r.Item.Author)
                .Contains(w, StringComparison.OrdinalIgnoreCase)))
                Rows.Add(r);
        Yours.Clear();
        // Yours holds the same rows as Rows.
        foreach (var r in Rows) Yours.Add(r);
        // Clearing first makes the next line always raise a change, even when the same row is kept
        // after a search. That way the camera, the used-by list and the commands refresh every
        // time.
        Selected = null;
        Selected = Rows.FirstOrDefault(r => r.Item.Folder == keep) ?? Yours.FirstOrDefault();
        foreach (var p in new[] { nameof(HasAny), nameof(HasYours), nameof(YoursHeading) }) OnPropertyChanged(p);
    }

    /// <summary>
    /// A new search tries to keep the current selection.
    /// </summary>
    partial void OnSearchChanged(string value) => Filter(Selected?.Item.Folder);

    partial void OnPickYoursChanged(FlyInRow? value)
    {
        if (value != null) Selected = value;
    }

    partial void OnSelectedChanged(FlyInRow? value)
    {
        Fly.Camera = value?.Item.Camera;
        // Keeps the list's pick in step. OnPickYoursChanged sets Selected back to the same value,
        // and that raises no further change.
        PickYours = value;
        UsedBy.Clear();
        if (value != null)
            UsedBy.Show([new() { What = "arena", Names = ArenaLibrary.ArenasUsingFlyIn(
                ArenaLibrary.List(_main.Home), value.Item.FolderName) }]);
    }

    public bool HasSelected => Selected != null;
    public string FramesText => Selected?.Item.Camera?.Frames.ToString() ?? "";
    public string KeysText => Selected?.Item.Camera?.Keys.Count.ToString() ?? "";
    public string CutsText => Selected?.Item.Camera?.CutsText ?? "";
    public string StartedFromText => Selected?.Item.StartedFromText ?? "";
    /// <summary>"today, 14:32" or "6 Jul 2026, 09:15": when it was saved.</summary>
    public string SavedLong => Selected?.Item.Saved is { } t
        ? (t.Date == DateTime.Today ? "today, " + t.ToString("HH:mm") : t.ToString("d MMM yyyy, HH:mm"))
        : "";
    /// <summary>
    /// A problem shows only when a fly-in is selected and its camera didn't load.
    /// </summary>
    public bool HasProblem => Selected?.Item.Camera == null && Selected != null;
    public string ProblemText => Selected?.Item.CameraProblem ?? "";

    public bool HasAny => _all.Count > 0;
    public bool HasYours => Yours.Count > 0;
    public string YoursHeading => $"CUSTOM · {Yours.Count}";

    public void StopPlaying()
    {
        _fly?.Stop();
        _startFly?.Stop();
    }
}
