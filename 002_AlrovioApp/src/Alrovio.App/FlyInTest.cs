using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.App;

/// <summary>
/// Proof of the stage fly-ins: read from PAK 0 (one "fly-in" per stage), written as arena.json's own "fly-in" block,
/// read back as the recomp reads it, and kept under the arenas of the library. Run with <c>alrovio --selftest-flyins</c>;
/// writes into the tool's folder, so <c>ALROVIO_HOME</c> must be set, and the recomp must be linked. Without either it
/// returns 2. A fail is printed as <c>FAIL</c> and the run returns 1.
/// </summary>
internal static class FlyInTest
{
    /// Per stage, by venue: frames, camera keys, camera cut frames.
    private static readonly (int Frames, int Keys, int[] Cuts)[] Counted =
    [
        (520, 22, [174, 349]), (400, 6, [150, 240]), (450, 6, [112, 280]), (410, 6, [120, 220]),
        (500, 8, [120, 255, 375]), (420, 6, [150, 250]), (420, 6, [120, 270]), (450, 13, [140, 270]),
        (240, 12, []), (410, 4, [200]), (600, 6, [200, 400]), (599, 10, [89, 209, 314, 419])
    ];

    public static int Run()
    {
        // Only the variable's being set is checked here; ToolHome.Find then picks the folder.
        string? homeSet = Environment.GetEnvironmentVariable("ALROVIO_HOME");
        if (string.IsNullOrEmpty(homeSet))
        {
            Console.WriteLine("--selftest-flyins writes into the tool's folder: set ALROVIO_HOME to a scratch folder first");
            return 2;
        }
        ToolHome home = ToolHome.Find();
        var (link, why) = RecompLink.Check(home.RecompFolder);
        // Both set-up failures return 2, so they are told apart from a failed check, which returns
        // 1.
        if (link is null) { Console.WriteLine($"--selftest-flyins reads the original fly-ins: link the recomp first ({why})"); return 2; }
        int fails = 0;
        // Inside the body, ok is the bool parameter, which hides the local function's own name.
        void ok(bool ok, string what) { Console.WriteLine(ok ? $"ok    {what}" : $"FAIL  {what}"); if (!ok) fails++; }

        Game game = link.OpenGame();
        IReadOnlyList<GameFlyIn> fly = GameFlyIns.Read(game);
        ok(fly.Select(g => g.Venue).SequenceEqual(GameArenas.PlaceOrder),
            "original 12 in Choose Stage's order: " + string.Join(", ", fly.Select(g => g.Name)));

        // In chunk 125 a stage's entry sits at 12 + 4 × venue and holds the offset of its block, counted from the entry;
        // the block is 8 bytes, the key count at 4, then 36 bytes a key.
        byte[] pak = game.Chunk(125);
        // These count stages that passed, and each check is made against all 12.
        int right = 0, round = 0;
        foreach (GameFlyIn g in fly)
        {
            var (frames, keys, cuts) = Counted[g.Venue];
            if (g.Camera.Frames == frames && g.Camera.Keys.Count == keys && g.Camera.CutFrames.SequenceEqual(cuts)) right++;
            else Console.WriteLine($"      {g.Name}: {g.Camera.Counts}, cuts {g.Camera.CutsText}");

            // The entry's int is counted from the entry itself, not from the chunk's start. For
            // venue 10, c = 12 + 4 × 10 = 52, so the block starts at 52 plus the int stored at 52.
            int c = 12 + 4 * g.Venue, start = c + BitConverter.ToInt32(pak, c);
            // The key count at start + 4 sets the block's length. With 6 keys it is 8 + 36 × 6 =
            // 224 bytes, and only those bytes are compared.
            byte[] block = pak.AsSpan(start, 8 + 36 * BitConverter.ToInt32(pak, start + 4)).ToArray();
            // The camera is turned into a JSON string and parsed again, so what is read back is
            // what a file would hold, not the live node. A null result counts as a miss at the
            // next line.
            FlyInPath? again = FlyInPath.FromJson(System.Text.Json.Nodes.JsonNode.Parse(g.Camera.ToJson().ToJsonString())!, out _);
            // The pass is byte-for-byte against the block cut from PAK 0, so any change in key
            // order, padding or float rounding fails it.
            if (again is not null && ((ReadOnlySpan<byte>)again.GameBytes()).SequenceEqual(block)) round++;
            else Console.WriteLine($"      {g.Name}: written and read back, it isn't the original bytes");
        }
        ok(right == 12, $"their frames, keys and cuts as counted from PAK 0 ({right} of 12)");
        ok(round == 12, $"each written as arena.json's \"fly-in\" and read back as the recomp reads it: the original own bytes ({round} of 12)");

        FlyInPath defJam = fly.First(g => g.Venue == 10).Camera;     // DEF JAM is venue 10
        ok(defJam.Counts == "600 frames · 6 keys · 2 cuts" && defJam.CutsText == "2, at 200 and 400",
            "Def Jam's: " + defJam.Counts + ", cuts " + defJam.CutsText);
        // Played at its own keys' frames, the camera is at its keys.
        ok(defJam.Keys.All(k => defJam.Sample(k.Frame) == k), "played at its keys' frames, the camera is at its keys");
        // Between two keys the camera moves in a straight line: frame 300 lies 99/199 of the way from the third key to the fourth.
        CameraKey midway = defJam.Sample(300), a1 = defJam.Keys[2], b1 = defJam.Keys[3];
        // Only X is checked, to within 0.0001.
        bool straight = Math.Abs(midway.LooksAt.X - (a1.LooksAt.X + (b1.LooksAt.X - a1.LooksAt.X) * (99 / 199.0))) < 0.0001;
        ok(straight, $"between keys (frame 300) the original straight line: looking at x {midway.LooksAt.X:0.###}");
        ok(FlyInPath.Empty(300).Counts == "300 frames · 1 key" && FlyInPath.Empty(300).Keys[0].Frame == 0,
            "Empty: one key at frame 0, 300 frames");

        // The library, on a copy of what was read: a new fly-in from DEF JAM's, a key and a cut put in, saved, and read
        // back as the same camera, then used by an arena, renamed (the arena follows), duplicated and deleted (the arena
        // falls back to the stage's own).
        string name = FlyInLibrary.FreeName(home, "SELF TEST FLY-IN");
        FlyInItem made = FlyInLibrary.Create(home, name, defJam, "DEF JAM");
        ok(made.Name == name && made.Camera is not null && made.Camera.Same(defJam) && made.StartedFromText == "DEF JAM's",
            $"made {made.Name} from DEF JAM's: read back the same, started from {made.StartedFromText}");

        // A key at 450 and a cut at 300: keys at 300 and 301 with the path's own shots there.
        FlyInPath withKey = defJam.WithKey(defJam.Sample(450));
        FlyInPath cut = withKey.WithKey(withKey.Sample(300)).WithKey(withKey.Sample(301));
        // Range(0, 601) covers frames 0 to 600 inclusive, the whole of DEF JAM's 600 frames.
        bool same = Enumerable.Range(0, 601).All(t => Close(cut.Sample(t), defJam.Sample(t)));
        // The 6 keys plus the key at 450 and the keys at 300 and 301 make 9. The two keys one
        // frame apart add 300 to the cuts 200 and 400.
        ok(cut.Keys.Count == 9 && cut.CutFrames.SequenceEqual([200, 300, 400]) && same,
            "a key at 450 and a cut at 300 put in: " + cut.Counts + ", the shot the same at every frame");

        FlyInItem saved = FlyInLibrary.Save(home, made, cut, made.StartedFrom, made.Name);
        ok(saved.Camera is not null && saved.Camera.Same(cut), "saved and read back: the same keys");

        // The arena folder is made by hand with only about.json and parts.json, which is all
        // ArenaLibrary needs here to list it.
        string arena = Path.Combine(home.Arenas, "SELF TEST FLY-IN ARENA");
        Directory.CreateDirectory(arena);
        File.WriteAllText(Path.Combine(arena, "about.json"), """{ "format": 1, "name": "SELF TEST FLY-IN ARENA" }""");
        // The arena's "fly-in" holds the fly-in's folder name, not its display name. That is what
        // ArenasUsingFlyIn and Rename match on.
        File.WriteAllText(Path.Combine(arena, "parts.json"), new System.Text.Json.Nodes.JsonObject
            { ["format"] = 1, ["fly-in"] = saved.FolderName }.ToJsonString());
        ok(ArenaLibrary.ArenasUsingFlyIn(ArenaLibrary.List(home), saved.FolderName).SequenceEqual(["SELF TEST FLY-IN ARENA"]),
            "an arena picks it: used by SELF TEST FLY-IN ARENA");

        FlyInItem renamed = FlyInLibrary.Rename(home, saved, $"{name} RENAMED");
        // After Rename, the arena's parts.json must carry the new folder name.
        ok(ArenaLibrary.Read(arena)?.Parts.FlyIn == renamed.FolderName && renamed.Camera.Same(cut),
            $"renamed {renamed.Name}: the arena follows ({ArenaLibrary.Read(arena)?.Parts.FlyIn})");

        FlyInItem copy = FlyInLibrary.Duplicate(home, renamed, FlyInLibrary.FreeName(home, renamed.Name));
        ok(copy.Folder != renamed.Folder && copy.Camera.Same(cut) && copy.StartedFrom == "DEF JAM",
            $"duplicated: {copy.Name}, the same keys, started from {copy.StartedFromText}");

        FlyInLibrary.Delete(home, renamed);
        // Once the fly-in it names is deleted, the arena's fly-in reads back as null.
        ok(ArenaLibrary.Read(arena)?.Parts.FlyIn is null && !Directory.Exists(renamed.Folder),
            "deleted: the arena goes back to the fly-in of the arena it was made from");
        FlyInLibrary.Delete(home, copy);
        // The arena was not made through a library, so its folder is removed directly.
        Directory.Delete(arena, recursive: true);
        // A prefix match on name also catches the RENAMED fly-in.
        ok(!FlyInLibrary.List(home).Any(f => f.Name.StartsWith(name)), "the test's fly-ins and arena deleted");

        Console.WriteLine(fails == 0 ? "all ok" : $"{fails} failed");
        return fails == 0 ? 0 : 1;
    }

    /// <summary>
    /// The fly-in editor driven on a copy of the picked fly-in: trying shots and picking keys, adding, moving and
    /// taking out keys, undo and redo, the view from outside, a cut, typed numbers, the length, starting again from a
    /// stage's fly-in, and saving. The copy is deleted at the end.
    /// </summary>
    public static void RunEditor(MainViewModel main)
    {
        int fails = 0;
        void ok(bool ok, string what) { Console.WriteLine(ok ? $"ok    {what}" : $"FAIL  {what}"); if (!ok) fails++; }

        FlyInItem? original = main.FlyIns.Selected?.Item;
        // The test works on a duplicate so that the picked fly-in is never edited. With nothing
        // picked, it returns without a count.
        if (original?.Camera is not FlyInPath first) { Console.WriteLine("FAIL  no fly-in picked to test on"); return; }
        FlyInItem copy = FlyInLibrary.Duplicate(main.Home, original, FlyInLibrary.FreeName(main.Home, "EDIT TEST FLY-IN"));
        main.OpenFlyIn(copy);
        FlyInEditorViewModel ed = main.FlyInEditor!;
        // A freshly opened copy must not be dirty, or later Undo-to-clean checks would mean
        // nothing.
        ok(ed.Camera.Same(first) && !ed.Dirty, $"opened a copy of {original.Name}: {ed.Heading}");

        // With no key picked, Closer only tries a shot and Discard drops it; once frame 0's key is picked, Closer changes it.
        ed.NudgeCloserCommand.Execute(null);
        // A tried shot leaves the path unchanged. Only the view and the add-key text show it.
        ok(ed.HasPendingShot && ed.Camera.Same(first) && ed.AddKeyText == "+ Use this shot for the key at frame 0",
            $"opened, frame 0's key not picked: Closer tries a shot ({ed.CameraLine})");
        ed.DiscardPendingShotCommand.Execute(null);
        // GoToKey takes a key index, not a frame.
        ed.GoToKey(0);
        ed.NudgeCloserCommand.Execute(null);
        ok(!ed.HasPendingShot && FlyInPath.Away(ed.Camera.Keys[0]) < FlyInPath.Away(first.Keys[0]) && ed.Keys[0].IsCurrent,
            $"its row clicked (picked, the row lit): Closer changes frame 0's key");
        ed.UndoCommand.Execute(null);
        ok(ed.Camera.Same(first), "Undo: as it was");

        // + Key at frame 450 puts a key there, the shot the same; Undo takes it out, Redo puts it back.
        ed.SeekTo(450);
        ed.AddKeyCommand.Execute(null);
        ok(ed.Camera.KeyAt(450) >= 0 && ed.Dirty && Enumerable.Range(0, first.Frames + 1).All(t => Close(ed.Camera.Sample(t), first.Sample(t))),
            $"+ Key at frame 450: {ed.Heading}, the shot the same at every frame");
        ok(!ed.AddKeyCommand.CanExecute(null), "+ Key is off where there is a key");
        ed.UndoCommand.Execute(null);
        // Undoing back to the opened state must clear Dirty as well as restore the keys.
        ok(ed.Camera.Same(first) && !ed.Dirty, "Undo: the key is gone, nothing to save");
        ed.RedoCommand.Execute(null);
        ok(ed.Camera.KeyAt(450) >= 0, "Redo: the key is back");

        // The key at 450 picked: Closer moves it closer, keeping what it looks at; Undo takes it back.
        ed.GoToKey(ed.Camera.KeyAt(450));
        // This is the path with the key at 450, after Redo. Each Undo from here on is checked
        // against it.
        FlyInPath half = ed.Camera;
        CameraKey was = half.Keys[half.KeyAt(450)];
        ok(ed.ShowCameraPad && ed.CameraLine.StartsWith("The key at frame 450 is picked", StringComparison.Ordinal)
            && ed.AddKeyText == "+ Key at frame 450" && !ed.AddKeyCommand.CanExecute(null),
            $"through the camera on a picked key: {ed.CameraLine}");
        ed.NudgeCloserCommand.Execute(null);
        CameraKey after = ed.Camera.Keys[ed.Camera.KeyAt(450)];
        // Closer must shorten the distance by more than 7%, with LooksAt exactly unchanged and no
        // key added.
        ok(FlyInPath.Away(after) < FlyInPath.Away(was) * 0.93 && after.LooksAt == was.LooksAt && ed.Camera.Keys.Count == half.Keys.Count,
            $"Closer: the key at 450 {FlyInPath.Away(was):0} to {FlyInPath.Away(after):0} away, what it looks at kept");
        ed.UndoCommand.Execute(null);
        ok(ed.Camera.Same(half), "Undo: the nudge taken back");

        // A drag (CameraBegin to CameraEnd) swings the key round what it looks at; the roll dial's run is one undo step.
        ed.CameraBegin();
        // Five orbit steps between one CameraBegin and CameraEnd must make a single undo step.
        for (int i = 0; i < 5; i++) ed.CameraOrbit(4, 0);
        ed.CameraEnd();
        CameraKey swung = ed.Camera.Keys[ed.Camera.KeyAt(450)];
        ok(swung.Eye != was.Eye && Math.Abs(FlyInPath.Away(swung) - FlyInPath.Away(was)) < 0.01 * FlyInPath.Away(was),
            "a drag swings the key round what it looks at (the same distance)");
        ed.UndoCommand.Execute(null);
        ok(ed.Camera.Same(half), "one Undo takes the whole drag back");
        // Two settings of the dial in a row make one run, so one Undo takes both back.
        ed.CameraRoll = 10;
        ed.CameraRoll = 15;
        ok(ed.Camera.Keys[ed.Camera.KeyAt(450)].Roll == 15f, "the roll dial turned: the key rolls 15°");
        ed.UndoCommand.Execute(null);
        // The dial shows the key's roll rounded to a whole degree.
        ok(ed.Camera.Same(half) && ed.CameraRoll == Math.Round((double)was.Roll), "one Undo takes the dial's run back, the dial shows the key's roll");

        // Between keys a nudge only tries a shot: moving the playhead drops it, Add this shot makes it a key, Undo takes it back.
        ed.SeekTo(470);
        // This is the shot from the path before any nudge. Discarding must bring this same shot
        // back.
        CameraShot? fromPath = ed.Fly.View.Shot;
        ed.SwingRightCommand.Execute(null);
        ok(ed.HasPendingShot && ed.Camera.Same(half) && ed.Fly.View.Shot != fromPath
            && ed.AddKeyText == "+ Add this shot as a key at frame 470" && ed.AddKeyCommand.CanExecute(null),
            $"between keys a nudge tries a shot: shown, the path the same ({ed.CameraLine})");
        ed.DiscardPendingShotCommand.Execute(null);
        ok(!ed.HasPendingShot && ed.Fly.View.Shot == fromPath, "Put it back: the path's shot again");
        ed.SwingRightCommand.Execute(null);
        CameraShot? tried = ed.Fly.View.Shot;
        // Moving the playhead drops a tried shot without touching the path. The shot is then tried
        // again at 470 to be added.
        ed.SeekTo(471);
        ok(!ed.HasPendingShot && ed.Camera.Same(half), "the playhead moved: the tried shot dropped");
        ed.SeekTo(470);
        ed.SwingRightCommand.Execute(null);
        ed.AddPendingShotCommand.Execute(null);
        // This falls back to default when no key is at 470, so the check fails instead of indexing
        // with -1.
        CameraKey added = ed.Camera.KeyAt(470) < 0 ? default : ed.Camera.Keys[ed.Camera.KeyAt(470)];
        // Only X and Z of the eye are compared with the tried shot.
        ok(ed.Camera.KeyAt(470) >= 0 && !ed.HasPendingShot && tried is { } t
            && Math.Abs(added.Eye.X - t.Eye.X) < 0.001 && Math.Abs(added.Eye.Z - t.Eye.Z) < 0.001,
            "Add this shot as a key: a key at 470 with the shot tried");
        ed.UndoCommand.Execute(null);
        ok(ed.Camera.Same(half), "Undo: the added shot gone");

        // From outside: the path's cameras shown, none filled where there is no key.
        ed.SeeOutsideCommand.Execute(null);
        ok(ed.ShowUseView && !ed.ShowCameraPad && ed.CameraMarks?.Count == ed.Camera.Keys.Count
            && !ed.CameraMarks.Any(m => m.Current) && ed.AddKeyText == "+ Key at frame 470, from the view",
            $"from outside: the path's {ed.CameraMarks?.Count} cameras, none filled (no key at 470)");

        // A camera on the path clicked takes the playhead to that key's frame.
        ed.CameraGoTo(0);
        ok(ed.Frame == ed.Camera.Keys[0].Frame, "a camera on the path clicked: the playhead at its key");

        // Use this view at frame 470: a key there from the outside view; Undo, then back through the camera.
        ed.SeekTo(470);
        // The view is given in doubles, and the key stores floats. These whole numbers survive the
        // conversion exactly, so == can be used.
        ed.ViewIs(new Vec3d(100, 200, 300), new Vec3d(0, 10, 0));
        ed.UseThisViewCommand.Execute(null);
        CameraKey newKey = ed.Camera.KeyAt(470) < 0 ? default : ed.Camera.Keys[ed.Camera.KeyAt(470)];
        ok(newKey.Eye == new Vec3(100, 200, 300) && newKey.LooksAt == new Vec3(0, 10, 0),
            $"{ed.UseViewText}: the key there from the view");
        ed.UndoCommand.Execute(null);
        ed.SeeThroughCommand.Execute(null);
        ok(ed.Camera.Same(half) && ed.CameraMarks is null && ed.ShowCameraPad,
            "Undo, back through the camera: the path as it was");

        ed.SeekTo(300);
        ed.MakeCutCommand.Execute(null);                      // a cut between frames 300 and 301
        // After the cut, the new shot's key is the one at frame 301.
        FlyInKeyRow? madeKey = ed.Keys.FirstOrDefault(r => ed.Camera.Keys[r.Index].Frame == 301);
        ok(ed.Camera.CutFrames.Contains(300) && madeKey is not null && ed.Frame == 301 && ed.CameraLine.Contains("frame 301 is picked"),
            $"Make a cut here at 300: {ed.Heading}, the playhead on the new shot's key (301), moving the camera sets it");

        // The new key's numbers typed in, keeping what it looks at; then a frame another key has, and the length.
        FlyInPath path = ed.Camera;
        FlyInKeyRow typed = madeKey!;
        // The row's fields take text, which is parsed into the key. LooksAt is kept exactly, not
        // recomputed.
        typed.Eye = "10, 20, 30";
        typed.Zoom = "33";
        CameraKey typedKey = ed.Camera.Keys[typed.Index];
        ok(typedKey.Eye == new Vec3(10, 20, 30) && typedKey.FieldOfView == 33f
            && typedKey.LooksAt == path.Keys[typed.Index].LooksAt,
            $"the new shot's numbers typed: {FlyInPath.About(typedKey)}, what it looks at kept exactly");
        ed.UndoCommand.Execute(null);
        ok(ed.Camera.Same(path), "one Undo takes the whole run of typing back");
        // The row is looked up again after the Undo rather than reusing typed.
        FlyInKeyRow other = ed.Keys.First(r => ed.Camera.Keys[r.Index].Frame == 301);
        // A frame already taken is refused with a Problem, and the path stays as it was.
        other.Frame = "300";
        ok(other.Problem == "Another key is at frame 300." && ed.Camera.Same(path), $"a frame another key has: refused ({other.Problem})");
        // This sets the row back so it is not left holding the refused frame.
        other.Frame = "301";

        int keysBefore = ed.Camera.Keys.Count;
        ed.CommitLength("500");
        // A refused length leaves Frames unchanged and reports through main.Message.
        ok(ed.Camera.Frames == first.Frames && main.Message.Contains("can't end before"),
            $"shorter than the last key: refused ({main.Message})");
        ed.CommitLength("700");
        ok(ed.Camera.Frames == 700 && ed.FrameTotal == "/ 700", "made longer: 700 frames, the camera holds its last key to the end");

        // The key at 450 taken out.
        ed.RemoveKey(ed.Camera.KeyAt(450));
        ok(ed.Camera.Keys.Count == keysBefore - 1 && ed.Camera.KeyAt(450) < 0, "a key taken out (✕)");

        // Started again from a stage's fly-in (the start-from picker); Undo puts the edited one back.
        FlyInPath edited = ed.Camera;
        // If the stages' fly-ins are not loaded, junkyard is null and the check below fails.
        GameFlyIn? junkyard = main.GameFlyInsNow?.FirstOrDefault(g => g.Venue == 1);   // THE JUNKYARD
        // The choice's Value is the venue number.
        ed.StartFromPicker.Choose(new PickChoice { Name = "THE JUNKYARD", Value = 1 });
        ok(junkyard is not null && ed.Camera.Same(junkyard.Camera) && ed.Frame == 0,
            $"started again from THE JUNKYARD's: {ed.Heading}");
        ed.UndoCommand.Execute(null);
        ok(ed.Camera.Same(edited), "Undo puts the edited one back");

        // Save writes the fly-in's path and keeps the place it was made from; reloaded, it is this camera, the same keys.
        ed.SaveCommand.Execute(null);
        // This reads from disk, so it checks what Save wrote, not the editor's copy.
        FlyInItem? reread = FlyInLibrary.Read(ed.Item.Folder);
        ok(reread?.Camera is not null && reread.Camera.Same(ed.Camera) && !ed.Dirty && reread.StartedFrom == original.StartedFrom,
            $"saved and read back: {reread?.Camera?.Counts}, started from {reread?.StartedFromText}");

        ed.BackCommand.Execute(null);
        // The copy is deleted only after Back closes the editor.
        FlyInLibrary.Delete(main.Home, reread!);
        ok(main.PageIndex == MainViewModel.FlyInsPage && main.FlyInEditor is null && !Directory.Exists(reread!.Folder),
            "back to Fly-ins, the copy deleted");
        Console.WriteLine(fails == 0 ? "editor: all ok" : $"editor: {fails} failed");
    }

    /// <summary>
    /// Two keys the same to within a thousandth: eye, what it looks at, roll and field of view.
    /// </summary>
    private static bool Close(CameraKey a, CameraKey b)
    {
        // The tolerance is relative above 1 and absolute below it. At x = 500 a gap of 0.5 passes;
        // at x = 0.2 it is 0.001.
        bool N(float x, float y) => Math.Abs(x - y) <= 0.001 * Math.Max(1, Math.Abs(x));
        return N(a.Eye.X, b.Eye.X) && N(a.Eye.Y, b.Eye.Y) && N(a.Eye.Z, b.Eye.Z)
            && N(a.LooksAt.X, b.LooksAt.X) && N(a.LooksAt.Y, b.LooksAt.Y) && N(a.LooksAt.Z, b.LooksAt.Z)
            && N(a.Roll, b.Roll) && N(a.FieldOfView, b.FieldOfView);
    }
}
