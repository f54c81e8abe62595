/*
 * Loads a project through the app's own view models in headless Avalonia, then drives its THEMES
 * tab by executing commands. After each step, Wait pumps the UI dispatcher so queued work and
 * playback ticks run, and Check prints a verdict and counts failures. The video's sound is pulled
 * with TakeSound and the song's with Read, both into one shared buffer that Peak measures. The
 * video must already be playing when the song is picked, so that the song can be seen pausing it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Headless;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

/// <summary>
/// Checks the THEMES tab of a project's page. Its first video plays, with pictures and sound. Its
/// first song plays through the sound output. The video and the song pause each other, and
/// another tab stops both. It runs on a scratch copy of the project, which is taken away
/// afterwards.
/// </summary>
public static class ThemePlayTest {
    public static int Run(string projectName) {
        // Avalonia before anything else, or the ViewModels below won't run.
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .SetupWithoutStarting();

        // Counts failed checks. Check keeps going after a failure, so every step still prints, and
        // the exit code comes from this count.
        int fails = 0;
        void Check(bool ok, string what) { Console.WriteLine((ok ? "ok    " : "FAIL  ") + what); if (!ok) fails++; }

        SoundPlayer.Disabled = Environment.GetEnvironmentVariable("ALROVIO_THEMEPLAY_SILENT") == "1" || Program.Silent(["--project", projectName]);
        SoundPlayer.PreviewsOffline = true;
        Check(!SoundPlayer.Disabled, "started as the settings program starts the kit (--project), the previews have sound");

        var vm = new MainViewModel(ToolHome.Find());
        // Only a home set through ALROVIO_HOME is used, so without that variable the run stops
        // here and makes no copy.
        RecompLink? recomp = Environment.GetEnvironmentVariable("ALROVIO_HOME") == null ? null : vm.Link;
        if (recomp == null || ProjectSaver.Find(recomp, projectName) is not { } source) {
            Console.WriteLine("FAIL  run it with ALROVIO_HOME a scratch folder linked to a recomp that has the project");
            return 1;
        }
        string name = "theme-play-test";
        string folder = Path.Combine(ProjectSaver.RootOf(recomp), name);
        // A copy left from an earlier run is removed first, because File.Copy in CopyFolder does
        // not overwrite and would throw.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        CopyFolder(source.Folder, folder);
        // Renames the copy inside project.json so that ReloadAsync(name) opens the copy, not the
        // source project. If the text isn't spaced exactly as in the pattern, the file stays
        // unchanged.
        File.WriteAllText(Path.Combine(folder, "project.json"), File.ReadAllText(Path.Combine(folder, "project.json")).Replace($"\"name\": \"{projectName}\"", $"\"name\": \"{name}\""));

        try {
            vm.PageIndex = MainViewModel.ProjectPage; // the project list
            var vmLoading = vm.Projects;
            var open = vmLoading.ReloadAsync(name);
            Wait(60000, () => open.IsCompleted);
            vmLoading.ShowThemesCommand.Execute(null);
            Wait(200);
            Check(vmLoading.IsProjectShown && vmLoading.IsThemes && vmLoading.ThemeVideos.Count > 0 && vmLoading.ThemeSongs.Count > 0,
                $"the project's THEMES tab: {vmLoading.ThemeVideos.Count} videos, {vmLoading.ThemeSongs.Count} songs");
            // Stops before the [0] lookups below, which would throw on an empty list; the finally
            // block still cleans up.
            if (vmLoading.ThemeVideos.Count == 0 || vmLoading.ThemeSongs.Count == 0) return 1;

            var video = vmLoading.ThemeVideos[0];
            vmLoading.PickThemeVideoCommand.Execute(video);
            Wait(15000, () => vmLoading.ThemeVideo is { Playing: true });
            VideoPlayback? props = vmLoading.ThemeVideo;
            // The condition always returns false, so this ticks the playback for the full two
            // seconds, moving it past the 0.5 s checked next.
            Wait(2000, () => { props?.TickNow(); return false; });
            // Room for 48000 frames of two samples each, since the message below divides the count
            // by 2 to give frames.
            float[] buf = new float[48000 * 2];
            int got = props?.TakeSound(buf) ?? 0;
            bool showing = props is { Playing: true, Frame: { } } && props.Position > 0.5;
            Check(showing, $"video {video.Name}: plays, its pictures shown ({props?.Position:0.00} s in)");
            Check(props is { HasSound: true } && got > 0 && Peak(buf, got) > 0.001, $"video {video.Name}: its sound made ({got / 2} frames, loudest {Peak(buf, got):0.000})");

            var song = vmLoading.ThemeSongs[0];
            vmLoading.PickThemeSongCommand.Execute(song);
            Wait(60000, () => MusicPlayback.PlayingNow().Count > 0);
            Wait(300);
            var playing = MusicPlayback.PlayingNow();
            var mp = playing.FirstOrDefault();
            got = 0;
            if (mp != null)
                for (int i = 0; i < 10; i++)
                    got = Math.Max(got, (int)(Peak(buf, mp.Read(buf, 0, 9600)) * 1000f));
            // mp! is reached only when the count is 1, so mp is not null there.
            Check(playing.Count == 1 && mp!.HasOutput, $"song {song.Title}: plays, out to the sound output ({playing.Count} playing)");
            Check(got > 1, $"song {song.Title}: its sound made (loudest {got / 1000.0:0.000})");
            // props was taken before the song started, so this checks the same video object the
            // song should have paused.
            Check(props is { Playing: false }, "the video paused when the song started");

            props?.ToggleCommand.Execute(null);
            Wait(300);
            Check(props is { Playing: true } && MusicPlayback.PlayingNow().Count == 0, "playing the video again stops the song");

            // And the song's own button on its row, which the project's page has.
            vmLoading.ThemeSong?.ToggleCommand.Execute(null);
            Wait(15000, () => MusicPlayback.PlayingNow().Count > 0);
            Wait(200);
            Check(MusicPlayback.PlayingNow().Count == 1 && props is { Playing: false },
                "the song's own play button: the song plays, the video pauses");

            vmLoading.Tab = "ROSTER";
            Wait(200);
            Check(MusicPlayback.PlayingNow().Count == 0 && props is { Playing: false }, "another tab: nothing plays");
        } finally {
            MusicPlayback.StopAll();
            VideoPlayback.PauseAll();
            vm.Projects.ThemeVideo?.Dispose();
            vm.Projects.ThemeSong?.Dispose();
            try { Directory.Delete(folder, true); }
            catch { Console.WriteLine($"      (the copy {folder} couldn't be taken away)"); }
        }

        Console.WriteLine(fails == 0 ? "all ok" : $"{fails} failed");
        return fails == 0 ? 0 : 1;
    }

    /// <summary>
    /// Copies the files, then recurses into each subfolder; the target must not already hold files
    /// with the same names.
    /// </summary>
    private static void CopyFolder(string from, string to) {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from)) CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>Lets Avalonia's queued work go, until the condition or the time runs out.</summary>
    internal static void Wait(int ms, Func<bool>? until = null) {
        var sw = Stopwatch.StartNew();
        // The condition is checked before each round. With no condition, this pumps the dispatcher
        // for the whole time.
        while (sw.ElapsedMilliseconds < ms && (until == null || !until())) {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    internal static float Peak(float[] samples, int count) {
        float peak = 0f;
        // Returns 0 when count is 0.
        for (int i = 0; i < count; i++) peak = Math.Max(peak, Math.Abs(samples[i]));
        return peak;
    }
}
