/*
 * Wraps a saved work item for a list view, passing name, kind and source through and turning its
 * download origin and save time into display text.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

// A row of the saved work list.
public sealed class WorkRow
{
    public required Services.WorkItem Item { get; init; }
    public string Name => Item.Name;
    public string Kind => Item.Kind;
    public string Source => Item.Source;

    public bool IsDownloaded => Item.From is not null;
    /// <summary>
    /// A missing tag becomes an empty string.
    /// </summary>
    public string DownloadedTag =>
        Services.DownloadLibrary.Tag(Item.From, Item.Author) ?? "";

    public string SavedText
    {
        get
        {
            // Older saves fall through to day and month only, without a year.
            if (Item.Saved.Date == DateTime.Today)
                return "saved today, " + Item.Saved.ToString("HH:mm");
            if (Item.Saved.Date == DateTime.Today.AddDays(-1))
                return "saved yesterday";
            return "saved " + Item.Saved.ToString("d MMM");
        }
    }
}
