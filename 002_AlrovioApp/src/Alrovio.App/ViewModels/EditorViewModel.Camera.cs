/*
 * Edits the scene camera's keyframe path for the editor. Static helpers (Pan, Dolly, Zoom) return
 * changed copies of a PathKey. Drags, the wheel and the arrow commands send such changes either
 * onto the key under the playhead or into a tried shot that is not kept yet. Other commands add,
 * cut, slide, remove and copy keys by rebuilding the picked material's path array from a key list.
 * RefreshCamera recomputes the panel's texts, marks, corner chips and warnings from the shared
 * state (_pending, _pickedCamera, _dragOnKey, _haveView). A drag needs CameraBegin before its
 * moves and CameraEnd after them.
 */
namespace Alrovio.App.ViewModels;

using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    /// <summary>
    /// Builds a camera basis: toward runs from eye to target, right is toward crossed with world
    /// up, and view is right crossed with toward. The offsets are fractions of the visible height
    /// at the target's distance, which is 2 × distance × tan(fov/2). For example, at distance 10
    /// and fov 90 that height is 20, so up = 0.03 moves 0.6 units. Eye and At shift by the same
    /// vector, so the view direction stays the same.
    /// </summary>
    internal static PathKey Pan(PathKey k, double across, double up)
    {
        var toward = EditPose.Norm(k.At - k.Eye);
        var right = EditPose.Norm(EditPose.Cross(toward, new Vec3d(0, 1, 0)));
        // When the camera looks straight up or down, the cross product with world up has no
        // length, so the x axis stands in for right.
        if (right.Length < 1e-6) right = new Vec3d(1, 0, 0);
        var view = EditPose.Cross(right, toward);
        const double ScreenHeight = 2;  // The camera's view at distance 1.
        // The sign of across is flipped, so a positive across moves the camera along negative
        // right.
        var across3 = right * (-across * ScreenHeight * (k.At - k.Eye).Length * Math.Tan(k.Fov / 2 * Math.PI / 180));
        var up3 = view * (up * ScreenHeight * (k.At - k.Eye).Length * Math.Tan(k.Fov / 2 * Math.PI / 180));
        var d = across3 + up3;
        return k with { Eye = k.Eye + d, At = k.At + d };
    }

    /// <summary>
    /// Keeps At fixed and scales the target-to-eye distance, limited to the range 2 to 2000. For
    /// example, 10 × 0.92 gives 9.2, while 2.1 × 0.7 gives 1.47 and is raised to 2.
    /// </summary>
    internal static PathKey Dolly(PathKey k, double factor)
    {
        var toward = k.Eye - k.At;
        var length = Math.Clamp(toward.Length * factor, 2, 2000);
        return k with { Eye = k.At + EditPose.Norm(toward) * length };
    }

    /// <summary>
    /// The field of view stays between 5 and 120 degrees.
    /// </summary>
    internal static PathKey Zoom(PathKey k, double degrees) => k with { Fov = Math.Clamp(k.Fov + degrees, 5, 120) };

    // ------------------------------------------------------------ what the author does

    /// <summary>A drag begins: if the playhead is on the picked key, that key moves; otherwise the change is tried first.</summary>
    public void CameraBegin()
    {
        // A drag happens at one frame. RefreshCamera drops a picked frame or a tried shot once
        // CameraFrame moves away.
        if (Playing) Stop();
        // The choice between editing a key and trying a shot is fixed for the whole drag.
        // BeginDrag is paired with the EndDrag in CameraEnd only in the key case.
        _dragOnKey = OnPickedKey();
        if (_dragOnKey) BeginDrag();
        _cameraDragging = true;
    }

    /// <summary>
    /// Moves that arrive without a CameraBegin are ignored. On a key, the change is written into
    /// that key at once; otherwise Pend collects it as a tried shot.
    /// </summary>
    private void DragBy(Func<PathKey, PathKey> change)
    {
        if (!_cameraDragging) return;
        if (_dragOnKey)
        {
            ChangeKeyHere(change);
            Update();
            return;
        }

        Pend(change);
    }

    public void CameraOrbit(double across, double up) => DragBy(k => Orbit(k, across, up));

    public void CameraPan(double across, double up) => DragBy(k => Pan(k, across, up));

    public void CameraEnd()
    {
        if (!_cameraDragging) return;
        _cameraDragging = false;
        if (_dragOnKey) EndDrag();
    }

    /// <summary>
    /// Each wheel step narrows the field of view by 2 degrees, or scales the distance by 0.92.
    /// Three steps give 0.92³ ≈ 0.78, and negative steps move the camera away.
    /// </summary>
    public void CameraWheel(double steps, bool zoom) =>
        CameraChange(k => zoom ? Zoom(k, -steps * 2) : Dolly(k, Math.Pow(0.92, steps)), _wheelSource);

    /// <summary>The arrows' steps: small, or big for everything at once.</summary>
    private double Big(double small, double big) => CameraBigSteps ? big : small;
    /// <summary>
    /// Arrow nudges go through CameraChange with no source argument, unlike the wheel and SetRoll.
    /// </summary>
    private void Nudge(Func<PathKey, PathKey> change) => CameraChange(change);

    /// <summary>
    /// Pan amounts are fractions of the screen height: 0.03 for a small step, 0.12 for a big one.
    /// </summary>
    [RelayCommand] private void NudgeUp() => Nudge(k => Pan(k, 0, Big(0.03, 0.12)));
    [RelayCommand] private void NudgeDown() => Nudge(k => Pan(k, 0, -Big(0.03, 0.12)));
    [RelayCommand] private void NudgeLeft() => Nudge(k => Pan(k, -Big(0.03, 0.12), 0));
    [RelayCommand] private void NudgeRight() => Nudge(k => Pan(k, Big(0.03, 0.12), 0));
    [RelayCommand] private void SwingLeft() => Nudge(k => Orbit(k, -Big(3, 15), 0));
    [RelayCommand] private void SwingRight() => Nudge(k => Orbit(k, Big(3, 15), 0));
    [RelayCommand] private void NudgeCloser() => Nudge(k => Dolly(k, Big(0.92, 0.7)));
    /// <summary>
    /// The reciprocal factor (1/0.92 ≈ 1.087) undoes NudgeCloser, unless the distance limits
    /// clamped the move.
    /// </summary>
    [RelayCommand] private void NudgeFarther() => Nudge(k => Dolly(k, 1 / Big(0.92, 0.7)));
    [RelayCommand] private void ZoomIn() => Nudge(k => Zoom(k, -Big(2, 8)));
    [RelayCommand] private void ZoomOut() => Nudge(k => Zoom(k, Big(2, 8)));
    [RelayCommand] private void RollLeft() => Nudge(k => Roll(k, k.Roll - Big(1, 5)));
    [RelayCommand] private void RollRight() => Nudge(k => Roll(k, k.Roll + Big(1, 5)));
    [RelayCommand] private void RollLevel() => Nudge(k => Roll(k, 0));
    public void SetRoll(double degrees) => CameraChange(k => Roll(k, degrees), _rollSource);

    [RelayCommand]
    private void UseThisView()
    {
        // Works only once ViewIs has reported a viewport camera. Any tried shot is discarded
        // first.
        if (!_haveView) return;
        _pending = null;
        OnPropertyChanged(nameof(HasPendingShot));
        _pickedCamera = CameraFrame;
        // The key at this frame is replaced by the viewport's eye and target, with roll reset to 0
        // and field of view set to 40.
        Change(() => ChangeKeyHere(k => new PathKey(k.Frame, _viewEye, _viewTarget, 0, 40)));
        _main.Message = $"The camera key at frame {CameraFrame} now looks from here.";
    }

    // -------------------------------------------------- the camera keys

    [RelayCommand]
    private void AddCameraKey()
    {
        // The order matters: a tried shot is added first; otherwise, while not looking through the
        // camera, the free view becomes the key; otherwise the key is made from the path as it
        // stands.
        if (_pending != null)
        {
            AddPendingShot();
            return;
        }

        if (!CameraThrough && _haveView)
        {
            // Before any key, or back in free flight: the shot is the author's camera, not the old keyframes.
            UseThisView();
            return;
        }

        _pickedCamera = CameraFrame;
        Change(() => ChangeKeyHere(k => k));
    }

    /// <summary>A new key of the picked material is a HARD CUT: the view changes instantly, because that is what that
    /// material's cameras do in the game.  (The VRM corners instead glide: extra key right before, same position.)</summary>
    [RelayCommand]
    private void MakeCut()
    {
        // Needs at least one key and a frame of 1 or later, because the cut places a key on the
        // frame before.
        var path = CameraPath();
        var keys = path == null ? null : Keys(path);
        if (keys == null || keys.Count == 0 || CameraFrame < 1) return;
        var frame = CameraFrame;
        // Sampled before the change, so it holds the old path's camera at the frame before the
        // cut.
        var before = PathKey.Sample(keys, frame - 1);
        _pickedCamera = frame;
        Change(() =>
        {
            ChangeKeyHere(k => k);  // A step at the cut itself.
            var all = Keys(path);
            // A key at frame − 1 that holds the old camera is added unless a key already sits
            // within half a frame of it. With the key at the cut, the view jumps in one frame. For
            // example, a cut at 50 gives keys at 49 (old shot) and 50.
            if (!all.Any(k => Math.Abs(k.Frame - (frame - 1)) < 0.5)) all.Add(new PathKey(frame - 1, before.Eye, before.Aim, before.Roll, before.Fov));
            path.Clear();
            // The path is rewritten sorted by frame, because the added key was appended at the end
            // of the list.
            foreach (var k in all.OrderBy(k => k.Frame)) path.Add(Write(k));
        });
        _main.Message = $"A cut at frame {frame}: move the camera here to the new shot.";
    }

    /// <summary>Slide camera key <paramref name="index"/> (in the picked material) to another frame, between its neighbours.</summary>
    public void MoveCameraKey(int index, double frame)
    {
        var path = CameraPath();
        var keys = path == null ? null : Keys(path);
        if (keys == null || index < 0 || index >= keys.Count) return;
        // A key may move only strictly between its neighbours. The first key can go down to 0, and
        // the last has no upper limit.
        var low = index <= 0 ? 0 : keys[index - 1].Frame + 1;
        var high = index + 1 >= keys.Count ? double.MaxValue : keys[index + 1].Frame - 1;
        // The frame is rounded, then clamped. For example, with neighbours at 10 and 20, a request
        // of 25.4 gives 25, which is clamped to 19. Math.Max keeps the upper bound from falling
        // below the lower one, which would make Math.Clamp throw when neighbours are one frame
        // apart.
        keys[index] = keys[index] with { Frame = Math.Clamp(Math.Round(frame), low, Math.Max(low, high)) };
        path.Clear();
        foreach (var k in keys) path.Add(Write(k));
        Update();
    }

    public void RemoveCameraKey(int index)
    {
        var path = CameraPath();
        var keys = path == null ? null : Keys(path);
        // An index out of range does nothing. The removal runs inside Change and rewrites the
        // whole path.
        if (keys == null || index < 0 || index >= keys.Count) return;
        Change(() =>
        {
            keys.RemoveAt(index);
            path.Clear();
            foreach (var k in keys) path.Add(Write(k));
        });
    }

    /// <summary>The picked material's camera keys' frames, for the timeline's rows.</summary>
    public IReadOnlyList<double> CameraKeyFrames()
    {
        // Gives an empty list when there is no scene camera or no path.
        if (!HasSceneCamera || CameraPath() is not { } path) return [];
        return Keys(path).Select(k => k.Frame).ToList();
    }

    /// <summary>The row name for the picked corner (IntroCorner), which complains about a missing
    /// one by the corner rather than by the move's legs.</summary>
    public string CameraRowName => Part.Type != "intro" ? "" : CornerNames[Math.Clamp(IntroCorner, 0, 3)].ToLowerInvariant();

    /// <summary>Jump to camera key number <paramref name="key"/>: the description lines offer these as buttons.</summary>
    public void CameraGoTo(int key)
    {
        if (CameraPath() is not { } path) return;
        var keys = Keys(path);
        // An out-of-range key number is ignored.
        if (keys != null && key >= 0 && key < keys.Count) PickCameraKeyAt(keys[key].Frame);
    }

    /// <summary>The camera is flying free: the viewport's orbit moved it, nothing else did.</summary>
    public void ViewIs(Vec3d eye, Vec3d target)
    {
        // Remembers the viewport camera that UseThisView and AddCameraKey use when not looking
        // through the scene camera.
        _viewEye = eye;
        _viewTarget = target;
        _haveView = true;
    }

    // -------------------------------------------------- one corner onto the others

    [RelayCommand]
    private void OpenCopyCorners()
    {
        // Lists the three corners other than the one being edited. Empty corners start ticked;
        // corners that have keys start unticked and are noted as being replaced.
        CopyCorners.Clear();
        if (Part.Type != "intro" || Part.Roles[0].Settings["camera"] is not JsonObject corners) return;
        for (var c = 0; c < 4; c++)
        {
            if (c == IntroCorner) continue;
            var keys = (corners[Spec.Corners[c]] as JsonArray)?.Count ?? 0;
            CopyCorners.Add(new CornerCopy { Corner = c, Name = CornerNames[c], Note = keys > 0 ? $"has {keys} keys: replaced" : "none yet", On = keys == 0 });
        }

        CopyCornersOpen = true;
    }

    [RelayCommand]
    private void CancelCopyCorners() => CopyCornersOpen = false;

    [RelayCommand]
    private void CopyToCorners()
    {
        // The source keys are read once, before the change, so every ticked corner gets the same
        // keys.
        if (Part.Type != "intro" || Part.Roles[0].Settings["camera"] is not JsonObject corners || CameraPath() is not { } from) return;
        var source = IntroCorner;
        var keys = Keys(from);
        var to = CopyCorners.Where(c => c.On).Select(c => c.Corner).ToList();
        // With nothing ticked or no keys to copy, the panel just closes.
        if (to.Count == 0 || keys.Count == 0) { CopyCornersOpen = false; return; }
        Change(() =>
        {
            foreach (var c in to)
            {
                // Each ticked corner's array is replaced by the source keys after Turned(k,
                // source, c) and Write, and then Represent is called on the new array.
                corners[Spec.Corners[c]] = new JsonArray(keys.Select(k => (JsonNode?)Write(Turned(k, source, c))).ToArray());
                Represent(corners[Spec.Corners[c]]!.AsArray());
            }
        });
        CopyCornersOpen = false;
        _main.Message = $"The {CornerNames[source].ToLowerInvariant()} camera copied to {string.Join(", ", to.Select(c => CornerNames[c].ToLowerInvariant()))}, turned. Look at each: the game made its own four separately.";
    }

    /// <summary>For cameras that end before the animation does:
    /// the picked material's last camera key goes to the end of the animation, and its
    /// camera holds from there.</summary>
    [RelayCommand]
    private void LastKeyToEnd()
    {
        if (CameraPath() is not { } path || Keys(path) is not { Count: > 0 } keys) return;
        var end = EndPicture;
        // Shifts the last key by the gap to EndPicture. For example, a last key at 80 with
        // EndPicture 120 moves it by 40.
        Change(() => MoveKey(path, keys.Count - 1, end - keys[^1].Frame));
    }

    private void RefreshCamera()
    {
        OnPropertyChanged(nameof(HasSceneCamera));
        OnPropertyChanged(nameof(CameraInput));
        // A remembered frame is the frame the author is on: time moving elsewhere is the end of that pick, and a
        // removal or a move under it is not a pick anymore.
        if (_pickedCamera is { } p && (Math.Abs(p - CameraFrame) >= 0.5 || !OnAKey())) _pickedCamera = null;
        // A tried shot does not survive its frame moving, its key vanishing, or the mode turning away from the camera.
        if (_pending is { } pending && (!IsCameraTab || Math.Abs(pending.Frame - CameraFrame) >= 0.5 || OnPickedKey()
            || OnAKey() != _pendingOnKey))
        {
            _pending = null;
            OnPropertyChanged(nameof(HasPendingShot));
        }

        // The button offers to replace the key here, or to add a new one, depending on whether a
        // key sits at this frame.
        var onKey = OnAKey();
        PendingText = onKey ? $"Use this shot for the key at frame {CameraFrame}"
            : $"Add this shot as a key at frame {CameraFrame}";

        // CameraThrough decides which of the two shows: the camera pad or the use-view button.
        ShowCameraPad = IsCameraTab && HasSceneCamera && CameraThrough;
        ShowUseView = IsCameraTab && HasSceneCamera && !CameraThrough;
        UseViewText = $"Use this view for the camera at frame {CameraFrame}";
        CameraFrameText = _pending != null ? "+ " + PendingText
            : CameraThrough ? $"+ Key at frame {CameraFrame}" : $"+ Key at frame {CameraFrame}, from the view";

        if (!IsCameraTab || !HasSceneCamera)
        {
            CameraMarks = null;
            return;
        }

        var path = CameraPath();
        var keys = path == null ? [] : Keys(path);
        var current = CameraFrame;
        // A key counts as being on the current frame when it lies within half a frame of it.
        var at = keys.FindIndex(k => Math.Abs(k.Frame - current) < 0.5);
        var on = _pending != null;
        // Picks one of five lines: a picked key, no key and no tried shot, a key but no tried
        // shot, or a tried shot with or without a key here. The "between" part is added only when
        // after is greater than 0.
        CameraLine = !OnPickedKey()
            ? !on && at < 0
                ? $"Frame {current} has no key" + (keys.LastOrDefault(k => k.Frame < current).Frame is var before
                    && keys.FirstOrDefault(k => k.Frame > current).Frame is var after && after > 0
                    ? $" (between {before:0} and {after:0})" : "") + ": moving the camera tries a shot, kept only when you add it."
                : !on
                    ? $"Frame {current} has a key: click it (its diamond or its row) to change it. Moving the camera now only tries a shot."
                    : at < 0
                        ? $"A shot tried at frame {current}, not kept yet: add it as a key, or put it back."
                        : $"A shot tried at frame {current}, not kept yet: use it for the key here, or put it back."
            : $"The key at frame {current} is picked: moving the camera changes it.";

        // _rollShowing is true only while CameraRoll takes its value from the tried shot, the key
        // here, or 0. The finally block clears it even if the assignment throws.
        _rollShowing = true;
        try
        {
            CameraRoll = _pending?.Roll ?? KeyHere()?.Roll ?? 0;
        }
        finally
        {
            _rollShowing = false;
        }

        // Marks appear only when not looking through the camera and keys exist. Each mark flags
        // whether it sits on the current frame.
        CameraMarks = CameraThrough || keys.Count == 0 ? null
            : keys.Select((k, i) => new CameraMark(k.Eye, k.At, k.Frame, Math.Abs(k.Frame - current) < 0.5)).ToList();

        if (Part.Type == "intro")
        {
            // Each corner's chip: how many keys it has, and which one is being edited.
            var corners = Part.Roles[0].Settings["camera"] as JsonObject;
            var counts = Enumerable.Range(0, 4).Select(c => (corners?[Spec.Corners[c]] as JsonArray)?.Count ?? 0).ToList();
            // Chips are rebuilt only when there are not exactly four of them or a note no longer
            // matches its corner's key count. Otherwise only the On flags change.
            if (CornerChips.Count != 4 || CornerChips.Select(c => c.Note).Zip(counts, (n, k) => n != CornerNote(k)).Any(x => x))
            {
                CornerChips.Clear();
                for (var c = 0; c < 4; c++)
                {
                    // The loop variable is copied, so each chip's command captures its own corner
                    // rather than the final value of c.
                    var corner = c;
                    CornerChips.Add(new CornerChip
                    {
                        Corner = c, Name = CornerNames[c], Note = CornerNote(counts[c]), Missing = counts[c] == 0,
                        Pick = new RelayCommand(() => IntroCorner = corner)
                    });
                }
            }

            foreach (var chip in CornerChips) chip.On = chip.Corner == IntroCorner;

            var missing = Enumerable.Range(0, 4).Where(c => counts[c] == 0).Select(c => CornerNames[c].ToLowerInvariant()).ToList();
            // Missing corners take precedence over the early-end warning. For example, two empty
            // corners read "X and Y have no camera yet".
            CameraWarning = missing.Count > 0
                ? string.Join(" and ", missing) + " " + (missing.Count == 1 ? "has" : "have") + " no camera yet: any corner can come up in a match, so the intro needs all four."
                : EndsEarly(keys);
            return;
        }

        // Parts other than intros have no corner chips.
        CornerChips.Clear();
        CameraWarning = EndsEarly(keys);
    }

    private string EndsEarly(List<PathKey> keys)
    {
        // No warning when there are no keys, or when the last key lies within half a frame of
        // EndPicture or later.
        if (keys.Count == 0 || keys[^1].Frame >= EndPicture - 0.5) return "";
        return $"The camera ends at frame {keys[^1].Frame:0}, the animation at {EndPicture:0}: the picture holds still for the rest (the original cameras are as long as their animation).";
    }

    /// <summary>
    /// True only while CameraWarning is EndsEarly's message, since that is the only warning that
    /// starts this way.
    /// </summary>
    public bool CanLastKeyToEnd => CameraWarning.StartsWith("The camera ends", StringComparison.Ordinal);

    public ObservableCollection<CompareChoice> CompareMoves { get; } = [];
    public ObservableCollection<CompareRow> CompareRows { get; } = [];
    /// <summary>
    /// Side by side is the opposite of the faint mode that CompareBehind turns on.
    /// </summary>
    public bool CompareSide => !CompareFaint;
    public bool HasCompareNote => CompareNote.Length > 0;
    public Task CompareReady { get; private set; } = Task.CompletedTask;

    // ---------- the Compare panel ----------

    [RelayCommand]
    private void ToggleCompare() => Comparing = !Comparing;

    [RelayCommand]
    private void CompareSideBySide() => CompareFaint = false;

    [RelayCommand]
    private void CompareBehind() => CompareFaint = true;
}
