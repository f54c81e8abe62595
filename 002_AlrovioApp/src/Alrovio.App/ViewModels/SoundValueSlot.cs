using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

/// <summary>One offered value: what the game does with it, in plain words.</summary>
public sealed record ValueChoice(long Value, string Text)
{
    /// <summary>
    /// The drop-down shows a choice through ToString, so this keeps it to the plain words rather
    /// than the record's own printout.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>The values a sound line may carry.</summary>
/// <remarks>
/// With no choices, the value is a free number from <see cref="Min"/> to <see cref="Max"/>.
/// </remarks>
public sealed record SoundValueSpec(string Label, string Hint, IReadOnlyList<ValueChoice>? Choices,
    long Min, long Max, long Default)
{
    /// <summary>Whether a "custom…" choice lets another number be typed in.</summary>
    public bool AllowCustom { get; init; }
}

public static class SoundValues
{
    /// <summary>The choices of a variation setting whose sound has that many recordings.</summary>
    private static IReadOnlyList<ValueChoice> Groups(int count, Func<int, string>? text = null) =>
        Enumerable.Range(1, count)
            .Select(n => new ValueChoice(n, text?.Invoke(n) ?? $"group {n} of {count}")).ToList();

    /// <summary>The shouts a shout value can name: the recording, its takes, and where the game uses it.</summary>
    public static readonly IReadOnlyDictionary<long, string> Shouts = new Dictionary<long, string>
    {
        [0x4000] = "N6302, 9 takes, in 1 game clip: crouched taunt (CAPONE, CRUZ, FUNKMASTER FLEX, HOUSE, …)",
        [0x4001] = "N6216, 12 takes, in 1 game clip: stick taunt (ARII)",
        [0x4002] = "N6253, 10 takes, in 1 game clip: stick taunt (GHOSTFACE KILLAH, LUDACRIS, SNOWMAN)",
        [0x4003] = "N6301, 6 takes, no game clip uses it",
        [0x4004] = "N6214, 12 takes, no game clip uses it",
        [0x4005] = "N6303, 9 takes, no game clip uses it",
        [0x4006] = "N6305, 8 takes, no game clip uses it",
        [0x4007] = "N6306, 12 takes, no game clip uses it",
        [0x4008] = "N6307, 7 takes, in 1 game clip: crouched taunt (CHUKKLEZ, JOE BUDDEN, KEITH MURRAY)",
        [0x4009] = "N6501, 10 takes, no game clip uses it",
        [0x400A] = "N6602, 12 takes, no game clip uses it",
        [0x400C] = "N6202, 2 takes, BRIGGS's Blazin' shout",
        [0x400D] = "N6208, 4 takes, no game clip uses it",
        [0x400E] = "N6227, 2 takes, no game clip uses it",
        [0x400F] = "N6231, 1 take, no game clip uses it",
        [0x4010] = "N6242, 2 takes, no game clip uses it",
        [0x4011] = "N62D0, 1 take, D-MOB's Blazin' shout",
        [0x4012] = "N62D8, 1 take, NORE's Blazin' shout",
        [0x4013] = "N62E0, 1 take, LUDACRIS's Blazin' shout",
        [0x4014] = "N62E2, 1 take, DMX's Blazin' shout",
        [0x4015] = "N62E4, 1 take, KEITH MURRAY's Blazin' shout",
        [0x4016] = "N62E6, 1 take, WC's Blazin' shout",
        [0x4017] = "N62E8, 1 take, CAPONE's Blazin' shout",
        [0x4018] = "N62F0, 1 take, GHOSTFACE KILLAH's Blazin' shout",
        [0x4019] = "N62F4, 1 take, FUNKMASTER FLEX's Blazin' shout",
        [0x401A] = "N62F6, 1 take, JOE BUDDEN's Blazin' shout",
        [0x401B] = "N62D2, 1 take, METHOD MAN's Blazin' shout",
        [0x401C] = "N62D4, 1 take, REDMAN's Blazin' shout",
        [0x401D] = "N62F2, 1 take, SCARFACE's Blazin' shout",
        [0x401E] = "N6222, 1 take, CHUKKLEZ's Blazin' shout",
        [0x401F] = "N6236, 1 take, SKETCH's Blazin' shout",
        [0x4020] = "N6257, 2 takes, no game clip uses it",
        [0x4021] = "N6205, 7 takes, in 9 game clips: Blazin' taunt, crouched taunt, stick taunt (CRUZ, DAN G, DEEBO, MANNY, …)",
        [0x4022] = "N6218, 2 takes, in 1 game clip: stick taunt (CARLA, DEJA, OPAL, PENNY, …)",
        [0x4023] = "N07K3, 1 take, no game clip uses it",
    };

    /// <summary>
    /// 400 comes first and is the default. AllowCustom lets any other number from 1 to 1000 be
    /// typed in.
    /// </summary>
    private static readonly SoundValueSpec Loudness = new(
        "loudness", "How loud the step is (1 to 1000); the original steps, most used first.",
        new[] { 400L, 200, 250, 300, 335, 350, 500, 670, 600, 800 }
            .Select(v => new ValueChoice(v, v == 400 ? $"400 (the original most used)" : $"{v}")).ToList(),
        1, 1000, 400) { AllowCustom = true };

    /// <summary>What each sound's numbers mean.</summary>
    private static readonly IReadOnlyDictionary<string, SoundValueSpec[]> Table =
        new Dictionary<string, SoundValueSpec[]>
        {
            ["Hit"] = new[] { Takes(2) },
            ["Body hit"] = new[] { Takes(3) },
            ["Grab"] = new[] { Takes(4) },
            ["Impact on the floor"] = new[] { Takes(3) },
            ["Footstep"] = new[] { Loudness },
            ["Footstep, running"] = new[] { Loudness },
            ["Swing"] = new[] { Takes(4, n => n switch { 1 => "1, the shortest whooshes", 4 => "4, the longest whooshes", _ => $"{n}" }) },
            ["Grunt"] = new[] { Takes(6, n => n == 5 ? "group 5 of 6 (an empty slot: silent in the game)" : $"group {n} of 6") },
            ["Hurt cry"] = new[] { Takes(6, n => n == 5 ? "group 5 of 6 (an empty slot: silent in the game)" : $"group {n} of 6") },
            ["Slap"] = new[] { Takes(7) },
            ["Clap"] = new[] { Takes(2, n => n == 1 ? "group 1 of 2 (empty slots: silent in the game)" : "group 2 of 2") },
            ["Struggle"] = new[] { Takes(2) },
            ["Body on the mat"] = new[] { Takes(2) },
            ["Special (chest, women)"] = new[] { Takes(2) },
            ["Crowd: knockdown cheer"] = new[] { Takes(3) },
            ["Controller vibration"] = new[]
            {
                new SoundValueSpec("strength", "How hard the controller shakes.",
                    Enumerable.Range(0, 4).Select(n => new ValueChoice(n, n == 3 ? "3, the strongest" : $"{n}")).ToList(),
                    0, 3, 2),
            },
            ["Music event"] = new SoundValueSpec[]
            {
                new("Flex event", "Which of Funkmaster Flex's commentary events; the original clips use 8 (92 times), 21 (4) and 4 (once).",
                    null, 0, 0xFFFF, 8),
            },
            ["FLEX shout"] = new SoundValueSpec[]
            {
                new("shout", "Which of Funkmaster Flex's shouts: the recording, how many takes it has, and where the game uses it.",
                    Shouts.Select(kv => new ValueChoice(kv.Key, $"{kv.Key} · {kv.Value}")).ToList(),
                    0, 0xFFFF, 0x4021),
                new("take", "Which take of the shout plays.", new[] { new ValueChoice(0, "0, fits the wrestler's voice"), new ValueChoice(1, "1, the same for everyone") }, 0, 1, 0),
            },
        };

    /// <summary>
    /// Takes(3) offers "group 1 of 3" to "group 3 of 3", with a range of 1 to 3 and a default of 1.
    /// The optional text replaces each choice's words.
    /// </summary>
    private static SoundValueSpec Takes(int count, Func<int, string>? text = null) =>
        new("takes", "Which group of this sound's recordings; the game picks one take in it at random each time.", Groups(count, text), 1, count, 1);

    /// <summary>What the editor should offer for this sound's line; nothing when unknown.</summary>
    public static IReadOnlyList<SoundValueSpec> For(string? sound) =>
        sound != null && Table.TryGetValue(sound, out var spec) ? spec : Array.Empty<SoundValueSpec>();
}

/// <summary>One editable value of a sound's line.</summary>
public sealed partial class SoundValueSlot : ObservableObject, IRevertible
{
    public SoundValueSpec Spec { get; }

    /// <summary>The sentinel value of the "custom…" choice.</summary>
    public const long CustomValue = long.MinValue;

    public string Label => Spec.Label;
    public string Hint => Spec.Hint;

    /// <summary>The values to offer in the drop-down.</summary>
    public ObservableCollection<ValueChoice> Choices { get; } = new();

    /// <summary>Whether the control is a drop-down rather than a box.</summary>
    public bool IsChoice => Spec.Choices != null && !Custom;
    /// <summary>
    /// This is always the opposite of IsChoice. Both are computed, so OnCustomChanged raises their
    /// change notices.
    /// </summary>
    public bool IsNumber => Spec.Choices == null || Custom;

    private readonly Action _changed;
    /// <summary>
    /// This is false while the constructor and Revert set Selected and Text, so those setters
    /// neither copy text, check it nor run _changed.
    /// </summary>
    private bool _ready;

    /// <summary>Offers the spec's choices, adding the file's value when it is not among them.</summary>
    /// <param name="spec">What the game does with each value of this sound.</param>
    /// <param name="value">The sound's value as the file has it.</param>
    /// <param name="changed">Runs when the value changed.</param>
    public SoundValueSlot(SoundValueSpec spec, long value, Action changed)
    {
        Spec = spec;
        _changed = changed;
        
        if (spec.Choices != null)
        {
            foreach (var c in spec.Choices) Choices.Add(c);
            var current = Choices.FirstOrDefault(c => c.Value == value);
            // A file value that no choice matches is added, so it shows and is kept. For 1200
            // against 1 to 1000, the label ends "treats it as 1000", from Math.Clamp.
            if (current == null) { current = new ValueChoice(value, value < spec.Min || value > spec.Max
                ? $"{value} (as the file has it; outside {spec.Min} to {spec.Max}, the game treats it as {Math.Clamp(value, spec.Min, spec.Max)})"
                : $"{value} (as the file has it)"); Choices.Add(current); }
            // The "custom…" entry comes last, after any added file value.
            if (spec.AllowCustom) Choices.Add(new ValueChoice(CustomValue, "custom…"));
            // Because _ready is still false, this selection leaves Text alone and does not run
            // _changed.
            Selected = current;
        }
        // Text is set for every spec, so switching to "custom…" starts from the file's number.
        // _goodText gives Revert a readable value from the start.
        Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture); _goodText = Text;
        _ready = true;
    }

    /// <summary>The value chosen or typed; null when the box does not read as a number in range.</summary>
    public long? Value
    {
        get
        {
            // In drop-down mode the box's text is ignored. An out-of-range file value that is
            // shown as a choice is returned as it is.
            if (IsChoice) return Selected?.Value;
            // Text that does not parse, that overflows a long, or that falls outside Min to Max
            // gives null.
            return long.TryParse(Text.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) && n >= Spec.Min && n <= Spec.Max
                ? n : null;
        }
    }

    [ObservableProperty] private bool _custom;

    partial void OnCustomChanged(bool value) { OnPropertyChanged(nameof(IsChoice)); OnPropertyChanged(nameof(IsNumber)); }

    [ObservableProperty] private ValueChoice? _selected;
    partial void OnSelectedChanged(ValueChoice? value)
    {
        // Picking "custom…" only switches to the box. It returns before Text or _changed, so the
        // sentinel never becomes the value.
        if (value?.Value == CustomValue) { Custom = true; return; }
        // In drop-down mode IsNumber is false, so this Text change returns early in OnTextChanged
        // without setting Problem.
        if (value is not null && _ready) Text = value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (_ready) _changed();
    }

    [ObservableProperty] private string _text = "";
    partial void OnTextChanged(string value)
    {
        if (!_ready || !IsNumber) return; // load in the constructor comes first
        Problem = Value is null ? $"A whole number from {Spec.Min} to {Spec.Max}." : "";
        // Only readable text becomes the revert point.
        if (Value is not null) _goodText = Text;
        // This runs even on unreadable text, so the owner sees Value turn null.
        _changed();
    }

    /// <summary>What is wrong with the box's text; empty when it reads.</summary>
    [ObservableProperty] private string _problem = "";
    public bool HasProblem => Problem.Length > 0;
    partial void OnProblemChanged(string value) => OnPropertyChanged(nameof(HasProblem));

    /// <summary>The last text the box read as a number.</summary>
    private string _goodText = "";

    /// <summary>Puts a box back to its last readable number.</summary>
    public void Revert()
    {
        // Only a box showing a problem has anything to put back.
        if (!HasProblem) return;
        // _ready is cleared so setting Text does not check it again or run _changed. _changed then
        // runs once below.
        _ready = false;
        Text = _goodText;
        Problem = "";
        _ready = true;
        _changed();
    }
}
