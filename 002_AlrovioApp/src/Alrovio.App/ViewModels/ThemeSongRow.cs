/*
 * Wraps one game song with a replacement file. A null File means no replacement, which Replaced
 * shows as "original"; otherwise it shows just the file's name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

public sealed partial class ThemeSongRow : ObservableObject
{
    public required GameSong Song { get; init; }
    public string Title => Song.Title;
    public string Artist => Song.Artist;
    public string? File { get; init; }
    public string Replaced => File is null ? "original" : Path.GetFileName(File);
    public bool IsReplaced => File is not null;
    [ObservableProperty] private string _length = "";
    [ObservableProperty] private bool _isOn;
}
