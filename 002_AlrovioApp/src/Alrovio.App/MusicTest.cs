/*
 * Runs an end-to-end self-check of the music features through the real view models and libraries.
 * It prints one ok or FAIL line per check and returns 0 only when none failed. It builds a
 * headless Avalonia app, then takes one song through import, decoding, marks, undo and saving,
 * plays its loop join, and decodes the linked game's own songs. It then builds a theme and its mod
 * files, exports the song and the theme, and imports both into a second home. Later steps reread
 * what earlier steps saved, so the order matters, and an early failure can make a later First or
 * index throw.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Headless;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Alrovio.App;

/// <summary>
/// The one test of changing songs, driven the way the page drives it: import a file, open it
/// in the window, listen across its join, set its marks, name the rewrite, pick songs for a
/// theme, build the list and its game music, share it, install it on another kit, and undo.
///
/// Run it with ALROVIO_HOME pointed at a scratch folder.
/// </summary>
public static class MusicTest
{
    /// <summary>
    /// Used as the project's folder name and as the name inside its project.json. The folder is
    /// deleted and rebuilt on each run.
    /// </summary>
    public const string ProjectName = "music-kit-selftest";

    /// <summary>
    /// parts must be an 18-second file, and its marks are set at 4 s and 14 s. shortSong is renamed
    /// to "short one", which keeps a .wav extension. The return value is the process exit code.
    /// </summary>
    public static int Run(string parts, string mp3, string shortSong)
    {
        // The app is configured but no lifetime is started, so view models that need Avalonia can
        // be built with no window. The dispatcher is pumped by hand further down.
        AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont().SetupWithoutStarting();
        SoundPlayer.Disabled = true;
        var fails = 0;
        // Prints every check and counts the failures. A failed check never stops the run, so one
        // run reports all problems.
        void Check(bool ok, string what) { Console.WriteLine(ok ? "ok    " + what : "FAIL  " + what); if (!ok) fails++; }

        // The run deletes and writes folders under the tool's home, so it refuses to start unless
        // that home is set explicitly.
        if (Environment.GetEnvironmentVariable("ALROVIO_HOME") is not { Length: > 0 })
        {
            Console.WriteLine("FAIL  run it with ALROVIO_HOME set to a scratch folder");
            return 1;
        }

        var main = new MainViewModel(ToolHome.Find());
        var link = main.Link;
        // These early exits return 1 without going through Check, because nothing after them can
        // run without a link and FFmpeg.
        if (link == null) { Console.WriteLine("FAIL  not linked to the recomp"); return 1; }
        if (!VideoFfmpeg.Ready(link)) { Console.WriteLine("FFmpeg: " + VideoFfmpeg.Problem); return 1; }
        var home = main.Home;

        // A project of ours to put the theme's files into.
        var projectDir = Path.Combine(ProjectSaver.RootOf(link), ProjectName);
        // A leftover project from an earlier run would break the later check that the project
        // holds exactly one mod folder.
        if (Directory.Exists(projectDir)) Directory.Delete(projectDir, recursive: true);
        Directory.CreateDirectory(Path.Combine(projectDir, "saves", "mc0"));
        Directory.CreateDirectory(Path.Combine(projectDir, "saves", "mc1"));
        // This is the minimal project file: format 1, the name, and an empty mods list.
        File.WriteAllText(Path.Combine(projectDir, "project.json"),
            "{\n  \"format\": 1,\n  \"name\": \"" + ProjectName + "\",\n  \"mods\": []\n}\n");
        main.RefreshProjects();

        // ---- add files to Music files, window and all, by the same door -------
        var source = Path.Combine(home.Root, "_test");
        Directory.CreateDirectory(source);

        main.PageIndex = MainViewModel.MusicFilesPage;
        var bogus = Path.Combine(source, "not audio.mp3");
        File.WriteAllText(bogus, "this is not audio");
        var notSong = Path.Combine(source, "notes.txt");
        File.WriteAllText(notSong, "x");
        // Five paths go in. The two made-up files, one not audio and one not a sound type at all,
        // must be refused, which leaves 3 files, each with readable Info.
        main.MusicFiles.AddFiles([parts, mp3, shortSong, bogus, notSong]);
        var files = MusicFileLibrary.List(home, link);
        Check(files.Count == 3 && files.All(f => f.Info != null),
            $"Music files: {files.Count} added and read ({string.Join(", ", files.Select(f => $"{f.Name}: {f.Info?.Line} {f.Length}"))})");
        Check(main.MusicFiles.Added.Contains("notes.txt") && main.MusicFiles.Added.Contains("not audio.mp3"),
            $"said what wasn't added: {main.MusicFiles.Added.Replace('\n', ' ')}");
        // Before any marks are set, each file's Parts text starts with LOOP.
        Check(files.All(f => f.Parts.StartsWith("LOOP", StringComparison.Ordinal)), $"no marks at first: {files[0].Parts}");

        var wav = files.First(f => f.Name == Path.GetFileName(parts));
        main.OpenMusicSong(wav, 27);
        var song = main.MusicSong!;
        // Decoding finishes through the UI dispatcher, so this pumps its jobs and waits. It polls
        // at most 300 × 20 ms, about 6 s, before the decoded check runs.
        for (var i = 0; i < 300 && song.Pcm == null; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); }
        Check(song.Pcm != null && Math.Abs(song.Total - 18) < 0.01, $"decoded whole: {song.Total:0.000} s");
        Check(song.Tag == "no names" && !song.CanClear, $"its tag at first: {song.Tag}");

        // ---- write the names, set the marks, undo, write a problem ------------
        song.Artist = "THE ROAD CREW";
        song.Song = "WORLD TOUR";
        song.Album = "LIVE EVERYWHERE";
        // With all three names filled in, the tag moves on to the next missing thing: the marks.
        Check(song.Tag == "no marks", $"named: {song.Tag}");

        // The drag calls bracket the move of the 'f' mark to 4 s. Undo further down takes back
        // only the later text edit, which leaves this move in place.
        song.DragStarted();
        song.MarkMoved('f', 4);
        song.DragEnded();
        song.LoopToText = "0:14.000";
        Check(song.LoopFrom == 4 && Math.Abs(song.LoopTo - 14) < 0.001 && song.Tag == "start, loop and end marked",
            $"marks: {song.LoopFromText} {song.LoopToText}, {song.Tag}");
        // The derived parts for an 18 s song marked at 4 and 14 are start 0:04, loop 14 − 4 =
        // 0:10, and end 18 − 14 = 0:04.
        Check(song.StartText == "0:04" && song.LoopText == "0:10" && song.EndText == "0:04",
            $"parts: {song.StartText} {song.LoopText} {song.EndText}");

        song.UndoCommand.Execute(null);
        // Undo returns the second mark to its unset position at the song's end, about 18 s.
        Check(song.LoopTo >= 17.99, $"Undo took the second mark back: {song.LoopToText}");
        song.RedoCommand.Execute(null);
        Check(Math.Abs(song.LoopTo - 14) < 0.001, $"Redo put it back: {song.LoopToText}");

        // A 30-character title must raise a problem whose text starts with SONG.
        song.Song = new string('X', 30);
        Check(song.HasProblems && song.Problems.Any(p => p.StartsWith("SONG", StringComparison.Ordinal)),
            $"a name too long: {string.Join(" ", song.Problems)}");
        song.Song = "WORLD TOUR";
        // Moving the first mark to 13 s leaves a loop of 14 − 13 = 1 s, which must be reported as
        // under 2.
        song.LoopFromText = "0:13.000";
        Check(song.Problems.Any(p => p.Contains("under 2", StringComparison.Ordinal)), $"a loop too short: {string.Join(" ", song.Problems)}");
        song.LoopFromText = "0:04.000";
        Check(!song.HasProblems, "problems gone");

        // ---- save into the library, render, go back ---------------------------
        song.SaveCommand.Execute(null);
        // The song is reread through the library so the check sees what was written, not the view
        // model's copy.
        var saved = MusicFileLibrary.Find(home, link, wav.Name);
        Check(saved.LoopFrom == 4 && saved.LoopTo == 14 && saved.Song == "WORLD TOUR", $"saved: {saved.Parts}, {saved.Song}");
        song.BackCommand.Execute(null);
        Check(main.PageIndex == MainViewModel.MusicFilesPage && main.MusicSong == null, "Back to Music files");

        // ---- the rewrite itself, hearing the join on the way out --------------
        var file = MusicMedia.Decode(saved.File, out _);
        // Output is interleaved stereo at 48 kHz, so one second is 96000 floats. The 4 × 48000
        // buffer holds exactly the two one-second ranges. Sample 960 of output comes from 13 s in,
        // so file index 13 × 96000 + 960 = 1248960. Output index 96000 starts the second range at
        // 4 s, so file index 4 × 96000 = 384000. Both are 16-bit values scaled to floats with the
        // 0.8 level applied.
        using (var back = new MusicPlayback(file))
        {
            back.Play([(13, 14), (4, 5)]);
            var buffer = new float[4 * 48000];
            back.Read(buffer, 0, buffer.Length);
            // The ranges are used up exactly at the end of the first read, so Playing only turns
            // false after one more read.
            back.Read(new float[64], 0, 64); // one more: the player has finished and is silent
            var a = Math.Abs(buffer[960] - file[1248960] / 32768f * 0.8f) < 0.0001;
            var b = Math.Abs(buffer[96000] - file[384000] / 32768f * 0.8f) < 0.0001;
            Check(a && b && !back.Playing, "Hear the join plays the end of the loop, then its start, then stops");
        }
        using (var back = new MusicPlayback(file))
        {
            var provider = new SampleToWaveProvider(back);
            // 19200 bytes are 4800 floats, 50 ms of stereo. The 0x55 fill means any byte the
            // provider fails to overwrite with zero shows up in the count.
            var silent = new byte[19200]; // a buffer full of something, so a wrong read shows
            Array.Fill(silent, (byte)0x55);
            provider.Read(silent, 0, silent.Length);
            Check(silent.All(b => b == 0), $"stopped, every byte the device gets is silence ({silent.Count(b => b != 0)} of {silent.Length} are not)");
        }

        // ---- the game's music, read the way the game reads it -----------------
        var game = GameMusic.Decode(link, 12)!;
        // Length / 2 / 48000 turns interleaved stereo samples into seconds. The decode must land
        // within 2 s of the catalogue length, and some sample must pass 1000 in size, so a silent
        // decode still fails.
        Check(game != null && Math.Abs(game.Length / 2 / 48000d - MusicCatalogue.Songs[12].Seconds) < 2 && game.Any(s => Math.Abs(s) > 1000),
            $"original Do Sumptin heard from the linked game: {(game != null ? game.Length / 2 / 48000d : 0):0.0} s");
        // An optional dump of the raw 16-bit samples, written only when ALROVIO_MUSIC_DUMP names a
        // path.
        if (Environment.GetEnvironmentVariable("ALROVIO_MUSIC_DUMP") is { Length: > 0 } dump && game != null)
            File.WriteAllBytes(dump, MemoryMarshal.AsBytes(game.AsSpan()).ToArray());

        // A song that fails to decode counts as length 0, so it shows up in the failure message
        // instead of throwing.
        var songs = MusicCatalogue.Songs.Select(s => (s.Title, s.Seconds, Length: (GameMusic.Decode(link, s.Number)?.Length ?? 0) / 2 / 48000d)).ToList();
        Check(songs.All(s => Math.Abs(s.Length - s.Seconds) < 2),
            $"all 18 the right length: {string.Join(", ", songs.Where(s => Math.Abs(s.Length - s.Seconds) >= 2).Select(s => $"{s.Title} {s.Length:0.0} not {s.Seconds:0.0}"))}");
        var third = GameMusic.Decode(link, 99);
        // Number 99 is decoded outside the catalogue and must come within 1 s of a fixed length of
        // 144.881 s.
        Check(third != null && Math.Abs(third.Length / 2 / 48000d - 144.881) < 1,
            $"original 3-on-1 song heard: {(third != null ? third.Length / 2 / 48000d : 0):0.0} s");

        // ---- make a list, on the Music page -----------------------------------
        main.PageIndex = MainViewModel.MusicPage;
        main.Music.CreateNewCommand.Execute(null);
        main.Music.DialogName = "wcw";
        // The dialog's name setter turns "wcw" into capitals.
        Check(main.Music.DialogName == "WCW", "the name in capitals");
        main.Music.ConfirmCreateCommand.Execute(null);
        var theme = main.MusicTheme!;
        // A new theme lists every catalogue song plus two extra lines, one of kind fight and one
        // of kind box.
        Check(theme.Lines.Count(l => l.Song != null) == 18 && theme.Lines.Any(l => l.Kind == "fight") && theme.Lines.Any(l => l.Kind == "box"),
            "the 18 songs, the 3-on-1 fight, the song box");

        // A replacement is chosen in four steps: pick the line, open the chooser, pick a file,
        // then use it. The match text repeats the saved marks, 4 / 10 / 4 s.
        theme.PickKey("party-up");
        theme.ChooseCommand.Execute(null);
        theme.PickChoice(theme.Choices.First(c => c.Name == wav.Name));
        theme.UseChoiceCommand.Execute(null);
        Check(theme.ChangedTag == "1 song changed" && theme.PickedTitle == "WORLD TOUR" && theme.ReplacesText == "Party Up · DMX"
            && theme.Lines.First(l => l.Song?.Key == "party-up").State == "WORLD TOUR"
            && theme.Lines.First(l => l.Song?.Key == "party-up").ReplacedArtist == "THE ROAD CREW"
            && theme.Lines.First(l => l.Song?.Key == "party-up").ReplacedLength == "0:18"
            && theme.MatchText == "START 0:04 · LOOP 0:10 · END 0:04",
            $"Party Up chosen: {theme.PickedTitle} · {theme.ArtistText}, replaces {theme.ReplacesText}, {theme.MatchText}");

        theme.PickKey("do-sumptin");
        Check(theme.PlaysText.StartsWith("first", StringComparison.Ordinal) && theme.StoryText == "always FIGHT 30",
            $"Do Sumptin's facts: {theme.PlaysText}, {theme.StoryText}");
        theme.ChooseCommand.Execute(null);
        // shortSong was saved without marks. The written list checks this later.
        theme.PickChoice(theme.Choices.First(c => c.Name == Path.GetFileName(shortSong)));
        theme.UseChoiceCommand.Execute(null);

        theme.PickKey("box");
        theme.SetBoxHiddenCommand.Execute(null);
        // Undo takes back only the box change, so the box must be shown again.
        theme.UndoCommand.Execute(null);
        Check(theme.BoxShown, "Undo: the box shown again");

        theme.PickKey("fight");
        // The second call overrides the first, so the saved value is random. The two entries are
        // Party Up and Do Sumptin.
        theme.SetFightGameCommand.Execute(null);
        theme.SetFightRandomCommand.Execute(null);
        theme.SaveCommand.Execute(null);
        var item = theme.Item!;
        Check(item.Entries.Count == 2 && item.Fight == "random" && item.SongBox, $"saved: {item.Changed} songs, 3-on-1 {item.Fight}, box {item.SongBox}");
        Check(theme.ChecksText != "Checks: 1 problem", theme.ChecksText);
        theme.BackCommand.Execute(null);

        // ---- what it writes: one list, one copy, one zip ----------------------
        var author = main.Author;
        var id = MusicThemeLibrary.IdFor(item, author);
        // The first returned file is the list itself, which is parsed below as the game would read
        // it. The mod points at music/music.json, carries the Music category and has three files.
        var (json, files2) = MusicThemeLibrary.Mod(home, link, item, id, author, "1.0");
        var written = JsonNode.Parse(File.ReadAllText(files2[0].Source!))!;
        Check(json["music"]?["list"]?.ToString() == "music/music.json" && json["category"]?.ToString() == "Music" && files2.Count == 3,
            $"the mod: {files2.Count} files");
        Check(written["songs"]?["party-up"]?["loop from"]?.GetValue<double>() == 4
            && written["songs"]?["party-up"]?["song"]?.ToString() == "WORLD TOUR" && written["3-on-1"]?.ToString() == "random"
            && written["song box"]?.GetValue<bool>() == true, "music.json as the game reads it");
        // Marks are written only for songs that have them, so the short song's entry has no loop
        // from key.
        Check(written["songs"]?["do-sumptin"]?["loop from"] == null, "a song with no marks has none in the file");

        // ---- rename the file, and the theme follows ---------------------------
        main.MusicFiles.Reload();
        // The list is reloaded first so the renamed row exists. The theme is then reread from its
        // folder to show the rename reached the saved file.
        main.MusicFiles.Selected = main.MusicFiles.Rows.First(r => r.Name == Path.GetFileName(shortSong));
        main.MusicFiles.AskRenameCommand.Execute(null);
        main.MusicFiles.DialogName = "short one";
        main.MusicFiles.ConfirmNameCommand.Execute(null);
        item = MusicThemeLibrary.Read(item.Folder)!;
        Check(item.Entries["do-sumptin"] == "short one.wav", $"a file renamed, the theme follows: {item.Entries["do-sumptin"]}");

        // ---- share both, into a kit that has no songs in it -------------------
        var zip = Path.Combine(source, "WCW music 1.0.zip");
        // The check treats a null return, together with the zip on disk, as a successful export.
        Check(main.Share.ExportNow(item, zip, "1.0") == null && File.Exists(zip), "the theme exported");
        using (var z = ZipFile.OpenRead(zip))
            Check(z.GetEntry("music/music.json") != null && z.GetEntry("music/short one.wav") != null && z.GetEntry("mod.json") != null,
                "the zip holds the list and the files");

        var zip2 = Path.Combine(source, "WORLD TOUR 1.0.zip");
        saved = MusicFileLibrary.Find(home, link, wav.Name);
        // The song is reread so this export carries the marks and names saved earlier.
        Check(main.Share.ExportNow(saved, zip2, "1.0") == null && File.Exists(zip2), "one song exported");

        var other = Path.Combine(home.Root, "_second");
        // ToolHome.Find reads the variable when the second view model is built, so it must be set
        // first. This check passes if either the root matches or the kit is linked.
        Environment.SetEnvironmentVariable("ALROVIO_HOME", other);
        Directory.CreateDirectory(other);
        var second = new MainViewModel(ToolHome.Find());
        var home2 = second.Home;
        Check(home2.Root == other || second.Link != null, "a second kit, nothing in it");

        second.Share.OpenImport(zip2);
        Check(second.Share.Contents.Any(c => c.Key == "Song" && c.Value.StartsWith("WORLD TOUR", StringComparison.Ordinal))
            && second.Share.ImportHint.StartsWith("It goes into Music files", StringComparison.Ordinal),
            $"Import shows one song: {second.Share.ImportHint}");
        // The song zip is imported first, so the theme import that follows can reuse it.
        var got = second.Share.ImportNow(false)!;
        var files3 = MusicFileLibrary.List(home2, second.Link);
        Check(got.HasSong && files3.Count == 1 && files3[0].From != null && files3[0].Song == "WORLD TOUR" && files3[0].LoopFrom == 4,
            $"the song in Music files, Downloaded: {files3[0].Title}, {files3[0].Parts}, from {files3[0].From}");

        second.Share.OpenImport(zip);
        Check(second.Share.Contents.Any(c => c.Key == "Music theme"), $"Import shows a theme: {second.Share.Contents.First(c => c.Key == "Music theme").Value}");
        second.Share.ImportNow(false);
        var themes = MusicThemeLibrary.List(home2);
        var linked = MusicFileLibrary.List(home2, second.Link);
        Check(themes.Count == 1 && themes[0].From != null && themes[0].Entries.Count == 2
              && MusicThemeLibrary.Checks(home2, second.Link, themes[0]).Count == 0,
            $"the theme on the Music page: {themes[0].Name}, {themes[0].Changed} songs, its checks clean");
        // Two files means the theme's WORLD TOUR matched the song imported earlier and only "short
        // one" was added.
        Check(linked.Count == 2, $"the song it shares used again: {string.Join(", ", MusicFileLibrary.List(home2, second.Link).Select(f => f.Name))}");

        // The first home is restored so every later call works against the original kit again.
        Environment.SetEnvironmentVariable("ALROVIO_HOME", home.Root);

        // ---- add the theme to a project, remove a file, look again ------------
        main.PageIndex = MainViewModel.MusicPage;
        main.Music.Reload(item.Folder);
        main.Music.AddToProjectCommand.Execute(null);
        // Choosing the project must switch the dialog to its themes view, whose heading starts
        // with MUSIC THEMES IN.
        main.AddMenuTheme.Project = ProjectName;
        Check(main.AddMenuTheme.ThemesHeading.StartsWith("MUSIC THEMES IN", StringComparison.Ordinal), main.AddMenuTheme.ThemesHeading);
        main.AddMenuTheme.ConfirmCommand.Execute(null);
        // The project started with no mods folder, so exactly one folder means the theme went in
        // once.
        Check(main.AddMenuTheme.Error.Length == 0 && Directory.GetDirectories(Path.Combine(projectDir, "mods")).Length == 1,
            $"in the project: {main.AddMenuTheme.Error}");
        var folder = Directory.GetDirectories(Path.Combine(projectDir, "mods"))[0];
        Check(File.Exists(Path.Combine(folder, "music", "music.json")) && File.Exists(Path.Combine(folder, "music", "short one.wav")),
            "its files are in the project's mod");

        // The Music page now says which project it is in, so removing a file out from
        // under it is asked for, and the list goes out of date the way the rest do.
        main.Music.ShowPlaces();
        Check(main.Music.UsedBy.Count == 1, "the Music page says which project it is in");
        main.MusicFiles.Reload();
        main.MusicFiles.Selected = main.MusicFiles.Rows.First(r => r.Name == "short one.wav");
        main.MusicFiles.AskDeleteCommand.Execute(null);
        // The delete prompt must name the WCW theme that uses the file.
        Check(main.MusicFiles.DeleteText.Contains("WCW", StringComparison.Ordinal), main.MusicFiles.DeleteText);
        main.MusicFiles.ConfirmDeleteCommand.Execute(null);
        var checks = MusicThemeLibrary.Checks(home, link, MusicThemeLibrary.Read(item.Folder)!);
        // After the delete, the theme's checks must report exactly one problem: the file is
        // missing.
        Check(checks.Count == 1 && checks[0].Contains("is missing", StringComparison.Ordinal), string.Join(" ", checks));

        // The exit code is 0 only when every check passed.
        Console.WriteLine(fails == 0 ? "all ok" : $"{fails} failed");
        return fails == 0 ? 0 : 1;
    }
}
