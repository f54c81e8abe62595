using System.Collections.ObjectModel;
using Alrovio.App.Services;
using Alrovio.Core.Pose;
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>What the sheet is showing.</summary>
public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    /// <summary>The bone figures on the POSE tab, one row for each turn kind of the bone in the
    /// correcting screen. They are not a separate copy of the pose: each one reads the bone out of
    /// the pose at this frame, and moving one cuts a moment only the bone the row names, with the
    /// character staying where the picture put it. The column shows nothing but a tab until a
    /// bone is picked.</summary>
    public ObservableCollection<AngleRow> PoseAngles { get; } = [];

    /// <summary>Whether the column has anything in it.</summary>
    public bool HasPoseAngles => PoseAngles.Count > 0;

    /// <summary>Fills the column for the bone picked on the POSE tab: one row per turn kind the
    /// bone has, and for the hips three rows for their place as well. The rows are built again
    /// only when the role or the bone changes, and read again at the key frame every time.</summary>
    private void RefreshPoseAngles() {
        // There is only a role while the POSE tab shows. There is no part without a role, without
        // a picked bone, or when the role's index lies past Part.Roles.
        RoleAnimation? role = IsPoseTab ? PosedRole() : null;
        BodyPart? part = role != null &&
            BodyParts.Of(PickedBone) is { } found && role.Index < Part.Roles.Count ? found : null;
        if (part is null) {
            // The column is cleared and HasPoseAngles raised only when there were rows. _anglesFor
            // is reset so the rows are built again the next time a bone is picked.
            if (PoseAngles.Count > 0) { PoseAngles.Clear(); _anglesFor = null; OnPropertyChanged(nameof(HasPoseAngles)); }
            return;
        }
        int bone = part.Value.Bone;
        // Rows are rebuilt only for a new role or bone. Otherwise the same rows are kept, and only
        // their values are read again below.
        if (_anglesFor != (role!.Index, bone)) {
            PoseAngles.Clear();
            foreach (var (axis, unit) in BodyParts.Turns(bone)) {
                string label = unit;
                PoseAngles.Add(new AngleRow {
                    Label = label,
                    Unit = "°",
                    // Half a degree a step.
                    Step = 0.5,
                    Set = (row, v) => SetTurn(row, bone, axis, v),
                    Tip = $"Its {"xyz"[axis]} angle, in degrees. Type a number, or drag the name " +
                        $"left or right.",
                });
            }
            // Bone 1 is the hips. They have named values, not parts of a turn, so they get rows
            // of their own beyond the ones BodyParts.Turns gives them.
            if (bone == 1)
                foreach (var (axis, label) in new (int, string)[] { (0, "Across"), (1, "Height"), (2, "Forward") }) {
                    int a = axis;
                    PoseAngles.Add(new AngleRow {
                        Label = label,
                        Unit = "", Step = 0.05,
                        Set = (row, v) => SetHipsPlace(row, a, v),
                        Tip = "Where the hips stand in the animation (the original units). " +
                            "Type a number, or drag the name left or right.",
                    });
                }
            _anglesFor = (role.Index, bone);
            // The title names the part the rows are for.
            PoseAnglesTitle = "TURNS" + (bone == 1 ? " AND PLACE" : "") + " · " + part.Value.Name.ToUpperInvariant();
            OnPropertyChanged(nameof(HasPoseAngles));
        }
        // A KeyFrame past the clip reads the clip's last frame.
        int frame = Math.Clamp(KeyFrame, 0, role.LastFrame);
        double[] euler = Readable(ClipWriter.RotationAt(role.Clip, _skeleton, frame, bone));
        var turns = BodyParts.Turns(bone);
        // The loop stops at whichever is shorter, the turns or the rows.
        for (int i = 0; i < turns.Count && i < PoseAngles.Count; i++)
            PoseAngles[i].Show(Math.Round(euler[turns[i].Item1] * 180 / Math.PI * 10) / 10);
        if (bone == 1) {
            var sampled = PoseEngine.Sample(_skeleton, role.Clip, frame)[bone];
            if (sampled is BonePose hip) {
                // Indexes 3 to 5 rely on the hips having exactly three turn rows ahead of the
                // three place rows appended in the rebuild.
                PoseAngles[3].Show(hip.Position.X);
                PoseAngles[4].Show(hip.Position.Y);
                PoseAngles[5].Show(hip.Position.Z);
            }
        }
    }

    /// <summary>A turn read in the numbers a player is told. The same turn can be read two ways,
    /// and whichever of the two readings is the less said is the one shown, so a forearm bent two
    /// degrees says so rather than running round until it reads -178, where a drag then has
    /// nothing left both ways.</summary>
    private static double[] Readable(Key k) {
        // The key's units over 4096 give radians, which Wrap then holds against π.
        double x = k.X / 4096.0, y = k.Y / 4096.0, z = k.Z / 4096.0;
        // (x+π, π−y, z+π) is the same turn read the other way. For x=3.0, y=0.1, z=3.0 it gives
        // about (−0.14, 3.04, −0.14), whose sum of squares is 9.29 against 18.01, so that reading
        // is shown. On a tie the stored reading stays.
        double nx = Wrap(x + Math.PI), ny = Wrap(Math.PI - y), nz = Wrap(z + Math.PI);
        return nx * nx + ny * ny + nz * nz < x * x + y * y + z * z
            ? [nx, ny, nz]
            : [x, y, z];
    }

    /// <summary>Put a value back inside the representation the turn is stored in.</summary>
    private static double Wrap(double a) {
        const double Tau = Math.PI * 2;
        // C#'s % keeps the sign of a, so a is within (−2π, 2π) here and comes out within (−π, π].
        // For example, 4 becomes 4 − 2π ≈ −2.283.
        a %= Tau;
        if (a <= -Math.PI) return a + Tau;
        if (a > Math.PI) return a - Tau;
        return a;
    }

    /// <summary>Bone <paramref name="bone"/> corrected on one axis, and the rest of it left as the
    /// pose has them: in the numbers it is read in, as <see cref="Readable"/> gives them.
    /// The value comes in degrees.</summary>
    private void SetTurn(AngleRow row, int bone, int axis, double degrees) {
        RoleAnimation? role = PosedRole();
        if (role == null) { return; }
        int frame = Math.Clamp(KeyFrame, 0, role.LastFrame);
        var key = ClipWriter.RotationAt(role.Clip, _skeleton, frame, bone);
        double[] euler = Readable(key);
        // Only the named axis changes. The other two keep the values Readable gave, which may be
        // the other reading of the turn than the one stored.
        euler[axis] = Wrap(degrees * Math.PI / 180.0);
        // Stored back into the representation the bone has in this role, so the sweep
        // reads it as it was read.
        var put = GameAngles.ToKey(frame, Quat.FromEuler(euler[0], euler[1], euler[2]), key);
        PutTyped(row, role, frame, bone, put, null);
    }

    /// <summary>The hips moved to where the row says, keeping their turn, in that axis.</summary>
    private void SetHipsPlace(AngleRow row, int axis, double value) {
        RoleAnimation? role = PosedRole();
        if (role?.Index is null ||
            PoseEngine.Sample(_skeleton, role.Clip, Math.Clamp(KeyFrame, 0, role.LastFrame))[1] is not BonePose b) return;
        var p = b.Position;
        // The other two axes keep the sampled place.
        p = axis switch { 0 => p with { X = value }, 1 => p with { Y = value }, _ => p with { Z = value } };
        PutTyped(row, role, Math.Clamp(KeyFrame, 0, role.LastFrame), 1, null, p);
    }

    /// <summary>Writes a typed turn or place of one bone into the role at the frame: playback
    /// stops, a frame the role refuses is told and the column put back, the picture moves to the
    /// frame, and the new pose is written as one change of the row.</summary>
    private void PutTyped(AngleRow row, RoleAnimation r, int frame, int bone, Key? turn, Vec3d? place) {
        // Playback stops first so the frame doesn't move under the edit.
        if (Playing) { Stop(); }
        if (FrameRefused(r, frame) is { } refused) {
            // A frame the role refuses is told as one and the column taken back.
            _main.Message = refused;
            // The row goes back to its own value, and the whole column is read again from the
            // pose.
            row.Show(row.Value);
            RefreshPoseAngles();
            return;
        }
        // For frame 30 at Speed 50 the picture is 60, or 59 when AsInGame; it is never below 0.
        // The picture is set only when it differs, so an unchanged spot raises nothing.
        double p = Math.Max(0, frame * 100.0 / r.Speed - (AsInGame ? 1 : 0));
        if (Math.Abs(p - Picture) > 1e-9) {
            Picture = p;
        }
        var role = Part.Roles[r.Index];
        byte[] next;
        try {
            // The clip is read fresh from the role's bin rather than taken from r.Clip.
            var clip = Clip.Read(role.Bin, _skeleton);
            var at = PoseEngine.Sample(_skeleton, clip, frame);
            var e = new EditPose(_skeleton, at);
            // Posed is captured before anything moves, so KeepFeet has the feet as they were.
            var posed = e.Posed;
            // The turn first, then the place.
            if (turn is Key k) {
                e.SetRotation(bone, Quat.FromEuler((double)k.X / 4096.0, (double)k.Y / 4096.0, (double)k.Z / 4096.0));
            }
            // The place is moved by the difference from where the bone is now.
            if (place is Vec3d pl && at[bone] is BonePose was) {
                // Move takes a difference, not a place: the bone going from 2 to 5 on an axis
                // moves by 3 there.
                e.Move(bone, pl - was.Position);
            }
            // With the hips moved, the feet are kept where they were when that is asked for.
            if (bone == 1 && FeetStayPut)
                e.KeepFeet(posed);
            var edits = e.ChangedFrom(at);
            // When no bone changed, nothing is written, no record is made and the pose text is
            // left as it was.
            if (edits.Count == 0) {
                return;
            }
            // The changed bones are written at this frame, and a typed turn kept as its key.
            var next2 = ClipWriter.SetPose(clip, _skeleton, frame, edits);
            if (turn is Key tk)
                next2 = ClipWriter.WithRotationKey(next2, bone, tk);
            next = ClipWriter.Replace(role.Bin, next2, _skeleton);
        }
        catch (FormatError e) {
            // Told rather than crashed.
            _main.Message = e.Message;
            return;
        }
        // The row is passed to EditValue together with the change, the way CameraChange passes its
        // merge object, and the bin is swapped inside that change.
        EditValue(row, () => {
            role.Bin = next;
            PosedAt(role, frame);
        });
        RefreshPoseText();
    }


    // --- Arena editor tab ---

    /// <summary>The row with this label, or none.</summary>
    public AngleRow? PoseAngle(string label) => PoseAngles.FirstOrDefault(a => a.Label == label);

    /// <summary>Whether the preview draws the lines instead of an arena.</summary>
    public bool IsLines => !_main.PreviewArena;

    /// <summary>Whether the preview draws an arena.</summary>
    public bool IsArena => _main.PreviewArena;

    /// <summary>Both shapes, by the names a player has for them.</summary>
    public IReadOnlyList<string> ArenaNames => ArenaRing.Names;

    /// <summary>A note only when an arena is what is shown.</summary>
    public bool HasArenaNote => ArenaNote.Length > 0 && IsArena;

    /// <summary>The arena by the name it has in the game's own list.</summary>
    public string ArenaName {
        // PreviewVenue has to stay a valid index into ArenaRing.Names.
        get => ArenaRing.Names[_main.PreviewVenue];
        set {
            int venue = ArenaNames.ToList().IndexOf(value);
            // A name that isn't in the list (IndexOf gives -1) or the venue already set does
            // nothing.
            if (venue < 0 || venue == _main.PreviewVenue) { return; }
            _main.PreviewVenue = venue;
            OnPropertyChanged(nameof(ArenaName));
            // The load is not awaited. LoadArenaAsync catches its own failures and puts them in
            // the note.
            _ = LoadArenaAsync();
        }
    }

    /// <summary>Whether the preview draws its guides.</summary>
    public bool Guides {
        get => _main.PreviewGuides;
        set {
            _main.PreviewGuides = value;
            OnPropertyChanged(nameof(Guides));
        }
    }

    [RelayCommand]
    private void ShowLines() => SetShowArena(false);

    [RelayCommand]
    private void ShowArena() => SetShowArena(true);

    /// <summary>Lines or an arena, and which arena when one is named.</summary>
    public Task ChooseArena(bool on, int? venue = null) {
        // The venue is set before the switch so the load reads the new one.
        if (venue is int v) { _main.PreviewVenue = v; }
        return SetShowArena(on);
    }

    /// <summary>Switches the preview between the lines and an arena, and reads the arena.</summary>
    private Task SetShowArena(bool on) {
        _main.PreviewArena = on;
        // All four read PreviewArena, so they are raised together.
        foreach (string name in new[] { nameof(IsLines), nameof(IsArena), nameof(HasArenaNote), nameof(ArenaName) }) {
            OnPropertyChanged(name);
        }
        Update();
        OnPropertyChanged(nameof(HasPushNote));
        return LoadArenaAsync();
    }

    /// <summary>Reads the arena the preview is set to, saying so while it takes time; an answer
    /// that comes back after the choice has changed is dropped.</summary>
    public async Task LoadArenaAsync() {
        if (!_main.PreviewArena) {
            Arena = null;
            ArenaNote = "";
            return;
        }
        // The venue is taken before the await so a late answer can be checked against the choice
        // as it is now.
        int venue = _main.PreviewVenue;
        try {
            var reading = _main.ArenaAsync(venue);
            // A read that has already finished never shows the "Reading" note.
            if (!reading.IsCompleted) {
                ArenaNote = "Reading " + ArenaRing.Names[venue] + "…";
            }
            var arena = await reading;
            // A stale answer leaves the arena and the note to the load that replaced it.
            if (!_main.PreviewArena || _main.PreviewVenue != venue) { return; }
            Arena = arena;
            ArenaNote = "";
        }
        catch (Exception e) {
            Arena = null;
            ArenaNote = "The arena couldn't be read: " + e.Message;
        }
    }

    /// <summary>Whether the part is a scene with a camera of its own.</summary>
    public bool HasSceneCamera => Part.Type is "intro" or "victory";

    /// <summary>Whether the camera tab is showing.</summary>
    public bool IsCameraTab => Tab == "camera";

    [RelayCommand]
    private void TabCamera() => Tab = "camera";

    /// <summary>This sheet as the camera editor, only while the camera tab of a scene is showing.</summary>
    public ICameraEditor? CameraInput => !IsCameraTab || !HasSceneCamera ? null : this;

    public bool CameraStepSmall => !CameraBigSteps;

    public string CameraStepWords => CameraBigSteps ? "NUDGE · BIG STEPS" : "NUDGE · SMALL STEPS";

    public bool HasCameraWarning => CameraWarning.Length > 0;

    /// <summary>Which corners a shot's other shape might be taken in, set when the sheet is
    /// opened and read by the window to lay out the copying panel.</summary>
    public ObservableCollection<CornerCopy> CopyCorners { get; } = [];

    /// <summary>One corner a camera is kept for, and what the copy says to it.</summary>
    public ObservableCollection<CornerChip> CornerChips { get; } = [];

    /// <summary>Whether a shot is being held for a key which has not been taken yet. The window
    /// lights its save control while this is on.</summary>
    public bool HasPendingShot => _pending is not null;

    /// <summary>Whether the sheet has a key at the showing frame.</summary>
    private bool OnAKey() {
        var path = CameraPath(false);
        // Keys are written on whole frames, so within half a frame matches exactly one frame.
        return path is not null && Keys(path).Any(k => Math.Abs(k.Frame - CameraFrame) < 0.5);
    }

    /// <summary>Whether the window has picked the key at the frame now showing, whose
    /// camera the sheet holds, so a change targets it rather than the curve at that frame.</summary>
    private bool OnPickedKey()
        => _pickedCamera is double f && Math.Abs(f - CameraFrame) < 0.5 && OnAKey();

    /// <summary>The window's picking of a camera key: show the frame it named and
    /// hold that key, so a change ADJUSTS the drawn key rather than falling between two keys
    /// and inserting a new one.</summary>
    public void PickCameraKeyAt(double frame) {
        SeekPicture(frame);
        // Rounded the same way CameraFrame rounds Picture, so the two compare.
        _pickedCamera = Math.Round(frame);
        Update();
    }

    /// <summary>Hold a changed shot until the key is taken: the first touch notes whether
    /// there was a key at this frame, and every change after it is taken on the held shot
    /// itself, at memory speed.</summary>
    private void Pend(Func<PathKey, PathKey> change) {
        // A held shot is kept only for the frame it was made at. On another frame the hold starts
        // over from the path's shot there, or from a new one.
        var shot = _pending is PathKey k && Math.Abs(k.Frame - CameraFrame) < 0.5
            ? k
            : KeyHere() ?? NewKey();
        // _pendingOnKey is noted only on the first touch of a hold.
        if (_pending is null) { _pendingOnKey = OnAKey(); }
        _pending = change(shot);
        OnPropertyChanged(nameof(HasPendingShot));
        Update();
    }

    /// <summary>The shot a frame with no key starts from: the view's, or a back view of the bout.</summary>
    private PathKey NewKey() {
        var s = StartingShot();
        return new PathKey(CameraFrame, s.Eye, s.Aim, s.Roll, s.Fov);
    }

    /// <summary>One change to the showing frame's shot: held while the picked key is not the
    /// one showing, and applied at once on the picked key. A drag's repeats are merged into one
    /// record.</summary>
    private void CameraChange(Func<PathKey, PathKey> change, object? merge = null) {
        if (Playing) { Stop(); }
        if (!OnPickedKey()) {
            Pend(change);
            return;
        }
        // With a merge object, repeats of the same drag join one record; without one, each change
        // is its own record.
        if (merge is not null) { EditValue(merge, () => ChangeKeyHere(change)); }
        else { Change(() => ChangeKeyHere(change)); }
        Update();
    }

    /// <summary>Write the held shot as one record: the key at this frame takes it, or one is
    /// made there.</summary>
    [RelayCommand]
    private void AddPendingShot() {
        if (_pending is not PathKey shot) { return; }
        // Read before the write, so the message says whether a key was added or replaced.
        bool was = OnAKey();
        _pending = null;
        OnPropertyChanged(nameof(HasPendingShot));
        // The key just written is the picked one, so the next change goes to it.
        _pickedCamera = CameraFrame;
        // The held shot takes the frame of the key found at this frame, or the new key's frame.
        Change(() => ChangeKeyHere(path => shot with { Frame = path.Frame }));
        _main.Message = !was
            ? $"A camera key added at frame {CameraFrame}."
            : $"The camera key at frame {CameraFrame} has this shot now.";
    }

    /// <summary>Put a shot back as the view found it, and keep none of the changes.</summary>
    [RelayCommand]
    private void DiscardPendingShot()
    {
        _pending = null;
        OnPropertyChanged(nameof(HasPendingShot));
        Update();
    }

    /// <summary>The two ways the camera can be viewed.</summary>
    [RelayCommand]
    private void SeeThrough() => CameraThrough = true;

    [RelayCommand]
    private void SeeOutside() => CameraThrough = false;

    /// <summary>The size of the arrows' steps.</summary>
    [RelayCommand]
    private void StepsSmall() => CameraBigSteps = false;

    [RelayCommand]
    private void StepsBig() => CameraBigSteps = true;

    /// <summary>The <c>path</c> array of the showing role's camera: the scene's own, of the
    /// scene's corner, and the victory's, an array of its own. Making the
    /// array is an edit, reading it is not.</summary>
    private JsonArray? CameraPath(bool make = false) {
        // The camera settings live on the first role only. No scene camera or no roles gives no
        // path.
        if (!HasSceneCamera || Part.Roles.Count == 0) { return null; }
        var kit = Part.Roles[0].Settings;
        if (Part.Type == "victory") {
            // A victory keeps its keys in an array right under "camera". Other scenes keep an
            // object there, with one array for each corner name.
            if (kit["camera"] is JsonArray own) { return own; }
            if (!make) { return null; }
            kit["camera"] = new JsonArray();
            // It is read back from kit so the caller gets the node that now sits in the settings.
            return (JsonArray)kit["camera"]!;
        }
        if (kit["camera"] is not JsonObject scene) {
            if (!make) { return null; }
            kit["camera"] = scene = [];
        }
        // IntroCorner is clamped into 0 to 3 before it names a corner.
        string corner = Spec.Corners[Math.Clamp(IntroCorner, 0, 3)];
        if (scene[corner] is JsonArray path) { return path; }
        if (!make) { return null; }
        scene[corner] = path = [];
        return path;
    }

    /// <summary>The keys of a path, in frame order.</summary>
    private static List<PathKey> Keys(JsonArray path) => path.OfType<JsonObject>()
        .Select(PathKey.Read)
        .OrderBy(k => k.Frame)
        .ToList();

    /// <summary>One key as the path stores it.</summary>
    private static JsonObject Write(PathKey k)
        // The frame, the two points to four decimals, and the roll and the lens to three.
        => new() {
            ["frame"] = (long)Math.Round(k.Frame),
            ["eye"] = new JsonArray(Math.Round(k.Eye.X, 4), Math.Round(k.Eye.Y, 4), Math.Round(k.Eye.Z, 4)),
            ["looks at"] = new JsonArray(Math.Round(k.At.X, 4), Math.Round(k.At.Y, 4), Math.Round(k.At.Z, 4)),
            ["roll"] = Math.Round(k.Roll, 3),
            ["field of view"] = Math.Round(k.Fov, 3),
        };

    /// <summary>
    /// Math.Round rounds halves to even: 12.5 shows frame 12, and 13.5 shows frame 14.
    /// </summary>
    private int CameraFrame => (int)System.Math.Round(this.Picture);

    /// <summary>Changes the key at the showing frame, or makes one there from the shot the path
    /// has at that frame. Every key is read and written back in frame order, and a path the kit
    /// does not have yet is made.</summary>
    private void ChangeKeyHere(Func<PathKey, PathKey> change) {
        var path = CameraPath(make: true);
        if (path is null) { return; }
        var keys = Keys(path);
        int at = CameraFrame;
        int i = keys.FindIndex(k => Math.Abs(k.Frame - at) < 0.5);
        PathKey shot;
        if (i >= 0) { shot = keys[i]; }
        else {
            // A new key starts from the shot the path already has at that frame, so adding it
            // doesn't move the camera. With no keys yet it starts from StartingShot.
            var before = keys.Count > 0 ? PathKey.Sample(keys, at) : StartingShot();
            shot = new PathKey(at, before.Eye, before.Aim, before.Roll, before.Fov);
        }
        var changed = change(shot);
        if (i >= 0) { keys[i] = changed; }
        else { keys.Add(changed); }
        // The whole array is written again in frame order, so entries Keys skipped are gone
        // afterwards.
        path.Clear();
        foreach (var k in keys.OrderBy(k => k.Frame)) { path.Add(Write(k)); }
    }

    /// <summary>The shot the first key is made from: where the player's view is, or, for a scene's
    /// own camera which the player has not been in, well behind and above the first wrestler
    /// drawn.</summary>
    private CameraShot StartingShot() {
        if (_haveView) { return new CameraShot(_viewEye, _viewTarget, 40, 0); }
        // With nothing drawn, the point aimed at is (0, 20, 0). The eye is set 6 up and 60 along z
        // from it.
        var head = Drawn is { Count: > 0 } f ? f[0].Points[1] : new Vec3d(0, 20, 0);
        return new CameraShot(head + new Vec3d(0, 6, 60), head, 40, 0);
    }

    /// <summary>The shot the path has at the showing frame: the one the camera
    /// interpolates to between two keys. <c>null</c> where nothing has been made yet.</summary>
    private PathKey? KeyHere() {
        var path = CameraPath(false);
        if (path is null) { return null; }
        var keys = Keys(path);
        if (keys.Count == 0) { return null; }
        var s = PathKey.Sample(keys, CameraFrame);
        return new PathKey(CameraFrame, s.Eye, s.Aim, s.Roll, s.Fov);
    }

    /// <summary>A point turned about an axis through the origin, Rodrigues's.</summary>
    private static Vec3d Turn(Vec3d v, Vec3d axis, double degrees) {
        double t = degrees * Math.PI / 180.0;
        var k = EditPose.Norm(axis);
        double c = Math.Cos(t), s = Math.Sin(t);
        // Turning (1,0,0) about (0,1,0) by 90° gives (0,0,−1).
        return v * c + EditPose.Cross(k, v) * s + k * (EditPose.Dot(k, v) * (1 - c));
    }

    /// <summary>The camera shot with its eye moved round its point of aim: across, about the
    /// world's up, and over, about the view's horizontal axis, stopping short of looking
    /// straight up or down. The point of aim stays where the key put it.</summary>
    internal static PathKey Orbit(PathKey k, double across, double up) {
        var out_ = k.Eye - k.At;
        out_ = Turn(out_, new Vec3d(0, 1, 0), -across);
        // The horizontal axis is up × out; it has no length when the eye is straight above or
        // below the aim, and then the tilt is skipped.
        var horizontal = EditPose.Norm(EditPose.Cross(new Vec3d(0, 1, 0), out_));
        if (horizontal.Length > 1e-6) {
            // A tilt is refused whole rather than clipped. Within about 5.7° of straight up or
            // down (cos 5.7° ≈ 0.995), or past the top, the eye stays where the turn across left
            // it.
            var cand = Turn(out_, horizontal, up);
            // Neither the view turning over nor the sight line passing through its vertical.
            if (Math.Abs(cand.Y) < 0.995 * cand.Length &&
                EditPose.Dot(new Vec3d(cand.X, 0, cand.Z), new Vec3d(out_.X, 0, out_.Z)) > 0)
                out_ = cand;
        }
        return k with { Eye = k.At + out_ };
    }
}
