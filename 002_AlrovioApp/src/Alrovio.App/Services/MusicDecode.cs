/*
 * Decodes a song's best audio stream with FFmpeg into one short array of interleaved 16-bit stereo
 * at Rate. Decode opens the file, sets up the decoder and a resampler, reads every packet, and
 * runs DrainFrames after each accepted packet and once more after flushing the decoder. mkf(null,
 * 0) then empties the resampler, and the array is trimmed to what was written. A Conversion value
 * carries the resampler, frame, decoder, output array and its used count between these calls. The
 * finally block frees every FFmpeg object whichever step failed.
 */
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace Alrovio.App.Services;

/// The other half of MusicMedia: a whole song decoded into the game's one shape.
public static unsafe partial class MusicMedia
{
    /// The best audio track of <c>file</c> as 48 kHz interleaved stereo, or null and <c>why</c>.
    public static short[]? Decode(string file, out string why)
    {
        why = "";
        AVFormatContext* f = null;
        var r = avformat_open_input(&f, file, null, null);
        // This returns before the try block, when the packet and frame are not yet allocated.
        if (r < 0) { why = "can't be opened (" + VideoFfmpeg.Error(r) + ")"; return null; }
        AVCodecContext* decoding = null;
        SwrContext* resampler = null;
        var packet = av_packet_alloc();
        var picked = av_frame_alloc();
        try
        {
            if (avformat_find_stream_info(f, null) < 0) { why = "can't be read"; return null; }
            var stream = av_find_best_stream(f, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, null, 0);
            if (stream < 0) { why = "has no sound in it"; return null; }
            var s = f->streams[stream];
            var codec = avcodec_find_decoder(s->codecpar->codec_id);
            if (codec is null) { why = "has sound the game can't decode"; return null; }
            decoding = avcodec_alloc_context3(codec);
            if (avcodec_parameters_to_context(decoding, s->codecpar) < 0 || avcodec_open2(decoding, codec, null) < 0)
            { why = "has sound the game can't decode"; return null; }

            AVChannelLayout outLayout;
            av_channel_layout_default(&outLayout, 2);
            if (swr_alloc_set_opts2(&resampler, &outLayout, AVSampleFormat.AV_SAMPLE_FMT_S16, Rate,
                    &decoding->ch_layout, decoding->sample_fmt, decoding->sample_rate, 0, null) < 0
                || swr_init(resampler) < 0)
            { why = "can't be put into 48 kHz stereo"; return null; }

            // The duration is in microseconds. The starting size is two shorts per sample plus one
            // second of slack: 180 s at 48000 gives 17,328,000 shorts, at least 65536 and at most
            // int.MaxValue / 4.
            var seconds = f->duration > 0 ? f->duration / 1e6 : 0;
            var c = new Conversion
            {
                resampler = resampler, picked = picked, decoding = decoding,
                made = new short[Math.Max(1 << 16, (int)Math.Min(int.MaxValue / 4, seconds * Rate * 2 + Rate))],
            };
            while (av_read_frame(f, packet) >= 0)
            {
                if (packet->stream_index == stream && avcodec_send_packet(decoding, packet) >= 0)
                    DrainFrames(ref c);
                av_packet_unref(packet);
            }
            // A null packet makes the decoder hand out the frames it still holds.
            avcodec_send_packet(decoding, null);
            DrainFrames(ref c);
            mkf(null, 0, ref c);
            if (c.used == 0) { why = "has no sound in it"; return null; }
            Array.Resize(ref c.made, c.used);
            return c.made;
        }
        finally
        {
            swr_free(&resampler);
            avcodec_free_context(&decoding);
            av_frame_free(&picked);
            av_packet_free(&packet);
            avformat_close_input(&f);
        }
    }

    /// One frame of <c>samples</c> (none: what the resampler still holds) converted onto the end of the output.
    static void mkf(byte** data, int samples, ref Conversion c)
    {
        // This is the most the resampler can put out for this input plus what it has buffered. The
        // array at least doubles, so room * 2 shorts always fit.
        int room = swr_get_out_samples(c.resampler, samples);
        if (room <= 0) return;
        if (c.used + room * 2 > c.made.Length)
            Array.Resize(ref c.made, Math.Max(c.made.Length * 2, c.used + room * 2));
        int n;
        fixed (short* o = c.made)
        {
            var op = (byte*)(o + c.used);
            n = swr_convert(c.resampler, &op, room, data, samples);
        }
        // n counts samples per channel, two shorts each, and a negative error adds nothing.
        if (n > 0) c.used += n * 2;
    }
}
