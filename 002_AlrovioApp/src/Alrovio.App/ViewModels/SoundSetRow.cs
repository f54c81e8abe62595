using System;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One saved set of sounds, as the list shows it.
/// </summary>
public sealed class SoundSetRow
{
    public required SoundSetItem Item { get; init; }

    public string Name => Item.Name;
    /// <summary>
    /// A set counts as downloaded exactly when it has a From value; having an Author alone does not
    /// make it one.
    /// </summary>
    public bool IsDownloaded => Item.From != null;

    /// <summary>The short line for the set's pieces, or a note when the file can't be read.</summary>
    public string LineTag => Item.Pieces is { } was
        ? GameSoundSets.ShortLine(was)
        : "can't be read";

    /// <summary>
    /// A null tag becomes an empty string, so a row without a tag shows nothing.
    /// </summary>
    public string DownloadedTag => DownloadLibrary.Tag(Item.From, Item.Author) ?? "";

    /// <summary>When it was saved: today reads as a time, yesterday as "yesterday", and older as a date.</summary>
    public string SavedText =>
        Item.Saved.Date == DateTime.Today ? "saved today, " + Item.Saved.ToString("HH:mm")
        : Item.Saved.Date == DateTime.Today.AddDays(-1) ? "saved yesterday"
        : "saved " + Item.Saved.ToString("d MMM");
}

/// <summary>
/// One start sound, as the page shows it: the one it plays at start, and a button that plays
/// it now.
/// </summary>
public sealed partial class SoundStart : ObservableObject
{
    public required int Venue { get; init; }
    public required string Name { get; init; }
    public required string Line { get; init; }
    public required SoundsViewModel Page { get; init; }

    [ObservableProperty] private bool _isOn;
    [ObservableProperty] private bool _isPlaying;

    [RelayCommand]
    private void Pick() => Page.Start = this;

    [RelayCommand]
    private void Play() => Page.PlayStart(this);
}
