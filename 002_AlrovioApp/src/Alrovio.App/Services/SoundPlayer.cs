using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Alrovio.Core.Sound;

namespace Alrovio.App.Services;

/// <summary>
/// A little mixer: each Play is a voice that reads its sample at its own
/// rate, so sounds can start and stop while others play over them, and each
/// can be played more than once at a time with its own volume and panning.
/// </summary>
public sealed class SoundPlayer : ISampleProvider, IDisposable
{
    /// <summary>
    /// Every voice is resampled to this 48 kHz stereo float format, and the log lines divide by
    /// 48000 directly.
    /// </summary>
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    /// <summary>When set, nothing plays unless the player is offline.</summary>
    public static bool Disabled { get; set; }

    public static bool PreviewsOffline { get; set; }

    /// <summary>
    /// When set, no output device is opened: the mix is only what the caller
    /// pulls through Read.
    /// </summary>
    public bool Offline { get; set; }

    /// <summary>What the output turned out to be called.</summary>
    public string OutputName { get; private set; } = "none";

    /// <summary>Everything mixed, as raw floats, when ALROVIO_SOUNDDUMP names a file.</summary>
    private static readonly BinaryWriter Dump;

    /// <summary>ALROVIO_SOUNDLOG=1 says what the player is doing: each voice's length, pitch and step, and every 25th pull's voices and positions.</summary>
    private static readonly bool Log;

    /// <summary>
    /// The environment is read once, when the type is first used. A dump path is created, or
    /// emptied if the file exists, at that moment.
    /// </summary>
    static SoundPlayer()
    {
        var path = Environment.GetEnvironmentVariable("ALROVIO_SOUNDDUMP");
        Dump = path is { Length: > 0 } ? new BinaryWriter(File.Create(path)) : null;
        Log = Environment.GetEnvironmentVariable("ALROVIO_SOUNDLOG") == "1";
    }

    /// <summary>Writes out what the dump holds so far.</summary>
    public static void FlushDump()
    {
        if (Dump != null)
        {
            lock (Dump)
            {
                Dump.Flush();
            }
        }
    }

    /// <summary>Why the output fell back or is silent, if it did.</summary>
    public string Problem { get; private set; }

    private long _voicesStarted;

    /// <summary>
    /// Increments happen under the voice lock. Interlocked.Read keeps the 64-bit read whole where
    /// longs are not read atomically.
    /// </summary>
    public long VoicesStarted => Interlocked.Read(ref _voicesStarted);

    /// <summary>
    /// What the output is, how much it played, and how loud it got.
    /// </summary>
    public string Report()
        => $"output: {OutputName}{(Problem != null ? " (" + Problem + ")" : "")}; "
        + $"voices started {_voicesStarted}; "
        + $"the device asked for {_asked / 2 / (double)WaveFormat.SampleRate:0.00} s; "
        + $"loudest sample {_peak:0.000}; "
        + $"master {Master:0.00}";

    /// <summary>
    /// One voice's worth of a sample, its pitch stepped up or down, panned
    /// across the stereo. At most 32 voices play at once; the oldest goes
    /// first. The tag is the same thing as Stop's.
    /// </summary>
    public void Play(SoundSample sample, int pitch, int volume, int pan, object tag = null,
        double from = 0)
    {
        // Ensure opens the device on the first Play. If that fails, Play returns without sound.
        // Disabled has no effect offline.
        if ((Disabled && !Offline) || sample.Pcm.Length == 0 || !Ensure())
        {
            return;
        }
        // A volume of 32767 is full scale, a gain of 1.
        var gain = volume / 32767f;
        // -32768..32768 across 0..pi/2, cos and sin so the two ears keep the level.
        var angle = (Math.Clamp(pan / 32768.0, -1, 1) + 1) * Math.PI / 4;
        // from is in seconds. A 22050 Hz sample at pitch 4096 steps 22050 / 48000 ≈ 0.459 source
        // samples per output frame, and pitch 8192 doubles that.
        var voice = new Voice
        {
            Pcm = sample.Pcm,
            Pos = Math.Max(0, from) * sample.Rate,
            // The output is 48 kHz; a sample is read at its own rate, scaled
            // by the pitch in 4096ths.
            Step = sample.Rate * (pitch / 4096.0) / WaveFormat.SampleRate,
            Left = (float)(gain * Math.Cos(angle) * Math.Sqrt(2)),
            Right = (float)(gain * Math.Sin(angle) * Math.Sqrt(2)),
            Tag = tag,
        };
        if (Log)
        {
            Console.WriteLine($"[sound] {_asked / 2 / 48000.0:0.00} s voice: "
                + $"{sample.Pcm.Length} samples at {sample.Rate} Hz = "
                + $"{(double)sample.Pcm.Length / sample.Rate:0.00} s, "
                + $"pitch {pitch}, step {voice.Step:0.0000}, volume {volume}, pan {pan}");
        }
        lock (_voices)
        {
            _voicesStarted++;
            _voices.Add(voice);
            // Index 0 is the earliest voice still playing, so the 33rd voice pushes it out.
            if (_voices.Count > 32)
            {
                _voices.RemoveAt(0);
            }
        }
    }

    public void Stop(object tag)
    {
        lock (_voices)
        {
            // Tags are compared with Equals, so Stop(null) ends every voice started without a tag.
            _voices.RemoveAll(v => Equals(v.Tag, tag));
        }
    }

    public void StopAll()
    {
        lock (_voices)
        {
            _voices.Clear();
        }
    }

    private bool Ensure()
    {
        // Offline needs no device. Once opening has failed, it is never tried again.
        if (_out is not null || Offline)
        {
            return true;
        }
        if (_failed)
        {
            return false;
        }
        try
        {
            // WASAPI shared mode, event driven, 40 ms latency.
            var wasapi = new WasapiOut(AudioClientShareMode.Shared, true, 40);
            if (Log) using (var devices = new MMDeviceEnumerator())
            {
                var device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                Console.WriteLine(
                    $"[sound] device {device.FriendlyName}: mix format {device.AudioClient.MixFormat}");
            }
            // Init hands this provider to the device, which then calls Read on its own thread.
            // That is why every use of _voices is locked.
            wasapi.Init(this);
            wasapi.Play();
            _out = wasapi;
            OutputName = "WASAPI (shared)";
        }
        catch (Exception ex)
        {
            // WASAPI can be refused where a plain waveOut still works.
            try
            {
                var waveOut = new WaveOutEvent { DesiredLatency = 90 };
                waveOut.Init(this);
                waveOut.Play();
                _out = waveOut;
                OutputName = "waveOut";
                Problem = "WASAPI didn't start: " + ex.Message;
            }
            catch (Exception inner)
            {
                // This failure is sticky: every later Play returns without sound.
                _failed = true;
                Problem = "no sound device could be opened: " + ex.Message + "; " + inner.Message;
                return false;
            }
        }
        return true;
    }

    /// <inheritdoc />
    public int Read(float[] buffer, int offset, int count)
    {
        // Voices add into the buffer, so it has to start at zero.
        for (var i = offset; i < offset + count; i++)
        {
            buffer[i] = 0;
        }
        // voicesBefore only feeds the log.
        int voicesBefore;
        lock (_voices)
        {
            voicesBefore = _voices.Count;
        }
        // Master is read once so that one pull uses one level throughout.
        var master = Master;
        lock (_voices)
        {
            // Walking backwards lets a finished voice be removed without skipping the next one.
            for (var v = _voices.Count - 1; v >= 0; v--)
            {
                var voice = _voices[v];
                var pcm = voice.Pcm;
                // Frames advance by 2 across left and right. With an odd count, the last float
                // stays zero.
                for (var i = offset; i + 1 < offset + count; i += 2)
                {
                    var at = (int)voice.Pos;
                    // Interpolation needs pcm[at + 1], so a voice ends one sample short of its
                    // end, and the rest of this buffer gets nothing from it.
                    if (at + 1 >= pcm.Length)
                    {
                        _voices.RemoveAt(v);
                        break;
                    }
                    var frac = (float)(voice.Pos - at);
                    // A straight line between the two samples beside the
                    // position: enough to keep the pitch steps smooth.
                    var mono = (pcm[at] + (pcm[at + 1] - pcm[at]) * frac) / 32768f * master;
                    buffer[i] += mono * voice.Left;
                    buffer[i + 1] += mono * voice.Right;
                    voice.Pos += voice.Step;
                }
            }
        }
        // Both log blocks see the same _reads value, and only the second advances it.
        if (Log && _reads % 25 == 0)
        {
            int voicesAfter;
            lock (_voices)
            {
                voicesAfter = _voices.Count;
            }
            var notSilent = 0;
            for (var i = offset; i < offset + count; i++)
            {
                if (buffer[i] != 0)
                {
                    notSilent++;
                }
            }
            var firstAt = -1;
            for (var i = offset; i < offset + count; i++)
            {
                if (buffer[i] != 0)
                {
                    firstAt = i;
                    break;
                }
            }
            Console.WriteLine($"[sound] request: buffer {buffer.Length}, offset {offset}, "
                + $"count {count}, voices {voicesBefore} -> {voicesAfter}, "
                + $"not silent {notSilent} from {firstAt}, thread "
                + Environment.CurrentManagedThreadId);
        }
        if (Log && _reads++ % 25 == 0)
        {
            lock (_voices)
            {
                Console.WriteLine(
                    $"[sound] {_asked / 2 / 48000.0:0.00} s: {_voices.Count} voices "
                    + string.Join(" ", _voices.Select(v => $"{v.Pos:0}/{v.Pcm.Length}")));
            }
        }
        // _asked counts floats of both channels, so 96000 of them make one second in Report.
        _asked += count;
        if (Dump != null)
        {
            lock (Dump)
            {
                for (var i = offset; i < offset + count; i++)
                {
                    Dump.Write(buffer[i]);
                }
            }
        }
        // The peak is taken before the soft curve, so it can exceed 1.
        for (var i = offset; i < offset + count; i++)
        {
            _peak = Math.Max(_peak, Math.Abs(buffer[i]));
        }
        // A soft curve past 0.7 of full scale compresses loud peaks instead
        // of clipping them; tanh's slope at zero is 1, so the curve meets
        // the straight line with no kink, and the level under 0.7 is untouched.
        for (var i = offset; i < offset + count; i++)
        {
            var v = buffer[i];
            var a = Math.Abs(v);
            if (a > 0.7f)
            {
                // The result stays under 1. For example, a = 1.0 gives 0.7 + 0.3·tanh(1) ≈ 0.928.
                buffer[i] = Math.Sign(v) * (0.7f + 0.3f * (float)Math.Tanh((a - 0.7f) / 0.3f));
            }
        }
        // Read always returns the full count, so the output never reaches the end of the stream
        // and plays silence when there are no voices.
        return count;
    }

    public void Dispose()
    {
        // After this, the next Play opens a new device, since _out is null and _failed is
        // unchanged.
        _out?.Stop();
        _out?.Dispose();
        _out = null;
    }

    private sealed class Voice
    {
        public required short[] Pcm;
        /// <summary>
        /// Pos counts source samples and is fractional. It starts at 0 unless from sets it.
        /// </summary>
        public double Pos;
        public required double Step;
        public required float Left, Right;
        public object Tag;
    }

    private IWavePlayer _out;
    private readonly List<Voice> _voices = [];
    private bool _failed;

    /// <summary>How many samples the device pulled so far, both channels together.</summary>
    private long _asked;

    /// <summary>Pulls so far; every 25th is logged.</summary>
    private long _reads;

    /// <summary>The loudest output sample so far, before the soft curve.</summary>
    private float _peak;

    /// <summary>The whole mix's level.</summary>
    public float Master { get; set; } = 0.8f;
}
