/*
 * Keeps the wrestlers read from the home folder in an unfiltered list, filters it by search words
 * into the visible rows, and keeps the selection in step between those rows and a second picker.
 * Each change of selection rebuilds the attire thumbnails, loads the chosen attire's model into
 * the turntable and lists the places the wrestler is used. Four flags drive one dialog for
 * creating, duplicating, renaming and deleting. Confirm acts on whichever flag is set, reloads the
 * list with the affected folder selected and posts a message. Pictures that are not ready at once
 * are filled in later without waiting.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using System.Threading.Tasks;
using Alrovio.App.Services;
namespace Alrovio.App.ViewModels;

/// The roster page of the Alrovio tool:
/// created wrestlers on the left, the chosen wrestler's model turning on the
/// right above its profile pictures. An attire thumbnail chooses its preview.
public partial class RosterViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Every wrestler from the last Reload, before filtering; Filter rebuilds Rows and Yours from
    /// it.
    /// </summary>
    private List<RosterRow> _all = new();
    public ObservableCollection<RosterRow> Rows { get; } = new();
    /// <summary>
    /// Refilled by Filter with the same rows as Rows, in the same order.
    /// </summary>
    public ObservableCollection<RosterRow> Yours { get; } = new();
    public ObservableCollection<AttireThumb> AttireThumbs { get; } = new();
    /// <summary>
    /// Setting Selected sets PickYours, and a non-null PickYours sets Selected back. The toolkit
    /// raises no change for an equal value, so this echo stops after one round.
    /// </summary>
    [ObservableProperty] private RosterRow? _pickYours;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelected)),
     NotifyCanExecuteChangedFor(nameof(OpenCommand), nameof(OpenFolderCommand),
        nameof(AskDeleteCommand), nameof(AddToProjectCommand), nameof(ExportCommand),
        nameof(AskDuplicateCommand), nameof(AskRenameCommand))]
    private RosterRow? _selected;

    public ModelTurntable Turntable { get; }
    // The places the chosen wrestler is used in.
    public UsedByList UsedBy { get; } = new();

    [ObservableProperty] private string _search = "";

    public ChoicePicker ProfilePicker { get; }

    public RosterViewModel(MainViewModel main)
    {
        _main = main;
        Turntable = new ModelTurntable(main);
        ProfilePicker = new ChoicePicker { Picked = PickProfile };
    }

    /// <summary>
    /// pick is the folder to select afterwards; null keeps the current selection's folder if it is
    /// still listed.
    /// </summary>
    public void Reload(string? pick = null)
    {
        _all = RosterLibrary.List(_main.Home).Select(w => new RosterRow { Item = w }).ToList();
        foreach (var row in _all)
        {
            // The card shows the render of the first attire; a wrestler with no attires gets a
            // null key.
            var key = row.Item.Attires.Count > 0 ? row.Item.Attires[0].Render : null;
            row.Thumb = AttirePictures.Now(_main, key, PictureKind.Render, 220);
            // Game pictures only on request
            if (row.Thumb is null && GamePick.IsPick(key)) _ = FillCardAsync(row, key!);
        }
        // Rows are rebuilt here, after every card has its first picture or a pending fetch.
        Filter(pick ?? Selected?.Item.Folder);
    }

    // Filtered list.
    private void Filter(string? keep)
    {
        // Every word must appear, ignoring case, in the joined name, source, from and author text.
        // A blank search gives no words, and All over no words is true, so every row passes. For
        // example, "big red" matches a name holding "BIG" and an author holding "Red".
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Rows.Clear();
        foreach (var r in _all)
            if (words.All(w => (r.Name + " " + r.Item.Source + " " + r.Item.From + " " +
                               r.Item.Author).Contains(w, StringComparison.OrdinalIgnoreCase)))
                Rows.Add(r);
        Yours.Clear();
        foreach (var r in Rows) Yours.Add(r);
        // The kept folder wins if it is still visible; otherwise the first row is chosen, or null
        // when nothing matched.
        Selected = Rows.FirstOrDefault(r => r.Item.Folder == keep) ?? Yours.FirstOrDefault();
        // These are computed properties, so nothing raises their change unless it is done here.
        foreach (var n in new[] { nameof(HasAny), nameof(HasRows), nameof(HasYours), nameof(YoursHeading) }) OnPropertyChanged(n);
    }
    public bool HasYours => Yours.Count > 0;
    public string YoursHeading => $"CUSTOM · {Yours.Count}";
    public bool HasAny => _all.Count > 0;
    public bool HasRows => Rows.Count > 0;
    public bool HasSelected => Selected is not null;

    /// <summary>
    /// Each keystroke refilters while trying to keep the same wrestler selected.
    /// </summary>
    partial void OnSearchChanged(string value) => Filter(Selected?.Item.Folder);

    public void ShowPlaces()
    {
        // The list is cleared first, so no selection leaves it empty.
        UsedBy.Clear();
        if (Selected is not { } chosen) return;
        var id = RosterMod.IdOf(chosen.Item);
        var groups = new List<UsedByGroup>();
        // The project group is built only while the game is linked.
        if (_main.Link is { } game)
        {
            var projects = ProjectPlaces.Lines(game, id);
            // One project gives "In 1 project"; three give "In 3 projects".
            groups.Add(new UsedByGroup { What = "project", Names = projects,
                Heading = $"In {projects.Count} project{(projects.Count == 1 ? "" : "s")}",
                EmptyHeading = "Not in any project" });
        }
        if (chosen.Item.MadeFor is { } sourceId)
            groups.Add(new UsedByGroup { What = "", Names = Array.Empty<string>(),
                EmptyHeading = ProjectPlaces.MadeForWords(sourceId.Length > 0 ? sourceId : null, true) });
        UsedBy.Show(groups.ToArray());
    }

    // ---- the right side: the turning model over the profile pictures ----
    void ShowAttire(int index)
    {
        AttireThumbs.Clear();
        if (Selected is not { } chosen)
        {
            Turntable.ShowAsync(null, "No model");
            return;
        }
        var attires = chosen.Item.Attires;
        if (attires.Count == 0)
        {
            Turntable.ShowAsync(null, "No model");
            return;
        }
        // An out-of-range index is pulled into range: with 3 attires, 5 becomes 2 and -1 becomes
        // 0.
        index = Math.Clamp(index, 0, attires.Count - 1);
        for (var i = 0; i < attires.Count; i++)
        {
            // A for loop shares one i across iterations, so each command captures its own copy;
            // capturing i would leave every thumbnail pointing past the end.
            var at = i;
            var t = new AttireThumb
            {
                Index = i,
                IsOn = i == index,
                Thumb = AttirePictures.Now(_main, attires[i].Render, PictureKind.Render, 120),
                Pick = new RelayCommand(() => ShowAttire(at))
            };
            AttireThumbs.Add(t);
            if (t.Thumb is null && GamePick.IsPick(attires[i].Render)) _ = FillThumbAsync(t, attires[i].Render);
        }
        Turntable.ShowKeyAsync(attires[index].Model, "No model: a placeholder model will be loaded.");
    }

    /// <summary>
    /// The fetch runs only if the card still has no picture when this starts.
    /// </summary>
    private async Task FillCardAsync(RosterRow row, string key) =>
        row.Thumb ??= await AttirePictures.LaterAsync(_main, key, PictureKind.Render);
    private async Task FillThumbAsync(AttireThumb thumb, string key) =>
        thumb.Thumb ??= await AttirePictures.LaterAsync(_main, key, PictureKind.Render);

    /// <summary>
    /// These commands are re-enabled through the NotifyCanExecuteChangedFor list on _selected, and
    /// each checks Selected again before acting.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Open()
    {
        if (Selected is not null) _main.OpenRosterWrestler(Selected.Item);
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private async Task AddToProject()
    {
        if (Selected is not null) await _main.Projects.OpenAddAsync(Selected.Item);
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Export()
    {
        if (Selected is not null) _main.Share.OpenExport(Selected.Item);
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        if (Selected is { } chosen) MainViewModel.OpenFolder(chosen.Item.Folder);
    }

    // ---- create / rename / delete dialog ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogTitle), nameof(NameProblem), nameof(HasNameProblem), nameof(CanName), nameof(CanCreate)), NotifyPropertyChangedFor(nameof(DialogOpen))]
    private bool _creating;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogTitle)), NotifyPropertyChangedFor(nameof(DialogOpen))]
    private bool _deleting;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogTitle), nameof(Naming), nameof(NameProblem), nameof(HasNameProblem), nameof(CanName)), NotifyPropertyChangedFor(nameof(DialogOpen))]
    private bool _duplicating;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogTitle), nameof(Naming), nameof(NameProblem), nameof(HasNameProblem), nameof(CanName)), NotifyPropertyChangedFor(nameof(DialogOpen))]
    private bool _renaming;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PickedText), nameof(HasPicked), nameof(CanCreate))]
    private PickChoice? _picked;
    [ObservableProperty] private string _dialogError = "";
    [ObservableProperty] private string _dialogName = "";
    /// <summary>
    /// Each Ask command and CreateNew sets one flag, Confirm clears the one it finished, and Cancel
    /// clears all four.
    /// </summary>
    public bool DialogOpen => Creating || Deleting || Duplicating || Renaming;
    public bool Naming => Duplicating || Renaming;
    public string DialogTitle => Creating ? "A new wrestler" : Deleting ? "Delete " + Selected?.Name + " from the tool?"
        : Duplicating ? "Duplicate " + Selected?.Name : Renaming ? "Rename " + Selected?.Name : "";

    public bool HasPicked => Picked is not null;
    public string PickedText => Picked is null ? "Choose a profile"
        : Picked.Value is StartChoice ? Picked.Line + " (in the game)" : Picked.Name;
    // The name beside it: checked as you type, and it marks where the name
    // collides.
    public string NameProblem => DialogName.Trim().Length == 0 ? ""
        : Creating || Duplicating ? RosterLibrary.CheckName(_main.Home, DialogName) ?? ""
        : Renaming && Selected is { } me ? RosterLibrary.CheckName(_main.Home, DialogName, me.Item) ?? "" : "";
    public bool HasNameProblem => NameProblem.Length > 0;
    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;
    /// <summary>
    /// Creating needs both a picked profile and a usable name.
    /// </summary>
    public bool CanCreate => Picked is not null && CanName;

    [RelayCommand]
    private async Task CreateNew()
    {
        if (_main.PageIndex != MainViewModel.RosterPage) _main.PageIndex = MainViewModel.RosterPage;
        // A name still set by the last dialog's own suggestion is replaced
        _autoName = ""; DialogName = "";
        Picked = null; DialogError = "";
        // The custom profiles are shown at once, then shown again together with the original ones
        // once the game facts are read.
        ProfilePicker.Show(("CUSTOM", ProfileChoices.Yours(_main.Home)));
        Creating = true;
        ProfilePicker.LoadingText = "Reading the original wrestlers…";
        var game = await _main.Wrestlers.LoadFactsAsync();
        ProfilePicker.LoadingText = "";
        // On failure the dialog stays open with the error shown, and the original list is still
        // requested.
        if (game is null) DialogError = "Original wrestlers can't be read: " + _main.Wrestlers.GameProblem;
        ProfilePicker.Show(("CUSTOM", ProfileChoices.Yours(_main.Home)),
            ("ORIGINAL", ProfileChoices.Game(_main)));
    }
    public void PickProfile(PickChoice choice)
    {
        // Picking a profile fills a blank name with the profile's name. After a pick of "ACE", the
        // name "ACE" follows the next pick, while a hand-typed name is kept.
        Picked = choice;
        // The name that was empty, or that the last profile suggested, tracks
        // the profile; a name typed by hand stays
        if (DialogName.Trim().Length == 0 || DialogName == _autoName)
        { _autoName = choice.Name; DialogName = choice.Name; }
    }
    /// <summary>
    /// The last name filled in from a profile, used to tell it from a typed one.
    /// </summary>
    private string _autoName = "";

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete() { DialogError = ""; Deleting = true; }

    // "Duplicate": a copy of the wrestler using the same profiles, models and
    // pictures.
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate() { DialogName = RosterLibrary.FreeName(_main.Home, Selected?.Name ?? ""); DialogError = ""; Duplicating = true; }
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename() { DialogName = Selected?.Name ?? ""; DialogError = ""; Renaming = true; }
    [RelayCommand]
    private void Cancel() { Creating = false; Deleting = false; Duplicating = false; Renaming = false; }

    [RelayCommand]
    private async Task Confirm()
    {
        // Confirm has no CanExecute guard, so every branch repeats its own checks. Any exception
        // becomes the dialog error, and the flag stays set so the dialog remains open.
        DialogError = "";
        try
        {
            if (Creating)
            {
                if (Picked is not { } choice) { DialogError = "Choose the Attire 1 profile."; return; }
                // The name is checked again here because an enabled button does not guarantee a
                // free name.
                if (RosterLibrary.CheckName(_main.Home, DialogName) is { } dup) { DialogError = dup; return; }
                // A game character is copied to a real file first; the wrestler
                // may be built on the custom copy of it
                if (await ProfileChoices.ProfileFor(_main, choice) is not { } chosen)
                { DialogError = "Choose the Attire 1 profile."; return; }
                var w = RosterLibrary.Create(_main.Home, chosen, "Started with the profile " + chosen.Name, DialogName);
                Creating = false;
                // The new wrestler's folder is selected after the reload, then opened.
                Reload(w.Folder);
                _main.OpenRosterWrestler(w);
                if (choice.Value is StartChoice copied)
                    _main.Message = $"{w.Name} is made, with a new profile {chosen.Name} " +
                        $"copied from {copied.Label}: change its values on the Profiles page.";
            }
            else if (Duplicating && Selected is { } copied)
            {
                if (RosterLibrary.CheckName(_main.Home, DialogName) is { } dup)
                { DialogError = dup; return; }
                var w = RosterLibrary.Duplicate(_main.Home, copied.Item, DialogName);
                Duplicating = false; Reload(w.Folder);
                _main.Message = w.Name + " is made, a copy of " + copied.Name +
                    " using the same profiles, models and pictures.";
            }
            else if (Renaming && Selected is { } renamed)
            {
                // As in NameProblem, the wrestler being renamed is passed to the check.
                if (RosterLibrary.CheckName(_main.Home, DialogName, renamed.Item) is { } dup)
                { DialogError = dup; return; }
                var w = RosterLibrary.Rename(_main.Home, renamed.Item, DialogName);
                Renaming = false; Reload(w.Folder);
                _main.Message = "Renamed to " + w.Name + ". Adding it to a project again renames its folder there too.";
            }
            else if (Deleting && Selected is { } doomed)
            {
                RosterLibrary.Delete(doomed.Item);
                // Reload(null) falls back to the selected folder; if it no longer appears, the
                // first row is chosen.
                Deleting = false; Reload(null);
                _main.Message = doomed.Name + " is deleted from the tool (its profiles, models and pictures stay; so do copies in projects).";
            }
        }
        catch (Exception ex) { DialogError = ex.Message; }
    }

    /// <summary>
    /// Every new selection starts at the first attire and refreshes the places list.
    /// </summary>
    partial void OnSelectedChanged(RosterRow? value)
    {
        PickYours = value;
        ShowAttire(0);
        ShowPlaces();
    }

    partial void OnPickYoursChanged(RosterRow? value)
    {
        if (value is not null) Selected = value;
    }

    partial void OnDialogNameChanged(string value)
    {
        // Names are kept in upper case. Typing "abc" stores "ABC", which runs this handler again;
        // that time the value is unchanged, so the error is cleared and the checks are raised
        // once, for the upper-case name.
        var u = value.ToUpperInvariant();
        if (u != value) { DialogName = u; return; }
        DialogError = "";
        OnPropertyChanged(nameof(NameProblem));
        OnPropertyChanged(nameof(HasNameProblem));
        OnPropertyChanged(nameof(CanName));
        OnPropertyChanged(nameof(CanCreate));
    }
}
