using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Nodes;

namespace Alrovio.App.ViewModels;

public partial class MenuScreenPageViewModel : ObservableObject
{
    /***** Colour picker *****/

    public string ColourGameButton => this._colourFor switch { HighlightRow => "Original yellow", "normal" => "Original white", "combo" => "Original light blue", _ => "As it was" };

    // The colour as numbers - the live value that the wheel and the hex box follow.
    private (int R, int G, int B) ColourNow { get; set; }

    private void OpenColour(string what, string title, (int, int, int) start)
    {
        this._colourFor = what;
        // The game's own shading, where there is one - otherwise the colour it started from.
        this._colourGame = what == HighlightRow ? MenuScreenPageViewModel.GameYellow : what == "normal" ? MenuScreenPageViewModel.GameWhite : what == "combo" ? MenuScreenPageViewModel.GameCombo : start;
        this.ColourTitle = title; this.SetColour(start);
        this.OnPropertyChanged(nameof(this.ColourGameBrush));
        this.OnPropertyChanged(nameof(this.ColourGameLabel));
        this.OnPropertyChanged(nameof(this.ColourGameButton));
        this.PickingColour = true;
    }

    private void SetColour((int R, int G, int B) rgb, bool fromHex = false)
    {
        // While this is set, FromWheel returns at once, so writing hue, saturation and value below
        // does not feed back into another SetColour.
        this._colourSetting = true;
        this.ColourNow = rgb;
        var (h, s, v) = MenuScreenPageViewModel.ToHsv(rgb);
        // The marker keeps its angle where the colour has none of its own (white).
        if (s > 0) this.ColourHue = h;
        this.ColourSaturation = s;
        this.ColourValue = v;
        // Text typed into the hex box is left as typed rather than rewritten in its canonical
        // form.
        if (!fromHex) this.ColourHex = MenuScreenPageViewModel.Hex(rgb);
        this._colourSetting = false;
        this.OnPropertyChanged(nameof(this.ColourNewBrush));
    }

    private void FromWheel()
    {
        if (this._colourSetting) return;
        // A value of 0.02 or less is taken as 1, so turning the wheel from black gives a visible
        // colour instead of staying black.
        this.SetColour(MenuScreenPageViewModel.FromHsv(this.ColourHue, this.ColourSaturation, this.ColourValue <= 0.02 ? 1 : this.ColourValue));
    }

    [RelayCommand] private void ColourToGame() => this.SetColour(this._colourGame);

    [RelayCommand]
    private void CancelColour() => this.PickingColour = false;

    [RelayCommand]
    private void UseColour()
    {
        this.PickingColour = false;
        var rgb = this.ColourNow;
        // The game's own shading just wins it back: no override at all, not one that happens to read the same.
        if (this._colourFor is HighlightRow or "normal" or "combo")
        {
            // An unchanged colour records no undo step and no change.
            if (MenuThemePictures.Rgb(this._shared[this._colourFor]) == rgb) return;
            this.Remember();
            this._shared[this._colourFor] = new JsonArray(rgb.R, rgb.G, rgb.B);
            this.Changed();
            return;
        }
        if (this.Tile is not { IsWords: true } piece) return;
        // The "wordshigh" target writes the "highlighted" key; any other target writes "colour".
        this.EditWords(piece, style => style[this._colourFor == "wordshigh" ? "highlighted" : "colour"] = new JsonArray(rgb.R, rgb.G, rgb.B), true);
    }

    /***** Colour maths: the menu's own sRGB colours, as a wheel angle and as #RRGGBB *****/

    /// <summary>The colour as #RRGGBB.</summary>
    public static string Hex((int R, int G, int B) c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>The colour picked out of #RRGGBB, when that is what it is.</summary>
    private static (int R, int G, int B)? ParseHex(string text)
    {
        var s = text.Trim().TrimStart('#');
        // Only six hex digits are accepted, so "#FFF" gives null; "#1E90FF" gives (30, 144, 255).
        return s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, null, out var v) ? (v >> 16 & 255, v >> 8 & 255, v & 255) : null;
    }

    private static (double H, double S, double V) ToHsv((int R, int G, int B) c)
    {
        var (r, g, b) = (c.R / 255.0, c.G / 255.0, c.B / 255.0);
        var max = Math.Max(r, Math.Max(g, b)); var min = Math.Min(r, Math.Min(g, b)); var d = max - min;
        // The remainder can be negative; magenta (255, 0, 255) gives -1/6, then 5/6 once wrapped
        // into 0..1.
        var h = d == 0 ? 0 : max == r ? (((g - b) / d) % 6) : max == g ? (b - r) / d + 2 : (r - g) / d + 4; h /= 6; if (h < 0) h += 1;
        return (h, max == 0 ? 0 : d / max, max);
    }

    private static (int, int, int) FromHsv(double h, double s, double v)
    {
        // The modulo sends a hue of exactly 1 back to the red sector.
        var hi = (int)Math.Floor(h * 6) % 6; var f = h * 6 - Math.Floor(h * 6); var p = v * (1 - s); var q = v * (1 - f * s); var t = v * (1 - (1 - f) * s);
        var (r, g, b) = hi switch { 0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t), 3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q) };
        return ((int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
    }

}
