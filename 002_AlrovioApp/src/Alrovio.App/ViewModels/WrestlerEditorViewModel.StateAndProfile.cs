/*
 * Edits one wrestler's JSON document loaded through WrestlerLibrary, with the serialized text at
 * load kept to tell whether there are unsaved changes. Each field row built for the current tab
 * writes back through Edit. Edit snapshots the whole document as a string for undo and then runs
 * Changed, which rechecks the document, refreshes the preview and raises the dependent
 * notifications. Undo and Redo parse a snapshot back into a new document object and must call
 * Build, because existing rows still point into the old object. The constructor loads the
 * document, records the saved text, builds the rows, rechecks and starts the preview, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.Core.Sound;
using Alrovio.Core.Wrestlers;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

// A wrestler file opened for editing: its fields by tab, the checks on it, undo and redo, and a live preview.
public partial class WrestlerEditorViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Supplies the known names that WrestlerFile.Problems checks the document against in Recheck.
    /// </summary>
    private readonly WrestlerFacts _facts;

    public WrestlerItem Item { get; private set; }
    /// <summary>
    /// Replaced by a new object on Undo and Redo, so any row or captured part taken from an earlier
    /// instance is stale until Build runs again.
    /// </summary>
    private JsonObject _doc;
    /// <summary>
    /// Compact JSON text at load; Dirty compares the live document's text against it.
    /// </summary>
    private string _savedText;
    /// <summary>
    /// Stacks of whole-document JSON strings; the last element is the top, and Edit clears redo on
    /// every real change.
    /// </summary>
    private readonly List<string> _undo = new(), _redo = new();

    public ObservableCollection<FieldSection> Sections { get; } = new();
    public ObservableCollection<string> Problems { get; } = new();
    /// <summary>
    /// Order matches the Tab index: 0 Profile, 1 Fight, 2 Moveset, 3 Combos.
    /// </summary>
    public IReadOnlyList<string> Tabs { get; } = ["Profile", "Fight", "Moveset", "Combos"];
    [ObservableProperty] private bool _showChecks;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProfileTab), nameof(IsFightTab), nameof(IsMovesetTab), nameof(IsCombosTab))]
    private int _tab;
    [ObservableProperty] private bool _showUnused;

    private const string OwnRecording = "Custom";
    [ObservableProperty] private bool _askingUnsaved;
    private Action _afterUnsaved;
    /// <summary>
    /// Any entry here makes Dirty true even when the JSON text equals the saved text.
    /// </summary>
    private readonly Dictionary<string, string> _recordings = new();
    private readonly HashSet<string> _asRecorded = new();
    private readonly Dictionary<string, string> _picked = new();
    private readonly Dictionary<string, List<SoundSample>> _gruntSets = new();
    private SoundLibrary _effects;
    private ChainTrack[] _effectsChains;
    private const int HeldPoseFrames = 6;
    private readonly Random _effectsRng = new();
    private int[] _fxSeg = Array.Empty<int>();
    private double[] _fxFrame = Array.Empty<double>();
    private bool[] _fxFirst = Array.Empty<bool>();
    private Catalog _cat;
    private IReadOnlyDictionary<int, string> _endings;
    private ContextBuilder _builder;
    private List<MoveChoice> _own, _projectMoves, _standard;
    private const string ProjectGroup = "Downloaded";
    private const double RopeLine = 35;
    private Dictionary<int, string> _sceneOwners;
    private Dictionary<int, List<string>> _moveUsers;
    [ObservableProperty] private string _copySource;
    private ArenaRing _arenaRing;
    private RopeShape[][] _ropes;
    [ObservableProperty] private ArenaRing _previewArena;
    [ObservableProperty] private double _previewShake;
    [ObservableProperty] private CameraShot? _previewShot;
    public ObservableCollection<string> CopySources { get; } = new();
    public ObservableCollection<CopyPart> CopyParts { get; } = new();
    [ObservableProperty] private string _copyText = "";
    private int _openCombo = -1;
    private double[] _shakes = Array.Empty<double>();
    [ObservableProperty] private string _previewView = "Side";
    private Skeleton _sk;
    private WrsModel _ownModel, _opponentModel;
    private Scene _scene;
    private bool _playThrough;
    private List<Func<Scene>> _group = new();
    private int _groupAt;
    private ChainTrack[] _chains = Array.Empty<ChainTrack>();
    private readonly Stopwatch _previewClock = new();
    private DispatcherTimer _previewTimer;
    private double _cueFrame = -1;
    private SoundSample _lineSample;
    private bool _linePlayed;
    [ObservableProperty] private IReadOnlyList<DrawnWrestler> _previewDrawn;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPreviewModels))] private IReadOnlyList<PosedModel> _previewModels;
    [ObservableProperty] private double _previewFloor = 10.5;
    [ObservableProperty] private ViewBox _previewBox;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewPlayIcon))] private bool _previewPlaying;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewPictureText))] private double _previewPicture;
    [ObservableProperty] private bool _previewLoop = true, _previewSound = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPreviewCard))] private string _previewTitle = "";
    [ObservableProperty] private string _previewText = "", _previewNote = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewLengthText), nameof(PreviewLast))] private int _previewLength = 1;
    private bool _previewStarted;
    [ObservableProperty] private bool _hasLineStrip;
    [ObservableProperty] private string _groupText = "";
    public ObservableCollection<string> PreviewChips { get; } = new();
    [ObservableProperty] private string _previewModelText = "";
    [ObservableProperty] private double _stripCue = -1, _stripScene, _stripLine, _stripNow;
    [ObservableProperty] private string _stripSceneText = "", _stripLineText = "";
    [ObservableProperty] private string _previewChip;
    [ObservableProperty] private string _slotSearch = "";
    private readonly List<SlotRow> _slotRows = new();
    private ChoicePicker _modelPicker;
    private string _openedMoveset = "";
    private readonly List<(MoveRow Row, string Name)> _moveRows = new();

    public WrestlerEditorViewModel(MainViewModel main, WrestlerItem item, WrestlerFacts facts)
    {
        _main = main;
        _facts = facts;
        Item = item;
        _doc = WrestlerLibrary.Load(item);
        // Taken straight after loading and before any edit, so a freshly opened file is not dirty.
        _savedText = _doc.ToJsonString();
        _lastDoc = _savedText;
        Build();
        Recheck();
        StartPreviewAsync();
    }

    /// <summary>
    /// When Item.Author is null, the author is looked up by FromId among the downloaded authors; if
    /// Tag gives null, the header reads "new wrestler".
    /// </summary>
    public string HeaderTag =>
        DownloadLibrary.Tag(Item.From, Item.Author ?? (Item.FromId is { } id ? DownloadLibrary.Authors(_main.Home).GetValueOrDefault(id) : null)) ?? "new wrestler";

    public string Title => Item.Name;
    public string Source => Item.Source;

    /// <summary>
    /// Serializes the whole document on every read, so the cost grows with the document's size.
    /// </summary>
    public bool Dirty => _doc.ToJsonString() != _savedText || _recordings.Count > 0;

    /// <summary>
    /// Today's save shows as "today 14:05"; an earlier one shows day, month and time, such as "3
    /// Mar 14:05".
    /// </summary>
    public string SavedText => Dirty
        ? "● unsaved changes"
        : "saved " + (Item.Saved.Date == DateTime.Today ? "today " + Item.Saved.ToString("HH:mm") : Item.Saved.ToString("d MMM HH:mm"));

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public bool ChecksFix => Problems.Count > 0;
    public bool ChecksOk => Problems.Count == 0;
    /// <summary>
    /// With two problems this reads "Checks: 2 to fix"; Recheck raises the change notifications for
    /// these three properties.
    /// </summary>
    public string ChecksText => Problems.Count == 0 ? "Checks: all OK" : $"Checks: {Problems.Count} to fix";

    [RelayCommand]
    private void ToggleChecks() => ShowChecks = !ShowChecks;

    public bool IsProfileTab => Tab == 0;
    public bool IsFightTab => Tab == 1;
    public bool IsMovesetTab => Tab == 2;
    public bool IsCombosTab => Tab == 3;

    [RelayCommand] private void TabProfile() => Tab = 0;
    [RelayCommand] private void TabFight() => Tab = 1;
    [RelayCommand] private void TabMoveset() => Tab = 2;
    [RelayCommand] private void TabCombos() => Tab = 3;

    public bool IsLaterTab => false;
    public string LaterText => "The Combos tab comes after the moveset. The five combos are the ones the wrestler started from, copied in.";

    /// <summary>
    /// Counts moveset entries whose value is not the string "none"; entries that are not plain
    /// values count too. For {"a":"none","b":"kick"} the result is 1, and with no moveset object it
    /// is 0.
    /// </summary>
    private int MoveCount() =>
        _doc["moveset"] is JsonObject moves
            ? moves.Count(kv => kv.Value is not JsonValue v || v.GetValue<string>() != "none")
            : 0;

    /// <summary>
    /// Returns the child object under the key, replacing a missing or non-object value with a new
    /// empty object. This runs outside Edit, so the addition makes no undo entry.
    /// </summary>
    private JsonObject Part(string key)
    {
        if (_doc[key] is JsonObject part)
            return part;
        var made = new JsonObject();
        _doc[key] = made;
        return made;
    }

    /// <summary>
    /// A change that leaves the serialized text the same is ignored: nothing is pushed, redo is
    /// kept and no notifications fire. A real change pushes the earlier text and clears redo.
    /// </summary>
    private void Edit(Action change)
    {
        var before = _doc.ToJsonString();
        change();
        if (_doc.ToJsonString() == before)
            return;
        _undo.Add(before);
        _redo.Clear();
        Changed();
    }

    /// <summary>
    /// CanUndo and CanRedo depend on list counts that raise no notifications of their own, so both
    /// commands are told to re-query them here.
    /// </summary>
    private void Changed()
    {
        _lastDoc = _doc.ToJsonString();
        Recheck();
        RefreshPreview();
        foreach (var name in new[] { nameof(Dirty), nameof(SavedText), nameof(CanUndo), nameof(CanRedo), nameof(Title) })
            OnPropertyChanged(name);
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Rebuilds Problems from scratch on each call, with file-level problems first, then combo
    /// checks, then moveset slot checks.
    /// </summary>
    private void Recheck()
    {
        Problems.Clear();
        foreach (var problem in WrestlerFile.Problems(_doc, _facts.Names))
            Problems.Add(problem);

        if ((_doc["fight"] as JsonObject)?["combos"] is JsonArray combos)
        {
            for (int i = 0; i < combos.Count; i++)
            {
                // Counts steps whose number is not zero: steps [5,0,0] have one and are flagged,
                // while [0,0] count as a cleared combo and are not. The combo number shown is
                // one-based.
                if ((combos[i] as JsonObject)?["steps"] is JsonArray steps && steps.Count(s => Number(s) != 0) == 1)
                    Problems.Add($"Combos: combo {i + 1} has one step: add a step, or clear it");
            }
        }

        // Each slot is flagged at most once. A move Describe marks "missing" takes priority, and
        // otherwise only an explicit false from FitsSlot flags it.
        foreach (var group in MoveSlots.Groups)
        {
            foreach (var slot in group.Slots)
            {
                var described = Describe(SlotText(slot.Slot));
                if (described.Item3 == "missing")
                    Problems.Add($"Moveset: slot {slot.Slot} ({group.Title}, {slot.Situation}): no custom animation and no mod in {_main.Project ?? "the project"} has a move called \"{described.Item1}\"");
                else if (FitsSlot(SlotText(slot.Slot), slot.Slot) == false)
                    Problems.Add($"Moveset: slot {slot.Slot} ({group.Title}, {slot.Situation}): {Describe(SlotText(slot.Slot)).Item1} is for {FitText(SlotText(slot.Slot))}, so it doesn't fit here: pick another");
            }
        }

        // Filling the Problems collection does not update these computed properties, so they are
        // notified by hand.
        OnPropertyChanged(nameof(ChecksText));
        OnPropertyChanged(nameof(ChecksFix));
        OnPropertyChanged(nameof(ChecksOk));
    }

    /// <summary>
    /// Moves the current text onto redo and restores the top undo snapshot. Changed adds nothing to
    /// the undo stack, so the two stacks stay in step, and the CanExecute guard keeps the list from
    /// being empty.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        _redo.Add(_doc.ToJsonString());
        _doc = JsonNode.Parse(_undo[^1]).AsObject();
        _undo.RemoveAt(_undo.Count - 1);
        Build();
        Changed();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        _undo.Add(_doc.ToJsonString());
        _doc = JsonNode.Parse(_redo[^1]).AsObject();
        _redo.RemoveAt(_redo.Count - 1);
        Build();
        Changed();
    }

    /// <summary>
    /// Clears and refills Sections for the current Tab only, reading values afresh from the current
    /// document.
    /// </summary>
    private void Build()
    {
        Sections.Clear();
        var sections = Tab switch
        {
            0 => ProfileSections(),
            1 => FightSections(),
            2 => MovesetSections(),
            _ => CombosSections(),
        };
        foreach (var section in sections)
            Sections.Add(section);
        OnPropertyChanged(nameof(IsLaterTab));
        OnPropertyChanged(nameof(LaterText));
    }

    /// <summary>
    /// Name rows allow up to 150 characters, with 16 and 9 as the recommended lengths. Height and
    /// weight are parsed from their stored text before the rows start.
    /// </summary>
    private List<FieldSection> ProfileSections()
    {
        var p = Part("profile");
        var names = new FieldSection { Title = "Names" };
        names.Rows.Add(NameField("Name", "", 16, 150, p, "full name"));
        names.Rows.Add(NameField("Short name", "", 9, 150, p, "name"));

        var size = new FieldSection { Title = "Height & Weight" };
        var (ft, ins) = HeightRow.Parse(Text(p, "height"));
        var height = new HeightRow { Label = "Height", Set = v => Edit(() => p["height"] = v) };
        height.Start(ft, ins);
        size.Rows.Add(height);
        var weight = new WeightRow { Label = "Weight", Set = v => Edit(() => p["weight"] = v) };
        weight.Start(WeightRow.Parse(Text(p, "weight")));
        size.Rows.Add(weight);
        // The stored size word is capitalised and matched against the start of a choice followed
        // by a space. When nothing matches, the second SizeWords entry is shown. Picking a choice
        // stores its first word lowercased, so the stored value matches again on the next build.
        size.Rows.Add(ChoiceField("Size", "", SizeWords, SizeWords.FirstOrDefault(w => w.StartsWith(Capital(Text(p, "size")) + " ", StringComparison.Ordinal)) ?? SizeWords[1],
            v => p["size"] = v.Split(' ')[0].ToLowerInvariant()));
        var sections = new List<FieldSection> { names, size, VoiceSection(p) };
        // The Unused section appears only while ShowUnused is set and holds a read-only note.
        if (ShowUnused)
        {
            var unused = new FieldSection { Title = "Unused" };
            unused.Rows.Add(new UnusedRow { Label = "Story line", Value = "read only for a game wrestler you replace (the line after beating them in Story)" });
            sections.Add(unused);
        }
        return sections;
    }

    /// <summary>
    /// Gives "" for a missing key, a null or any value that is not a string.
    /// </summary>
    private static string Text(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// Gives 0 when TryNumber fails; otherwise the cast to long drops any fraction, so 3.9 becomes
    /// 3.
    /// </summary>
    private static long Number(JsonNode n) =>
        FightRecord.TryNumber(n, out var d) ? (long)d : 0;

    private TextRow TextField(string label, string hint, int max, JsonObject o, string key,
        Func<string, string> shape = null)
    {
        // The optional shape function transforms typed text before it is stored. Value is read
        // once here, so the row shows the document as it stood at Build.
        var row = new TextRow { Label = label, Hint = hint, MaxLength = max, Set = v => Edit(() => o[key] = shape != null ? shape(v) : v), Value = Text(o, key) };
        row.Ready();
        return row;
    }

    private NameRow NameField(string label, string hint, int recommended, int max, JsonObject o, string key)
    {
        var row = new NameRow { Label = label, Hint = hint, Recommended = recommended, MaxLength = max, Set = v => Edit(() => o[key] = v), Value = Text(o, key) };
        row.Ready();
        return row;
    }

    private static string Capital(string word) => word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];

    private NumberRow NumberField(string label, string hint, long max, Func<JsonNode> get, Action<long> set)
    {
        // Typed values are clamped to the range 0 to max. The text uses the invariant culture, so
        // the display does not change with the user's locale.
        var row = new NumberRow
        {
            Label = label, Hint = hint, Min = 0, Max = max, ClampTyped = true,
            Set = v => Edit(() => set(v)),
            Text = Number(get()).ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        row.Ready();
        return row;
    }

    private ChoiceRow ChoiceField(string label, string hint, IReadOnlyList<string> choices, string current, Action<string> set)
    {
        var row = new ChoiceRow { Label = label, Hint = hint, Choices = choices, Set = v => Edit(() => set(v)) };
        // Matching tries an exact choice first, then a choice starting with the current value plus
        // " ·", so "Fast" would select "Fast · quick". If neither matches, the raw value is shown
        // even though it is not in the list.
        row.Value = choices.FirstOrDefault(c => c == current) ?? choices.FirstOrDefault(c => c.StartsWith(current + " ·", StringComparison.Ordinal)) ?? current;
        row.Ready();
        return row;
    }

    private SwitchRow SwitchField(string label, string hint, JsonObject o, string key)
    {
        var row = new SwitchRow { Label = label, Hint = hint, Set = v => Edit(() => o[key] = v) };
        // Shows on only when the stored value is the JSON boolean true; missing, string or number
        // values show off.
        row.Value = o[key] is JsonValue jv && jv.TryGetValue<bool>(out var b) && b;
        row.Ready();
        return row;
    }

    /// <summary>
    /// Shows the node's raw JSON text, or "" when the value is null.
    /// </summary>
    private static UnusedRow Unused(string label, JsonNode value) =>
        new() { Label = label, Value = value?.ToJsonString() ?? "", Hint = "" };
}
