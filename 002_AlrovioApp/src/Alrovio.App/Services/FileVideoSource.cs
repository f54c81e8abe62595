/*
 * Wraps FFmpeg for one media file. OpenInner picks the video stream and, when asked, an audio
 * stream with a resampler to 48 kHz stereo floats, and it fills Info; it must succeed before Next
 * or Seek is used. Next reads packets until the video decoder yields a picture, and passes any
 * decoded audio it meets on the way to a callback. Seek sets _skipUntil, which Next and Sound use
 * to drop whatever comes before the target.
 */
using System;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace Alrovio.App.Services;

/// <summary>The other half of <see cref="FileVideoSource"/>: opening a file, reading it on, and going back.</summary>
public sealed unsafe partial class FileVideoSource
{
    /// <summary>
    /// On failure it returns false with why set to a phrase about the file, such as "has no
    /// pictures"; fields assigned before the failure keep their values.
    /// </summary>
    bool OpenInner(string file, bool decodeSound, out string why)
    {
        why = "";
        AVFormatContext* format = null;
        var r = avformat_open_input(&format, file, null, null);
        if (r < 0) { why = "can't be opened (" + VideoFfmpeg.Error(r) + ")"; return false; }
        _format = format;
        if (avformat_find_stream_info(_format, null) < 0) { why = "can't be read"; return false; }

        _videoStream = av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
        if (_videoStream < 0) { why = "has no pictures"; return false; }
        var video = _format->streams[_videoStream];
        if (!OpenCodec(video, out _video)) { why = "has pictures FFmpeg can't decode"; return false; }
        _videoBase = av_q2d(video->time_base);

        _audioStream = av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, _videoStream, null, 0);
        // If the sound stream can't be decoded, no audio decoder is opened, but Info still reports
        // sound because that test looks only at the stream index.
        if (decodeSound && _audioStream >= 0 && OpenCodec(_format->streams[_audioStream], out _audio))
        {
            _audioBase = av_q2d(_format->streams[_audioStream]->time_base);
            AVChannelLayout output;
            av_channel_layout_default(&output, 2);
            SwrContext* resample = null;
            // If the resampler can't be set up, _resample is not assigned, so Sound decodes the
            // audio but delivers none of it.
            if (swr_alloc_set_opts2(&resample, &output, AVSampleFormat.AV_SAMPLE_FMT_FLT, 48000,
                    &_audio->ch_layout, _audio->sample_fmt, _audio->sample_rate, 0, null) >= 0
                && swr_init(resample) >= 0)
                _resample = resample;
            else
                swr_free(&resample);
            av_channel_layout_uninit(&output);
        }

        int width = video->codecpar->width, height = video->codecpar->height;
        if (width <= 0 || height <= 0) { why = "has pictures of no size"; return false; }
        var sar = av_guess_sample_aspect_ratio(_format, video, null);
        // This is the display aspect: 720×480 with a sample aspect of 8/9 gives 1.5 × 0.889 ≈
        // 1.333.
        double aspect = (double)width / height * (sar.num > 0 && sar.den > 0 ? av_q2d(sar) : 1);
        var rate = av_guess_frame_rate(_format, video, null);
        double fps = rate.num > 0 && rate.den > 0 ? av_q2d(rate) : 30;
        // The container's duration is counted in AV_TIME_BASE units; without one, the stream's
        // duration in its own time base is used, and otherwise 0.
        double seconds = _format->duration > 0 ? _format->duration / (double)AV_TIME_BASE
            : video->duration > 0 ? video->duration * _videoBase : 0;
        Info = new VideoInfo(width, height, aspect, fps, seconds, _audioStream >= 0,
            avcodec_get_name(video->codecpar->codec_id));

        _packet = av_packet_alloc();
        _frame = av_frame_alloc();
        return true;
    }

    public bool Next(VideoPicture into, Action<float[], int>? sound)
    {
        while (true)
        {
            if (avcodec_receive_frame(_video, _frame) >= 0)
            {
                long stamp = _frame->best_effort_timestamp != AV_NOPTS_VALUE ? _frame->best_effort_timestamp : _frame->pts;
                double time = stamp == AV_NOPTS_VALUE ? 0 : stamp * _videoBase;
                // After a seek, pictures more than half a frame before the target are dropped: at
                // 30 fps after Seek(10), a picture stamped 9.9667 s goes and one stamped 10.0 s is
                // kept.
                if (_skipUntil >= 0 && time < _skipUntil - 0.5 / Info.Fps) { av_frame_unref(_frame); continue; }
                _skipUntil = -1;
                Scale(into);
                into.Time = time;
                av_frame_unref(_frame);
                return true;
            }
            if (_ended) return false;

            // At the end of the file the decoder is drained: the loop keeps receiving its last
            // pictures and returns false only once none are left.
            if (av_read_frame(_format, _packet) < 0)
            {
                _ended = true;
                avcodec_send_packet(_video, null);      // the decoder's own last few
                continue;
            }
            // Audio is decoded as its packets are read, between pictures; packets of any other
            // stream are released unused.
            if (_packet->stream_index == _videoStream)
                avcodec_send_packet(_video, _packet);
            else if (_packet->stream_index == _audioStream && _audio is not null && avcodec_send_packet(_audio, _packet) >= 0)
                Sound(sound);
            av_packet_unref(_packet);
        }
    }

    /// <summary>Every sound frame the decoder has, as 48 kHz stereo floats, to <paramref name="sound"/>.</summary>
    void Sound(Action<float[], int>? sound)
    {
        // _frame is shared with video decoding; it is free here because Next releases each picture
        // before it reads more packets.
        while (avcodec_receive_frame(_audio, _frame) >= 0)
        {
            double time = _frame->pts == AV_NOPTS_VALUE ? 0 : _frame->pts * _audioBase;
            double length = _frame->sample_rate > 0 ? (double)_frame->nb_samples / _frame->sample_rate : 0;
            // While skipping, an audio frame is kept whole if it ends after the target: one
            // starting at 9.98 s and lasting 0.0213 s ends at 10.0013 s, so it is delivered.
            if (sound is not null && _resample is not null && (_skipUntil < 0 || time + length > _skipUntil))
            {
                int outMax = swr_get_out_samples(_resample, _frame->nb_samples);
                // The buffer has room for two interleaved channels and only ever grows. It is
                // reused, so the callback gets the same array each time, and the next call
                // overwrites its contents.
                if (_soundBuffer.Length < outMax * 2) _soundBuffer = new float[outMax * 2];
                int made;
                fixed (float* output = _soundBuffer)
                {
                    var outPlanes = (byte*)output;
                    made = swr_convert(_resample, &outPlanes, outMax, _frame->extended_data, _frame->nb_samples);
                }
                if (made > 0) sound(_soundBuffer, made);
            }
            av_frame_unref(_frame);
        }
    }

    /// <summary>
    /// Seeks on the default stream to the key point at or before the target, then flushes both
    /// decoders. A negative time seeks to 0 but leaves _skipUntil negative, so nothing is skipped.
    /// </summary>
    public void Seek(double seconds)
    {
        av_seek_frame(_format, -1, (long)(Math.Max(0, seconds) * AV_TIME_BASE), AVSEEK_FLAG_BACKWARD);
        avcodec_flush_buffers(_video);
        if (_audio is not null) avcodec_flush_buffers(_audio);
        _ended = false;
        _skipUntil = seconds;
    }
}
