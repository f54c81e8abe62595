/*
 * Draws the fly-in camera ruler and turns presses into key picks or playhead seeks on its
 * FlyInEditorViewModel. X and FrameAt map between frames and pixels across the span inside the
 * Left and Right margins. Rendering and hit-testing both go through X, so the diamonds drawn and
 * the diamonds clicked line up. The view follows the page's PropertyChanged and redraws on Frame
 * or Camera changes, and a seek drag holds pointer capture until release.
 */
using System.ComponentModel;
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Alrovio.App.Views;

/// <summary>
/// The fly-in editor's ruler (its DataContext a <see cref="FlyInEditorViewModel"/>): the frames from 0 to the
/// length between x = 80 and 16 short of the right edge, a diamond on each camera key, the playhead. A click
/// on a diamond picks that key; anywhere else, clicking or dragging moves the playhead.
/// </summary>
public sealed class FlyInTimelineView : Control
{
    private FlyInEditorViewModel? _page;
    private bool _seeking;

    private const double Left = 80, Right = 16;

    /// <summary>
    /// Max(1, frames) keeps a zero-length path from dividing by zero. With a width of 496 and 100
    /// frames the usable span is 400, so frame 50 lands at x = 280.
    /// </summary>
    private double X(double frame, int frames) => Left + (Bounds.Width - Left - Right) * frame / Math.Max(1, frames);
    /// <summary>
    /// The inverse of X, clamped to 0..frames and rounded: on that ruler x = 280 gives frame 50,
    /// and any x left of 80 gives 0.
    /// </summary>
    private int FrameAt(double x, int frames) =>
        (int)Math.Round(Math.Clamp((x - Left) / Math.Max(1, Bounds.Width - Left - Right), 0, 1) * frames);

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhooks the previous page first, so a replaced view model no longer triggers redraws
        // here.
        if (_page != null) _page.PropertyChanged -= PageChanged;
        _page = DataContext as FlyInEditorViewModel;
        if (_page != null) _page.PropertyChanged += PageChanged;
        InvalidateVisual();
    }

    private void PageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(FlyInEditorViewModel.Frame) or nameof(FlyInEditorViewModel.Camera)) InvalidateVisual();
    }

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        ctx.FillRectangle(new SolidColorBrush(Color.Parse("#19191c")), new Rect(Bounds.Size));
        // Under 106 pixels wide there is no room for a ruler, and only the background is drawn.
        if (_page is not { } page || w < Left + Right + 10) return;
        var path = page.Camera;
        var muted = new SolidColorBrush(Color.Parse("#8c8c94"));
        ctx.DrawText(Text("CAMERA", 10.5, muted), new Point(12, 30));
        var rule = new Pen(new SolidColorBrush(Color.Parse("#4a4a50")), 1);
        ctx.DrawLine(rule, new Point(X(0, path.Frames), 37), new Point(X(path.Frames, path.Frames), 37));
        // Tick spacing grows with length: 300 frames gives a tick every 60, at 0, 60 … 300.
        int step = path.Frames > 600 ? 120 : path.Frames > 240 ? 60 : 30;
        for (int f = 0; f <= path.Frames; f += step)
        {
            double x = X(f, path.Frames);
            ctx.DrawLine(rule, new Point(x, 30), new Point(x, 44));
            ctx.DrawText(Text(f.ToString(), 10, muted), new Point(x + 2, 4));
        }
        foreach (var k in path.Keys)
        {
            double x = X(k.Frame, path.Frames);
            var diamond = new StreamGeometry();
            using (var g = diamond.Open())
            {
                g.BeginFigure(new Point(x, 30), true);
                g.LineTo(new Point(x + 6, 37)); g.LineTo(new Point(x, 44)); g.LineTo(new Point(x - 6, 37));
                g.EndFigure(true);
            }
            // The key whose frame equals the playhead's is drawn highlighted.
            ctx.DrawGeometry(new SolidColorBrush(Color.Parse(k.Frame == page.Frame ? "#4f9cff" : "#e8e8ea")), new Pen(Brushes.Black, 1), diamond);
        }
        double head = X(page.Frame, path.Frames);
        ctx.DrawLine(new Pen(Brushes.White, 2), new Point(head, 18), new Point(head, h - 4));
    }

    private static FormattedText Text(string s, double size, IBrush brush) =>
        new(s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Inter"), size, brush);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_page is not { } page || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var at = e.GetPosition(this);
        var keys = page.Camera.Keys;
        for (int i = 0; i < keys.Count; i++)
            if (Math.Abs(at.X - X(keys[i].Frame, page.Camera.Frames)) <= 6 && Math.Abs(at.Y - 37) <= 8)
            {
                page.GoToKey(i);
                e.Handled = true;
                return;
            }
        // Off every diamond: start a seek drag, capturing the pointer so it continues outside the
        // control.
        _seeking = true;
        e.Pointer.Capture(this);
        page.SeekTo(FrameAt(at.X, page.Camera.Frames));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_seeking && _page is { } page) page.SeekTo(FrameAt(e.GetPosition(this).X, page.Camera.Frames));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_seeking) return;
        _seeking = false;
        e.Pointer.Capture(null);
    }
}
