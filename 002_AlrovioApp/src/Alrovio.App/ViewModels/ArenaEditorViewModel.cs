using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.App.ViewModels;

public partial class ArenaEditorViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModelLine)), NotifyPropertyChangedFor(nameof(SoundLine))]
    private ArenaItem _item;
    private ArenaModelItem? _model;
    private string? _modelKey;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title)), NotifyPropertyChangedFor(nameof(StageChooserTitle))]
    private string _name;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FlyInName)), NotifyPropertyChangedFor(nameof(FlyInLine)), NotifyPropertyChangedFor(nameof(SoundName)), NotifyPropertyChangedFor(nameof(SoundLine))]
    private ArenaParts _parts;
    private int _shownSides;
    private string? _savedName;
    private ArenaParts? _savedParts;
    private bool _restoring;
    private readonly Stack<(string, ArenaParts, ArenaLights?, string)> _undo = new();
    private readonly Stack<(string, ArenaParts, ArenaLights?, string)> _redo = new();
    public ObservableCollection<StageTile> StageTiles { get; } = [];
    public int[] GameTiles { get; } = new int[12];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreviewPicture))] private Bitmap? _previewPicture;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreviewName))] private Bitmap? _previewName;
    [ObservableProperty] private Bitmap? _previewThumb;
    [ObservableProperty] private bool _stageChooserOpen;
    private PictureKind _stageKind;
    public ObservableCollection<StagePictureGroup> StageChoices { get; } = [];
    [ObservableProperty] private StagePictureChoice? _stageSelected;
    [ObservableProperty] private string _stageSearch = "";
    [ObservableProperty] private bool _askingUnsaved;
    private Action? _afterUnsaved;
    // A fly-in going on the arena
    [ObservableProperty] private bool _playingFlyIn;
    private DispatcherTimer? _flyTimer;
    private FlyInPath? _flyPath;
    private DateTime _flyStarted;
    private IReadOnlyList<PosedModel>? _keptWrestlers;
    private (int, int?)? _colourAt;
    private object? _dragMerge;
    private LightRow? _typingReach;
    private LightRow? _typingRepeats;
    private LightKeyRow? _typingKey;
    public ObservableCollection<ArenaCheck> FixChecks { get; } = [];
    public ObservableCollection<ArenaCheck> LookChecks { get; } = [];
    public CopyPicker LightCopy { get; } = new();
    private ArenaLights? _lights;
    private ArenaLights? _modelLights;
    private string _lightsFrom = "";
    private ArenaLights? _savedLights;
    private string _savedLightsFrom = "";
    private object? _lastLightMerge;
    private int _selectedSet;
    [ObservableProperty] private bool _isLightsTab;
    private Dictionary<int, int> _crowdSets = [];
    public ObservableCollection<LightSetRow> LightSets { get; } = [];
    public ObservableCollection<LightRow> LightRows { get; } = [];

    // The stage picture kinds, with their tiles' labels.
    static readonly (PictureKind Kind, string Name)[] StageKinds =
    [
        (PictureKind.StagePicture, "Big picture"),
        (PictureKind.StageThumbnail, "Thumbnail"),
        (PictureKind.StageName, "Name strip"),
    ];

    // How many light sets each original arena has.
    static readonly int[] GameLightSets = ArenaLightsFile.GameSetCounts;
    // What is special about some original arenas' lights.
    static readonly Dictionary<int, string> LightNotes = new()
    {
        [04] = "a firelight that flickers", [09] = "candles", [11] = "a sweeping light",
        [01] = "a moving light in set 8", [03] = "a moving light in set 6",
    };

    public ArenaEditorViewModel(MainViewModel main, ArenaItem item)
    {
        _main = main;
        _item = item;
        _name = item.Name;
        _parts = item.Parts;
        _savedName = item.Name;
        _savedParts = item.Parts;
        _model = ArenaModelLibrary.Find(main.Home, item.Parts.Model);
        _modelKey = item.Parts.Model;
        View = new ArenaViewState(main, true);
        // The sides the view is drawn with, redrawn when the Ring changes.
        _shownSides = item.Parts.Sides;
        // A game model is drawn by its venue number. Any other model is drawn from its file with
        // the arena's saved lights.
        if (GameModel >= 0) View.ShowGame(GameModel);
        else View.Show(_model, ArenaLibrary.ReadLights(item).Lights, _shownSides);
        ModelPicker = new ChoicePicker { Picked = c => PickModel((c.Value as string)!) };
        // Only 6 is stored. Picking 4 clears Ring, which gives the original square ring.
        RingPicker = new ChoicePicker { HasSearch = false, Height = 140, Picked = c => Change(Parts with { Ring = (int?)c.Value == 6 ? 6 : null }) };
        var flyView = new FlyInView(main);
        if (GameModel >= 0) flyView.View.ShowGame(GameModel);
        else flyView.View.Show(_model, ArenaLibrary.ReadLights(item).Lights, _shownSides);
        FlyInPicker = new ChoicePicker
        {
            Picked = c => { flyView.Stop(); Change(Parts with { FlyIn = (string?)c.Value }); },
            Highlighted = c => PreviewFlyIn(flyView, (string?)c.Value),
            Preview = flyView,
        };
        SoundPicker = new ChoicePicker { Picked = c => Change(Parts with { Sounds = c.Value as string }) };
        LightsFromPicker = new ChoicePicker { Picked = StartLightsFrom };
        OpenLights();
        ShowStage();
        RunChecks();
        // The linked game's own fly-ins and stage pictures, read in the background so the editor
        // opens at once.
        _ = GameFlyInsInAsync();
        _ = GameStagePicturesInAsync();
    }

    // Reads the linked game's stage pictures of each arena, then shows them, reopening the
    // chooser with the same choice if it is open.
    private async Task GameStagePicturesInAsync()
    {
        if (_main.Link == null) return;
        // Each picture is awaited in turn, and then ShowStage redraws the tiles once.
        foreach (var (kind, _) in StageKinds)
            foreach (var place in GameArenas.PlaceOrder)
                await _main.GamePictureAsync(AttirePictures.Of(kind), place);
        ShowStage();
        if (StageChooserOpen)
        {
            var picked = StageSelected?.Key;
            OpenStageChooser(_stageKind);
            // The chooser rebuilds new choice objects, so the old pick is found again by key. If
            // it is gone, the old object is kept.
            StageSelected = StageChoices.SelectMany(g => g.All).FirstOrDefault(c => c.Key == picked)
                ?? StageSelected;
        }
    }

    private async Task GameFlyInsInAsync()
    {
        // Nothing to load without a linked game, or when the fly-ins are already there.
        if (_main.Link == null || _main.GameFlyInsNow != null) return;
        try { await _main.LoadGameFlyInsAsync(); OnPropertyChanged(nameof(FlyInLine)); }
        catch { }
    }

    public string Title => Name;
    /// <summary>Which original arena the arena's model is, or -1 for a stored or standard model.</summary>
    public int GameModel => ArenaParts.GameVenue(Parts.Model);
    public bool IsGameModel => GameModel >= 0;
    /// <summary>The original arena the arena's model is: its chosen model's, else the model file's own note.</summary>
    private int ModelVenue => IsGameModel ? GameModel : Facts?.Venue ?? -1;
    public ArenaViewState View { get; }
    private ArenaModelFacts? Facts => _model?.Facts;
    public bool HasModel => _model != null || IsGameModel;
    public string MadeFrom => ModelVenue < 0 ? "" : GameArenas.Name(ModelVenue);
    public bool HasMadeFrom => MadeFrom.Length > 0;
    public string DownloadedTag => DownloadLibrary.Tag(_item.From, _item.Author) ?? "";

    /// <summary>Whether the arena was downloaded.</summary>
    public bool IsDownloaded => _item.From != null;
    public string MadeFromTag => IsGameModel ? $"made from {MadeFrom}" : _model == null ? "no model" :
        Facts == null ? "its model can't be read" : $"made from {MadeFrom}";
    /// <summary>The model's title on its row.</summary>
    public string ModelName => !IsGameModel ? _model?.Name ?? "No model" : GameArenas.Name(GameModel);

    /// <summary>The model's line on its row: its format, then the other arenas using it, else its size.</summary>
    public string ModelLine
    {
        get
        {
            if (IsGameModel) return "original model";
            if (_model == null) return "";
            if (_model.Standard) return "the recomp's own model";
            // Other arenas using the same model folder, leaving this arena out by name, in any
            // case.
            var others = ArenaLibrary.ArenasUsingModel(ArenaLibrary.List(_main.Home), _model.FolderName)
                .Where(n => !n.Equals(Item.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            return _model.Format + " · " + (others.Count > 0
                ? "also used by " + string.Join(", ", others)
                : Facts?.Size ?? "can't be read");
        }
    }

    // The model is read again whenever the parts name another model than _modelKey.
    private void ModelChanged()
    {
        _model = ArenaModelLibrary.Find(_main.Home, Parts.Model);
        _modelKey = Parts.Model;
        if (IsGameModel)
        {
            View.ShowGame(GameModel);
            // Game lights are read-only, so a Lights page left open would edit nothing: back to
            // the Arena page.
            if (IsLightsTab) IsLightsTab = false;
        }
        else View.Show(_model, _lights, Parts.Sides);
        ReadModelLights();
        foreach (var n in new[] { nameof(HasModel), nameof(MadeFrom), nameof(HasMadeFrom), nameof(MadeFromTag),
            nameof(ModelName), nameof(ModelLine), nameof(GameModel), nameof(IsGameModel), nameof(FlyInName), nameof(FlyInLine),
            nameof(SoundName), nameof(SoundLine) }) OnPropertyChanged(n);
    }

    partial void OnPartsChanged(ArenaParts value)
    {
        // _modelKey is the model last read. Only a different key reads the model file again.
        // ModelChanged redraws with Parts.Sides itself, so the sides branch is for the same model
        // only.
        if (value.Model != _modelKey) ModelChanged();
        else if (value.Sides != _shownSides && !IsGameModel)
        {
            _shownSides = value.Sides;
            View.Show(_model, _lights, _shownSides);
        }
        // Kept in step after either branch, so a later sides change is compared with what is
        // actually drawn.
        _shownSides = value.Sides;
        foreach (var n in new[] { nameof(RingName), nameof(RingLine) }) OnPropertyChanged(n);
        ShowStage();
    }

    private void Change(ArenaParts parts)
    {
        // ArenaParts is built with `with`, so == compares values. Picking the same choice again
        // pushes no undo step.
        if (parts == Parts) return;
        Remember();
        Parts = parts;
        Changed();
    }

    /// <summary>
    /// The state about to be changed, pushed for Undo. Redo discards what Undo has set aside once
    /// something else is changed.
    /// </summary>
    void Remember()
    {
        _undo.Push((Name, Parts, _lights, _lightsFrom));
        _redo.Clear();
        _lastLightMerge = null;
    }

    partial void OnNameChanging(string value)
    {
        // Step sets Name while _restoring is true. Without this guard, an Undo would push onto
        // _undo and clear the redo stack.
        if (!_restoring && value != Name) Remember();
    }

    partial void OnNameChanged(string value)
    {
        // Setting Name to its upper-case form runs this handler again, and that call runs Changed.
        // The return keeps Changed from running twice for one edit.
        if (value.ToUpperInvariant() != value) { Name = value.ToUpperInvariant(); return; }
        Changed();
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(Dirty));
        OnPropertyChanged(nameof(SavedText));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        RunChecks();
    }

    /// <summary>
    /// Unsaved when the name, parts or lights differ from the last save.
    /// </summary>
    public bool Dirty => Name != _savedName || Parts != _savedParts || !LightsSaved;

    public string SavedText => Dirty ? "not saved"
        : Item.Saved.Date == DateTime.Today ? "saved today " + Item.Saved.ToString("HH:mm")
        : "saved " + Item.Saved.ToString("d MMM");

    private bool CanUndo => _undo.Count > 0;
    private bool CanRedo => _redo.Count > 0;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo() => Step(_undo, _redo);

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo() => Step(_redo, _undo);

    void Step(Stack<(string, ArenaParts, ArenaLights?, string)> from, Stack<(string, ArenaParts, ArenaLights?, string)> to)
    {
        if (from.Count == 0) return;
        // The state being left goes onto the other stack first, so Undo followed by Redo returns
        // exactly here.
        to.Push((Name, Parts, _lights, _lightsFrom));
        var (name, parts, lights, lightsFrom) = from.Pop();
        _restoring = true;
        Name = name;
        Parts = parts;
        _lights = lights;
        _lightsFrom = lightsFrom;
        _restoring = false;
        // Cleared so the next typed or dragged light change starts a new undo step and isn't
        // merged into the restored one.
        _lastLightMerge = null;
        // The lights may have changed sets or slots, so the rows are rebuilt rather than updated
        // in place.
        ShowLights(rebuild: true);
        Changed();
    }

    /// <summary>
    /// Save is offered only for unsaved changes with a name that isn't blank.
    /// </summary>
    private bool CanSave => Dirty && Name.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        // The name is checked before anything is written. A problem leaves everything as it is.
        var problem = ArenaLibrary.CheckName(_main.Home, Name, Item);
        if (problem != null) { _main.Message = problem; return; }
        try
        {
            // The lights first, so the arena and its lights are on disk together.
            if (!IsGameModel)
                ArenaLibrary.SaveLights(Item, _lights == null || _lights.Same(_modelLights) && _lightsFrom.Length == 0
                    ? null : _lights, _lightsFrom);
            // The saved state is taken from the item Save returns, so Dirty compares with what is
            // on disk.
            Item = ArenaLibrary.Save(Item, Parts, Name);
            _savedName = Item.Name;
            _savedParts = Item.Parts;
            _savedLights = _lights;
            _savedLightsFrom = _lightsFrom;
            Changed();
            _main.Message = Item.Name + " is saved.";
        }
        catch (Exception e) { _main.Message = "It couldn't be saved: " + e.Message; }
    }

    public ChoicePicker ModelPicker { get; }

    [RelayCommand]
    private void ShowModels() => ModelPicker.Show(ArenaModelChoices.Groups(_main.Home, Parts.Model));

    private void PickModel(string key)
    {
        if (key == Parts.Model) return;
        // Lights still the old model's own follow the new model's.
        bool followThrough = _lights == null || (_modelLights != null && _lights.Same(_modelLights) && _lightsFrom.Length == 0);
        // A six-sided model takes the six-sided ring, any other the original square ring.
        int sides = ArenaModelLibrary.Find(_main.Home, key)?.Sides ?? 4;
        // Change pushes one undo step holding the old model, ring and lights. The lights set below
        // are part of the same step, so Undo puts all of them back together.
        Change((Parts with { Model = key }) with { Ring = sides == 6 ? 6 : null });
        if (followThrough)
        {
            // _modelLights is the new model's here, because ReadModelLights ran inside Change.
            _lights = _modelLights;
            _lightsFrom = "";
        }
        ShowLights(rebuild: true);
        Changed();
    }

    public ChoicePicker RingPicker { get; }
    public string RingName => $"{Parts.Sides} SIDES";
    public string RingLine => RingLines(Parts.Sides);

    static string RingLines(int sides) => sides == 6
        ? "6 corners · 18 ropes · the six-sided ring"
        : "4 corners · 12 ropes · the original square ring";

    /// <summary>
    /// Game models are square. A missing model counts as 4 sides.
    /// </summary>
    private int ModelSides => IsGameModel ? 4 : _model?.Sides ?? 4;

    [RelayCommand]
    private void ShowRings() => RingPicker.Show([("", new[] { 4, 6 }.Select(n => new PickChoice
    {
        Name = $"{n} SIDES", Line = RingLines(n), Value = n, Right = Parts.Sides == n ? "now" : "",
    }))]);

    public ChoicePicker FlyInPicker { get; }
    public ChoicePicker SoundPicker { get; }

    private string MadeFromOwn => MadeFrom.Length > 0 ? MadeFrom + "'S" : "ORIGINAL";
    /// <summary>
    /// An explicit fly-in's own venue (-1 for a stored one), else the model's arena.
    /// </summary>
    private int FlyInVenue => Parts.FlyIn != null ? ArenaParts.GameVenue(Parts.FlyIn) : ModelVenue;
    private bool FlyInIsTool => Parts.FlyIn != null && ArenaParts.GameVenue(Parts.FlyIn) < 0;

    /// <summary>The fly-in's title: a stored one's name, else the original arena's fly-in.</summary>
    public string FlyInName => FlyInIsTool ? FlyInLibrary.Find(_main.Home, Parts.FlyIn!)?.Name ?? Parts.FlyIn! :
        FlyInVenue < 0 ? "ORIGINAL FLY-IN" : GameArenas.Name(FlyInVenue) + "'S FLY-IN";

    public string FlyInLine
    {
        get
        {
            if (FlyInIsTool)
            {
                var item = FlyInLibrary.Find(_main.Home, Parts.FlyIn!);
                return item == null ? "isn't in Fly-ins any more"
                    : (item.Camera?.Counts ?? "can't be read") + (item.From != null ? " · " + item.From : "");
            }
            // Before the game's fly-ins are loaded, or for a venue with none, the line is
            // "original".
            return _main.GameFlyInsNow?.FirstOrDefault(g => g.Venue == FlyInVenue)?.Camera.Counts ?? "original";
        }
    }

    private int SoundVenue => Parts.Sounds != null ? ArenaParts.GameVenue(Parts.Sounds) : ModelVenue;
    private bool SoundIsTool => Parts.Sounds != null && ArenaParts.GameVenue(Parts.Sounds) < 0;

    public string SoundName => SoundIsTool ? SoundSetLibrary.Find(_main.Home, Parts.Sounds!)?.Name ?? Parts.Sounds!
        : SoundVenue < 0 ? MadeFromOwn + " SOUNDS" : GameArenas.Name(SoundVenue) + "'S SOUNDS";

    /// <summary>The sound set's line: a stored set's pieces, else the original set's.</summary>
    public string SoundLine
    {
        get
        {
            if (SoundIsTool)
            {
                var item = SoundSetLibrary.Find(_main.Home, Parts.Sounds!);
                return item == null ? "isn't in Sounds any more"
                    : (item.Pieces != null ? GameSoundSets.ShortLine(item.Pieces) : "can't be read")
                    + (item.From != null ? " · " + item.From : "");
            }
            if (SoundVenue < 0) return "";
            return GameSoundSets.SetLine(SoundVenue);
        }
    }

    [RelayCommand]
    private async Task ShowFlyIns()
    {
        FlyInPicker.Show(FlyInGroups());
        if (_main.GameFlyInsNow == null && _main.Link != null)
        {
            try { await _main.LoadGameFlyInsAsync(); FlyInPicker.Show(FlyInGroups()); }
            catch { }
        }
    }

    private void PreviewFlyIn(FlyInView view, string? key)
    {
        view.Camera = key == null ? null
            : FlyInLibrary.List(_main.Home).FirstOrDefault(f => f.FolderName == key)?.Camera
              ?? _main.GameFlyInsNow?.FirstOrDefault(g => ArenaParts.GameKey(g.Venue) == key)?.Camera;
        // Hovering a fly-in that has a camera plays it at once; one with none just shows its
        // still shot.
        if (view.Camera != null && !view.Playing) view.PlayCommand.Execute(null);
    }

    private (string, IEnumerable<PickChoice>)[] FlyInGroups()
    {
        // With no fly-in chosen, the model's own arena's fly-in is marked as the current one.
        var now = Parts.FlyIn ?? (ModelVenue >= 0 ? ArenaParts.GameKey(ModelVenue) : null);
        var own = FlyInLibrary.List(_main.Home).Select(f => new PickChoice
        {
            Name = f.Name, Line = f.Camera?.Counts ?? "can't be read", Tag = DownloadLibrary.Tag(f.From, f.Author),
            Value = f.FolderName, Right = f.FolderName == now ? "now" : "", Disabled = f.Camera == null,
        });
        var game = _main.GameFlyInsNow;
        return [("CUSTOM", own), ("ORIGINAL", GameArenas.PlaceOrder.Select(v => new PickChoice
        {
            Name = GameArenas.Name(v),
            Line = game?.FirstOrDefault(g => g.Venue == v)?.Camera.Counts ?? "",
            Value = ArenaParts.GameKey(v),
            Right = ArenaParts.GameKey(v) == now ? "now" : "",
        }))];
    }

    [RelayCommand]
    private void ShowSounds()
    {
        var custom = SoundSetLibrary.List(_main.Home).Select(set => new PickChoice
        {
            Name = set.Name,
            Line = set.Pieces != null ? GameSoundSets.ShortLine(set.Pieces) : "can't be read",
            Tag = DownloadLibrary.Tag(set.From, set.Author),
            Value = set.FolderName, Right = set.FolderName == Parts.Sounds ? "now" : "",
            Disabled = set.Pieces == null,
        });
        // Rows are compared by sound set, so every original arena sharing the arena's set is
        // marked "now".
        var now = SoundIsTool ? -1 : GameSoundSets.Set(SoundVenue);
        var original = GameSoundSets.Venues.Select(v => new PickChoice
        {
            Name = GameSoundSets.ArenasOf(v),
            Line = GameSoundSets.SetLine(v),
            Value = ArenaParts.GameKey(v),
            Right = GameSoundSets.Set(v) == now ? "now" : "",
        });
        SoundPicker.Show([("CUSTOM", custom), ("ORIGINAL", original)]);
    }

    /// <summary>Whether the stage's big picture can be shown.</summary>
    public bool HasPreviewPicture => PreviewPicture != null;
    public bool HasPreviewName => PreviewName != null;

    private void ShowStage()
    {
        StageTiles.Clear();
        foreach (var (kind, label) in StageKinds)
        {
            var key = Parts.Stage(kind);
            var venue = ArenaParts.GameVenue(key);
            string whose;
            if (venue >= 0) whose = GameArenas.Title(venue) + "'s";
            else
            {
                var standard = StandardArenas.NameOf(key);
                whose = standard != null ? Whose(standard) : "";
            }
            StageTiles.Add(new StageTile
            {
                Kind = kind, Label = label,
                FileName = key == null ? "" : whose.Length > 0 ? whose : Path.GetFileName(key),
                Whose = whose,
                Thumb = Picture(key, kind, 160),
                Page = this,
            });
        }
        PreviewPicture = Picture(Parts.Picture, PictureKind.StagePicture, 480);
        PreviewName = Picture(Parts.NameStrip, PictureKind.StageName, 480);
        PreviewThumb = Picture(Parts.Thumbnail, PictureKind.StageThumbnail, 48);
    }

    /// <summary>A stage picture for showing, <paramref name="width"/> pixels wide: a standard arena's or a stored picture's file, else the linked game's own.</summary>
    private Bitmap? Picture(string? key, PictureKind kind, int width)
    {
        var venue = ArenaParts.GameVenue(key);
        // A venue below 0 is a standard arena's picture or a stored one. Anything else is the
        // linked game's picture of that venue.
        if (venue < 0)
        {
            // A standard arena's picture comes from its own file.
            var standard = StandardArenas.PictureFile(StandardArenas.NameOf(key), kind);
            if (standard != null) return PictureRow.Small(standard, width);
            var item = PictureLibrary.Find(_main.Home, key);
            return item == null ? null : PictureRow.Small(item.File, width);
        }
        return _main.GamePictureNow(AttirePictures.Of(kind), venue);
    }

    private static string Whose(string name)
    {
        // Title case, with the possessive that a name ending in s takes.
        var title = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.ToLowerInvariant());
        // The possessive follows the last letter: "Atlas" gives "Atlas'", "Dome" gives "Dome's".
        return title.EndsWith('s') ? title + "'" : title + "'s";
    }

    /// <summary>The heading over the picture choices: the arena, then the picture being chosen.</summary>
    public string StageChooserTitle => Name + " · " + PictureLibrary.Words(_stageKind);

    /// <summary>True when no picture of the kind is offered, so the empty line says the kind's name.</summary>
    public bool StageChooserEmpty => (StageChoices.FirstOrDefault()?.All.Count ?? 0) == 0;

    /// <summary>True when the search matches nothing among pictures that are there.</summary>
    public bool StageNothingFound => StageSearch.Length > 0 && StageChoices.All(g => g.Rows.Count == 0);
    [RelayCommand]
    private void ChooseStage(StageTile tile)
    {
        OpenStageChooser(tile.Kind);
    }

    public void OpenStageChooser(PictureKind kind)
    {
        _stageKind = kind;

        var now = Parts.Stage(kind);
        // Each kind's tiles at its own shape.
        var (width, height) = kind switch
        {
            PictureKind.StagePicture => (156.0, 80.0),
            PictureKind.StageThumbnail => (120.0, 104.0),
            _ => (200.0, 56.0),
        };
        var own = PictureLibrary.List(_main.Home, kind).Select(p => new StagePictureChoice
        {
            Key = p.Key, Name = p.Name,
            Line = PictureLibrary.Size(p.File) is (var w, var h) ? $"{w} × {h}" : "",
            Thumb = PictureRow.Small(p.File, 240),
            Problem = PictureLibrary.Problem(p) ?? "",
            InUse = p.Key == now,
            TileWidth = width, ThumbHeight = height, Page = this,
        }).ToList();
        var none = new StagePictureChoice { Key = null, Name = "None", Line = "the original (replacing), the \"?\" tile (new)",
            InUse = now == null, TileWidth = width, ThumbHeight = height, Page = this };
        // The original game's own picture of each arena, read from the linked game, then the
        // standard arenas' pictures.
        var (gw, gh) = PictureLibrary.GameSize(kind);
        var original = GameArenas.PlaceOrder.Select(v => new StagePictureChoice
        {
            Key = ArenaParts.GameKey(v), Name = GameArenas.Name(v), Line = $"{gw} × {gh}",
            Thumb = _main.GamePictureNow(AttirePictures.Of(kind), v),
            InUse = ArenaParts.GameKey(v) == now,
            TileWidth = width, ThumbHeight = height, Page = this,
        }).ToList();
        foreach (var name in StandardArenas.Names())
        {
            var file = StandardArenas.PictureFile(name, kind);
            if (file != null) original.Add(new StagePictureChoice
            {
                Key = StandardArenas.Key(name), Name = name, Line = PictureLibrary.Size(file) is (var w, var h) ? $"{w} × {h}" : "",
                Thumb = PictureRow.Small(file, 240), InUse = StandardArenas.Key(name) == now,
                TileWidth = width, ThumbHeight = height, Page = this,
            });
        }
        StageChoices.Clear();
        StageChoices.Add(new StagePictureGroup { Heading = "CUSTOM", All = own });
        StageChoices.Add(new StagePictureGroup { Heading = "ORIGINAL", All = original });
        StageChoices.Add(new StagePictureGroup { Heading = "NONE", All = [none] });
        // The picture in use, else None when there is no stage picture. A key that no longer
        // matches any choice leaves nothing selected, and Confirm stays disabled.
        StageSelected = own.Concat(original).FirstOrDefault(c => c.InUse) ?? (now == null ? none : null);
        // Clearing the search runs the filter through OnStageSearchChanged. Otherwise it is run
        // here, so it runs once either way.
        if (StageSearch.Length > 0) StageSearch = "";
        else FilterStageChoices();
        OnPropertyChanged(nameof(StageChooserTitle));
        OnPropertyChanged(nameof(StageChooserEmpty));
        StageChooserOpen = true;
    }

    /// <summary>Shows the pictures whose name or size matches the search text, letters and digits only: all of them when there is none.</summary>
    private void FilterStageChoices()
    {
        // Only letters and digits are compared, lower-cased. "Big-Top" matches "bigtop", and "1920
        // × 1080" is matched as "19201080".
        var search = new string([.. StageSearch.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);
        foreach (var group in StageChoices)
        {
            group.Rows.Clear();
            foreach (var c in group.All)
            {
                if (search.Length != 0 && !new string([.. (c.Name + " " + c.Line).Where(char.IsLetterOrDigit)
                        .Select(char.ToLowerInvariant)]).Contains(search)) continue;
                group.Rows.Add(c);
            }
            // A group with no matches is hidden rather than shown with an empty heading.
            group.IsShown = group.Rows.Count > 0;
        }
        OnPropertyChanged(nameof(StageNothingFound));
    }

    partial void OnStageSearchChanged(string value) => FilterStageChoices();

    partial void OnStageSelectedChanged(StagePictureChoice? oldValue, StagePictureChoice? newValue)
    {
        if (oldValue != null) oldValue.IsSelected = false;
        if (newValue != null) newValue.IsSelected = true;
        ConfirmStageChooserCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void PickStageChoice(StagePictureChoice choice) => StageSelected = choice;
    public void UseStageChoice(StagePictureChoice choice) { StageSelected = choice; ConfirmStageChooser(); }
    private bool CanUseStageChoice => StageSelected is not null;

    [RelayCommand(CanExecute = nameof(CanUseStageChoice))]
    private void ConfirmStageChooser()
    {
        if (StageSelected is not { } choice) return;
        StageChooserOpen = false;
        Change(Parts.WithStage(_stageKind, choice.Key));
    }

    [RelayCommand]
    private void CancelStageChooser() => StageChooserOpen = false;

    [RelayCommand]
    private void OpenStagePictures()
    {
        StageChooserOpen = false;
        // The kind being chosen, for the pictures page to open on.
        var kind = _stageKind;
        // The kind is read into a local now, because the action may run later, after the prompt.
        WhenSaved(() => _main.ShowStagePicturesTab(kind));
    }

    /// <summary>Whether no check has anything to show.</summary>
    public bool ChecksOk => FixChecks.Count + LookChecks.Count == 0;
    /// <summary>Checks with something needing a fix.</summary>
    public bool ChecksFix => FixChecks.Count > 0;
    public bool ChecksLook => FixChecks.Count == 0 && LookChecks.Count > 0;
    /// <summary>Whether the to-look-at lines heading is shown.</summary>
    public bool HasLookChecks => LookChecks.Count > 0;
    public string ChecksText => ChecksOk ? "Checks: all OK"
        : "Checks: " + string.Join(" · ", new[]
            {
                FixChecks.Count > 0 ? $"{FixChecks.Count} to fix" : null,
                LookChecks.Count > 0 ? $"{LookChecks.Count} to look at" : null,
            }.Where(x => x != null));

    public string FixHeading => $"TO FIX · {FixChecks.Count}";
    public string LookHeading => $"TO LOOK AT · {LookChecks.Count}";

    private void Add(ArenaCheck check) => (check.Fix ? FixChecks : LookChecks).Add(check);

    private void RunChecks()
    {
        FixChecks.Clear();
        LookChecks.Clear();
        // The model's own pictures, as the model's folder lists them:
        if (!IsGameModel)
        {
            if (_model == null) Add(new("Model: " + Name + " has none, so the game would leave it out: pick one."));
            else if (Facts == null) Add(new($"Model: {_model.Name} can't be read ({_model.Problem}): replace its file on the Models page."));
            else
            {
                var pictures = ArenaModelLibrary.PicturesOf(_model.TexturesFolder);
                if (pictures.List)
                    Add(new("Pictures: pictures.json can't be read, so the model's own are drawn: export the model again."));
                foreach (var gone in pictures.Gone)
                    Add(new($"Pictures: {gone} isn't in the model's folder, so the model's own is drawn there: export the model again."));
                foreach (var broken in pictures.Unreadable)
                    Add(new($"Pictures: {broken} can't be read as a picture, so the model's own is drawn there: fix the PNG in the model's folder, or export the model again."));
            }
        }
        // Ring checks need the model's sides: a game model, or a model whose file can be read.
        if (HasModel && (_model == null || Facts != null))
        {
            if (Parts.Sides == 6 && ModelSides != 6)
                Add(new("Ring: it is 6 SIDES, but the model's ring is square, so the fight's walls, corners and ropes follow six sides while the posts and mat drawn are square: pick a six-sided model, or set the Ring to 4 SIDES.", Fix: false));
            else if (Parts.Sides == 4 && ModelSides == 6)
                Add(new("Ring: the model's ring has 6 sides, but the Ring is 4 SIDES, so the fight keeps the original square ring: set the Ring to 6 SIDES.", Fix: false));
        }
        if (Name.Trim().Length == 0) Add(new("Name: type the arena's name."));
        if (FlyInIsTool)
        {
            var fly = FlyInLibrary.Find(_main.Home, Parts.FlyIn!);
            if (fly == null)
                Add(new("Fly-in: " + Parts.FlyIn + " isn't in Fly-ins any more: the arena gets the fly-in of the arena it was made from.", Fix: false));
            else if (fly.Camera == null)
                Add(new($"Fly-in: {fly.Name} can't be read ({fly.CameraProblem}): the arena gets the fly-in of the arena it was made from.", Fix: false));
        }
        LightChecks(Add);
        if (SoundIsTool)
        {
            var set = SoundSetLibrary.Find(_main.Home, Parts.Sounds!);
            if (set == null)
                Add(new("Sound set: " + Parts.Sounds + " isn't in Sounds any more: the arena gets the sounds of the arena it was made from.", Fix: false));
            else if (set.Pieces == null)
                Add(new($"Sound set: {set.Name} can't be read ({set.PiecesProblem}): the arena gets the sounds of the arena it was made from.", Fix: false));
        }
        // Each stage picture: a standard arena's must be in the linked game, a stored one must be
        // there and usable.
        foreach (var (kind, label) in StageKinds)
        {
            var key = Parts.Stage(kind);
            // No picture and game pictures need no check. Only standard and stored ones can go
            // missing.
            if (key == null || ArenaParts.GameVenue(key) >= 0) continue;
            if (StandardArenas.IsKey(key))
            {
                if (StandardArenas.PictureFile(StandardArenas.NameOf(key), kind) == null)
                    Add(new($"Choose Stage: the {label.ToLowerInvariant()} is the recomp's {key[("standard:").Length..]}'s, which isn't in the linked game: choose another, or none.", Fix: false));
                continue;
            }
            var name = "the " + label.ToLowerInvariant();
            if (PictureLibrary.Find(_main.Home, key) is not { } item) Add(new($"Choose Stage: {name}, {Path.GetFileName(key)}, isn't in Stage pictures any more: choose another, or none.", Fix: false));
            else if (PictureLibrary.ProblemOf(name, item) is { } problem) Add(new("Choose Stage: " + problem, Fix: false));
        }
        foreach (var n in new[] { nameof(ChecksOk), nameof(ChecksFix), nameof(ChecksLook), nameof(HasLookChecks), nameof(ChecksText), nameof(FixHeading), nameof(LookHeading) }) OnPropertyChanged(n);
    }

    // The unsaved-changes prompt: Back and the pictures page ask first.
    public string UnsavedText => $"You changed {Name} since it was saved. Save it now, or leave the changes out?";

    private void WhenSaved(Action then)
    {
        // With nothing unsaved, the action runs at once without asking.
        if (!Dirty) { then(); return; }
        _afterUnsaved = then; OnPropertyChanged(nameof(UnsavedText)); AskingUnsaved = true;
    }
    /// <summary>
    /// The action runs only if the save left nothing unsaved. A refused name or a failed write
    /// keeps the user on this page.
    /// </summary>
    [RelayCommand] private void UnsavedSave() { AskingUnsaved = false; Save(); if (!Dirty) _afterUnsaved?.Invoke(); _afterUnsaved = null; }
    [RelayCommand] private void UnsavedDiscard() { AskingUnsaved = false; _afterUnsaved?.Invoke(); _afterUnsaved = null; }
    [RelayCommand] private void UnsavedCancel() { AskingUnsaved = false; _afterUnsaved = null; }
    [RelayCommand] private void Back() { StopFlyIn(); WhenSaved(_main.CloseArena); }

    public string FlyInPlayText => PlayingFlyIn ? "■ Stop" : "▶ Play";

    partial void OnPlayingFlyInChanged(bool value) => OnPropertyChanged(nameof(FlyInPlayText));

    /// <summary>
    /// Plays the arena's fly-in on its model at 60 frames a second, the wrestlers kept out, until
    /// it ends or is stopped.
    /// </summary>
    [RelayCommand]
    private async Task PlayFlyIn()
    {
        if (PlayingFlyIn) { StopFlyIn(); return; }
        FlyInPath? path = null;
        try
        {
            if (FlyInIsTool) path = FlyInLibrary.Find(_main.Home, Parts.FlyIn!)?.Camera;
            else if (FlyInVenue >= 0) path = (await _main.LoadGameFlyInsAsync()).FirstOrDefault(g => g.Venue == FlyInVenue)?.Camera;
        }
        catch (Exception e) { _main.Message = "The fly-in can't be read: " + e.Message; return; }
        // A fly-in needs at least one key, and the arena must be drawn to play it on.
        if (path is not { Keys.Count: > 0 } || View.Drawn == null) { _main.Message = View.Drawn == null ? "The arena isn't drawn yet." : "The fly-in can't be read."; return; }
        _flyPath = path;
        // The wrestlers are kept here and put back by StopFlyIn.
        _keptWrestlers = View.Wrestlers;
        View.Wrestlers = null;
        View.Playing = true;
        PlayingFlyIn = true;
        _flyStarted = DateTime.UtcNow;
        View.Shot = FlyInView.ShotAt(path, 0);
        // Created once and reused. Removing the handler before adding it keeps one handler however
        // often the fly-in is played.
        _flyTimer ??= new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(1.0 / 60) };
        _flyTimer.Tick -= FlyTick;
        _flyTimer.Tick += FlyTick;
        _flyTimer.Start();
    }

    private void FlyTick(object? sender, EventArgs e)
    {
        if (_flyPath is not { } path) { StopFlyIn(); return; }
        // The frame comes from the time since the start, not from counting ticks, so late ticks
        // skip frames instead of slowing the fly-in. At 1.5 s it is frame 90.
        double frame = (DateTime.UtcNow - _flyStarted).TotalSeconds * 60;
        if (frame >= path.Frames) { StopFlyIn(); return; }
        View.Shot = FlyInView.ShotAt(path, frame);
    }

    /// <summary>Shows the arena's fly-in held at one frame.</summary>
    public async Task FlyInAtAsync(double frame)
    {
        if (!PlayingFlyIn) await PlayFlyIn();   // starts the fly-in playing (which keeps the wrestlers out)
        _flyTimer?.Stop();          // ..but the preview holds the frame
        if (_flyPath is { } path) View.Shot = FlyInView.ShotAt(path, frame);
    }

    public void StopFlyIn()
    {
        _flyTimer?.Stop();
        // The timer is stopped even when not playing, so a timer left running after a hold is
        // stopped too.
        if (!PlayingFlyIn) return;
        PlayingFlyIn = false;
        View.Playing = false;
        View.Wrestlers = _keptWrestlers;
        View.Shot = MainViewModel.StandingShot();
    }

    /// <summary>Opens or closes the colour box of a light, or of one of its keys (key), on every light's row.</summary>
    public void ToggleColour(int slot, int? key)
    {
        // The same slot and key again closes the box. Anything else opens it there. A null key
        // means the whole light's box, not a key's.
        _colourAt = _colourAt is (var s, var k) && s == slot && k == key ? null : (slot, key);
        if (_lights == null || SetMissing) return;
        foreach (var row in LightRows) ShowColour(row, Current.Slots.Count > row.Slot ? Current.Slots[row.Slot] : null);
    }

    private void ShowColour(LightRow row, ArenaLight? light)
    {
        if (light != null && _colourAt is (var s, var k) && s == row.Slot && k == null)
        {
            row.ColourEdit ??= new() { Page = this, Slot = row.Slot };
            row.ColourEdit.Show(light, ArenaColours());
        }
        else row.ColourEdit = null;
        // Each key's own colour box, where that key's colour is being changed.
        for (int i = 0; i < row.Keys.Count; i++)
        {
            var key = row.Keys[i];
            // A key's box opens only for an index the light still has, so a box left open on a
            // removed key shows nothing.
            if (light != null && _colourAt is (var ks, var kk) && ks == row.Slot && kk == key.Index && key.Index < light.Keys.Count)
            {
                key.ColourEdit ??= new() { Page = this, Slot = row.Slot, Key = key.Index };
                key.ColourEdit.Show(light, ArenaColours());
            }
            else key.ColourEdit = null;
        }
    }

    /// <summary>The first colour of every light in every set, offered by the colour boxes.</summary>
    private IEnumerable<Vec3> ArenaColours() => _lights == null ? []
        : _lights.Sets.SelectMany(s => s.Slots).Where(l => l != null && l.Keys.Count > 0).Select(l => l!.Keys[0].Colour);

    /// <summary>The light's colour touched at its colour box: all of its keys, or one of them.</summary>
    public void LightColoursChanged(LightColourEdit edit, IReadOnlyList<Vec3> colours, object merge)
    {
        if (_lights == null || SetMissing || colours.Count == 0) return;
        var light = Current.Slots[edit.Slot];
        if (light == null) return;
        var keys = light.Keys.ToList();
        if (edit.Key is { } i) { if (i >= keys.Count) return; keys[i] = keys[i] with { Colour = colours[0] }; }
        else for (int j = 0; j < keys.Count; j++) keys[j] = keys[j] with { Colour = colours.Count == 1 ? colours[0] : colours[Math.Min(j, colours.Count - 1)] };
        LightsChange(_lights.WithSet(_selectedSet, Current.With(edit.Slot, light with { Keys = keys })), merge: merge, rebuild: false);
    }

    /// <summary>Opens or closes a light's strip, closing the others.</summary>
    public void ToggleEdit(LightRow row)
    {
        bool open = !row.EditOpen;
        foreach (var other in LightRows) other.EditOpen = false;
        row.EditOpen = open;
    }

    /// <summary>
    /// The key the panel shows: the picked one on This moment, else the light where the clock
    /// has it now.
    /// </summary>
    internal LightKey Shown(LightRow row)
    {
        var light = row.Light;
        if (light == null || light.Keys.Count == 0) return default;
        if (row.ThisMoment && row.PickedKey is { } i && i < light.Keys.Count) return light.Keys[i];
        return ArenaLighting.At(light, View.Clock.Counts);
    }

    /// <summary>
    /// "This moment" was switched: with no key picked, the one nearest the clock is picked, and
    /// the picture is held on the picked key.
    /// </summary>
    internal void MomentModeChanged(LightRow row)
    {
        if (!row.ShowingEdit && row.Light is { } light)
        {
            if (row.ThisMoment && row.PickedKey == null && light.Keys.Count > 0)
            {
                // The key the running picture has got to, not the first of them.
                double counts = ArenaLighting.Clock(light, View.Clock.Counts);
                // Clock is the light's own time within its loop, so the key picked is the one the
                // running picture is near.
                row.PickedKey = Nearest(light, counts);
            }
            // This moment: the picture holds on the picked key.
            if (row.ThisMoment && row.PickedKey is { } key) HoldAt(light, light.Keys[key].T);
            row.ShowEdit(light);
        }
    }

    /// <summary>The index of the key nearest a time, the first of them where two are equally near.</summary>
    static int Nearest(ArenaLight light, double t)
    {
        int best = 0;
        // Strict < keeps the earlier key on a tie. Keys at 0, 60 and 120 with t = 30 give 0.
        for (int i = 1; i < light.Keys.Count; i++) if (Math.Abs(light.Keys[i].T - t) < Math.Abs(light.Keys[best].T - t)) best = i;
        return best;
    }

    /// <summary>Pauses the lights and sets the clock at a time of the light.</summary>
    private void HoldAt(ArenaLight light, double t)
    {
        // The command toggles, so it is run only while the lights play, to pause them.
        if (View.PlayLights) PlayLightsCommand.Execute(null);
        View.Clock.SeekTo(light, t);
    }

    public void PickMoment(LightRow row, double t)
    {
        if (row.Light is not { } light || !LightWords.Changes(light)) return;
        // ShowingEdit stops each property setter from redrawing the strip on its own. ShowEdit
        // below draws it once.
        row.ShowingEdit = true;                 // the strip is rebuilt below anyway: not twice
        row.PickedKey = Nearest(light, t);      // a choice: the moment nearest it
        row.ThisMoment = true;
        row.ShowingEdit = false;
        HoldAt(light, light.Keys[row.PickedKey.Value].T);     // and the picture on that moment's key
        // A key's colour box open on another key moves to the picked one.
        if (_colourAt is (var slot, var gotKey) && slot == row.Slot && gotKey != null && gotKey != row.PickedKey)
            ToggleColour(row.Slot, row.PickedKey);
        row.ShowEdit(light);
    }

    /// <summary>A click on the strip's time line: holds the picture there, no key picked.</summary>
    public void ScrubTo(LightRow row, double t)
    {
        if (row.Light is not { } light) return;
        HoldAt(light, t);
        row.ShowingEdit = true;                     // the strip is rebuilt below anyway: not three times
        row.ThisMoment = false;
        row.PickedKey = null;
        row.ShowingEdit = false;
        row.ShowEdit(light);
    }

    /// <summary>
    /// One undo step for a whole drag of a handle: every change from BeginDrag to EndDrag is
    /// merged into it.
    /// </summary>
    public void BeginDrag() => _dragMerge = new object();
    public void EndDrag() => _dragMerge = null;

    private void EditKeys(LightRow row, Func<LightKey, LightKey> f, object? merge = null)
    {
        if (_lights == null || SetMissing || Current.Slots[row.Slot] is not { } light) return;
        var keys = light.Keys.ToList();
        // On This moment the picked key is edited; otherwise all of them.
        if (row.ThisMoment && row.PickedKey is { } i && i < keys.Count) keys[i] = f(keys[i]);
        else for (int j = 0; j < keys.Count; j++) keys[j] = f(keys[j]);
        var lights = _lights.WithSet(_selectedSet, Current.With(row.Slot, light with { Keys = keys }));
        LightsChange(lights, merge: merge ?? _dragMerge, rebuild: false);
    }

    /// <summary>A point key's position dragged on the ground (the gizmo's blue ground marker): its height stays.</summary>
    public void MoveTo(LightRow row, double x, double z)
    {
        var at = Shown(row).At;
        // The delta is measured from the key shown. If the shown key is at x = 2 and is dragged to
        // x = 3, every edited key moves +1 in x.
        float dx = (float)(x - at.X), dz = (float)(z - at.Z);
        EditKeys(row, k => k with { At = new(k.At.X + dx, k.At.Y, k.At.Z + dz) });
    }

    /// <summary>A point key's height, dragged up or down (the gizmo's vertical handle): where it stands (x, z) stays.</summary>
    public void LiftTo(LightRow row, double y)
    {
        float dy = (float)(y - Shown(row).At.Y);
        EditKeys(row, k => k with { At = new(k.At.X, k.At.Y + dy, k.At.Z) });
    }

    /// <summary>
    /// A light's direction turned by its arrow: up is the angle above the ground, around the
    /// angle round it. Each key turns by the same amount, its distance kept.
    /// </summary>
    public void TurnTo(LightRow row, double? up, double? around)
    {
        var (a, b) = LightWords.Sky(Shown(row).At);
        double da = up is { } uu ? uu - a : 0, db = around is { } aa ? aa - b : 0;
        EditKeys(row, k =>
        {
            var (ka, kb) = LightWords.Sky(k.At);
            double d = Math.Sqrt(k.At.X * k.At.X + k.At.Y * k.At.Y + k.At.Z * k.At.Z);
            // Clamped short of ±90 degrees, where the angle round the ground would be lost. A
            // zero-length direction is given length 1 so it can still turn.
            return k with { At = LightWords.FromSky(Math.Clamp(ka + da, -89.9, 89.9), kb + db, d < 1e-9 ? 1 : d) };
        });
    }

    /// <summary>A point key's two distances dragged on the ground (the gizmo's handles): full never below zero, zero never below full.</summary>
    public void ReachTo(LightRow row, double full, double zero) => EditKeys(row, k =>
    {
        // Full can't go below 0, and Zero can't go below Full. If Full is dragged from 5 to 8
        // while Zero is 6, Zero becomes 8.
        float f = Math.Max(0, k.Full + (float)(full - Shown(row).Full));
        return k with { Full = f, Zero = Math.Max(f, k.Zero + (float)(zero - Shown(row).Zero)) };
    });

    /// <summary>Whether the row's Full or Zero box, or its repeats box, is being typed into, so its text is kept.</summary>
    internal bool TypingReach(LightRow row) => _typingReach == row;
    internal bool TypingRepeats(LightRow row) => _typingRepeats == row;

    internal void ReachTyped(LightRow row)
    {
        if (row.ShowingEdit || !row.IsPoint) return;
        // Unreadable text, a negative Full, or a Zero under Full is ignored, leaving the light as
        // it was while the user keeps typing.
        if (!double.TryParse(row.FullText, NumberStyles.Float, CultureInfo.InvariantCulture, out double full) || full < 0
            || !double.TryParse(row.ZeroText, NumberStyles.Float, CultureInfo.InvariantCulture, out double zero) || zero < full) return;
        _typingReach = row;
        try
        {
            var shown = Shown(row);
            float df = (float)(full - shown.Full), dz = (float)(zero - shown.Zero);
            // The same floors as ReachTo, applied per key, so keys that differ from the shown one
            // still keep 0 ≤ Full ≤ Zero.
            EditKeys(row, k => k with { Full = Math.Max(0, k.Full + df), Zero = Math.Max(Math.Max(0, k.Full + df), k.Zero + dz) },
                (row, "reach"));
        }
        finally { _typingReach = null; }
    }

    /// <summary>
    /// A changing light's loop length typed in its repeats box: its keys, start and time are
    /// scaled to match.
    /// </summary>
    internal void RepeatsTyped(LightRow row)
    {
        if (row.ShowingEdit || _lights == null || SetMissing
            || Current.Slots[row.Slot] is not { } light || light.Loop <= 0 || !LightWords.Changes(light)
            || !double.TryParse(row.RepeatsText, NumberStyles.Float, CultureInfo.InvariantCulture, out double r) || r is < 0.05 or > 600) return;
        // The typed number times 120 is the new loop length: 1 gives 120, the loop MakeChange
        // starts a light with, and 2 gives 240.
        float loop = (float)(r * 120.0);
        // A loop within 0.01 of the current one is no change, so retyping the same number or
        // reformatting the box adds no undo step.
        if (Math.Abs(loop - light.Loop) < 0.01) return;
        // The ratio every time is scaled by. Going from a loop of 120 to 240 gives k = 2, so keys
        // at 0, 60 and 120 move to 0, 120 and 240.
        float k = loop / light.Loop;
        // Set while the change is applied so the repeats box keeps the text being typed. The
        // finally clears it even if the change throws.
        _typingRepeats = row;
        try
        {
            var keys = light.Keys.Select(x => x with { T = x.T * k }).ToList();
            LightsChange(_lights.WithSet(_selectedSet, Current.With(row.Slot,
                light with { Loop = loop, Start = light.Start * k, Time = light.Time * k, Keys = keys })),
                merge: (row, "repeats"), rebuild: false);
        }
        finally { _typingRepeats = null; }
    }

    /// <summary>
    /// A steady light made into one that changes: three moments a second apart, each the light
    /// as it is now.
    /// </summary>
    public void MakeChange(LightRow row)
    {
        if (_lights == null || SetMissing || Current.Slots[row.Slot] is not { } light || light.Keys.Count == 0 || LightWords.Changes(light)) return;
        var now = ArenaLighting.At(light, 0);
        // Three copies of the light as it is, at 0, 60 and 120 in a loop of 120. The light looks
        // the same until one of them is changed.
        var keys = new List<LightKey> { now with { T = 0 }, now with { T = 60 }, now with { T = 120 } };
        LightsChange(_lights.WithSet(_selectedSet, Current.With(row.Slot,
            light with { Time = 0, Loop = 120, Start = 0, Keys = keys })), rebuild: false);
        // Picks the middle key at 60, so the strip opens on a moment to edit.
        PickMoment(row, 60);
        _main.Message = row.Label + " changes over time now: three moments over a second. Pick one on the strip to change it.";
    }

    /// <summary>A new moment at the light's time now, as the light is there; a moment already there is picked instead.</summary>
    public void AddMoment(LightRow row)
    {
        if (_lights == null || SetMissing || Current.Slots[row.Slot] is not { } light || !LightWords.Changes(light)) return;
        float t = (float)ArenaLighting.Clock(light, View.Clock.Counts);
        int nearest = Nearest(light, t);
        // A click within half a unit of an existing key picks that key instead of adding a
        // near-duplicate.
        if (Math.Abs(light.Keys[nearest].T - t) < 0.5) { PickMoment(row, light.Keys[nearest].T); return; }
        var key = ArenaLighting.At(light, View.Clock.Counts) with { T = t };
        // The new key is sorted into time order. OrderBy is stable, so it goes after a key with
        // the same time.
        var keys = light.Keys.Append(key).OrderBy(x => x.T).ToList();
        // Kept in time order.
        LightsChange(_lights.WithSet(_selectedSet, Current.With(row.Slot, light with { Keys = keys })), rebuild: true);
        // The rows were rebuilt by LightsChange, so the row is looked up again. LightRows holds
        // slots 0 to 3 in order, so the index is the slot.
        PickMoment(LightRows[row.Slot], t);
    }

    /// <summary>Takes the picked moment out: fewer than three left make a steady light of the first; the colour box is closed.</summary>
    public void RemoveMoment(LightRow row)
    {
        if (_lights == null || SetMissing || Current.Slots[row.Slot] is not { } light || row.PickedKey is not { } i || i >= light.Keys.Count) return;
        var keys = light.Keys.Where((_, k) => k != i).ToList();
        ArenaLight edited;
        // A changing light needs three keys. With fewer left, the first remaining key becomes a
        // steady light, with its time, loop and start at zero.
        if (keys.Count < 3)
        {
            // Time, loop and start are zero, as for any steady light.
            edited = light with { Time = 0, Loop = 0, Start = 0, Keys = [keys[0] with { T = 0 }] };
            _main.Message = row.Label + " is steady now (a light needs three moments to change).";
        }
        else edited = light with { Keys = keys };
        // The colour box may point at the key just removed, so it is closed.
        _colourAt = null;
        LightsChange(_lights.WithSet(_selectedSet, Current.With(row.Slot, edited)), rebuild: true);
        var edit = LightRows[row.Slot];
        // The same index stays picked, clamped to the new last key. Removing the last of four keys
        // picks the new third.
        if (LightWords.Changes(edited)) PickMoment(edit, edited.Keys[Math.Min(i, edited.Keys.Count - 1)].T);
    }

    /// <summary>The kinds the crowd is lit by: directional and ambient only.</summary>
    static bool CrowdKind(ArenaLight light) => light.Kind is LightKind.Directional or LightKind.Ambient;
    /// <summary>A slot's name: slot 3 is the ambient.</summary>
    string SlotName(int slot) => slot == 3 ? "ambient" : $"light {slot + 1}";

    /// <summary>
    /// Offers to copy a light into other sets, replacing what is in its slot there: the crowd's
    /// sets only where the light's kind suits them.
    /// </summary>
    public void ShowCopyLight(LightRow row)
    {
        if (_lights == null || SetMissing || Current.Slots[row.Slot] is not { } light) return;
        int from = _selectedSet;
        LightCopy.Rows.Clear();
        LightCopy.Title = "COPY " + SlotName(row.Slot).ToUpperInvariant() + " TO";
        LightCopy.HasCrowd = CrowdKind(light);
        for (int i = 0; i < _lights.Sets.Count; i++)
        {
            // A set with fewer slots counts as empty there.
            ArenaLight? theirs = row.Slot < _lights.Sets[i].Slots.Count ? _lights.Sets[i].Slots[row.Slot] : null;
            bool enabled; string line;
            if (i == from) { enabled = false; line = "this set"; }
            else if (i >= 2 && !CrowdKind(light)) { enabled = false; line = "the crowd: directional only"; }
            else
            {
                line = theirs == null ? SlotName(row.Slot) + ": none yet"
                    : SlotName(row.Slot) + ": " + KindWord(theirs.Kind) + ", replaced";
                enabled = true;
            }
            LightCopy.Rows.Add(new() { Set = i, Name = $"SET {i}", Line = SetWords(i) + " · " + line, Enabled = enabled, Picker = LightCopy });
        }
        LightCopy.Go = sets => CopyLight(from, row.Slot, sets);
        LightCopy.Counted();
    }

    private void CopyLight(int from, int slot, IReadOnlyList<int> to)
    {
        if (_lights == null || from >= _lights.Sets.Count || _lights.Sets[from].Slots[slot] is not { } light) return;
        var lights = _lights;
        // Sets 0 and 1 take any kind. Crowd sets (2 and up) only take a directional or ambient
        // light, matching the rows offered.
        foreach (var i in to.Where(s => s != from && s < lights.Sets.Count && (s < 2 || CrowdKind(light))))
            lights = lights.WithSet(i, lights.Sets[i].With(slot, light));
        LightsChange(lights, rebuild: true);
        _main.Message = $"{(slot == 3 ? "The ambient" : $"Light {slot + 1}")} of set {from} copied to {Sets(to)} (Undo puts them back).";
    }

    /// <summary>Offers to copy the shown set over other sets: the crowd's only if all its lights suit the crowd.</summary>
    [RelayCommand]
    private void ShowCopySet()
    {
        if (_lights == null || SetMissing) return;
        int from = _selectedSet;
        // A set can go over crowd sets only if every light in it is directional, ambient or empty.
        bool crowd = Current.Slots.All(l => l == null || CrowdKind(l));
        LightCopy.Rows.Clear();
        LightCopy.Title = $"COPY SET {from} TO";
        LightCopy.HasCrowd = crowd;
        // ShownSets also counts crowd sets past the file's own, which show "no lights yet" and can
        // still be targets.
        for (int i = 0; i < ShownSets; i++)
        {
            bool enabled = true;
            string line;
            if (i == from) { enabled = false; line = "this set"; }
            else if (i >= 2 && !crowd) { enabled = false; line = "it has a point or camera light: not for the crowd"; }
            else if (i >= _lights.Sets.Count) line = "no lights yet";
            else
            {
                var slots = Enumerable.Range(0, 4).Where(s => s < _lights.Sets[i].Slots.Count && _lights.Sets[i].Slots[s] != null).Select(SlotName).ToList();
                line = slots.Count == 0 ? "nothing there yet" : string.Join(", ", slots) + " replaced";
            }
            LightCopy.Rows.Add(new() { Set = i, Name = $"SET {i}", Line = SetWords(i) + " · " + line, Enabled = enabled, Picker = LightCopy });
        }
        LightCopy.Go = sets => CopySet(from, sets);
        LightCopy.Counted();
    }

    private void CopySet(int from, IReadOnlyList<int> to)
    {
        if (_lights == null || from >= _lights.Sets.Count) return;
        var set = _lights.Sets[from];
        var sets = _lights.Sets.ToList();
        int before = sets.Count;
        while (sets.Count <= to.Max()) sets.Add(set);
        foreach (var i in to.Where(s => s != from)) sets[i] = set;
        // True only when a filled set wasn't asked for. In the example above, sets 3 and 4 make it
        // true and the message says so.
        bool padded = Enumerable.Range(before, Math.Max(0, sets.Count - before)).Any(s => !to.Contains(s));
        LightsChange(new ArenaLights(sets), rebuild: true);
        _main.Message = $"Set {from} copied to {Sets(to)}{(padded ? " and the sets before them that had no lights" : "")} (Undo puts them back).";
    }

    private static string Sets(IReadOnlyList<int> to)
    {
        var n = to.OrderBy(s => s).ToList();
        // Listed in order: targets 4, 2, 3 read "sets 2, 3 and 4".
        return n.Count == 1 ? $"set {n[0]}" : $"sets {string.Join(", ", n.Take(n.Count - 1))} and {n[^1]}";
    }

    public string CopySetText => $"Copy set {_selectedSet} to…";
    [RelayCommand] private void TabArena() => IsLightsTab = false;
    [RelayCommand] private void TabLights() => IsLightsTab = true;

    partial void OnIsLightsTabChanged(bool value)
    {
        ShowWrestlerSet();
        // Leaving the Lights tab pauses the lights, since the play button is only shown there.
        if (!value && View.PlayLights) { View.PlayLights = false; PlayingChanged(); }
        ShowLightMarks();
        OnPropertyChanged(nameof(ShowPlayLights));
        OnPropertyChanged(nameof(PlayLightsWord));
    }

    /// <summary>The selected set is one of the crowd's (2 and up).</summary>
    private bool CrowdSet => _selectedSet >= 2;

    /// <summary>Whether there are lights whose pictures change over time (have keys to run).</summary>
    public bool HasChangingLights => _lights is { } ls && ls.Sets.Any(s => s.Slots.Any(l => l is { Keys.Count: >= 3 } && l.Loop > 0));

    public bool ShowPlayLights => IsLightsTab && HasChangingLights;
    public string PlayLightsWord => View.PlayLights ? "⏸ Pause the lights" : "▶ Play the lights";

    [RelayCommand]
    private void PlayLights()
    {
        View.PlayLights = !View.PlayLights;
        PlayingChanged();
    }

    /// <summary>The clock that redraws the open strips while the lights play.</summary>
    private DispatcherTimer? _lightTick;

    private void PlayingChanged()
    {
        OnPropertyChanged(nameof(PlayLightsWord));
        foreach (var row in LightRows) row.PlayChanged();
        // Created once and then only started or stopped. While the lights play, it redraws the
        // open strips every 50 ms.
        _lightTick ??= new(TimeSpan.FromMilliseconds(50), DispatcherPriority.Background, (_, _) =>
        {
            foreach (var row in LightRows.Where(r => r.EditOpen)) row.DrawAgain();
        });
        if (View.PlayLights) _lightTick.Start(); else _lightTick.Stop();
    }

    /// <summary>The marks of the shown set's directional and point lights on the Lights tab, those with a box open highlighted.</summary>
    public void ShowLightMarks()
    {
        if (!IsLightsTab || _lights == null || SetMissing) { View.LightMarks = null; return; }
        var set = Current;
        List<LightMark> marks = [];
        // Slot 3 is the ambient, which has no place to mark, so only slots 0 to 2 get marks.
        for (int slot = 0; slot < Math.Min(3 /*the ambient has no place*/, set.Slots.Count); slot++)
        {
            if (set.Slots[slot] is not { Kind: LightKind.Directional or LightKind.Point } light) continue;
            var row = LightRows.FirstOrDefault(r => r.Slot == slot);
            marks.Add(new($"Light {slot + 1}", light, row != null && (row.NumbersOpen || row.ColourOpen || row.EditOpen)));
        }
        View.LightMarks = marks;
    }

    /// <summary>The view lights the wrestlers with set 1 while that set is shown on the Lights tab.</summary>
    private void ShowWrestlerSet() => View.WrestlerSet = IsLightsTab && _selectedSet == 1 && !SetMissing ? 1 : 0;

    public ChoicePicker LightsFromPicker { get; }
    public bool HasLights => _lights != null;       // no model and none copied: an empty editor with only the suggestion
    public string LightSetsHeading => $"LIGHT SETS · {(_lights == null ? 0 : ShownSets)}";
    /// <summary>
    /// How many sets the column lists: the file's own, and up to the highest crowd set that has
    /// people in it.
    /// </summary>
    private int ShownSets => Math.Max(_lights?.Sets.Count ?? 0,
        (_crowdSets.Keys.Where(k => k >= 2).DefaultIfEmpty(-1).Max()) + 1);
    /// <summary>The shown set is past the file's own sets, so it has no lights.</summary>
    public bool SetMissing => _lights != null && _selectedSet >= _lights.Sets.Count;
    /// <summary>
    /// Sets no crowd person uses count 0.
    /// </summary>
    private int People(int set) => _crowdSets.GetValueOrDefault(set);
    public string MissingText => $"Set {_selectedSet} has no lights: the {People(_selectedSet)} {(People(_selectedSet) == 1 ? "person" : "people")} on it {(People(_selectedSet) == 1 ? "is" : "are")} lit wrong in a match.";
    public string GiveLightsText => $"Give set {_selectedSet} lights…";
    private ChoicePicker? _givePicker;
    public ChoicePicker GiveLightsPicker => _givePicker ??= new() { Picked = GiveLights };
    public string SetHeading => $"SET {_selectedSet} · {SetWords(_selectedSet).ToUpperInvariant()}";

    /// <summary>
    /// Lights count as saved when both are null or the same, and the source name matches.
    /// </summary>
    private bool LightsSaved => (_lights == null ? _savedLights == null : _lights.Same(_savedLights)) && _lightsFrom == _savedLightsFrom;

    /// <summary>
    /// The model's own lights, and how many crowd people use each set, read from its file.
    /// </summary>
    private void ReadModelLights()
    {
        try
        {
            // Thrown so that no model goes through the same catch, which clears both the lights
            // and the crowd sets.
            if (_model == null) throw new FileNotFoundException("no model");
            var bytes = File.ReadAllBytes(_model.File);
            _modelLights = ArenaLightsFile.ReadModel(bytes);
            // How many people are placed on each set: how many sets the game needs lights for.
            _crowdSets = ArenaLightsFile.CrowdSets(bytes);
        }
        catch
        {
            _modelLights = null;
            _crowdSets = [];
        }
    }

    /// <summary>The arena's own saved lights, else the model's.</summary>
    private void OpenLights()
    {
        ReadModelLights();
        var (lights, from) = ArenaLibrary.ReadLights(Item);
        // The arena's own saved lights, else the model's. A source name is kept only for the
        // arena's own lights.
        _lights = lights ?? _modelLights;
        _lightsFrom = lights != null ? from : "";    // where the arena's own lights were copied from
        // The saved state starts as what was read, so the editor opens not dirty.
        _savedLights = _lights;
        _savedLightsFrom = _lightsFrom;
        ShowLights(rebuild: true);
    }

    private string SetWords(int set) => set switch
    {
        0 => "The fight",
        1 => "Fly-in, intros, victories, close-ups",
        _ => People(set) == 0 ? "The crowd · nobody" : $"The crowd · {People(set)} {(People(set) == 1 ? "person" : "people")}",
    };
    private static string N(float v, string format) => v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>A light's line: where it is from, by its kind, and how many keys it has.</summary>
    private static string LineOf(ArenaLight l)
    {
        // A light with no keys shows a default key's numbers.
        var k = l.Keys.Count > 0 ? l.Keys[0] : default;
        var keys = $"{l.Keys.Count} key{(l.Keys.Count == 1 ? "" : "s")}";
        return l.Kind switch
        {
            LightKind.Point => $"at ({N(k.At.X, "0.0")}, {N(k.At.Y, "0.0")}, {N(k.At.Z, "0.0")}) · full to {N(k.Full, "0.##")}, none past {N(k.Zero, "0.##")} · {keys}",
            LightKind.Directional => $"from ({N(k.At.X, "0.000")}, {N(k.At.Y, "0.000")}, {N(k.At.Z, "0.000")}) · {keys}",
            LightKind.Camera => "from the camera · " + keys,
            _ => "the colour · " + keys,
        };
    }

    /// <summary>A light's colours across its keys.</summary>
    private static Avalonia.Media.IBrush SwatchOf(ArenaLight l) => LightColour.Swatch(l.Keys.Select(k => k.Colour).ToList());

    private static string KindWord(LightKind k) => k switch
    {
        LightKind.Point => "point",
        LightKind.Directional => "directional",
        LightKind.Camera => "camera",
        _ => "ambient",
    };

    private void ShowLights(bool rebuild)
    {
        View.SetLights(_lights);
        if (_lights == null) { LightSets.Clear(); LightRows.Clear(); NotifyLights(); return; }
        int shown = ShownSets;
        // Kept in range after an Undo or a new model leaves fewer sets. With no sets, it is 0.
        _selectedSet = Math.Clamp(_selectedSet, 0, Math.Max(0, shown - 1));
        // Rebuilt when asked, when the number of sets changed, or when a set gained or lost its
        // lights. Otherwise only the selection mark moves.
        if (rebuild || LightSets.Count != shown || LightSets.Any(r => r.Missing != (r.Index >= _lights.Sets.Count)))
        {
            LightSets.Clear();
            for (int i = 0; i < shown; i++) LightSets.Add(new()
            {
                Index = i, Line = SetWords(i), IsSelected = i == _selectedSet, Page = this,
                Missing = i >= _lights.Sets.Count, Nobody = i >= 2 && People(i) == 0,
            });
        }
        else foreach (var row in LightSets) row.IsSelected = row.Index == _selectedSet;
        var set = _selectedSet < _lights.Sets.Count ? _lights.Sets[_selectedSet] : ArenaLightSet.Empty;
        if (rebuild || LightRows.Count != 4)
        {
            // Open boxes and strips are read before Clear, so a rebuild after an edit doesn't
            // close what the user had open.
            var open = LightRows.Where(r => r.NumbersOpen).Select(r => r.Slot).ToHashSet();
            // What was open on each row, kept across the rebuild:
            var kept = LightRows.ToDictionary(r => r.Slot, r => (r.EditOpen, r.ThisMoment, r.PickedKey));
            LightRows.Clear();
            for (int slot = 0; slot < 4; slot++)
            {
                var row = new LightRow { Page = this, Slot = slot, NumbersOpen = open.Contains(slot) };
                // ShowingEdit keeps the restored EditOpen, ThisMoment and PickedKey from each
                // redrawing the strip.
                if (kept.TryGetValue(slot, out var k)) { row.ShowingEdit = true; (row.EditOpen, row.ThisMoment, row.PickedKey) = k; row.ShowingEdit = false; }
                LightRows.Add(row);
            }
        }
        foreach (var row in LightRows) ShowLight(row,
            set.Slots.Count > row.Slot ? set.Slots[row.Slot] : null, rebuild);
        NotifyLights();
    }

    /// <summary>
    /// Fills a light's row: the kinds it can be changed to (only directional in the crowd's sets,
    /// besides a point or camera light's own kind), its line, swatch and keys.
    /// </summary>
    private void ShowLight(LightRow row, ArenaLight? light, bool rebuild)
    {
        row.Showing = true;                         // the row is being filled, not edited
        row.IsEmpty = light == null;
        // The ambient slot is ambient only. A crowd set offers directional, plus a point or camera
        // light's own kind so it can still be shown and changed away.
        IReadOnlyList<string> kinds = row.IsAmbient ? ["ambient"]
            : CrowdSet ? (light?.Kind is LightKind.Point or LightKind.Camera ? ["directional", KindWord(light!.Kind)] : ["directional"])
            : ["directional", "point", "camera"];
        // Assigned only when the list differs, so the kind box isn't reset on every refresh.
        if (!row.Kinds.SequenceEqual(kinds)) row.Kinds = kinds;
        if (light != null)
        {
            row.KindName = KindWord(light.Kind);
            row.Swatch = SwatchOf(light);
            row.Line = LightWords.Line(light);
            row.ClockLine = light.Keys.Count > 1 ? $"{light.Keys.Count} keys over {N(light.Loop, "0.##")} ({LightWords.Seconds(light.Loop)}), from {N(light.Start, "0.##")}" : "";
            // Keys are rebuilt only when asked or when their count changed. Otherwise changed keys
            // are updated in place, keeping focus in their boxes.
            if (rebuild || row.Keys.Count != light.Keys.Count)
            {
                row.Keys.Clear();
                for (int k = 0; k < light.Keys.Count; k++)
                {
                    var key = new LightKeyRow { Light = row, Index = k };
                    key.Show(light.Keys[k], light.Kind);
                    row.Keys.Add(key);
                }
            }
            else for (int k = 0; k < light.Keys.Count; k++)
            {
                var key = row.Keys[k];
                // The key being typed into only gets its swatch refreshed, so its text boxes
                // aren't overwritten mid-typing.
                if (ReferenceEquals(key, _typingKey)) key.ShowSwatch(light.Keys[k].Colour);
                else if (key.Value != light.Keys[k]) key.Show(light.Keys[k], light.Kind);
            }
        }
        else row.Keys.Clear();
        ShowColour(row, light);
        row.ShowEdit(light);
        row.Showing = false;
    }

    private void NotifyLights()
    {
        ShowWrestlerSet();
        ShowLightMarks();
        // Pauses the lights when an edit leaves nothing to play, so the button doesn't stay on
        // Pause.
        if (!HasChangingLights && View.PlayLights) { View.PlayLights = false; PlayingChanged(); }   // nothing left to play
        foreach (var n in new[] { nameof(HasLights), nameof(LightSetsHeading), nameof(SetHeading), nameof(SetMissing),
            nameof(MissingText), nameof(GiveLightsText), nameof(HasChangingLights), nameof(ShowPlayLights), nameof(PlayLightsWord), nameof(CopySetText) }) OnPropertyChanged(n);
    }

    /// <summary>
    /// Lights changed: one undo step (Remember), unless the change carries the same merge as the
    /// last one (one drag, one box being typed into); lights the same as now aren't a change.
    /// </summary>
    private void LightsChange(ArenaLights? lights, string? from = null, object? merge = null, bool rebuild = true)
    {
        // A from of null means "keep the current source". Lights equal to now with the same source
        // are no change and push no undo step.
        if (_lights != null && lights != null && lights.Same(_lights) && (from ?? _lightsFrom) == _lightsFrom) return;
        // A merge equal to the last one (the same drag object, the same key row, or an equal (row,
        // "reach") tuple) joins the last undo step instead of pushing a new one.
        if (merge == null || !(_lastLightMerge?.Equals(merge) ?? false)) Remember();
        _lastLightMerge = merge;
        _lights = lights;
        if (from != null) _lightsFrom = from;
        ShowLights(rebuild);
        Changed();
    }

    /// <summary>
    /// Valid only while _lights is set and SetMissing is false. The callers here check both first.
    /// </summary>
    private ArenaLightSet Current => _lights!.Sets[_selectedSet];

    /// <summary>Shows another set: the colour box open on the old one is closed.</summary>
    public void SelectLightSet(int index)
    {
        // The colour box is closed only when the set actually changes.
        if (index != _selectedSet) _colourAt = null;
        _selectedSet = index;
        ShowLights(rebuild: true);
    }

    [RelayCommand]
    private void ShowGiveLights()
    {
        if (_lights == null) return;
        GiveLightsPicker.Show([("A COPY OF", Enumerable.Range(0, _lights.Sets.Count)
            .Select(i => new PickChoice { Name = $"Set {i}", Line = SetWords(i), Value = i }))]);
    }

    /// <summary>Gives the shown set without lights, and any before it, a copy of another set's lights, one undo step.</summary>
    private void GiveLights(PickChoice choice)
    {
        // Only a shown set past the file's own sets is given lights. A source outside the file's
        // sets is ignored.
        if (_lights == null || choice.Value is not int from || from < 0 || from >= _lights.Sets.Count || !SetMissing) return;
        int before = _lights.Sets.Count;
        var sets = _lights.Sets.ToList();
        while (sets.Count <= _selectedSet) sets.Add(_lights.Sets[from]);
        LightsChange(new ArenaLights(sets), rebuild: true);
        _main.Message = before == _selectedSet ? $"Set {_selectedSet} has lights now, a copy of set {from}."
            : $"Sets {before} to {_selectedSet} have lights now, copies of set {from}.";
    }

    /// <summary>Adds a new light in an empty slot: an ambient in the ambient's slot, else a directional one.</summary>
    public void AddLight(LightRow row)
    {
        if (_lights == null || SetMissing) return;
        LightsChange(_lights.WithSet(_selectedSet, Current.With(row.Slot,
            ArenaLight.New(row.IsAmbient ? LightKind.Ambient : LightKind.Directional))), rebuild: true);
    }

    public void RemoveLight(LightRow row)
    {
        if (_lights == null || SetMissing) return;
        LightsChange(_lights.WithSet(_selectedSet, Current.With(row.Slot, null)), rebuild: true);
    }

    public void ChangeLightKind(LightRow row, string kind)
    {
        if (_lights == null || SetMissing || Current.Slots[row.Slot] is not { } light) return;
        // Any other word falls back to directional.
        var k = kind == "point" ? LightKind.Point : kind == "camera" ? LightKind.Camera : kind == "ambient" ? LightKind.Ambient : LightKind.Directional;
        // The crowd is lit only by directional and ambient lights: a point or camera kind isn't
        // taken there.
        if (CrowdSet && k is LightKind.Point or LightKind.Camera && light.Kind != k) return;
        LightsChange(_lights.WithSet(_selectedSet, Current.With(row.Slot, light.As(k))), rebuild: true);
    }

    /// <summary>
    /// One key's boxes typed into: merged into one undo step per key, the key's own row kept
    /// while it is typed into.
    /// </summary>
    public void LightKeyTyped(LightKeyRow key, LightKey value)
    {
        if (_lights == null || SetMissing || Current.Slots[key.Light.Slot] is not { } light) return;
        var keys = light.Keys.ToList();
        keys[key.Index] = value;
        _typingKey = key;
        // The key row itself is the merge, so typing into one key's boxes is one undo step per
        // key. _typingKey keeps that row's text while the row is refreshed.
        try { LightsChange(_lights.WithSet(_selectedSet, Current.With(key.Light.Slot, light with { Keys = keys })), merge: key, rebuild: false); }
        finally { _typingKey = null; }
    }

    /// <summary>"Start from": the original arenas' lights, to copy in.</summary>
    [RelayCommand]
    private void ShowLightsFrom()
    {
        var now = _lightsFrom.Length > 0 ? _lightsFrom : MadeFrom;
        LightsFromPicker.Show([("ORIGINAL ARENAS · THEIR LIGHTS COPIED IN", GameArenas.PlaceOrder.Select(v => new PickChoice
        {
            Name = GameArenas.Name(v),
            Line = $"{GameLightSets[v]} light sets" + (LightNotes.TryGetValue(v, out var note) ? " · " + note : ""),
            Value = v, Right = GameArenas.Name(v) == now ? "now" : "",
        }))]);
    }

    /// <summary>Copies an original arena's lights in, read from the linked game in the background.</summary>
    private async void StartLightsFrom(PickChoice choice)
    {
        if (choice.Value is not int venue || _main.Link is not { } link) return;
        try
        {
            // Read off the UI thread. The await continues in this context, and any failure lands
            // in the catch below, since an async void has no caller to report to.
            var lights = await Task.Run(() => ArenaLightsFile.ReadGame(link.OpenGame(), venue));
            if (lights == null) { _main.Message = GameArenas.Name(venue) + "'s lights can't be read from the game."; return; }
            // The fight's set is shown first.
            _selectedSet = 0;
            LightsChange(lights, from: GameArenas.Name(venue));
            _main.Message = GameArenas.Name(venue) + "'s lights copied in (Undo puts the arena's back).";
        }
        catch (Exception e) { _main.Message = "Original lights can't be read: " + e.Message; }
    }

    /// <summary>
    /// The Lights checks: the model has no lights of its own, a set the crowd's people use has
    /// no lights, or a crowd set has a point or camera light.
    /// </summary>
    private void LightChecks(Action<ArenaCheck> add)
    {
        // No light checks for a game model or an unreadable model, both of which have no Facts.
        if (Facts == null) return;
        if (_lights == null)
            add(new("Lights: the model has none of its own (its part −2), so " + MadeFrom + "'s are used: Start from another arena's to change them.", Fix: false));
        // With no lights of its own, the set count is that of the game arena the model's file
        // names.
        int sets = _lights?.Sets.Count ?? ArenaLightsFile.GameSets(Facts.Venue);
        // Each crowd set at or past that count has people but no lights. They are listed in set
        // order.
        foreach (var (n, people) in _crowdSets.Where(kv => kv.Key >= sets).OrderBy(kv => kv.Key))
            add(new(_lights != null
                ? $"Lights: {people} {(people == 1 ? "person" : "people")} in the crowd use light set {n}, which has no lights: give set {n} lights on the Lights tab."
                : $"Lights: {people} {(people == 1 ? "person" : "people")} in the crowd use light set {n}, which {MadeFrom}'s lights don't have: Start from lights with set {n}."));
        if (_lights != null)
            for (int set = 2; set < _lights.Sets.Count; set++)
            for (int slot = 0; slot < Math.Min(3, _lights.Sets[set].Slots.Count); slot++)
                if (_lights.Sets[set].Slots[slot] is { Kind: LightKind.Point or LightKind.Camera } l)
                    add(new($"Lights: set {set} light {slot + 1} is a {KindWord(l.Kind)} light, and the game lights the crowd only with directional and ambient lights: make it directional on the Lights tab."));
    }

    /// <summary>The lights being edited.</summary>
    public ArenaLights? LightsNow => _lights;
}
