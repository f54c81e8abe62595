using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The arena model picker's rows. One shape for all of the kinds rather than a row per
/// group's own types, so the list template stays one and which group a row is in is what says
/// so.
///
/// The thumbnail is a snapshot, since fifty arenas at once is fifty GL contexts and this is
/// the page with the most rows in it.
/// </summary>
public sealed partial class ArenaModelRow : ObservableObject
{
    public required ArenaModelItem Item { get; init; }
    public required IReadOnlyList<string> UsedBy { get; init; }

    /// <summary>Where the folder came from and whose it is, for the download library's rows
    /// only and null on the rest. The row shows the tag from it, since two rows with the same
    /// name need their tags compared to tell which folder each one is.</summary>
    public string? From { get; init; }
    public string? Author { get; init; }
    /// <summary>
    /// Only From decides this. An author with no source does not make the row downloaded.
    /// </summary>
    public bool IsDownloaded => From != null;
    /// <summary>
    /// Falls back to an empty string so the bound text never gets null.
    /// </summary>
    public string DownloadedTag => DownloadLibrary.Tag(From, Author) ?? "";

    public string Name => Item.Name;
    public string Line => Item.Line;

    /// <summary>
    /// Observable so a snapshot set after the row is listed still shows.
    /// </summary>
    [ObservableProperty] private Bitmap? _thumb;
}
