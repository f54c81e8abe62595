using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Alrovio.Core.Sound;

namespace Alrovio.App.Services;

/// <summary>One in a library: a file open and read, or one of the game's
/// own movies open at a point.</summary>
public interface IVideoSource : IDisposable
{
    VideoInfo Info { get; }

    /// <summary>The next picture, its sound too where there is one.
    /// Both come in order, as the machine would hand them.</summary>
    bool Next(VideoPicture into, Action<float[], int>? sound);

    /// <summary>Back to <paramref name="seconds"/>: whatever comes after plays on from there.</summary>
    void Seek(double seconds);
}

/// <summary>One file, open through the library's own FFmpeg.</summary>
public sealed unsafe partial class FileVideoSource : IVideoSource
{
    FFmpeg.AutoGen.AVFormatContext* _format;
    FFmpeg.AutoGen.AVCodecContext* _video, _audio;
    FFmpeg.AutoGen.SwsContext* _scale;
    FFmpeg.AutoGen.SwrContext* _resample;
    FFmpeg.AutoGen.AVPacket* _packet;
    FFmpeg.AutoGen.AVFrame* _frame;
    double _videoBase, _audioBase;      // one of an FFmpeg stream's tick, in seconds
    bool _ended;

    public VideoInfo Info { get; private set; } = null!;
    int _videoStream = -1, _audioStream = -1;
    double _skipUntil = -1;             // while there's "before" to play
    float[] _soundBuffer = new float[8192];

    FileVideoSource() { }

    /// <summary>The file, or why not. <paramref name="decodeSound"/>:
    /// the library reads the shape and the length, not the sound.</summary>
    public static FileVideoSource? Open(string file, out string? why, bool decodeSound = true)
    {
        why = "";
        var source = new FileVideoSource();
        try
        {
            // Dispose frees only the pointers that are set, so a source that opened part way is
            // released.
            if (!source.OpenInner(file, decodeSound, out why)) { source.Dispose(); return null; }
            return source;
        }
        catch (Exception ex)
        {
            why = ex.Message;
            source.Dispose();
            return null;
        }
    }

    /// <summary>Open a codec on one of <paramref name="stream"/>'s parameters,
    /// freeing alone what fails.</summary>
    static bool OpenCodec(FFmpeg.AutoGen.AVStream* stream, out FFmpeg.AutoGen.AVCodecContext* context)
    {
        context = null;
        var codec = FFmpeg.AutoGen.ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
        if (codec is null) return false;
        var found = FFmpeg.AutoGen.ffmpeg.avcodec_alloc_context3(codec);
        if (found is null) return false;
        if (FFmpeg.AutoGen.ffmpeg.avcodec_parameters_to_context(found, stream->codecpar) < 0)
        {
            FFmpeg.AutoGen.ffmpeg.avcodec_free_context(&found);
            return false;
        }
        found->thread_count = 0;                        // FFmpeg picks the thread count
        if (FFmpeg.AutoGen.ffmpeg.avcodec_open2(found, codec, null) < 0)
        {
            FFmpeg.AutoGen.ffmpeg.avcodec_free_context(&found);
            return false;
        }
        context = found;
        return true;
    }

    /// <summary>One decoded picture, as BGRA, into
    /// <paramref name="into"/>'s shape.</summary>
    void Scale(VideoPicture into)
    {
        // The cached context is reused while the frame's size and format and the target's stay the
        // same, and rebuilt when they change.
        _scale = FFmpeg.AutoGen.ffmpeg.sws_getCachedContext(_scale,
            _frame->width, _frame->height, (FFmpeg.AutoGen.AVPixelFormat)_frame->format,
            into.Width, into.Height, FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_BGRA,
            FFmpeg.AutoGen.ffmpeg.SWS_BILINEAR, null, null, null);
        if (_scale is null) return;
        var planes = new byte*[FFmpeg.AutoGen.ffmpeg.AV_NUM_DATA_POINTERS];
        var strides = new int[FFmpeg.AutoGen.ffmpeg.AV_NUM_DATA_POINTERS];
        for (uint i = 0; i < FFmpeg.AutoGen.ffmpeg.AV_NUM_DATA_POINTERS; i++)
        { planes[i] = _frame->data[i]; strides[i] = _frame->linesize[i]; }
        fixed (byte* pixels = into.Pixels)
        {
            // BGRA is a single packed plane, so only the first destination pointer and stride are
            // used.
            var dest = new byte*[] { pixels, null, null, null };
            var stride = new int[] { into.Width * 4, 0, 0, 0 };
            FFmpeg.AutoGen.ffmpeg.sws_scale(_scale, planes, strides, 0, _frame->height, dest, stride);
        }
    }

    public void Dispose()
    {
        // Each pointer is nulled after freeing, so a second Dispose does nothing. The format
        // context is closed last.
        if (_frame is not null) { var f = _frame; FFmpeg.AutoGen.ffmpeg.av_frame_free(&f); _frame = null; }
        if (_packet is not null) { var p = _packet; FFmpeg.AutoGen.ffmpeg.av_packet_free(&p); _packet = null; }
        if (_scale is not null) { FFmpeg.AutoGen.ffmpeg.sws_freeContext(_scale); _scale = null; }
        if (_resample is not null) { var r = _resample; FFmpeg.AutoGen.ffmpeg.swr_free(&r); _resample = null; }
        if (_video is not null) { var c = _video; FFmpeg.AutoGen.ffmpeg.avcodec_free_context(&c); _video = null; }
        if (_audio is not null) { var c = _audio; FFmpeg.AutoGen.ffmpeg.avcodec_free_context(&c); _audio = null; }
        if (_format is not null) { var f = _format; FFmpeg.AutoGen.ffmpeg.avformat_close_input(&f); _format = null; }
    }
}

/// <summary>One of the game's own movies: <c>MPEG2VIDEO.PSS</c> with sound
/// in <c>SOUND.PSS</c>, read one block at a time into the recomp's decoders.</summary>
public sealed unsafe class GameMovieSource : IVideoSource
{
    /// <summary>
    /// 29.97 pictures a second.
    /// </summary>
    const double Fps = 30000.0 / 1001;

    readonly FileStream _file;
    readonly List<(long Offset, int Size, char Type)> _chunks = new();
    readonly List<int> _pictureChunks = new();      // each one's place in _chunks
    FFmpeg.AutoGen.AVCodecContext* _video;
    FFmpeg.AutoGen.AVPacket* _packet;
    FFmpeg.AutoGen.AVFrame* _frame;
    FFmpeg.AutoGen.SwsContext* _scale;
    FFmpeg.AutoGen.SwrContext* _resample;

    int _rate = 22050, _channels = 1;
    (int H0, int H1)[] _history = Array.Empty<(int, int)>();
    float[] _soundBuffer = new float[16384];

    int _next;                  // the next chunk to send
    int _pictureIndex;          // pictures fed since it began
    int _shown;                 // pictures taken out, counted alike
    int _skipPictures;          // shown and then set down
    double _skipSound;          // every sound's block before this goes the same
    double _soundTime;          // where the next block begins, where it has been
    bool _flushed;

    public VideoInfo Info { get; }

    /// <summary>Open a <c>.pss</c>, or why not: it's a range of chunks in a
    /// <c>CONTENTS</c> file and nothing more, so the machine's own parser reads it.</summary>
    public static GameMovieSource? Open(string path, out string? why)
    {
        why = "";
        FileStream? file = null;
        try
        {
            file = File.OpenRead(path);
            var chunks = new List<(long Offset, int Size, char Type)>();
            var head = new byte[8];
            long at = 0;
            // Each chunk starts with an 8-byte head whose size, read at byte 4, counts the head
            // too. A size under 8 would stop the walk moving forward. A size running past the file
            // means the rest is unreadable. Either ends the list.
            while (at + 8 <= file.Length)
            {
                file.Position = at;
                file.ReadExactly(head);
                int size = BitConverter.ToInt32(head, 4);
                if (size < 8 || at + size > file.Length) break;
                // "MP" chunks hold pictures. "SC" chunks are typed by their third byte, and
                // anything else is '?'.
                char type = head[0] == 'M' && head[1] == 'P' ? 'M'
                            : head[0] == 'S' && head[1] == 'C' ? (char)head[2] : '?';
                chunks.Add((at, size, type));
                at += size;
            }
            int pictures = chunks.Count(c => c.Type == 'M');
            if (pictures == 0) { why = "has no pictures"; file.Dispose(); return null; }

            var movie = new GameMovieSource(file,
                new VideoInfo(640, 448, 4d / 3, Fps, pictures / Fps,
                              chunks.Any(c => c.Type == 'D'), "mpeg2video"));
            movie._chunks.AddRange(chunks);
            for (int i = 0; i < chunks.Count; i++) if (chunks[i].Type == 'M') movie._pictureChunks.Add(i);
            if (!movie.Start(out why)) { movie.Dispose(); return null; }
            return movie;
        }
        catch (Exception ex)
        {
            why = ex.Message;
            file?.Dispose();
            return null;
        }
    }

    GameMovieSource(FileStream file, VideoInfo info) { _file = file; Info = info; }

    bool Start(out string why)
    {
        why = "";
        var codec = FFmpeg.AutoGen.ffmpeg.avcodec_find_decoder(FFmpeg.AutoGen.AVCodecID.AV_CODEC_ID_MPEG2VIDEO);
        if (codec is null) { why = "the recomp's FFmpeg has no MPEG-2 decoder"; return false; }
        _video = FFmpeg.AutoGen.ffmpeg.avcodec_alloc_context3(codec);
        _video->thread_count = 1;
        if (FFmpeg.AutoGen.ffmpeg.avcodec_open2(_video, codec, null) < 0)
        { why = "the MPEG-2 decoder couldn't start"; return false; }
        _packet = FFmpeg.AutoGen.ffmpeg.av_packet_alloc();
        _frame = FFmpeg.AutoGen.ffmpeg.av_frame_alloc();

        // The shape sound comes out as: what the chunk says it is, into stereo
        var header = _chunks.FirstOrDefault(c => c.Type == 'H');
        if (header.Size > 12)
        {
            var block = Read(header.Offset + 8, header.Size - 8);
            if (block.Length > 4 && block[0] == 'P' && block[1] == 'T')
            {
                // After "PT" and two more bytes comes a list of id, length, then a big-endian
                // value; 0xFF ends it. For example, 0x84 0x02 0x56 0x22 sets the rate to 22050.
                // Ids 0xFC–0xFE carry no length or value.
                int p = 4;
                while (p < block.Length)
                {
                    byte id = block[p++];
                    if (id == 0xFF) break;
                    if (id >= 0xFC && id <= 0xFE || p >= block.Length) continue;
                    int n = block[p++], value = 0;
                    for (int i = 0; i < n && p + i < block.Length; i++) value = (value << 8) | block[p + i];
                    p += n;
                    if (id == 0x84) _rate = value;
                    else if (id == 0x82) _channels = Math.Clamp(value, 1, 2);
                }
            }
        }
        FFmpeg.AutoGen.AVChannelLayout input, output;
        FFmpeg.AutoGen.ffmpeg.av_channel_layout_default(&input, _channels);
        FFmpeg.AutoGen.ffmpeg.av_channel_layout_default(&output, 2);
        FFmpeg.AutoGen.SwrContext* resample = null;
        // The s16 samples at the file's rate and channels become float stereo at 48 kHz. If that
        // can't be set up, _resample stays null: sound is still decoded but never handed on.
        if (FFmpeg.AutoGen.ffmpeg.swr_alloc_set_opts2(&resample, &output, FFmpeg.AutoGen.AVSampleFormat.AV_SAMPLE_FMT_FLT, 48000,
                &input, FFmpeg.AutoGen.AVSampleFormat.AV_SAMPLE_FMT_S16, _rate, 0, null) >= 0
            && FFmpeg.AutoGen.ffmpeg.swr_init(resample) >= 0)
            _resample = resample;
        else
            FFmpeg.AutoGen.ffmpeg.swr_free(&resample);
        FFmpeg.AutoGen.ffmpeg.av_channel_layout_uninit(&input);
        FFmpeg.AutoGen.ffmpeg.av_channel_layout_uninit(&output);
        // One pair of history samples per channel, starting at zero.
        _history = new (int, int)[_channels];
        return true;
    }

    byte[] Read(long offset, int count)
    {
        var data = new byte[count];
        _file.Position = offset;
        _file.ReadExactly(data);
        return data;
    }

    public bool Next(VideoPicture into, Action<float[], int>? sound)
    {
        while (true)
        {
            // A decoded picture waits before another block is sent.
            if (FFmpeg.AutoGen.ffmpeg.avcodec_receive_frame(_video, _frame) >= 0)
            {
                int n = _shown++;
                // Pictures before the seek point are decoded and then set down; _shown counts them
                // too.
                if (n < _skipPictures) { FFmpeg.AutoGen.ffmpeg.av_frame_unref(_frame); continue; }
                Scale(into);
                // The time comes from the count of pictures out, not from the packet's pts.
                into.Time = n / Fps;
                FFmpeg.AutoGen.ffmpeg.av_frame_unref(_frame);
                return true;
            }
            if (_next >= _chunks.Count)
            {
                if (_flushed) return false;
                _flushed = true;
                // An empty packet asks the decoder to drain. The next time the chunks are
                // exhausted, Next returns false.
                FFmpeg.AutoGen.ffmpeg.avcodec_send_packet(_video, null);    // the decoder's own last few
                continue;
            }

            var (offset, size, type) = _chunks[_next++];
            if (type == 'M')
            {
                int payload = size - 8;
                if (FFmpeg.AutoGen.ffmpeg.av_new_packet(_packet, payload) < 0) return false;
                System.Runtime.InteropServices.Marshal.Copy(Read(offset + 8, payload), 0, (IntPtr)_packet->data, payload);
                _packet->pts = _pictureIndex++;
                FFmpeg.AutoGen.ffmpeg.avcodec_send_packet(_video, _packet);
                FFmpeg.AutoGen.ffmpeg.av_packet_unref(_packet);
            }
            else if (type == 'D')
            {
                // Sound is decoded in file order between pictures, so it reaches the callback as
                // the file interleaves it.
                Sound(Read(offset + 8, size - 8), sound);
            }
        }
    }

    /// <summary>One block of sound: the count, where each channel's XA stream
    /// is, the streams.</summary>
    void Sound(byte[] block, Action<float[], int>? sound)
    {
        // The smallest usable block holds the 4-byte count and one offset per channel.
        if (block.Length < 4 + 4 * _channels) return;
        int size = (int)(BitConverter.ToInt32(block, 0) & 0x7FFFFFFF);      // the top bit marks a stream's end
        // A sample takes at least half a byte of its channel's stream, so a block can't hold more.
        if ((long)size > 2L * block.Length || (long)size * _channels > Array.MaxLength) return;
        double at = _soundTime;
        // Time moves on for every block, skipped or not, so _soundTime keeps to the file.
        _soundTime += (double)size / _rate;

        int header = 4 + 4 * _channels;             // count, then each channel's offset in the stream
        var pcm = new short[size * _channels];      // interleaved
        var oneChannel = new short[size];
        for (int channel = 0; channel < _channels; channel++)
        {
            // Each channel's own XA stream, its own history carried across blocks.
            long begin = header + (long)BitConverter.ToInt32(block, 4 + 4 * channel);
            // The last channel's stream runs to the end of the block.
            long end = channel + 1 < _channels ? header + (long)BitConverter.ToInt32(block, 8 + 4 * channel) : block.Length;
            if (begin < header || begin + 4 > end || end > block.Length) return;
            // Blocks before the seek point are decoded too. Each channel's history carries into
            // the next block, and skipping one would throw it off.
            var (h0, h1) = EaXa.Decode(block.AsSpan((int)begin + 4, (int)(end - begin - 4)), size,
                                       _history[channel].H0, _history[channel].H1, oneChannel);
            _history[channel] = (h0, h1);
            for (int i = 0; i < size; i++) pcm[i * _channels + channel] = oneChannel[i];
        }

        // _soundTime is now where this block ends. A block that ends at or before _skipSound is
        // not played.
        if (sound is null || _resample == null || _soundTime <= _skipSound) return;
        int outMax = FFmpeg.AutoGen.ffmpeg.swr_get_out_samples(_resample, size);
        // Output is stereo, two floats per sample. The count from swr_get_out_samples includes
        // samples still held from earlier blocks.
        if (_soundBuffer.Length < outMax * 2) _soundBuffer = new float[outMax * 2];
        int out48;
        fixed (short* input = pcm)
        fixed (float* output = _soundBuffer)
        {
            byte* inPlanes = (byte*)input, outPlanes = (byte*)output;
            // Interleaved formats are a single plane on each side.
            out48 = FFmpeg.AutoGen.ffmpeg.swr_convert(_resample, &outPlanes, outMax, &inPlanes, size);
        }
        if (out48 > 0 && at + (double)size / _rate > _skipSound) sound(_soundBuffer, out48);
    }

    void Scale(VideoPicture into)
    {
        _scale = FFmpeg.AutoGen.ffmpeg.sws_getCachedContext(_scale,
            _frame->width, _frame->height, (FFmpeg.AutoGen.AVPixelFormat)_frame->format,
            into.Width, into.Height, FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_BGRA,
            FFmpeg.AutoGen.ffmpeg.SWS_BILINEAR, null, null, null);
        if (_scale is null) return;
        var planes = new byte*[FFmpeg.AutoGen.ffmpeg.AV_NUM_DATA_POINTERS];
        var strides = new int[FFmpeg.AutoGen.ffmpeg.AV_NUM_DATA_POINTERS];
        for (uint i = 0; i < FFmpeg.AutoGen.ffmpeg.AV_NUM_DATA_POINTERS; i++)
        { planes[i] = _frame->data[i]; strides[i] = _frame->linesize[i]; }
        fixed (byte* pixels = into.Pixels)
        {
            var dest = new byte*[] { pixels, null, null, null };
            var stride = new int[] { into.Width * 4, 0, 0, 0 };
            FFmpeg.AutoGen.ffmpeg.sws_scale(_scale, planes, strides, 0, _frame->height, dest, stride);
        }
    }

    public void Seek(double seconds)
    {
        // A seek always starts over from chunk 0 and decodes forward, so the cost grows with the
        // target time.
        FFmpeg.AutoGen.ffmpeg.avcodec_flush_buffers(_video);
        _next = 0;
        _pictureIndex = 0;
        _shown = 0;
        _flushed = false;
        _soundTime = 0;
        _history = new (int, int)[_channels];
        // The decoder flushed has nothing of before: what comes after is a key frame,
        // and there are pictures between the one that starts there and this, those are
        // counted by setting down the same number of pictures as have come out.
        _skipPictures = Math.Clamp((int)(seconds * Fps), 0, Math.Max(0, _pictureChunks.Count - 1));
        _skipSound = _skipPictures / Fps;
    }

    public void Dispose()
    {
        if (_frame is not null) { var f = _frame; FFmpeg.AutoGen.ffmpeg.av_frame_free(&f); _frame = null; }
        if (_packet is not null) { var p = _packet; FFmpeg.AutoGen.ffmpeg.av_packet_free(&p); _packet = null; }
        if (_scale is not null) { FFmpeg.AutoGen.ffmpeg.sws_freeContext(_scale); _scale = null; }
        if (_resample is not null) { var r = _resample; FFmpeg.AutoGen.ffmpeg.swr_free(&r); _resample = null; }
        if (_video is not null) { var c = _video; FFmpeg.AutoGen.ffmpeg.avcodec_free_context(&c); _video = null; }
        _file.Dispose();
    }
}
