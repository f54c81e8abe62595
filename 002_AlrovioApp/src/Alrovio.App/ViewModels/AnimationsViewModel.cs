/*
 * Lists the animations saved in the tool's work folder, filters them by type and typed letters,
 * and drives the commands, dialogs and previews for the selected one. Reload reads the library
 * into _all, and Filter rebuilds Rows from it and reselects a row by folder. Setting Selected
 * loads a preview and fills UsedBy. One Dialog value decides which dialog is open, and Confirm
 * acts on that dialog and then reloads. Two counters, _starts and _previews, go up with each new
 * preview request, so an older async load that finishes late sees a different number and stops.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The Animations page: every animation saved in the tool's work folder,
/// one at a time, with what it is made of, where it is used, and the
/// things to do with it. The list filters as you type.
/// </summary>
public partial class AnimationsViewModel : ObservableObject
{
    /// <summary>
    /// Gives the tool home, the recomp link, game loading and the preview editors that almost every
    /// action here goes through.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// The whole unfiltered library from the last Reload. Rows is the filtered part of it, and the
    /// count heading and the empty state are read from here, not from Rows.
    /// </summary>
    private List<WorkItem> _all = [];

    public ObservableCollection<WorkRow> Rows { get; } = [];
    /// <summary>
    /// The first entry is always the "Every type" entry. Reload compares only the entries after it
    /// with the sorted distinct kinds.
    /// </summary>
    public ObservableCollection<string> KindChoices { get; } = ["Every type"];

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _kindFilter = "Every type";

    /// <summary>
    /// Passing the current folder keeps the same animation selected when it still matches the new
    /// filter.
    /// </summary>
    partial void OnSearchChanged(string value) => Filter(Selected?.Item.Folder);
    partial void OnKindFilterChanged(string value) => Filter(Selected?.Item.Folder);

    public UsedByList UsedBy { get; } = new();

    /// <summary>The loading of the selected animation's preview.</summary>
    public Task PreviewReady { get; private set; } = Task.CompletedTask;

    public AnimationsViewModel(MainViewModel main)
    {
        _main = main;
        // Reading at once fills Rows and Selected, so a preview load and the used-by list start as
        // soon as the page is made.
        Reload();
    }

    /// <summary>
    /// Reads the work folder again (after an animation is saved from the
    /// editor or a wrestler). <paramref name="pick"/> is the animation to
    /// select afterwards; without it the current one is reselected.
    /// </summary>
    public void Reload(string? pick = null)
    {
        _all = WorkLibrary.List(_main.Home);

        // The type choices: every type the tool has, the selection kept if
        // it is still one of them.
        var kinds = _all.Select(i => i.Kind).Distinct().Order().ToList();
        // The choices are rebuilt only when the set of kinds changed. The current filter is kept
        // first, because the collection is cleared before the kinds are added back.
        if (!KindChoices.Skip(1).SequenceEqual(kinds))
        {
            string keep = KindFilter;
            KindChoices.Clear();
            KindChoices.Add("Every type");
            foreach (string k in kinds) KindChoices.Add(k);
            // If the filter was "Strike" and no Strike animation is left, it falls back to "Every
            // type". Setting KindFilter already refilters through its change handler, and the
            // Filter call below runs again with the folder to pick.
            KindFilter = KindChoices.Contains(keep) ? keep : "Every type";
        }

        // An explicit pick wins over the current selection. A folder that is gone, such as one
        // just deleted, is simply not found, and the first row is selected.
        string? keepFolder = pick ?? Selected?.Item.Folder;
        Filter(keepFolder);
    }

    /// <summary>Letters and numbers, in lower case: none means everything.</summary>
    private static string Letters(string text)
        => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private void Filter(string? pickFolder)
    {
        // Letters keeps only letters and digits, in lower case, so "Big-Boot 2" becomes
        // "bigboot2". An empty or punctuation-only search gives "", and everything passes.
        string letters = Letters(Search);

        Rows.Clear();
        foreach (WorkItem item in _all)
        {
            string kind = KindFilter;
            // An empty kind or "Every type" means no type filter.
            if (kind is { Length: > 0 } && kind != "Every type" && item.Kind != kind)
                continue;
            // The search is matched against the name, type, source and author joined together with
            // spaces stripped. So "big b" (that is, "bigb") matches BIG BOOT, and a match can run
            // across two fields.
            if (letters.Length > 0
                && !Letters($"{item.Name} {item.Kind} {item.Source} {item.Author}").Contains(letters))
                continue;
            Rows.Add(new WorkRow { Item = item });
        }

        // The row with the wanted folder if it is still shown, else the first row. Null when
        // nothing is shown, which clears the preview and UsedBy through OnSelectedChanged.
        Selected = Rows.FirstOrDefault(r => r.Item.Folder == pickFolder) ?? Rows.FirstOrDefault();
        // These properties read Rows and _all, which raise no property changes of their own, so
        // they are raised by hand after every refilter.
        foreach (string when in (string[])["CountHeading", "IsEmpty", "NothingMatches", "HasRows", "NothingMatchesText"])
            OnPropertyChanged(when);
    }

    public string CountHeading => $"SAVED IN THE TOOL · {_all.Count}";
    public bool IsEmpty => _all.Count == 0;
    /// <summary>
    /// Kept apart from IsEmpty: an empty library and a filter that hides everything show different
    /// states.
    /// </summary>
    public bool NothingMatches => _all.Count > 0 && Rows.Count == 0;
    public bool HasRows => Rows.Count > 0;
    public string NothingMatchesText
        => Search.Trim().Length > 0 ? $"Nothing matches \"{Search.Trim()}\"" : "Nothing matches these filters";

    [RelayCommand]
    private void ClearSearch() { Search = ""; KindFilter = "Every type"; }

    /// <summary>
    /// A new selection refreshes every detail property and re-checks each command that is enabled
    /// only while something is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelected), nameof(SelectedHeading),
        nameof(SelectedKind), nameof(SelectedAnimations), nameof(SelectedSource),
        nameof(SelectedSourceKey), nameof(SelectedSaved))]
    [NotifyCanExecuteChangedFor(nameof(AskRenameCommand), nameof(AskDuplicateCommand),
        nameof(AskDeleteCommand), nameof(AskExportCommand), nameof(AskSaveToProjectCommand),
        nameof(OpenEditorCommand))]
    private WorkRow? _selected;

    public bool HasSelected => Selected != null;
    public string SelectedHeading => Selected?.Name.ToUpperInvariant() ?? "";
    public string SelectedKind => Selected?.Kind ?? "";

    /// <summary>What it was made from, as the tool's own lines word it.</summary>
    private Match BasedOn => Regex.Match(Selected?.Source ?? "", @"^From (.+), based on (.+)$");

    /// <summary>
    /// BasedOn is matched again on every read. "From moves.bin, based on DDT" gives group 1
    /// "moves.bin" and group 2 "DDT", and then this key reads "Based on".
    /// </summary>
    public string SelectedSourceKey => BasedOn.Success ? "Based on" : "From";

    /// <summary>
    /// What it is drawn from, with what it was based on when the source
    /// line names both.
    /// </summary>
    public string SelectedSource
    {
        get
        {
            // With the both-names form the result is the base move with its origin in brackets,
            // for example "DDT (Recomp)" for "From the recomp, based on DDT".
            Match m = BasedOn;
            if (m.Success)
                return $"{m.Groups[2].Value} ({Origin(m.Groups[1].Value)})";
            string? line = Selected?.Source;
            // Otherwise a leading "From " (five characters) is cut off, and Origin turns "the
            // recomp" into "Recomp" and capitalises anything else: "moves.bin" becomes
            // "Moves.bin", and "" stays "".
            return Origin(line != null && line.StartsWith("From ", StringComparison.Ordinal)
                ? line[5..]
                : Selected?.Source ?? "");
        }
    }

    /// <summary>The source in words: the recomp's own moves, or the file they came from.</summary>
    private static string Origin(string from)
        => from == "the recomp" ? "Recomp"
            : from.Length == 0 ? "" : char.ToUpperInvariant(from[0]) + from[1..];
    /// <summary>
    /// Every "saved " in the text is removed, not just a leading one.
    /// </summary>
    public string SelectedSaved => Selected?.SavedText.Replace("saved ", "") ?? "";

    /// <summary>
    /// A time today reads "today, 14:05", and any other reads like "3 Mar 14:05" (month name by the
    /// current culture). It is used for the replaced copy's time in ShowPlan.
    /// </summary>
    private static string When(DateTime t)
        => t.Date == DateTime.Today ? "today, " + t.ToString("HH:mm") : t.ToString("d MMM HH:mm");

    /// <summary>Every layer the animation has, with its length.</summary>
    public string SelectedAnimations
        => Selected == null ? ""
            : string.Join("\n", Selected.Item.Animations.Select(
                a => $"{a.Label}: {a.Frames} frames ({a.Frames / 60.0:0.00} s)"));

    /// <summary>
    /// The command is enabled only with a selection. The null check still guards the moment the
    /// call runs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private async Task OpenEditor()
    {
        if (Selected != null) await _main.OpenEditorAsync(Selected.Item);
    }

    /// <summary>
    /// This command is not gated by HasSelected, so with nothing selected it does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenWork() { if (Selected != null) MainViewModel.OpenFolder(Selected.Item.Folder); }

    // -- New animation (from the original moves) ----------------------

    /// <summary>None, or the dialog on screen: make one, rename one, duplicate it, delete it, or export it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogOpen), nameof(IsCreate), nameof(IsName),
        nameof(IsDelete), nameof(IsExport), nameof(IsExported), nameof(IsSaveToProject),
        nameof(IsSavedToProject), nameof(IsDone), nameof(DialogTitle), nameof(ConfirmText),
        nameof(DialogWidth))]
    private DialogKind _dialog;

    public bool DialogOpen => Dialog != DialogKind.None;

    /// <summary>
    /// Leaving the Create dialog, by any route, tears down the start preview. Entering it starts a
    /// show for the remembered picked move only when none is on screen yet, under a fresh _starts
    /// number.
    /// </summary>
    partial void OnDialogChanged(DialogKind oldValue, DialogKind newValue)
    {
        if (oldValue == DialogKind.Create && newValue != DialogKind.Create)
        {
            CloseStartPreview();
            return;
        }
        if (newValue == DialogKind.Create && oldValue != DialogKind.Create && StartPreview == null)
            _ = ShowStartAsync(PickedMove, ++_starts);
    }

    /// <summary>Stops the start screen playing and puts its pages away.</summary>
    private void CloseStartPreview()
    {
        _starts++;     // drops a show still running
        StartPreview?.StopPlaying();
        StartPreview = null;
        StartNote = "";
    }

    /// <summary>
    /// Each Is… flag is raised whenever Dialog changes, so the view can show exactly one dialog
    /// body at a time.
    /// </summary>
    public bool IsCreate => Dialog == DialogKind.Create;
    /// <summary>
    /// Rename and duplicate share one name box, so they share one flag.
    /// </summary>
    public bool IsName => Dialog is DialogKind.Rename or DialogKind.Duplicate;
    public bool IsDelete => Dialog == DialogKind.Delete;
    public bool IsExport => Dialog == DialogKind.Export;
    public bool IsExported => Dialog == DialogKind.Exported;
    public bool IsSaveToProject => Dialog == DialogKind.SaveToProject;
    public bool IsSavedToProject => Dialog == DialogKind.SavedToProject;
    public bool IsDone => Dialog is DialogKind.Exported or DialogKind.SavedToProject;
    /// <summary>
    /// The Create dialog is wider because it holds the move list and the playing start preview.
    /// </summary>
    public double DialogWidth => Dialog == DialogKind.Create ? 920 : 560;

    /// <summary>
    /// The finished states use names stored when the action succeeded, not the current selection.
    /// </summary>
    public string DialogTitle => Dialog switch
    {
        DialogKind.Create => "Create new animation",
        DialogKind.Rename => "Rename " + Selected?.Name,
        DialogKind.Duplicate => "Duplicate " + Selected?.Name,
        DialogKind.Delete => "Delete " + Selected?.Name + "?",
        DialogKind.Export => "Export " + Selected?.Name,
        DialogKind.Exported => _exportedName + " is exported",
        DialogKind.SaveToProject => "Add " + Selected?.Name + " to a project",
        DialogKind.SavedToProject => _savedName + " is in " + _savedProject,
        _ => "",
    };

    /// <summary>
    /// The finished states, Exported and SavedToProject, and any other value fall to "Done".
    /// </summary>
    public string ConfirmText => Dialog switch
    {
        DialogKind.Create => "Create",
        DialogKind.Rename => "Rename",
        DialogKind.Duplicate => "Duplicate",
        DialogKind.Delete => "Delete",
        DialogKind.Export => "Export",
        DialogKind.SaveToProject => "Add to project",
        _ => "Done",
    };

    [RelayCommand]
    private void Cancel()
    {
        // Leaving Create through this assignment also stops the start preview, through
        // OnDialogChanged.
        Dialog = DialogKind.None;
        DialogError = "";
    }

    // -- Rename, duplicate, delete --

    [ObservableProperty] private string _dialogError = "";
    [ObservableProperty] private string _dialogName = "";

    /// <summary>Names are kept in upper case.</summary>
    partial void OnDialogNameChanged(string value)
    {
        // Any edit clears the last error shown under the name.
        DialogError = "";
        string upper = value.ToUpperInvariant();
        // Writing the upper-case value runs this handler once more; the second time it is already
        // upper case, so it stops. "ddt" becomes "DDT".
        if (upper != value) DialogName = upper;
    }

    /// <summary>
    /// The names of what uses the animation, one per line. Any name at all disables deletion
    /// through CanDelete.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    private string _deleteUsers = "";

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename()
    {
        DialogName = Selected?.Name ?? "";
        Dialog = DialogKind.Rename;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate()
    {
        // The duplicate starts with a free name worked out from the current one, so the dialog
        // opens without a name clash.
        DialogName = WorkLibrary.FreeName(_main.Home, Selected?.Name ?? "");
        Dialog = DialogKind.Duplicate;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete()
    {
        // Worked out once when the dialog opens and not kept live while it is open.
        DeleteUsers = Selected == null ? ""
            : string.Join("\n", UsedByList.OfAnimation(_main.Home, Selected.Item).Names);
        Dialog = DialogKind.Delete;
    }

    public bool CanDelete => DeleteUsers.Length == 0;

    /// <summary>
    /// Set to the first source by CreateNew before the Create dialog opens. FromRecomp still checks
    /// it for null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FromRecomp))]
    private SourceChoice _source = null!;

    /// <summary>Where a new animation starts from.</summary>
    public ObservableCollection<SourceChoice> Sources { get; } =
        [new("recomp", "Recomp", true)];

    /// <summary>
    /// Sources starts with the recomp entry, which is what CreateNew selects.
    /// </summary>
    public bool FromRecomp => Source?.Key == "recomp";

    // The original moves, for the New animation page: every move the
    // game knows and every standard moveset, with its type and how many
    // animations it has.
    public ObservableCollection<GameMoveRow> GameMoves { get; } = [];
    /// <summary>
    /// Filled once by CreateNew. GameMoves is the filtered view of it, and a later CreateNew reuses
    /// it without reading again.
    /// </summary>
    private List<GameMoveRow> _allGameMoves = [];
    public ObservableCollection<string> GameKinds { get; } = ["Every type"];

    [ObservableProperty] private string _gameSearch = "";
    [ObservableProperty] private string _gameKind = "Every type";
    [ObservableProperty] private bool _gameLoading;
    [ObservableProperty] private string _gameProblem = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPickedMove), nameof(PickedMoveLine))]
    private GameMoveRow? _pickedMove;
    public bool HasPickedMove => PickedMove != null;
    // The picked move, playing, on the New animation page.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStartPreview))]
    private EditorViewModel? _startPreview;
    public bool HasStartPreview => StartPreview != null;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStartNote))]
    private string _startNote = "";
    public bool HasStartNote => StartNote.Length > 0;

    /// <summary>
    /// A number for the latest start-preview request. Each pick, and each close, raises it, and a
    /// running ShowStartAsync compares its own number after every await and gives up when they
    /// differ.
    /// </summary>
    private int _starts;
    /// <summary>
    /// Made on first use, under the system temp folder.
    /// </summary>
    private ToolHome? _startHome;
    /// <summary>
    /// Throwaway copies keyed by a standard moveset's folder or a game record number, so picking a
    /// move again reuses its copy. Its count numbers the new names.
    /// </summary>
    private readonly Dictionary<string, WorkItem> _startItems = [];

    private async Task ShowStartAsync(GameMoveRow? move, int n)
    {
        // The old start preview is stopped before anything else, so two never play at once, even
        // when the new pick is null.
        StartPreview?.StopPlaying();
        StartPreview = null;
        if (move == null || Dialog != DialogKind.Create)
        {
            StartNote = "";
            return;
        }
        StartNote = "Reading the animation…";
        // The short wait lets quick successive picks, such as arrowing down the list, each raise
        // _starts, so only the last one gets past the check below.
        await Task.Delay(150);
        if (n != _starts) return;
        try
        {
            // A move is made into a throwaway animation once, kept by its
            // source folder or its record.
            string key = move.Folder ?? move.Record.ToString();
            if (!_startItems.TryGetValue(key, out WorkItem? item))
            {
                // The throwaway copies go under the temp folder, not into the
                // tool's library; the process id keeps two running tools apart.
                _startHome ??= ToolHome.At(Path.Combine(Path.GetTempPath(), "alrovio-start-previews"));
                (Game game, Catalog cat, var endings) = await _main.LoadGameAsync();
                // The third copy made in a tool with process id 4120 is named "P3-4120".
                string name = "P" + (_startItems.Count + 1) + "-" + Environment.ProcessId;
                // A move with no folder is a game record, and any other is a standard moveset.
                // Creation runs off the UI thread.
                item = await Task.Run(() => move.Folder == null
                    ? WorkLibrary.CreateFromGame(_startHome, game, cat, endings, move.Record, name)
                    : WorkLibrary.CreateFromStandard(_startHome, move.Folder, move.Name, name));
                _startItems[key] = item;
            }
            // Each await can be overtaken by a newer pick, so the number is checked again after
            // each one.
            if (n != _starts) return;
            EditorViewModel? ed = await _main.PreviewEditorAsync(item);
            if (n != _starts || ed == null) return;
            // A voice scene is seen from the fight camera, anything else
            // from the side.
            ed.View = ed.IsVoiceScene ? "Fight" : "Side";
            // The start preview loops, so a short move keeps playing while the user reads the
            // dialog.
            ed.Loop = true;
            StartPreview = ed;
            StartNote = "";
            await ed.LoadModelsAsync();
            await ed.LoadArenaAsync();
            // It plays once the models and the arena are in place.
            await ed.ContextReady;
            // It starts only if this is still the latest request and it is not already playing;
            // toggling a playing editor would stop it.
            if (n == _starts && !ed.Playing) ed.TogglePlayCommand.Execute(null);
        }
        catch (Exception e)
        {
            // A failure is shown only for the latest request; errors from older ones are dropped.
            if (n == _starts) StartNote = "It can't be played: " + e.Message;
        }
    }

    /// <summary>
    /// The picked move's type and its animations.
    /// </summary>
    public string PickedMoveLine
        => PickedMove == null ? ""
            : PickedMove.Kind + " · " + PickedMove.AnimationsText;

    partial void OnGameSearchChanged(string value) => FilterGame();
    partial void OnGameKindChanged(string value) => FilterGame();
    /// <summary>
    /// Every change starts a new show, even to null, which just clears the preview. ShowStartAsync
    /// itself does nothing more unless the Create dialog is open.
    /// </summary>
    partial void OnPickedMoveChanged(GameMoveRow? value)
    {
        // The preview follows the picked move.
        GameMoveRow? move = value;
        int n = ++_starts;
        _ = ShowStartAsync(move, n);
        // For example, a name of "SUPLEX 2" left from picking SUPLEX becomes a free name from DDT
        // when DDT is picked. A typed "MY MOVE" stays, unless it starts with some move's name.
        if (value == null) return;
        // The name follows the move while it is empty or still named
        // after one of the moves.
        if (DialogName.Length == 0
            || _allGameMoves.Any(m => DialogName.StartsWith(m.Name, StringComparison.OrdinalIgnoreCase)))
            DialogName = WorkLibrary.FreeName(_main.Home, value.Name);
    }

    /// <summary>
    /// Opening the dialog resets the name and the source. Setting Dialog to Create starts the
    /// preview for the remembered picked move through OnDialogChanged.
    /// </summary>
    [RelayCommand]
    private async Task CreateNew()
    {
        DialogError = "";
        DialogName = "";
        Source = Sources[0];
        Dialog = DialogKind.Create;
        // The original moves are read only once. After a failure or a missing link the list is
        // still empty, so the next open tries again.
        if (_allGameMoves.Count > 0) return;
        if (!_main.IsLinked)
        {
            GameProblem = "Link the recomp first (Linked games): the original moves are read from it.";
            return;
        }
        GameLoading = true;
        GameProblem = "";
        try
        {
            (Game game, Catalog cat, _) = await _main.LoadGameAsync();
            Dictionary<int, string> owners;
            // The owners map is taken once, under the game object's lock, and passed to every
            // ShownName call below.
            lock (game)
            {
                owners = game.SceneOwners();
            }
            // Game rows are the catalog records that have no parent entry. Standard movesets are
            // added with Record -1 and their folder set. Sorting by name ignoring case and then by
            // record puts a standard moveset before a game move of the same name.
            _allGameMoves = cat.Types.Keys
                .Where(r => !cat.Parent.ContainsKey(r))
                .Select(r => new GameMoveRow
                {
                    Record = r,
                    Name = game.ShownName(r, owners),
                    Kind = cat.Types[r],
                    Animations = MoveExport.RolesOf(cat, r).Count,
                })
                .Concat(StandardMoves.All().Select(m => new GameMoveRow
                {
                    Record = -1,
                    Name = m.Name,
                    Kind = m.Type,
                    // Every animation under the folder, subfolders too;
                    // eye files are not counted.
                    Animations = Directory.GetFiles(m.Folder, "*.bin", SearchOption.AllDirectories)
                        .Count(f => !f.EndsWith(" eyes.bin", StringComparison.OrdinalIgnoreCase)),
                    Folder = m.Folder,
                }))
                .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(m => m.Record)
                .ToList();
            // After loading, the choices are only the kinds found, and the filter starts on the
            // first of them in sorted order.
            GameKinds.Clear();
            foreach (string t in _allGameMoves.Select(m => m.Kind).Distinct().Order())
                GameKinds.Add(t);
            // With no moves at all this is "", which FilterGame treats as no type filter.
            GameKind = GameKinds.FirstOrDefault() ?? "";
            // This also picks the first visible move, which starts its preview.
            FilterGame();
        }
        catch (Exception e)
        {
            GameProblem = "Original moves couldn't be read: " + e.Message;
        }
        finally
        {
            GameLoading = false;
        }
    }

    /// <summary>
    /// The search matches only the move name and type. The picked move is kept if it is still
    /// visible, else the first visible one, or null when none is visible. A different pick restarts
    /// the start preview.
    /// </summary>
    private void FilterGame()
    {
        string letters = Letters(GameSearch);
        var keep = PickedMove;
        GameMoves.Clear();
        foreach (GameMoveRow m in _allGameMoves)
        {
            string kind = GameKind;
            if (kind is { Length: > 0 } && kind != "Every type" && m.Kind != kind)
                continue;
            if (letters.Length > 0 && !Letters(m.Name + " " + m.Kind).Contains(letters))
                continue;
            GameMoves.Add(m);
        }
        PickedMove = keep != null && GameMoves.Contains(keep)
            ? keep : GameMoves.FirstOrDefault();
    }

    // -- Export (a zip) ------------------------------

    public bool ExportPathExists => ExportPath.Length > 0 && File.Exists(ExportPath);

    [ObservableProperty] private string _exportPath = "";
    [ObservableProperty] private string _exportAuthor = "";
    [ObservableProperty] private string _exportedLine = "";
    /// <summary>
    /// Kept at the moment an export succeeds: the name for the finished dialog's title and the path
    /// for ShowExported.
    /// </summary>
    private string _exportedName = "", _lastExport = "";

    partial void OnExportPathChanged(string value) => OnPropertyChanged(nameof(ExportPathExists));

    /// <summary>
    /// The author and folder come from the saved settings. The author must be a JSON string, or it
    /// is "". The folder falls back to the desktop when it is not set or no longer exists.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskExport()
    {
        if (Selected == null) return;
        var s = _main.Home.LoadSettings();
        ExportAuthor = s["author"] is JsonValue v && v.TryGetValue(out string? a) ? a : "";
        string folder = s["exportFolder"] is JsonValue did && did.TryGetValue(out string? df)
            && Directory.Exists(df) ? df : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        ExportPath = Path.Combine(folder, ModExport.DefaultFileName(Selected.Item));
        DialogError = "";
        Dialog = DialogKind.Export;
    }

    /// <summary>Someone else points the page at one: shows its question with it.</summary>
    public void AskExportFor(WorkItem item)
    {
        // Reload selects the item's folder, but only if the current filters show it. If they hide
        // it, the selection differs and no dialog opens.
        Reload(item.Folder);
        if (Selected?.Item.Folder == item.Folder) AskExport();
    }

    /// <summary>
    /// "C:\out\ddt" becomes "C:\out\ddt.zip", and a path ending in ".ZIP" is kept as it is.
    /// </summary>
    public void SetExportPath(string path)
        => ExportPath = path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? path : path + ".zip";

    [RelayCommand]
    private void ShowExported()
    {
        // Opens Explorer with the exported file selected. Nothing happens if the file has since
        // been moved or deleted.
        if (File.Exists(_lastExport)) Process.Start("explorer.exe", "/select,\"" + _lastExport + "\"");
    }

    [RelayCommand]
    private void OpenSettingsApp()
    {
        // With no link, or no settings program there, a message is shown instead of starting a
        // process.
        string? app = _main.Link?.SettingsProgram;
        if (app == null)
        {
            _main.Message = "The recomp's settings program isn't where the recomp is linked.";
            return;
        }
        Process.Start(new ProcessStartInfo { FileName = app, UseShellExecute = true });
    }

    // -- Save to a project --

    [ObservableProperty] private string? _saveProject;
    [ObservableProperty] private string _saveAuthor = "";
    [ObservableProperty] private bool _saveAsksAuthor;
    [ObservableProperty] private string _saveWhere = "";
    [ObservableProperty] private bool _saveHasProblem;
    [ObservableProperty] private string _savedLine = "";
    /// <summary>
    /// Set when a save succeeds. The saved folder is what ShowSavedCopy opens.
    /// </summary>
    private string _savedName = "", _savedProject = "", _savedFolder = "";
    /// <summary>
    /// Raised by hand in AskSaveToProject after the list is refilled, since the collection does not
    /// raise it.
    /// </summary>
    public bool SaveHasProjects => SaveProjects.Count > 0;

    /// <summary>
    /// Every change of project works out the plan again, so the dialog always says where the copy
    /// would go.
    /// </summary>
    partial void OnSaveProjectChanged(string? value) => ShowPlan();

    /// <summary>What leaves with the package - one animation.</summary>
    public string SaveHolds
        => Selected == null ? ""
            : $"{Selected.Name}: 1 new move ({Selected.Kind}), {Selected.Item.Animations.Count} animation{(Selected.Item.Animations.Count == 1 ? "" : "s")}";

    public ObservableCollection<string> SaveProjects { get; } = [];

    /// <summary>
    /// The projects are refreshed and listed before SaveProject is set, because setting it runs
    /// ShowPlan. The author is asked for only when the animation has no id yet.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskSaveToProject()
    {
        if (Selected == null) return;
        _main.RefreshProjects();
        SaveProjects.Clear();
        foreach (string n in _main.ProjectNames) SaveProjects.Add(n);
        var s = _main.Home.LoadSettings();
        SaveAuthor = s["author"] is JsonValue av && av.TryGetValue(out string? a) ? a : "";
        SaveAsksAuthor = WorkLibrary.IdOf(Selected.Item) == null;
        // The project used last is preferred, then the first one, and null when there are none.
        SaveProject = _main.Project ?? SaveProjects.FirstOrDefault();
        OnPropertyChanged(nameof(SaveHolds));
        OnPropertyChanged(nameof(SaveHasProjects));
        // Called again here because assigning the same project raises no change, and the plan
        // could still differ for the new selection.
        ShowPlan();
        DialogError = "";
        Dialog = DialogKind.SaveToProject;
    }

    /// <summary>Someone else points the page at one animation's save: shows its question with it.</summary>
    public void AskSaveToProjectFor(WorkItem item)
    {
        Reload(item.Folder);
        if (Selected?.Item.Folder == item.Folder) AskSaveToProject();
    }

    /// <summary>Says where the animation would go, or why it can't.</summary>
    private void ShowPlan()
    {
        SaveHasProblem = false;
        var row = Selected;
        if (row == null) return;
        // Gives null when there is no link or no such project. The message then says which of the
        // two is the cause.
        var project = ProjectSaver.Find(_main.Link, SaveProject);
        if (project == null)
        {
            SaveWhere = _main.Link == null
                ? "Link the recomp first (Linked games)."
                : "The recomp has no projects yet: make one on the settings app's Play page.";
            SaveHasProblem = true;
            return;
        }
        // An animation without an id is planned with an empty id, and it always reads as new
        // below.
        string id = WorkLibrary.IdOf(row.Item) ?? "";
        ProjectSaver.Plan plan = ProjectSaver.PlanFor(row.Item, project, id);
        if (plan.Problem is { } problem)
        {
            SaveWhere = problem;
            SaveHasProblem = true;
            return;
        }
        InstalledCopy? replaces = plan.Replaces;
        // "Replaces" is shown only when a copy is already there and the animation has an id;
        // otherwise it is described as a new mod, last in the load order.
        SaveWhere = replaces != null && id.Length > 0
            ? $"It replaces the copy saved there {When(replaces.Written)} (mods\\{plan.FolderName}), in the same spot in the load order."
            : $"New in {project.Name}: it goes in mods\\{plan.FolderName}, on, last in the load order.";
    }

    [RelayCommand]
    private void ShowSavedCopy()
    {
        if (Directory.Exists(_savedFolder)) MainViewModel.OpenFolder(_savedFolder);
    }

    // -- The confirm (one of several dialogs) ---------------------------

    [RelayCommand]
    private async Task Confirm()
    {
        // Each check that fails returns with the dialog still open, so the user can correct the
        // input. An exception anywhere is shown in the same error line.
        DialogError = "";
        try
        {
            switch (Dialog)
            {
                case DialogKind.Create:
                {
                    if (!FromRecomp)
                    {
                        DialogError = "Pick one of the original moves to start from.";
                        return;
                    }
                    if (PickedMove is not { } move)
                    {
                        DialogError = "Pick one of the original moves to start from.";
                        return;
                    }
                    // Create and duplicate check the name against every animation. Rename passes
                    // the item being renamed.
                    if (WorkLibrary.CheckName(_main.Home, DialogName) is { } problem)
                    {
                        DialogError = problem;
                        return;
                    }
                    (Game game, Catalog cat, var endings) = await _main.LoadGameAsync();
                    string name = DialogName.Trim();
                    // The same choice as for the start preview, but this copy goes into the tool's
                    // own library under the chosen name.
                    WorkItem item = await Task.Run(() => move.Folder == null
                        ? WorkLibrary.CreateFromGame(_main.Home, game, cat, endings, move.Record, name)
                        : WorkLibrary.CreateFromStandard(_main.Home, move.Folder, move.Name, name));
                    // The dialog is closed before Reload: leaving Create stops the start preview,
                    // and Reload then selects the new animation.
                    Dialog = DialogKind.None;
                    Reload(item.Folder);
                    _main.Message = item.Name + " is made from " + move.Name
                        + ": every value is in it.";
                    break;
                }

                // With no selection, the rename, duplicate, delete, export and save cases do not
                // match, and the default only closes the dialog.
                case DialogKind.Rename when Selected is { } row:
                {
                    if (WorkLibrary.CheckName(_main.Home, DialogName, row.Item) is { } problem)
                    {
                        DialogError = problem;
                        return;
                    }
                    WorkItem item = WorkLibrary.Rename(_main.Home, row.Item, DialogName);
                    Dialog = DialogKind.None;
                    Reload(item.Folder);
                    _main.Message = "Renamed to " + item.Name + ".";
                    break;
                }

                case DialogKind.Duplicate when Selected is { } row:
                {
                    if (WorkLibrary.CheckName(_main.Home, DialogName) is { } problem)
                    {
                        DialogError = problem;
                        return;
                    }
                    WorkItem item = WorkLibrary.Duplicate(_main.Home, row.Item, DialogName);
                    Dialog = DialogKind.None;
                    Reload(item.Folder);
                    _main.Message = item.Name + " is made, a copy of " + row.Name + ".";
                    break;
                }

                case DialogKind.Delete when Selected is { } row:
                {
                    // If anything uses the animation, the dialog closes and nothing is deleted.
                    if (!CanDelete)
                    {
                        Dialog = DialogKind.None;
                        return;
                    }
                    WorkLibrary.Delete(row.Item);
                    Dialog = DialogKind.None;
                    // Reload without a pick: the deleted folder is not found, so the first row is
                    // selected.
                    Reload();
                    _main.Message = row.Name + " is deleted.";
                    break;
                }

                case DialogKind.Export when Selected is { } row:
                {
                    string path = ExportPath.Trim();
                    // A relative path is refused; only a fully qualified path is accepted.
                    if (path.Length == 0 || !Path.IsPathFullyQualified(path))
                    {
                        DialogError = "Choose where to save it.";
                        return;
                    }
                    if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) path += ".zip";
                    string? folder = Path.GetDirectoryName(path);
                    // The folder must already exist; it is not created.
                    if (folder == null || !Directory.Exists(folder))
                    {
                        DialogError = "That folder isn't there.";
                        return;
                    }
                    // A returned text is the reason the export failed; null means the zip was
                    // written.
                    if (ModExport.Export(row.Item, path, ExportAuthor.Trim(), "1", "") is { } problem)
                    {
                        DialogError = problem;
                        return;
                    }
                    // The author and folder are remembered only after a successful export, so the
                    // next export dialog starts with them.
                    var s = _main.Home.LoadSettings();
                    s["author"] = ExportAuthor.Trim();
                    s["exportFolder"] = folder;
                    _main.Home.SaveSettings(s);
                    _lastExport = path;
                    _exportedName = row.Name;
                    // The size is shown in whole kilobytes: 153600 bytes gives "150 KB".
                    ExportedLine = $"{path} · {new FileInfo(path).Length / 1024.0:0} KB";
                    Dialog = DialogKind.Exported;
                    break;
                }

                case DialogKind.SaveToProject when Selected is { } row:
                {
                    // The project may have gone since the dialog opened; the message ShowPlan
                    // wrote is shown again.
                    var project = ProjectSaver.Find(_main.Link, SaveProject);
                    if (project == null)
                    {
                        DialogError = SaveWhere;
                        return;
                    }
                    string by = SaveAuthor.Trim();
                    // The plan is worked out again with an id built from the author, whereas
                    // ShowPlan used the existing id or an empty one.
                    string id = WorkLibrary.IdFor(row.Item, by);
                    ProjectSaver.Plan plan = ProjectSaver.PlanFor(row.Item, project, id);
                    if (plan.Problem is { } problem)
                    {
                        DialogError = problem;
                        return;
                    }
                    if (ProjectSaver.Save(row.Item, plan, by, "") is { } saveError)
                    {
                        DialogError = saveError;
                        return;
                    }
                    // An empty author does not overwrite the one remembered in the settings.
                    if (by.Length > 0)
                    {
                        var s = _main.Home.LoadSettings();
                        s["author"] = by;
                        _main.Home.SaveSettings(s);
                    }
                    // Remembered, so the next save dialog preselects this project.
                    _main.Project = project.Name;
                    _savedName = row.Name;
                    _savedProject = project.Name;
                    _savedFolder = Path.Combine(project.ModsFolder, plan.FolderName);
                    SavedLine = (plan.Replaces != null ? "Replaced the copy in " : "Copied into ") + _savedFolder;
                    Dialog = DialogKind.SavedToProject;
                    // Reloading on the same folder keeps the animation selected while the finished
                    // dialog shows.
                    Reload(row.Item.Folder);
                    _main.Message = $"{row.Name} is saved to {project.Name}: start the game with {project.Name} to play it.";
                    break;
                }

                default:
                    Dialog = DialogKind.None;
                    break;
            }
        }
        catch (Exception e)
        {
            DialogError = e.Message;
        }
    }

    // -- Smoke checks: the main flows, without the clicks --

    /// <summary>The New animation page open, its search taken from the environment.</summary>
    public async Task ShowCreateSampleAsync()
    {
        // Awaited, so the moves are loaded before the search applies. Without the environment
        // variable the search is empty and every move shows.
        await CreateNew();
        GameSearch = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SEARCH") ?? "";
    }

    public void ShowExportSample() { if (HasSelected) AskExport(); }

    public void ShowSaveToProjectSample() { if (HasSelected) AskSaveToProject(); }

    /// <summary>Save to project, without the dialog.</summary>
    public string SaveToProjectNow(string name, string project, string author)
    {
        // Reloads first so that animations just made are found. The name match ignores case, and
        // the first match wins.
        Reload();
        WorkItem? item = _all.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (item == null) return "no animation called " + name + " in the tool";
        var gameProject = ProjectSaver.Find(_main.Link, project);
        if (gameProject == null) return "no project called " + project + " in the linked recomp";
        ProjectSaver.Plan plan = ProjectSaver.PlanFor(item, gameProject, WorkLibrary.IdFor(item, author));
        if (plan.Problem is { } problem) return problem;
        // Save returns null on success, and then the result line says whether it is new or
        // replaced, with its folder and id.
        return ProjectSaver.Save(item, plan, author, "")
            ?? (plan.Replaces != null ? "replaced " : "new ") + Path.Combine(gameProject.ModsFolder, plan.FolderName)
               + " · id " + plan.Id;
    }

    public enum DialogKind { None, Create, Rename, Duplicate, Delete, Export, Exported, SaveToProject, SavedToProject }

    // -- Preview of the selected animation -----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    private EditorViewModel? _preview;

    public bool HasPreview => Preview != null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreviewNote))]
    private string _previewNote = "";

    public bool HasPreviewNote => PreviewNote.Length > 0;

    /// <summary>
    /// The preview starts first, then the used-by groups fill in. With no selection both are
    /// cleared.
    /// </summary>
    partial void OnSelectedChanged(WorkRow? value)
    {
        ShowPreview(value);
        if (value == null) { UsedBy.Clear(); return; }
        var (profiles, wrestlers) = UsedByList.OfAnimation(_main.Home, value.Item);
        UsedBy.Show(new UsedByGroup { What = "profile", Names = profiles },
                    new UsedByGroup { What = "wrestler", Names = wrestlers });
    }

    private void ShowPreview(WorkRow? row)
    {
        // StopPreview also closes an open Create dialog, so changing the selection while it is
        // open closes it.
        StopPreview();
        Preview = null;
        // The counter goes up so that an older load still running sees it is stale. The task is
        // exposed as PreviewReady for anyone who has to wait on it.
        PreviewReady = row == null ? Task.CompletedTask : LoadPreviewAsync(row, ++_previews);
        if (row == null) PreviewNote = "";
    }

    /// <summary>Stops the animation playing behind a page covering it.</summary>
    public void StopPreview()
    {
        Preview?.StopPlaying();
        if (Dialog == DialogKind.Create) Dialog = DialogKind.None;
    }

    /// <summary>
    /// A number for the latest selected-animation preview, used the same way as _starts.
    /// </summary>
    private int _previews;

    /// <summary>
    /// The selected animation, played on the model of a wrestler whose
    /// profile uses it, when there is one.
    /// </summary>
    private async Task LoadPreviewAsync(WorkRow row, int n)
    {
        // Without a link there is nothing to play on, so only the note is set.
        if (_main.Link == null)
        {
            PreviewNote = "Link the recomp first (Linked games): the animation is played on the original wrestlers.";
            return;
        }
        PreviewNote = "Reading the animation…";
        try
        {
            // A wrestler whose profile uses it: their attire, for the attacker.
            string? wearer = UsersModel(row.Item);
            // The attacker model is changed only when it differs. With no wearer the current one
            // stays.
            if (wearer != null && _main.PreviewAttackerModel != wearer)
                _main.PreviewAttackerModel = wearer;
            EditorViewModel? ed = await _main.PreviewEditorAsync(row.Item);
            // A newer selection may have started while the editor loaded; this older load then
            // leaves without touching Preview.
            if (n != _previews || ed == null) return;
            ed.View = ed.IsVoiceScene ? "Fight" : "Side";
            ed.Loop = true;
            Preview = ed;
            PreviewNote = "";
            await ed.LoadModelsAsync();
            await ed.LoadArenaAsync();
            await ed.ContextReady;
        }
        catch (Exception e)
        {
            // A failure is shown only if this load is still the latest.
            if (n == _previews) PreviewNote = "It can't be played: " + e.Message;
        }
    }

    /// <summary>
    /// The model a wrestler of one of the selected animation's
    /// profiles dresses in.
    /// </summary>
    private string? UsersModel(WorkItem item)
    {
        // The profiles whose movesets name this animation's move are found first, by folder name,
        // ignoring case. Then the roster's attires are searched for the first that uses one of
        // those profiles and has a model the preview can draw. Null when there is none.
        string name = WrestlerLibrary.MoveName(item);
        var profiles = WrestlerLibrary.List(_main.Home)
            .Where(p => WrestlerLibrary.MovesetNames(p).Contains(name))
            .Select(p => p.FolderName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return RosterLibrary.List(_main.Home).SelectMany(w => w.Attires)
            .FirstOrDefault(a => a.Profile != null && profiles.Contains(a.Profile)
                && PreviewModelChoices.Drawable(_main.Home, a.Model) != null)?.Model;
    }
}
