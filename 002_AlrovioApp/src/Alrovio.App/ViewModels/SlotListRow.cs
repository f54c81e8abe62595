using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
namespace Alrovio.App.ViewModels;

/// <summary>
///     One slot in the slot list's column, tile and list styles read the same texts.
/// </summary>
public sealed partial class SlotListRow : ObservableObject
{
    /// <summary>
    ///     Empty while the slot's chunk can't read, a tile with nothing in it.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _icon;

    public required string Key { get; init; }

    public required string Title { get; init; }

    public required string Line { get; init; }

    public required string Right { get; init; }

    /// <summary>
    /// Number and Name default empty. With both empty, Tip still reads " · ".
    /// </summary>
    public string Number { get; init; } = "";

    public string Name { get; init; } = "";

    public bool IsNew { get; init; }

    public bool IsChanged { get; init; }

    /// <summary>
    /// The only field here that changes after creation besides Icon.
    /// </summary>
    [ObservableProperty] private bool _isOn;

    /// <summary>
    /// Only the add row drops out of the tile style, since IsTile is just its negation.
    /// </summary>
    public bool IsAdd { get; init; }

    /// <summary>
    ///     A column row tiles the same, the add row only in a column.
    /// </summary>
    public bool IsTile => !IsAdd;

    /// <summary>
    ///     Name · Number plus the new flag, where the column's too narrow to say.
    /// </summary>
    public string Tip => IsNew ? $"{Name} · {Number} · new" : $"{Name} · {Number}";
}
