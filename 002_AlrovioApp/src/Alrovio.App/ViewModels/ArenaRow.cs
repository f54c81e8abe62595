using System;
using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One card in The Arena's grid — a saved avatar, with its thumbnail read on top later.
/// </summary>
public sealed partial class ArenaRow : ObservableObject
{
    /// <summary>The avatar's own record — the card reads its fields off it.</summary>
    public required ArenaItem Item { get; init; }

    public string Name => Item.Name;

    /// <summary>True when the record names where it came from.</summary>
    public bool IsDownloaded => Item.From != null;

    /// <summary>
    /// Always true, since MadeFromTag has text for every case, including no model.
    /// </summary>
    public bool HasMadeFrom => true;

    /// <summary>The model's build identity — see <see cref="ArenaItem.MadeFrom"/>.</summary>
    public string MadeFromTag => Item.HasModel
        ? (Item.MadeFrom.Length == 0 ? "its model can't be read" : "made from " + Item.MadeFrom)
        : "no model";

    /// <summary>
    /// Who the record names as its source; blank when it names none.
    /// </summary>
    public string DownloadedTag => DownloadLibrary.Tag(Item.From, Item.Author) ?? "";

    /// <summary>
    /// Only the date part is compared with the local today. Anything before yesterday, or after
    /// today, shows day and short month with no year, so saves a year apart read alike.
    /// </summary>
    public string SavedText => Item.Saved.Date == DateTime.Today ? "saved today, " + Item.Saved.ToString("HH:mm")
        : Item.Saved.Date == DateTime.Today.AddDays(-1) ? "saved yesterday"
        : "saved " + Item.Saved.ToString("d MMM");

    /// <summary>
    /// The card's thumbnail; <c>null</c> until it has been read.
    /// </summary>
    [ObservableProperty] private Bitmap? _thumb;
}
