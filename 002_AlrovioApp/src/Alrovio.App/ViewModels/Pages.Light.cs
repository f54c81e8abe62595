using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using Alrovio.Core.MoveFormat;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// Recolours the light keys chosen. One key, or every key at once.
/// On one key: a wheel to choose the hue, a bar to choose how bright,
/// and the numbers themselves. With several: a wheel to turn them all
/// by, a bar for their brightness, and the strip laid under them as they
/// move so it is never a surprise what is put down.
/// </summary>
public sealed partial class LightColourEdit : ObservableObject
{
    [ObservableProperty] private double _hue;
    [ObservableProperty] private double _saturation;
    [ObservableProperty] private double _brightness;
    [ObservableProperty] private bool _wheelDragging;
    [ObservableProperty] private bool _barDragging;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOthers))]
    private bool _allKeys;

    [ObservableProperty] private string _r = "", _g = "", _b = "";
    [ObservableProperty] private string _brightnessText = "";
    [ObservableProperty] private string _allKeysText = "";
    [ObservableProperty] private IBrush _strip = Brushes.Black;
    [ObservableProperty] private string _stripEnd = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProblem))] private string _problem = "";

    /// <summary>One key: the others in the arena to pick the colour of.</summary>
    public ObservableCollection<ColourChoice> Others { get; } = [];

    public required ArenaEditorViewModel Page { get; init; }
    public required int Slot { get; init; }

    /// <summary>Null is the whole arena.</summary>
    public int? Key { get; init; }

    private bool _showing;
    internal bool Driving;

    /// <summary>The visible colour, one key or all of them alike.</summary>
    private Vec3 _colour;

    /// <summary>The whole arena at the moment you grabbed a picker: what you are turning and scaling.</summary>
    private IReadOnlyList<Vec3> _base = [];
    private double _baseHue, _baseSat, _baseTop;
    private object _merge = new();

    /// <summary>Typing the brightness sets it, which would write the text back.</summary>
    private bool _typingBrightness;

    public bool HasProblem => Problem.Length > 0;
    public bool HasOthers => !AllKeys && Others.Count > 0;

    /// <summary>
    /// Invariant culture keeps "." as the decimal point, matching the parsing in One and
    /// OnBrightnessTextChanged.
    /// </summary>
    private static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Take the colours already in the arena.</summary>
    public void Show(ArenaLight light, IEnumerable<Vec3> arena)
    {
        if (Driving) return;
        var colours = Key is not { } one
            ? light.Keys.Select(x => x.Colour).ToList()
            : one >= light.Keys.Count ? [] : [light.Keys[one].Colour];
        if (colours.Count == 0) return;

        _showing = true;
        // When every key has the same colour, it is edited as one colour.
        AllKeys = Key is null && colours.Any(c => c != colours[0]);
        if (AllKeys)
        {
            _base = colours;
            (_baseHue, _baseSat, _baseTop) = Middle(colours);
            Hue = _baseHue;
            Saturation = _baseSat;
            Brightness = _baseTop;
            BrightnessText = N(_baseTop);
            AllKeysText = $"ALL {colours.Count} KEYS";
            Strip = LightColour.Swatch(colours);
            StripEnd = N(light.Keys[^1].T);
        }
        else
        {
            ShowColour(colours[0]);
        }

        // One colour per lit shade: the points that sit on top of each other
        // for being lit the same carry none of the arena.
        Others.Clear();
        var now = LightColour.Shown(colours[0]);
        foreach (var c in arena)
            if (LightColour.Shown(c) != now && Others.All(o => LightColour.Shown(o.Colour) != LightColour.Shown(c)) && Others.Count < 12)
                Others.Add(new ColourChoice { Edit = this, Colour = c });
        OnPropertyChanged(nameof(HasOthers));
        Problem = "";
        _showing = false;
    }

    /// <summary>One colour, shown in the pickers and the numbers.</summary>
    private void ShowColour(Vec3 c)
    {
        // Setting the properties below would fire their change handlers and send again. The old
        // flag is put back, not cleared, so a call from Show stays guarded.
        var was = _showing;
        _showing = true;
        _colour = c;
        var (h, s, v) = LightColour.ToHsv(c);
        // A spot that is only black or not lit at all has no colour to
        // speak of: keep the one it was already chosen.
        if (s > 0 && v > 0) Hue = h;
        if (v > 0) Saturation = s;
        Brightness = v;
        R = N(c.X);
        G = N(c.Y);
        B = N(c.Z);
        BrightnessText = N(v);
        _showing = was;
    }

    /// <summary>What the whole arena can be turned by: hue and saturation are round, so they add up; brightness is a plain turn knob, so it scales.</summary>
    private static (double hue, double sat, double bright) Middle(IReadOnlyList<Vec3> colours)
    {
        double x = 0, z = 0, s = 0, bright = 0;
        foreach (var c in colours)
        {
            var (h, sat, v) = LightColour.ToHsv(c);
            x += Math.Cos(2 * Math.PI * h) * sat;
            z += Math.Sin(2 * Math.PI * h) * sat;
            s += sat;
            bright = Math.Max(bright, v);
        }
        // Atan2 gives -π to π, so a negative angle is wrapped to keep the hue in 0 to 1. Because
        // each hue is weighted by its saturation, hues 0.9 and 0.1 at full saturation average to 0
        // (red), not 0.5, and grey keys do not pull the middle.
        var a = Math.Atan2(z, x) / (2 * Math.PI);
        return (a < 0 ? a + 1 : a, s / colours.Count, bright);
    }

    /// <summary>Either picker, or one typed into its text box.</summary>
    private void Moved()
    {
        if (_showing) return;
        // During one drag every change goes out with the same _merge object; a new one is made
        // when a drag starts and for every change made outside a drag.
        if (!WheelDragging && !BarDragging) _merge = new();
        if (AllKeys) { Send(Turned(), _merge); return; }
        var c = LightColour.FromHsv(Hue, Saturation, Brightness);
        var was = _showing;
        _showing = true;
        _colour = c;
        R = N(c.X);
        G = N(c.Y);
        B = N(c.Z);
        _showing = was;
        Send([c], _merge);
    }

    /// <summary>
    /// The arena turned: every colour by the change since the picker was
    /// grabbed, brightness by how the brightness picker has moved since.
    /// </summary>
    private List<Vec3> Turned()
    {
        if (Hue == _baseHue && Saturation == _baseSat && Brightness == _baseTop)
            return [.. _base];
        var turn = Hue - _baseHue;
        var more = Saturation - _baseSat;
        // _baseTop is the brightest key, so the brightest key ends at Brightness and the rest keep
        // their ratio: top 100, Brightness 50, a key at 80 goes to 40. With an all-black arena
        // there is nothing to scale, so every key is set to Brightness itself.
        var scale = _baseTop > 0 ? Brightness / _baseTop : 0;
        var turned = _base.Select(c =>
        {
            var (h, s, v) = LightColour.ToHsv(c);
            return LightColour.FromHsv(h + turn, Math.Clamp(s + more, 0, 1), _baseTop > 0 ? v * scale : Brightness);
        }).ToList();
        Strip = LightColour.Swatch(turned);
        return turned;
    }

    /// <summary>One channel as typed, in the range the key holds.</summary>
    private static bool One(string typed, float had, out float value)
    {
        value = had;
        typed = typed.Trim();
        // Text still equal to the shown number keeps the exact value. "0.###" rounds, so 0.12345
        // would otherwise come back as 0.123.
        if (typed == N(had)) return true;
        return float.TryParse(typed, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value)
            && float.IsFinite(value) && value >= 0 && value <= 255;
    }

    /// <summary>A number typed in.</summary>
    private void Typed()
    {
        if (_showing || AllKeys) return;
        if (!One(R, _colour.X, out var r) || !One(G, _colour.Y, out var g) || !One(B, _colour.Z, out var b))
        { Problem = "The colour: r, g, b, each 0 to 255 (128 is full)."; return; }
        Problem = "";

        var c = new Vec3(r, g, b);
        if (c == _colour) return;
        var was = _showing;
        _showing = true;
        _colour = c;
        var (h, s, v) = LightColour.ToHsv(c);
        if (s > 0 && v > 0) Hue = h;
        if (v > 0) Saturation = s;
        Brightness = v;
        BrightnessText = N(v);
        _showing = was;
        // A value tuple compares equal by value, so every typed edit from this editor carries an
        // equal merge token.
        Send([c], (this, "typed"));
    }

    /// <summary>Brightness as typed.</summary>
    partial void OnBrightnessTextChanged(string value)
    {
        if (_showing) return;
        if (!double.TryParse(value.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v) || v < 0 || v > 255)
        { Problem = "Brightness: 0 to 255 (128 is full)."; return; }
        Problem = "";
        if (v == Brightness) return;
        _typingBrightness = true;
        try { Brightness = v; } finally { _typingBrightness = false; }
    }

    /// <summary>One of the neighbours: use that colour as it stands.</summary>
    public void UseColour(Vec3 c)
    {
        // Several different colours cannot take one neighbour's colour.
        if (AllKeys) return;
        ShowColour(c);
        _merge = new();
        Send([c], _merge);
    }

    partial void OnHueChanged(double value) => Moved();
    partial void OnSaturationChanged(double value) => Moved();
    partial void OnBrightnessChanged(double value)
    {
        if (_showing) return;
        // Text being typed is left as it is and not rewritten as a number. The guard stops
        // OnBrightnessTextChanged from parsing the text written here.
        if (!_typingBrightness) { _showing = true; BrightnessText = N(value); _showing = false; }
        Moved();
    }
    partial void OnWheelDraggingChanged(bool value)
    { if (value) _merge = new(); }

    partial void OnBarDraggingChanged(bool value)
    { if (value) _merge = new(); }
    partial void OnRChanged(string value) => Typed();
    partial void OnGChanged(string value) => Typed();
    partial void OnBChanged(string value) => Typed();

    private void Send(IReadOnlyList<Vec3> colours, object merge)
    {
        // Show returns early while this is set, so the page calling back into Show during the send
        // cannot overwrite the pickers mid-change.
        Driving = true;
        try { Page.LightColoursChanged(this, colours, merge); }
        finally { Driving = false; }
    }
}

/// <summary>A colour on another key, show the swatch in the colours you already have.</summary>
public sealed partial class ColourChoice : ObservableObject
{
    public required LightColourEdit Edit { get; init; }
    public required Vec3 Colour { get; init; }
    public IBrush Brush => new SolidColorBrush(LightColour.Shown(Colour));
    [RelayCommand] private void Use() => Edit.UseColour(Colour);
}
