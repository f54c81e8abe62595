using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

// Editable text with a live count against a recommended limit, kept to the characters in
// Allowed and cut at MaxLength; going over the recommended length is allowed and flagged.
public sealed partial class NameRow : FieldRow
{
    /// <summary>
    /// Lowercase input is upper-cased before this filter, so only these characters survive Clean.
    /// </summary>
    public const string Allowed = "ABCDEFGHIJKLMNOPQRSTUVWXYZ '.!&-";

    private bool _ready, _cleaning;

    public required Action<string> Set { get; init; }
    public required int Recommended { get; init; }
    public required int MaxLength { get; init; }

    [ObservableProperty] private string _value = "";
    [ObservableProperty] private string _countText = "";
    [ObservableProperty] private bool _overRecommended;

    public void Ready()
    {
        _ready = true;
        Count();
    }

    public static string Clean(string text, int max)
    {
        // Upper-cases first, then drops anything not in Allowed, then cuts at max: "o'neil 2"
        // becomes "O'NEIL " (the digit is dropped, the space kept).
        string kept = new(text.ToUpperInvariant().Where(c => Allowed.Contains(c)).ToArray());
        return kept.Length <= max ? kept : kept[..max];
    }

    private void Count()
    {
        OverRecommended = Value.Length > Recommended;
        CountText = $"{Value.Length} of {Recommended} recommended";
    }

    partial void OnValueChanged(string value)
    {
        if (_cleaning) return;
        string cleaned = Clean(value, MaxLength);
        // Assigning Value re-enters this handler; _cleaning makes that inner call return at once,
        // so the count and Set run once, on the cleaned text.
        if (cleaned != value) { _cleaning = true; Value = cleaned; _cleaning = false; }
        Count();
        // Before Ready, loading a value only cleans and counts; nothing is written back.
        if (_ready) Set(cleaned);
    }
}

// One digit field with up/down commands. MaxDigits is the width of the field's maximum,
// and no value goes past that maximum.
public sealed partial class DigitsBox : ObservableObject
{
    private bool _cleaning;

    public required int Max { get; init; }
    public required Action Changed { get; init; }

    [ObservableProperty] private string _text = "0";

    /// <summary>
    /// Empty or unreadable text reads as 0, and NumberStyles.None also refuses signs and spaces.
    /// </summary>
    public int Value => int.TryParse(Text, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
        ? Math.Min(value, Max) : 0;
    public int MaxDigits => Max.ToString(CultureInfo.InvariantCulture).Length;

    // Any edit keeps the box to digits, without leading zeros, at no more than the maximum.
    partial void OnTextChanged(string value)
    {
        if (_cleaning) return;
        string digits = new(value.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length > 0 && int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int got) && got > Max)
            digits = Max.ToString(CultureInfo.InvariantCulture);
        // Leading zeros go but a lone zero stays: "007" becomes "7", "000" becomes "0".
        if (digits.Length > 1) digits = digits.TrimStart('0') is { Length: > 0 } rest ? rest : "0";
        // The rewrite is posted to the UI thread rather than made inside this handler, and Changed
        // runs after it so it reads the cleaned text. An emptied box never calls Changed.
        if (digits != value)
            Dispatcher.UIThread.Post(() => { _cleaning = true; Text = digits; _cleaning = false; if (digits.Length > 0) Changed(); });
        else if (digits.Length > 0) Changed();
    }

    [RelayCommand]
    private void Up() => Text = Math.Min(Value + 1, Max).ToString(CultureInfo.InvariantCulture);
    [RelayCommand]
    private void Down() => Text = Math.Max(Value - 1, 0).ToString(CultureInfo.InvariantCulture);
}

// Height as two numbers (feet 0-9, inches 0-11) rather than free text. The value handed to
// Set is still text like "6'4\""; this only changes how it's edited.
public sealed class HeightRow : FieldRow
{
    private bool _ready;

    public required Action<string> Set { get; init; }
    public DigitsBox Feet { get; }
    public DigitsBox Inches { get; }

    public HeightRow()
    {
        Feet = new DigitsBox { Max = 9, Changed = Changed };
        Inches = new DigitsBox { Max = 11, Changed = Changed };
    }

    /// <summary>
    /// Values within 0-9 and 0-11 land before _ready is set, so filling the boxes writes nothing
    /// back.
    /// </summary>
    public void Start(int feet, int inches)
    {
        Feet.Text = feet.ToString(CultureInfo.InvariantCulture);
        Inches.Text = inches.ToString(CultureInfo.InvariantCulture);
        _ready = true;
    }

    public static (int Feet, int Inches) Parse(string text)
    {
        var parts = text.Split(['\'', '"', ' '], StringSplitOptions.RemoveEmptyEntries);
        // Missing or unreadable feet fall back to 6, inches to 0; both are clamped, so "6'4\""
        // gives (6, 4) and "5 13" gives (5, 11).
        int parsed, feet = parts.Length > 0 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 6;
        int inches = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        return (Math.Clamp(feet, 0, 9), Math.Clamp(inches, 0, 11));
    }

    private void Changed()
    {
        // Writes text such as 6'4" from both boxes whenever either one changes.
        if (_ready) Set($"{Feet.Value}'{Inches.Value}\"");
    }
}
