using Avalonia.Media.Imaging;

using CommunityToolkit.Mvvm.ComponentModel;

using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// <summary>One fly-in on the shelf, told as the shelf's page will tell it.</summary>
public sealed partial class FlyInRow : ObservableObject
{
    public required FlyInItem Item { get; init; }

    public string Name => Item.Name;
    public bool IsDownloaded => Item.From != null;
    /// <summary>
    /// No camera path means the file could not be read, so the tag says that instead of the counts.
    /// </summary>
    public string CountsTag => Item.Camera?.Counts ?? "can't be read";

    /// <summary>The library's tag for a download it knows; "" for a file you gave the page.</summary>
    public string DownloadedTag => DownloadLibrary.Tag(Item.From, Item.Author) ?? "";

    /// <summary>
    /// Days are compared by the local calendar. Today shows the time, the day before says
    /// yesterday, and anything older shows only day and month.
    /// </summary>
    public string SavedText => Item.Saved.Date == DateTime.Today ? "saved today, " + Item.Saved.ToString("HH:mm")
                             : Item.Saved.Date == DateTime.Today.AddDays(-1) ? "saved yesterday"
                             : "saved " + Item.Saved.ToString("d MMM");

    [ObservableProperty] private Bitmap? _thumb;
}

/// <summary>One fly-in that can be picked, with the camera path it follows.</summary>
public sealed partial class FlyInStart : ObservableObject
{
    public required string Name { get; init; }
    public required string Line { get; init; }
    public required int Venue { get; init; }
    public required FlyInPath Camera { get; init; }
    public required FlyInsViewModel Page { get; init; }

    [ObservableProperty] private bool _isOn;
}
