using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
namespace Alrovio.App.ViewModels;

/// <summary>
///     One project in the file page's list, on or off is its include box.
/// </summary>
public sealed partial class ProjectNavRow : ObservableObject
{
    /// <summary>
    /// A Picture change also raises HasPicture and NoPicture, so bindings on either flip together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPicture), nameof(NoPicture))]
    private Bitmap? _picture;

    public required string Name { get; init; }

    public required string Line { get; init; }

    [ObservableProperty] private bool _isOn;

    public bool IsAdd { get; init; }

    /// <summary>
    ///     The add tile blanks both these texts.
    /// </summary>
    public bool IsProject => !IsAdd;

    /// <summary>
    /// Always the opposite of NoPicture.
    /// </summary>
    public bool HasPicture => Picture is not null;

    public bool NoPicture => Picture is null;
}
