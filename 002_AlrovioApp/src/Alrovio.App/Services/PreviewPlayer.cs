using NAudio.CoreAudioApi;
using NAudio.Wave;

using Alrovio.Core.Sound;

namespace Alrovio.App.Services;

/// <summary>
/// Plays a theme's sound with NAudio. It is a sample source fed to a WasapiOut that asks for 40 ms of
/// audio at a time, so play, pause, and seeking are instant. If WasapiOut can't be opened it falls back
/// to WaveOutEvent.
/// It outlives the page on purpose, so music keeps playing while you pick another theme. Owner is whichever page
/// loaded it, lest a page unloading stops the song another page is playing.
/// </summary>
public sealed class PreviewPlayer : ISampleProvider
{
    public static PreviewPlayer Shared { get; } = new();

    readonly object _lock = new();
    IWavePlayer? _out;
    bool _failed;
    SoundSample? _sound;
    double _position; // in frames, of the playing file
    bool _playing;

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    public object? Owner { get; private set; }

    /// <summary>Loads a sound and stops whatever was playing. Owner is whoever asked for it.</summary>
    public void Load(SoundSample sound, object owner)
    {
        lock (_lock)
        {
            _sound = sound;
            _position = 0;
            _playing = false;
            Owner = owner;
        }
    }

    public void Play()
    {
        if (!Ensure()) return;
        lock (_lock)
        {
            if (_sound != null && _position >= _sound.Pcm.Length) _position = 0;
            _playing = _sound != null;
        }
    }

    public void Pause()
    {
        lock (_lock) _playing = false;
    }

    /// <summary>Stops the song, but only if owner is the one that loaded it.</summary>
    public void Unload(object owner)
    {
        lock (_lock)
        {
            // Reference equality: a page that did not load the current sound cannot stop it.
            if (Owner != owner) return;
            _sound = null;
            _playing = false;
            Owner = null;
        }
    }

    /// <summary>Seeks to the given position in seconds. Instant, because the pull hands over audio a
    /// part of a second at a time and asks for more when it is gone.</summary>
    public void Seek(double seconds)
    {
        lock (_lock)
            if (_sound != null)
                _position = Math.Clamp(seconds * _sound.Rate, 0, _sound.Pcm.Length);
    }

    public bool Playing { get { lock (_lock) return _playing; } }
    /// <summary>Where it has got to, in seconds, of the sound it has loaded.</summary>
    public double Position { get { lock (_lock) return _sound == null ? 0 : _position / _sound.Rate; } }
    /// <summary>How long it is, in seconds.</summary>
    public double Length { get { lock (_lock) return _sound == null ? 0 : (double)_sound.Pcm.Length / _sound.Rate; } }

    /// <summary>Fills a buffer with the next bit of it, stereo float at 48 kHz. This is what the pull asks
    /// for, every 40 ms or so, and it writes silence until there is a song.</summary>
    public int Read(float[] buffer, int offset, int count)
    {
        lock (_lock)
        {
            // Stereo is interleaved, two floats per frame. Each Pcm value is written to both
            // channels.
            var frames = count / 2;
            if (!_playing || _sound == null)
            {
                // Returns the full count even when silent, so the output never sees an end of
                // stream and keeps pulling.
                for (var i = offset; i < offset + count; i++) buffer[i] = 0;
                return count;
            }
            var pcm = _sound.Pcm;
            // Source frames advanced per output frame. A 44100 Hz sound steps 44100 / 48000 =
            // 0.91875, so it plays at its own pitch on the 48 kHz output.
            var step = _sound.Rate / 48000.0;
            for (var i = 0; i < frames; i++)
            {
                float s = 0;
                var at = (int)_position;
                if (at + 1 < pcm.Length)
                {
                    var frac = _position - at;
                    // Linear interpolation between the two frames around _position, scaled from
                    // the 16-bit range to -1..1.
                    s = (float)((pcm[at] + (pcm[at + 1] - pcm[at]) * frac) / 32768.0);
                }
                else if (at < pcm.Length) s = pcm[at] / 32768f;
                buffer[offset + 2 * i] = s;
                buffer[offset + 2 * i + 1] = s;
                if (_playing)
                {
                    _position += step;
                    // Parking at the end, rather than past it, lets Play restart from 0. The rest
                    // of this buffer reads nothing and stays silent.
                    if (_position >= pcm.Length) { _position = pcm.Length; _playing = false; }
                }
            }
            return count;
        }
    }

    bool Ensure()
    {
        if (_out != null) return true;
        // A failed open is remembered, so Play does not retry both devices every time.
        if (_failed) return false;
        // Exclusive mode first; a device that won't give it falls back to WaveOutEvent.
        try
        {
            var player = new WasapiOut(AudioClientShareMode.Exclusive, true, 40);
            player.Init(this);
            player.Play();
            _out = player;
        }
        catch
        {
            try
            {
                var player = new WaveOutEvent { DesiredLatency = 90 };
                player.Init(this);
                player.Play();
                _out = player;
            }
            catch
            {
                _failed = true;
                return false;
            }
        }
        return true;
    }
}
