/*
 * Draws and edits the vertical side of the selected light in a short strip. For a point light it
 * shows the light's height over a side view, and for a directional light it shows the elevation as
 * a sun on a half circle. Render and Drag use the same mappings, Y and FromY for heights and
 * ArcCentre with ArcRadius for angles, so a drag lands where the picture draws it. Drag writes
 * back only through the row's page, with LiftTo or TurnTo.
 */
using Alrovio.App.Services;
using Avalonia;
using Avalonia.Media;
using System;
using System.Linq;

namespace Alrovio.App.Views;

/// <summary>Its own low strip rather than the map at the point's angle, which asked for a second drag on the vertical one.</summary>
public sealed class LightHeight : LightPicture
{
    /// <summary>
    /// Height at the top of the scale; heights from 0 to Top fill the strip between margins of 14
    /// pixels.
    /// </summary>
    private const double Top = 100;

    /// <summary>
    /// Maps a height to a pixel row, with 0 at Height minus 14 and Top at 14; on a 128-pixel strip,
    /// a height of 50 lands at 128 - 14 - 50 * 100 / 100 = 64.
    /// </summary>
    private double Y(double y) => Bounds.Height - 14 - y * (Bounds.Height - 28) / Top;
    private double FromY(double py) => (Bounds.Height - 14 - py) * Top / (Bounds.Height - 28);

    public override void Drag(Point p)
    {
        var row = Row; var l = row?.Light;
        if (l == null) return;
        if (l.Kind == LightKind.Point) row!.Page.LiftTo(row, Math.Clamp(FromY(p.Y), 0, Top));
        else if (l.Kind == LightKind.Directional)
        {
            var c = ArcCentre;
            // Elevation in degrees from the arc centre, positive upward because screen y grows
            // downward. The Max keeps x at least 1, so a pointer left of the centre gives nearly
            // plus or minus 90 instead of flipping to the other side. A pointer 50 right of and 50
            // above the centre gives 45.
            var sun = Math.Atan2(c.Y - p.Y, Math.Max(1, p.X - c.X)) * 180 / Math.PI;
            // Clamped just short of 90 either way, with null for the last argument, which the
            // map's drag fills with a bearing.
            row!.Page.TurnTo(row, Math.Clamp(sun, -89.9, 89.9), null);
        }
    }

    private Point ArcCentre => new(22, Bounds.Height / 2);
    private double ArcRadius => Bounds.Height / 2 - 14;

    public sealed override void Render(DrawingContext ctx)
    {
        if (Bounds.Width < 40 || Bounds.Height < 20) return;
        var frame = new Rect(Bounds.Size);
        ctx.DrawRectangle(Ground, Edge, frame, 6, 6);
        var l = Row?.Light;
        if (l == null) return;
        var key = Key;
        var w = Bounds.Width;
        if (l.Kind == LightKind.Point)
        {
            var ground = new Pen(new SolidColorBrush(Color.Parse("#4a4a50")));
            ctx.DrawLine(ground, new Point(0, Y(0)), new Point(w, Y(0)));
            var left = 18.0; var right = w - 18;
            // A block from the ground up to height 10.5 across the strip, inside 18-pixel margins,
            // with posts at both ends up to 34.5 and three rails at 8, 15 and 22 above the block's
            // top.
            ctx.DrawRectangle(new SolidColorBrush(Color.Parse("#2c2c31")), new Pen(new SolidColorBrush(Color.Parse("#6b6b73"))), new Rect(left, Y(10.5), right - left, Y(0) - Y(10.5)));
            var end = new Pen(new SolidColorBrush(Color.Parse("#8a8a92")), 3);
            ctx.DrawLine(end, new Point(left, Y(10.5)), new Point(left, Y(34.5)));
            ctx.DrawLine(end, new Point(right, Y(10.5)), new Point(right, Y(34.5)));
            var line = new Pen(new SolidColorBrush(Color.Parse("#77777f")));
            foreach (var h in new[] { 8.0, 15, 22 })
                ctx.DrawLine(line, new Point(left, Y(10.5 + h)), new Point(right, Y(10.5 + h)));
            // The lamp stands at the middle of the strip, and its height is clamped so an
            // out-of-range key still draws inside.
            var lamp = new Point(w / 2, Y(Math.Clamp(key.At.Y, 0, Top)));
            var shown = LightColour.Shown(key.Colour);
            ctx.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(180, shown.R, shown.G, shown.B)), 1, new DashStyle(new[] { 3.0, 3.0 }, 0)), lamp, new Point(w / 2, Y(10.5)));
            ctx.DrawEllipse(new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(140, shown.R, shown.G, shown.B), 0),
                    new GradientStop(Color.FromArgb(0, shown.R, shown.G, shown.B), 1),
                },
            }, null, lamp, 26, 26);
            ctx.DrawEllipse(Brush(key.Colour, 255), new Pen(Brushes.White, 2.2), lamp, 7.5, 7.5);
        }
        else if (l.Kind == LightKind.Directional)
        {
            ctx.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#4a4a50"))), ArcCentre, new Point(ArcCentre.X + ArcRadius + 4, ArcCentre.Y));
            // The dome is an arc, not a line, so it is traced as one rather than as three walls.
            var dome = new StreamGeometry();
            using (var g = dome.Open())
            {
                // The arc runs clockwise from the top of the circle to the bottom, giving the half
                // right of the centre, which is the range of angles Drag produces.
                g.BeginFigure(new Point(ArcCentre.X, ArcCentre.Y - ArcRadius), false);
                g.ArcTo(new Point(ArcCentre.X, ArcCentre.Y + ArcRadius), new Size(ArcRadius, ArcRadius), 0, false, SweepDirection.Clockwise);
                g.EndFigure(false);
            }
            ctx.DrawGeometry(null, new Pen(new SolidColorBrush(Color.Parse("#55555c")), 1, new DashStyle(new[] { 3.0, 4.0 }, 0)), dome);
            var above = LightPicture.Text("above", 10.5, Muted);
            var level = LightPicture.Text("level", 10.5, Muted);
            var below = LightPicture.Text("below", 10.5, Muted);
            ctx.DrawText(above, new Point(ArcCentre.X + 6, ArcCentre.Y - ArcRadius - above.Height + 2));
            ctx.DrawText(level, new Point(ArcCentre.X + ArcRadius - level.Width - 4, ArcCentre.Y - level.Height - 4));
            ctx.DrawText(below, new Point(ArcCentre.X + 6, ArcCentre.Y + ArcRadius - 2));
            // The lamp's own place: on the foot of it, straight across from the player.
            ctx.FillRectangle(new SolidColorBrush(Color.Parse("#6b6b73")), new Rect(ArcCentre.X - 8, ArcCentre.Y - 3, 16, 6), 1);
            var height = LightWords.Sky(key.At).Up * Math.PI / 180;
            // Uses the same angle convention as Drag: 0 puts the sun at the right end of the level
            // line, 90 at the top of the arc, and negative values below it. At 30 degrees on a
            // radius of 50, the sun sits about 43 right and 25 up.
            var sun = new Point(ArcCentre.X + ArcRadius * Math.Cos(height), ArcCentre.Y - ArcRadius * Math.Sin(height));
            ctx.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(150, 0xff, 0xd2, 0x7a)), 1.4), ArcCentre, sun);
            LightPicture.Sun(ctx, sun, LightPicture.Warm);
        }
    }
}
