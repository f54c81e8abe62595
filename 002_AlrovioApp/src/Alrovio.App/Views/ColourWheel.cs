/*
 * Shows a hue and saturation disc and turns left-button presses and drags into Hue and Saturation,
 * both bound two ways. Hue runs 0 to 1 once round, starting at the right and going anticlockwise,
 * and Saturation runs 0 to 1 from the centre out. PointOf and Take convert between those values
 * and points in the control. Render draws a cached disc bitmap and a ring marker at PointOf(Hue,
 * Saturation), and Dragging stays true while the button is held.
 */
using Alrovio.App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Alrovio.App.Views;

/// <summary>
/// A hue and saturation wheel: the hue round it (red to the right, then green, then blue going
/// anticlockwise), the saturation out from grey at the middle. Dragging sets both.
/// </summary>
public sealed class ColourWheel : Control
{
    public static readonly StyledProperty<double> HueProperty =
        AvaloniaProperty.Register<ColourWheel, double>(nameof(Hue), defaultBindingMode: BindingMode.TwoWay);
    public static readonly StyledProperty<double> SaturationProperty =
        AvaloniaProperty.Register<ColourWheel, double>(nameof(Saturation), defaultBindingMode: BindingMode.TwoWay);
    public static readonly StyledProperty<bool> DraggingProperty =
        AvaloniaProperty.Register<ColourWheel, bool>(nameof(Dragging), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Only hue and saturation ask for a redraw; the disc bitmap depends on size alone.
    /// </summary>
    static ColourWheel() => AffectsRender<ColourWheel>(HueProperty, SaturationProperty);

    public double Hue { get => GetValue(HueProperty); set => SetValue(HueProperty, value); }
    public double Saturation { get => GetValue(SaturationProperty); set => SetValue(SaturationProperty, value); }
    public bool Dragging { get => GetValue(DraggingProperty); set => SetValue(DraggingProperty, value); }

    private WriteableBitmap? _disc;

    private Point Centre => new(Bounds.Width / 2, Bounds.Height / 2);
    /// <summary>
    /// Half the shorter side less 6, leaving room for the 6-pixel marker at full saturation; never
    /// below 1, so Take's division stays finite.
    /// </summary>
    private double Radius => Math.Max(1, Math.Min(Bounds.Width, Bounds.Height) / 2 - 6);

    /// <summary>Where a hue and saturation sit on the wheel.</summary>
    public Point PointOf(double hue, double saturation)
    {
        // Screen y grows downward, so subtracting the sine makes hue rise anticlockwise: hue 0.25
        // at saturation 1 sits straight above the centre.
        double a = hue * 2 * Math.PI, r = Math.Clamp(saturation, 0, 1) * Radius;
        return new Point(Centre.X + r * Math.Cos(a), Centre.Y - r * Math.Sin(a));
    }

    private void Take(Point p)
    {
        double dx = p.X - Centre.X, dy = Centre.Y - p.Y;
        // Atan2 gives -π..π, so a runs -0.5..0.5 and negatives wrap up by 1: a point straight
        // below the centre gives -0.25, stored as hue 0.75.
        double a = Math.Atan2(dy, dx) / (2 * Math.PI);
        Hue = a < 0 ? a + 1 : a;
        // Distance over Radius, clamped, so a drag outside the rim keeps full saturation.
        Saturation = Math.Clamp(Math.Sqrt(dx * dx + dy * dy) / Radius, 0, 1);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Dragging = true;
        // Capture keeps moves and the release coming here after the pointer leaves the control.
        e.Pointer.Capture(this);
        Take(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Dragging) Take(e.GetPosition(this));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!Dragging) return;
        e.Pointer.Capture(null);
        Dragging = false;
    }

    public override void Render(DrawingContext ctx)
    {
        int size = (int)Math.Ceiling(2 * Radius);
        if (size < 4) return;
        // The disc is rebuilt only when its pixel size changes, since hue and saturation never
        // enter it.
        if (_disc is null || _disc.PixelSize.Width != size)
        {
            _disc = new WriteableBitmap(new PixelSize(size, size), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            var px = new int[size * size];
            double r = size / 2.0;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Sampled at pixel centres with y flipped as in Take; pixels with d above 1
                    // stay 0, fully transparent.
                    double dx = x + 0.5 - r, dy = r - y - 0.5, d = Math.Sqrt(dx * dx + dy * dy) / r;
                    if (d > 1) continue;
                    double a = Math.Atan2(dy, dx) / (2 * Math.PI);
                    var c = LightColour.Pure(a < 0 ? a + 1 : a, d);
                    // An opaque pixel packed as 0xAARRGGBB, which little-endian memory lays out in
                    // Bgra8888 byte order.
                    px[y * size + x] = unchecked((int)0xFF000000) | c.R << 16 | c.G << 8 | c.B;
                }
            using var fb = _disc.Lock();
            // Copied one row at a time because the locked buffer's RowBytes may be wider than size
            // pixels.
            for (int y = 0; y < size; y++)
                System.Runtime.InteropServices.Marshal.Copy(px, y * size, fb.Address + y * fb.RowBytes, size);
        }
        var box = new Rect(Centre.X - size / 2.0, Centre.Y - size / 2.0, size, size);
        ctx.DrawImage(_disc, new Rect(0, 0, size, size), box);
        ctx.DrawEllipse(null, new Pen(new SolidColorBrush(Color.Parse("#4a4a50")), 1), Centre, Radius, Radius);
        var at = PointOf(Hue, Saturation);
        // A thick black ring under a thin white one, so the marker shows on light and dark colours
        // alike.
        ctx.DrawEllipse(null, new Pen(Brushes.Black, 3), at, 6, 6);
        ctx.DrawEllipse(null, new Pen(Brushes.White, 1.6), at, 6, 6);
    }
}
