/*
 * A horizontal bar edits a point light's two reach distances, Full and Zero, with two handles over
 * a fade from the light's colour to black. It also marks the ring band from LightWords. Pressed,
 * or Take, picks the handle and freezes the scale, Drag moves that handle through the row's page,
 * and Render resets the scale whenever no drag is running.
 */
using Alrovio.App.Services;
using Avalonia;
using Avalonia.Media;
using System;
using System.Linq;

namespace Alrovio.App.Views;

/// <summary>The edit control: how far the light reaches, not how much of it there is.</summary>
public sealed class ReachBar : LightPicture
{
    /// <summary>
    /// True when the drag moves the Zero handle, false when it moves the Full handle.
    /// </summary>
    private bool _zero;
    /// <summary>
    /// Distance shown at the right end of the bar; it stays fixed during a drag so the scale does
    /// not shift as Zero changes.
    /// </summary>
    private double _top = 120;

    /// <summary>
    /// At least 120, or 15 percent past Zero: a Zero of 200 gives 230.
    /// </summary>
    private static double TopFor(LightKey k) => Math.Max(k.Zero * 1.15, 120);
    private double X(double d) => 10 + d * (Bounds.Width - 20) / _top;
    /// <summary>
    /// Inverse of X; the Max avoids dividing by zero on a strip 20 pixels wide or narrower.
    /// </summary>
    private double D(double x) => (x - 10) * _top / Math.Max(1, Bounds.Width - 20);

    protected override void Pressed(Point p)
    {
        var k = Key;
        _top = TopFor(k);
        // The press picks whichever handle is nearer; a tie goes to the Full handle.
        _zero = Math.Abs(p.X - X(k.Zero)) < Math.Abs(p.X - X(k.Full));
    }

    public override void Drag(Point p)
    {
        var row = Row; var l = row?.Light;
        if (l == null || l.Kind != LightKind.Point) return;
        var key = Key;
        var d = Math.Clamp(D(p.X), 0, _top);
        // Each handle stays on its own side of the other: Zero never drops below Full, and Full
        // never passes Zero.
        if (_zero) row!.Page.ReachTo(row, key.Full, Math.Max(key.Full, d));
        else row!.Page.ReachTo(row, Math.Min(d, key.Zero), key.Zero);
    }

    public void Take(bool zero) { _top = TopFor(Key); _zero = zero; }

    public sealed override void Render(DrawingContext ctx)
    {
        if (Bounds.Width < 40 || Bounds.Height < 20) return;
        var l = Row?.Light;
        if (l == null || l.Kind != LightKind.Point) return;
        var key = Key;
        if (!Dragging) _top = TopFor(key);
        var w = Bounds.Width;
        var full = X(key.Full);
        // Zero is drawn at least 0.01 past Full so the gradient's start and end points differ.
        var zero = X(Math.Max(key.Zero, key.Full + 0.01));
        var shown = LightColour.Shown(key.Colour);
        // The fade runs from the light's shown colour at the Full handle to black at the Zero
        // handle, in absolute pixels.
        var gradient = new LinearGradientBrush { StartPoint = new RelativePoint(full, 0, RelativeUnit.Absolute), EndPoint = new RelativePoint(zero, 0, RelativeUnit.Absolute) };
        gradient.GradientStops.Add(new GradientStop(shown, 0));
        gradient.GradientStops.Add(new GradientStop(Colors.Black, 1));
        var fade = gradient;
        ctx.DrawRectangle(fade, new Pen(new SolidColorBrush(Color.Parse("#4a4a50"))), new Rect(10, 22, w - 20, 14), 4, 4);

        // The ring sits somewhere on that ramply line: where near is and where far begins is the whole of the light.
        var (ring, beyond) = LightWords.RingDistances(key.At);
        // The ring band is at least 3 pixels wide so it stays visible when both ring distances
        // fall together.
        var band = new Rect(X(ring), 18, Math.Max(3, X(beyond) - X(ring)), 22);
        ctx.DrawRectangle(null, new Pen(Brushes.White, 1.6), band, 3, 3);
        var label = LightPicture.Text("the ring", 10.5, Brushes.White);
        ctx.DrawText(label, new Point(LightPicture.Fit(band.Center.X - label.Width / 2, 0, w - label.Width), 2));

        var handleFill = new SolidColorBrush(Color.Parse("#f4f4f5"));
        var handlePen = new Pen(new SolidColorBrush(Color.Parse("#222222")));
        ctx.DrawEllipse(handleFill, handlePen, new Point(full, 29), 7, 7);
        ctx.DrawEllipse(handleFill, handlePen, new Point(zero, 29), 7, 7);
        var a = LightPicture.Text("full", 10.5, Muted); var b = LightPicture.Text("gone", 10.5, Muted);
        ctx.DrawText(a, new Point(LightPicture.Fit(full - a.Width / 2, 0, w - a.Width), 42));
        ctx.DrawText(b, new Point(LightPicture.Fit(zero - b.Width / 2, 0, w - b.Width), 42));
    }
}
