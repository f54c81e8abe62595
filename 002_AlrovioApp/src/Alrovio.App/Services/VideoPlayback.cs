using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Alrovio.App.Services;

/// One clip being played right here in the window: a background thread keeps
/// the next few pictures ready while this object decides, every frame of the
/// eye, which one to show. The sound is what the playing eye follows, so the
/// pictures cannot drift against it; without a sound we keep to the wall
/// clock, and seeking draws the one picture at the point asked for straight
/// away even when paused.
public sealed partial class VideoPlayback : ObservableObject, IDisposable
{
    static VideoPlayback? _current;

    readonly Func<IVideoSource> _open;
    readonly int _width;
    readonly object _gate = new();
    readonly Queue<VideoPicture> _ready = new();
    readonly Stack<VideoPicture> _spare = new();
    readonly Stopwatch _watch = new();

    IVideoSource? _source;
    Thread? _thread;
    volatile bool _stop;
    volatile bool _ended;
    IWavePlayer? _out;
    BufferedWaveProvider? _sound;
    long _soundFrames;
    double _from;
    bool _hasSound;
    Avalonia.Threading.DispatcherTimer? _timer;
    Avalonia.Media.Imaging.WriteableBitmap? _a, _b;
    bool _useA, _showNext;
    byte[] _bytes = new byte[32768];

    public VideoPlayback(Func<IVideoSource> open, VideoInfo info, int stillWidth = 640)
    {
        _open = open;
        _width = stillWidth;
        Info = info;
        Duration = info.Seconds;
    }

    public VideoInfo Info { get; }
    public double Duration { get; }
    public string PlayGlyph => Playing ? "❚❚" : "▶";
    public string TimeText => VideoShapes.Clock(Position) + " / " + VideoShapes.Clock(Duration);
    public double Progress
    {
        get => Duration > 0 ? Math.Clamp(Position / Duration, 0, 1) : 0;
        // Changes under 0.2% of the length, such as the value Progress itself just reported, do
        // not seek.
        set { if (Math.Abs(value - Progress) > 0.002) Seek(value * Duration); }
    }

    /// A picture to stand on before there is anything to play, so the eye does
    /// not sit black while the file is being opened. Given the position of a
    /// frame already on hand, the file decodes just that one frame; otherwise
    /// it is looked at from a little way in.
    public async void ShowStill(double? seconds = null)
    {
        // By default a third of the way in, but never past 2 s: a 3 s clip gives 1 s.
        var at = seconds ?? Math.Min(Duration / 3, 2);
        var bmp = await Task.Run(() =>
        {
            using var src = _open();
            return src == null ? null : VideoFfmpeg.Picture(src, at, _width);
        });
        // A still that arrives late must not cover a picture already shown or playing.
        if (bmp != null && !Playing && Frame == null) Frame = bmp;
    }

    [ObservableProperty] Avalonia.Media.Imaging.Bitmap? _frame;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PlayGlyph))] bool _playing;
    [RelayCommand] void Toggle() { if (Playing) Pause(); else Play(); }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TimeText), nameof(Progress))]
    double _position;

    public void Play()
    {
        if (_current != null && _current != this) _current.Pause();
        _current = this;
        MusicPlayback.StopAll();

        if (_source == null)
        {
            _source = _open();
            if (_source == null) return;
            StartReading(0);
        }
        else if (_ended && _ready.Count == 0)
        {
            Seek(0);
        }
        (_timer ??= new(TimeSpan.FromMilliseconds(15), Avalonia.Threading.DispatcherPriority.Render, (_, _) => Tick())).Start();
        _out?.Play();
        _watch.Start();
        Playing = true;
    }

    public void Pause()
    {
        if (!Playing) return;
        _out?.Pause();
        _watch.Stop();
        Playing = false;
    }

    public void Seek(double seconds)
    {
        // Kept 0.05 s short of the end so there is still a picture to show; a clip shorter than
        // that seeks to 0.
        seconds = Math.Clamp(seconds, 0, Math.Max(0, Duration - 0.05));
        if (_source == null)
        {
            _source = _open();
            if (_source == null) return;
        }
        StopReading();
        _source.Seek(seconds);
        StartReading(seconds);

        if (!Playing)
        {
            // A frame has to be there to be looked at, and the pause has to
            // notice it: so the loop is run for a moment rather than a
            // picture dropped straight in, which races the loop and gets lost.
            _showNext = true;
            (_timer ??= new(TimeSpan.FromMilliseconds(15), Avalonia.Threading.DispatcherPriority.Render, (_, _) => Tick())).Start();
        }
        else _out?.Play();
        Position = seconds;
    }

    // ---- the reading thread ----------------------------------------------
    void StartReading(double from)
    {
        _from = from;
        _ended = false;
        _soundFrames = 0;
        // Paused, the watch stays at zero, so the clock reads exactly the seek point.
        _watch.Reset();
        if (Playing) _watch.Start();
        _hasSound = Info.HasSound && !SoundPlayer.Disabled && EnsureOutput();
        _sound?.ClearBuffer();
        _stop = false;
        // The thread keeps the source it started with, even if the field is cleared later.
        var source = _source!;
        _thread = new(() => Read(source)) { IsBackground = true, Name = "video preview" };
        _thread.Start();
    }

    void StopReading()
    {
        _stop = true;
        // Wait for the thread to be gone before the queue is emptied, or it could still add a
        // picture afterwards.
        _thread?.Join();
        _thread = null;
        lock (_gate) while (_ready.Count > 0) _spare.Push(_ready.Dequeue());
        _sound?.ClearBuffer();
    }

    bool EnsureOutput()
    {
        if (_out != null || (_sound != null && SoundPlayer.PreviewsOffline)) return true;
        try
        {
            _sound = new(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2))
            {
                BufferDuration = TimeSpan.FromSeconds(4),
                DiscardOnBufferOverflow = true,
                ReadFully = true,
            };
            // Offline there is no device: the sound only gathers here and is taken out through
            // TakeSound.
            if (SoundPlayer.PreviewsOffline) return true;
            IWavePlayer player;
            try { player = new WasapiOut(AudioClientShareMode.Shared, 60); player.Init(_sound); }
            catch { player = new WaveOutEvent { DesiredLatency = 120 }; player.Init(_sound); }
            _out = player;
            return true;
        }
        catch { _out = null; _sound = null; return false; }
    }

    void Read(IVideoSource source)
    {
        // Height follows the width and the clip's aspect, rounded, at least 2 and always even: 640
        // wide at 2.39 gives 267.8, so 268.
        int h = Math.Max(2, (int)Math.Round(_width / Info.Aspect)) & ~1;
        while (!_stop)
        {
            int held;
            lock (_gate) held = _ready.Count;
            double soundHeld = _sound != null && _hasSound ? _sound.BufferedDuration.TotalSeconds : 0;
            // Hold back at 8 pictures or 1.5 s of sound; the sound buffer holds 4 s and drops what
            // overflows, so staying well under it keeps samples from being lost.
            if (held >= 8 || soundHeld > 1.5) { Thread.Sleep(4); continue; }

            VideoPicture picture;
            lock (_gate) picture = _spare.Count > 0 ? _spare.Pop() : new VideoPicture(_width, h);

            bool got;
            try { got = source.Next(picture, _hasSound ? AddSound : null); }
            catch { got = false; }
            if (!got) { _ended = true; return; }
            lock (_gate) _ready.Enqueue(picture);
        }
    }

    /// Called from the decoding thread only.
    void AddSound(float[] samples, int frames)
    {
        if (_sound == null || _stop) return;
        // Two channels of 4-byte floats, so 8 bytes to a frame.
        int bytes = frames * 8;
        if (_bytes.Length < bytes) _bytes = new byte[bytes];
        Buffer.BlockCopy(samples, 0, _bytes, 0, bytes);
        _sound.AddSamples(_bytes, 0, bytes);
        Interlocked.Add(ref _soundFrames, frames);
    }

    double Clock()
    {
        if (_hasSound && _sound != null)
        {
            // Frames handed over minus frames still waiting (8 bytes each) is what has been heard:
            // 96000 given, 48000 bytes waiting, so 90000 frames, 1.875 s past the seek point.
            long played = Interlocked.Read(ref _soundFrames) - _sound.BufferedBytes / 8;
            // Until some sound has actually gone out, the wall clock stands in.
            if (played > 0) return _from + played / 48000.0;
        }
        return _from + _watch.Elapsed.TotalSeconds;
    }

    internal bool HasSound => _hasSound;

    /// Fills what the device asks for out of the sound that is sitting there.
    internal int TakeSound(float[] into)
    {
        if (_sound == null) return 0;
        var raw = new byte[into.Length * 4];
        // Rounded down to whole 8-byte frames so a frame is never split between two reads.
        int took = _sound.Read(raw, 0, Math.Min(raw.Length, _sound.BufferedBytes & ~7));
        Buffer.BlockCopy(raw, 0, into, 0, took);
        return took / 4;
    }

    internal void TickNow() => Tick();

    // ---- picking the picture for now -------------------------------------
    void Tick()
    {
        VideoPicture? pick = null;
        // Paused, nothing is due, so only a picture asked for by a seek is taken.
        double now = Playing ? Clock() : -1;

        lock (_gate)
        {
            // Late pictures are passed over to the newest one due; the ones skipped go back to be
            // reused.
            while (_ready.Count > 0
                   && (_showNext || _ready.Peek().Time <= now))
            {
                if (pick != null) _spare.Push(pick);
                pick = _ready.Dequeue();
                if (_showNext) break;       // after a seek: the one that was asked for
            }
        }

        if (pick != null)
        {
            Show(pick);
            lock (_gate) _spare.Push(pick);
            if (_showNext) { _showNext = false; if (!Playing) _timer?.Stop(); }
        }
        if (!Playing) return;

        Position = Math.Min(Duration, now);
        bool exhausted;
        lock (_gate) exhausted = _ready.Count == 0;
        if (_ended && exhausted)
        {
            // With a sound to follow, the clock can run a little ahead of what
            // is actually heard, so running out of pictures is not the end by
            // itself: the file or the sound has to be out first.
            if (now >= Duration - 0.05 || !_hasSound || _sound == null || _sound.BufferedBytes == 0)
            {
                Pause();
                Position = Duration;
                _timer?.Stop();
            }
        }
    }

    void Show(VideoPicture picture)
    {
        // Two bitmaps take turns so Frame is a different object each time and the change is always
        // announced.
        var target = _useA ? _a : _b;
        if (target == null || target.PixelSize.Width != picture.Width || target.PixelSize.Height != picture.Height)
        {
            target = picture.ToBitmap();
            if (_useA) _a = target; else _b = target;
        }
        else picture.CopyInto(target);
        _useA = !_useA;
        Frame = target;
    }

    public void Dispose()
    {
        if (_current == this) _current = null;
        _timer?.Stop();
        // Reading stops before the source is disposed, as the thread still uses it.
        StopReading();
        _out?.Stop();
        _out?.Dispose();
        _out = null;
        _source?.Dispose();
        _source = null;
    }

    public static void PauseAll() => _current?.Pause();
}
