/*
 * Holds one camera key as the raw text of five boxes and turns it into a JSON node only when every
 * box parses. Each change to a box runs Push, which either hands a fresh object to Set and records
 * the text as the last good values, or sets Problem and writes nothing. Revert puts back the last
 * good text. Edits count only after Ready has been called, so filling the boxes first writes
 * nothing back.
 */
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// A camera key's values, held as the text the boxes show — which may not parse —
/// and written back as a node only when they do.
/// </summary>
public sealed partial class CameraKeyRow : FieldRow
{
    /// <summary>
    /// The generated NumbersOpen setter also raises a change for NumbersWord, so the arrow in the
    /// label follows the toggle.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NumbersWord))]
    private bool _numbersOpen = true;

    [ObservableProperty] private string _frame = "";
    [ObservableProperty] private string _eye = "";
    [ObservableProperty] private string _looksAt = "";
    [ObservableProperty] private string _roll = "";
    [ObservableProperty] private string _fieldOfView = "";

    /// <summary>
    /// Stays false until Ready, and is cleared during Revert; while false, Push does nothing.
    /// </summary>
    private bool _ready;
    public required Action<JsonObject> Set { get; init; }

    public string About { get; init; } = "";
    public required IRelayCommand Remove { get; init; }

    /// <summary>True when this key is where the playhead is.</summary>
    public bool AtPlayhead { get; init; }
    /// <summary>Moves the playhead to this key.</summary>
    public Action? GoTo { get; init; }
    public Action<bool>? Opened { get; init; }
    public string NumbersWord => NumbersOpen ? "Numbers ▾" : "Numbers ▸";

    [RelayCommand] private void ToggleNumbers()
    {
        NumbersOpen = !NumbersOpen;
        // Tells the owner the new open state after the flip.
        Opened?.Invoke(NumbersOpen);
    }

    [RelayCommand] private void Go() => GoTo?.Invoke();

    public override void Revert()
    {
        // Without a problem the shown text is already the last good text, so there is nothing to
        // restore.
        if (!HasProblem) return;
        _ready = false; // the writes back change the fields; they are not a line taken
        Frame = _goodFrame; Eye = _goodEye; LooksAt = _goodLooksAt;
        Roll = _goodRoll; FieldOfView = _goodFieldOfView; Problem = "";
        _ready = true;
    }
    private string _goodFrame = "", _goodEye = "", _goodLooksAt = "";
    private string _goodRoll = "", _goodFieldOfView = "";

    private static double[]? Three(string s)
    {
        // "1, 2, 3" gives {1, 2, 3}; "1,,2" drops the empty entry, leaves two parts and returns
        // null.
        var parts = s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 3) return null;
        var v = new double[3];
        for (int i = 0; i < 3; i++)
            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out v[i])) return null;
        return v;
    }

    private void Push()
    {
        if (!_ready) return;
        // Frame must be a whole number of zero or more: "12" and "12.0" pass, but "12.5" and "-1"
        // fail, as does any unparsable coordinate, roll or field of view.
        if (!double.TryParse(Frame.Trim(), System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out var frame)
            || frame < 0 || frame != Math.Floor(frame)
            || Three(Eye) is not { } eye || Three(LooksAt) is not { } at
            || !double.TryParse(Roll.Trim(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var roll)
            || !double.TryParse(FieldOfView.Trim(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var fov))
        {
            Problem = "Frame, then x, y, z for the eye and what it looks at, roll and field of view (degrees).";
            return;
        }
        Problem = "";
        // The text is saved as good before Set is called, so a later Revert returns to what was
        // last written.
        Took();
        Set(new JsonObject
        {
            ["frame"] = (long)frame,
            ["eye"] = new JsonArray(eye.Select(v => (JsonNode)JsonValue.Create(v)).ToArray()),
            ["looks at"] = new JsonArray(at.Select(v => (JsonNode)JsonValue.Create(v)).ToArray()),
            ["roll"] = roll, ["field of view"] = fov,
        });
    }

    private void Took() { _goodFrame = Frame; _goodEye = Eye; _goodLooksAt = LooksAt;
                          _goodRoll = Roll; _goodFieldOfView = FieldOfView; }
    /// <summary>
    /// Takes the current text as the good values, then starts letting changes push.
    /// </summary>
    public void Ready() { Took(); _ready = true; }

    /// <summary>
    /// A change to any one box rebuilds and writes the whole key.
    /// </summary>
    partial void OnFrameChanged(string value) => Push();
    partial void OnEyeChanged(string value) => Push();
    partial void OnLooksAtChanged(string value) => Push();
    partial void OnRollChanged(string value) => Push();
    partial void OnFieldOfViewChanged(string value) => Push();
}
