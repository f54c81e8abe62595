/*
 * Decodes tracks to PCM samples with a one-entry cache, plays them behind a seekable progress bar,
 * and wraps tracks and saved themes as rows for the music pages. MusicPcm keeps only the most
 * recent decoding, keyed by game song number or by file path plus last-write time. MusicPreview
 * decodes lazily on its first Toggle; then a 50 ms timer polls the player into Progress. Changes
 * to Progress made from outside seek the player, while a drag pauses playback until EndDrag.
 * MusicFileRow takes waveform peaks from the library's store, or builds them in the background, at
 * most two at a time.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// Decodes a track and keeps the last decoding, so the same track isn't decoded twice.
/// </summary>
public static class MusicPcm
{
    private static readonly object Gate = new();

    /// <summary>
    /// Holds a single entry, so loading any other track replaces it.
    /// </summary>
    private static (string Key, short[] Pcm)? _kept;

    /// <summary>The song the emulated game plays by its number, decoded and kept.</summary>
    public static short[]? LoadGame(RecompLink link, int number)
    {
        var argument = $"game:{number}";
        lock (Gate) if (_kept is { } held && held.Key == argument) return held.Pcm;
        var pcm = GameMusic.Decode(link, number);
        // A null result is not stored, so the earlier entry stays and the next call tries decoding
        // again.
        if (pcm != null) lock (Gate) _kept = (argument, pcm);
        return pcm;
    }

    /// <summary>The track's file, decoded, kept while it stays.</summary>
    public static short[]? Load(string file)
    {
        // Adding the write-time ticks to the key means a file rewritten at the same path misses
        // the cache and is decoded afresh.
        var key = $"{file}|{File.GetLastWriteTimeUtc(file).Ticks}";
        lock (Gate) if (_kept is { } held && held.Key == key) return held.Pcm;
        var pcm = MusicMedia.Decode(file, out _);
        if (pcm != null) lock (Gate) _kept = (key, pcm);
        return pcm;
    }
}

public sealed partial class MusicPreview : ObservableObject, IDisposable
{
    private readonly Func<short[]?> _load;
    private double _seconds;
    private MusicPlayback? _play;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Set while Tick writes Progress, so OnProgressChanged doesn't seek the player to where it
    /// already is.
    /// </summary>
    private bool _updating;
    private bool _dragging;
    /// <summary>
    /// Records whether playback was running when a drag began, so EndDrag resumes only in that
    /// case.
    /// </summary>
    private bool _wasPlaying;

    public MusicPreview(string file, double seconds) : this(() => MusicPcm.Load(file), seconds) { }

    public MusicPreview(Func<short[]?> load, double seconds)
    {
        _load = load;
        _seconds = seconds;
    }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TimeText))]
    private double _progress;
    [ObservableProperty] private string _playGlyph = "▶";

    public string TimeText => VideoShapes.Clock(Progress * _seconds) + " / " + VideoShapes.Clock(_seconds);

    [RelayCommand]
    private async Task Toggle()
    {
        if (_play == null)
        {
            // Decoding runs on the thread pool. If it fails, _play stays null and the next Toggle
            // tries again. On success, the decoded length replaces the length given to the
            // constructor.
            var pcm = await Task.Run(_load);
            if (pcm == null) return;
            _play = new MusicPlayback(pcm);
            _seconds = _play.Seconds;
            OnPropertyChanged(nameof(TimeText));
        }
        if (_play.Playing) _play.Stop();
        else _play.Play((Progress >= 0.999 ? 0 : Progress * _play.Seconds, _play.Seconds));
        Tick();
        // The timer is created on the first successful Toggle and keeps ticking until Dispose.
        if (_timer == null)
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _timer.Tick += (_, _) => Tick();
            _timer.Start();
        }
    }

    public void BeginDrag()
    {
        if (_dragging) return;
        _dragging = true;
        _wasPlaying = _play?.Playing == true;
        _play?.Stop();
    }

    public void EndDrag()
    {
        if (!_dragging) return;
        _dragging = false;
        if (_play == null) return;
        // During the drag Progress was moved by the UI, not by Tick, so it holds the chosen
        // fraction.
        var spot = Progress * _play.Seconds;
        _play.Seek(spot);
        if (_wasPlaying) _play.Play((spot, _play.Seconds));
        Tick();
    }

    private void Tick()
    {
        // While dragging, Tick leaves Progress alone so the user's position isn't overwritten.
        if (_play == null || _dragging) return;
        _updating = true;
        // A zero-length track shows 0 instead of dividing by zero.
        Progress = _play.Seconds > 0 ? _play.Position / _play.Seconds : 0;
        _updating = false;
        PlayGlyph = _play.Playing ? "❚❚" : "▶";
    }

    /// <summary>
    /// Only changes from outside seek. Tick's own writes are skipped, and a drag defers its seek to
    /// EndDrag.
    /// </summary>
    partial void OnProgressChanged(double value) { if (!_updating && !_dragging) _play?.Seek(value * _play.Seconds); }

    public void Dispose()
    {
        // The timer is stopped before the player is disposed, so no later Tick reads it.
        _timer?.Stop();
        _play?.Dispose();
        _play = null;
    }
}

/// <summary>
/// One track in the files page's list: the name, how long it is, its loop, its peaks, and the problem found in reading it.
/// </summary>
public sealed partial class MusicFileRow : ObservableObject
{
    /// <summary>
    /// Shared by every row, this lets at most two peak builds run at once.
    /// </summary>
    private static readonly SemaphoreSlim OneAtATime = new(2);

    public required MusicFileItem Item { get; init; }
    /// <summary>Tells the page this row was picked.</summary>
    public required Action<MusicFileRow> Picked { get; init; }
    public string Name => Item.Name;

    /// <summary>The title the file carries, when there is one — the list line names the file.</summary>
    public string Title => Item.Title;

    public string Line => Item.Info != null ? $"{Item.Name} · {Item.Length}" : Item.Name;
    public string Problem => Item.Problem;
    public bool HasProblem => Problem.Length > 0;
    public double Total => Item.Info?.Seconds ?? 0;
    public double LoopFrom => Item.LoopFrom ?? 0;
    public double LoopTo => Item.LoopTo ?? -1;
    [ObservableProperty] private byte[]? _peaks;
    [ObservableProperty] private bool _isPicked;
    public bool InUse { get; init; }
    /// <summary>The player for this row, when it has one.</summary>
    public MusicPreview? Preview { get; init; }
    public bool HasPreview => Preview != null;

    public bool IsDownloaded => Item.From != null;
    public string DownloadedTag => DownloadLibrary.Tag(Item.From, Item.Author) ?? "";

    [RelayCommand]
    private void Pick() => Picked(this);

    public void LoadPeaks(ToolHome home)
    {
        Peaks = MusicFileLibrary.KeptPeaks(home, Item);
        // Fire-and-forget. Peaks are built only for items that have Info.
        if (Peaks == null && Item.Info != null) MakeAsync(home);
    }

    private async Task MakeAsync(ToolHome home)
    {
        await OneAtATime.WaitAsync();
        // Releasing in finally frees the slot even when building the peaks throws.
        try { Peaks = await Task.Run(() => MusicFileLibrary.MakePeaks(home, Item)); } finally { OneAtATime.Release(); }
    }
}

/// <summary>One saved theme in the page's list.</summary>
public sealed class MusicThemeRow
{
    public required MusicThemeItem Item { get; init; }

    public string Name => Item.Name;
    public bool IsDownloaded => Item.From != null;
    public string ChangedTag => Item.Problem.Length > 0 ? "a file can't be read"
        : Item.Changed switch { 0 => "nothing changed yet", 1 => "1 song changed", var n => $"{n} songs changed" };
    public string DownloadedTag => DownloadLibrary.Tag(Item.From, Item.Author) ?? "";
    public bool FightIsGame => Item.Fight == "game";
    /// <summary>The theme's song box option, inverted.</summary>
    public bool BoxHidden => !Item.SongBox;

    public string SavedText
    {
        get
        {
            // A save today shows the time, yesterday's shows only the word, and older saves show
            // day and month.
            if (Item.Saved.Date == DateTime.Today) return "saved today, " + Item.Saved.ToString("HH:mm");
            return Item.Saved.Date == DateTime.Today.AddDays(-1) ? "saved yesterday" : "saved " + Item.Saved.ToString("d MMM");
        }
    }
}

/// <summary>A saved theme to start from, shown by its name.</summary>
public sealed record MusicStartChoice(string Name, MusicThemeItem Theme)
{
    public override string ToString() => Name;
}
