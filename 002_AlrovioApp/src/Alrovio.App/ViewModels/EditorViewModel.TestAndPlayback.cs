/*
 * Tests the edited tool by launching the linked game and drives the editor's playback. Test fills
 * a dialog with slots, attires and a stage. StartTest or StartTestMenus then start one game
 * process, which a one-second timer watches for match status. ShowSampleAsync turns a text key
 * into a ready-made editor state. Playback keeps a single position, Picture, which advances 60 per
 * second and is turned into each wrestler's frame through its speed. ShowContext switches every
 * frame display, step and seek between that frame mode and the picture chain of the surrounding
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;
using Alrovio.Core;
using Alrovio.Core.Pose;

namespace Alrovio.App.ViewModels;

public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    // ---- testing a tool in the game -------------------------------------------------------

    // The note for a computer throw that can't repeat yet; "" (empty) when the test fits.
    public string TestRepeatNote
    {
        get
        {
            // The note appears only when the computer throws, a slot is chosen, and that slot
            // cannot repeat.
            if (!TestCpu) return "";
            var slot = TestSlot;
            return slot == null || GameTest.CanRepeat(slot.Slot) ? "" :
                "The computer throwing a " + Kind + " on repeat isn't made yet (it needs the opponent down or a place first): in the match the computer plays as usual. Pick Me to throw it yourself.";
        }
    }
    public bool HasTestRepeatNote => TestRepeatNote.Length > 0;

    /// <summary>
    /// These four commands only flip the two flags that StartTest later reads: who throws, and
    /// whether the opponent fights back.
    /// </summary>
    [RelayCommand] private void TestByCpu() => TestCpu = true;
    [RelayCommand] private void TestByMe() => TestCpu = false;
    [RelayCommand] private void TestDummy() => TestOpponentDummy = true;
    [RelayCommand] private void TestFightsBack() => TestOpponentDummy = false;

    [RelayCommand(CanExecute = nameof(CanTest))]
    private void Test()
    {
        TestSlots.Clear();
        // Slots come from the first part's move only, and the list is rebuilt each time the dialog
        // opens.
        foreach (var s in GameTest.SlotsFor(Doc.Parts[0].Move)) TestSlots.Add(s);
        // Keeps the slot tested last if the new list still offers it, matched by its Slot value;
        // otherwise the first slot is picked, or null when the list is empty.
        TestSlot = TestSlots.FirstOrDefault(s => s.Slot == _testedSlot?.Slot) ?? TestSlots.FirstOrDefault();
        TestProblem = TestSlots.Count == 0
            ? "A " + Kind + " has no moveset slot of its own: it is tested through the move it belongs to."
            : "";
        // Set after the slot message, so a missing link replaces it as the problem shown.
        if (_main.Link == null) TestProblem = "Link the recomp first (Linked games).";
        // The ??= assignments keep whatever was picked in an earlier dialog. By default the
        // attacker takes the first attire and the receiver the second, so the two differ when
        // there are at least two attires.
        TestAttacker ??= AttackerAttire ?? Attires.FirstOrDefault();
        TestReceiver ??= ReceiverAttire ?? Attires.Skip(1).FirstOrDefault();
        TestStage ??= GameTest.Stages[0];
        AskingTest = true;
    }

    [RelayCommand]
    private void CancelTest() => AskingTest = false;

    [RelayCommand]
    private void StartTest()
    {
        var slot = TestSlot;
        // Without a slot nothing starts and the dialog stays open.
        if (slot == null) return;
        // With no attire picked, rows 0 and 9 are used for the attacker and the receiver.
        int atk = TestAttacker?.Row ?? 0;
        int rcv = TestReceiver?.Row ?? 9;
        // The first entry of TestEnds is passed as true, and every other entry as false.
        StartGame(slot, new TestMatchSetup(TestCpu, slot, atk, rcv, !TestOpponentDummy, (TestStage ?? GameTest.Stages[0]).Stage,
            TestEnd == TestEnds[0], TestSkipMovies));
    }

    [RelayCommand]
    private void StartTestMenus()
    {
        // A null match tells StartGame to open the game on its menus ("Tool test") instead of
        // going straight into a match.
        if (TestSlot is { } slot) StartGame(slot, null);
    }

    [RelayCommand]
    private async Task RestartTest()
    {
        // Closes the running game first, then waits 700 ms before starting again with the same
        // dialog choices.
        if (TestGame != null) await CloseGame();
        await Task.Delay(700);
        StartTest();
    }

    private void StartGame(TestSlot slot, TestMatchSetup? match)
    {
        var link = _main.Link;
        if (link == null) return;
        // Only one test game at a time: a previous process that is still running blocks the start.
        if (TestGame is { HasExited: false })
        { TestProblem = "The game from the last test is still open. Close it first (Close the game), then start again."; return; }
        var (game, error) = GameTest.Start(link, Doc, Item.Name, slot, match);
        // The match and the status counters are reset before the error check, so a failed start
        // also clears the status of the old test.
        _testedMatch = match;
        _matchStatus = null; _statusWaited = 0;
        if (error != null) { TestProblem = error; return; }
        AskingTest = false;
        _testedSlot = slot;
        // _testedSlot is remembered only on success, and Test uses it to preselect that slot next
        // time.
        TestGame = game;
        // watch the match: where the game is, and who beats who
        _statusTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            if (TestGame == null || _testedMatch == null || _main.Link is not { } l) return;
            _statusWaited++;
            _matchStatus = GameTest.ReadStatus(l);
            OnPropertyChanged(nameof(TestingText));
        });
        _statusTimer.Start();
        OnPropertyChanged(nameof(TestingText));
        if (game != null)
        {
            // The process raises Exited only with this set. The handler may run off the UI thread,
            // so clearing TestGame is posted to the UI thread.
            game.EnableRaisingEvents = true;
            // The ReferenceEquals check stops a late exit of an older game from clearing a newer
            // one.
            game.Exited += (_, _) => Dispatcher.UIThread.Post(() => { if (ReferenceEquals(TestGame, game)) TestGame = null; });
        }
        _main.Message = match != null
            ? $"The game is starting straight into a match with {Item.Name} in every wrestler's {slot.Name} slot."
            : $"The game is starting on \"Tool test\" with {Item.Name} in every wrestler's {slot.Name} slot.";
    }

    [RelayCommand]
    private void ShowGame()
    {
        if (TestGame is { } g) GameTest.Show(g);
    }

    [RelayCommand]
    private async Task CloseGame()
    {
        if (TestGame is { } g) await GameTest.CloseAsync(g);
        // Cleared even when no game was open, so the editor always ends up with no test game.
        TestGame = null;
    }

    // ---- showing each part ---------------------------------------------------------------------

    public async Task ShowSampleAsync(string what)
    {
        // Each key sets the editor into one state, usually by choosing a tab and then opening or
        // picking something on it.
        switch (what)
        {
            case "checks": ShowChecks = true; break;
            case "test":   Test(); break;
            case "unsaved":
                // pretend a change came in and was not saved yet, to test the "save changes?" question
                Change(() => { });
                Dirty = true;
                WhenSaved(() => { });
                break;
            case "copy":
                Tab = "sounds";
                await AskCopySounds();
                break;
            case "cameraoutside":
                Tab = "camera";
                CameraThrough = false;
                break;
            case "cameracopy":
                Tab = "camera";
                OpenCopyCorners();
                break;
            case "cameramove":
                Tab = "camera";
                CameraBegin();
                CameraOrbit(30, 0);
                CameraPan(.1, 0);
                CameraEnd();
                break;
            default:
                if (what.StartsWith("face", StringComparison.Ordinal) ||
                    what.StartsWith("eyes", StringComparison.Ordinal) ||
                    what.StartsWith("lips", StringComparison.Ordinal))
                {
                    TabFace();
                    await LoadPosePicturesAsync();
                    // "face:12" picks face pose 12, and "lips:4" picks lip 4.
                    if (what.StartsWith("face:", StringComparison.Ordinal) &&
                        int.TryParse(what[5..], out int fp)) PickPose(PoseWords.Face, fp);
                    // For "eyes:3far", the "far" is removed before parsing, which leaves 3 with
                    // far set to true; "eyes:3" picks the near ring.
                    if (what.StartsWith("eyes:", StringComparison.Ordinal) &&
                        int.TryParse(what[5..].Replace("far", ""), out int ei))
                        PickEyes(ei, what.EndsWith("far", StringComparison.Ordinal));
                    if (what.StartsWith("lips:", StringComparison.Ordinal) &&
                        int.TryParse(what[5..], out int li)) PickLip(li);
                    RefreshFaceHands();
                    break;
                }
                if (what.StartsWith("poseready", StringComparison.Ordinal))
                {
                    Tab = "pose";
                    ReadyPosesOpen = true;
                    await LoadReadyPosesAsync();
                    // The form is "poseready:Group:index[:mirrored]". The group title is matched
                    // without regard to case, and an index outside the group's tiles is ignored.
                    var bits = what.Split(':');
                    if (bits.Length >= 3)
                    {
                        var g = ReadyPoseGroups.FirstOrDefault(g =>
                            g.Title.Equals(bits[1], StringComparison.OrdinalIgnoreCase));
                        if (g != null && int.TryParse(bits[2], out int i) &&
                            i >= 0 && i < g.Tiles.Count)
                            PutReadyPose(g.Tiles[i].Pose, bits.Length > 3 && bits[3] == "mirrored",
                                         g.Tiles[i].Label);
                    }
                    break;
                }
                if (what.StartsWith("poserules", StringComparison.Ordinal))
                {
                    Tab = "pose";
                    FrameRulesOpen = true;
                    await _main.LoadGameAsync();              // the clips to show come from the game
                    // A key ending in ":unlock" unlocks first. Clearing _rulesFor before
                    // RefreshPoseText makes the rules text be built anew.
                    if (what.EndsWith(":unlock", StringComparison.Ordinal)) UnlockFirst();
                    _rulesFor = null;
                    RefreshPoseText();
                    break;
                }
                if (what.StartsWith("posepicker:", StringComparison.Ordinal))
                {
                    Tab = "pose";
                    ReadyPosesOpen = true;
                    await LoadReadyPosesAsync();
                    // "posepicker:clip[:frame]" puts the clip name in both the search and the
                    // pick; the frame is read in the invariant culture.
                    var f = what.Split(':');
                    ShowGameFramePicker = true;
                    GameClipSearch = f[1];
                    GameClipPicked = f[1];
                    if (f.Length > 2) GameClipFrame = double.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture);
                    break;
                }
                if (what.StartsWith("pose:", StringComparison.Ordinal))
                {
                    Tab = "pose";
                    // After "pose:" comes a part index, optionally followed by "ring:deg",
                    // "lift:deg", "mirror", an "x,y,z" vector, or a single number. Each form poses
                    // or picks that part.
                    var bits = what[5..].Split(':');
                    int i = int.Parse(bits[0], System.Globalization.CultureInfo.InvariantCulture);
                    // The role is the position in Roles of the role whose Index equals RoleIndex,
                    // not RoleIndex itself.
                    int role = Animation.Roles.ToList().FindIndex(r => r.Index == RoleIndex);
                    if (bits.Length > 2 && bits[1] == "ring")
                    { PoseForTest(i, new Vec3d(1, 0, 0), Deg(bits[2]), PoseHandle.Ring); break; }
                    if (bits.Length > 2 && bits[1] == "lift")
                    { PoseForTest(i, new Vec3d(0, Deg(bits[2]), 0), 0, PoseHandle.Lift); break; }
                    if (bits.Length > 1 && bits[1] == "mirror")
                    { PickPart(role, i); MirrorPose(); break; }
                    if (bits.Length > 1 && bits[1].Split(',') is [var x, var y, var z])
                    { var t = new[] { x, y, z }.Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                      PoseForTest(i, new Vec3d(t[0], t[1], t[2]), 0, PoseHandle.Part); break; }
                    if (bits.Length > 1)
                    { PoseForTest(i, new Vec3d(1, 0, 0), double.Parse(bits[1], System.Globalization.CultureInfo.InvariantCulture), PoseHandle.Part); break; }
                    PickPart(role, i);
                    break;
                }
                // Any other key is taken as a tab name.
                Tab = what;
                break;
        }
    }

    // ---- playing --------------------------------------------------------------------------

    public int LastFrame => Animation.Roles.Count == 0 ? 0 : Animation.Roles.Max(r => r.LastFrame);

    // The first wrestler's animation: its frame beats the others'.
    private RoleAnimation Lead => Animation.Roles[0];

    /// <summary>
    /// The lead role's frame without looping; it is the one shown as "the" frame.
    /// </summary>
    public double Frame => Animation.Roles.Count == 0 ? 0 :
        Timing.FrameAt(Picture, Lead.Speed, false, Lead.LastFrame, AsInGame);
    public string FrameText => ShowContext ? ContextFrameText() : $"frame {Frame:0.#} / {LastFrame}";

    private string ContextFrameText()
    {
        // The picture count is added only while the current segment is not edited, since an edited
        // segment shows its own frame.
        var part = ContextPart(out bool edited);
        return part + (edited ? "" : $" · picture {ChainPicture + 1} of {Chain.Length}");
    }

    private string ContextPart(out bool edited)
    {
        var text = Chain;
        int p = ChainPicture;
        // The first chain and the first track describe the body whose segment names the phase.
        var t = text.Chains[0];
        // The body can be shorter than the sequence: past its own end it holds its last picture.
        int bodyAt = Math.Min(p, t.Length - 1);
        var seg = text.Tracks[0].Segments[t.SegmentAt[bodyAt]];
        // The phase comes from the picture against MoveStart and MoveEnd. With MoveStart 10 and
        // MoveEnd 50, picture 9 is "before", 10 is "the move", and 50 is "after".
        string phase = p < text.MoveStart ? "before" : p < text.MoveEnd ? "the move" : "after";
        edited = seg.Edited;
        return seg.Edited ? $"{phase} · {seg.Label} · frame {t.FrameAt[bodyAt]:0.#} / {seg.Clip.LastFrame}"
                          : $"{phase} · {seg.Label}";
    }

    /// <summary>
    /// Pictures run at 60 a second, so picture 90 shows "1.50 s".
    /// </summary>
    public string TimeText => $"{Picture / 60:0.00} s";
    public string FrameCaption => ShowContext ? "PICTURE" : "FRAME";
    public string FrameNumber => ShowContext ? $"{ChainPicture + 1}" : $"{Frame:0.#}";
    public string FrameTotal => ShowContext ? $"/ {Chain.Length}" : $"/ {LastFrame}";
    public string PhaseText => ShowContext ? ContextPart(out _) : "";

    // The frame as it is being typed, none while it matches the shown number;
    // committed when you leave the box.

    public string FrameBoxText
    {
        get => _frameEdit ?? FrameNumber;
        // Typing the shown number exactly stores null, so later position changes show through
        // again.
        set => _frameEdit = value == FrameNumber ? null : value;
    }

    /// <summary>Leave for the box: go to the frame just entered (mode's own frame); empty or not
    /// a number leaves things as they are. Called on Return and on losing focus.</summary>
    public void CommitFrameBox()
    {
        var typed = _frameEdit;
        // The typed text is dropped before seeking. Whether or not it parsed, the box then shows
        // the real number again.
        _frameEdit = null;
        if (typed != null && double.TryParse(typed.Trim(),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            if (ShowContext) SeekPicture(n - 1);   // picture 1 of n is the first, picture 0
            else SeekFrame(n);
        }
        OnPropertyChanged(nameof(FrameBoxText));
    }

    /// <summary>Escape in the box: throw what was typed away and show the number again.</summary>
    public void CancelFrameBox()
    {
        _frameEdit = null;
        OnPropertyChanged(nameof(FrameBoxText));
    }

    public double ScrubValue => ShowContext ? Picture : Frame;
    public void ScrubTo(double value)
    {
        // Both modes land on a whole picture or frame.
        if (ShowContext) SeekPicture(Math.Round(value));
        else SeekFrame(Math.Round(value));
    }
    /// <summary>
    /// The small tolerance stops floating-point leftovers from keeping a button enabled at either
    /// end.
    /// </summary>
    public bool CanGoBack => Picture > 1e-6;
    public bool CanGoForward => Picture < EndPicture - 1e-6;

    // The button shows the speed; "normal" is 1.
    public string SpeedText => SpeedLabel(PlaySpeed.Factor);
    public bool IsSlowed => PlaySpeed.Factor != 1;
    /// <summary>
    /// For example, 0.5 shows "0.5×", 1 shows "1×", and 1.25 shows "1.25×".
    /// </summary>
    public static string SpeedLabel(double factor) => factor.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "×";

    private double EndPicture
    {
        get
        {
            // Frame mode ends at the longest role, measured in pictures: frame × 100 / speed. A
            // role with LastFrame 60 at speed 50 ends at picture 120, or at 119 in game, which
            // matches SeekFrame's shift of one.
            if (!ShowContext)
                return Animation.Roles.Count == 0
                    ? 0 : Animation.Roles.Max(r => r.LastFrame * 100.0 / r.Speed) - (AsInGame ? 1 : 0);
            // In context mode, the end is the index of the chain's last picture.
            return Math.Max(0, Chain.Length - 1);
        }
    }

    private void Update()
    {
        // Context mode draws from the chain and skips the per-role posing below.
        if (ShowContext) { UpdateContext(); UpdateGhosts(); Bar(); return; }
        NowTitle = ""; NowLines.Clear();
        var drawn = new List<DrawnWrestler>();
        for (int i = 0; i < Animation.Roles.Count; i++)
        {
            var role = Animation.Roles[i];
            bool doLoop = role.Loop && Loop;
            // Each role takes its own frame from the shared picture, and loops only if both the
            // role and the editor allow it.
            double frame = Timing.FrameAt(Picture, role.Speed, doLoop, role.LastFrame, AsInGame);
            var posed = PoseEngine.Pose(_skeleton, ClipFor(role), frame);
            var start = Animation.StartAt(i, frame);
            // The push offset is added to the start's anchor before the joints are placed in the
            // world.
            start.Anchor += PushAt(i, Picture);
            var world = new Vec3d[_skeleton.Count];
            for (int j = 0; j < world.Length; j++) world[j] = start.ToWorld(posed.Point(j));
            drawn.Add(new DrawnWrestler(world, _skeleton.Parent,
                Colors[Part.Type == "aerial" ? 0 : role.Index % Colors.Length]));
        }
        Drawn = drawn;
        UpdateFillMarks();
        RefreshCamera();
        UpdateModels();
        UpdateSound();
        RefreshFaceHands();
        RefreshPoseText();
        RefreshPlaceholderNote();
        RefreshViewBar();
        // The fight view uses the scene's own camera shot when there is one, and falls back to the
        // computed follow camera; both are shaken for this picture.
        var sceneShot = View == "Fight" ? SceneShot() : null;
        if (sceneShot != null) FightShot = Shaken(sceneShot, Picture);
        else
        {
            CameraName = "the original fight camera";
            FightShot = View == "Fight" ? Shaken(JustMoveShot(), Picture) : null;
        }
        UpdateViewShake(Picture);
        UpdateGhosts();
        UpdatePoseGhosts();
        Bar();
    }

    private void Tick()
    {
        double elapsed = _clock.Elapsed.TotalSeconds;
        // Restarting the clock makes each tick add only the time since the previous tick.
        _clock.Restart();
        double next = Picture + elapsed * 60 * PlaySpeed.Factor;   // 600 = 10 s
        // Reaching the end either loops back to picture 0 or stops on the last picture.
        if (next >= EndPicture)
        {
            StopVoiceLine();                 // the line never overlaps the next one
            if (Loop) next = 0;
            else { next = EndPicture; Stop(); }
        }
        Picture = next;
    }

    public void StopPlaying() => Stop();

    private void Stop()
    {
        StopVoiceLine();
        Playing = false;
        _timer.Stop();
        SoundStopped();
    }

    [RelayCommand]
    private void TogglePlay()
    {
        if (Playing) { Stop(); return; }
        // Pressing play at the end starts again from the beginning.
        if (Picture >= EndPicture) Picture = 0;
        SoundPlayStarted();
        ResetContextSound();
        Playing = true;
        // The clock is restarted here so the first tick does not count the time spent paused.
        _clock.Restart();
        _timer.Start();
    }

    public void SeekFrame(double frame)
    {
        if (Playing) Stop();
        if (Animation.Roles.Count == 0) return;
        // Frame to picture is frame × 100 / speed, minus one in game. At speed 50, frame 10
        // becomes picture 20, or 19 in game; Math.Max keeps frame 0 at picture 0 instead of −1.
        Picture = Math.Max(0, Math.Clamp(frame, 0, LastFrame) * 100 / Lead.Speed - (AsInGame ? 1 : 0));
    }

    [RelayCommand] private void StepBack()
    {
        if (ShowContext) { SeekPicture(Math.Ceiling(Picture) - 1); return; }   // pictures are whole
        // A fractional frame steps back to its own whole frame, and a whole one to the frame
        // before it: 4.3 goes to 4, and 4 goes to 3. Within 0.001 of frame 0, the position stays
        // at 0.
        SeekFrame(Math.Floor(Frame - 1e-3) < 0 ? 0 : Math.Ceiling(Frame) - 1);
    }

    [RelayCommand] private void StepForward()
    {
        if (ShowContext) { SeekPicture(Math.Floor(Picture) + 1); return; }
        // Forward always goes to the next whole frame: both 4 and 4.3 go to 5.
        SeekFrame(Math.Floor(Frame) + 1);
    }

    [RelayCommand] private void ToStart()
    {
        if (ShowContext) SeekPicture(0);
        else SeekFrame(0);
    }
    [RelayCommand] private void ToEnd()
    {
        if (ShowContext) SeekPicture(EndPicture);   // the move's own end, not the longest clip
        else SeekFrame(LastFrame);
    }

    private CameraShot? JustMoveShot()
    {
        if (Animation.Roles.Count == 0) return null;
        // Computed once and kept in _justMoveShots. The camera follows point 1 of each wrestler's
        // skeleton, together with its start anchor.
        if (_justMoveShots == null)
        {
            // This covers every picture of the longest role, plus two spare pictures.
            int pictures = (int)Math.Ceiling(Animation.Roles.Max(r => r.LastFrame * 100.0 / r.Speed)) + 2;
            var engine = new FightCamera(PreviewCameraFacing);
            _justMoveShots = new CameraShot[pictures];
            var feet = new List<Followed>();
            for (int t = 0; t < pictures; t++)
            {
                feet.Clear();
                for (int i = 0; i < Animation.Roles.Count; i++)
                {
                    var role = Animation.Roles[i];
                    // Looping and the in-game shift are off here, so picture t maps straight to
                    // each role's frame.
                    double frame = Timing.FrameAt(t, role.Speed, false, role.LastFrame, false);
                    var start = Animation.StartAt(i, frame);
                    var clip = role.Clip;
                    feet.Add(new Followed(start.ToWorld(PoseEngine.Pose(_skeleton, clip, frame).Point(1)),
                                          start.Anchor, true));
                }
                _justMoveShots[t] = engine.Step(feet);      // one picture after the other, as in a fight
            }
        }
        // A fractional picture uses the shot of its whole picture, clamped into the cached range.
        return _justMoveShots[Math.Clamp((int)Math.Floor(Picture), 0, _justMoveShots.Length - 1)];
    }

    // ---- the view -------------------------------------------------------------------------

    public bool IsFight => View == "Fight";
    public bool IsSide => View == "Side";
    public bool IsFront => View == "Front";
    public bool IsTop => View == "Top";
    public bool IsFree => View == "Free";
    /// <summary>
    /// The floor height is the first start's anchor Y, with 10.5 used when no starts exist.
    /// </summary>
    public double Floor => Animation.Starts.Length == 0 ? 10.5 : Animation.Starts[0].Anchor.Y;

    /// <summary>
    /// These commands only set View, which the IsFight to IsFree flags read back.
    /// </summary>
    [RelayCommand] private void ViewFight() => View = "Fight";
    [RelayCommand] private void ViewSide() => View = "Side";
    [RelayCommand] private void ViewFront() => View = "Front";
    [RelayCommand] private void ViewTop() => View = "Top";
    [RelayCommand] private void ViewFree() => View = "Free";

}
