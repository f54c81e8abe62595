using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Alrovio.App.Services;

/// <summary>A music preview: one 48 kHz stereo buffer, played over one or more
/// stretches back to back, with NAudio calling Read() for the samples.</summary>
public sealed class MusicPlayback : ISampleProvider, IDisposable
{
    // Every live player, so StopAll can reach them.
    static readonly List<MusicPlayback> All = new();

    readonly object _gate = new();
    readonly short[] _pcm;                        // interleaved stereo, 48 kHz
    (long, long)[] _stretches = [];               // pcm frames, [from, to) each
    int _stretch;

    // Stops fade out so the song doesn't cut mid-sample.
    // Gone fully flags _playing false.
    const float FadeStep = 1f / 240;              // full fade over 240 frames = 5 ms
    float _fade = 1f;

    /// Not copied: <paramref name="stereo"/> is kept as it is.
    /// Interleaved stereo at <see cref="MusicMedia.Rate"/>.
    public MusicPlayback(short[] stereo)
    {
        _pcm = stereo;
        lock (All) All.Add(this);
    }

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(MusicMedia.Rate, 2);
    long _pos;
    bool _playing, _stopping;
    IWavePlayer? _out;
    bool _failed;

    public long Frames => _pcm.Length / 2;
    public double Seconds => Frames / (double)MusicMedia.Rate;

    /// True while the stretches are sounding.
    public bool Playing { get { lock (_gate) return _playing && !_stopping; } }

    /// Where playback is now, in seconds from the start of the song.
    public double Position { get { lock (_gate) return _pos / (double)MusicMedia.Rate; } }

    /// Stops every music preview, so two preview buttons don't talk
    /// over each other.
    public static void StopAll()
    {
        List<MusicPlayback> players;
        lock (All) players = All.ToList();
        foreach (var player in players) player.Stop();
    }

    /// <summary>
    /// Clamped to [0, Frames], so a seek past the end parks on the last frame; at 48 kHz, 2.5 s
    /// lands on frame 120000.
    /// </summary>
    public void Seek(double seconds) { lock (_gate) _pos = Math.Clamp((long)(seconds * MusicMedia.Rate), 0, Frames); }

    /// Stops: with an output the sound fades out first, without one it
    /// stops at once.
    public void Stop()
    {
        lock (_gate)
        {
            // With no output, Read is never called, so a fade would never finish and _playing
            // would stay true.
            if (_out is null)
                _playing = false;
            else if (_playing)
                _stopping = true;
        }
    }

    /// Starts playing — and stops anything already playing first.
    public void Play(params (double from, double to)[] stretches)
    {
        // This player is stopped here as well; the lock below clears its _stopping so it is not
        // faded out.
        StopAll();
        // Videos are paused too, on the UI thread.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            VideoPlayback.PauseAll();
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(VideoPlayback.PauseAll);
        lock (_gate)
        {
            // Only 'to' is capped at Frames. A stretch whose start is at or past its end is
            // skipped in Read.
            _stretches = stretches.Select(r => ((long)Math.Round(r.from * MusicMedia.Rate),
                Math.Min(Frames, (long)Math.Round(r.to * MusicMedia.Rate)))).ToArray();
            _stretch = 0;
            _pos = _stretches.Length > 0 ? _stretches[0].Item1 : 0;
            // _playing is true only with at least one stretch, which Read relies on when it
            // indexes _stretches.
            _playing = _stretches.Length > 0;
            _stopping = false;
            // Zero makes every start fade in over 240 frames rather than click.
            _fade = 0;
        }
        Ensure();
    }

    void Ensure()
    {
        // Once both outputs have thrown, _failed stops later plays from trying again.
        if (_out is not null || _failed || SoundPlayer.Disabled) return;
        if (SoundPlayer.PreviewsOffline) { _offline = true; return; }
        // WASAPI first, WinMM when that fails.
        try
        {
            var wasapi = new WasapiOut(AudioClientShareMode.Shared, true, 60);
            wasapi.Init(this);
            wasapi.Play();
            _out = wasapi;
        }
        catch { try { var waveOut = new WaveOutEvent(); waveOut.DesiredLatency = 120; waveOut.Init(this); waveOut.Play(); _out = waveOut; } catch { _failed = true; } }
    }

    /// The players that are sounding right now.
    internal static List<MusicPlayback> PlayingNow()
    {
        lock (All) return All.Where(p => p.Playing).ToList();
    }

    /// Started with previews offline: nobody to hear it.
    bool _offline;

    /// True once there is an output, or previews are offline.
    internal bool HasOutput => _out is not null || _offline;

    /// ISampleProvider — NAudio asks until the stretches are over, then silence
    public int Read(float[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            int written = 0;
            while (written < count && _playing)
            {
                // The end is exclusive, so the frame at Item2 is never played.
                if (_pos >= _stretches[_stretch].Item2)
                {
                    if (++_stretch >= _stretches.Length) { _playing = false; break; }
                    _pos = _stretches[_stretch].Item1;
                    continue;
                }
                if (_stopping)
                {
                    _fade -= FadeStep;
                    if (_fade <= 0) { _fade = 0; _playing = _stopping = false; break; }
                }
                else if (_fade < 1) _fade = Math.Min(1, _fade + FadeStep);
                // 16384 at full fade gives 16384 / 32768 * 0.8 = 0.4.
                buffer[offset + written++] = _pcm[_pos * 2] / 32768f * 0.8f * _fade;
                buffer[offset + written++] = _pcm[_pos * 2 + 1] / 32768f * 0.8f * _fade;
                _pos++;
            }
            while (written < count) buffer[offset + written++] = 0;   // a quiet end
        }
        // Always reports the whole count, with silence after the end, so the output device keeps
        // running.
        return count;
    }

    /// Leaves the pool, stops and lets go of the output.
    public void Dispose()
    {
        // Leaving All first means StopAll can no longer reach a player being torn down.
        lock (All) All.Remove(this);
        Stop();
        _out?.Stop(); _out?.Dispose(); _out = null;
    }
}
