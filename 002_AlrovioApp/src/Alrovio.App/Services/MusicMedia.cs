using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace Alrovio.App.Services;

/// <summary>A music document as the library should see it: what it sounds like,
/// how long it is, what it is called.</summary>
public sealed record MusicInfo(
    double Seconds, int Rate, int Channels, string Format,
    string Artist, string Title, string Album)
{
    /// <summary>
    /// VideoShapes.Clock formats the length; Seconds is 0 when the container gives no duration.
    /// </summary>
    public string LengthText => VideoShapes.Clock(Seconds);
    public string Line =>
        $"{Format} · {Rate / 1000.0:0.#} kHz · " +
        (Channels == 1 ? "mono" : Channels == 2 ? "stereo" : $"{Channels} channels");
}

/// Reads what music is and, through libswresample, puts it in the one shape the
/// game wants: 48 kHz, stereo, 16-bit.
public static unsafe partial class MusicMedia
{
    /// The one rate everything is resampled to.
    public const int Rate = 48000;

    /// Reads one tag from a metadata dictionary, or null when it is missing.
    static string? Tag(AVDictionary* tags, string key)
    {
        var entry = av_dict_get(tags, key, null, 0);
        // The tag value is a UTF-8 C string owned by the dictionary, so it is copied out as a
        // managed string.
        return entry is null ? null : Marshal.PtrToStringUTF8((nint)entry->value);
    }

    /// null and <c>why</c> when there is nothing here worth putting in the game.
    /// The audio track ffmpeg picks as the best one is the one taken.
    ///
    /// Tags are looked up first on the file, then on that audio stream.
    public static MusicInfo? Probe(string file, out string why)
    {
        why = "";
        AVFormatContext* f = null;
        var r = avformat_open_input(&f, file, null, null);
        // When opening fails there is no context to close, so this returns before the try.
        if (r < 0) { why = "can't be opened (" + VideoFfmpeg.Error(r) + ")"; return null; }
        try
        {
            if (avformat_find_stream_info(f, null) < 0) { why = "can't be read"; return null; }
            var stream = av_find_best_stream(f, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, null, 0);
            if (stream < 0) { why = "has no sound in it"; return null; }
            var s = f->streams[stream];
            if (avcodec_find_decoder(s->codecpar->codec_id) is null)
            { why = "has sound the game can't decode"; return null; }
            var formatTags = f->metadata;
            var streamTags = s->metadata;
            // Tags on the file win over tags on the stream. A tag found in neither gives "", not
            // null.
            string Name(string key) => Tag(formatTags, key) ?? Tag(streamTags, key) ?? "";
            return new MusicInfo(
                f->duration > 0 ? f->duration / 1e6 : 0,
                s->codecpar->sample_rate,
                s->codecpar->ch_layout.nb_channels,
                Path.GetExtension(file).TrimStart('.').ToLowerInvariant(),
                Name("artist"), Name("title"), Name("album"));
        }
        finally { avformat_close_input(&f); }
    }

    /// 48 kHz interleaved stereo from interleaved 16-bit input of any rate and
    /// channel count. Null when the resampler can't be set up or gives nothing.
    public static short[]? Resample(short[] input, int rate, int channels)
    {
        SwrContext* resampler = null;
        AVChannelLayout inLayout, outLayout;
        av_channel_layout_default(&inLayout, channels);
        av_channel_layout_default(&outLayout, 2);
        try
        {
            if (swr_alloc_set_opts2(&resampler, &outLayout, AVSampleFormat.AV_SAMPLE_FMT_S16, Rate,
                    &inLayout, AVSampleFormat.AV_SAMPLE_FMT_S16, rate, 0, null) < 0 || swr_init(resampler) < 0)
                return null;
            // Frames are samples per channel. A trailing partial frame is dropped, and channels
            // must be at least 1.
            int frames = input.Length / channels;
            // swr_get_out_samples gives an upper bound in frames; 64 frames of slack are added,
            // then ×2 for stereo. About 44100 input frames at 44.1 kHz give roughly 48000 frames,
            // so roughly 96128 shorts.
            var made = new short[(swr_get_out_samples(resampler, frames) + 64) * 2];
            int n;
            fixed (short* i = input, o = made)
            {
                var ip = (byte*)i; var op = (byte*)o;
                // Capacity and input count are both in frames, not shorts.
                n = swr_convert(resampler, &op, made.Length / 2, &ip, frames);
            }
            if (n <= 0) return null;
            // Trimmed to the n frames actually written, two shorts each.
            Array.Resize(ref made, n * 2);
            return made;
        }
        finally { swr_free(&resampler); }
    }

    /// One peak byte per slice of the song, 0..255.
    public static byte[] Peaks(short[] stereo, int count = 2000)
    {
        var made = new byte[count];
        int n = stereo.Length / 2;
        for (int i = 0; i < count; i++)
        {
            // The bounds are computed in long because n × i can pass int.MaxValue on long songs.
            // When count is above n, some slices are empty and stay 0.
            long from = n * (long)i / count, to = n * (long)(i + 1) / count;
            int peak = 0;
            // The step reads at most about 512 frames per slice, so the cost stays bounded on long
            // songs.
            for (long s = from; s < to; s += Math.Max(1L, (to - from) / 512))
                peak = Math.Max(peak, Math.Max(Math.Abs((int)stereo[s * 2]), Math.Abs((int)stereo[s * 2 + 1])));
            // The sample is widened to int before Math.Abs so -32768 does not overflow. 32767 >> 7
            // = 255 and 32768 >> 7 = 256, so the result is clamped.
            made[i] = (byte)Math.Min(255, peak >> 7);
        }
        return made;
    }

    /// <summary>
    /// State shared by the decode loop, passed by ref so helpers update the caller's copy.
    /// </summary>
    struct Conversion
    {
        public SwrContext* resampler;
        public short[] made;
        public int used;
        public AVFrame* picked;
        public AVCodecContext* decoding;
    }

    static void DrainFrames(ref Conversion conversion)
    {
        // Receives until the decoder reports it needs more input or is done. Each frame is
        // unreferenced so picked can be filled again.
        while (avcodec_receive_frame(conversion.decoding, conversion.picked) >= 0)
        {
            mkf((*conversion.picked).extended_data, (*conversion.picked).nb_samples, ref conversion);
            av_frame_unref(conversion.picked);
        }
    }
}
