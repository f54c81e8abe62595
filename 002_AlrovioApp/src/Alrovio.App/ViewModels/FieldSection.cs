/*
 * View-model types for a sectioned edit form, where each section holds rows and each editable row
 * hands accepted input to its Set callback. Editable rows ignore changes until Ready() is called,
 * so builders can fill in starting values without triggering Set. Typed numbers and frames are
 * parsed first. Bad input sets Problem and keeps the last accepted text, which Revert puts back.
 * The extension helpers let a section and its rows be built in one chained expression.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

internal static class FieldExtensions
{
    /// <summary>
    /// Adds the row and returns the same section, so calls chain, as in section.With(a).With(b).
    /// </summary>
    public static FieldSection With(this FieldSection s, FieldRow row) { s.Rows.Add(row); return s; }
    /// <summary>
    /// Runs the action on the object and returns that object, so it can be configured inside an
    /// expression.
    /// </summary>
    public static T Also<T>(this T self, Action<T> act) { act(self); return self; }
}

public sealed partial class FieldSection : ObservableObject
{
    public required string Title { get; init; }

    public IReadOnlyList<InputChip> HeadChips { get; init; } = [];
    /// <summary>
    /// The Has flags read init-only values, so they never change after construction and need no
    /// change notification.
    /// </summary>
    public bool HasHeadChips => HeadChips.Count > 0;

    public IRelayCommand? Add { get; init; }
    public bool HasAdd => Add is not null;

    public string AddText { get; init; } = "";

    public string Note { get; init; } = "";
    public bool HasNote => Note.Length > 0;

    public bool IsSoundList { get; init; }

    public ObservableCollection<FieldRow> Rows { get; } = new();

    /// <summary>
    /// Unlike the init-only members, these generated properties can change later and raise change
    /// notifications.
    /// </summary>
    [ObservableProperty] private string _right = "";
    [ObservableProperty] private bool _isOpen = true;
    [ObservableProperty] private bool _shown = true;
}

public abstract partial class FieldRow : ObservableObject, IRevertible
{
    /// <summary>
    /// Does nothing by default. Rows that keep a last accepted value override it.
    /// </summary>
    public virtual void Revert() { }
    public required string Label { get; init; }
    public string Hint { get; init; } = "";
    public bool HasHint => Hint.Length > 0;
    [ObservableProperty] private string _problem = "";
    public bool HasProblem => Problem.Length > 0;
    public Action? PlayMove { get; set; }
    public bool CanPlayMove => PlayMove is not null;

    /// <summary>
    /// HasProblem is derived from Problem, so each change to Problem also raises a notification for
    /// HasProblem. Without it, bound views would show a stale flag.
    /// </summary>
    partial void OnProblemChanged(string value) => OnPropertyChanged(nameof(HasProblem));

    [RelayCommand]
    private void PlayMoveNow() => PlayMove?.Invoke();
}

public sealed class InfoRow : FieldRow
{
    public required string Value { get; init; }
}

public sealed class UnusedRow : FieldRow
{
    public required string Value { get; init; }
}

public sealed partial class TextRow : FieldRow
{
    [ObservableProperty] private string _value = "";
    public int MaxLength { get; init; } = 60;
    public required Action<string> Set { get; init; }

    private bool _ready;
    public void Ready() => _ready = true;

    /// <summary>
    /// Before Ready, assigning Value only updates what is shown. After Ready, every change goes to
    /// Set.
    /// </summary>
    partial void OnValueChanged(string value) { if (_ready) Set(value); }
}

public sealed partial class NumberRow : FieldRow
{
    [ObservableProperty] private string _text = "";
    public long Min { get; init; }
    public long Max { get; init; } = long.MaxValue;
    public required Action<long> Set { get; init; }

    private bool _ready;
    private string _good = "";

    /// <summary>
    /// Records the starting text as the last good value, so Revert has something to restore even
    /// before any edit is accepted.
    /// </summary>
    public void Ready() { _good = Text; _ready = true; }

    public bool AllowsNegative => Min < 0;

    public bool ClampTyped { get; init; }

    [RelayCommand] private void Up() => Step(1);
    [RelayCommand] private void Down() => Step(-1);

    /// <summary>
    /// This is the digit count of Max when Max is below long.MaxValue / 10, and 0 otherwise. For
    /// example, Max 255 gives 3, and the default Max gives 0.
    /// </summary>
    public int MaxDigits => Max < long.MaxValue / 10 ? Max.ToString(System.Globalization.CultureInfo.InvariantCulture).Length : 0;

    public override void Revert()
    {
        if (!HasProblem) return;
        // Turns _ready off so that restoring Text does not run validation or call Set again.
        _ready = false;
        Text = _good;
        Problem = "";
        _ready = true;
    }

    /// <summary>
    /// Parses the trimmed text, adds the step and clamps the result to Min..Max. With Text "9" and
    /// Max 9, Up gives 10, which is clamped to 9. Unparseable text is left alone. The new Text then
    /// passes through OnTextChanged like typed input.
    /// </summary>
    private void Step(long by)
    {
        if (long.TryParse(Text.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var now))
            Text = Math.Clamp(now + by, Min, Max).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    partial void OnTextChanged(string value)
    {
        if (!_ready) return;
        if (!long.TryParse(value.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n))
        { Problem = "A whole number."; return; }
        // With ClampTyped on, a value above Max is replaced by Max through a post to the UI
        // thread, not inside this change handler. The posted assignment re-enters OnTextChanged
        // and is then accepted. For example, with Max 99, typing 150 turns the text into "99" and
        // calls Set(99).
        if (ClampTyped && n > Max)
        {
            var top = Max.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Text = top);
            return;
        }
        // A value below Min, or above Max when ClampTyped is off, only sets Problem. Neither _good
        // nor Set is touched.
        if (n < Min || n > Max) { Problem = $"From {Min} to {Max} (what the original record holds)."; return; }
        Problem = "";
        // The raw, untrimmed text is kept, so Revert restores exactly what was shown.
        _good = Text;
        Set(n);
    }
}

public sealed partial class ChoiceRow : FieldRow
{
    public required IReadOnlyList<string> Choices { get; init; }
    [ObservableProperty] private string? _value;
    public required Action<string> Set { get; init; }
    private bool _ready;
    public void Ready() => _ready = true;
    /// <summary>
    /// A null selection is never passed to Set.
    /// </summary>
    partial void OnValueChanged(string? value) { if (_ready && value is not null) Set(value); }
}

public sealed partial class SwitchRow : FieldRow
{
    [ObservableProperty] private bool _value;
    public required Action<bool> Set { get; init; }
    private bool _ready;
    public void Ready() => _ready = true;
    partial void OnValueChanged(bool value) { if (_ready) Set(value); }
}

public sealed partial class FrameRow : FieldRow, IFramePick
{
    public Func<string, IReadOnlyList<ChoiceItem>>? Picks { get; init; }
    public IReadOnlyList<ChoiceItem> FrameChoices(string which) => Picks?.Invoke(which) ?? [];
    [ObservableProperty] private string _note = "";
    public bool HasNote => Note.Length > 0;
    /// <summary>
    /// The argument which is ignored here. Setting Text runs the same validation as typing.
    /// </summary>
    public void PickFrame(string which, string value) => Text = value;

    public Func<string, string>? Describe { get; init; }

    public required Action<System.Text.Json.Nodes.JsonNode> Set { get; init; }

    public required IReadOnlyList<string> Words { get; init; }

    public CommunityToolkit.Mvvm.Input.IRelayCommand? ToPlayhead { get; init; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand? GoTo { get; init; }

    /// <summary>
    /// For example, Words ["start", "end"] gives "or start / end".
    /// </summary>
    public string WordsText => Words.Count > 0 ? "or " + string.Join(" / ", Words) : "";

    [ObservableProperty] private string _text = "";
    private string _goodText = "";

    private bool _ready;

    public void Ready() { Took(); _ready = true; }
    private void Took() => _goodText = Text;
    public override void Revert()
    {
        if (!HasProblem) return;
        _ready = false;
        Text = _goodText;
        Problem = "";
        _ready = true;
    }

    partial void OnNoteChanged(string value) => OnPropertyChanged(nameof(HasNote));

    partial void OnTextChanged(string value)
    {
        if (!_ready) return;
        var t = value.Trim();
        // Note is refreshed from Describe before validation, so it also changes for text that is
        // rejected.
        Note = Describe?.Invoke(t) ?? "";
        // An integer from 0 to 2045 is sent as a number node. Otherwise the exact trimmed text
        // must be one of Words, and it is sent as a string node. For example, "12" sends 12, while
        // "2046" is rejected unless it appears in Words.
        if (long.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) && n is >= 0 and < 2046)
        { Problem = ""; Took(); Set(System.Text.Json.Nodes.JsonValue.Create(n)!); return; }
        if (Words.Contains(t)) { Problem = ""; Took(); Set(System.Text.Json.Nodes.JsonValue.Create(t)!); return; }
        Problem = Words.Count > 0
            ? "A frame (0 to 2045) or " + string.Join(" / ", Words) + "."
            : "A frame (0 to 2045).";
    }
}

public sealed partial class SpanRow : FieldRow, IFramePick
{
    /// <summary>
    /// Of the mode values, only this one makes the row edit a from/to pair.
    /// </summary>
    public const string Range = "from … to";

    public Func<string, IReadOnlyList<ChoiceItem>>? Picks { get; init; }
    public IReadOnlyList<ChoiceItem> FrameChoices(string which) => Picks?.Invoke(which) ?? [];
    public void PickFrame(string which, string value)
    {
        // Switching to range mode runs Push with the current ends before the picked end is stored.
        // So Problem may be set briefly and then cleared by the push that follows.
        if (!IsRange) Mode = Range;
        if (which == "to") To = value; else From = value;
    }

    public required IReadOnlyList<string> Modes { get; init; }
    public required Action<System.Text.Json.Nodes.JsonNode> Set { get; init; }
    [ObservableProperty] private string _mode = "";

    public required IReadOnlyList<string> EndWords { get; init; }

    public bool IsRange => Mode == Range;

    private bool _ready;

    [ObservableProperty] private string _from = "";

    [ObservableProperty] private string _to = "";

    private string _goodFrom = "";
    private string _goodTo = "";

    public void Ready() { Took(); _ready = true; }
    private void Took() { _goodFrom = From; _goodTo = To; }
    /// <summary>
    /// Restores both ends with _ready off, so neither assignment triggers a push.
    /// </summary>
    public override void Revert()
    {
        if (!HasProblem) return;
        _ready = false;
        From = _goodFrom;
        To = _goodTo;
        Problem = "";
        _ready = true;
    }

    /// <summary>
    /// Returns a number node for 0 to 2045, a string node for a value in EndWords, and null for
    /// anything else.
    /// </summary>
    private System.Text.Json.Nodes.JsonNode? FrameOf(string text)
    {
        var t = text.Trim();
        if (long.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n)
            && n is >= 0 and < 2046)
            return System.Text.Json.Nodes.JsonValue.Create(n);
        return EndWords.Contains(t) ? System.Text.Json.Nodes.JsonValue.Create(t) : null;
    }

    /// <summary>
    /// Outside range mode, the mode string itself is sent. In range mode both ends must parse
    /// before an object is sent. For example, From "10" and To "end" (with "end" in EndWords) send
    /// {"from":10,"to":"end"}. If either end fails, only Problem is set.
    /// </summary>
    private void Push()
    {
        if (!_ready) return;
        if (!IsRange)
        { Problem = ""; Took(); Set(System.Text.Json.Nodes.JsonValue.Create(Mode)!); return; }
        var f = FrameOf(From);
        var t = FrameOf(To);
        if (f is null || t is null)
        {
            Problem = "Two frames (0 to 2045"
                      + (EndWords.Count > 0 ? " or " + string.Join(" / ", EndWords) : "") + ").";
            return;
        }
        Problem = ""; Took();
        Set(new System.Text.Json.Nodes.JsonObject { ["from"] = f, ["to"] = t });
    }

    /// <summary>
    /// IsRange is derived from Mode, so it is announced here before the new mode is pushed.
    /// </summary>
    partial void OnModeChanged(string value) { OnPropertyChanged(nameof(IsRange)); Push(); }
    partial void OnFromChanged(string value) => Push();
    partial void OnToChanged(string value) => Push();
}
