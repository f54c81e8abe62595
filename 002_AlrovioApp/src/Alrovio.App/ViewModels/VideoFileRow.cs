using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

// One row of the batch list: the file plus its thumbnail when it loads.
public sealed partial class VideoFileRow : ObservableObject
{
    // Keyed on the source's mtime: a re-rip at the same path must not inherit the old
    // file's still. Static, so rows for the same file share one bitmap.
    private static readonly Dictionary<string, Bitmap> Stills = new();
    private static readonly SemaphoreSlim OneAtATime = new(2);

    public required VideoFileItem Item { get; init; }
    public string Name => Item.Name;
    public string Line => Item.Info?.Line ?? "";
    public string Problem => Item.Problem;
    public bool HasProblem => Problem.Length > 0;

    public string Caption => Item.Info == null ? Name : $"{Name} · {Item.Info.Line}";

    [ObservableProperty]
    private Bitmap _thumb;

    // At most two thumbnails are decoded at once; a cached still is reused.
    public async Task LoadThumbAsync()
    {
        // Without Info there is no duration to pick a frame from.
        if (Item.Info == null)
        {
            return;
        }
        string key = Item.File + "|" + File.GetLastWriteTimeUtc(Item.File).Ticks;
        lock (Stills)
        {
            if (Stills.TryGetValue(key, out Bitmap cached))
            {
                Thumb = cached;
                return;
            }
        }
        // Two rows for the same file can both miss the cache and decode; the later store wins.
        await OneAtATime.WaitAsync();
        try
        {
            VideoInfo info = Item.Info;
            Bitmap bmp = await Task.Run(() =>
            {
                using FileVideoSource src = FileVideoSource.Open(Item.File, out _, false);
                return src == null
                    ? null
                    : VideoFfmpeg.Picture(src, System.Math.Min(info.Seconds / 3.0, 2), 320);
            });
            // A failed open or decode caches nothing and leaves Thumb as it was, so a later call
            // tries again.
            if (bmp == null)
            {
                return;
            }
            lock (Stills)
            {
                Stills[key] = bmp;
            }
            Thumb = bmp;
        }
        finally
        {
            OneAtATime.Release();
        }
    }
}
