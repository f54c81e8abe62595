/*
 * Draws a frame's stroke lines as a thumbnail. Each endpoint is scaled by the side of the largest
 * centered square that fits the bounds, less 4 pixels, so 0 lands on the square's near edge and 1
 * on its far edge. Assigning Lines triggers a redraw through AffectsRender.
 */
using System.Collections.Generic;
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Alrovio.App.Views;

/// <summary>
/// The stroke picture: a frame's strokes, scaled into the tile.
/// </summary>
public sealed class PoseThumb : Control
{
    public static readonly StyledProperty<IReadOnlyList<PoseLine>?> LinesProperty =
        AvaloniaProperty.Register<PoseThumb, IReadOnlyList<PoseLine>?>(nameof(Lines));

    public IReadOnlyList<PoseLine>? Lines
    {
        get => GetValue(LinesProperty);
        set => SetValue(LinesProperty, value);
    }

    static readonly IPen Pen = new Pen(
        new SolidColorBrush(Color.Parse("#c9c9ce")), 1.6, lineCap: PenLineCap.Round);

    static PoseThumb() =>
        AffectsRender<PoseThumb>(LinesProperty);

    public override void Render(DrawingContext ctx)
    {
        var lines = Lines;
        if (lines is null || lines.Count <= 0) return;
        // Bounds of 100 by 60 give s = 56, ox = 22 and oy = 2.
        double s = System.Math.Min(Bounds.Width, Bounds.Height) - 4.0;
        double ox = (Bounds.Width - s) / 2.0;
        double oy = (Bounds.Height - s) / 2.0;
        foreach (var l in lines)
            ctx.DrawLine(Pen,
                new Point(ox + l.X1 * s, oy + l.Y1 * s),
                new Point(ox + l.X2 * s, oy + l.Y2 * s));
    }
}
