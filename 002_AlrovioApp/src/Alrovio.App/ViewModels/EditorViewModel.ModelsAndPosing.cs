using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.Views;
using Alrovio.Core;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;

namespace Alrovio.App.ViewModels;

/// <summary>
/// Edits one animation of a move, with a preview of the wrestlers in it and posing of its keys.
/// </summary>
public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    // Applies one edit to the clip of each given role it applies to, retimes the role's settings and
    // eyes by the map up to the cut, and records all of it as one change. landed hears what the
    // settings' retiming returned. False when nothing applies or the format refuses the edit.
    private bool Apply(
        List<int> roles, Func<Clip, bool> applies,
        Func<Clip, Clip> change, Func<Clip, Func<double, double?>> mapOf, Func<Clip, int, int> cutOf,
        Action<int>? landed = null
    )
    {
        // Every role's result is gathered before anything is written. A FormatError in any role
        // returns with no role changed.
        var done = new List<(RoleDoc Doc, byte[] Bin, byte[]? Eyes, JsonObject Settings,
                             Func<double, double?> Map, int Cut)>();
        try
        {
            foreach (int c in roles)
            {
                RoleDoc d = Part.Roles[c];
                var clip = Clip.Read(d.Bin, _skeleton);
                if (!applies(clip))
                    continue;
                Clip changed = change(clip);
                Func<double, double?> map = mapOf(clip);
                // The cut never goes past the last frame of the changed clip.
                var cut = Math.Min(cutOf(clip, c), changed.LastFrame);
                // Retimed on a copy, so the role's own settings stay as they were until the change
                // is recorded.
                var settings = (JsonObject)d.Settings.DeepClone();
                int moved = Retime.Settings(settings, map, cut);
                // Heard per role as it is retimed, before the change is recorded. A later role's
                // FormatError still returns false after earlier counts were reported.
                if (landed != null)
                    landed(moved);
                done.Add((d, ClipWriter.Replace(d.Bin, changed, _skeleton),
                          d.Eyes == null ? null : Retime.Eyes(d.Eyes, map, changed.LastFrame),
                          settings, map, cut));
            }
        }
        catch (FormatError problem)
        {
            _main.Message = problem.Message;
            return false;
        }
        if (done.Count == 0)
        {
            _main.Message = "Nothing to change there: past the end of the animation.";
            return false;
        }
        // The fill notes move inside the same change as the clips, so they always match the
        // frames.
        Change(() =>
        {
            foreach (var r in done)
            {
                r.Doc.Bin = r.Bin;
                r.Doc.Eyes = r.Eyes;
                r.Doc.Settings = r.Settings;
                MoveFillNotes(r.Doc, r.Map);
            }
        });
        return true;
    }

    /// <summary>
    /// Moves the fill notes kept for a role along with its frames: the filled frames, the gaps and
    /// the slides. An entry whose frame the map loses is dropped.
    /// </summary>
    private void MoveFillNotes(RoleDoc role, Func<double, double?> map)
    {
        var file = FillNotesIfAny(Part, role);
        if (file == null)
            return;
        // The filled frames, as a list of frame numbers.
        if (file["filled"] is JsonArray legacy)
            file["filled"] = new JsonArray(legacy.Select(x =>
            {
                // A frame the map loses is dropped, and a fractional result is cut toward zero: 10
                // mapped to 12.6 is kept as 12. Entries that aren't whole numbers are dropped.
                if (x is JsonValue v && v.TryGetValue<int>(out var f) && map(f) is { } g)
                    return (JsonNode?)(int)g;
                return null;
            }).Where(x => x != null).ToArray());
        // The gaps, keyed by the frame they are at.
        if (file["gaps"] is JsonObject gaps)
        {
            // The gaps go into a new object rather than being renamed in place. Two gaps that land
            // on one frame keep the later one, and a key that isn't a whole number is dropped.
            var moved = new JsonObject();
            foreach (var kv in gaps)
                if (int.TryParse(kv.Key, out int f) && map(f) is { } g)
                    moved[((int)g).ToString(CultureInfo.InvariantCulture)] = kv.Value?.DeepClone();
            file["gaps"] = moved;
        }
        // The slides, written as "frame:rest"; only the frame moves.
        if (file["slides"] is JsonArray ramps)
            file["slides"] = new JsonArray(ramps.Select(x =>
            {
                // A null entry, or one without exactly one colon, is dropped. With 12 mapped to
                // 24, "12:ease" becomes "24:ease".
                string[]? p = x?.ToString().Split(':');
                return p is not { Length: 2 }
                       || !int.TryParse(p[0], out int key)
                       || map(key) is not { } g
                       ? null
                       : (JsonNode)$"{(int)g}:{p[1]}";
            }).Where(x => x != null).ToArray());
    }

    /// <summary>The attires this game has, each with its preview of the wrestler in it.</summary>
    public ObservableCollection<AttireChoice> Attires { get; } = [];

    /// <summary>Whether the preview draws the wrestlers' models rather than stick figures.</summary>
    public bool ShowModels => _main.PreviewModels;
    public bool IsStick => !ShowModels;
    public bool IsWrestler => ShowModels;

    /// <summary>
    /// And whether there are posed models to draw.
    /// </summary>
    public bool DrawModels => ShowModels && Models is { Count: > 0 };

    /// <summary>The wrestler each of them is, to pull up when the preview shows the models.</summary>
    public string AttackerText => PreviewModelChoices.Text(_main.Home, AttackerPick);
    public string ReceiverText => PreviewModelChoices.Text(_main.Home, ReceiverPick);

    /// <summary>One as the last was chosen: a model of the add-on by its name, or else an attire
    /// of the game.</summary>
    private PreviewPick? AttackerPick => _main.PreviewAttackerModel is { } a
        ? PreviewPick.Custom(a) : (AttackerAttire is { } t ? PreviewPick.Game(t) : null);
    private PreviewPick? ReceiverPick => _main.PreviewReceiverModel is { } r
        ? PreviewPick.Custom(r) : (ReceiverAttire is { } t ? PreviewPick.Game(t) : null);

    /// <summary>
    /// Each picker is made the first time it is asked for, then reused.
    /// </summary>
    ChoicePicker? _attackerPicker, _receiverPicker;

    /// <summary>The list that pops up from the label to pick another wrestler.</summary>
    public ChoicePicker AttackerPicker => _attackerPicker ??= new ChoicePicker
    {
        Picked = c => PickWrestler(c, attacker: true),
    };
    public ChoicePicker ReceiverPicker => _receiverPicker ??= new ChoicePicker
    {
        Picked = c => PickWrestler(c, attacker: false),
    };

    [RelayCommand]
    private void ShowAttackerPicker() => AttackerPicker
        .Show(PreviewModelChoices.Groups(_main.Home, Attires, AttackerPick));

    [RelayCommand]
    private void ShowReceiverPicker() => ReceiverPicker
        .Show(PreviewModelChoices.Groups(_main.Home, Attires, ReceiverPick));

    private void PickWrestler(PickChoice choice, bool attacker)
    {
        if (choice.Value is not PreviewPick pick)
            return;
        if (attacker)
            _main.PreviewAttackerModel = pick.Model;
        else
            _main.PreviewReceiverModel = pick.Model;
        if (pick.Attire is { } drawn && (attacker ? AttackerAttire : ReceiverAttire) != drawn)
        {
            if (attacker) AttackerAttire = drawn;
            else ReceiverAttire = drawn;
        }
        else
        {
            // The attire stays: only the model changes, so it is read again.
            LoadModelsAsync();
        }
        // The label text is raised whichever way the pick went.
        OnPropertyChanged(attacker ? nameof(AttackerText) : nameof(ReceiverText));
    }

    /// <summary>
    /// Whether there is a note about the models to show over the preview.
    /// </summary>
    public bool HasModelNote => ModelNote.Length > 0 && ShowModels;

    [RelayCommand]
    private void ShowStick() => SetShowModels(false);
    [RelayCommand]
    private void ShowWrestler() => SetShowModels(true);

    private void SetShowModels(bool on)
    {
        _main.PreviewModels = on;
        // These all follow from PreviewModels, so each is raised here.
        foreach (var p in new[]
                 { nameof(ShowModels), nameof(IsStick), nameof(IsWrestler), nameof(DrawModels), nameof(HasModelNote) })
            OnPropertyChanged(p);
        // No wrestlers read yet: they load in the background.
        if (on && (_attackerModel == null || _receiverModel == null))
            LoadModelsAsync();
        // Redrawn at once, with stick figures or the models already read. Models still loading are
        // drawn once they arrive.
        Update();
    }

    /// <summary>
    /// Reads the attires, once, and the wrestlers' models for the preview. A read whose choices
    /// changed while it ran is dropped.
    /// </summary>
    public async Task LoadModelsAsync()
    {
        try
        {
            // The list of attires is read once.
            if (Attires.Count == 0)
            {
                var attires = await _main.AttiresAsync();
                // Held true only while the list is filled and the first picks are made. The catch
                // clears it as well, so a failed read never leaves it set.
                _loadingAttires = true;
                foreach (var a in attires)
                    Attires.Add(a);
                AttackerAttire = attires.FirstOrDefault(a => a.Row == _main.PreviewAttacker)
                                 ?? attires.FirstOrDefault();
                // Without a saved choice, the receiver takes the second attire, or the attacker's
                // one if there is only one.
                ReceiverAttire = attires.FirstOrDefault(a => a.Row == _main.PreviewReceiver)
                                 ?? attires.Skip(1).FirstOrDefault() ?? AttackerAttire;
                _loadingAttires = false;
            }
            // Stick figures, or no attire to fall back on: nothing is read and the note stays as
            // it was.
            if (!ShowModels || AttackerAttire is not { } att || ReceiverAttire is not { } rec)
                return;
            ModelNote = "Reading the wrestlers' models…";
            // Which wrestler each is drawn as is part of the picture: a change while reading drops this read.
            var attackerModel = _main.PreviewAttackerModel;
            var receiverModel = _main.PreviewReceiverModel;
            // A model of the add-on that can be drawn is read by its folder; otherwise the game's attire.
            var am = await PreviewModelChoices.LoadAsync(_main,
                         PreviewModelChoices.Drawable(_main.Home, attackerModel) is { } custom
                             ? PreviewPick.Custom(custom.FolderName)
                             : PreviewPick.Game(att))
                     ?? await _main.ModelAsync(att.Chunk);
            var rm = await PreviewModelChoices.LoadAsync(_main,
                         PreviewModelChoices.Drawable(_main.Home, receiverModel) is { } r
                             ? PreviewPick.Custom(r.FolderName)
                             : PreviewPick.Game(rec))
                     ?? await _main.ModelAsync(rec.Chunk);
            // The choices are compared again after the awaits. A read started for other choices is
            // dropped, and only the read matching the current picks is kept.
            if (AttackerAttire != att || ReceiverAttire != rec
                || _main.PreviewAttackerModel != attackerModel
                || _main.PreviewReceiverModel != receiverModel)
                return;
            _attackerModel = am;
            _receiverModel = rm;
            ModelNote = "";
            // The context is rebuilt only once both models are in place.
            RebuildContext();
        }
        catch (Exception problem)
        {
            _loadingAttires = false;
            ModelNote = "The wrestlers' models couldn't be read: " + problem.Message;
        }
    }

    /// <summary>
    /// Poses the two wrestlers' models at the frame each role's animation is showing, placed where
    /// the role starts.
    /// </summary>
    private void UpdateModels()
    {
        // Without both models there is nothing to draw.
        if (!ShowModels || _attackerModel == null || _receiverModel == null)
        {
            Models = null;
            return;
        }
        var list = new List<PosedModel>();
        for (int i = 0; i < Animation.Roles.Count; i++)
        {
            var role = Animation.Roles[i];
            // A role loops only while both it and the preview loop.
            double clock = Timing.FrameAt(Picture, role.Speed, role.Loop && Loop, role.LastFrame, AsInGame);
            // The role's start, moved by the push at this picture.
            var start = Animation.StartAt(i, clock) with { Anchor = Animation.StartAt(i, clock).Anchor + PushAt(i, Picture) };
            // Even roles are the attacker's, odd ones the receiver's; an aerial move is all the attacker's.
            var wrestler = i % 2 == 0 || Part.Type == "aerial" ? _attackerModel : _receiverModel;
            var clip = ClipFor(role);
            var posed = PoseEngine.Sample(wrestler.Body, clip, clock);
            list.Add(ModelPose.Pose(wrestler, posed, clip, clock, start, EyesOf(role.Index)));
            // The close-up gets the index of the model just added.
            if (IsFaceTab && role.Index == FaceRole)
                UpdateCloseUp(list.Count - 1, posed, start, wrestler);
        }
        Models = list;
    }

    // ----- pose editing: moving the wrestler, which rewrites the key it is at -----

    /// <summary>Whether the clipboard holds a pose, and there is a wrestler to put it on.</summary>
    public bool CanPastePose => _poseClipboard != null && IsPoseTab;

    public IPoser? PoseInput => IsPoseTab ? this : null;
    public Skeleton Skeleton => _skeleton;

    /// <summary>The drawn wrestler being posed, for the viewport's ring: where the posed role sits
    /// among the drawn ones, or -1 off the pose tab.</summary>
    public int PosedIndex => IsPoseTab
        ? Animation.Roles.Select((r, i) => (r, i)).Where(p => p.r.Index == RoleIndex)
            .Select(p => p.i).DefaultIfEmpty(-1).First()
        : -1;

    /// <summary>Whether the wrestler is dragged right now.</summary>
    public bool PoseDragging { get; private set; }

    /// <summary>The clip as the drag in progress has changed it, for the role being posed; any
    /// other role's own clip.</summary>
    private Clip ClipFor(RoleAnimation r) => _poseClip != null && r.Index == _poseRole ? _poseClip : r.Clip;

    /// <summary>What the posing says, and where its key falls: either exists already, or a key is
    /// made at this frame.</summary>
    private void RefreshPoseText()
    {
        if (!IsPoseTab)
            return;
        var drawn = PosedIndex;
        var frame = KeyFrame;
        // Only a key already at this frame on the drawn role counts as existing.
        bool existing = drawn >= 0 && Animation.Roles[drawn].KeyFrames.Contains(frame);
        PosePicked = BodyParts.Of(PickedBone) is { } part
            ? $"Picked: {part.Name}, at frame {frame}"
            : "Click a body part on the wrestler";
        string how = PickedBone switch
        {
            (int)Bone.RightArm or (int)Bone.LeftArm =>
                "Drag the hand to move the arm with it; drag its ring to turn the hand on its own.",
            (int)Bone.RightLeg or (int)Bone.LeftLeg =>
                "Drag the foot to move the leg with it; drag its ring to turn the foot on its own.",
            (int)Bone.Hips => "Drag the hips over the floor, the arrow above them up or down, their ring to turn the whole body.",
            _ => "Drag to move.",
        };
        PoseHint = how + (existing ? $" It changes the key at frame {frame}." : " A key is made at this frame.");
        RefreshFrameRules();
        RefreshFillLine();
        RefreshFrames();
        // A frame that can't take a key says why instead.
        if (drawn >= 0 && FrameRefused(Animation.Roles[drawn], frame) is { } refused)
            PoseHint = refused;
        OnPropertyChanged(nameof(CanPastePose));
        RefreshPoseAngles();
    }

    /// <summary>Picks a body part of a drawn wrestler, and the role it belongs to.</summary>
    public void PickPart(int drawn, int bone)
    {
        if (drawn < 0 || drawn >= Animation.Roles.Count)
            return;
        var r = Animation.Roles[drawn];
        if (r.Index != RoleIndex)
            RoleIndex = r.Index;
        PickedBone = bone;
        RefreshPoseText();
        OnPropertyChanged(nameof(PosedIndex));
    }

    /// <summary>
    /// Starts moving a body part of a drawn wrestler, with the mouse at (x, y) on the canvas, at the
    /// frame the key is at; a frame that can't take a key stops it. The handle says what the drag
    /// does: move the part, lift the hips, or turn it by its ring.
    /// </summary>
    public void BeginPose(int drawn, int bone, ViewCamera cam, double x, double y,
                          PoseHandle handle = PoseHandle.Part)
    {
        if (!IsPoseTab || drawn < 0 || drawn >= Animation.Roles.Count || BodyParts.Of(bone) == null)
            return;
        if (Playing)
            Stop();
        PickPart(drawn, bone);
        var r = Animation.Roles[drawn];
        // A frame that can't take a key stops the drag before it starts.
        if (FrameRefused(r, Math.Clamp(KeyFrame, 0, r.LastFrame)) is { } refused)
        {
            _main.Message = refused;
            return;
        }
        _poseFrame = Math.Clamp(KeyFrame, 0, r.LastFrame);
        // Frame to picture: the frame times 100 over the speed, one earlier as in game, never
        // below 0. Frame 30 at speed 50 is picture 60, or 59 as in game. A speed of 0 gives
        // picture 0.
        double pictureAt = r.Speed > 0 ? Math.Max(0, _poseFrame * 100.0 / r.Speed - (AsInGame ? 1 : 0)) : 0;
        // Picture is only set when it really differs, so a rounding difference doesn't redraw.
        if (Math.Abs(pictureAt - Picture) > 1e-9)
            Picture = pictureAt;
        _poseRole = r.Index;
        _poseDrawn = drawn;
        _poseBone = bone;
        _poseStart = Animation.StartAt(drawn, _poseFrame) with
        {
            Anchor = Animation.StartAt(drawn, _poseFrame).Anchor + PushAt(drawn, Picture),
        };
        // The drag starts from the role's stored clip, not from a clip an earlier drag left
        // behind.
        _poseBase = PoseEngine.Sample(_skeleton, r.Clip, _poseFrame);
        _poseHandle = handle;
        _poseMoved = false;
        _poseSweep = 0;
        _poseX0 = x;
        _poseY0 = y;
        var basePosed = new EditPose(_skeleton, _poseBase);
        _poseBasePosed = basePosed.Posed;
        var sp0 = _poseStart.ToWorld(basePosed.Point(bone));
        // The mouse takes up where the part appeared to be, so the part stays put under it; the
        // angle where it is, so turning it by rings continues from there.
        _poseAngle = AngleAround(cam, sp0, x, y);
        // Without a hit on the part, the grab starts at the part's own place in the world.
        _poseGrab = Grab(cam, basePosed, x, y) ?? sp0;
        // The ring turns the body the way it lies on the screen, so the turn runs with the mouse in the viewport.
        var toward = EditPose.Norm(new(-cam.Forward.X, 0, -cam.Forward.Z));
        // Plus or minus one, from which side the camera looks, so dragging right turns the body
        // the same way on screen from either side.
        _poseTurnSign = EditPose.Dot(EditPose.Cross(new(0, 1, 0), toward), cam.Right) >= 0 ? 1 : -1;
        BeginDrag();
        PoseDragging = true;
    }

    /// <summary>Moves the picked body part to where the mouse is now. Each move builds on the start, so
    /// one picture is never turned several times on top of itself.</summary>
    public void DragPose(ViewCamera cam, double x, double y)
    {
        if (!PoseDragging)
            return;
        // Built fresh from the pose at the start on every move, with the whole offset or sweep
        // since then. Nothing accumulates from the last move.
        var posed = new EditPose(_skeleton, _poseBase);
        if (_poseBone == (int)Bone.Hips && _poseHandle == PoseHandle.Lift)
        {
            // The arrow lifts or lowers the hips only. KeepFeet keeps the legs planted where they are.
            var hit = Grab(cam, posed, x, y);
            // If the mouse misses the part, vertical pixels are scaled to world units by the hips'
            // depth over the focal length. Screen y grows downward, hence the minus: 20 pixels up
            // at depth 5 with focal 500 lifts the hips 0.2.
            double up = hit is { } p ? (p - _poseGrab).Y
                : -(y - _poseY0) * EditPose.Dot(_poseStart.ToWorld(posed.Point((int)Bone.Hips)) - cam.Eye, cam.Forward) / cam.Focal;
            posed.Move((int)Bone.Hips, new(0, up, 0));
            KeepFeet(posed);
        }
        else if (_poseBone == (int)Bone.Hips && _poseHandle == PoseHandle.Ring)
        {
            // Turns the whole body about the vertical, the feet kept where they are.
            posed.Turn((int)Bone.Hips, new(0, 1, 0), _poseTurnSign * (x - _poseX0) * 0.5);
            KeepFeet(posed);
        }
        else if (BodyParts.Limb(_poseBone) is (var start, var mid, var end) && _poseHandle == PoseHandle.Part)
        {
            var hit = Grab(cam, posed, x, y);
            if (hit is not { } p)
                return;
            // The part moves by the mouse's offset from where it was grabbed, then is turned back
            // into clip space for the reach.
            var want = _poseStart.ToWorld(posed.Point(end)) + (p - _poseGrab);
            posed.Reach(start, mid, end, ToClip(want));
            // The hand or foot keeps the turn it had in the world, so only its place changes.
            posed.KeepWorldTurn(end, _poseBasePosed.World[end]);
        }
        else if (_poseBone == (int)Bone.Hips)
        {
            var hit = Grab(cam, posed, x, y);
            if (hit is not { } p)
                return;
            // The hips follow the mouse over the floor.
            posed.Move((int)Bone.Hips, ToClipDirection(p - _poseGrab));
            KeepFeet(posed);
        }
        else
        {
            // Any other part turns about the line from the eye to it.
            var sp = _poseStart.ToWorld(posed.Point(_poseBone));
            double angle = AngleAround(cam, sp, x, y);
            // The turn since the last move, reduced to the shorter way round, and added on: no jump at the seam.
            double delta = angle - _poseAngle;
            // Reduces the step to the shorter way round. Going from 179 to -179 gives a delta of
            // -358; Math.Round(-358 / 360) is -1, so the delta becomes 2 rather than a jump of
            // nearly a full turn.
            delta -= 360 * Math.Round(delta / 360);
            _poseSweep += delta;
            _poseAngle = angle;
            // The whole sweep since the start is applied, not just this step's delta.
            posed.Turn(_poseBone, ToClipDirection(sp - cam.Eye), _poseSweep);
        }
        // A move that changes no bone leaves the clip being dragged as it was and skips the
        // redraw.
        var edits = posed.ChangedFrom(_poseBase);
        if (edits.Count == 0)
            return;
        try
        {
            var r = Animation.Roles[_poseDrawn];
            _poseClip = ClipWriter.SetPose(r.Clip, _skeleton, _poseFrame, edits);
            // Writing the clip here makes a pose the format refuses fail during the drag. The
            // catch then drops the whole drag.
            ClipWriter.Write(_poseClip, _skeleton);
            _poseMoved = true;
        }
        catch (FormatError problem)
        {
            _main.Message = problem.Message;
            // A refused pose ends the drag with nothing kept.
            CancelPose();
            return;
        }
        Update();
    }

    /// <summary>Lets go of the part, and keeps what the drag changed in the role's animation.</summary>
    public void EndPose()
    {
        if (!PoseDragging)
            return;
        PoseDragging = false;
        // Kept only if some move changed the pose, and only for a role still in the part.
        if (_poseMoved && _poseClip != null && _poseRole >= 0 && _poseRole < Part.Roles.Count)
        {
            var r = Part.Roles[_poseRole];
            r.Bin = ClipWriter.Replace(r.Bin, _poseClip, _skeleton);
            PosedAt(r, _poseFrame);
            // The entry for this file leaves _clips, as Bin no longer holds the bytes it came
            // from.
            _clips.Remove(r.BinFile);
        }
        _poseClip = null;
        EndDrag();
        RefreshPoseText();
    }

    /// <summary>Lets go without keeping the change: back to the animation as it was.</summary>
    public void CancelPose()
    {
        if (!PoseDragging)
            return;
        PoseDragging = false;
        _poseClip = null;
        EndDrag();
        Update();
    }

    /// <summary>
    /// Poses a bone without the mouse, through the same steps a drag takes: an offset moves a hand,
    /// a foot or the hips; an axis and degrees turn the hips or any other part.
    /// </summary>
    public void PoseForTest(int bone, Vec3d axisOrOffset, double degrees = 0,
                            PoseHandle handle = PoseHandle.Part)
    {
        // The same lookup as PosedIndex, done before the pose tab is checked.
        int drawn = Animation.Roles.Select((r, i) => (r, i)).Where(p => p.r.Index == RoleIndex)
            .Select(p => p.i).DefaultIfEmpty(-1).First();
        if (!IsPoseTab || drawn < 0)
            return;
        var r = Animation.Roles[drawn];
        PickPart(drawn, bone);
        if (FrameRefused(r, Math.Clamp(KeyFrame, 0, r.LastFrame)) is { } refused)
        {
            _main.Message = refused;
            return;
        }
        _poseFrame = Math.Clamp(KeyFrame, 0, r.LastFrame);
        _poseRole = r.Index;
        _poseDrawn = drawn;
        _poseBone = bone;
        _poseBase = PoseEngine.Sample(_skeleton, r.Clip, _poseFrame);
        _poseHandle = handle;
        BeginDrag();
        PoseDragging = true;
        var posed = new EditPose(_skeleton, _poseBase);
        _poseBasePosed = posed.Posed;
        if (bone == (int)Bone.Hips && handle == PoseHandle.Ring)
        {
            posed.Turn(bone, new(0, 1, 0), degrees);
            KeepFeet(posed);
        }
        else if (BodyParts.Limb(bone) is (var start, var mid, var end) && handle == PoseHandle.Part)
        {
            // The offset is in the clip's own space: there is no camera here, so no mouse grab and
            // no conversion from the world.
            posed.Reach(start, mid, end, posed.Point(end) + axisOrOffset);
            posed.KeepWorldTurn(end, _poseBasePosed.World[end]);
        }
        else if (bone == (int)Bone.Hips)
        {
            posed.Move(bone, axisOrOffset);
            KeepFeet(posed);
        }
        else
        {
            posed.Turn(bone, axisOrOffset, degrees);
        }
        // Unlike BeginPose, playback isn't stopped and the picture isn't moved to the key.
        _poseClip = ClipWriter.SetPose(r.Clip, _skeleton, _poseFrame, posed.ChangedFrom(_poseBase));
        _poseMoved = true;
        // Committed through EndPose, the same way a mouse drag is kept.
        EndPose();
    }

    /// <summary>Copies the pose the posed role has at the current key frame.</summary>
    [RelayCommand]
    public void CopyPose()
    {
        if (!IsPoseTab || PosedRole() is not { } r)
            return;
        // The frame is held inside the role's frames before the pose is taken.
        int frame = Math.Clamp(KeyFrame, 0, r.LastFrame);
        _poseClipboard = PoseKeys.Take(r.Clip, _skeleton, frame);
        _main.Message = $"The pose at frame {frame} copied ({r.Role}). Paste it on any frame, of this animation or another.";
        OnPropertyChanged(nameof(CanPastePose));
    }

    /// <summary>Puts the copied pose on the current key frame.</summary>
    [RelayCommand]
    public void PastePose()
    {
        if (_poseClipboard is { } c)
            PutPose(c, "pasted");
    }

    /// <summary>Puts the copied pose, mirrored, on the current key frame.</summary>
    [RelayCommand]
    public void PasteMirrored()
    {
        if (_poseClipboard is { } c)
            PutPose(PoseKeys.Mirror(c), "pasted mirrored");
    }
}
