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
        var num = ed.Sections.SelectMany(x => x.Rows).OfType<NumberRow>().First();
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
        log.Add($"pose: {main.Message} hint {ed.PoseHint} angles {ed.PoseAngles.Count}");
        ed.TabFaceCommand.Execute(null);
        Settle(Task.Delay(300));
        log.Add($"face: {ed.FacePictures.Count} {ed.FaceTitle} note {ed.PicturesNote}");
        if (ed.FacePictures.Count > 2) ed.FacePictures[2].Pick.Execute(null);
        log.Add($"face key: {ed.FaceTitle} {main.Message}");
        ed.SaveCommand.Execute(null);
        log.Add($"save: {main.Message} dirty {ed.Dirty}");
        ed.RunChecksNow();
        log.Add("checks " + ed.ChecksText);
        ed.TestCommand.Execute(null);
        log.Add($"test: asking {ed.AskingTest} slots {ed.TestSlots.Count} problem {ed.TestProblem}");
        ed.BackCommand.Execute(null);
        log.Add($"back: page {main.PageIndex} editor {main.Editor != null}");
        page.AskExportCommand.Execute(null);
        page.ExportPath = Path.Combine(root, "my.zip");
        Settle(page.ConfirmCommand.ExecuteAsync(null));
        log.Add($"export: {page.DialogError} {page.ExportedLine} {File.Exists(Path.Combine(root, "my.zip"))}");
        page.AskSaveToProjectCommand.Execute(null);
        log.Add($"to project: {page.SaveWhere} projects {page.SaveProjects.Count}");
    }
}
