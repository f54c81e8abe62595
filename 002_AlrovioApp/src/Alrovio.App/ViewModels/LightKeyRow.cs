using System.Globalization;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One key in the selected light's list, opened for reading and editing.
///
/// Every part is text in the row rather than a slider per value, because there are a dozen
/// of them and a slider each would be a screen of nothing else; type one, click away, and
/// the key takes it. What is blank means what it means in the file (the first key without
/// the point, the distances only on the point, the colour on the other kinds), so the row
/// writes nothing a game would not accept and nothing a tidying pass would not keep.
///
/// A number the row cannot parse is shown back where it was typed with the reason beside
/// it, and the key is left as it was, never clamped into something the dancer did not type.
///
/// Editing is confined to keys that already exist: what is here rewrites a number in place
/// and the lengths never move.
/// </summary>
public sealed partial class LightKeyRow : ObservableObject
{
    public required LightRow Light { get; init; }

    /// <summary>The key's number in its list, which the edit is written back under.</summary>
    public int Index { get; set; }

    public string AtWord { get; private set; } = "";
    public bool HasProblem => Problem.Length > 0;

    public bool HasAt { get; private set; }
    public bool HasRange { get; private set; }

    /// <summary>Whether the colour is being edited in the row rather than showing a swatch.</summary>
    public bool ColourOpen => ColourEdit != null;

    /// <summary>The key as it stands now.</summary>
    public LightKey Value => _key!;

    /// <summary>Puts this key into the page's shared colour editor at the one foot, under this
    /// row, so the page shows at most one at a time rather than one inside every key.</summary>
    [RelayCommand] private void PickColour() => Light.Page.ToggleColour(Light.Slot, Index);

    /// <summary>Shows a colour as a swatch, from the page after a Less or More.</summary>
    public void ShowSwatch(Vec3 colour) => Swatch = new SolidColorBrush(LightColour.Shown(colour));

    /// <summary>A number as it was in the file when there is one, because showing 3.2000001
    /// under an edit nothing has changed is what reads as a silent rewrite.</summary>
    private static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Written as "x, y, z" so that Triple, which splits on commas, can read it back.
    /// </summary>
    private static string Three(Vec3 v) => $"{N(v.X)}, {N(v.Y)}, {N(v.Z)}";

    public void Show(LightKey key, LightKind kind)
    {
        // Holding _ready stops each box assignment below from pushing a half-filled key.
        _ready = false;
        _key = key;
        // Directional and point lights have a position, but only a point light has the two
        // distances.
        HasAt = kind is LightKind.Directional or LightKind.Point;
        AtWord = kind == LightKind.Point ? "at" : "from";
        HasRange = kind == LightKind.Point;
        T = N(key.T);
        At = Three(key.At);
        Colour = Three(key.Colour);
        Full = N(key.Full);
        Zero = N(key.Zero);
        ShowSwatch(key.Colour);
        Problem = "";
        _ready = true;
        // These are plain properties, so the view hears of them only through these notices, sent
        // after the boxes are filled.
        foreach (string n in new[] { nameof(HasAt), nameof(AtWord), nameof(HasRange) }) OnPropertyChanged(n);
    }

    [ObservableProperty] private string _t = "";
    [ObservableProperty] private string _at = "";
    [ObservableProperty] private string _colour = "";
    [ObservableProperty] private string _full = "";
    [ObservableProperty] private string _zero = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProblem))]
    private string _problem = "";

    [ObservableProperty] private IBrush _swatch = Brushes.Black;

    /// <summary>
    /// One number of a text box, read against what it had. The same text the box already
    /// holds is taken back as what it was rather than parsed, so clicking into a box and out
    /// of it has nothing to say; otherwise invariant, because this is the game's file and a
    /// comma as a decimal point has to be the one rule. NaN and Inf are refused, since a key
    /// that carries one is not a key any tool here reads.
    /// </summary>
    private static bool One(string typed, float had, out float value)
    {
        value = had;
        typed = typed.Trim();
        // Text equal to the shown form of the old number keeps the exact stored float. So a key
        // holding 3.2000001, shown as "3.2", is not changed to 3.2f.
        if (typed == N(had)) return true;
        return float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && float.IsFinite(value);
    }

    private static bool Triple(string typed, Vec3 had, out Vec3 value)
    {
        value = had;
        // Exactly three comma-separated parts are needed, so a decimal comma such as "1,5, 2, 3"
        // is refused.
        string[] n = typed.Split(',');
        if (n.Length != 3
            || !One(n[0], had.X, out float x) || !One(n[1], had.Y, out float y) || !One(n[2], had.Z, out float z))
            return false;
        value = new Vec3(x, y, z);
        return true;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ColourOpen))] private LightColourEdit? _colourEdit;
    private LightKey _key;
    private bool _ready;

    /// <summary>
    /// Tries to build the key from what is typed and hands it to the page. Nothing is pushed
    /// while Show is filling the boxes in, and a number that does not read is answered here
    /// by saying what is wrong instead.
    /// </summary>
    private void Push()
    {
        if (!_ready) return;

        // The colour and the time (which must not be negative) are always checked. The position is
        // checked only where the kind shows it, and the distances only for a point light.
        if (!One(T, _key!.T, out float t) || t < 0
            || (HasAt && !Triple(At, _key.At, out _))
            || !Triple(Colour, _key.Colour, out Vec3 colour)
            || (HasRange && (!One(Full, _key.Full, out _) || !One(Zero, _key.Zero, out _))))
        {
            Problem = "Numbers: the time, then x, y, z, the colour as r, g, b (0 to 255, 128 is full)"
                + (HasRange ? ", the distances." : ".");
            return;
        }

        // These results are used only where the kind shows the box; otherwise the key's own values
        // are kept.
        Triple(At, _key.At, out Vec3 at);
        One(Full, _key.Full, out float full);
        One(Zero, _key.Zero, out float zero);

        Problem = "";
        Light.Page.LightKeyTyped(this, new LightKey(t,
            HasAt ? at : _key.At, colour,
            HasRange ? full : _key.Full, HasRange ? zero : _key.Zero));
    }

    partial void OnTChanged(string value) => Push();
    partial void OnAtChanged(string value) => Push();
    partial void OnColourChanged(string value) => Push();
    partial void OnFullChanged(string value) => Push();
    partial void OnZeroChanged(string value) => Push();
}
