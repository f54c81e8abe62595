/*
 * Runs an end-to-end check of the video theme workflow against a theme folder, headless, by
 * driving the app's view models as the pages would and printing one ok or FAIL line per check. A
 * scratch project is rebuilt, the folder's video files are added, and a theme named WCW is built
 * by choosing, for each entry of the folder's videos.json, the file it names. The saved theme's
 * mod is then compared with that videos.json, and the list, video files page, zip export and
 * add-to-project steps follow on the same state. Each step relies on what the earlier ones left,
 * so their order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Skia;
using Avalonia.Threading;

namespace Alrovio.App;

/// <summary>
/// Run against a theme folder: its videos added, a video theme built from its videos.json
/// through the page, saved and checked against the mod it makes, then the list's duplicate,
/// rename and delete, the video files page, export as zip and adding to a project. Headless.
/// </summary>
public static class VideoThemeTest
{
    /// <summary>The test's project, left for a game run. Reset first, every time.</summary>
    public const string ProjectName = "videos-kit-selftest";

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise, including each early exit before the
    /// checks start.
    /// </summary>
    public static int Run(string themeFolder)
    {
        // Sets up Avalonia on the headless platform without starting an application lifetime, with
        // Skia doing the drawing instead of the headless stub, so the view models can be driven
        // directly.
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions
        {
            UseHeadlessDrawing = false,
        }).UseSkia().WithInterFont().SetupWithoutStarting();
        SoundPlayer.Disabled = true;

        // Check records a failure rather than throwing, so every later check still runs and fails
        // alone decides the exit code.
        var fails = 0;
        void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
            if (!ok) fails++;
        }

        var main = new MainViewModel(ToolHome.Find());
        var recomp = main.Link;
        // Without the recomp link or a ready FFmpeg nothing below can run, so these exit at once
        // with 1.
        if (recomp == null) { Console.WriteLine("FAIL  not linked to the recomp"); return 1; }
        if (!VideoFfmpeg.Ready(recomp)) { Console.WriteLine("FFmpeg: " + VideoFfmpeg.Problem); return 1; }

        // A test writes to nothing real: a release build runs only with a scratch tool home.
        var home = main.Home;
        // Only a root path containing bin/Release with ALROVIO_HOME unset stops the run; any other
        // build or a set variable goes on.
        if (home.Root.Contains(Path.Combine("bin", "Release"), StringComparison.OrdinalIgnoreCase)
            && Environment.GetEnvironmentVariable("ALROVIO_HOME") == null)
        { Console.WriteLine("FAIL  run it with ALROVIO_HOME set to a scratch folder, never the kit's own"); return 1; }

        var project = Path.Combine(ProjectSaver.RootOf(recomp), ProjectName);
        // The project is deleted recursively and rebuilt each run, so later checks that expect
        // exactly one mod folder and one project.json mod see only this run's work.
        if (Directory.Exists(project)) Directory.Delete(project, true);
        Directory.CreateDirectory(Path.Combine(project, "saves", "mc0"));
        Directory.CreateDirectory(Path.Combine(project, "saves", "mc1"));
        // The raw string's indentation is trimmed to the closing quotes, and the mods list starts
        // empty, which the add-to-project check counts on.
        File.WriteAllText(Path.Combine(project, "project.json"), """
            {
              "format": 1,
              "name": "videos-kit-selftest",
              "mods": []
            }
            """ + "\n");
        // Refreshed so the new project can be picked later in Add to project.
        main.RefreshProjects();

        // The folder's entries, keyed by catalogue cell; they drive the picking loop, the changed
        // count and the mod comparison, and a missing key throws here.
        var wanted = JsonNode.Parse(File.ReadAllText(Path.Combine(themeFolder, "videos", "videos.json")))!["videos"]!.AsObject();

        // The folder's video files, added on the Video files page; the odd shape said once.
        main.PageIndex = MainViewModel.VideoFilesPage;
        // Only files VideoFileLibrary.IsVideo accepts; this count is reused for the mod's copies
        // and the installed videos folder.
        var files = Directory.GetFiles(Path.Combine(themeFolder, "videos")).Where(VideoFileLibrary.IsVideo).ToList();
        main.VideoFiles.AddFiles(files);
        // Read back from the library on disk, so the check needs every added file present and with
        // its Info read.
        var shown = VideoFileLibrary.List(home, recomp);
        Check(shown.Count == files.Count && shown.All(f => f.Info != null),
            $"Video files: {shown.Count} added and read ({string.Join(", ", shown.Select(f => f.Name + " " + f.Line))})");
        // Line breaks in Added are turned into spaces to keep the printed result on one line.
        Check(main.VideoFiles.Added.Contains("neither 4:3 nor 16:9"), "the odd shape said once as it is added: \"" + main.VideoFiles.Added.Replace('\n', ' ') + "\"");
        main.PageIndex = MainViewModel.VideosPage;

        // ───────────────────────── the builder ─────────────────────────
        main.Videos.CreateNewCommand.Execute(null);
        main.Videos.DialogName = "WCW";
        main.Videos.ConfirmCreateCommand.Execute(null);
        var v = main.VideoTheme;
        // The opened theme is read from main.VideoTheme; if none opened, nothing after can run, so
        // the test stops with 1.
        Check(v != null && v.Name == "WCW" && main.IsVideoTheme, "Create new: WCW made and opened");
        if (v == null) return 1;

        // Thirteen movies is START's 2, TUTORIAL's 10 and CREDITS' 1, as the message spells out.
        Check(v.Lines.Count(l => l.IsMovie) == 13 && v.Lines.Count(l => l.IsFold) == 5,
            $"the list: START's 2, TUTORIAL's 10 open, CREDITS, the four heroes closed ({v.Lines.Count(l => l.IsMovie)} movies shown, {v.Lines.Count(l => l.IsFold)} groups)");
        // Opening BRIGGS adds his 20 lines, checked for count and the first three names.
        v.ToggleFold("BRIGGS");
        var briggs = v.Lines.Where(l => l.IsMovie && l.Movie.Hero == "BRIGGS").Select(l => l.Name).ToList();
        Check(briggs.Count == 20 && briggs[0] == "SCENE 1" && briggs[1] == "SCENE 2"
            && briggs[2] == "GIRL SCENE 1 · DEJA",
            $"BRIGGS opened: his 20 in the story's order ({string.Join(", ", briggs.Take(4))} …)");

        // Each entry is chosen as a user would: pick the cell, open the chooser, find the file's
        // tile by name ignoring case, pick it and use it.
        foreach (var (cell, node) in wanted)
        {
            var file = node!["video"]!.GetValue<string>();
            v.Pick(VideoCatalogue.Find(cell));
            v.ChooseCommand.Execute(null);
            var pick = v.Choices.FirstOrDefault(c => c.Name.Equals(file, StringComparison.OrdinalIgnoreCase));
            // A missing tile is failed and skipped so the other entries are still chosen; the
            // changed count below then falls short too.
            if (pick == null) { Check(false, $"{cell}: {file} in the chooser"); continue; }
            pick.PickCommand.Execute(null);
            v.UseChoiceCommand.Execute(null);
        }
        // Example: 20 entries chosen should show exactly "Changed · 20".
        Check(v.Dirty && v.ChangedText == $"Changed · {wanted.Count}",
            $"{wanted.Count} chosen, not saved yet ({v.ChangedText})");

        v.Pick(VideoCatalogue.Find("intro"));
        // These texts hold only for the folder's own intro file and its stated size and lengths.
        Check(v.VideoText.StartsWith("intro wcw.mp4 · 1280 × 720")
            && v.LengthText == "1:15 · original 1:00"
            && v.PlaysText.StartsWith("when the game starts") && v.PlaysText.Contains("after 30 s")
            && v.SkipText == "START on the first controller",
            $"INTRO's panel: {v.VideoText}; {v.ShapeText}; {v.LengthText}; {v.SkipText}; {v.PlaysText}");
        // WHERE EVERY ONE RUNS. In the game, not the file's name: a scene is one the story
        // plays, a girl scene one earnt with a girlfriend, a gift one given outside the
        // story, a win one for winning a fight, the angel's chat one the angel starts.
        v.Pick(VideoCatalogue.Find("cinema/hero0/sc000"));
        Check(v.PlaysText.StartsWith("at the start of Story"), "BRIGGS · SCENE 1's panel: " + v.PlaysText);
        Check(VideoCatalogue.Find("cinema/hero0/gf003")?.Name == "GIRL SCENE 3 · DEJA"
            && VideoCatalogue.Find("cinema/hero0/gf003")?.Plays == "after fight 13, if DEJA is your girlfriend",
            "a girl scene: " + VideoCatalogue.Find("cinema/hero0/gf003")?.Plays);
        Check(VideoCatalogue.Find("cinema/hero0/sc008")?.Plays == "after fight 29"
            && VideoCatalogue.Find("cinema/hero0/sc009")?.Plays == "after fight 30",
            "scenes 9 and 10's places");
        Check(string.Join(",", VideoCatalogue.Heroes) == "BRIGGS,PROOF,SPIDER,TANK"
            && v.Lines.Where(l => l.IsHeading).Last().Heading == "CREDITS",
            "the heroes in the original order, the credits last");
        // The chooser: no Original tile (it means the mod does nothing), the tickbox whole.
        v.Pick(VideoCatalogue.Find("cinema/hero1/sc102"));
        var before = v.ChangedText;
        v.ChooseCommand.Execute(null);
        Check(v.IsStoryPicked && v.Choices.All(c => c.Name != "Original") && v.Choices.Count > 0,
            "the chooser: no tile of original, the tickbox for a story video");
        v.UseForAllHeroes = true;
        v.PickChoice(v.Choices.First());
        v.UseChoiceCommand.Execute(null);
        // LastNumber turns "Changed · 20" into 20, so here 24 is expected.
        Check(LastNumber(v.ChangedText) == LastNumber(before) + 4, $"used for all four heroes: {before} to {v.ChangedText}");
        // Undo2 must revert the whole four-hero use as one step, back to the count saved in
        // before.
        v.Undo2();
        Check(v.ChangedText == before, "one Undo takes all four back");
        // Reset, then undo and redo it: every step along is undoable, redoable in turn.
        v.Pick(VideoCatalogue.Find("cinema/hero0/sc000"));
        // Reset only drops one from the count because sc000 is among the folder's chosen entries.
        v.BackToGameCommand.Execute(null);
        Check(v.ChangedText == $"Changed · {wanted.Count - 1}", "Reset: one less");
        v.UndoCommand.Execute(null);
        Check(v.ChangedText == $"Changed · {wanted.Count}", "Undo: it is back");
        v.RedoCommand.Execute(null);
        // Redo then Undo leaves the reset undone, so all entries are back before Save.
        v.UndoCommand.Execute(null);

        // ───────────────────────── Save, then the files exactly ─────────────────────────
        v.SaveCommand.Execute(null);
        // The saved file is read back from the theme's folder, so its entry count must match
        // videos.json.
        Check(!v.Dirty && VideoThemeLibrary.Read(v.Item.Folder).Entries.Count == wanted.Count,
            "Save: written");
        Check(!v.HasProblems, "the checks: " + v.ChecksText);

        // copies pairs each path inside the mod (Item1) with the file to copy (Item2); the
        // generated videos.json is read from its Item2.
        var (mod, copies) = VideoThemeLibrary.Mod(home, recomp, v.Item,
            VideoThemeLibrary.IdFor(v.Item, main.Author), main.Author, "1");
        var made = JsonNode.Parse(File.ReadAllText(copies.First(f => f.Item1 == "videos/videos.json").Item2))!["videos"]!.AsObject();
        // Entries match on video and on shape; shape is read with ?. so a shape missing on both
        // sides counts as equal.
        var same = made.Count == wanted.Count
            && wanted.All(w => made[w.Key] is JsonObject got
                && got["video"]!.GetValue<string>() == w.Value!["video"]!.GetValue<string>()
                && got["shape"]?.GetValue<string>() == w.Value!["shape"]?.GetValue<string>());
        Check(same, $"the mod's videos.json is the folder's ({made.Count} entries, the shapes read from the files)");
        Check(mod["videos"]?["format"]?.GetValue<int>() == 1
            && mod["videos"]?["list"]?.GetValue<string>() == "videos/videos.json"
            && mod["category"]?.GetValue<string>() == "Videos",
            "mod.json: \"videos\": { \"format\": 1, \"list\": \"videos/videos.json\" }, category Videos");
        // One list file plus each added video once, so every added file must be used by some
        // entry.
        Check(copies.Count == 1 + files.Count,
            $"the mod's files: the list and the {files.Count} videos, each once");

        // ───────────────────────── from the list ─────────────────────────
        v.BackCommand.Execute(null);
        Check(main.IsVideos && main.Videos.Selected?.Name == "WCW", "‹ Videos: back on the list, WCW picked");

        main.Videos.AskDuplicateCommand.Execute(null);
        main.Videos.DialogName = "WCW COPY";
        main.Videos.ConfirmCommand.Execute(null);
        Check(main.Videos.Rows.Any(r => r.Name == "WCW COPY" && r.Item.Entries.Count == wanted.Count),
            "Duplicate: WCW COPY with the same choices");

        // Rename acts on the selection, so this expects the duplicate to be selected after
        // confirming it.
        main.Videos.AskRenameCommand.Execute(null);
        main.Videos.DialogName = "ECW";
        main.Videos.ConfirmCommand.Execute(null);
        Check(main.Videos.Rows.Any(r => r.Name == "ECW") && main.Videos.Rows.All(r => r.Name != "WCW COPY"),
            "Rename: WCW COPY is ECW");

        // Delete likewise removes the selected ECW, leaving WCW as the only row.
        main.Videos.AskDeleteCommand.Execute(null);
        main.Videos.ConfirmCommand.Execute(null);
        Check(main.Videos.Rows.Count == 1 && main.Videos.Rows[0].Name == "WCW", "Delete: ECW gone, WCW left");

        // ───────────────────────── the video files page keeps the themes in step ─────────────────────────
        main.PageIndex = MainViewModel.VideoFilesPage;
        // Renaming a file here is expected to rewrite WCW's entry that used it; the theme is read
        // fresh from disk to see that.
        main.VideoFiles.Selected = main.VideoFiles.Rows.First(r => r.Name == "tutorial 1 short.mp4");
        main.VideoFiles.AskRenameCommand.Execute(null);
        main.VideoFiles.DialogName = "tutorial one";
        main.VideoFiles.ConfirmNameCommand.Execute(null);
        var kept = VideoThemeLibrary.List(home).First(t => t.Name == "WCW");
        // DialogError is appended so a refused rename shows its reason.
        Check(kept.Entries.GetValueOrDefault("tutorial/t01") == "tutorial one.mp4",
            "Rename in Video files: WCW's TUTORIAL 1 follows (" + kept.Entries.GetValueOrDefault("tutorial/t01") + ") " + main.VideoFiles.DialogError);
        var used = main.VideoFiles.UsedBy.FirstOrDefault();
        Check(used?.Names.FirstOrDefault() == "WCW · HEALTH & PINNING", "its Used by: WCW · HEALTH & PINNING");
        main.PageIndex = MainViewModel.VideosPage;

        // ───────────────────────── Export as zip: the transfer's archive ─────────────────────────
        var zip = Path.Combine(home.Root, "WCW videos 1.0.zip");
        main.Share.OpenExport(main.Videos.Rows[0].Item);
        var why = main.Share.ExportNow(main.Videos.Rows[0].Item, zip, "1.0");
        // The archive is opened only when ExportNow returned no message; a null using variable is
        // allowed and disposes nothing.
        using (var got = why == null ? ZipFile.OpenRead(zip) : null)
        {
            var names = got?.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList() ?? [];
            Check(why == null && names.Contains("WCW/mod.json") || names.Any(n => n.EndsWith("mod.json")),
                $"Export as zip: {Path.GetFileName(zip)} ({names.Count} files: {string.Join(", ", names)}) {why}");
        }

        // ───────────────────────── Add to project: into the built one ─────────────────────────
        main.AddMenuTheme.Open(main.Videos.Rows[0].Item);
        // The scratch project is chosen by name; its heading and single listed theme are then
        // checked.
        main.AddMenuTheme.Project = ProjectName;
        Check(main.AddMenuTheme.ThemesHeading == "VIDEO THEMES IN " + ProjectName.ToUpperInvariant()
            && main.AddMenuTheme.Themes.Count == 1,
            $"Add to project: {main.AddMenuTheme.Title}; {main.AddMenuTheme.ThemesHeading} · {main.AddMenuTheme.Themes.Count}");
        main.AddMenuTheme.ConfirmCommand.Execute(null);
        Check(main.AddMenuTheme.Error.Length == 0 && !main.AddMenuTheme.IsOpen,
            "added (" + main.AddMenuTheme.Error + ")");

        // The first folder under mods; the project was emptied at the start, so it is this run's
        // install.
        var mods = Directory.GetDirectories(Path.Combine(project, "mods")).FirstOrDefault();
        var installedMod = mods == null ? null
            : JsonNode.Parse(File.ReadAllText(Path.Combine(mods, "mod.json")))!;
        var proj = JsonNode.Parse(File.ReadAllText(Path.Combine(project, "project.json")))!;
        // The installed mod needs the list path, the list plus every video copied, and one entry
        // in project.json's mods.
        Check(installedMod?["videos"]?["list"]?.GetValue<string>() == "videos/videos.json"
            && Directory.GetFiles(Path.Combine(mods!, "videos")).Length == 1 + files.Count
            && proj["mods"] is JsonArray b && b.Count == 1,
            $"in the project: {mods} with mod.json's \"videos\", videos\\ holding {Directory.GetFiles(Path.Combine(mods!, "videos")).Length} files, project.json listing it");

        // ───────────────────────── the Videos page's Used by ─────────────────────────
        main.Videos.Reload(null);
        main.Videos.ShowPlaces();
        Check(main.Videos.UsedBy.FirstOrDefault()?.Title == $"In 1 project",
            $"the Videos page says: {main.Videos.UsedBy.FirstOrDefault()?.Title}");

        // The scratch project is not deleted at the end, so a game run can use it.
        Console.WriteLine(fails == 0
            ? $"video themes: all ok (the project {ProjectName} is left for a game run)"
            : $"video themes: {fails} failed");
        return fails == 0 ? 0 : 1;
    }

    /// <summary>
    /// Parses the text after the last space, e.g. "Changed · 13" gives 13; with no space the whole
    /// text is parsed, and a non-number throws.
    /// </summary>
    internal static int LastNumber(string text) => int.Parse(text[(text.LastIndexOf(' ') + 1)..]);
}
