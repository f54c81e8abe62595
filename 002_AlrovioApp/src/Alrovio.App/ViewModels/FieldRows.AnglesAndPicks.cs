/*
 * Row view models that show a stored value and pass user edits back through a Set or Apply
 * callback supplied at construction. AngleRow, PickRow, SetRow and AreaCell each keep a _ready
 * flag, so values written while the row is being filled or redisplayed are not echoed back as
 * edits. Ready, or Show for AngleRow, has to run once the first value is in place before any edit
 * reaches the callback.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// An angle, typed or scrubbed like every other number
public sealed partial class AngleRow : ObservableObject, IRevertible
{
    public required string Label { get; init; }
    public required string Unit { get; init; }
    public required double Step { get; init; }
    public required Action<AngleRow, double> Set { get; init; }
    public string Tip { get; init; } = "";
    public double Value { get; private set; }
    [ObservableProperty] private string _text = "", _problem = "";     // what's there on screen, not what was stored
    bool _ready;

    public void Show(double value)
    {
        Value = value;
        // When the text already parses to within 0.05 of the stored value, it is left alone. For
        // example, typing "12." parses as 12, so a stored 12.0 does not reset the box while
        // typing.
        if (double.TryParse(Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var shown) && Math.Abs(shown - value) < 0.05 && _ready)
            return;                                                     // already shown — don't fight a caret mid-typing
        // Clearing _ready keeps the Text assignment below from reaching OnTextChanged and calling
        // Set with the value it just received.
        _ready = false;
        Text = value.ToString("0.0", CultureInfo.InvariantCulture);
        Problem = "";
        _ready = true;
    }

    public void ScrubTo(double from, double pixels)
    {
        // The result is rounded to one decimal. For example, from 10 with 3 pixels at Step 0.5
        // gives 11.5, and no Set happens if that equals the current value.
        var value = Math.Round((from + pixels * Step) * 10) / 10;
        if (Math.Abs(value - Value) < 1e-9)
            return;
        Set(this, value);
    }

    /// <summary>
    /// Only text that failed to parse is replaced by the last stored value; valid text stays as
    /// typed.
    /// </summary>
    public void Revert() { if (Problem.Length != 0) Show(Value); }

    partial void OnTextChanged(string value)
    {
        if (!_ready)
            return;
        // NaN and infinity pass TryParse, so they are turned down separately.
        if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || double.IsNaN(number) || double.IsInfinity(number))
        {
            Problem = "A number.";
            return;
        }
        Problem = "";
        Set(this, number);
    }
}

/// One line of a pose drawing
public readonly record struct PoseLine(double X1, double Y1, double X2, double Y2);

/// The choices the pick is asking between
public sealed record ChoiceItem(string Value, string Text, bool IsHeader = false, IReadOnlyList<PoseLine> Pose = null)
{
    public bool HasPose => Pose is { Count: > 0 };
    public bool IsItem => !IsHeader;
    public override string ToString() => Text;
}

/// A row that picks one of a fixed list; a header can't be picked
public sealed partial class PickRow : FieldRow
{
    public required IReadOnlyList<ChoiceItem> Items { get; init; }
    public required Action<string> Set { get; init; }
    [ObservableProperty] private ChoiceItem _selected;
    ChoiceItem _last;
    bool _ready;

    /// <summary>
    /// The selection at this point becomes the fallback when a header is chosen later.
    /// </summary>
    public void Ready() { _last = Selected; _ready = true; }

    partial void OnSelectedChanged(ChoiceItem value)
    {
        if (!_ready || value is null)
            return;
        if (value.IsHeader)
        {
            // The restore is posted, so it runs after this change handler returns instead of
            // inside it.
            Dispatcher.UIThread.Post(() => Selected = _last);
            return;
        }
        _last = value;
        Set(value.Value);
    }
}

/// A row of presets, one of them custom, which shows its own rows instead of applying
public sealed partial class SetRow : FieldRow
{
    public required IReadOnlyList<ChoiceItem> Items { get; init; }
    public required Action<string> Apply { get; init; }
    [ObservableProperty] private ChoiceItem _selected;
    [ObservableProperty] private bool _isCustom;
    public ObservableCollection<FieldRow> CustomRows { get; } = [];

    public const string Custom = "custom";
    private bool _ready;

    public void Ready() => _ready = true;

    partial void OnSelectedChanged(ChoiceItem value)
    {
        if (value is null)
            return;
        // IsCustom follows the selection even before Ready, so a preset that starts on custom
        // shows its rows, while Apply runs only once ready and never for custom.
        IsCustom = value.Value == Custom;
        if (_ready && !IsCustom)
            Apply(value.Value);
    }
}

public sealed partial class AreasRow : FieldRow
{
    public ObservableCollection<AreaCell> Cells { get; } = [];
}

/// One cell of an areas row, picked from a menu
public sealed partial class AreaCell : ObservableObject
{
    public required string Name { get; init; }
    public required Action<long> Set { get; init; }
    public IReadOnlyList<string> Choices => Steps;

    /// <summary>
    /// The menu offers "0" through "7".
    /// </summary>
    public static readonly IReadOnlyList<string> Steps = Enumerable.Range(0, 8).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
    [ObservableProperty] private string _value;
    bool _ready;

    public void Ready() => _ready = true;

    partial void OnValueChanged(string value)
    {
        if (_ready && long.TryParse(value, out var number))
            Set(number);
    }
}
