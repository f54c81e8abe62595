using System.IO.Compression;
using System.Runtime.CompilerServices;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core.Pose;
using Alrovio.StandIn;

namespace Alrovio.App.Tests;

/// <summary>The Animations page and the animation editor, as the window makes them, on the stand-in recomp.</summary>
[Collection("ToolHome")]
public class EditorTests
{
    /// <summary>The headless session takes the dispatcher before any test runs, whichever runs first.</summary>
    [ModuleInitializer]
    internal static void StartHeadless() => Headless.Session.Dispatch(() => { }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Returning true turns the body into a task with a result, so the session awaits the whole
    /// async body; GetResult blocks until it ends and rethrows any failed assertion.
    /// </summary>
    private static void Ui(Func<Task> body) =>
        Headless.Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// CallerFilePath is filled in with this source file's path when it is compiled, so the stubs
    /// folder is found two folders above this one, whatever the working directory is.
    /// </summary>
    private static string Stubs([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs"));

    private static MainViewModel Window(out string root)
    {
        // The GUID in "N" form gives every window its own recomp and home.
        root = Path.Combine(Path.GetTempPath(), "alrovio-editor-" + Guid.NewGuid().ToString("N"));
        StandInGame.Write(Path.Combine(root, "recomp"));
        Environment.SetEnvironmentVariable("ALROVIO_RECOMP", Path.Combine(root, "recomp"));
        Environment.SetEnvironmentVariable("ALROVIO_HOME", Path.Combine(root, "home"));
        return new MainViewModel(ToolHome.Find());
    }

    /// <summary>A new animation made on the page from the game's first move of a type.</summary>
    private static async Task Create(AnimationsViewModel page, string kind, string name)
    {
        await page.CreateNewCommand.ExecuteAsync(null);
        page.GameKind = kind;
        page.DialogName = name;
        await page.ConfirmCommand.ExecuteAsync(null);
        // Any refusal from the dialog fails the test here, not at a later step that expects the
        // move to exist.
        Assert.Equal("", page.DialogError);
    }

    private static async Task<EditorViewModel> Open(MainViewModel main, string kind, string name = "MY MOVE")
    {
        await Create(main.Animations, kind, name);
        // OpenEditor acts on the page's selection, which Create leaves on the move just made.
        await main.Animations.OpenEditorCommand.ExecuteAsync(null);
        Assert.Equal(MainViewModel.EditorPage, main.PageIndex);
        await main.Editor!.ContextReady;
        return main.Editor;
    }

    /// <summary>The "Hit" number of the move's damage, typed in.</summary>
    private static NumberRow HitRow(EditorViewModel ed)
    {
        // The set's last item is picked before its CustomRows are searched for the Hit row.
        var set = ed.Sections.SelectMany(s => s.Rows).OfType<SetRow>().First(r => r.Label == "Hit and lasting");
        set.Selected = set.Items[^1];
        return set.CustomRows.OfType<NumberRow>().First(r => r.Label == "Hit");
    }

    [Fact]
    public void Animations_are_listed_made_from_a_game_move_and_found_by_search() => Ui(async () =>
    {
        var page = Window(out _).Animations;
        await Create(page, "front grapple", "MY GRAPPLE");
        await Create(page, "standing strike", "MY STRIKE");
        // Order() keeps the check independent of the order rows are listed in; Selected is the
        // move made last.
        Assert.Equal(["MY GRAPPLE", "MY STRIKE"], page.Rows.Select(r => r.Name).Order());
        Assert.Equal("MY STRIKE", page.Selected!.Name);
        Assert.StartsWith("From the recomp, based on", page.Rows.First(r => r.Name == "MY GRAPPLE").Item.Source);

        page.Search = "grap";
        Assert.Equal(["MY GRAPPLE"], page.Rows.Select(r => r.Name));
        page.Search = "nothing like it";
        Assert.True(page.NothingMatches);
        page.ClearSearchCommand.Execute(null);
        page.KindFilter = "standing strike";
        Assert.Equal(["MY STRIKE"], page.Rows.Select(r => r.Name));
    });

    [Fact]
    public void An_animation_is_renamed_duplicated_and_deleted_on_the_page() => Ui(async () =>
    {
        var page = Window(out _).Animations;
        await Create(page, "front grapple", "MY MOVE");
        page.AskRenameCommand.Execute(null);
        page.DialogName = "my other";
        await page.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("MY OTHER", page.Selected!.Name);

        page.AskDuplicateCommand.Execute(null);
        Assert.Equal("MY OTHER 2", page.DialogName);
        await page.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(["MY OTHER", "MY OTHER 2"], page.Rows.Select(r => r.Name).Order());

        // The copy is selected now, so renaming it to MY OTHER clashes with the original and the
        // dialog shows an error; Cancel then leaves the copy selected for the delete.
        page.AskRenameCommand.Execute(null);
        page.DialogName = "MY OTHER";
        await page.ConfirmCommand.ExecuteAsync(null);
        Assert.NotEqual("", page.DialogError);

        page.CancelCommand.Execute(null);
        page.AskDeleteCommand.Execute(null);
        Assert.True(page.CanDelete);
        await page.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(["MY OTHER"], page.Rows.Select(r => r.Name));
    });

    [Fact]
    public void The_editor_plays_steps_and_scrubs() => Ui(async () =>
    {
        var ed = await Open(Window(out _), "front grapple");
        Assert.Equal(2, ed.Drawn!.Count);
        ed.StepForwardCommand.Execute(null);
        ed.StepForwardCommand.Execute(null);
        Assert.Equal(2, ed.Frame);
        ed.StepBackCommand.Execute(null);
        Assert.Equal(1, ed.Frame);
        ed.ToEndCommand.Execute(null);
        Assert.Equal(ed.LastFrame, ed.Frame);
        Assert.False(ed.CanGoForward);
        // A fractional position lands on a whole frame: 7.6 gives 8.
        ed.ScrubTo(7.6);
        Assert.Equal(8, ed.Frame);

        ed.ToStartCommand.Execute(null);
        ed.TogglePlayCommand.Execute(null);
        Assert.True(ed.Playing);
        Thread.Sleep(50);
        // Tick is private, so after the sleep it is called through reflection to advance playback
        // once without waiting for it; Picture is then past 0.
        typeof(EditorViewModel).GetMethod("Tick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(ed, null);
        Assert.True(ed.Picture > 0);
        ed.TogglePlayCommand.Execute(null);
        Assert.False(ed.Playing);
    });

    [Fact]
    public void Move_numbers_and_sounds_are_edited_then_undone_and_redone() => Ui(async () =>
    {
        var ed = await Open(Window(out _), "front grapple");
        var hit = HitRow(ed);
        var before = hit.Text;
        // The typed number goes straight into the first part's move JSON under damage.hit and
        // marks the document dirty.
        hit.Text = "31";
        Assert.Equal(31, (long)ed.Doc.Parts[0].Move["damage"]!["hit"]!);
        Assert.True(ed.Dirty);
        // 9999 is refused: the row shows a Problem and the JSON keeps 31.
        hit.Text = "9999";
        Assert.NotEqual("", hit.Problem);
        Assert.Equal(31, (long)ed.Doc.Parts[0].Move["damage"]!["hit"]!);

        // Undo goes back to the text read before typing and clears Dirty, because the document is
        // back where the editor opened.
        ed.UndoCommand.Execute(null);
        Assert.Equal(before, ed.Doc.Parts[0].Move["damage"]!["hit"]!.ToString());
        Assert.False(ed.Dirty);
        ed.RedoCommand.Execute(null);
        Assert.Equal(31, (long)ed.Doc.Parts[0].Move["damage"]!["hit"]!);

        ed.TabSoundsCommand.Execute(null);
        // Adding a sound is a new edit after the redo, so CanRedo becomes false.
        ed.Sections.First(s => s.IsSoundList).Add!.Execute(null);
        Assert.Single(ed.Doc.Parts[0].Roles[0].Settings["sounds"]!.AsArray());
        Assert.False(ed.CanRedo);
    });

    [Fact]
    public void Bones_are_posed_and_face_keys_added() => Ui(async () =>
    {
        var ed = await Open(Window(out _), "front grapple");
        // The clip bytes are kept so the test can show that posing replaces the role's Bin.
        var bin = ed.Doc.Parts[0].Roles[0].Bin;
        ed.TabPoseCommand.Execute(null);
        ed.SeekFrame(10);
        var hand = ed.Drawn![0].Points[13];
        // Posing point 13 at frame 10 moves it more than one unit from where it was drawn.
        ed.PoseForTest(13, new Vec3d(2, 2, 0));
        Assert.NotEqual(bin, ed.Doc.Parts[0].Roles[0].Bin);
        Assert.True(Vec3d.Distance(hand, ed.Drawn![0].Points[13]) > 1);

        ed.TabFaceCommand.Execute(null);
        // The key goes in at the current frame, 10, in list 20 of PoseKeysOf(0), and deleting it
        // takes it out again.
        ed.AddFaceKeyCommand.Execute(null);
        Assert.Contains(ed.PoseKeysOf(0)[20], k => k.Frame == 10);
        Assert.True(ed.CanDeleteFaceKey);
        ed.DeleteFaceKeyCommand.Execute(null);
        Assert.DoesNotContain(ed.PoseKeysOf(0)[20], k => k.Frame == 10);
        // Seeking to that list's first key puts the playhead on a key, where the title offers to
        // change it.
        ed.SeekFrame(ed.PoseKeysOf(0)[20][0].Frame);
        Assert.EndsWith("change the key here", ed.FaceTitle);
    });

    [Fact]
    public void An_intros_camera_gets_a_key_from_the_view_and_a_swing() => Ui(async () =>
    {
        var main = Window(out _);
        var ed = await Open(main, "intro", "MY INTRO");
        ed.TabCameraCommand.Execute(null);
        int keys = ed.CameraKeyRows.Count;
        ed.ScrubTo(5);
        ed.ViewIs(new Vec3d(0, 20, 80), new Vec3d(0, 15, 0));
        // The view set at frame 5 becomes a new key there, and its look-at point is shown to one
        // decimal place.
        ed.UseThisViewCommand.Execute(null);
        var key = ed.CameraKeyRows.Single(r => r.Frame == "5");
        Assert.Equal(keys + 1, ed.CameraKeyRows.Count);
        Assert.Equal("0.0, 15.0, 0.0", key.LooksAt);

        ed.CameraThrough = true;
        // With CameraThrough on, the swing changes the frame 5 key in place: nothing is left
        // pending, the key count stays the same, and the eye moves.
        ed.SwingLeftCommand.Execute(null);
        Assert.False(ed.HasPendingShot);
        Assert.Equal(keys + 1, ed.CameraKeyRows.Count);
        Assert.NotEqual(key.Eye, ed.CameraKeyRows.Single(r => r.Frame == "5").Eye);
    });

    [Fact]
    public void Saving_writes_the_animation_and_the_checks_remember_what_was_meant() => Ui(async () =>
    {
        var main = Window(out _);
        var ed = await Open(main, "front grapple");
        HitRow(ed).Text = "31";
        ed.RunChecksNow();
        // Typing 31 leaves exactly one check that isn't to be fixed.
        var odd = Assert.Single(ed.Checks, c => !c.ToFix);
        ed.SaveCommand.Execute(null);
        Assert.False(ed.Dirty);

        // Marking that check as meant turns ChecksOk on and lists the check as put away.
        ed.MeantItCommand.Execute(odd);
        Assert.True(ed.ChecksOk);
        Assert.True(ed.HasPutAway);

        ed.BackCommand.Execute(null);
        // Opening the editor again after Back reads the saved move: the hit is still 31 and
        // ChecksOk stays true, so the meant check was kept as well.
        await main.Animations.OpenEditorCommand.ExecuteAsync(null);
        Assert.Equal(31, (long)main.Editor!.Doc.Parts[0].Move["damage"]!["hit"]!);
        Assert.True(main.Editor.ChecksOk);
    });

    [Fact]
    public void An_animation_is_exported_as_a_mod_and_saved_to_a_project() => Ui(async () =>
    {
        var main = Window(out var root);
        var page = main.Animations;
        await Create(page, "front grapple", "MY MOVE");
        page.AskExportCommand.Execute(null);
        // The export path is given without an extension; the export becomes my.zip with a mod.json
        // entry.
        page.ExportPath = Path.Combine(root, "my");
        await page.ConfirmCommand.ExecuteAsync(null);
        Assert.True(page.IsExported);
        using (var zip = ZipFile.OpenRead(Path.Combine(root, "my.zip")))
            Assert.Contains(zip.Entries, e => e.Name == "mod.json");

        main.Projects.NewProjectCommand.Execute(null);
        main.Projects.NewProjectName = "ONE";
        await main.Projects.ConfirmNewProjectCommand.ExecuteAsync(null);
        page.AskSaveToProjectCommand.Execute(null);
        Assert.False(page.SaveHasProblem);
        await page.ConfirmCommand.ExecuteAsync(null);
        Assert.True(page.IsSavedToProject);
        // The project is made first; the save lands under the recomp's projects/ONE/mods, in a
        // folder named after the move.
        Assert.True(Directory.Exists(Path.Combine(root, "recomp", "files", "projects", "ONE", "mods", "MY MOVE")));
    });

    [Fact]
    public void A_test_starts_the_game_on_a_test_match() => Ui(async () =>
    {
        var main = Window(out var root);
        var runner = Path.Combine(root, "recomp", "files", "PS2Recomp", "out", "fast", "ps2xRuntime", "ps2EntryRunner.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(runner)!);
        File.Copy(Path.Combine(Stubs(), "game-exe", "ps2EntryRunner"), runner, true);
        // 0b111_101_101 is mode 755, so the copied stub can be run.
        File.SetUnixFileMode(runner, (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("STUB_GAME_SECONDS", "0");
        var ed = await Open(main, "front grapple");
        ed.TestCommand.Execute(null);
        Assert.True(ed.AskingTest);
        Assert.Equal("", ed.TestProblem);
        ed.StartTestCommand.Execute(null);
        Assert.True(ed.IsTesting, main.Message);
        // The stub is waited for before its log is read, so the log is complete when it is
        // searched for --test-match.
        ed.TestGame!.WaitForExit();
        Assert.Contains("--test-match", File.ReadAllText(Path.Combine(root, "recomp", "files", "logs", "game-stub.log")));
    });

    [Fact]
    public void The_context_plays_every_ending_of_a_hold_in_turn() => Ui(async () =>
    {
        var ed = await Open(Window(out _), "front grapple");
        ed.WithContext = true;
        Assert.True(ed.ShowContext);
        int one = ed.Chain!.Length;
        Assert.Single(ed.Chain.Scenarios);
        // Showing the context gives a Chain with one scenario; EveryEnding rebuilds it with three
        // scenarios and a greater length.
        ed.Scenario = EditorViewModel.EveryEnding;
        Assert.Equal(3, ed.Chain!.Scenarios.Count);
        Assert.True(ed.Chain.Length > one);
        ed.TabPoseCommand.Execute(null);
        Assert.False(ed.ShowContext);
    });

    [Fact]
    public void A_move_in_the_middle_of_the_ring_stands_on_the_mat_and_is_not_pushed() => Ui(async () =>
    {
        var ed = await Open(Window(out _), "standing strike");
        Assert.True(ed.IsArena);
        Assert.Equal(10.5, ed.Floor);
        Assert.Equal("", ed.PushNote);
        // Point 1 of every drawn entry stays within 35 of the centre on both X and Z.
        Assert.All(ed.Drawn!, w => Assert.True(Math.Abs(w.Points[1].X) < 35 && Math.Abs(w.Points[1].Z) < 35));
    });

    [Fact]
    public void Frames_hold_or_loop_past_the_clips_end()
    {
        // The first two calls differ only in the last flag, giving a whole frame, 2, or 2.5; the
        // last two differ only in the third, either holding 30 at the end, 10, or wrapping it to
        // 5.
        Assert.Equal(2, Timing.FrameAt(4, 50, false, 10, false));
        Assert.Equal(2.5, Timing.FrameAt(4, 50, false, 10, true));
        Assert.Equal(10, Timing.FrameAt(30, 50, false, 10, false));
        Assert.Equal(5, Timing.FrameAt(30, 50, true, 10, false));
    }

    [Fact]
    public void The_ending_a_move_leaves_names_its_clip()
    {
        Assert.Equal("A101", FrameRules.EndingClip(1, "standing"));
        // A clip named in parentheses is taken from the text; with no name there is no clip.
        Assert.Equal("K301", FrameRules.EndingClip(75, "sitting (K301)"));
        Assert.Null(FrameRules.EndingClip(30, null));
    }

    [Fact]
    public void The_last_frame_is_put_in_its_ending() => Ui(async () =>
    {
        var ed = await Open(Window(out _), "front grapple");
        ed.TabPoseCommand.Execute(null);
        Assert.True(ed.CanSnapLast);
        ed.SnapLastCommand.Execute(null);
        Assert.False(ed.CanSnapLast);
        Assert.Contains("It matches", ed.LastFrameText);
    });

    [Fact]
    public void A_stretch_set_to_not_fill_in_keeps_no_filled_keys() => Ui(async () =>
    {
        var ed = await Open(Window(out _), "front grapple");
        ed.TabPoseCommand.Execute(null);
        ed.FillOn = true;
        var frames = Clip.Read(ed.Doc.Parts[0].Roles[0].Bin, ed.Skeleton).KeyFrames();
        // filled is the first filled key frame; from and to are the nearest unfilled key frames on
        // either side of it, the ends of its stretch.
        var filled = frames.First(f => ed.KeyFilled(0, f));
        int from = frames.Last(f => f < filled && !ed.KeyFilled(0, f)), to = frames.First(f => f > filled && !ed.KeyFilled(0, f));
        // Choosing not to fill records the stretch at its start frame and leaves no filled key
        // between from and to.
        ed.GapChoices(0, filled).First(c => c.Label.StartsWith("Don't fill in")).Pick();
        Assert.Contains(from, ed.GapsSet(0));
        Assert.DoesNotContain(Clip.Read(ed.Doc.Parts[0].Roles[0].Bin, ed.Skeleton).KeyFrames(),
            f => f > from && f < to && ed.KeyFilled(0, f));

        // Straight on one stretch of an eased role is a rule of the stretch's own.
        ed.GapChoices(0, filled).First(c => c.Label.StartsWith("Like the rest")).Pick();
        ed.FillMovement = "Eased";
        ed.GapChoices(0, filled).First(c => c.Label.StartsWith("Straight")).Pick();
        Assert.True(ed.GapChoices(0, filled).First(c => c.Label.StartsWith("Straight")).On);
    });
}
