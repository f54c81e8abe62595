using CommunityToolkit.Mvvm.ComponentModel;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// A heading in the screen catalogue, with the tiles under it.
public sealed class MenuScreenGroup
{
    public required string Heading { get; init; }
    /// <summary>
    /// The tiles listed under this heading, in the order given.
    /// </summary>
    public required IReadOnlyList<MenuScreenTile> Tiles { get; init; }
}
