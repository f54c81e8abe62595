/*
 * Draws and edits the selected light seen from above, with the wall and its pad drawn at a fixed
 * scale around the centre. A point light is placed by its x and z. A directional light becomes a
 * sun inside a circle, where the distance from the centre stands for elevation and the angle
 * stands for bearing. SunAt and the directional branch of Drag are inverses of each other, so a
 * dragged sun stays under the pointer. When the light's keys differ, Render also traces them as a
 * path.
 */
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Avalonia;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrovio.App.Views;

/// <summary>Top down the wall is too small to walk across, so the back and the front are printed where they are.</summary>
public sealed class LightMap : LightPicture
{
    /// <summary>
    /// World units from the centre to the nearer edge of the view; Scale turns them into pixels per
    /// unit.
    /// </summary>
    private const double Span = 62;

    private double Scale => Math.Min(Bounds.Width, Bounds.Height) / 2 / Span;
    private Point Centre => new(Bounds.Width / 2, Bounds.Height / 2);
    /// <summary>
    /// Radius of the sun circle, 12 pixels inside the nearer edge.
    /// </summary>
    private double Round => Math.Min(Bounds.Width, Bounds.Height) / 2 - 12;
    /// <summary>
    /// x runs right and z runs down, so positive z points toward the FRONT label at the bottom.
    /// </summary>
    private Point OnMap(double x, double z) => new(Centre.X + x * Scale, Centre.Y + z * Scale);

    /// <summary>Where a sun stands on the map.</summary>
    private Point SunAt(Vec3 d)
    {
        var (height, bearing) = LightWords.Sky(d);
        // Elevation shortens the distance from the centre by its cosine: 90 degrees lands at the
        // centre, 60 at half the radius, and 0 or below on the rim.
        var ground = Round * Math.Cos(Math.Max(height, 0) * Math.PI / 180);
        var from = bearing * Math.PI / 180;
        // Bearing 0 points straight down the map and 90 points right.
        return new Point(Centre.X + ground * Math.Sin(from), Centre.Y + ground * Math.Cos(from));
    }

    public override void Drag(Point p)
    {
        var row = Row; var l = row?.Light;
        if (l == null) return;
        if (l.Kind == LightKind.Point)
        {
            // A point light moves to the pointer's x and z in world units, each clamped to plus or
            // minus Span.
            row!.Page.MoveTo(row, Math.Clamp((p.X - Centre.X) / Scale, -Span, Span), Math.Clamp((p.Y - Centre.Y) / Scale, -Span, Span));
            return;
        }
        if (l.Kind == LightKind.Directional)
        {
            var dx = p.X - Centre.X; var dz = p.Y - Centre.Y;
            var from = Math.Sqrt(dx * dx + dz * dz);
            // Putting x first in atan2 matches SunAt, which uses the sine for x and the cosine for
            // z.
            var bearing = Math.Atan2(dx, dz) * 180 / Math.PI;
            // Inverse of the cosine in SunAt; the clamp turns any point outside the circle into
            // elevation 0. A drag half the radius straight right gives an elevation of 60 and a
            // bearing of 90.
            var height = Math.Acos(Math.Clamp(from / Round, 0, 1)) * 180 / Math.PI;
            // Within 3 pixels of the centre the bearing swings wildly, so null is passed instead.
            // Negative bearings from atan2 are wrapped into the range 0 to 360.
            row!.Page.TurnTo(row, Math.Min(height, 89.9), from < 3 ? null : (bearing + 360) % 360);
        }
    }

    public sealed override void Render(DrawingContext ctx)
    {
        if (Bounds.Width < 40 || Bounds.Height < 20) return;
        var frame = new Rect(Bounds.Size);
        ctx.DrawRectangle(Ground, Edge, frame, 6, 6);
        // The clip keeps paths, glows and the arrow inside the rounded frame.
        using var _ = ctx.PushClip(new RoundedRect(frame, 6));
        var c = Centre; var s = Scale;
        // The wall, its sides labelled the way the tool describes it, and the stands at the corners of the pad.
        ctx.FillRectangle(new SolidColorBrush(Color.Parse("#202024")), new Rect(c.X - 46 * s, c.Y - 46 * s, 92 * s, 92 * s));
        // A square of 80 units, with stands at its four corners at plus or minus 40, sits on a pad
        // of 92 units, all scaled with the view.
        ctx.DrawRectangle(new SolidColorBrush(Color.Parse("#2c2c31")), new Pen(new SolidColorBrush(Color.Parse("#6b6b73")), 1), new Rect(c.X - 40 * s, c.Y - 40 * s, 80 * s, 80 * s));
        foreach (var x in new[] { -40, 40 })
            foreach (var z in new[] { -40, 40 })
                ctx.DrawEllipse(new SolidColorBrush(Color.Parse("#8a8a92")), null, OnMap(x, z), 3.2, 3.2);
        var front = LightPicture.Text("FRONT", 10, Muted);
        var back = LightPicture.Text("BACK", 10, Muted);
        ctx.DrawText(front, new Point(c.X - front.Width / 2, Bounds.Height - front.Height - 3));
        ctx.DrawText(back, new Point(c.X - back.Width / 2, 3));
        var l = Row?.Light;
        if (l == null) return;
        var key = Key;
        if (l.Kind == LightKind.Point)
        {
            // The whole of the path stays on the wall: where the light goes is as much the point as where it is.
            if (l.Keys.Select(k => (k.At.X, k.At.Z)).Distinct().Count() > 1)
                Path(ctx, l.Keys.Select(k => OnMap(k.At.X, k.At.Z)).ToList());
            var p = OnMap(key.At.X, key.At.Z);
            // The glow radius follows the key's Zero distance in world units, capped at 34 units.
            var warmth = Math.Min(key.Zero, 34) * s;
            var colour = LightColour.Shown(key.Colour);
            ctx.DrawEllipse(new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(140, colour.R, colour.G, colour.B), 0),
                    new GradientStop(Color.FromArgb(0, colour.R, colour.G, colour.B), 1),
                },
            }, null, p, warmth, warmth);
            ctx.DrawEllipse(Brush(key.Colour, 255), new Pen(Brushes.White, 2.2), p, 7.5, 7.5);
        }
        else if (l.Kind == LightKind.Directional)
        {
            ctx.DrawEllipse(null, new Pen(new SolidColorBrush(Color.Parse("#55555c")), 1, new DashStyle(new[] { 3.0, 4.0 }, 0)), c, Round, Round);
            // The path is drawn only when the keys hold more than one direction, since identical
            // keys would collapse to a single point.
            if (l.Keys.Select(k => k.At).Distinct().Count() > 1)
                Path(ctx, l.Keys.Select(k => SunAt(k.At)).ToList());
            var sun = SunAt(key.At);
            var dir = (x: c.X - sun.X, y: c.Y - sun.Y);
            var dist = Math.Sqrt(dir.x * dir.x + dir.y * dir.y);
            // The arrow is skipped when the sun is within 20 pixels of the centre, which leaves no
            // room for its 14- and 8-pixel gaps and its head.
            if (dist > 20)
            {
                var ux = dir.x / dist; var uy = dir.y / dist;
                var warm = new Pen(new SolidColorBrush(LightPicture.Warm), 2.4);
                ctx.DrawLine(warm, new Point(sun.X + ux * 14, sun.Y + uy * 14), new Point(c.X - ux * 8, c.Y - uy * 8));
                var tip = new Point(c.X - ux * 8, c.Y - uy * 8);
                var arrow = new StreamGeometry();
                using (var g = arrow.Open())
                {
                    // The head is a triangle whose tip sits 2 pixels past the shaft's end, with
                    // its base 7 pixels back and 5 pixels to either side, built from the unit
                    // direction and its perpendicular.
                    g.BeginFigure(new Point(tip.X + ux * 2, tip.Y + uy * 2), true);
                    g.LineTo(new Point(tip.X - ux * 7 - uy * 5, tip.Y - uy * 7 + ux * 5), true);
                    g.LineTo(new Point(tip.X - ux * 7 + uy * 5, tip.Y - uy * 7 - ux * 5), true);
                    g.EndFigure(true);
                }
                ctx.DrawGeometry(new SolidColorBrush(LightPicture.Warm), null, arrow);
            }
            // A sun below the horizon is drawn in grey.
            LightPicture.Sun(ctx, sun, LightWords.Sky(key.At).Up < 0 ? Color.Parse("#8a8a92") : LightPicture.Warm);
        }
    }

    /// <summary>
    /// Joins the points in key order, then puts a dot every Count / 24 points, or at every point
    /// when that gives 0 or 1. With 30 points each one gets a dot, and with 100 points every 4th
    /// one does, 25 in all.
    /// </summary>
    private static void Path(DrawingContext ctx, IReadOnlyList<Point> points)
    {
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(0x8c, 0xff, 0xd2, 0x7a)), 1.6);
        for (var i = 1; i < points.Count; i++) ctx.DrawLine(pen, points[i - 1], points[i]);
        var dot = new SolidColorBrush(Color.FromArgb(0xb4, 0xff, 0xd2, 0x7a));
        for (var i = 0; i < points.Count; i += Math.Max(1, points.Count / 24)) ctx.DrawEllipse(dot, null, points[i], 2.2, 2.2);
    }
}
