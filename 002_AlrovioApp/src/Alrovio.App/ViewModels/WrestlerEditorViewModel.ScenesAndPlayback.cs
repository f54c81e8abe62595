using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;
using Alrovio.Core.Sound;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class WrestlerEditorViewModel : ObservableObject
{
    /// <summary>The styled block and dodge clips, each on its own screen.</summary>
    private List<Func<Scene>> BlockScenes()
    {
        var style = Style("block and dodge");
        return
        [
            () => new Scene($"BLOCK (STYLE {style}), 1 OF 2", ShortName + " blocking: " + ClipName(10074 + style),
                [One(10074 + style, OnRing(0, 0, 0))], false, Key: "block"),
            () => new Scene($"DODGE (STYLE {style}), 2 OF 2", ShortName + " dodging: " + ClipName(10099 + style),
                [One(10099 + style, OnRing(0, 0, 0))], false, Key: "dodge"),
        ];
    }

    /// <summary>The pin: the opponent's clips set off the wrestler's chest, and the wrestler's own pin clips.</summary>
    private Scene PinScene()
    {
        var clip = 10330 + 10 * Style("pin");
        var ownAt = OnRing(0, 0, 0);
        // With no skeleton, the opponent shares the wrestler's start.
        var opponentAt = ownAt;
        lock (_facts.Game)
            if (_sk != null)
            { // the opponent set off the wrestler's chest in the pin's first picture
                // The first picture of the wrestler's first pin clip (clip + 5) gives the chest
                // point. The game data is read under its lock.
                var spot = PoseEngine.Pose(_sk, Clip.Read(_facts.Game.ClipBytes(clip + 5), _sk), 0).Point(3);
                var spotWorld = ownAt.ToWorld(spot);
                var turn = ownAt.Facing + ChainPlayer.TurnOf(_sk, PoseEngine.Pose(_sk, Clip.Read(_facts.Game.ClipBytes(clip + 5), _sk), 0));
                // Both heights are forced to the same value, so the opponent stands level whatever
                // the chest height.
                spotWorld.Y = 10.5;
                // The opponent's feet are offset in the frame of the wrestler's turned body, and
                // the opponent faces 90 degrees off that turn.
                var feet = new Start(spotWorld, turn).ToWorld(new Vec3d(12, 0, -3));
                feet.Y = 10.5;
                opponentAt = new Start(feet, turn - 90);
            }
        return new Scene($"PIN (STYLE {Style("pin")})", $"{ShortName} pinning: {ClipName(clip)}, {ClipName(clip + 1)}, {ClipName(clip + 3)}",
            [new SceneRole([clip, clip + 1, clip + 3], opponentAt),
             new SceneRole([clip + 5, clip + 6, clip + 8], ownAt, MatchFirstClip: true)], false, Key: "pin");
    }

    /// <summary>The five styled-parry pairs, given position by position so each is its own preview.</summary>
    private List<Func<Scene>> ParryScenes()
    {
        var style = Style("reversal and parry");
        var starts = new[] { OnRing(0, 0, 0), OnRing(0, 5, 180) };
        var scenes = new List<Func<Scene>>();
        for (var position = 0; position < 5; position++)
        {
            // Each position spans 10 clips and each style 2, the pair being clip and clip + 1. For
            // example, position 2 with style 1 gives 10693 + 20 + 2 = 10715 and 10716.
            var clip = 10693 + 10 * position + 2 * style;
            // Copy the loop counter: every lambda captures the same for-loop variable, so without
            // this copy every screen would read 5 once the loop ends. The clip is declared inside
            // the loop body, so it is already one per pass.
            var at = position;
            scenes.Add(() => new Scene($"PARRY (STYLE {style}), {at + 1} OF 5",
                $"{ShortName} parrying: {ClipName(clip)} / {ClipName(clip + 1)}",
                [One(clip, starts[0]), One(clip + 1, starts[1], MatchFirstClip: true)], false, Key: $"parry {at + 1}"));
        }
        return scenes;
    }

    /// <summary>Ring in and out: five screens, each naming its clips and, for an athletic clip, the plain one used
    /// at half health or less.</summary>
    private List<Func<Scene>> RingScenes()
    {
        var woman = Flag("ring in and out: woman");
        var heavy = Flag("ring in and out: heavy");
        var athleticBoth = Flag("ring in and out: athletic A");
        var athleticLater = Flag("ring out: athletic B");
        var athleticSubmit = Flag("ring out: athletic C");
        // The order of the tests sets precedence: the woman flag beats heavy, and heavy beats any
        // athletic flag.
        var outOf = woman ? 10233 : heavy ? 10219 : athleticBoth || athleticLater || athleticSubmit ? 10216 : 10213;
        var fromFloor = woman ? 10236 : 10223;
        // For the apron, athletic C beats B, and B beats A.
        var fromApron = woman ? 10231 : heavy ? 10228 : athleticSubmit ? 10230 : athleticLater ? 10229 : athleticBoth ? 10227 : 10226;
        return
        [
            () => new Scene("OUT OF THE RING TO THE FLOOR, 1 OF 5", $"{ShortName} getting out: {ClipName(outOf)}, {ClipName(outOf + 2)}{Hurt(outOf, 10213, 10216)}",
                [new SceneRole([outOf, outOf + 2], OnRing(-30, -12, 270))], false, Key: "ring out", LeaveRing: true, View: "Three-quarter"),
            () => new Scene("OUT OF THE RING TO THE APRON, 2 OF 5", $"{ShortName} getting out onto the apron: {ClipName(outOf)}, {ClipName(outOf + 1)}{Hurt(outOf, 10213, 10216)}",
                [new SceneRole([outOf, outOf + 1], OnRing(-30, -12, 270))], false, Key: "ring out apron", LeaveRing: true, View: "Three-quarter"),
            () => new Scene("INTO THE RING FROM THE FLOOR, 3 OF 5", $"{ShortName} getting in from the floor: {ClipName(fromFloor)}, {ClipName(fromFloor + 2)}",
                [new SceneRole([fromFloor, fromFloor + 2], new Start(new Vec3d(-47, 0, -12), 90))], false, Key: "ring in", LeaveRing: true, View: "Three-quarter"),
            () => new Scene("INTO THE RING FROM THE APRON, 4 OF 5", $"{ShortName} getting in from the apron: {ClipName(fromApron)}{Hurt(fromApron, 10226, 10227, 10229, 10230)}",
                [One(fromApron, OnRing(-38.5, -12, 90))], false, Key: "ring apron", LeaveRing: true, View: "Three-quarter"),
            () => new Scene("FROM THE APRON TO THE FLOOR, 5 OF 5", $"{ShortName} getting down from the apron: {ClipName(10232)}",
                [One(10232, OnRing(-38.5, -12, 90))], false, Key: "ring apron floor", LeaveRing: true, View: "Three-quarter"),
        ];
    }

    /// <summary>The note for an athletic clip that gives way to the plain one at half health or less.</summary>
    private string Hurt(int clip, int plain, params int[] athletic) =>
        athletic.Contains(clip) ? " (at half health or less: " + ClipName(plain) + ")" : "";

    /// <summary>Getting up after a break-fall, face up and face down, with the woman's clips when her flag is on.</summary>
    private List<Func<Scene>> GetUpScenes()
    {
        // The woman's clips sit one after the plain ones.
        var woman = Flag("woman get-up animations") ? 1 : 0;
        return
        [
            () => new Scene("GETTING UP, FACE UP, 1 OF 2", ShortName + " getting up after a break-fall: " + ClipName(10262 + woman),
                [One(10262 + woman, OnRing(0, 0, 0))], false, Key: "getup up"),
            () => new Scene("GETTING UP, FACE DOWN, 2 OF 2", ShortName + " getting up after a break-fall: " + ClipName(10270 + woman),
                [One(10270 + woman, OnRing(0, 0, 0))], false, Key: "getup down"),
        ];
    }

    /// <summary>For a screenshot: wait for the preview, open what is named, step on, show the scene, play it through
    /// when asked by the environment, and hold the given picture.</summary>
    public async Task ShotPlayAsync(string what, int nexts, double picture)
    {
        // Waits at most 200 × 100 ms = 20 s for the preview to start, then always waits 1.5 s
        // more.
        for (var i = 0; i < 200 && !_previewStarted; i++)
            await Task.Delay(100);
        await Task.Delay(1500);
        // An unparsable slot or combo number falls through to PlayFight, which matches no case and
        // does nothing.
        if (what.StartsWith("slot:", StringComparison.Ordinal) && int.TryParse(what[5..], out var slot))
        {
            var row = _slotRows.FirstOrDefault(r => r.Slot == slot);
            if (row != null)
            {
                // Opens every section holding the row so it is on screen.
                foreach (var section in Sections)
                    if (section.Rows.Contains(row))
                        section.IsOpen = true;
                PlaySlotRow(row);
            }
        }
        else if (what.StartsWith("combo:", StringComparison.Ordinal) && int.TryParse(what[6..], out var combo))
            PlayCombo(combo);
        else if (what != "tab")
            PlayFight(what);
        for (var step = 0; step < nexts; step++)
            PreviewNext();
        // An empty group shows no scene.
        var scene = _group.Count > 0 ? _group[_groupAt]() : null;
        await ShowSceneAsync(scene, restart: true, play: false);
        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_PLAYTHROUGH") == "1")
        {
            _main.Player.Offline = true;
            PreviewLoop = false;
            PreviewSound = true;
            PreviewPicture = 0;
            PreviewPlaying = true;
            // Steps through every picture in turn without the timer, from the start with looping
            // off and sound on.
            for (var frame = 1; frame < PreviewLength; frame++)
                PreviewPicture = frame;
            PreviewPlaying = false;
            Console.WriteLine($"played through {PreviewTitle}: {PreviewLength} pictures");
        }
        // The held picture is kept within the last picture.
        PreviewPicture = Math.Min(picture, PreviewLength - 1);
        ShowPreviewPicture();
    }

    /// <summary>Show the fight style sheet's group of screens the name stands for.</summary>
    private void PlayFight(string what)
    {
        switch (what)
        {
            case "stance":
                SetGroup([StanceScene, () => WalkScene(false), () => WalkScene(true)], 0, true, ["Standing", "Walking", "Walking back"]);
                return;
            case "run":
                SetGroup([RunScene], 0, true, null);
                return;
            case "block":
                SetGroup(BlockScenes(), 0, true, ["Block", "Dodge"]);
                return;
            case "pin":
                SetGroup([PinScene], 0, true, null);
                return;
            case "parry":
                SetGroup(ParryScenes(), 0, true, ["1", "2", "3", "4", "5"]);
                return;
            case "ring":
                SetGroup(RingScenes(), 0, true, ["Out to the floor", "Out to the apron", "In from the floor", "In from the apron", "Apron to the floor"]);
                return;
            case "getup":
                SetGroup(GetUpScenes(), 0, true, ["Face up", "Face down"]);
                return;
            case "corner":
                PlayGroupMove("corner", 0);
                break;
        }
    }

    /// <summary>The game's name of a clip.</summary>
    private string ClipName(int clip)
    {
        lock (_facts.Game)
            return _facts.Game.ClipName(clip);
    }

    /// <summary>Show the running grabs or the two corner moves, starting at the given one.</summary>
    private void PlayGroupMove(string group, int index)
    {
        if (group == "running")
        {
            SetGroup(RunningGrabScenes(), index, true, null);
            return;
        }
        SetGroup([() => CornerScene(0), () => CornerScene(1)], index, true, ["Kick Your Game", "Get On Up"]);
    }

    /// <summary>The wrestler's voice line for the key: his own recording, or the line of the game voice he sounds
    /// like; null when there is none.</summary>
    private async Task<SoundSample?> LineSampleAsync(string key)
    {
        try
        {
            var profile = Part("profile");
            string voice;
            if (profile["voice"] is JsonObject lines)
            {
                // A voice text that is not a recording path is taken as the game voice name, the
                // same as "sounds like".
                voice = Text(lines, key);
                if (voice.Equals("none", StringComparison.OrdinalIgnoreCase) || voice.Length == 0)
                    return null;
                if (IsRecordingPath(voice))
                {
                    var path = RecordingPath(key);
                    if (path == null)
                        return null;
                    // Scales floats to 16-bit and clamps anything past ±1. For example, 0.5 ×
                    // 32767 = 16383.5, which rounds to the even 16384.
                    var samples = await Task.Run(() => RecordingReader.ReadMono48k(path)
                        .Select(v => (short)Math.Clamp(Math.Round(v * 32767f), -32768, 32767)).ToArray());
                    return new SoundSample(samples, 48000);
                }
            }
            else
                voice = Text(profile, "sounds like");
            var shortName = ShortNameOf(voice);
            if (shortName == null || !_facts.Voices.TryGetValue(shortName, out var found))
                return null;
            // The intro line uses the second bank and every other key the third.
            var bank = key == "intro line" ? found.Item2 : found.Item3;
            if (bank == null)
                return null;
            var sounds = await _main.SoundsAsync();
            return await Task.Run(() => WrestlerFacts.LineSample(sounds, bank));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The camera for the clips: side-on while the wrestlers stay near the middle, otherwise a yaw looking
    /// out at where they are on average, dropped further the farther out that is.</summary>
    private string ViewFor(List<ChainTrack> chains)
    {
        if (_sk == null || chains.Count == 0)
            return "Side";
        var x = 0.0;
        var z = 0.0;
        var count = 0;
        foreach (var track in chains)
            for (var frame = 0; frame < track.Length; frame += 4)
            {
                // Point 3 of every fourth picture is the sample of where the wrestlers are.
                var here = track.Starts[frame].ToWorld(PoseEngine.Build(_sk, track.Poses[frame]).Point(3));
                x += here.X;
                z += here.Z;
                count++;
            }
        if (count == 0)
            return "Side";
        x /= count;
        z /= count;
        // Within 18 units of the middle on average, the side view is kept.
        if (Math.Sqrt(x * x + z * z) < 18)
            return "Side";
        // For example, an average at (0, 0, -20) gives atan2(0, 20) = 0, so a yaw of 40 with a
        // drop of 12, since 20 is not over 36.
        var turn = Math.Atan2(-x, -z) * 180 / Math.PI + 40;
        var drop = Math.Sqrt(x * x + z * z) > 36 ? 30 : 12;
        // The invariant culture keeps the decimal point a '.' in the view string.
        return string.Create(CultureInfo.InvariantCulture, $"Yaw:{turn:0.#}:{drop}");
    }

    /// <summary>The box around every bone in every fourth picture of the preview's clips, or null when there is none.</summary>
    private ViewBox MeasurePreviewBox()
    {
        var lowX = double.MaxValue;
        var lowY = double.MaxValue;
        var lowZ = double.MaxValue;
        var highX = double.MinValue;
        var highY = double.MinValue;
        var highZ = double.MinValue;
        foreach (var track in _chains)
            for (var frame = 0; frame < track.Length; frame += 4)
            {
                // This needs _sk set whenever _chains has tracks.
                var posed = PoseEngine.Build(_sk!, track.Poses[frame]);
                // Bone 0 is left out of the box.
                for (var bone = 1; bone < _sk!.Count; bone++)
                {
                    var world = track.Starts[frame].ToWorld(posed.Point(bone));
                    lowX = Math.Min(lowX, world.X);
                    lowY = Math.Min(lowY, world.Y);
                    lowZ = Math.Min(lowZ, world.Z);
                    highX = Math.Max(highX, world.X);
                    highY = Math.Max(highY, world.Y);
                    highZ = Math.Max(highZ, world.Z);
                }
            }
        // The box is null when no picture was sampled.
        return lowX == double.MaxValue ? null : new ViewBox(new Vec3d(lowX, lowY, lowZ), new Vec3d(highX, highY, highZ));
    }

    /// <summary>One timer frame: advance the picture at 60 a second; at the end take the next screen when playing
    /// through, otherwise loop or stop.</summary>
    private void PreviewTick()
    {
        // Caps the step at a quarter second, so a stalled timer jumps at most 15 pictures. The
        // clock restarts before the early return so paused time is not counted into the next tick.
        var elapsed = Math.Min(_previewClock.Elapsed.TotalSeconds, 0.25);
        _previewClock.Restart();
        if (!PreviewPlaying || _chains.Length == 0)
            return;
        // At 60 pictures a second, a tick of 1/60 s advances exactly one picture.
        var next = PreviewPicture + elapsed * 60;
        if (next > PreviewLength - 1)
        {
            // The voice stops on every path past the end: moving on, looping or stopping.
            _main.Player.Stop(VoiceTag);
            // Playing through moves on only when the group has more than one screen.
            if (_playThrough && _group.Count > 1)
            {
                ShowGroupItem(_groupAt + 1, play: true);
                return;
            }
            if (PreviewLoop)
            {
                next = 0;
                // Clearing the flag lets the voice line play again on each loop.
                _linePlayed = false;
            }
            else
            {
                next = PreviewLength - 1;
                PreviewPlaying = false;
            }
        }
        PreviewPicture = next;
    }

    /// <summary>The pose, start and frame a fraction of the way to the next picture, or the picture itself where the
    /// next one belongs to another clip or starts over.</summary>
    private static (BonePose?[] Pose, Start Start, double Frame) Between(ChainTrack c, int k, double w)
    {
        var next = k + 1;
        // Never blend across a clip boundary or a restart. A change of segment, or a frame number
        // that goes backwards, means the next picture belongs to something else, so the current
        // picture is held as it is.
        if (w <= 0 || next >= c.Length || c.SegmentAt[next] != c.SegmentAt[k] || c.FrameAt[next] < c.FrameAt[k])
            return (c.Poses[k], c.Starts[k], c.FrameAt[k]);
        var start = c.Starts[k];
        var end = c.Starts[next];
        // Wraps the facing change into the range -180 to 180 so the blend turns the short way. For
        // example, from 350 to 10: -340 % 360 is -340, plus 540 gives 200, % 360 gives 200, minus
        // 180 gives 20, a turn of +20 rather than -340.
        var turn = ((end.Facing - start.Facing) % 360 + 540) % 360 - 180;
        var start2 = new Start(start.Anchor + (end.Anchor - start.Anchor) * w, start.Facing + turn * w);
        return (PoseEngine.Blend(c.Poses[k], c.Poses[next], 1 - w), start2, c.FrameAt[k] + (c.FrameAt[next] - c.FrameAt[k]) * w);
    }
    private async Task LoadPreviewModelsAsync()
    {
        try
        {
            var home = await _main.AttiresAsync();
            var basedOn = BasedOnAttire(home);
            var pick = _main.ProfilePreviewPick ?? (basedOn != null ? PreviewPick.Game(basedOn) : null);
            var own = await PreviewModelChoices.LoadAsync(_main, pick);
            // When the picked model does not load, the model falls back to the "based on" game
            // attire, and the pick is changed so the text matches what is shown.
            if (own == null && basedOn != null)
            {
                pick = PreviewPick.Game(basedOn);
                own = await _main.ModelAsync(basedOn.Chunk);
            }
            _ownModel = own;
            PreviewModelText = PreviewModelChoices.Text(_main.Home, pick);
            // The opponent is always the attire in row 9.
            var opponent = home.FirstOrDefault(a => a.Row == 9);
            if (opponent != null)
                _opponentModel = await _main.ModelAsync(opponent.Chunk);
        }
        catch { }
    }

    /// <summary>The attire of the wrestler the profile's "based on" field names, BRIGGS when it names none.</summary>
    private AttireChoice? BasedOnAttire(IReadOnlyList<AttireChoice> attires)
    {
        var basedOn = ShortNameOf(Text(Part("profile"), "based on")) ?? "BRIGGS";
        // A name missing from the records gives row 0.
        var record = _facts.FirstRecords.TryGetValue(basedOn, out var row) ? row : 0;
        return attires.FirstOrDefault(a => a.Row == record);
    }

    /// <summary>The grouped picker behind the model button.</summary>
    public ChoicePicker ModelPicker => _modelPicker ??= new ChoicePicker { Picked = PickPreviewModel };

    [RelayCommand]
    private async Task ShowModelPicker()
    {
        var attires = await _main.AttiresAsync();
        var basedOn = BasedOnAttire(attires);
        var pick = _main.ProfilePreviewPick ?? (basedOn != null ? PreviewPick.Game(basedOn) : null);
        ModelPicker.Show(PreviewModelChoices.Groups(_main.Home, attires, pick, basedOn?.Row));
    }

    /// <summary>Remember the picked model, load it and redraw the preview.</summary>
    private async void PickPreviewModel(PickChoice choice)
    {
        if (choice.Value is not PreviewPick pick)
            return;
        // The pick is stored first because LoadPreviewModelsAsync reads it.
        _main.ProfilePreviewPick = pick;
        await LoadPreviewModelsAsync();
        RefreshPreview();
    }

    /// <summary>Mark the row of the scene on show, and the rows the game leaves out.</summary>
    private void UpdateMoveRows()
    {
        foreach (var (row, key) in _moveRows)
        {
            row.Selected = _scene?.Key == key;
            if (key.StartsWith("grab ", StringComparison.Ordinal))
            {
                // The key must be "grab " followed by a number, or int.Parse throws.
                var position = int.Parse(key[5..]);
                // With fewer running grabs, positions 6 to 10 and 14 up are left out. For example,
                // "grab 7" is left out and "grab 12" is kept.
                row.LeftOut = FewerRunningGrabs && (position <= 10 ? position > 5 : position > 13);
            }
            else if (key == "corner 2")
                row.LeftOut = !CornerSometimesOther;
        }
    }
}
