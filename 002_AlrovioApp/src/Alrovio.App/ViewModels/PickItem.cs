namespace Alrovio.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>One pickable line. Type/Group filter the list; Value is what's stored.
/// `Tried` lets the host play a hover's move in the preview, `Picked` is a click.</summary>
public sealed partial class PickItem : ObservableObject
{
    public required string Name { get; init; }
    public string Line { get; init; } = "";
    public string Right { get; init; } = "";
    public string? Tag { get; init; }
    public bool HasTag => Tag is not null;
    [ObservableProperty] private bool _shown = true;
    public string Value { get; init; } = "";
    public string Group { get; init; } = "";
    public string Type { get; init; } = "";
    public bool IsHeading { get; init; }
    /// <summary>
    /// Every line is either a heading or a move, never both.
    /// </summary>
    public bool IsMove => !IsHeading;
    public bool IsCurrent { get; init; }
    public Action<PickItem>? Tried { get; init; }
    public Action<PickItem>? Picked { get; init; }
    /// <summary>
    /// Not a command: the host calls it on hover. With no Tried or Picked set, Try and Pick do
    /// nothing.
    /// </summary>
    public void Try() => Tried?.Invoke(this);
    [RelayCommand] private void Pick() => Picked?.Invoke(this);
}
