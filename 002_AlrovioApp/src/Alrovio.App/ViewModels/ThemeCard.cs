/*
 * Holds what the view shows for each card a queue's theme can use, and for each row of the list
 * that picks one. Picture notifies the view, together with HasPicture, so a thumbnail loaded after
 * the card is built still appears.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;

namespace Alrovio.App.ViewModels;

/// <summary>One card the queue's theme can use, its picture beside it.</summary>
public sealed partial class ThemeCard : ObservableObject
{
    public required string Kind { get; init; }
    public required string Heading { get; init; }
    public required string Name { get; init; }
    public required string Source { get; init; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPicture))]
    private Bitmap? _picture;
    public string Line { get; init; } = "";
    public string PictureKey { get; init; } = "";
    public bool IsCustom { get; init; }
    public bool IsGame { get; init; }
    /// <summary>
    /// A card counts as chosen exactly when it is not the game's own, so IsChosen just negates
    /// IsGame.
    /// </summary>
    public bool IsChosen => !IsGame;
    public bool HasLine => Line.Length > 0;
    public bool HasPicture => Picture is not null;
}

/// <summary>Either one row of the pick list or its heading.</summary>
public sealed class ThemePickRow
{
    public bool IsHeading { get; init; }
    public required string Text { get; init; }
    public string Right { get; init; } = "";
    public bool IsHere { get; init; }
    public bool IsGame { get; init; }
    public string? Id { get; init; }
    public object? Library { get; init; }
}
