using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Alrovio.App.Services;

/// <summary>A recording someone chose (a wrestler's line), read as one channel at 48 kHz: through the music reader
/// when FFmpeg is there, else as a WAV file.</summary>
public static class RecordingReader
{
    /// <summary>The files offered in the file dialog.</summary>
    public static IReadOnlyList<string> Patterns { get; } = [.. MusicFileLibrary.Extensions.Select(e => "*" + e)];

    /// <summary>The recording, mono, 48 kHz, from -1 to 1.</summary>
    public static float[] ReadMono48k(string path)
    {
        if (VideoFfmpeg.Ready(null) && MusicMedia.Decode(path, out _) is { } stereo)
        {
            var mono = new float[stereo.Length / 2];
            for (var i = 0; i < mono.Length; i++) mono[i] = (stereo[2 * i] + stereo[2 * i + 1]) / 65536f;
            return mono;
        }
        using var reader = new WaveFileReader(path);
        ISampleProvider samples = reader.ToSampleProvider();
        if (samples.WaveFormat.Channels == 2) samples = new StereoToMonoSampleProvider(samples);
        else if (samples.WaveFormat.Channels != 1) throw new InvalidDataException("it has more than two channels.");
        if (samples.WaveFormat.SampleRate != 48000) samples = new WdlResamplingSampleProvider(samples, 48000);
        var all = new List<float>();
        var buffer = new float[48000];
        for (int n; (n = samples.Read(buffer, 0, buffer.Length)) > 0;) all.AddRange(buffer.AsSpan(0, n));
        return [.. all];
    }
}
