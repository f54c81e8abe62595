/*
 * Builds and shows the face and hand pose pictures for a wrestler, the notes on placeholder or
 * switched-off clips, a face close-up camera, and the "filling in" settings kept in the document's
 * notes. LoadPosePicturesAsync draws any missing pictures off the UI thread into the _posePictures
 * cache, keyed by model, pose column and number; RefreshFaceHands then fills the picture lists
 * from that cache and marks the pose in force at the current key frame. The fill settings live in
 * a JSON object per part and role, under Doc.Notes[FillKey]. ShowFill copies them into the bound
 * properties, SetFill writes them back, and RefreshFillLine explains what filling does at the
 * current frame.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.App.Services;
using Alrovio.App.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    /// <summary>
    /// Skeleton passed to Clip.Read when the shared stance clip is parsed.
    /// </summary>
    private readonly Skeleton _skeleton;

    private async Task LoadPosePicturesAsync()
    {
        try
        {
            // Attires may still be empty when the face tab first opens, so the models are loaded
            // before a role's attire is looked up.
            if (Attires.Count == 0) await LoadModelsAsync();
            var attire = AttireForRole(FaceRole);
            if (attire is null)
            {
                PicturesNote = "Pick the wrestlers in the view bar to see the pictures.";
                return;
            }

            // Stance clip A101 is read once and reused for every model. The game object is locked
            // while its clip bytes are read, and shared clip names are numbered from 10000.
            var model = await _main.ModelAsync(attire.Chunk);

            if (_stanceClip is null)
            {
                var (g, _, _) = await _main.LoadGameAsync();
                lock (g)
                    _stanceClip = Clip.Read(g.ClipBytes(10000 + g.SharedClipNames.ToList().IndexOf("A101")), _skeleton);
            }
            var stance = _stanceClip;
            // Face count is the last frame of the pose track on the piece whose rig uses the face
            // column. If there is no such piece, 10 is assumed.
            var faces = model.Pieces.FirstOrDefault(p => p.Rig?.Shift == PoseWords.Face)?.Rig?.Poses?.LastFrame ?? 10;

            // Every face and every hand, not just the keyed ones.
            var needed = new List<(int Col, int N)>();
            // At least 12 face slots are asked for, but each number is clamped to the model's
            // count. With faces = 8, numbers 9 to 12 all become 8, and the Distinct below
            // collapses them.
            for (var n = 1; n <= Math.Max(faces, 12); n++) needed.Add((PoseWords.Face, Math.Min(n, faces)));
            for (var n = 1; n <= 21; n++) { needed.Add((PoseWords.LeftHand, n)); needed.Add((PoseWords.RightHand, n)); }

            // Eye and lip details are only drawn for intros, victories, Blazin' taunts, or when
            // RefreshFaceHands has set ShowEyesAndLips.
            var intro = Part.Type is "intro" or "victory" || IsBlazinTaunt || ShowEyesAndLips;
            var details = new List<(int Col, int N)>();

            // Details are kept apart from the faces and hands, and drawn after them.
            if (intro)
            {
                // Eye details use column -1, with numbers 0 to 8 and 100 to 108.
                for (var i = 0; i < 9; i++) { details.Add((-1, i)); details.Add((-1, i + 100)); }
                for (var i = 1; i <= 11; i++) details.Add((PoseWords.Lips, i));
            }

            // Only pictures absent from the cache are drawn, so reopening the same model costs
            // nothing.
            var missing = needed.Distinct().Where(k => !_posePictures.ContainsKey((model, k.Col, k.N))).ToList();
            var missingDetails = details.Where(k => !_posePictures.ContainsKey((model, k.Col, k.N))).ToList();
            if (missing.Count > 0 || missingDetails.Count > 0)
            {
                PicturesNote = $"Drawing {attire.Name}'s faces and hands…";
                // Drawing runs on a worker thread. The bitmaps are stored back into the cache
                // after the await.
                var made = await Task.Run(() => PosePictures.Faces(model, stance, missing, PictureSize)
                    .Concat(DrawEyesLips(model, stance, missingDetails)).ToList());
                foreach (var ((col, n), px) in made)
                    _posePictures[(model, col, n)] = PosePictures.ToBitmap(px, PictureSize);
            }

            // Clearing _eyesBuiltFor and _builtFor forces the eye and picture lists to be rebuilt
            // from the new cache entries on the next Update.
            _eyesBuiltFor = null;

            PicturesNote = "";
            _pictureModel = model;
            _pictureFaces = faces;
            _builtFor = null;
            Update();
        }
        catch (Exception e)
        {
            // Any failure, including in model or clip loading, ends up in the note rather than
            // escaping the async call.
            PicturesNote = "The pictures couldn't be drawn: " + e.Message;
        }
    }

    private void RefreshFaceHands()
    {
        // Does nothing outside the face tab or when the part has no roles, because PoseKeysOf and
        // FaceRole index into the roles.
        if (!IsFaceTab || Part.Roles.Count == 0) return;
        var role = FaceRole;
        var frame = KeyFrame;
        var lines = PoseKeysOf(role);
        var face = lines[PoseWords.Face];
        var left = lines[PoseWords.LeftHand];
        var right = lines[PoseWords.RightHand];

        // PoseAt gives the pose number in force at this frame, from each line's keys.
        var faceNo = PoseWords.PoseAt(face, frame);
        var leftNo = PoseWords.PoseAt(left, frame);
        var rightNo = PoseWords.PoseAt(right, frame);

        // No keys gives "constant", and a key on this frame gives "change the key here". Otherwise
        // the title shows the first key frame after n, and FirstOrDefault yields 0 when none
        // follows.
        static string KeyTitle(string which, List<PoseKey> keys, int n) =>
            keys.Count == 0
                ? $"{which} · constant"
                : $"{which} · {(keys.Any(k => k.Frame == n) ? "change the key here" : $"held until {keys.Select(k => k.Frame).FirstOrDefault(f => f > n)}")}";

        FaceTitle = KeyTitle("FACE", face, frame);
        LeftHandTitle = KeyTitle("LEFT HAND", left, frame);
        RightHandTitle = KeyTitle("RIGHT HAND", right, frame);
        AddKeyText = $"+ Add a key at {frame}";
        CanDeleteFaceKey = face.Any(k => k.Frame == frame);
        CanDeleteLeftHandKey = left.Any(k => k.Frame == frame);
        CanDeleteRightHandKey = right.Any(k => k.Frame == frame);

        // The game reads whatever number it is told, so a face the model has no window for runs
        // on into the next one's data. Said here rather than seen on a wrestler.
        var name = AttireForRole(role)?.Name ?? "this wrestler";
        // _pictureFaces is the count the pictures were drawn for. A keyed face above it gets the
        // warning text.
        FaceWarning = faceNo > _pictureFaces
            ? $"{name}'s model has no face {faceNo} (its faces go up to {_pictureFaces}). The game doesn't stop at the last face, so in a match this face can look wrong on {name}."
            : "";

        var lipKeys = lines[PoseWords.Lips];
        // Eye and lip pickers show for intros, victories, Blazin' taunts, or when the role already
        // has lip keys or eye data. The flag also feeds LoadPosePicturesAsync's choice to draw
        // details.
        var details = (Part.Type is "intro" or "victory") ||
                      (Part.Type == "taunt" && Part.Move["kind"]?.ToString() == "Blazin'") ||
                      lipKeys.Count > 0 || EyesOf(role) is not null;
        ShowEyesAndLips = details;

        // The list stretches to a keyed face past the model's range so it can still be shown and
        // selected. Such tiles are marked Missing and reuse the last real face's picture.
        var faces = Math.Max(_pictureFaces, faceNo);
        // Lists are rebuilt only when the face count or hand count changes or the picture model
        // differs. Otherwise only the selection marks below are updated.
        if (FacePictures.Count != faces || LeftHandPictures.Count != 21 || !ReferenceEquals(_builtFor, _pictureModel))
        {
            _builtFor = _pictureModel;
            FacePictures.Clear();
            foreach (var n in Enumerable.Range(1, faces))
            {
                FacePictures.Add(new PosePicture
                {
                    Number = n,
                    Label = $"{n} · {(n < FaceNames.Length ? FaceNames[n] : "")}",
                    Missing = n > _pictureFaces,
                    Pick = new RelayCommand(() => SetFace(n)),
                    Image = _pictureModel is not null && _posePictures.TryGetValue((_pictureModel, PoseWords.Face, Math.Min(n, _pictureFaces)), out var bmp) ? bmp : null,
                });
            }

            // Both hands get 21 tiles. Each Pick command captures the role and column but reads
            // KeyFrame when clicked.
            foreach (var (into, shift) in new (ObservableCollection<PosePicture> Into, int Shift)[]
                     { (LeftHandPictures, PoseWords.LeftHand), (RightHandPictures, PoseWords.RightHand) })
            {
                into.Clear();
                foreach (var n in Enumerable.Range(1, 21))
                    into.Add(new PosePicture { Number = n, Label = $"{n}", Pick = new RelayCommand(() => SetLine(role, KeyFrame, shift, n)),
                        Image = _pictureModel is not null && _posePictures.TryGetValue((_pictureModel, shift, n), out var bmp) ? bmp : null });
            }
        }

        // The value at this frame is marked.
        foreach (var f in FacePictures) f.IsSelected = f.Number == faceNo;
        foreach (var p in LeftHandPictures) p.IsSelected = p.Number == leftNo;
        foreach (var p in RightHandPictures) p.IsSelected = p.Number == rightNo;
        RefreshEyesLips(role, frame, lines);
    }

    /// <summary>
    /// Returns null for a role index outside the part's roles.
    /// </summary>
    private byte[] EyesOf(int role)
    {
        if (role < 0 || role >= Part.Roles.Count) return null;
        return Part.Roles[role].Eyes;
    }

    /// <summary>
    /// True when RefreshPlaceholderNote found at least one role to report.
    /// </summary>
    public bool HasPlaceholderNote => PlaceholderNote.Length > 0;

    /// <summary>
    /// Reads the game's placeholder clip, A109, so the note can say which wrestlers still play it.
    /// </summary>
    private async Task LoadPlaceholderAsync()
    {
        try
        {
            var (g, _, _) = await _main.LoadGameAsync();
            // Stored as raw bytes so each role's clip can be compared byte for byte.
            lock (g)
                _placeholder = g.ClipBytes(10000 + g.SharedClipNames.ToList().IndexOf("A109"));
            // The note is rebuilt once the placeholder bytes are known, because
            // RefreshPlaceholderNote does nothing while they are null.
            RefreshPlaceholderNote();
        }
        catch { /* the note is a warning, it cannot be allowed to stop the part opening */ }
    }

    /// <summary>
    /// Says why a wrestler's clip is not played: the switch that turns it on is off.
    /// </summary>
    public string UnusedWhy(int role)
    {
        // An empty result means the clip is played, or that the move kind and role have no switch
        // in PlayedWithSwitch.
        if (role < 0 || role >= Part.Roles.Count) return "";
        var kind = Part.Move["kind"]?.ToString() ?? "";
        if (!PlayedWithSwitch.TryGetValue((kind, Part.Roles[role].Role), out var want)) return "";
        var switches = Part.Move["switches"] as System.Text.Json.Nodes.JsonObject;
        // Only a switch stored as the JSON boolean true counts as on. A missing or non-boolean
        // value leads to the message.
        if (switches?[want] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var on) && on) return "";
        return $"Not played: \"{Cap(want)}\" is off (The move › Switches)";
    }

    /// <summary>
    /// Lists each role whose clip is switched off, or whose bytes equal the placeholder clip, or
    /// both, one line per role.
    /// </summary>
    private void RefreshPlaceholderNote()
    {
        if (_placeholder is null) return;

        var parts = new List<string>();
        foreach (var ra in Animation.Roles)
        {
            var why = UnusedWhy(ra.Index);
            var same = ra.Index < Part.Roles.Count && Part.Roles[ra.Index].Bin.AsSpan().SequenceEqual(_placeholder);
            if (why.Length > 0)
                parts.Add($"{Cap(ra.Role)}: {why}{(same ? ", so it holds the original 45-frame placeholder (it goes from standing into a T-pose). Switch it on and make a custom one." : ".")}");
            else if (same)
                parts.Add($"{Cap(ra.Role)}: the original 45-frame placeholder (it goes from standing into a T-pose): make a custom one, the game plays it.");
        }
        PlaceholderNote = string.Join("\n", parts);
    }

    /// <summary>
    /// A close-up of the face, taken from in front of the head.
    /// </summary>
    private void UpdateCloseUp(int role, BonePose?[] pose, Start start, WrsModel model)
    {
        // HeadAxis poses the model with _stanceClip, so no close-up is made before it has loaded.
        if (_stanceClip is null) { CloseUp = null; return; }

        // Bone 8 is treated as the head, and the chosen axis of its world matrix gives the
        // direction the camera looks from.
        var (axis, sign) = HeadAxis(model);
        var posed = PoseEngine.Build(model.Body, pose);
        var face = posed.World[8];
        var toward = new Vec3d(face[axis, 0], face[axis, 1], face[axis, 2]) * sign;
        // Subtracting the transformed origin leaves only the direction part of start's transform.
        var right = start.ToWorld(toward) - start.ToWorld(new Vec3d(0, 0, 0));
        // Flattened onto the ground plane and normalised, so the camera stays level. A near-zero
        // result falls back to +Z.
        right = new Vec3d(right.X, 0, right.Z);
        right = right.Length < 1e-6 ? new Vec3d(0, 0, 1) : right * (1 / right.Length);

        // The target is just below bone 8 and 0.6 along the flattened direction. The camera sits
        // 8.5 further along and 0.6 lower, looking back at it.
        var head = start.ToWorld(posed.Point(8)) + new Vec3d(0, -1.2, 0) + right * 0.6;
        CloseUp = new CloseUpShot(
            head + right * 8.5 + new Vec3d(0, -0.6, 0),
            head,
            $"Close-up: the face · frame {KeyFrame}", role);
    }

    private (int Axis, int Sign) HeadAxis(WrsModel model)
    {
        // Cached per model, because it depends only on the model's frame-0 stance.
        if (_headAxes.TryGetValue(model, out var found)) return found;
        var face = PoseEngine.Pose(model.Body, _stanceClip, 0).World[8];
        // Picks the matrix row whose third component has the largest magnitude. The sign is chosen
        // so that component points positive, with zero counting as positive.
        var axis = Enumerable.Range(0, 3).MaxBy(r => Math.Abs(face[r, 2]));
        return _headAxes[model] = (axis, Math.Sign(face[axis, 2]) >= 0 ? 1 : -1);
    }

    // ---- Filling in ----

    /// <summary>The movements to pick from.</summary>
    public IReadOnlyList<string> FillMovements => MovementNames;

    /// <summary>
    /// MovementNames is indexed in Movement enum order: 0 straight, 1 eased, 2 smooth. ShowFill
    /// relies on the same order.
    /// </summary>
    public bool FillStraight => FillMovement == MovementNames[0];
    public bool FillEased => FillMovement == MovementNames[1];
    public bool FillSmooth => FillMovement == MovementNames[2];

    [RelayCommand] private void PickStraight() => FillMovement = MovementNames[0];
    [RelayCommand] private void PickEased() => FillMovement = MovementNames[1];
    [RelayCommand] private void PickSmooth() => FillMovement = MovementNames[2];

    public bool HasFillNote => FillNote.Length > 0;

    private JsonObject FillNotes(PartDoc part, RoleDoc role)
    {
        // Creates the FillKey object and the per-part, per-role object when absent, so writers can
        // always assign into the result.
        if (Doc.Notes[FillKey] is not JsonObject g) Doc.Notes[FillKey] = g = new JsonObject();
        var key = NoteKey(part, role);
        if (g[key] is not JsonObject o) g[key] = o = new JsonObject();
        return o;
    }

    /// <summary>
    /// Read-only counterpart that creates nothing and returns null when either level is missing.
    /// </summary>
    private JsonObject FillNotesIfAny(PartDoc part, RoleDoc role) =>
        (Doc.Notes[FillKey] as JsonObject)?[NoteKey(part, role)] as JsonObject;

    /// <summary>
    /// Returns the fallback when o is null, the key is absent, or the value isn't a JSON boolean.
    /// </summary>
    private static bool Flag(JsonObject o, string key, bool or) =>
        o?[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : or;

    /// <summary>
    /// Non-integer entries become -1 and are dropped, so negatives are dropped too. A missing array
    /// gives an empty list.
    /// </summary>
    private static List<int> Frames(JsonObject o, string key) =>
        (o?[key] as JsonArray)?.Select(x => x is JsonValue v && v.TryGetValue<int>(out var n) ? n : -1)
            .Where(n => n >= 0).ToList() ?? new();

    /// <summary>
    /// Any unknown or null name maps to Straight.
    /// </summary>
    private static Movement MovementOf(string name) => name switch { "eased" => Movement.Eased, "smooth" => Movement.Smooth, _ => Movement.Straight };
    private static string MovementWord(Movement m) => m switch { Movement.Eased => "eased", Movement.Smooth => "smooth", _ => "straight" };

    private FillSettings SettingsOf(JsonObject o)
    {
        // Gap rules are keyed by the key frame that starts a stretch. "none" gives a rule with no
        // movement, meaning that stretch is not filled.
        var gaps = new Dictionary<int, GapRule>();
        if (o?["gaps"] is JsonObject g)
            foreach (var (k, v) in g)
                if (int.TryParse(k, out var frame) && v is JsonValue jv && jv.TryGetValue<string>(out var s))
                    gaps[frame] = new GapRule(s == "none" ? null : MovementOf(s));
        var slides = new HashSet<(int, int)>();
        // Slides are "frame:side" strings. "right" maps to 1 and any other side to 0, and entries
        // not in that two-part shape are skipped.
        if (o?["slides"] is JsonArray slid)
            foreach (var t in slid)
                if (t is JsonValue jv && jv.TryGetValue<string>(out var s) &&
                    s.Split(':') is [var frame, var side] && int.TryParse(frame, out var f))
                    slides.Add((f, side == "right" ? 1 : 0));
        return new FillSettings
        {
            Feet = Flag(o, "feet", true), Hands = Flag(o, "hands", true), Mat = Flag(o, "mat", true),
            Movement = MovementOf(o?["movement"]?.ToString()), Gaps = gaps, Slides = slides,
        };
    }

    private void ShowFill()
    {
        // While this flag is set, SetFill returns at once, so assigning the properties below
        // writes nothing back to the notes.
        _fillShowing = true;
        try
        {
            var role = Part.Roles.Count > 0 ? Part.Roles[Math.Clamp(RoleIndex, 0, Part.Roles.Count - 1)] : null;
            var o = role is null ? null : FillNotesIfAny(Part, role);
            FillOn = Flag(o, "on", false);
            FillFeet = Flag(o, "feet", true);
            FillHands = Flag(o, "hands", true);
            FillMat = Flag(o, "mat", true);
            FillMovement = MovementNames[(int)MovementOf(o?["movement"]?.ToString())];
            FillHasPartner = Group(Part, RoleIndex).Count > 1;
            FillHeader = "FILLING IN · " + (FillOn ? "ON" : "OFF");
            // The last fill result's note is shown only while filling is on.
            FillNote = role is not null && _fillResults.TryGetValue(NoteKey(Part, role), out var res) && FillOn
                ? res.Note ?? "" : "";
        }
        finally { _fillShowing = false; }
        RefreshFillLine();
    }

    /// <summary>Writes one setting into the part's notes.</summary>
    private void SetFill(string key, JsonNode value)
    {
        if (_fillShowing || Part.Roles.Count == 0) return;
        var role = Part.Roles[Math.Clamp(RoleIndex, 0, Part.Roles.Count - 1)];
        // The write goes through Change. ShowFill then re-reads it, so the properties match what
        // was stored.
        Change(() => { FillNotes(Part, role)[key] = value; });
        ShowFill();
    }

    /// <summary>
    /// What the filling does between this wrestler's keys: which keys it goes between, with this
    /// frame among them or after the last, and then what it does there.
    /// </summary>
    private void RefreshFillLine()
    {
        // Needs the pose tab and a posed role that exists in the part.
        if (!IsPoseTab || PosedRole() is not { } poseRole || poseRole.Index >= Part.Roles.Count) { FillLine = ""; return; }
        if (!FillOn) { FillLine = "Turn it on: the frames between the keys are filled in sensibly, and the game plays what you see."; return; }
        var role = Part.Roles[poseRole.Index];
        // Frames listed as "filled" are excluded from the keys. With keys 0, 10 and 30, filled
        // {10} and frame 15, the stretch is 0 to 30.
        var filled = Frames(FillNotesIfAny(Part, role), "filled").ToHashSet();
        var ks = poseRole.KeyFrames.Where(k => !filled.Contains(k)).ToList();
        var k = KeyFrame;
        if (ks.Contains(k)) { FillLine = $"Frame {k} is one of the keys."; return; }
        var k0 = ks.Where(x => x < k).Select(x => (int?)x).LastOrDefault();
        var k1 = ks.Where(x => x > k).Select(x => (int?)x).FirstOrDefault();
        // When no key lies on one side of the frame, the "past the last key" text is shown.
        FillLine = k0 is not { } a || k1 is not { } b
            ? "Past the last key: nothing to fill in."
            : $"Between the keys at {a} and {b}: the tool fills these frames in{GapWay(role, a)}.";
    }

    /// <summary>
    /// Looks up the gap rule on the stretch's starting key. No rule adds nothing, and a rule
    /// without movement says the stretch is not filled.
    /// </summary>
    private string GapWay(RoleDoc role, int k0) =>
        SettingsOf(FillNotesIfAny(Part, role)).Gaps.TryGetValue(k0, out var g)
            ? g.Movement is { } m ? $" ({MovementWord(m)}, set for this stretch)" : " (not here: set for this stretch)" : "";
}
