/*
 * Two editable rows, one for a move's frame windows and one for its sounds, each turn their fields
 * into a JsonObject handed to their Set callback whenever a field changes. Both stay silent until
 * Ready is called, so filling them in while loading writes nothing back. Each keeps the last frame
 * text it wrote, so Revert can restore it. WindowRow splits a stored word into Kind, Rope and By,
 * and rebuilds the word as those change. SoundRow rebuilds its value slots from the sound's specs
 * when the sound changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>What a move does between frames: ring shakes, a screen shake, an
/// extra hit, or touching the ropes.</summary>
public sealed partial class WindowRow : FieldRow, IFramePick
{
    public static readonly IReadOnlyList<string> Kinds = ["ring shakes", "screen shake", "extra hit", "ropes"];
    public static readonly IReadOnlyList<string> Ropes = ["top rope", "middle rope", "bottom rope",
        "own side 1", "own side 2", "own side 3", "nearest side", "corner"];
    public static readonly IReadOnlyList<string> Bys = ["right hand", "left hand", "both hands",
        "right foot", "left foot", "both feet"];

    /// <summary>The picks this window's frames offer, per which ("from"/"to").</summary>
    public Func<string, IReadOnlyList<ChoiceItem>>? Picks { get; init; }

    /// <summary>
    /// Without a Picks function, the row offers no choices instead of failing.
    /// </summary>
    public IReadOnlyList<ChoiceItem> FrameChoices(string which) => Picks?.Invoke(which)
        ?? Array.Empty<ChoiceItem>();

    public void PickFrame(string which, string value)
    {
        // Any which other than "to" sets From.
        if (which == "to")
            To = value;
        else
            From = value;
    }

    [ObservableProperty] private string _kind = null!;
    [ObservableProperty] private string? _rope;
    [ObservableProperty] private string? _by;

    public bool IsRopes => Kind == "ropes";
    /// <summary>Which hand/foot — only for touching the ropes, not for a side.</summary>
    public bool HasBy => IsRopes && Rope is "top rope" or "middle rope" or "bottom rope";

    // Shaking and one-hit windows hold two frames — the first shake/hit and the
    // second — so the labels say what "from" and "to" mean there.
    public bool IsTwoMoments => Kind is "screen shake" or "extra hit";
    public string FromLabel => IsTwoMoments ? "first" : "from";
    public string ToLabel => IsTwoMoments ? "second" : "to";
    public string TwoMomentsHint => Kind switch
    {
        "screen shake" => "Shakes 4 pictures after each frame; a second of \"end\" = one shake only.",
        "extra hit" => "Hits at each frame (the damage frame then takes 0.7 of the damage); \"end\" = no second hit.",
        _ => ""
    };

    /// <summary>The list's word, split into the three choosers' parts.</summary>
    public void SplitWhat(string word)
    {
        // Setting Kind fires OnKindChanged, which fills a null Rope and By and recomposes What
        // before the rope parts below are set. For example, "top rope, left hand" gives Rope "top
        // rope" and By "left hand". A word matching no form still sets Kind to "ropes" and leaves
        // Rope and By unchanged.
        if (word is "ring shakes" or "screen shake" or "extra hit")
        {
            Kind = word;
            return;
        }
        Kind = "ropes";
        if (word.StartsWith("ropes, ", StringComparison.Ordinal))
        {
            // 7 is the length of "ropes, ", so "ropes, corner" gives Rope "corner".
            Rope = word[7..];
            return;
        }
        var comma = word.IndexOf(", ", StringComparison.Ordinal);
        // Requiring text before the comma keeps a leading ", " from setting an empty Rope.
        if (comma > 0)
        {
            Rope = word[..comma];
            By = word[(comma + 2)..];
        }
    }

    /// <summary>
    /// This is the inverse of SplitWhat. ropes + top rope + left hand gives "top rope, left hand",
    /// and ropes + corner gives "ropes, corner". A missing part gives null, which Push reports as a
    /// problem.
    /// </summary>
    private string? ComposeWhat() => Kind switch
    {
        "ropes" when Rope is "top rope" or "middle rope" or "bottom rope" => By is null ? null : $"{Rope}, {By}",
        "ropes" => Rope is null ? null : $"ropes, {Rope}",
        null => null,
        _ => Kind
    };

    partial void OnKindChanged(string value)
    {
        // Only nulls are filled, so a rope or hand already chosen survives a change of kind.
        Rope ??= "top rope";
        By ??= "right hand";
        Notify();
        What = ComposeWhat();
    }

    partial void OnRopeChanged(string? value)
    {
        Notify();
        What = ComposeWhat();
    }

    /// <summary>
    /// By changes none of the derived flags or labels, so no Notify is needed.
    /// </summary>
    partial void OnByChanged(string? value) => What = ComposeWhat();

    private void Notify()
    {
        foreach (var p in new[]
        {
            nameof(IsRopes), nameof(HasBy), nameof(IsTwoMoments),
            nameof(FromLabel), nameof(ToLabel), nameof(TwoMomentsHint)
        })
            OnPropertyChanged(p);
    }

    [ObservableProperty] private string _from = "";
    [ObservableProperty] private string _to = "";
    [ObservableProperty] private string? _what;

    /// <summary>
    /// The last From and To that parsed and were sent to Set.
    /// </summary>
    private string _goodFrom = "";
    private string _goodTo = "";
    private bool _ready;

    public required IReadOnlyList<string> Whats { get; init; }

    public required Action<JsonObject> Set { get; init; }

    public required IRelayCommand Remove { get; init; }

    public void Ready()
    {
        // The snapshot is taken before writes are enabled, so a Revert right after loading returns
        // to the loaded frames.
        Took();
        _ready = true;
    }

    private void Took()
    {
        _goodFrom = From;
        _goodTo = To;
    }

    public override void Revert()
    {
        if (!HasProblem)
            return;
        // Writes stay off while both frames are restored, so no half-restored pair, with the old
        // From and the bad To, is pushed. The restored pair was already written, so nothing is
        // sent again.
        _ready = false;
        From = _goodFrom;
        To = _goodTo;
        Problem = "";
        _ready = true;
    }

    /// <summary>A frame number, or "end" where the second moment is the last.</summary>
    private static System.Text.Json.Nodes.JsonNode? FrameOf(string text)
    {
        // The accepted range is 0 to 2045. For example, " 12 " gives 12, "end" gives the string
        // "end", and "2046" or "-1" gives null.
        if (long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var n) && n is >= 0 and < 2046)
            return JsonValue.Create(n);
        return text.Trim() == "end" ? JsonValue.Create("end") : null;
    }

    private void Push()
    {
        if (!_ready)
            return;
        var from = FrameOf(From);
        var to = FrameOf(To);
        // On any bad part nothing is written and the good frames keep their earlier values.
        if (from is null || to is null || What is null)
        {
            Problem = "From and to: frames (or end).";
            return;
        }
        Problem = "";
        // The frames are recorded as good before Set is called.
        Took();
        Set(new JsonObject { ["from"] = from, ["to"] = to, ["what"] = What });
    }

    partial void OnFromChanged(string value) => Push();

    partial void OnToChanged(string value) => Push();

    partial void OnWhatChanged(string? value) => Push();
}

/// <summary>A sound: which, at what frame, and its values. The value slots
/// show only where the sound has values.</summary>
public sealed partial class SoundRow : FieldRow, IFramePick
{
    /// <summary>The picks this row's frame offers.</summary>
    public Func<string, IReadOnlyList<ChoiceItem>>? Picks { get; init; }

    public IReadOnlyList<ChoiceItem> FrameChoices(string which) => Picks?.Invoke(which)
        ?? Array.Empty<ChoiceItem>();

    public void PickFrame(string which, string value) => Frame = value;

    [ObservableProperty] private string _frame = "";
    [ObservableProperty] private string _sound = null!;
    [ObservableProperty] private bool _firstTimeOnly;

    private string _goodFrame = ""; // The frame the game already had -- what a failed write gives back.
    private bool _ready;

    public required IReadOnlyList<string> Sounds { get; init; }

    public required Action<JsonObject> Set { get; init; }

    public required IRelayCommand Remove { get; init; }

    public IRelayCommand? ToPlayhead { get; init; }

    public IRelayCommand? ListenCommand { get; init; }

    public ObservableCollection<SoundValueSlot> Slots { get; } = [];

    public bool HasSlots => Slots.Count > 0;

    /// <summary>The values, comma-separated; "?" where one is not set.</summary>
    public string ValuesText => string.Join(", ",
        Slots.Select(s => s.Value?.ToString(CultureInfo.InvariantCulture) ?? "?"));

    public void LoadValues(IReadOnlyList<long> values)
    {
        Slots.Clear();
        var specs = SoundValues.For(Sound);
        // Slots use the sound's own specs only when the counts match. Otherwise each value gets a
        // generic spec named "value 1", "value 2" and so on. Every slot gets Push, so editing a
        // value writes the row.
        if (values.Count == specs.Count)
            for (var i = 0; i < specs.Count; i++)
                Slots.Add(new SoundValueSlot(specs[i], values[i], Push));
        else
            foreach (var (v, i) in values.Select((v, i) => (v, i)))
                Slots.Add(new SoundValueSlot(new SoundValueSpec($"value {i + 1}", "", null, 0, uint.MaxValue, 0),
                    v, Push));
        // Rebuilding Slots does not raise HasSlots on its own.
        OnPropertyChanged(nameof(HasSlots));
    }

    public void Ready()
    {
        _goodFrame = Frame;
        _ready = true;
    }

    public override void Revert()
    {
        // A failed write gives back the values, then a frame that is no number.
        foreach (var s in Slots)
            s.Revert();
        // The frame is restored only when it no longer parses. Writes are off during the
        // assignment and then one Push re-sends the row.
        if (!long.TryParse(Frame.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            _ready = false;
            Frame = _goodFrame;
            _ready = true;
            Push();
        }
    }

    private void Push()
    {
        if (!_ready)
            return;
        // A frame must be 0 to 32767 and a sound must be chosen.
        if (!long.TryParse(Frame.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var frame)
            || frame is < 0 or > 32767 || Sound is null)
        {
            Problem = "A frame (0 to 32767) and a sound.";
            return;
        }
        var values = Slots.Select(s => s.Value).ToList();
        // While any slot is empty the row shows no problem and writes nothing; ValuesText shows
        // "?" there. It waits until every value is filled in.
        if (values.Any(v => v is null))
        {
            Problem = "";
            return;
        }
        Problem = "";
        _goodFrame = Frame;
        var node = new JsonObject { ["frame"] = frame, ["sound"] = Sound };
        // One value goes under "value", several go in a "values" array, and none adds neither key.
        // For example, [3, 5] gives "values": [3, 5].
        if (values.Count == 1)
            node["value"] = values[0];
        else if (values.Count > 1)
            node["values"] = new JsonArray(values.Select(v => (JsonNode?)JsonValue.Create(v!.Value)).ToArray());
        // The flag is written only when true; false leaves the key out.
        if (FirstTimeOnly)
            node["first time only"] = true;
        Set(node);
    }

    partial void OnFrameChanged(string value) => Push();

    partial void OnSoundChanged(string value)
    {
        // Before Ready, a sound change keeps the slots that LoadValues built.
        if (!_ready)
            return;
        // Slots are rebuilt from the new sound's defaults with writes off. The counts match, so
        // the sound's own specs are used, and then one Push sends the row.
        _ready = false;
        LoadValues(SoundValues.For(value).Select(s => s.Default).ToList());
        _ready = true;
        Push();
    }

    partial void OnFirstTimeOnlyChanged(bool value) => Push();
}
