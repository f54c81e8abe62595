using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Media.Imaging;
using Alrovio.App.Services;

namespace Alrovio.App;

/// <summary>
/// Checks video playback. It finds FFmpeg through the linked recomp. It then checks each video
/// given, and a few of the game's own movies. For each one, it saves a picture from a third of the
/// way in as a <c>.png</c> in the output folder. It plays the video as a preview for two seconds,
/// then reads it all the way through, pictures and sound.
/// </summary>
public static class VideoMediaTest
{
    /// <summary>
    /// Each file and game movie that fails adds one. The result is 0 only if all pass.
    /// </summary>
    public static int Run(string recomp, string outDir, IReadOnlyList<string> files)
    {
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .SetupWithoutStarting();
        SoundPlayer.Disabled = true;

        var (link, problem) = RecompLink.Check(recomp);
        if (link is null) { Console.WriteLine("no recomp: " + problem); return 1; }
        if (!VideoFfmpeg.Ready(link)) { Console.WriteLine("FFmpeg: " + VideoFfmpeg.Problem); return 1; }
        Console.WriteLine("FFmpeg found: " + VideoFfmpeg.Candidates(link.Folder, link.DataDir).First(d => File.Exists(Path.Combine(d, "avcodec-61.dll"))));
        Directory.CreateDirectory(outDir);

        int fails = 0;
        foreach (var file in files)
            fails += Check(Path.GetFileName(file), () => FileVideoSource.Open(file, out var err, true) ?? throw new IOException(err!), outDir);

        // Movies from the game itself, read through the game's own movie reader.
        var gameMovies = new[] { "EABIG.MPC", "INTRO.MPC", Path.Combine("CINEMA", "HERO0", "SC000.MPC") };
        foreach (var movie in gameMovies)
            fails += Check(movie, () => GameMovieSource.Open(Path.Combine(link.GameDir, movie), out var err) ?? throw new IOException(err!), outDir);
        Console.WriteLine(fails == 0 ? "video media: all ok" : $"video media: {fails} problem(s)");
        return fails == 0 ? 0 : 1;
    }

    /// <summary>Opens the video three times. It writes the picture from a third of the way in as a
    /// <c>.png</c>, plays the video as a preview for two seconds, then reads it all the way
    /// through, the pictures and the sound both.</summary>
    private static int Check(string name, Func<IVideoSource> open, string outDir)
    {
        // The clock covers all three opens, so the read-through time printed includes the picture
        // and the preview.
        var clock = Stopwatch.StartNew();
        try
        {
            using (var source = open())
            {
                var info = source.Info;
                Console.WriteLine($"{name}: {info.Line} ({info.Width} × {info.Height}, aspect {info.Aspect:0.###}, {info.Fps:0.###} a second, {info.Seconds:0.##} s, {(info.HasSound ? "sound" : "no sound")}, {info.Codec})");
                var at = VideoFfmpeg.Picture(source, info.Seconds / 3, 480);
                if (at is null)
                {
                    Console.WriteLine($"  no picture at {info.Seconds / 3:0.##} s");
                    return 1;
                }
                // Named from the file name alone, so two videos with the same base name write the
                // same .png.
                var png = Path.Combine(outDir, Path.GetFileNameWithoutExtension(name) + ".png");
                at.Save(png);
                Console.WriteLine($"  a picture at {info.Seconds / 3:0.##} s: {png} ({at.PixelSize.Width} × {at.PixelSize.Height})");
            }

            // Played as a preview for two seconds: the position must keep time, and the pictures
            // must come at about the video's rate.
            using (var source = open())
            {
                var playback = new VideoPlayback(open, source.Info, 320);
                playback.Play();
                var watch = Stopwatch.StartNew();
                int shown = 0;
                Bitmap? frame = null;
                while (watch.Elapsed.TotalSeconds < 2)
                {
                    Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                    playback.TickNow();
                    // Only a new Frame object counts as a picture shown.
                    if (playback.Frame is { } f && f != frame) { shown++; frame = f; }
                    Thread.Sleep(5);
                }
                playback.Pause();
                // A short video is held to its own length. At 1.2 s and 25 a second, about 30
                // pictures are due, and 21 pass.
                double seconds = Math.Min(2, source.Info.Seconds);
                Console.WriteLine($"  played for 2 s as a preview: at {playback.Position:0.00} s, {shown} pictures shown (about {seconds * source.Info.Fps:0} due)");
                bool ok = Math.Abs(playback.Position - seconds) < 0.25 && shown >= seconds * source.Info.Fps * 0.7;
                playback.Dispose();
                if (!ok) return 1;
            }

            using (var source = open())
            {
                var info = source.Info;
                // The height is kept even. With an aspect of 1.33, 320 / 1.33 rounds to 241 and
                // becomes 240.
                var picture = new VideoPicture(320, (int)Math.Round(320 / info.Aspect) & ~1);
                long pictures = 0, sound = 0;
                double last = 0;
                while (source.Next(picture, (buffer, frames) => sound += frames))
                {
                    pictures++;
                    last = picture.Time;
                }
                long expected = (long)Math.Round(info.Seconds * info.Fps);
                Console.WriteLine($"  read through in {clock.Elapsed.TotalSeconds:0.0} s: {pictures} pictures (about {expected} expected), the last at {last:0.###} s; {sound / 48_000.0:0.###} s of sound at 48 kHz");
                // Allows 2% or 3 pictures, whichever is more. 3000 expected allows 60, and 100
                // expected allows 3.
                if (pictures == 0 || Math.Abs(pictures - expected) > Math.Max(3, expected / 50)) return 1;
                // The sound is counted at 48000 frames a second. It must come within a second of
                // the video's length.
                if (info.HasSound && Math.Abs(sound / 48_000.0 - info.Seconds) > 1) return 1;
            }
            return 0;
        }
        catch (Exception e)
        {
            // Any exception counts as one failure for this video, with its message.
            Console.WriteLine(name + ": " + e.Message);
            return 1;
        }
    }
}
