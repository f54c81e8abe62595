/*
 * Holds the state of the Projects page as one partial view model: the project cards, the open
 * project's roster and stage lists, the installer, the order and the theme screens, bound through
 * observable properties and collections. Picking a card or confirming a new project ends in
 * ReloadAsync or OpenAsync. These record the project on the main view model, load the game's
 * wrestler data once, then read the project and show its slots. State is shared with the main view
 * model through its Link, Project and Message. Link must be set before a project can be made.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The Projects page opens to the projects themselves, as small cards,
/// and a card is one project.
///
/// Seeing a project's roster is opening the project, which shows the
/// roster and its slots together.
/// </summary>
public partial class ProjectsViewModel : ObservableObject
{
    /// <summary>
    /// Keeps the main view model; the methods below read its Link, Message, Project and Wrestlers
    /// from it.
    /// </summary>
    public ProjectsViewModel(MainViewModel main) => _main = main;

    // ---- the cards ---------------------------------------------------

    public ObservableCollection<ProjectNavRow> Projects { get; } = new();

    /// <summary>
    /// True while the card list is showing and false while one project is open; IsListShown and
    /// IsProjectShown are re-notified whenever it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsListShown), nameof(IsProjectShown))] private bool _showList = true;

    /// <summary>
    /// An empty name means no project is open; HasProject and the two shown flags are re-notified
    /// on every change.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProject), nameof(IsListShown), nameof(IsProjectShown))] private string _projectName = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _rosterCount = "";
    [ObservableProperty] private string _changedHeading = "";
    [ObservableProperty] private string _newHeading = "";
    [ObservableProperty] private string _unchangedHeading = "";
    [ObservableProperty] private string _search = "";
    public ObservableCollection<SlotListRow> Changed { get; } = new();
    public ObservableCollection<SlotListRow> NewSlots { get; } = new();
    public ObservableCollection<SlotListRow> Unchanged { get; } = new();

    /// <summary>The slots, each as a tile.</summary>
    public ObservableCollection<SlotListRow> Tiles { get; } = new();

    [ObservableProperty] private string _slotName = "";

    /// <summary> The costumes a project's file names for whoever is open. </summary>
    public ObservableCollection<AttireCardRow> Cards { get; } = new();

    public ObservableCollection<AttireCardRow> WholeAfter { get; } = new();

    /// <summary>
    /// A fixed array of three entries, each null until one is assigned.
    /// </summary>
    private readonly ModelTurntable?[] _cardTables = new ModelTurntable?[3];

    /// <summary>
    /// Layout values for the view, starting at 470 high and 3 columns; changing either notifies the
    /// binding.
    /// </summary>
    [ObservableProperty] private double _cardHeight   = 470;
    [ObservableProperty] private int    _cardColumns  = 3;

    public ObservableCollection<AttirePickRow> PickRows { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSlot))] private string _slotTitle = "";
    [ObservableProperty] private string _slotTag = "";
    [ObservableProperty] private string _slotStatus = "";
    [ObservableProperty] private string _attiresTag = "";
    [ObservableProperty] private string _pickSearch = "";

    // ---- the project's stages ----------------------------------------
    public ObservableCollection<SlotListRow> StageChanged { get; } = new();
    public ObservableCollection<SlotListRow> StageNew { get; } = new();
    public ObservableCollection<SlotListRow> StageUnchanged { get; } = new();
    public ObservableCollection<SlotListRow> StageTiles { get; } = new();
    [ObservableProperty] private string _stageNumber = "";
    public ObservableCollection<StagePickRow> StagePickRows { get; } = new();

    /// <summary>
    /// The open tab is kept as text, "ROSTER" by default; IsRoster and IsStages are re-notified
    /// when it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRoster), nameof(IsStages))] private string _tab = "ROSTER";
    [ObservableProperty] private string _stagesCount = "";
    [ObservableProperty] private string _stageChangedHeading = "";
    [ObservableProperty] private string _stageNewHeading = "";
    [ObservableProperty] private string _stageUnchangedHeading = "";
    [ObservableProperty] private bool _stageUnchangedOpen = true;
    [ObservableProperty] private string _stageSearch = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStage))] private string _stageTitle = "";
    [ObservableProperty] private string _stageName = "";
    [ObservableProperty] private string _stageLine = "";
    [ObservableProperty] private string _stageSource = "";
    [ObservableProperty] private string _stageTag = "";
    [ObservableProperty] private string _stageStatus = "";
    [ObservableProperty] private string _stagePickSearch = "";
    private readonly List<Stage> _stages = new();
    private string _stagePicked = "";
    [ObservableProperty] private string _stageFrom = "";
    [ObservableProperty] private string _stageCaption = "";
    [ObservableProperty] private string _stagePickCaption = "";
    [ObservableProperty] private double _stageViewHeight = 330;

    [ObservableProperty] private string _wholeTitle = "";
    [ObservableProperty] private string _wholeAfterTitle = "";
    [ObservableProperty] private string _wholeConfirm = "";
    [ObservableProperty] private string _wholeName = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _newProjectName = "";
    [ObservableProperty] private string _newProjectError = "";

    private ProjectList _list = new();
    private readonly List<Slot> _slots = new();
    private string _picked = "";
    /// <summary>
    /// Keyed ignoring case, so names that differ only in letter case share one entry; the library
    /// dictionary below and the sets that follow work the same way.
    /// </summary>
    private Dictionary<string, InstalledCopy> _copies = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, RosterWrestler> _library = new(StringComparer.OrdinalIgnoreCase);
    private List<SlotPlace> _wholePlaces = new();
    private List<(RosterWrestler Library, int Attire)?> _wholeLibrary = new();
    private HashSet<string> _usedAtRead = new(StringComparer.OrdinalIgnoreCase);
    private List<SlotPlace> _wholeResult = new();
    private List<(string Short, int Attire)?> _wholeOriginal = new();
    private List<int> _wholeFrom = new();

    // ---- installing --------------------------------------------------
    public ObservableCollection<WhereRow> WhereRows { get; } = new();
    public ObservableCollection<string> InstallLines { get; } = new();
    [ObservableProperty] private string _installTitle = "";
    [ObservableProperty] private string _installIn = "";
    [ObservableProperty] private string _installWarn = "";
    [ObservableProperty] private string _installConfirm = "Install";
    [ObservableProperty] private bool _installCanConfirm = true;
    public ObservableCollection<string> InstallProjects { get; } = new();
    [ObservableProperty] private string _notAModText = "";
    public ObservableCollection<InstalledRow> Installed { get; } = new();
    public ObservableCollection<string> RemoveLines { get; } = new();
    [ObservableProperty] private string _installedCount = "";
    [ObservableProperty] private string _installedHeading = "";
    [ObservableProperty] private string _installedSearch = "";
    /// <summary>
    /// Starts at "ALL"; every Filter flag is re-notified when the filter text changes, so the
    /// view's filter buttons follow it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilterAll), nameof(FilterWrestlers), nameof(FilterArenas), nameof(FilterThemes), nameof(FilterMoves))]
    private string _installedFilter = "ALL";
    [ObservableProperty] private string _removeTitle = "";
    private HashSet<string> _on = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, UpdatePlan> _updates = new(StringComparer.OrdinalIgnoreCase);
    public ObservableCollection<string> UpdateAskLines { get; } = new();
    [ObservableProperty] private string _updateAskTitle = "";
    private List<string> _askFolders = new();
    [ObservableProperty] private string _updatesText = "";
    private List<string> _needProblems = new();
    [ObservableProperty] private string _manageName = "";
    [ObservableProperty] private string _manageError = "";

    // ---- the order ---------------------------------------------------
    private readonly Dictionary<string, Bitmap> _orderIcons = new();
    public ObservableCollection<OrderTile> FighterOrderTiles { get; } = new();
    public ObservableCollection<OrderTile> StageOrderTiles { get; } = new();
    public ObservableCollection<StarterPick> StarterPicks { get; } = new();
    [ObservableProperty] private string _orderCount = "";
    private List<List<SlotPlace>> _newSlotsAtRead = new();
    private List<StagePlace> _newPlacesAtRead = new();
    private List<StarterOption> _starterOptions = new();

    // ---- themes ------------------------------------------------------
    public ObservableCollection<ThemeScreenTile> ThemeScreens { get; } = new();

    [ObservableProperty] private string _themeScreenName = "";
    [ObservableProperty] private string _themeScreenPlace = "";
    private string _menuPreviewKey = "";
    /// <summary>
    /// Starts as an already finished task holding OriginalLook(), so awaiting it before any preview
    /// has been requested gives that look at once instead of null.
    /// </summary>
    private Task<MenuLook> _menuPreviewLook = Task.FromResult(OriginalLook());

    private readonly Dictionary<string, Bitmap> _themeScreenPictures = new();

    public ObservableCollection<ThemeVideoRow> ThemeVideos { get; } = new();
    [ObservableProperty] private string _themeVideosTag = "";
    private string _videoPreviewKey = "";

    public ObservableCollection<ThemeSongRow> ThemeSongs { get; } = new();
    [ObservableProperty] private string _themeSongTitle = "";
    [ObservableProperty] private string _themeSongLine = "";
    [ObservableProperty] private string _themeSongsTag = "";
    private string _musicPreviewKey = "";
    private string _songPicked = "";

    [ObservableProperty] private double _themeSectionHeight = 640;

    /// <summary>The most a list view may be tall, when it is the thing holding
    /// the page's height: so a long list scrolls inside the page instead of the
    /// whole page scrolling. Infinite until the page has been measured.</summary>
    [ObservableProperty] private double _themeListMaxHeight = double.PositiveInfinity;

    public ObservableCollection<ThemeCard> Themes { get; } = new();
    public ObservableCollection<ThemePickRow> ThemePickRows { get; } = new();
    [ObservableProperty] private string _themesCount = "";
    [ObservableProperty] private string _themePickerTitle = "";
    private string _themePickKind = "";

    /// <summary>
    /// A callback settable from outside that takes two objects; it stays null until something
    /// assigns it.
    /// </summary>
    public Action<object, object>? ScrollPickTo { get; set; }

    [RelayCommand]
    private void NewProject()
    {
        // Without a linked game there is nowhere to put a project, so the message goes to the main
        // view and the dialog stays closed; otherwise the name and error from an earlier attempt
        // are cleared before it opens.
        if (_main.Link is null) { _main.Message = "Link the recomp first (Linked games)."; return; }
        NewProjectName = ""; NewProjectError = ""; NewProjectOpen = true;
    }

    [RelayCommand]
    private void CancelNewProject() => NewProjectOpen = false;

    /// <summary>
    /// Make a project, named by what the user typed and nothing else.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmNewProject()
    {
        // Trimming means "  Demo " is checked as "Demo" and a name of only spaces fails the empty
        // check.
        var name = NewProjectName.Trim();
        var link = _main.Link;
        if (link is null) return;

        // The checks run in order and the first failure sets the error: empty, over 40 characters,
        // any character invalid in a file name, a trailing dot, "original" in any case, or a
        // folder of that name already under the link's project root; passing all clears the error.
        if (name.Length == 0) NewProjectError = "Give it a name.";
        else if (name.Length > 40) NewProjectError = "At most 40 letters.";
        else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                 || name.EndsWith('.') || name.Equals("original", StringComparison.OrdinalIgnoreCase))
            NewProjectError = "That name can't be a folder's.";
        else if (Directory.Exists(Path.Combine(ProjectSaver.RootOf(link), name)))
            NewProjectError = $"There is a project named {name} already.";
        else NewProjectError = "";

        // A failed check returns with the dialog still open, showing the message.
        if (NewProjectError.Length > 0) return;

        try
        {
            var folder = Path.Combine(ProjectSaver.RootOf(link), name);
            // CreateDirectory also makes any missing parent folders, so these calls create the
            // project folder itself along with saves/mc0 and saves/mc1.
            Directory.CreateDirectory(Path.Combine(folder, "saves", "mc0"));
            Directory.CreateDirectory(Path.Combine(folder, "saves", "mc1"));
            // A project that can be made has to be usable, so its mods
            // folder is made with it.
            Directory.CreateDirectory(Path.Combine(folder, "mods"));
            // The project file starts at format 1 with the typed name, an empty author and
            // description, and an empty mods array; it is written indented with a trailing
            // newline.
            var doc = new JsonObject
            {
                ["format"] = 1,
                ["name"] = name, ["author"] = "", ["description"] = "",
                ["mods"] = new JsonArray(),
            };
            File.WriteAllText(Path.Combine(folder, "project.json"), doc.ToJsonString(
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) + "\n");
        }
        catch (Exception e) { NewProjectError = "It couldn't be made: " + e.Message; return; }

        // Only after the files are written does the dialog close. The reload opens the new project
        // by name and hides the card list, and then the main view refreshes its own project list.
        NewProjectOpen = false;
        _picked = "";
        await ReloadAsync(name);
        _main.RefreshProjects();
    }

    public async Task ReloadAsync(string? open = null)
    {
        // The project to show is the explicit name if one was given, else the current ProjectName,
        // else the main view's remembered project.
        var all = ProjectSaver.List(_main.Link);
        // Goes back to the project that was open - which after leaving
        // Projects is remembered by the main view.
        var want = open ?? (ProjectName.Length > 0 ? ProjectName : _main.Project);
        // Matching ignores case and falls back to the first project: asking for "Demo" among
        // "demo" and "other" picks "demo", and asking for a name that no longer exists picks
        // "demo" as well.
        var pick = all.FirstOrDefault(p => p.Name.Equals(want, StringComparison.OrdinalIgnoreCase)) ?? all.FirstOrDefault();
        FillCards(all, pick);
        // Only a reload for a named project switches to the project view; a plain reload leaves
        // the card list as it was.
        if (open is not null) ShowList = false;
        HasProjects = all.Count > 0;

        // With no projects at all, the open project and its name are cleared, which makes
        // HasProject false.
        if (pick is not null) await OpenAsync(pick);
        else { _project = null; ProjectName = ""; }
    }

    private void FillCards(List<GameProject> all, GameProject? pick)
    {
        Projects.Clear();
        foreach (var p in all)
        {
            // Counts the project's enabled mods in order, leaving out any whose id is original; 0
            // reads "no mods", 1 reads "1 mod" and 3 reads "3 mods".
            int mods = ProjectPlaces.OnInOrder(p).Count(c => !IsOriginal(c.Id));
            Projects.Add(new ProjectNavRow
            {
                Name = p.Name,
                Line = mods == 1 ? "1 mod" : mods == 0 ? "no mods" : $"{mods} mods",
                IsOn = p == pick,
                Picture = PictureOf(p),
            });
        }
        // A nameless add card always comes last, after every project card.
        Projects.Add(new ProjectNavRow { Name = "", Line = "", IsAdd = true });
    }

    /// <summary>From the list a card opens the project's own page.</summary>
    [RelayCommand]
    private async Task PickProject(ProjectNavRow row)
    {
        // The add card opens the new project dialog instead of a project. A null row, or a name
        // that no longer finds a project, does nothing.
        if (row?.IsAdd == true) { NewProjectCommand.Execute(null); return; }
        var p = row is null ? null : ProjectSaver.Find(_main.Link, row.Name);
        if (p is null) return;
        // Exactly the clicked card is marked on; every other card is turned off.
        foreach (var r in Projects) r.IsOn = r == row;
        _picked = "";
        ShowList = false;
        await OpenAsync(p);
    }

    /// <summary>
    /// Records the project here and on the main view, clears the error, and closes the picker and
    /// whole dialogs before the project is read.
    /// </summary>
    private async Task OpenAsync(GameProject project)
    {
        _project = project;
        _main.Project = project.Name;
        ProjectName = project.Name;
        ProjectPicture = PictureOf(project);
        Error = "";
        PickerOpen = WholeOpen = false;

        // The game's wrestler list is loaded only while it is empty and is awaited before the
        // project is read; after a load that filled nothing, the next open tries again.
        if (_game.Count == 0) await LoadGameAsync();
        ReadProject();
        ShowSlots();
    }

    /// <summary>
    /// Everything the game's slots accept: the roster the game holds,
    /// the standard wrestlers, and how many attires each one has.
    /// </summary>
    private List<(string Name, string Full, int Record, int Attires, bool Standard)> _game = new();

    /// <summary>
    /// Every costume the game can show on anyone.
    /// </summary>
    private IReadOnlyList<GameAttire> _gameAttires = Array.Empty<GameAttire>();

    /// <summary>
    /// Reads the wrestler facts, the game's attires (an empty list when none come back) and the
    /// select grid. The game list is reset before the null check, so if the facts or the grid are
    /// missing it stays empty.
    /// </summary>
    private async Task LoadGameAsync()
    {
        var facts = await _main.Wrestlers.LoadFactsAsync();
        _gameAttires = await _main.TryGameAttiresAsync() ?? Array.Empty<GameAttire>();
        var grid = await _main.SelectGridAsync();
        _game = new();
        if (facts is null || grid is null) return;

        // Every wrestler the grid names, so a slot can show who wears
        // a costume.
        foreach (var (record, attires) in grid)
        {
            // The grid gives record numbers and attire counts; a wrestler is added only when its
            // record number finds a place with a non-empty name.
            var w = facts.Places.FirstOrDefault(w => w.Number == record);
            if (w.Name is { Length: > 0 }) _game.Add((w.Name, w.Full, record, attires, false));
        }
        // Standard wrestlers come after the grid's entries, each with one attire and marked as
        // standard.
        foreach (var s in StandardWrestlers.All())
            _game.Add((s.Name, s.Full, s.Number, 1, true));
    }

    /// <summary>
    /// Looks a name up by short or full name, ignoring case; the first match wins, so a grid
    /// wrestler is found before a standard one with the same name. It returns the short name and
    /// attire count, or null when nothing matches.
    /// </summary>
    private (string Short, int Attires)? GameWrestler(string name)
    {
        foreach (var w in _game)
            if (w.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
             || w.Full.Equals(name, StringComparison.OrdinalIgnoreCase))
                return (w.Name, w.Attires);
        return null;
    }
}
