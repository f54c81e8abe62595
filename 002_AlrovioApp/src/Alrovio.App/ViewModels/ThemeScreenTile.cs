/*
 * Holds one tile's key, view and name, with a picture and an on state that tell the view when they
 * are set later.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;

namespace Alrovio.App.ViewModels;

public sealed partial class ThemeScreenTile : ObservableObject
{
    public required string Key { get; init; }
    public required string View { get; init; }
    public required string Name { get; init; }
    [ObservableProperty] private Bitmap? _picture;
    [ObservableProperty] private bool _isOn;
}
