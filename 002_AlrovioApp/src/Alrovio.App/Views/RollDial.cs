using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using System;

namespace Alrovio.App.Views;

/// <summary>
/// A simple compass dial: drag the needle to set the avatar's base heading (0–359°, where
/// 0° faces the camera). The heading binds two-way to <see cref="Value"/>, which the sim
/// absorbs into the avatar's pose as it runs.
/// </summary>
public sealed class RollDial : Control
{
    /// <summary>The heading in degrees (0–359). 0° = facing the camera.</summary>
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<RollDial, double>(nameof(Value), 0.0, defaultBindingMode: BindingMode.TwoWay);

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private bool _dragging;

    static RollDial()
    {
        // Redraw the needle whenever Value changes, including through the binding.
        AffectsRender<RollDial>(ValueProperty);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        _dragging = true;
        // Capture keeps move and release events coming after the pointer leaves the dial.
        e.Pointer.Capture(this);
        SetFrom(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_dragging) SetFrom(e.GetPosition(this));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        _dragging = false;
        e.Pointer.Capture(null);
    }

    private void SetFrom(Point p)
    {
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // 0° faces the camera = up; heading increases clockwise.
        double angle = Math.Atan2(p.X - center.X, -(p.Y - center.Y)) * 180 / Math.PI;
        // Whole degrees only, so 44.6 becomes 45.
        Value = Math.Round(angle);
    }

    public override void Render(DrawingContext ctx)
    {
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // Inset 2 px so the 2 px outline is not clipped at the edges.
        double radius = Math.Min(Bounds.Width, Bounds.Height) / 2 - 2;

        ctx.DrawEllipse(new SolidColorBrush(Color.Parse("#26262a")),
            new Pen(new SolidColorBrush(Color.Parse("#4a4a50")), 2), center, radius, radius);

        // needle
        double rad = Value * Math.PI / 180;
        // Same convention as SetFrom: 0° points up and 90° points right. The 5 px inset keeps the
        // tip dot inside the ring.
        var tip = new Point(center.X + Math.Sin(rad) * (radius - 5),
                            center.Y - Math.Cos(rad) * (radius - 5));
        var needle = new SolidColorBrush(Color.Parse("#f0b85a"));
        ctx.DrawLine(new Pen(needle, 2.5, lineCap: PenLineCap.Round), center, tip);
        ctx.DrawEllipse(needle, null, tip, 5, 5);
    }
}
