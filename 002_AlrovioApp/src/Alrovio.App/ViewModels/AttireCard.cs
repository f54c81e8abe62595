using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One saved attire of the open type, flattened for the selector - the role name,
/// whether that attire is durable and whether it is on the sheet at all. It is also
/// the picker for the durable records behind it: the pictures to take and where
/// the model resolves from.
/// </summary>
public sealed partial class AttireCard : ObservableObject
{
    /// <summary>
    /// Index counts from zero; Title adds one, so Index 0 reads "Attire 1".
    /// </summary>
    public required int Index { get; init; }

    /// <summary>The role name over it - Attire 1, 2, 3.</summary>
    public string Title => $"Attire {Index + 1}";

    /// <summary>Whether this attire is on the sheet.</summary>
    [ObservableProperty] private bool _isCurrent;

    /// <summary>Whether it can go.</summary>
    public required bool CanRemove { get; init; }

    /// <summary>The render picked for it; absent just means none has been taken.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRender))]
    private Bitmap _render;

    /// <summary>What the render is called when there is none.</summary>
    public string RenderText { get; init; } = "no render";

    /// <summary>What the text profile resolves as.</summary>
    public required string ProfileName { get; init; }

    public required string ProfileLine { get; init; }

    /// <summary>What the model resolves as.</summary>
    public required string ModelName { get; init; }

    public required string ModelLine { get; init; }

    /// <summary>The pictures an attire takes.</summary>
    public required PictureSlot[] Pictures { get; init; }

    public required RosterEditorViewModel Page { get; init; }
    /// <summary>
    /// Only Render's generated setter raises the change for this, through its
    /// NotifyPropertyChangedFor, so a binding to HasRender follows Render only while Render is set
    /// through that property.
    /// </summary>
    public bool HasRender => Render is not null;
}
