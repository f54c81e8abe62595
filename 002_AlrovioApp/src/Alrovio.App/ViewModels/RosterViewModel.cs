using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One list entry: a roster face with its thumbnail.
/// ObservableObject but only for the thumbnail setter - the list binds the
/// texts, which are fixed by the time a row exists.
/// </summary>
public sealed partial class RosterRow : ObservableObject
{
    public required RosterWrestler Item { get; init; }
    public string Name => Item.Name;
    public bool IsDownloaded => Item.From != null;
    /// <summary>
    /// Only a count of exactly one is singular, so zero reads "0 Attires".
    /// </summary>
    public string AttiresTag =>
        Item.Attires.Count == 1 ? "1 Attire" : $"{Item.Attires.Count} Attires";
    /// <summary>
    /// Tag can return null, so it falls back to an empty string and the bound text stays blank.
    /// </summary>
    public string DownloadedTag => DownloadLibrary.Tag(Item.From, Item.Author) ?? "";
    /// <summary>"saved today, 14:32" / "saved yesterday" / "saved 3 May".</summary>
    public string SavedText =>
        Item.Saved.Date == DateTime.Today ? "saved today, " + Item.Saved.ToString("HH:mm")
      : Item.Saved.Date == DateTime.Today.AddDays(-1) ? "saved yesterday"
      : "saved " + Item.Saved.ToString("d MMM");
    /// <summary>
    /// This is the only property that raises change notifications. The others are read from Item,
    /// which is set once at init.
    /// </summary>
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _thumb;
}

/// <summary>One attire cell of the roster detail: its number, its look,
/// whether it's the attire the game wears - and clicking it wears it.</summary>
public sealed partial class AttireThumb : ObservableObject
{
    public required int Index { get; init; }
    /// <summary>
    /// Index counts from zero but the cell shows from one: Index 0 shows "1".
    /// </summary>
    public string Number => (Index + 1).ToString();
    public required bool IsOn { get; init; }
    public required IRelayCommand Pick { get; init; }
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _thumb;
}

/// <summary>
/// One line the roster detail panel shows: a key and its value.
/// </summary>
public sealed record DetailLine(string Key, string Value);
