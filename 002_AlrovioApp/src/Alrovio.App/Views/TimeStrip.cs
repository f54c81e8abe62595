/*
 * Draws one lane's light keys as a gradient track with tick marks, a playhead and an optional
 * picked-key marker, and turns pointer drags into either a scrub or a moment pick. X and T convert
 * between seconds and pixels across a 10-pixel margin on each side, scaled by the loop length.
 * Pressed chooses the drag mode once, so Drag relies on a press having come first.
 */
using Alrovio.App.Services;
using Avalonia;
using Avalonia.Media;

namespace Alrovio.App.Views;

/// <summary>
/// The timeline lane. Swatches ride beside the time, the playhead moves, and
/// dragging either scrubs the playhead or picks a moment.
/// </summary>
public sealed class TimeStrip : LightPicture
{
    /// <summary>
    /// Set on press: true when the press landed on the playhead, so later drags scrub instead of
    /// picking.
    /// </summary>
    private bool scrub;

    /// <summary>
    /// Loop length in seconds, falling back to 1 when there is no light or its loop is not
    /// positive, which keeps X and T from dividing by zero.
    /// </summary>
    private double Loop => Row?.Light is { Loop: > 0 } l ? l.Loop : 1;

    /// <summary>
    /// Example: at width 220 and loop 4, t = 2 lands at 10 + 2 * 200 / 4 = 110.
    /// </summary>
    private double X(double t) => 10 + t * (Bounds.Width - 20) / Loop;
    /// <summary>
    /// Inverse of X: on the same strip, x = 110 gives 2, and points in the margins clamp to 0 or
    /// Loop.
    /// </summary>
    private double T(double x) => Math.Clamp((x - 10) * Loop / Math.Max(1, Bounds.Width - 20), 0, Loop);

    /// <summary>
    /// Playhead time taken from the page's clock counts, or 0 when there is no light.
    /// </summary>
    private double Head => Row is { Light: { } l } r ? ArenaLighting.Clock(l, r.Page.View.Clock.Counts) : 0;

    protected override void Pressed(Point p)
    {
        // The playhead's grab zone reaches 7 pixels to either side of it.
        scrub = Math.Abs(p.X - X(Head)) <= 7;
    }

    public override void Drag(Point p)
    {
        if (Row is not { Light: not null } r) return;
        if (scrub) r.Page.ScrubTo(r, T(p.X)); else r.Page.PickMoment(r, T(p.X));
    }

    /// <summary>
    /// Public entry that lets callers outside the class start a press.
    /// </summary>
    public void Press(Point p) => Pressed(p);

    public override void Render(DrawingContext ctx)
    {
        // Nothing is drawn on a strip too small for the track, or, below, for a light with no
        // keys.
        if (Bounds.Width < 40 || Bounds.Height < 20) return;
        var l = Row?.Light;
        if (l is null || l.Keys.Count == 0) return;
        double width = Bounds.Width, loop = Loop;

        // One gradient carries the whole run of swatches.
        var track = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(10, 0, RelativeUnit.Absolute),
            EndPoint = new RelativePoint(width - 10, 0, RelativeUnit.Absolute),
        };
        // Each key adds a stop at its share of the loop, and keys past the loop clamp to the end.
        foreach (var k in l.Keys)
            track.GradientStops.Add(new GradientStop(LightColour.Shown(k.Colour),
                Math.Clamp(k.T / loop, 0, 1)));
        ctx.DrawRectangle(track, new Pen(new SolidColorBrush(Color.Parse("#4a4a50")), 1),
            new Rect(10, 16, width - 20, 26), 4, 4);

        var tick = new Pen(new SolidColorBrush(Color.Parse("#8a8a92")));
        // Ticks are drawn 2 pixels shorter once there are 60 or more keys.
        foreach (var k in l.Keys)
            ctx.DrawLine(tick, new Point(X(k.T), 46), new Point(X(k.T), l.Keys.Count < 60 ? 52 : 50));

        var head = X(Head);
        ctx.DrawLine(new Pen(Brushes.White, 2), new Point(head, 12), new Point(head, 54));
        // Downward triangle 12 pixels wide that caps the playhead line.
        var arrow = new StreamGeometry();
        using (var g = arrow.Open())
        {
            g.BeginFigure(new Point(head - 6, 8), true);
            g.LineTo(new Point(head + 6, 8)); g.LineTo(new Point(head, 15));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(Brushes.White, null, arrow);

        // Only this lane's picked moment is marked.
        if (Row.ThisMoment && Row.PickedKey is { } held && held < l.Keys.Count)
            ctx.DrawEllipse(new SolidColorBrush(Color.Parse("#4f9cff")),
                new Pen(Brushes.White, 1.5), new Point(X(l.Keys[held].T), 49), 5, 5);

        var zero = Text("0 s", 10.5, Muted);
        var end = Text(LightWords.Seconds(loop), 10.5, Muted);
        ctx.DrawText(zero, new Point(10, 56));
        // The loop label is right-aligned by subtracting its measured width from the track's right
        // edge.
        ctx.DrawText(end, new Point(width - 10 - end.Width, 56));
    }
}
