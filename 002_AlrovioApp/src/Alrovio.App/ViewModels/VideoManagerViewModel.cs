using Alrovio.App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public static class VideoPreviews
{
    /// <summary>A preview of a video. A named file from the library plays from that file;
    /// otherwise the game's own movie comes off the disc. Null when there's nothing to show.</summary>
    public static VideoPlayback? Make(MainViewModel main, GameMovie? movie, string? fileName = null, int stillWidth = 640)
    {
        // Without ffmpeg, neither a library file nor the disc movie can be previewed.
        if (!VideoFfmpeg.Ready(main.Link))
        {
            return null;
        }

        if (fileName is not null)
        {
            var found = VideoFileLibrary.Find(main.Home, main.Link, fileName);
            // A file found without readable info counts as nothing to show.
            if (found?.Info is not { } info)
            {
                return null;
            }

            var path = found.File;
            // The source opens lazily, so the lambda captures only the path string; each call to
            // it opens the file afresh.
            return new VideoPlayback(() => FileVideoSource.Open(path, out _, true), info, stillWidth);
        }

        if (VideoCatalogue.GameFile(main.Link, movie) is not { } file)
        {
            return null;
        }

        // The disc movie's format is fixed rather than probed: 640×448 stored, shown at 4:3, about
        // 29.97 frames a second; only the length comes from the movie.
        var gameInfo = new VideoInfo(640, 448, 4.0 / 3.0, 30000.0 / 1001.0, movie!.Seconds, true, "mpeg2video");
        return new VideoPlayback(() => GameMovieSource.Open(file, out _), gameInfo, stillWidth);
    }
}

/// <summary>One row of the video themes: the theme, what it's changed so far, and where it came from.</summary>
public sealed class VideoThemeRow
{
    public required VideoThemeItem Item { get; init; }
    public string Name => Item.Name;
    /// <summary>True when the theme came from a download.</summary>
    public bool IsDownloaded => Item.From != null;

    /// <summary>How many of the disc's videos the theme has changed, wording and all.</summary>
    public string ChangedTag => Item.Problem.Length > 0 ? "a file can't be read"
        : Item.Changed switch { 0 => "nothing changed yet", 1 => "1 video changed", var n => $"{n} videos changed" };

    /// <summary>The tag for a downloaded theme; empty when there is none.</summary>
    public string DownloadedTag => DownloadLibrary.Tag(Item.From, Item.Author) ?? "";

    /// <summary>When the theme was last saved: today, yesterday, or the day.</summary>
    public string SavedText
    {
        get
        {
            var saved = Item.Saved;
            return saved.Date == DateTime.Today ? "saved today, " + saved.ToString("HH:mm")
                 : saved.Date == DateTime.Today.AddDays(-1) ? "saved yesterday"
                 : "saved " + saved.ToString("d MMM");
        }
    }
}

public sealed record VideoStartChoice(string Name, VideoThemeItem? Theme)
{
    /// <summary>
    /// Lists and combo boxes show the choice by this name.
    /// </summary>
    public override string ToString() => Name;
}
