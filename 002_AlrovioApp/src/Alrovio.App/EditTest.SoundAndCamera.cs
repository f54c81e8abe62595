using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core.Pose;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

namespace Alrovio.App;

/// <summary>Headless checks of the editor: sound playback and the scene camera's keys.</summary>
public static partial class EditTest
{
    // Find a work-list entry whose name matches, or say why not.
    static WorkItem? Named(ToolHome home, string name)
    {
        var matches = WorkLibrary.List(home)
            .Where(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Exactly one match is required, and names are compared ignoring case. With two or more
        // matches none is picked, so the test can't open the wrong folder.
        if (matches.Count == 1) return matches[0];
        Console.WriteLine(matches.Count == 0
            ? $"no saved animation called {name} in {home.Work}"
            : $"{matches.Count} saved animations are called {name} ({string.Join(", ", matches.Select(i => i.FolderName))}): use a fresh scratch folder or another name");
        return null;
    }

    public static int SoundPlay(string name)
    {
        // After SetupWithoutStarting no loop is running, so posted UI work happens only inside
        // RunJobs. Pump keeps draining it for the given wall-clock span.
        void Pump(double seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(5);
            }
        }
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true })
            .WithInterFont().SetupWithoutStarting();
        // Open the animation the way the app does.
        var vm = new MainViewModel(ToolHome.Find());
        var item = Named(vm.Home, name);
        if (item == null) return 1;
        var opening = vm.OpenEditorAsync(item);
        while (!opening.IsCompleted) Pump(0.02);
        var ed = vm.Editor!;
        while (!ed.ContextReady.IsCompleted) Pump(0.02);
        Pump(3); // give the sound time to load
        Console.WriteLine($"sound on {ed.SoundOn}, volume {ed.SoundVolume:0.00} ({ed.VolumeText})");
        foreach (var before in new[] { false, true })
        {
            ed.WithContext = before;
            ed.TogglePlayCommand.Execute(null);
            // Tick is non-public, so it is fetched by reflection and driven by hand. Each pass
            // sleeps 16 ms first, so real time has passed when Tick runs, as it would under the
            // timer.
            var tick = typeof(EditorViewModel).GetMethod("Tick",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            // The loop stops when playback ends by itself, or after 240 ticks, which is roughly 4
            // seconds.
            for (int i = 0; i < 240 && ed.Playing; i++) // wall clock, as the timer does
            {
                Thread.Sleep(16);
                tick.Invoke(ed, null);
                Dispatcher.UIThread.RunJobs();
            }
            Pump(0.5);
            ed.TogglePlayCommand.Execute(null);
            SoundPlayer.FlushDump();
            Console.WriteLine($"{(before ? "with before and after" : "just the move")}: picture {ed.Picture:0.0}, {ed.FrameText}; sounds read {ed.SoundsLoaded}; {vm.Player.Report()}");
        }
        return 0;
    }

    // Numbers typed into the camera tab's key rows: a key's own numbers pasted back are taken, a frame written
    // with .0 too, and a key typed back to the playhead's frame drops the shot tried there.
    public static int RunCameraPaste(string name)
    {
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true })
            .WithInterFont().SetupWithoutStarting();
        var vm = new MainViewModel(ToolHome.Find());
        var item = Named(vm.Home, name);
        if (item == null) return 1;
        var opening = vm.OpenEditorAsync(item);
        while (!opening.IsCompleted) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
        EditorViewModel? ed = vm.Editor;
        if (ed == null || !ed.HasSceneCamera) { Console.WriteLine("not an intro or a victory: " + vm.Message); return 1; }
        int fails = 0;
        ed.Tab = "camera";
        // Corner 0 is chosen so that the rows shown belong to the same keys the checks read.
        ed.IntroCorner = 0;
        ed.CameraGoTo(0); // the first key
        // The first key's numbers are kept as the text the rows show, so they can be pasted back
        // unchanged.
        string first = F().Frame, eye = F().Eye, looksAt = F().LooksAt;
        Console.WriteLine($"{item.Name}: the first key (frame {first}) eye {eye}, looks at {looksAt}");
        // A drag on its key must leave the diamond on a whole frame.
        ed.CameraBegin();
        ed.CameraOrbit(30, 10);
        ed.CameraEnd();
        // The frames are checked as text, so a drag that leaves a fractional frame shows up as a
        // dot.
        Check(keys().All(r => !r.Frame.Contains('.')),
            "after a drag the keys' frames stay whole numbers (" + string.Join(", ", keys().Select(r => r.Frame)) + ")");
        // Write the key's eye and target back as they were read.
        F().Eye = eye; F().LooksAt = looksAt;
        Check(!F().HasProblem && Placed(eye, looksAt), "dragged on the key, its numbers pasted back: taken, the camera as it was");
        // Written with a .0 after it.
        F().Frame = first + ".0";
        Check(!F().HasProblem, $"a frame written \"{first}.0\" is taken");
        // The key moved to another frame: a drag at frame 0 now tries a shot.
        F().Frame = "20";
        ed.CameraBegin();
        ed.CameraOrbit(30, 10);
        ed.CameraEnd();
        Check(ed.HasPendingShot, "the key moved to frame 20: a drag at frame 0 tries a shot");
        // Put back to the very frame the shot was tried on, the key is the one the playhead is on: the shot goes, and the key shows.
        var key20 = keys().First(r => r.Frame == "20");
        key20.Frame = first; key20.Eye = eye; key20.LooksAt = looksAt;
        Check(!ed.HasPendingShot && !key20.HasProblem && Placed(eye, looksAt), "the key typed back to the playhead's frame: the shot tried there dropped, the key shown");
        Console.WriteLine(fails == 0 ? "camera numbers: all OK" : $"camera numbers: {fails} failed");
        return fails == 0 ? 0 : 1;

        // F reads row 0 anew on every call.
        CameraKeyRow F() => ed.CameraKeyRows[0];
        IEnumerable<CameraKeyRow> keys() => ed.CameraKeyRows;
        // Placed accepts any row with these numbers, not just row 0.
        bool Placed(string e, string t) => ed.CameraKeyRows.FirstOrDefault(r => r.Eye == e && r.LooksAt == t) is { } row && !row.HasProblem;
        bool Check(bool ok, string what) { if (!ok) fails++; Console.WriteLine((ok ? "OK: " : "NO: ") + what); return ok; }
    }

    public static int RunCamera(string name)
    {
        int fails = 0;
        bool intro = false;
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true })
            .WithInterFont().SetupWithoutStarting();
        var vm = new MainViewModel(ToolHome.Find());
        var item = Named(vm.Home, name);
        if (item == null) return 1;
        var opening = vm.OpenEditorAsync(item);
        while (!opening.IsCompleted) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
        EditorViewModel? ed = vm.Editor;
        if (ed == null || !ed.HasSceneCamera) { Console.WriteLine("not an intro or a victory: " + vm.Message); return 1; }
        fails = 0;
        // The settings JSON is captured before any edit and compared again after every undo at the
        // end.
        string before = Doc().ToJsonString();
        intro = ed.Doc.Parts[0].Type == "intro";
        ed.Tab = "camera";
        ed.IntroCorner = 0;
        Console.WriteLine($"{item.Name}: {CameraKeys(0).Count} keys{(intro ? " on the far right corner" : "")}, frames {string.Join(", ", CameraKeys(0).Select(k => k.Frame))}");
        var all = CameraKeys(0);
        // The camera is sampled halfway between the first and last key frames. If the frames all
        // read as 0, or the camera stands still, the sample equals one end and the check fails.
        double mid = (all[0].Frame + all[^1].Frame) / 2;
        var sample = EditorViewModel.PathKey.Sample(all, mid);
        Check(all[^1].Frame > 0 && (sample.Eye - all[0].Eye).Length > 1e-6 && (sample.Eye - all[^1].Eye).Length > 1e-6,
            $"the frames read as numbers ({all[^1].Frame}), the camera moves between its keys");
        ed.SeekPicture(all[0].Frame);
        // On the first key but not picked, a drag only tries a shot; once its diamond is clicked, a drag changes the key.
        ed.CameraBegin(); ed.CameraOrbit(20, 0); ed.CameraEnd();
        // A drag on a key that is not picked only tries a shot. No undo step is made and the key
        // count stays the same.
        Check(ed.HasPendingShot && !ed.CanUndo && CameraKeys(0).Count == all.Count &&
              ed.PendingText.StartsWith("Use this shot for the key", StringComparison.Ordinal),
            "on the first key, not picked: a drag tries a shot (" + ed.CameraLine + ")");
        // The tried shot is discarded before the key is picked, so the next drag starts with
        // nothing pending.
        ed.DiscardPendingShotCommand.Execute(null);
        ed.CameraGoTo(0);
        Check(ed.CameraLine.Contains("is picked"), $"its diamond clicked: {ed.CameraLine}");
        ed.CameraBegin(); ed.CameraOrbit(20, 0); ed.CameraEnd();
        Check(!ed.HasPendingShot && ed.CanUndo && (CameraKeys(0)[0].Eye - all[0].Eye).Length > 0.1,
            "picked: the drag changes the first key, one undo step");
        // The undo restores the first key, so later checks can still compare against `all`.
        ed.UndoCommand.Execute(null);
        // A drag where there is no key tries a shot: it changes the camera as it is on screen until you add or discard it.
        ed.SeekPicture(60);
        var before60 = EditorViewModel.PathKey.Sample(all, 60);
        ed.CameraBegin(); ed.CameraOrbit(30, 0); ed.CameraEnd();
        Check(CameraKeys(0).Count == all.Count && ed.HasPendingShot && !ed.CanUndo,
            "a drag at frame 60 (no key there): a shot tried, no key made, nothing to undo");
        ed.AddPendingShotCommand.Execute(null);
        var added = KeyAt(60, 0);
        // An orbit keeps the distance and the point looked at, and only moves the eye.
        Check(CameraKeys(0).Count == all.Count + 1 && !ed.HasPendingShot &&
              Math.Abs(Dist(added) - (before60.Eye - before60.Aim).Length) < 0.01 &&
              (added.At - before60.Aim).Length < 0.01 && (added.Eye - before60.Eye).Length > 1,
            $"Add this shot as a key: a key at 60, swung 30° (the same distance {Dist(added):0.00}, the same point looked at, the eye moved {(added.Eye - before60.Eye).Length:0.00})");
        ed.UndoCommand.Execute(null);
        Check(CameraKeys(0).Count == all.Count, "undo: the key gone again, one step");
        // A tried shot is dropped when anything else happens or when you discard it, and the path is left as it was.
        ed.CameraBegin(); ed.CameraOrbit(10, 0); ed.CameraEnd();
        ed.DiscardPendingShotCommand.Execute(null);
        Check(!ed.HasPendingShot && CameraKeys(0).Count == all.Count, "a shot tried and put back: the path as it was");
        ed.CameraBegin(); ed.CameraPan(0.1, 0); ed.CameraEnd();
        ed.SeekPicture(61); // moving the playhead is doing something else
        Check(!ed.HasPendingShot && CameraKeys(0).Count == all.Count, "a shot tried, then the playhead moved: dropped");
        ed.SeekPicture(60);
        ed.CameraBegin(); ed.CameraPan(0.1, 0); ed.CameraEnd();
        // The shot is added at 60 again because the earlier key there was undone. Every check
        // below reads the key at 60.
        ed.AddPendingShotCommand.Execute(null); // where you tried it
        var panned = KeyAt(60, 0);
        Check((panned.Eye - before60.Eye - (panned.At - before60.Aim)).Length < 0.01 && (panned.Eye - before60.Eye).Length > 0.1,
            $"a right-drag slid it: the eye and what it looks at moved together ({(panned.Eye - before60.Eye).Length:0.00})");
        double distance = Dist(KeyAt(60, 0));
        ed.NudgeCloserCommand.Execute(null);
        // Closer scales the eye-to-target distance by 0.92, so 10.00 becomes 9.20. Zoom in lowers
        // the field of view by 2°.
        Check(Math.Abs(Dist(KeyAt(60, 0)) - distance * 0.92) < 0.01, $"Closer: {distance:0.00} → {Dist(KeyAt(60, 0)):0.00}");
        double fovBefore = KeyAt(60, 0).Fov;
        ed.ZoomInCommand.Execute(null);
        Check(Math.Abs(KeyAt(60, 0).Fov - (fovBefore - 2)) < 0.01, $"Zoom in: {fovBefore:0.0}° → {KeyAt(60, 0).Fov:0.0}°");
        // Roll: a step to the right, then the dial set straight to 30°.
        ed.RollRightCommand.Execute(null);
        ed.CameraRoll = 30; // and the dial reads straight off the key, like the others
        // Only the final 30° is checked, because setting the dial replaces whatever the +5° step
        // left.
        Check(Math.Abs(KeyAt(60, 0).Roll - 30) < 0.01, $"the roll: +5°, then the dial to 30° ({KeyAt(60, 0).Roll:0})");
        // Use this view: the key at 60 takes the view as it is.
        ed.ViewIs(new Vec3d(0, 40, 80), new Vec3d(0, 20, 0));
        ed.UseThisViewCommand.Execute(null);
        Check((KeyAt(60, 0).Eye - new Vec3d(0, 40, 80)).Length < 0.01 && (KeyAt(60, 0).At - new Vec3d(0, 20, 0)).Length < 0.01 &&
              Math.Abs(KeyAt(60, 0).Fov - 40) < 0.01, "Use this view: the key at 60 looks from the view's eye at its point");
        // A cut at the playhead, then a key moved in time.
        ed.SeekPicture(120);
        ed.MakeCutCommand.Execute(null);
        // Frames are matched within half a frame, since PathKey frames are doubles.
        Check(CameraKeys(0).Any(k => Math.Abs(k.Frame - 119) < 0.5) && CameraKeys(0).Any(k => Math.Abs(k.Frame - 120) < 0.5), "a cut at 120: keys at 119 and 120");
        int at60 = CameraKeys(0).FindIndex(k => Math.Abs(k.Frame - 60) < 0.5);
        // The move is bracketed by BeginDrag and EndDrag, as a timeline drag is.
        ed.BeginDrag();
        ed.MoveCameraKey(at60, 100);
        ed.EndDrag();
        Check(CameraKeys(0).Any(k => Math.Abs(k.Frame - 100) < 0.5) && !CameraKeys(0).Any(k => Math.Abs(k.Frame - 60) < 0.5), "the key at 60 dragged to 100 on the timeline");
        // An intro: copy the keys to the other three corners.
        if (intro)
        {
            ed.OpenCopyCornersCommand.Execute(null);
            foreach (var c in ed.CopyCorners) c.On = true;
            ed.CopyToCornersCommand.Execute(null);
            var mine = CameraKeys(0);
            // Corners 1 to 3 are checked against corner 0 on frames, eye-to-target distances
            // (within 0.01) and target heights. Positions are not compared, because the copies are
            // turned.
            bool copied = Enumerable.Range(1, 3).All(c =>
            {
                double[] anchors = CameraKeys(c).Select(k => k.Frame).ToArray();
                return anchors.SequenceEqual(mine.Select(k => k.Frame)) &&
                    mine.Zip(CameraKeys(c), (a, b) => Math.Abs(Dist(a) - Dist(b))).All(d => d < 0.01) &&
                    mine.Select(k => k.At.Y).SequenceEqual(CameraKeys(c).Select(k => k.At.Y));
            });
            Check(copied, "copied to the other corners: the same keys, distances and heights, turned");
        }
        // Frames added on the pose tab move every camera key after the playhead.
        ed.Tab = "pose";
        var framesBefore = CameraKeys(0).Select(k => k.Frame).ToList();
        ed.SeekFrame(30);
        ed.AddFramesText = "10";
        ed.AddFramesCommand.Execute(null);
        // Only keys after frame 30 shift, by 10. With keys at 0, 30 and 60, the result is 0, 30
        // and 70.
        Check(CameraKeys(0).Select(k => k.Frame).SequenceEqual(framesBefore.Select(f => f > 30 ? f + 10 : f)),
            "10 frames added after 30: the camera keys " + string.Join(",", framesBefore) + " → " + string.Join(",", CameraKeys(0).Select(k => k.Frame)));
        while (ed.CanUndo) ed.UndoCommand.Execute(null);
        // This reads the same settings node as Doc(), so it matches the capture taken before any
        // edit.
        Check(ed.Doc.Parts[0].Roles[0].Settings.ToJsonString() == before, "everything undone: the camera as it was");
        Console.WriteLine(fails == 0 ? "all passed" : $"{fails} failed");
        return fails == 0 ? 0 : 1;

        JsonNode Doc() => ed.Doc.Parts[0].Roles[0].Settings;
        List<EditorViewModel.PathKey> CameraKeys(int corner) => ed.PathKeys(corner);
        EditorViewModel.PathKey KeyAt(double frame, int corner) => CameraKeys(corner).First(k => Math.Abs(k.Frame - frame) < 0.5);
        static double Dist(EditorViewModel.PathKey k) => (k.Eye - k.At).Length;
        bool Check(bool ok, string what) { if (!ok) fails++; Console.WriteLine((ok ? "OK: " : "NO: ") + what); return ok; }
    }
}
