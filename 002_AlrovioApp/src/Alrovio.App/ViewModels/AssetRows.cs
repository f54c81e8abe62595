using System.Collections.ObjectModel;
using System.Globalization;
using Alrovio.App.Services;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// A weight in whole pounds, typed into a digits box capped at 999; once started, each change is
/// passed to Set as text such as "180lbs".
/// </summary>
public sealed class WeightRow : FieldRow
{
    /// <summary>
    /// Stays false until Start has filled the box, so any Changed call raised by that first fill is
    /// not passed to Set.
    /// </summary>
    private bool _ready;

    public required Action<string> Set { get; init; }
    public DigitsBox Pounds { get; }

    public WeightRow() =>
        Pounds = new DigitsBox { Max = 999, Changed = Changed };

    public void Start(int pounds)
    {
        Pounds.Text = pounds.ToString(CultureInfo.InvariantCulture);
        _ready = true;
    }

    // the leading digits are the weight, whatever follows them
    public static int Parse(string text)
    {
        var digits = new string(text.TakeWhile(char.IsAsciiDigit).ToArray());
        // No leading digit, or more digits than an int can hold, makes TryParse fail and gives
        // 200; any parsed value is held to 0..999, so "1500lbs" becomes 999 and "abc" becomes 200.
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pounds)
            ? Math.Clamp(pounds, 0, 999)
            : 200;
    }

    private void Changed()
    {
        if (_ready)
            Set($"{Pounds.Value}lbs");
    }
}

// A voice clip chosen from a list, with playback, a waveform and the clip's takes.
public sealed partial class VoicePartRow : FieldRow
{
    /// <summary>
    /// Set by Ready; until then, changes to Value or Cleanup are not passed outward and no clip is
    /// loaded.
    /// </summary>
    private bool _ready;
    private Alrovio.Core.Sound.SoundSample? _sound;
    /// <summary>
    /// Counts load attempts; each LoadSoundAsync keeps its own number and drops its result if a
    /// newer load has started meanwhile.
    /// </summary>
    private int _loading;
    /// <summary>
    /// Created on the first play or seek and reused after that.
    /// </summary>
    private DispatcherTimer? _timer;

    public required IReadOnlyList<string> Choices { get; init; }
    public required Action<string> Set { get; init; }
    public Func<string, string>? NoteFor { get; init; }
    public Func<string, int, Task<Alrovio.Core.Sound.SoundSample>>? Load { get; init; }   // clip and take: PCM
    public Func<string, Task<int>>? CountOf { get; init; }          // takes of a clip
    public string? NoPlayFor { get; init; }                         // the value that has nothing to play
    public bool CanPlay => Load is not null && Value is not null && Value != NoPlayFor;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTracks), nameof(TrackText))]
    private int _track;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTracks), nameof(TrackText))]
    private int _tracks;

    [ObservableProperty] private string? _value;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PlayGlyph), nameof(PlayIcon))] private bool _playing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _time = "";
    [ObservableProperty] private float[]? _peaks;

    [ObservableProperty] private bool _cleanup = true;
    public Action<bool>? CleanupChanged { get; init; }
    public bool CanCleanup => CleanupChanged is not null && CanChoose;
    /// <summary>
    /// Cleanup changes made before Ready, such as setting the starting value, are not reported.
    /// </summary>
    partial void OnCleanupChanged(bool value)
    {
        if (_ready)
            CleanupChanged?.Invoke(value);
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNote))] private string _note = "";
    public Action? Choose { get; init; }
    public string? ChooseShownFor { get; init; }
    public bool CanChoose => Choose is not null && Value == ChooseShownFor;

    [RelayCommand]
    private void ChooseIt() => Choose?.Invoke();

    public Geometry PlayIcon => Playing ? IconShapes.Pause : IconShapes.Play;
    public Geometry PreviousIcon => IconShapes.Previous;
    public Geometry NextIcon => IconShapes.Next;
    public string PlayGlyph => Playing ? "❚❚" : "▶";
    public bool HasNote => Note.Length > 0;
    private static PreviewPlayer Player => PreviewPlayer.Shared;
    /// <summary>
    /// Seconds are the PCM sample count divided by the rate, so 44100 samples at 22050 give 2.0.
    /// </summary>
    private double Length => _sound is null ? 0 : (double)_sound.Pcm.Length / _sound.Rate;
    public bool HasTracks => Tracks > 1;
    /// <summary>
    /// Track counts from zero, so track 0 of 3 shows "1 of 3".
    /// </summary>
    public string TrackText => $"{Track + 1} of {Tracks}";

    /// <summary>
    /// Call this after the starting Value is set; it refreshes the note and starts loading the clip
    /// without awaiting it.
    /// </summary>
    public void Ready()
    {
        Note = Value is null ? "" : NoteFor?.Invoke(Value) ?? "";
        _ready = true;
        _ = LoadSoundAsync();
    }

    [RelayCommand]
    private Task Next() => Step(1);

    [RelayCommand]
    private Task Previous() => Step(-1);

    private async Task Step(int by)
    {
        if (Tracks < 2)
            return;
        // Read before Unload, so the new take starts playing only if the old one was playing in
        // this row.
        var wasPlaying = Player.Owner == this && Player.Playing;
        Player.Unload(this);
        // Adding Tracks before the modulo keeps the index non-negative: stepping back from track 0
        // of 3 gives (0 - 1 + 3) % 3 = 2.
        Track = (Track + by + Tracks) % Tracks;
        if (await LoadSoundAsync() && wasPlaying)
            await PlayIt();
    }

    private async Task<bool> LoadSoundAsync()
    {
        if (!CanPlay)
            return false;
        var token = ++_loading;                                     // a newer load may have started
        Alrovio.Core.Sound.SoundSample? sound;
        try
        {
            // Tracks is 0 only while the current clip is uncounted, so the count is asked for once
            // per clip.
            if (CountOf is not null && Tracks == 0)
            {
                var count = await CountOf(Value!);
                // Stops a count that belongs to an older clip from overwriting Tracks.
                if (token != _loading)
                    return false;
                Tracks = count;
            }
            sound = await Load!(Value!, Track);
        }
        catch
        {
            // A failed count or load leaves no sound; the waveform and time are then cleared and
            // false is returned.
            sound = null;
        }
        if (token != _loading)
            return false;
        _sound = sound;
        Peaks = sound is null ? null : PeaksOf(sound.Pcm);
        Show(0);
        return sound is not null;
    }

    // 600 bars across the length of the clip, each the loudest sample behind it.
    private static float[] PeaksOf(short[] pcm)
    {
        var bars = new float[600];
        // Starting at 1 means a silent clip is divided by 1, not by 0, and all its bars stay 0.
        var tallest = 1f;
        for (var i = 0; i < 600; i++)
        {
            // Bounds use long math so i times the sample count cannot overflow; with 1200 samples,
            // bar 1 covers samples 2 and 3. With fewer than 600 samples, some bars are empty and
            // stay 0.
            var from = (int)((long)i * pcm.Length / 600);
            var to = (int)((long)(i + 1) * pcm.Length / 600);
            var peak = 0;
            for (var j = from; j < to; j++)
                peak = Math.Max(peak, Math.Abs((int)pcm[j]));
            bars[i] = peak;
            tallest = Math.Max(tallest, peak);
        }
        for (var i = 0; i < 600; i++)
            bars[i] /= tallest;
        return bars;
    }
    private void Show(double seconds)
    {
        // Progress is a fraction of the clip; 1.5 s into a 3.0 s clip gives 0.5 and "1.5 / 3.0 s".
        Progress = Length > 0 ? seconds / Length : 0;
        Time = _sound is null ? "" : $"{seconds:0.0} / {Length:0.0} s";
    }

    [RelayCommand]
    private async Task PlayIt()
    {
        // Pressing while this row's clip is playing pauses it.
        if (Player.Owner == this && Player.Playing)
        {
            Player.Pause();
            Playing = false;
            return;
        }
        // Loads on demand; gives up if the load fails or a newer load replaces it.
        if (_sound is null && !await LoadSoundAsync())
            return;
        // The player is shared by all rows; the clip is handed to it again only when another row
        // holds it.
        if (Player.Owner != this)
            Player.Load(_sound!, this);
        Player.Play();
        Playing = true;
        StartTimer();
    }

    // Where the ruler was grabbed, between the ends.
    [RelayCommand]
    private void Seek(double at)
    {
        if (_sound is null)
            return;
        if (Player.Owner != this)
            Player.Load(_sound, this);
        // at is a fraction of the length, so 0.25 on a 4 s clip seeks to 1 s.
        Player.Seek(at * Length);
        Show(at * Length);
        StartTimer();
    }

    private void StartTimer()
    {
        // Ticks every 30 ms at background priority to move the ruler and the time.
        _timer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Background, (_, _) => Tick());
        _timer.Start();
    }
    private void Tick()
    {
        // Another row has taken the shared player, so this row stops ticking and shows its start.
        if (Player.Owner != this)
        {
            _timer?.Stop();
            Playing = false;
            Show(0);
            return;
        }
        Playing = Player.Playing;
        Show(Player.Position);
        // Ticking ends once playback pauses or reaches its end.
        if (!Playing)
            _timer?.Stop();
    }

    partial void OnValueChanged(string? value)
    {
        // A null value changes nothing, so the old clip and note stay.
        if (value is null)
            return;
        Note = NoteFor?.Invoke(value) ?? "";
        OnPropertyChanged(nameof(CanChoose));
        OnPropertyChanged(nameof(CanCleanup));
        OnPropertyChanged(nameof(CanPlay));
        // The old clip is dropped from the player before this row's state is cleared.
        Player.Unload(this);
        _sound = null;
        Peaks = null;
        Track = 0;
        Tracks = 0;                                             // the new clip has not been counted
        Show(0);
        // Before Ready, a new value is only shown; after it, the value is reported and the new
        // clip is loaded.
        if (_ready)
        {
            Set(value);
            _ = LoadSoundAsync();
        }
    }
}

public sealed partial class MoveRow : FieldRow
{
    public required int Number { get; init; }
    public required string Name { get; init; }
    public required string Clip { get; init; }
    public required Action Play { get; init; }
    [ObservableProperty] private bool _leftOut;
    [ObservableProperty] private bool _selected;

    [RelayCommand] private void PlayIt() => Play();
}

public sealed class WrestlerRow
{
    public required WrestlerItem Item { get; init; }
    public string Name => Item.Name;
    public string Source => Item.Source;
    public string? Author { get; init; }
    /// <summary>
    /// Falls back to "new wrestler" when the library gives no tag.
    /// </summary>
    public string Tag => DownloadLibrary.Tag(Item.From, Author) ?? "new wrestler";
    /// <summary>
    /// Compares against today's date: a save at 14:05 today shows "saved today, 14:05", and older
    /// saves show the day and month in the current culture.
    /// </summary>
    public string SavedText =>
        Item.Saved.Date == DateTime.Today ? "saved today, " + Item.Saved.ToString("HH:mm") :
        Item.Saved.Date == DateTime.Today.AddDays(-1) ? "saved yesterday" :
        "saved " + Item.Saved.ToString("d MMM");
}

// One option out of a set, picked by pressing it.
public sealed partial class SegmentRow : FieldRow
{
    public required Action<string> Set { get; init; }

    public ObservableCollection<Option> Options { get; } = [];

    /// <summary>
    /// Only options whose text equals picked start on; if none matches, none is on.
    /// </summary>
    public void Start(IEnumerable<string> options, string picked)
    {
        foreach (var opt in options)
            Options.Add(new Option { Text = opt, Row = this, On = opt == picked });
    }

    public sealed partial class Option : ObservableObject
    {
        [ObservableProperty] private bool _on;

        public required string Text { get; init; }
        public required SegmentRow Row { get; init; }

        [RelayCommand]
        private void Pick() => Row.Pick(Text);
    }

    private void Pick(string text)
    {
        // Turns on every option with the pressed text and turns all the others off, then reports
        // the text through Set.
        foreach (var o in Options)
            o.On = o.Text == text;
        Set(text);
    }
}
