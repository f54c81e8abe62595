using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One frame the camera passes through, as the screen must work with it: a line that
/// says what happens there, and the numbers behind it, which you can change by hand.
/// Fields keep what you typed - "0.00100" stays exactly that while you are typing it.
/// </summary>
public sealed partial class FlyInKeyRow : ObservableObject
{
    public required FlyInEditorViewModel Page { get; init; }

    /// <summary>Where this frame is in the path.</summary>
    public int Index { get; set; }

    [ObservableProperty] private string _label = "";
    [ObservableProperty] private string _about = "";

    [ObservableProperty] private bool _isCurrent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NumbersWord))] private bool _numbersOpen;

    public string NumbersWord => NumbersOpen ? "Numbers ▾" : "Numbers ▸";

    [ObservableProperty] private string _frame = "";
    [ObservableProperty] private string _eye = "";
    [ObservableProperty] private string _target = "";
    [ObservableProperty] private string _roll = "";
    [ObservableProperty] private string _zoom = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProblem))]
    private string _problem = "";
    public bool HasProblem => Problem.Length > 0;

    /// <summary>The key these numbers were shown from, kept while they are edited.</summary>
    private CameraKey _key;

    /// <summary>Still putting the row together. Nothing it hears can mean anything yet.</summary>
    private bool _ready;

    private static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Three(Vec3 v) => $"{N(v.X)}, {N(v.Y)}, {N(v.Z)}";

    /// <summary>Put a key's numbers in, and say what it is.</summary>
    public void Show(CameraKey key)
    {
        // Show sets five watched fields in turn; while _ready is false their change handlers skip
        // Push, so no half-filled row is checked or handed to the page.
        _ready = false;
        _key = key;
        Label = $"Frame {key.Frame}";
        About = FlyInPath.About(key);
        Frame = key.Frame.ToString(CultureInfo.InvariantCulture);
        Eye = Three(key.Eye);
        Target = Three(key.LooksAt);
        Roll = N(key.Roll);
        Zoom = N(key.FieldOfView);
        Problem = "";
        _ready = true;
    }

    /// <summary>It was taken from the camera - the numbers are new, the changes you typed are not.</summary>
    public void Took(CameraKey key)
    {
        // The fields are left alone so text still being typed survives; later edits are compared
        // against this new key.
        _key = key;
        Label = $"Frame {key.Frame}";
        About = FlyInPath.About(key);
    }

    /// <summary>
    /// A number as typed, returned whether it was such.
    /// Text exactly as it was shown keeps the number it was shown from.
    /// </summary>
    private static bool One(string typed, float had, out float value)
    {
        value = had;
        typed = typed.Trim();
        // Shown text is rounded to three decimals, so 0.0012 reads "0.001". Matching that text
        // returns the stored 0.0012 instead of re-parsing, so an untouched field never rounds the
        // key.
        if (typed == N(had)) return true;
        // TryParse accepts "NaN" and "Infinity"; the finite check turns those away.
        if (!float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !float.IsFinite(value)) return false;
        return true;
    }

    private static bool Triple(string typed, Vec3 had, out Vec3 value)
    {
        value = had;
        // Numbers are shown with a '.' decimal point, so commas only separate. Anything but
        // exactly three parts fails and leaves the old vector.
        var numbers = typed.Split(',');
        if (numbers.Length != 3
            || !One(numbers[0], had.X, out var x)
            || !One(numbers[1], had.Y, out var y)
            || !One(numbers[2], had.Z, out var z)) return false;
        value = new Vec3(x, y, z);
        return true;
    }

    /// <summary>What is on the screen, as the file means it - or why it cannot yet.</summary>
    private void Push()
    {
        if (!_ready) return;
        // Any field that fails keeps the key from reaching the page, and the message stays until a
        // later edit parses.
        if (!int.TryParse(Frame.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var frame) || frame < 0
            || !Triple(Eye, _key.Eye, out var eye)
            || !Triple(Target, _key.LooksAt, out var target)
            || !One(Roll, _key.Roll, out var roll)
            || !One(Zoom, _key.FieldOfView, out var zoom))
            Problem = "A frame (0 or more), then x, y, z for the eye and for what it looks at, the roll and the zoom (degrees).";
        else
            Problem = Page.KeyTyped(this, new CameraKey(frame, eye, target, roll, zoom)) ?? "";
    }

    [RelayCommand] private void Go() => Page.GoToKey(Index);
    [RelayCommand] private void ToggleNumbers() { NumbersOpen = !NumbersOpen; Page.NumbersToggled(this); }
    [RelayCommand] private void Remove() => Page.RemoveKey(Index);

    partial void OnFrameChanged(string value) => Push();
    partial void OnEyeChanged(string value) => Push();
    partial void OnTargetChanged(string value) => Push();
    partial void OnRollChanged(string value) => Push();
    partial void OnZoomChanged(string value) => Push();
}
