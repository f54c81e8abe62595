/*
 * View model for the sound sets page. It reads the sets from the library under the main view
 * model's Home, filters them by search words and keeps one row selected. The selection drives the
 * list of arenas that use the set, which commands are enabled, and the delete, duplicate and
 * rename dialogs. The create dialog builds a start for each game venue, names the new set after
 * the chosen start, and can preview a start through the shared SoundPlayback. After any change to
 * the library, Reload re-reads it and selects the affected folder.
 */
using System.Collections.ObjectModel;
using Alrovio.App.Services;
using Alrovio.Core.Sound;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The sound sets page. Lists the tool's own sets.
/// </summary>
public partial class SoundsViewModel : ObservableObject
{
    /// <summary>
    /// Shared main view model. It supplies Home, SoundPlayback, Link, Message, page switching and
    /// opening a set.
    /// </summary>
    private readonly MainViewModel _main;

    /// <summary>
    /// Mirrors Selected for the Yours list. Each property sets the other, and the loop ends because
    /// the toolkit's generated setters do nothing when the value is unchanged.
    /// </summary>
    [ObservableProperty] private SoundSetRow? _pickYours;

    public SoundsViewModel(MainViewModel main)
    {
        _main = main;
        // On each playback change, Lights re-marks which start is playing.
        _main.SoundPlayback.Changed += Lights;
    }

    // -- find
    private List<SoundSetRow> _all = new();

    [ObservableProperty] private string _search = "";

    public ObservableCollection<SoundSetRow> Rows { get; } = new();
    public ObservableCollection<SoundSetRow> Yours { get; } = new();
    public UsedByList UsedBy { get; } = new();

    [ObservableProperty] private string _dialogError = "";

    /// <summary>
    /// Rebuilds every row from the library. A given pick selects that folder; with no pick, the
    /// current selection's folder is kept.
    /// </summary>
    public void Reload(string? pick = null)
    {
        _all = SoundSetLibrary.List(_main.Home).Select(f => new SoundSetRow { Item = f }).ToList();
        Filter(pick ?? Selected?.Item.Folder);
    }

    partial void OnSearchChanged(string value) => Filter(Selected?.Item.Folder);

    /// <summary>
    /// A row stays only if every search word appears, ignoring case, in its name, line tag,
    /// StartedFrom, From and Author joined by spaces. With the search "crowd  old", both "crowd"
    /// and "old" must match. An empty search gives no words, so All is true and every row stays.
    /// </summary>
    private void Filter(string? keep)
    {
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Rows.Clear();
        foreach (var r in _all)
            if (words.All(w => (r.Name + " " + r.LineTag + " " + r.Item.StartedFrom + " " + r.Item.From + " " + r.Item.Author)
                .Contains(w, StringComparison.OrdinalIgnoreCase)))
                Rows.Add(r);

        Yours.Clear();
        foreach (var r in Rows) Yours.Add(r);

        // Clearing first makes OnSelectedChanged run for the chosen row even if it is the same
        // object, so UsedBy is rebuilt.
        Selected = null;
        // If the kept folder is gone or filtered out, the first visible row is chosen, or none
        // when nothing is visible.
        Selected = Rows.FirstOrDefault(r => r.Item.Folder == keep) ?? Yours.FirstOrDefault();
        // These are computed properties with no backing field, so their changes are raised by
        // hand.
        foreach (var p in new[] { nameof(HasAny), nameof(HasYours), nameof(YoursHeading) }) OnPropertyChanged(p);
    }

    /// <summary>
    /// Counts before filtering, so an empty library can be told apart from a search with no hits.
    /// </summary>
    public bool HasAny => _all.Count > 0;
    public bool HasYours => Yours.Count > 0;
    public string YoursHeading => $"CUSTOM · {Yours.Count}";

    // -- the list

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelected), nameof(SelectedName), nameof(SavedLong), nameof(HasProblem), nameof(ProblemText))]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand), nameof(OpenFolderCommand), nameof(AskDeleteCommand), nameof(AskDuplicateCommand), nameof(AskRenameCommand))]
    private SoundSetRow? _selected;

    public bool HasSelected => Selected != null;

    partial void OnPickYoursChanged(SoundSetRow? value)
    {
        if (value != null) Selected = value;
    }

    partial void OnSelectedChanged(SoundSetRow? value)
    {
        PickYours = value;
        // Any change of selection stops whatever is playing.
        _main.SoundPlayback.Stop();
        UsedBy.Clear();
        if (value == null) return;
        // Saying which arenas use a set says what changes before it is dropped.
        UsedBy.Show(new[]
        {
            new UsedByGroup { What = "arena", Names = ArenaLibrary.ArenasUsingSounds(ArenaLibrary.List(_main.Home), value.Item.FolderName) },
        });
    }

    // -- create

    /// <summary>The game's sets a new set can start from.</summary>
    public ObservableCollection<SoundStart> Starts { get; } = new();

    /// <summary>
    /// Last name generated from a start. Start changes replace the dialog name only while it still
    /// equals this value, so a name the user typed is kept.
    /// </summary>
    private string _autoName = "";

    [ObservableProperty] private string _dialogName = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    private SoundStart? _start;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameProblem), nameof(HasNameProblem), nameof(CanName), nameof(CanCreate))]
    private bool _creating;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle))]
    private bool _deleting;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle), nameof(Naming), nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private bool _duplicating;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogOpen), nameof(DialogTitle), nameof(Naming), nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private bool _renaming;

    partial void OnCreatingChanged(bool value)
    {
        // Closing the create dialog stops playback only when a start preview owns it.
        if (!value && _main.SoundPlayback.Owner is SoundStart) _main.SoundPlayback.Stop();
    }

    partial void OnDialogNameChanged(string value)
    {
        // Forces upper case. The assignment re-enters this handler with the upper-case text, which
        // then runs the rest, so "arena" becomes "ARENA".
        if (value.ToUpperInvariant() != value)
        {
            DialogName = value.ToUpperInvariant();
            return;
        }
        // Editing the name clears the last confirm error and recomputes the live name checks.
        DialogError = "";
        OnPropertyChanged(nameof(NameProblem));
        OnPropertyChanged(nameof(HasNameProblem));
        OnPropertyChanged(nameof(CanName));
        OnPropertyChanged(nameof(CanCreate));
    }

    partial void OnStartChanged(SoundStart? oldValue, SoundStart? newValue)
    {
        // Keeps exactly one start marked on.
        if (oldValue != null) oldValue.IsOn = false;
        if (newValue == null) return;
        newValue.IsOn = true;
        // Name it after the start it has. The name can still be changed.
        if (DialogName.Trim().Length == 0 || DialogName == _autoName)
        {
            // The proposed name is the venue's arena name plus " SOUNDS", passed through FreeName
            // with the home folder.
            _autoName = SoundSetLibrary.FreeName(_main.Home, GameArenas.Name(newValue.Venue) + " SOUNDS");
            DialogName = _autoName;
        }
    }

    /// <summary>
    /// A set whose Pieces is null has a problem (see HasProblem) and cannot be opened; CanCopy uses
    /// the same test for duplicate and rename.
    /// </summary>
    private bool CanOpen() => Selected?.Item.Pieces != null;

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private void Open()
    {
        if (Selected != null) _main.OpenSoundSet(Selected.Item);
    }

    private bool CanCopy() => Selected?.Item.Pieces != null;

    /// <summary>
    /// Needs only a selection, so the folder of a set with a problem can still be opened.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        if (Selected != null) MainViewModel.OpenFolder(Selected.Item.Folder);
    }

    [RelayCommand]
    private void CreateNew()
    {
        if (_main.PageIndex != MainViewModel.SoundsPage) _main.PageIndex = MainViewModel.SoundsPage;
        _autoName = "";
        DialogName = "";
        DialogError = "";
        Starts.Clear();
        foreach (var venue in GameSoundSets.Venues)
        {
            Starts.Add(new SoundStart
            {
                Venue = venue,
                Name = GameSoundSets.ArenasOf(venue),
                Line = GameSoundSets.SetLine(venue),
                Page = this,
            });
        }
        // Prefers the start whose Venue is 10, else the first. Setting Start also fills in the
        // automatic name.
        Start = Starts.FirstOrDefault(s => s.Venue == 10) ?? Starts.FirstOrDefault();
        Creating = true;
    }

    [RelayCommand]
    private void CancelCreate() => Creating = false;

    [RelayCommand]
    private void ConfirmCreate()
    {
        DialogError = "";
        var start = Start;
        if (start == null) return;
        // Checks the name again on confirm, because NameProblem only drives the display.
        var problem = SoundSetLibrary.CheckName(_main.Home, DialogName, null);
        if (problem != null)
        {
            DialogError = problem;
            return;
        }
        try
        {
            // On failure the exception text shows in the dialog and it stays open. On success the
            // dialog closes, the list reloads with the new folder selected, and the set opens.
            var made = SoundSetLibrary.Create(_main.Home, DialogName, GameSoundSets.Pieces(start.Venue), GameArenas.Name(start.Venue));
            Creating = false;
            Reload(made.Folder);
            _main.OpenSoundSet(made);
        }
        catch (Exception ex) { DialogError = ex.Message; }
    }

    // -- playing a start

    public async void PlayStart(SoundStart start)
    {
        // Clicking the start that is already playing stops it. Without a Link nothing plays.
        if (_main.SoundPlayback.Owner == (object)start) { _main.SoundPlayback.Stop(); return; }
        if (_main.Link == null) return;
        List<SoundGroup> groups;
        ArenaSoundFiles files;
        try
        {
            files = await _main.ArenaSoundsAsync();
            var set = GameSoundSets.Pieces(start.Venue);
            // Groups are built off the UI thread. Crowd groups are used if any has a Bed;
            // otherwise the arena sounds are used.
            groups = await Task.Run(() =>
            {
                var crowd = SoundGroups.Crowd(files, set.Crowd);
                return crowd.Any(g => g.Bed != null) ? crowd : SoundGroups.Arena(files, set.ArenaSounds);
            });
            // The dialog may have closed while loading, so nothing plays then.
            if (!Creating) return;
            // The start is passed as owner so Lights and the stop toggle above can recognise it.
            await SoundGroups.PlayAsync(_main.SoundPlayback, groups, CrowdMoment.Wild, start);
        }
        catch (Exception ex) { _main.Message = "The recordings can't be read: " + ex.Message; }
    }

    private void Lights()
    {
        var owner = _main.SoundPlayback.Owner;
        // Each start is marked playing only if it is the current playback owner.
        foreach (var s in Starts) s.IsPlaying = owner == s;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete()
    {
        DialogError = "";
        // DeleteText is not raised by selection changes, so it is refreshed before the dialog
        // shows.
        OnPropertyChanged(nameof(DeleteText));
        Deleting = true;
    }

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private void AskDuplicate()
    {
        // Proposes a name based on the selected set's name, passed through FreeName.
        DialogName = SoundSetLibrary.FreeName(_main.Home, Selected?.Name ?? "");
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

    /// <summary>
    /// Closes only the three selection dialogs; the create dialog has CancelCreate.
    /// </summary>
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
            // Each branch needs its flag and a selection; a name check failure leaves the dialog
            // open with the message.
            if (Duplicating && Selected is { } from)
            {
                var problem = SoundSetLibrary.CheckName(_main.Home, DialogName, null);
                if (problem != null) { DialogError = problem; return; }
                var copy = SoundSetLibrary.Duplicate(_main.Home, from.Item, DialogName);
                Duplicating = false;
                Reload(copy.Folder);
                _main.Message = copy.Name + " is made, a copy of " + from.Name + ".";
            }
            else if (Renaming && Selected is { } row)
            {
                // Unlike create and duplicate, the check is given the set being renamed.
                var problem = SoundSetLibrary.CheckName(_main.Home, DialogName, row.Item);
                if (problem != null) { DialogError = problem; return; }
                var renamed = SoundSetLibrary.Rename(_main.Home, row.Item, DialogName);
                Renaming = false;
                Reload(renamed.Folder);
                _main.Message = "Renamed to " + renamed.Name + ".";
            }
            else if (Deleting && Selected is { } gone)
            {
                SoundSetLibrary.Delete(_main.Home, gone.Item);
                Deleting = false;
                // The deleted folder is no longer listed, so the selection falls to the first
                // visible row.
                Reload();
                // The row captured before Reload still has the deleted set's name.
                _main.Message = gone.Name + " is deleted from the tool.";
            }
        }
        catch (Exception ex) { DialogError = ex.Message; }
    }

    // -- what the sound set page says

    public string SelectedName => Selected?.Name ?? "";

    public string SavedLong
    {
        get
        {
            if (Selected?.Item.Saved is not { } t) return "";
            // Saved today shows "today, " and the hour and minute; any other day shows day, short
            // month, year and time.
            return t.Date == DateTime.Today ? "today, " + t.ToString("HH:mm") : t.ToString("d MMM yyyy, HH:mm");
        }
    }

    /// <summary>
    /// Pieces being null is the sign of a set that could not be read; ProblemText gives the reason.
    /// </summary>
    public bool HasProblem => Selected != null && Selected.Item.Pieces == null;
    public string ProblemText => Selected?.Item.PiecesProblem ?? "";

    // -- the dialogs

    public bool DialogOpen => Deleting || Duplicating || Renaming;
    public bool Naming => Duplicating || Renaming;

    /// <summary>
    /// The first set flag wins, in the order delete, duplicate, rename.
    /// </summary>
    public string DialogTitle =>
        Deleting ? "Delete " + Selected?.Name + " from the tool?"
        : Duplicating ? "Duplicate " + Selected?.Name
        : Renaming ? "Rename " + Selected?.Name
        : "";

    public string NameProblem
    {
        get
        {
            // A blank name gets no message here; CanName rejects it separately.
            if (DialogName.Trim().Length == 0) return "";
            // Create and duplicate check against all sets; rename passes the selected set.
            if (Creating || Duplicating) return SoundSetLibrary.CheckName(_main.Home, DialogName, null) ?? "";
            if (Renaming && Selected != null) return SoundSetLibrary.CheckName(_main.Home, DialogName, Selected.Item) ?? "";
            return "";
        }
    }

    public bool HasNameProblem => NameProblem.Length > 0;
    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;

    public string DeleteText
    {
        get
        {
            if (Selected == null) return "";
            // The text depends on how many arenas use the set's folder name: none, one (named), or
            // several (joined with commas).
            var heads = ArenaLibrary.ArenasUsingSounds(ArenaLibrary.List(_main.Home), Selected.Item.FolderName);
            return heads.Count switch
            {
                0 => "The sound set is taken out of the tool. No arena uses it.",
                1 => "The sound set is taken out of the tool. " + heads[0] + " uses it: it goes back to the sounds of the arena it was made from.",
                _ => "The sound set is taken out of the tool. " + string.Join(", ", heads) + " use it: they go back to the sounds of the arenas they were made from.",
            };
        }
    }

    /// <summary>
    /// Create needs a chosen start and a non-blank name with no problem.
    /// </summary>
    public bool CanCreate => Start != null && CanName;
}
