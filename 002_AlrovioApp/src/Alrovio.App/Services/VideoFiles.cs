using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Alrovio.App.Services;

/// <summary>What a video file is.</summary>
public sealed record VideoInfo(
    int Width, int Height,        // the picture, in pixels
    double Aspect,                // width over height: 4:3, 16:9 or odd
    double Fps,                   // frames a second
    double Seconds,
    bool HasSound,
    string Codec)
{
    /// <summary>4:3 and 16:9, the screens games made for.</summary>
    public string Shape => VideoShapes.Name(Aspect);

    /// <summary>"640 × 360": what is shown beside the name.</summary>
    public string SizeText => $"{Width} × {Height}";

    /// <summary>"1:32".</summary>
    public string LengthText => VideoShapes.Clock(Seconds);

    public string Line => $"{SizeText} · {Shape} · {LengthText}";
}

/// <summary>The shapes a game's movies are in.</summary>
public static class VideoShapes
{
    /// <summary>The shape a movie's picture is in, named for people
    /// rather than for its width.
    /// <remarks>"other" when it is neither of the two a game was made
    /// to be shown in: it is then fitted into the screen with bars rather
    /// than stretched.</remarks></summary>
    public static string Name(double aspect)
    {
        // A ratio within 0.05 counts as that shape. 640 × 480 gives 1.333, which is 4:3, and 854 ×
        // 480 gives 1.779, which is 16:9. 640 × 448 gives 1.429, off 4:3 by 0.095, so it is
        // "other" when the aspect is computed from the pixels.
        if (Math.Abs(aspect - 4d / 3) <= 0.05) return "4:3";
        if (Math.Abs(aspect - 16d / 9) <= 0.05) return "16:9";
        return "other";
    }

    /// <summary>
    /// 1.4 lies between 4:3 (1.333) and 16:9 (1.778).
    /// </summary>
    public static bool Wide(double aspect) => aspect > 1.4;

    public static string Clock(double seconds)
    {
        // Rounds to whole seconds, and anything negative shows as 0:00. 92.4 becomes 92, which
        // shows as "1:32"; seconds always take two digits.
        int whole = Math.Max(0, (int)Math.Round(seconds));
        return $"{whole / 60}:{whole % 60:00}";
    }

    /// <summary>What to say about a movie of neither shape, or null for 4:3 / 16:9.</summary>
    public static string? OddShapeLine(VideoInfo info) =>
        info.Shape == "other"
            ? info.SizeText + " is neither 4:3 nor 16:9, so it plays fitted inside with bars."
            : null;
}

/// <summary>
/// FFmpeg, as the recomp ships it.
/// <para>
/// The recomp's <c>ps2xRuntime</c> carries the same FFmpeg as the game, the one that plays
/// the game's own movies. Adding our own copy would only mean two copies of it.
/// </para>
/// <para>
/// Every FFmpeg object here is created, used and freed on the video tab's own thread: FFmpeg
/// doesn't promise its objects are thread-safe.
/// </para>
/// </summary>
public static class VideoFfmpeg
{
    static readonly object Gate = new();
    static string? _folder;
    static bool _tried;

    /// <summary>Why no video can be read yet, or null once FFmpeg is loaded.</summary>
    public static string? Problem { get; private set; } =
        "Link the recomp first (Linked games): its own FFmpeg reads the videos.";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetDllDirectory(string? path);

    /// <summary>Where the runtime might be: the linked game's <c>ps2xRuntime</c>, and
    /// beside the recomp itself (a recomp exe carries hers as a data folder), each build
    /// its own folder, the fast build first.</summary>
    public static IEnumerable<string> Candidates(string recomp, string? data = null)
    {
        if (data is not null) yield return data;
        yield return recomp;
        string build = Path.Combine(recomp, "PS2Recomp", "out");
        // The sort puts "fast" first. OrderBy is stable, so the other builds keep the order
        // GetDirectories gave them.
        if (Directory.Exists(build))
            foreach (string folder in Directory.GetDirectories(build).OrderBy(
                         p => Path.GetFileName(p) != "fast" ? 1 : 0))
                yield return Path.Combine(folder, "ps2xRuntime");
    }

    /// <summary>Load FFmpeg from the linked recomp, finding the runtime's own folder
    /// at <paramref name="link"/>. True when a video can be read.</summary>
    public static bool Ready(RecompLink? link)
    {
        lock (Gate)
        {
            // Once one load succeeds, every later call returns true without looking again.
            if (_folder is not null) return true;
            if (link is null) return false;
            // Only the first "Link…" message lets an attempt through. After a real failure, polls
            // stop trying.
            if (_tried && Problem is not null && !Problem.StartsWith("Link", StringComparison.Ordinal))
                return false;     // tried, and said why: don't go again on every poll
            _tried = true;

            // Both libraries must sit in the same folder. The first candidate holding both wins.
            string? folder = Candidates(link.Folder, link.DataDir)
                .FirstOrDefault(f => File.Exists(Path.Combine(f, "avcodec-61.dll"))
                                  && File.Exists(Path.Combine(f, "avformat-61.dll")));
            if (folder is null)
            {
                Problem = "The linked game has no FFmpeg beside its program (avcodec-61.dll): run its setup again.";
                return false;
            }

            try
            {
                // Their own dependencies resolve from this folder too, and not from wherever
                // Windows would search first.
                SetDllDirectory(folder);
                FFmpeg.AutoGen.ffmpeg.RootPath = folder;
                FFmpeg.AutoGen.DynamicallyLoadedBindings.Initialize();
                // -8 is AV_LOG_QUIET, so FFmpeg writes nothing of its own to the console.
                FFmpeg.AutoGen.ffmpeg.av_log_set_level(-8);
                // Calling one function of each library binds it now. A library that won't load
                // then throws here, inside the try, and not on first use.
                FFmpeg.AutoGen.ffmpeg.avformat_version();
                FFmpeg.AutoGen.ffmpeg.avcodec_version();
                FFmpeg.AutoGen.ffmpeg.swscale_version();
                FFmpeg.AutoGen.ffmpeg.swresample_version();
                // Set only after every library answered, so a half-loaded FFmpeg never counts as
                // ready.
                _folder = folder;
                Problem = null;
                return true;
            }
            catch (Exception ex)
            {
                Problem = "The linked game's FFmpeg couldn't be loaded (" + ex.Message + ").";
                if (Environment.GetEnvironmentVariable("ALROVIO_VIDEOLOG") == "1")
                    Console.Error.WriteLine(ex);
                return false;
            }
        }
    }

    /// <summary>The message behind an FFmpeg error code.</summary>
    public static unsafe string Error(int code)
    {
        byte* text = stackalloc byte[256];
        FFmpeg.AutoGen.ffmpeg.av_strerror(code, text, 256);
        // av_strerror writes a terminated string, cut to fit the 256 bytes.
        return Marshal.PtrToStringAnsi((IntPtr)text) ?? $"error {code}";
    }

    /// <summary>What is known of a file without reading its pictures: the library
    /// shows this for every movie in it.</summary>
    public static VideoInfo? Probe(string file, out string? why)
    {
        using var source = FileVideoSource.Open(file, out why, decodeSound: false);
        return source?.Info;
    }

    /// <summary>The picture at or after <paramref name="seconds"/>, at
    /// <paramref name="width"/> wide.</summary>
    /// <remarks>The caller's source: this leaves playback where it is.</remarks>
    public static Avalonia.Media.Imaging.Bitmap? Picture(IVideoSource source, double seconds, int width)
    {
        try
        {
            // The height is kept even and at least 2. A width of 320 at 4:3 gives 240, and at 16:9
            // gives 180. A width of 300 at 16:9 gives 168.75, which rounds to 169 and then drops
            // to 168.
            int height = Math.Max(2, (int)Math.Round(width / source.Info.Aspect)) & ~1;
            var picture = new VideoPicture(width, height);
            // At 0 or less there is no seek: the picture is the next one from wherever the source
            // already is.
            if (seconds > 0) source.Seek(seconds);
            return source.Next(picture, null) ? picture.ToBitmap() : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>One decoded picture, in BGRA, one byte after another.</summary>
public sealed class VideoPicture
{
    public VideoPicture(int width, int height)
    {
        Width = width;
        Height = height;
        // Rows are packed with no padding. The bitmap's rows may be wider, which is why CopyInto
        // goes row by row.
        Pixels = new byte[width * height * 4];
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }

    /// <summary>Where in the file this picture starts, in seconds.</summary>
    public double Time { get; set; }

    /// <summary>A bitmap of the picture, opaque.</summary>
    public Avalonia.Media.Imaging.WriteableBitmap ToBitmap()
    {
        var bitmap = new Avalonia.Media.Imaging.WriteableBitmap(new Avalonia.PixelSize(Width, Height),
            new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
        CopyInto(bitmap);
        return bitmap;
    }

    /// <summary>Copy into a bitmap already shaped like this picture, e.g. the viewer's.</summary>
    public void CopyInto(Avalonia.Media.Imaging.WriteableBitmap bitmap)
    {
        using var locked = bitmap.Lock();
        for (int row = 0; row < Height; row++)
            Marshal.Copy(Pixels, row * Width * 4, locked.Address + row * locked.RowBytes, Width * 4);
    }
}
