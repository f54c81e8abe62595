using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.StandIn;
using Avalonia.Threading;

namespace Alrovio.App.Tests;

/// <summary>The animations page and the animation editor, as the window makes them, on the stand-in recomp.</summary>
[Collection("ToolHome")]
public class EditorTests
{
    private static MainViewModel Window(out string root)
    {
        root = Path.Combine(Path.GetTempPath(), "alrovio-editor-" + Guid.NewGuid().ToString("N"));
        StandInGame.Write(Path.Combine(root, "recomp"));
        Environment.SetEnvironmentVariable("ALROVIO_RECOMP", Path.Combine(root, "recomp"));
        Environment.SetEnvironmentVariable("ALROVIO_HOME", Path.Combine(root, "home"));
        return new MainViewModel(ToolHome.Find());
    }

    private static void Settle(Task t)
    {
        while (!t.IsCompleted) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(5); }
        Dispatcher.UIThread.RunJobs();
        t.GetAwaiter().GetResult();
    }

    [Fact]
    public void Explore()
    {
        var log = new List<string>();
        try { Go(log); } finally { File.WriteAllLines("/tmp/edexplore.txt", log); }
    }
    void Go(List<string> log)
    {
        var main = Window(out var root);
        var page = main.Animations;
        Settle(page.CreateNewCommand.ExecuteAsync(null));
        log.Add("kinds: " + string.Join(",", page.GameKinds));
        page.GameKind = "front grapple";
        page.DialogName = "MY MOVE";
        log.Add("picked " + page.PickedMove?.Name + " " + page.PickedMoveLine);
        Settle(page.ConfirmCommand.ExecuteAsync(null));
        log.Add("create: " + page.DialogError + " | " + main.Message);
        Settle(page.OpenEditorCommand.ExecuteAsync(null));
        log.Add("open: " + main.Message);
        var ed = main.Editor!;
        Settle(ed.ContextReady);
        log.Add($"ctx {ed.WithContext} chain {ed.Chain?.Length} sections {ed.Sections.Count} drawn {ed.Drawn?.Count} checks {ed.ChecksText}");
        foreach (var c in ed.Checks) log.Add("  check " + c.Text);
        ed.StepForwardCommand.Execute(null); ed.StepForwardCommand.Execute(null);
        log.Add($"frame {ed.Frame} pic {ed.Picture} {ed.FrameText} {ed.TimeText}");
        ed.ToEndCommand.Execute(null);
        log.Add($"end frame {ed.Frame} {ed.FrameText}");
        ed.ScrubTo(3);
        log.Add($"scrub {ed.Frame}");
        ed.TogglePlayCommand.Execute(null);
        Thread.Sleep(100);
        typeof(EditorViewModel).GetMethod("Tick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(ed, null);
        log.Add($"played to {ed.Picture} playing {ed.Playing}");
        ed.TogglePlayCommand.Execute(null);
        foreach (var sct in ed.Sections) log.Add($"section {sct.Title}: " + string.Join(", ", sct.Rows.Select(r => r.GetType().Name + ":" + r.Label)));
        var set = ed.Sections.SelectMany(x => x.Rows).OfType<SetRow>().First();
        set.Selected = set.Items[^1];
        var num = set.CustomRows.OfType<NumberRow>().First();
        log.Add($"number {num.Label} = {num.Text}");
        num.Text = (long.Parse(num.Text) + 1).ToString();
        log.Add($"after edit dirty {ed.Dirty} undo {ed.CanUndo} problem {num.Problem}");
        ed.UndoCommand.Execute(null);
        log.Add($"undo dirty {ed.Dirty} redo {ed.CanRedo}");
        ed.RedoCommand.Execute(null);
        log.Add($"redo dirty {ed.Dirty}");
        ed.TabSoundsCommand.Execute(null);
        foreach (var sct in ed.Sections) log.Add($"section {sct.Title}: {sct.Rows.Count} add {sct.HasAdd}");
        ed.Sections.First(x => x.IsSoundList).Add!.Execute(null);
        log.Add("sounds: " + string.Join("; ", ed.Sections.First(x => x.IsSoundList).Rows.OfType<SoundRow>().Select(r => r.Frame + " " + r.Sound)));
        ed.TabPoseCommand.Execute(null);
        ed.PoseForTest(13, new Alrovio.Core.Pose.Vec3d(1, 1, 0));
        log.Add($"pose dirty {ed.Dirty} undo {ed.CanUndo}");
        log.Add($"pose: {main.Message} hint {ed.PoseHint} angles {ed.PoseAngles.Count}");
        ed.TabFaceCommand.Execute(null);
        Settle(Task.Delay(300));
        log.Add($"face: {ed.FacePictures.Count} {ed.FaceTitle} note {ed.PicturesNote}");
        ed.AddFaceKeyCommand.Execute(null);
        log.Add($"face key: {ed.FaceTitle} {main.Message}");
        ed.SaveCommand.Execute(null);
        log.Add($"save: {main.Message} dirty {ed.Dirty}");
        ed.RunChecksNow();
        log.Add("checks " + ed.ChecksText);
        ed.TabMoveCommand.Execute(null);
        ed.WithContext = true;
        Settle(Task.Delay(50));
        log.Add($"context: chain {ed.Chain?.Length} show {ed.ShowContext} {ed.NowTitle} {ed.FrameText} joins {ed.Chain?.Joins.Count}");
        ed.TabContextCommand.Execute(null);
        Settle(Task.Delay(50));
        foreach (var sct in ed.Sections) log.Add($"ctx section {sct.Title}: " + string.Join(", ", sct.Rows.Select(r => r.GetType().Name + ":" + r.Label)));
        ed.Scenario = EditorViewModel.EveryEnding;
        Settle(Task.Delay(50));
        log.Add($"every ending: {ed.Chain?.Scenarios.Count} {string.Join(",", ed.Chain?.Scenarios.Select(x => x.Name) ?? [])}");
        ed.Comparing = true;
        Settle(ed.CompareReady);
        Settle(Task.Delay(300));
        log.Add($"compare: {ed.CompareMoves.Count} rows {ed.CompareRows.Count} ghosts {ed.Ghosts?.Count} {ed.CompareNow} note {ed.CompareNote}");
        ed.TestCommand.Execute(null);
        log.Add($"test: asking {ed.AskingTest} slots {ed.TestSlots.Count} problem {ed.TestProblem}");
        var runner = Path.Combine(root, "recomp", "files", "PS2Recomp", "out", "fast", "ps2xRuntime", "ps2EntryRunner.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(runner)!);
        File.Copy("/work/main/stubs/game-exe/ps2EntryRunner", runner);
        File.SetUnixFileMode(runner, (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("STUB_GAME_SECONDS", "2");
        ed.StartTestCommand.Execute(null);
        Settle(Task.Delay(500));
        log.Add($"test started: {ed.IsTesting} {ed.TestingText} {main.Message} {ed.TestProblem}");
        Settle(Task.Delay(3000));
        log.Add($"test after: {ed.IsTesting} {ed.TestingText} {main.Message} {ed.TestProblem} log {File.ReadAllText(Path.Combine(root, "recomp", "files", "logs", "game-stub.log"))}");
        ed.BackCommand.Execute(null);
        log.Add($"back: page {main.PageIndex} editor {main.Editor != null}");
        page.AskExportCommand.Execute(null);
        page.ExportPath = Path.Combine(root, "my.zip");
        Settle(page.ConfirmCommand.ExecuteAsync(null));
        log.Add($"export: {page.DialogError} {page.ExportedLine} {File.Exists(Path.Combine(root, "my.zip"))}");
        main.Projects.NewProjectCommand.Execute(null);
        main.Projects.NewProjectName = "ONE";
        Settle(main.Projects.ConfirmNewProjectCommand.ExecuteAsync(null));
        page.AskSaveToProjectCommand.Execute(null);
        log.Add($"to project: {page.SaveWhere} projects {page.SaveProjects.Count}");
        Settle(page.ConfirmCommand.ExecuteAsync(null));
        log.Add($"saved to project: {page.DialogError} {page.SavedLine} {main.Message}");
        page.AskRenameCommand.Execute(null); page.DialogName = "MY RENAMED";
        Settle(page.ConfirmCommand.ExecuteAsync(null));
        log.Add($"renamed: {page.Selected?.Name} {page.DialogError}");
        page.AskDuplicateCommand.Execute(null);
        Settle(page.ConfirmCommand.ExecuteAsync(null));
        log.Add($"duplicated: {page.Selected?.Name} rows {page.Rows.Count}");
        page.Search = "renamed";
        log.Add($"search: {page.Rows.Count} {string.Join(",", page.Rows.Select(r => r.Name))}");
        page.AskDeleteCommand.Execute(null);
        Settle(page.ConfirmCommand.ExecuteAsync(null));
        log.Add($"deleted: rows {page.Rows.Count} {main.Message} users [{page.DeleteUsers}]");
        // an intro's camera
        page.Search = "";
        Settle(page.CreateNewCommand.ExecuteAsync(null));
        page.GameKind = "intro";
        page.DialogName = "MY INTRO";
        Settle(page.ConfirmCommand.ExecuteAsync(null));
        Settle(page.OpenEditorCommand.ExecuteAsync(null));
        var intro = main.Editor!;
        Settle(intro.ContextReady);
        intro.TabCameraCommand.Execute(null);
        log.Add($"camera tab: {intro.IsCameraTab} scene {intro.HasSceneCamera} corners {intro.CornerChips.Count} keys {intro.CameraKeyRows.Count} line {intro.CameraLine} warn {intro.CameraWarning}");
        intro.ScrubTo(5);
        intro.ViewIs(new Alrovio.Core.Pose.Vec3d(0, 20, 80), new Alrovio.Core.Pose.Vec3d(0, 15, 0));
        intro.AddCameraKeyCommand.Execute(null);
        log.Add($"key added: keys {intro.CameraKeyRows.Count} {main.Message} dirty {intro.Dirty}");
        intro.CameraThrough = true;
        intro.SwingLeftCommand.Execute(null);
        log.Add($"swing: pending {intro.HasPendingShot} {intro.PendingText}");
        intro.AddPendingShotCommand.Execute(null);
        log.Add($"pending added: keys {intro.CameraKeyRows.Count} {main.Message}");
        intro.SaveCommand.Execute(null);
        log.Add($"intro saved {main.Message}");
        log.Add($"to project: {page.SaveWhere} projects {page.SaveProjects.Count}");
    }
}
