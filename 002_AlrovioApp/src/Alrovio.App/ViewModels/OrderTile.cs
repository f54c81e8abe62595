using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;

namespace Alrovio.App.ViewModels;

/// <summary>One character already in the queue.</summary>
public sealed partial class OrderTile : ObservableObject
{
    public required string Key { get; init; }
    [ObservableProperty] private Bitmap? _icon;
    [ObservableProperty] private int _starter;   // 1-based STARTER1-4, 0 when not a starter
    public string Name { get; init; } = "";
}

/// <summary>One starter a character can be.</summary>
public sealed partial class StarterOption : ObservableObject
{
    public required string Name { get; init; }
    [ObservableProperty] private Bitmap? _icon;
}

/// <summary>One STARTER row: the choices and what is chosen.</summary>
public sealed partial class StarterPick : ObservableObject
{
    public required int Number { get; init; }   // 1-based STARTERn
    /// <summary>Fires when someone moves this dropdown, never a programmatic
    /// set.</summary>
    public Action<StarterPick, StarterOption?>? Picked { get; set; }
    /// <summary>
    /// Set Quiet around a set from code, so OnSelectedChanged does not call Picked as if someone
    /// had moved the dropdown.
    /// </summary>
    public bool Quiet { get; set; }

    public required IReadOnlyList<StarterOption> Options { get; init; }
    [ObservableProperty] private StarterOption? _selected;
    partial void OnSelectedChanged(StarterOption? value)
    {
        // A cleared selection never reaches Picked, so a handler always gets an option. The
        // toolkit only calls this when the value really changed, so picking the same option again
        // raises nothing.
        if (!Quiet && value is not null) Picked?.Invoke(this, value);
    }
}
