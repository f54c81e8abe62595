using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;
using Alrovio.App.Views;

namespace Alrovio.App.ViewModels;

/// <summary>
/// Your arena cards: the picked arena's model turning, and where it is used.
/// Pick an arena to work with it, make a new arena from a model or a game stage,
/// duplicate, rename or delete one, export it, or add it to a project.
/// </summary>
public partial class ArenasViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public ArenasViewModel(MainViewModel main)
    {
        _main = main;
        // the model picker for a new arena ties its choice back into the dialog's
        // name and facts here
        ModelPicker = new ChoicePicker { Picked = c => PickedModel = c.Value as string };
    }

    /// <summary>the arenas that match the search</summary>
    public ObservableCollection<ArenaRow> Rows { get; } = new();
    /// <summary>the cards under the CUSTOM heading</summary>
    public ObservableCollection<ArenaRow> Yours { get; } = new();
    private List<ArenaRow> _all = new();

    /// <summary>the search box above the list</summary>
    [ObservableProperty] private string _search = "";

    /// <summary>the card the view picks; setting it selects that card</summary>
    [ObservableProperty] private ArenaRow? _pickYours;

    partial void OnPickYoursChanged(ArenaRow? value)
    {
        // A null from the view leaves the current pick as it is.
        if (value != null) Selected = value;    // a pick from the view selects the card
    }
    /// <summary>
    /// A search change keeps the current card picked if it is still shown.
    /// </summary>
    partial void OnSearchChanged(string value) => Filter(Selected?.Item.Folder);

    private async Task FillThumbsAsync(IReadOnlyList<ArenaRow> rows)
    {
        // each arena drawn off the screen at its default camera
        foreach (var row in rows)
        {
            try
            {
                // Each thumbnail gets its own view state, so drawing never disturbs the
                // turntable's View.
                var r = new ArenaViewState(_main, false, false);
                r.ShowArena(row.Item);
                row.Thumb = await ArenaThumb.MakeAsync(r, null, 320, 180);
            }
            catch { }   // a thumbnail that won't draw is no reason to miss the list
        }
    }

    /// <summary>redraw the list; keeps what's picked, or picks the arena with that
    /// folder</summary>
    public void Reload(string? pick = null)
    {
        _all = ArenaLibrary.List(_main.Home)
            .Select(a => new ArenaRow { Item = a }).ToList();
        // thumbnails fill in behind, for every arena before the search filter
        _ = FillThumbsAsync(_all);
        Filter(pick ?? Selected?.Item.Folder);
    }

    /// <summary>fills the card lists from the search, keeping the card with that
    /// folder picked if it's shown</summary>
    private void Filter(string? keep)
    {
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Rows.Clear();
        foreach (var r in _all)
        {
            // Every space-separated word must appear, ignoring case, somewhere in the name,
            // made-from, from or author text. An empty search has no words, so every arena
            // matches.
            bool match = words.All(w =>
                (r.Name + " " + r.Item.MadeFrom + " " + r.Item.From + " " + r.Item.Author)
                    .Contains(w, StringComparison.OrdinalIgnoreCase));
            if (match) Rows.Add(r);
        }
        Yours.Clear();
        foreach (var r in Rows) Yours.Add(r);
        // If the kept folder is filtered out, the first card shown is picked instead, or nothing
        // when no card is shown.
        Selected = Rows.FirstOrDefault(r => r.Item.Folder == keep)
                   ?? Yours.FirstOrDefault();
        // These are computed from the lists, so they must be raised by hand after every fill.
        foreach (var name in new[] { nameof(HasAny), nameof(HasYours), nameof(YoursHeading) })
            OnPropertyChanged(name);
    }

    public bool HasAny => _all.Count > 0;
    public bool HasYours => Yours.Count > 0;
    public string YoursHeading => $"CUSTOM · {Yours.Count}";
    /// <summary>true when a card is picked</summary>
    public bool HasSelected => Selected != null;

    /// <summary>the model line under the turntable</summary>
    public string ModelLabel =>
        Selected == null ? ""
        : !Selected.Item.HasModel ? "No model"
        : Selected.Item.ModelFile + " · drag to turn";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelected), nameof(ModelLabel))]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand), nameof(OpenFolderCommand),
        nameof(AskDeleteCommand), nameof(AskDuplicateCommand), nameof(AskRenameCommand),
        nameof(AddToProjectCommand), nameof(ExportCommand))]
    private ArenaRow? _selected;

    private ArenaViewState? _view;
    /// <summary>
    /// Made on first use and kept for the page's lifetime.
    /// </summary>
    public ArenaViewState View => _view ??= new ArenaViewState(_main, false, true);

    partial void OnSelectedChanged(ArenaRow? value)
    {
        // Setting null here is ignored by OnPickYoursChanged, and the same row back is no change,
        // so the two handlers don't loop.
        PickYours = value;  // the view points at the picked arena (or nothing)
        // where the arena is used: in which projects, and which model it was made for
        ShowPlaces();
        View.ShowArena(value?.Item);    // the turntable shows the one that's picked
    }

    /// <summary>the places the selected arena is used</summary>
    public UsedByList UsedBy { get; } = new();

    public void ShowPlaces()
    {
        UsedBy.Clear();
        var sel = Selected;
        if (sel == null) return;
        var groups = new List<UsedByGroup>();
        // in which of your projects this arena is picked
        if (_main.Link != null)
        {
            var names = ArenaMod.Lines(_main.Link, ArenaMod.IdOf(sel.Item));
            groups.Add(new UsedByGroup
            {
                What = "project",
                Names = names,
                Heading = $"In {names.Count} project{(names.Count == 1 ? "" : "s")}",
                EmptyHeading = "Not in any project",
            });
        }
        // the model an arena was made for
        var model = sel.Item.MadeFor;
        // This group has no names, only a heading naming the model.
        if (model != null)
            groups.Add(new UsedByGroup
            {
                What = "",
                Names = Array.Empty<string>(),
                EmptyHeading = ArenaMod.MadeForWords(model, capital: true),
            });
        UsedBy.Show(groups.ToArray());
    }

    /// <summary>open the picked arena to work on it</summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Open()
    {
        if (Selected != null) _main.OpenArena(Selected.Item);
    }

    /// <summary>add the picked arena to a project</summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private async Task AddToProject()
    {
        if (Selected != null) await _main.Projects.OpenAddAsync(Selected.Item);
    }

    /// <summary>hand the picked arena to the Export page</summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Export()
    {
        if (Selected != null) _main.Share.OpenExport(Selected.Item);
    }

    /// <summary>show the folder the arena's files are in</summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        if (Selected != null) MainViewModel.OpenFolder(Selected.Item.Folder);
    }

    /// <summary>true while a dialog is open</summary>
    public bool DialogOpen => Creating || Deleting || Duplicating || Renaming;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle), nameof(NameProblem),
        nameof(HasNameProblem), nameof(CanName), nameof(CanCreate))]
    private bool _creating;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle))]
    private bool _deleting;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle), nameof(Naming),
        nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private bool _duplicating;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle), nameof(Naming),
        nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private bool _renaming;

    /// <summary>true for the duplicate and rename dialogs</summary>
    public bool Naming => Duplicating || Renaming;

    public string DialogTitle =>
        Creating ? "A new arena"
        : Deleting ? "Delete " + Selected?.Name + " from the tool?"
        : Duplicating ? "Duplicate " + Selected?.Name
        : Renaming ? "Rename " + Selected?.Name
        : "";

    // the name is kept upper-cased as it's typed
    [ObservableProperty]
    private string _dialogName = "";

    partial void OnDialogNameChanged(string value)
    {
        // Setting DialogName re-enters this method with the upper-cased text, which then does the
        // refresh below, so returning here keeps it from running twice.
        if (value.ToUpperInvariant() != value)
        {
            DialogName = value.ToUpperInvariant();
            return;
        }
        DialogError = "";
        OnPropertyChanged(nameof(NameProblem));
        OnPropertyChanged(nameof(HasNameProblem));
        OnPropertyChanged(nameof(CanName));
        OnPropertyChanged(nameof(CanCreate));
    }

    /// <summary>
    /// A blank name shows no problem text, but CanName still blocks it.
    /// </summary>
    public string NameProblem => DialogName.Trim().Length == 0 ? "" :
        Creating ? (ArenaLibrary.CheckName(_main.Home, DialogName) ?? "")
        : Duplicating ? (ArenaLibrary.CheckName(_main.Home, DialogName) ?? "")
        : Renaming && Selected != null ? (ArenaLibrary.CheckName(_main.Home, DialogName, Selected.Item) ?? "")
        : "";
    public bool HasNameProblem => NameProblem.Length > 0;
    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;

    [ObservableProperty] private string _dialogError = "";

    /// <summary>what the new-arena dialog makes one of: an original game stage,
    /// or one kind of package model</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPickedModel), nameof(PickedModelName), nameof(PickedModelLine),
        nameof(PickedRing), nameof(CanCreate))]
    private string? _pickedModel;
    private ArenaModelItem? _picked;

    /// <summary>the picker the new-arena dialog chooses a model from</summary>
    public ChoicePicker ModelPicker { get; }

    /// <summary>the game stage number a new arena is made on, or a negative number
    /// for one of the kinds of package model</summary>
    private int PickedGame => ArenaParts.GameVenue(PickedModel);

    public bool HasPickedModel => _picked != null || PickedGame >= 0;
    public string PickedModelName => PickedGame >= 0 ? GameArenas.Name(PickedGame) : _picked?.Name ?? "Pick a model";
    public string PickedModelLine => PickedGame >= 0 ? "original model" : _picked?.Line ?? "";
    /// <summary>
    /// A game stage always has 4 sides. With nothing picked the ring also reads 4.
    /// </summary>
    public string PickedRing => (PickedGame >= 0 ? 4 : _picked?.Sides ?? 4) + " SIDES";

    /// <summary>
    /// A model that was found but couldn't be read has no Facts, so it can't be created from.
    /// </summary>
    public bool CanCreate => (_picked?.Facts != null || PickedGame >= 0) && CanName;

    [RelayCommand]
    private void ShowModels() => ModelPicker.Show(ArenaModelChoices.Groups(_main.Home, PickedModel));

    partial void OnPickedModelChanged(string? value)
    {
        _picked = ArenaModelLibrary.Find(_main.Home, value);
        var proposed = PickedGame >= 0 ? GameArenas.Name(PickedGame) : _picked?.BareName.ToUpperInvariant();
        // The proposal replaces the field only while it is blank or still holds our last proposal.
        // A name the user typed stays put when the model changes.
        if (proposed != null && (DialogName.Trim().Length == 0 || DialogName == _autoName))
        {
            _autoName = ArenaLibrary.FreeName(_main.Home, proposed);
            DialogName = _autoName;
        }
    }
    /// <summary>the name the field held when it was last put there ourselves, so a
    /// typed name is never overwritten</summary>
    private string _autoName = "";

    /// <summary>open the new-arena dialog</summary>
    [RelayCommand]
    private void CreateNew()
    {
        if (_main.PageIndex != MainViewModel.ArenasPage) _main.PageIndex = MainViewModel.ArenasPage;    // switch to the arenas page
        // Clear the remembered proposal first, so the blank field counts as empty and the next
        // pick fills it.
        _autoName = "";
        DialogName = "";           // the name pre-fills once a model is picked
        PickedModel = null;
        DialogError = "";
        Creating = true;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete()
    {
        DialogError = "";
        Deleting = true;
    }

    /// <summary>the name comes up ready to accept or edit, taken by no other arena</summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate()
    {
        // The proposed copy name is one no other arena uses yet.
        DialogName = ArenaLibrary.FreeName(_main.Home, Selected?.Name ?? "");
        DialogError = "";
        Duplicating = true;
    }

    /// <summary>the field comes up with the arena's own name</summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename()
    {
        DialogName = Selected?.Name ?? "";
        DialogError = "";
        Renaming = true;
    }

    [RelayCommand]
    private void Cancel() =>
        Creating = Deleting = Duplicating = Renaming = false;

    [RelayCommand]
    private void Confirm()
    {
        DialogError = "";
        try
        {
            if (Creating)
            {
                // Confirm has no CanExecute, so the create button's conditions are checked again
                // here.
                if (_picked == null && PickedGame < 0) { DialogError = "Pick the arena's model."; return; }
                if (_picked != null && _picked.Facts == null)
                { DialogError = _picked.Name + " can't be read: " + _picked.Problem; return; }
                // The name is checked again here because arenas may have been added since the
                // field was last checked.
                var cur = ArenaLibrary.CheckName(_main.Home, DialogName);
                if (cur != null) { DialogError = cur; return; }
                var item = _picked != null
                    ? ArenaLibrary.Create(_main.Home, _picked, DialogName)
                    : ArenaLibrary.CreateOnGame(_main.Home, PickedGame, DialogName);
                // The dialog closes before Reload, so the list redraws with the new arena picked.
                Creating = false;
                Reload(item.Folder);
                _main.OpenArena(item);                  // open it to work on
            }
            else if (Duplicating && Selected != null)
            {
                // Hold the source row, because Reload builds new rows and moves Selected.
                var source = Selected;
                var msg = ArenaLibrary.CheckName(_main.Home, DialogName);
                if (msg != null) { DialogError = msg; return; }
                var item = ArenaLibrary.Duplicate(_main.Home, source.Item, DialogName);
                Duplicating = false;
                Reload(item.Folder);
                _main.Message = item.Name + " is made, a copy of " + source.Name
                    + " using the same model, fly-in, sound set and pictures.";
            }
            else if (Renaming && Selected != null)
            {
                var msg = ArenaLibrary.CheckName(_main.Home, DialogName, Selected.Item);
                if (msg != null) { DialogError = msg; return; }
                var item = ArenaLibrary.Rename(Selected.Item, DialogName);
                Renaming = false;
                Reload(item.Folder);
                _main.Message = "Renamed to " + item.Name + ".";
            }
            else if (Deleting && Selected != null)
            {
                // Hold the row, because Reload has no folder to keep once this one is gone, so it
                // picks the first card shown, or nothing.
                var gone = Selected;
                ArenaLibrary.Delete(gone.Item);
                Deleting = false;
                Reload();
                _main.Message = gone.Name + " is deleted from the tool (copies in projects stay).";
            }
        }
        catch (Exception e)
        {
            // Any failure from the library shows in the dialog. The dialog stays open because each
            // flag is cleared only after its library call returns.
            DialogError = e.Message;
        }
    }
}
