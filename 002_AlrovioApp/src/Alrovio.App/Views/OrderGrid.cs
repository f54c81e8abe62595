using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Alrovio.App.Views;

/// <summary>A list of tiles put in order by dragging: a tile pressed and let go over another says so with
/// <see cref="Moved"/> (from, to), and the owner puts the items in their new order.</summary>
public class OrderGrid : ItemsControl
{
    private int _from = -1;

    /// <summary>A tile was dragged from one place to another.</summary>
    public event Action<int, int>? Moved;

    protected override Type StyleKeyOverride => typeof(ItemsControl);

    public OrderGrid()
    {
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            _from = IndexAt(e.GetPosition(this));
            if (_from >= 0) e.Pointer.Capture(this);
        }, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, (_, e) =>
        {
            int from = _from;
            _from = -1;
            if (from < 0) return;
            e.Pointer.Capture(null);
            int to = IndexAt(e.GetPosition(this));
            if (to >= 0 && to != from) Moved?.Invoke(from, to);
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
    }

    /// <summary>The index of the tile under a point, or -1.</summary>
    private int IndexAt(Point point)
    {
        for (int i = 0; i < Items.Count; i++)
        {
            if (ContainerFromIndex(i) is not { } tile || tile.TranslatePoint(default, this) is not { } at) continue;
            if (new Rect(at, tile.Bounds.Size).Contains(point)) return i;
        }
        return -1;
    }
}
