/*
 * Wraps one game movie with a file. When File is null, FileName is empty and HasFile is false,
 * while Length and IsOn tell the view when they change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

public sealed partial class ThemeVideoRow : ObservableObject
{
    public required GameMovie Movie { get; init; }
    public string Name => Movie.FullName;
    public string? File { get; init; }
    public string FileName => File is null ? "" : Path.GetFileName(File);
    public bool HasFile => File is not null;
    [ObservableProperty] private string _length = "";
    [ObservableProperty] private bool _isOn;
}
