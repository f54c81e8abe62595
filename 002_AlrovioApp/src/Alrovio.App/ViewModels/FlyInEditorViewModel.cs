/*
 * Edits one fly-in camera path in memory and writes it to the spec's file only on Save. Each edit
 * goes through Apply, which pushes the previous camera and source onto an undo stack unless its
 * merge key matches the last edit's, then refreshes the key rows, the buttons, the camera panel
 * and the checks. Pad, drag, wheel and roll-box moves go through CameraChange: on the picked key
 * they rewrite that key, and anywhere else they only build a pending shot that AddPendingShot or
 * AddKey turns into a key. A 60-per-second dispatcher timer advances Frame while playing, and each
 * Frame change clears a stale pick, redraws the FlyInView and recomputes the panel. Leaving goes
 * through WhenSaved, which asks before unsaved changes are dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Alrovio.Core;
using MoveFormat = Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The fly-in-camera editor: one spec's camera keys, played from the start, moved with
/// the pad or the view, checked, and saved onto the spec's own file.
/// </summary>
public partial class FlyInEditorViewModel : ObservableObject, ICameraEditor
{
    /// <summary>
    /// picks which of the two step sizes Big hands to the nudge buttons, and the generated setter
    /// also announces the two mode words that depend on it
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CameraStepSmall), nameof(CameraStepWords))]
    private bool _cameraBigSteps;

    /// <summary>
    /// the roll box; a value the user types becomes an edit through OnCameraRollChanged, while
    /// RefreshCamera fills it in under _rollShowing
    /// </summary>
    [ObservableProperty] private double _cameraRoll;
    /// <summary>
    /// the key marks drawn over the outside view, one per key, with the key on the playhead
    /// flagged; null while looking through the camera
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CameraMark> _cameraMarks;
    /// <summary>
    /// the mark of the sampled camera at the playhead, only in the outside view on a frame without
    /// a key; null otherwise
    /// </summary>
    [ObservableProperty] private CameraMark _cameraHere;

    // set while the roll box is being shown the playhead's roll, so showing it is no edit
    private bool _rollShowing;

    // a shot tried at a frame, not kept until it is added
    private EditorViewModel.PathKey? _pending;
    /// <summary>
    /// whether the playhead's frame had a key when the pending shot was first tried; RefreshCamera
    /// drops the shot if that changes, so a shot tried as a replacement is never added as a new
    /// key, or the other way round
    /// </summary>
    private bool _pendingOnKey;

    /// <summary>
    /// the last eye and target reported through ViewIs; UseThisView and AddKey use them only once
    /// _haveView is set
    /// </summary>
    private Vec3d _viewEye;
    private Vec3d _viewTarget;
    private bool _haveView;

    // the frame of the key picked for editing
    private int? _picked;
    /// <summary>
    /// true from CameraBegin to CameraEnd; orbit and pan moves that come outside a drag are ignored
    /// </summary>
    private bool _cameraDragging;
    /// <summary>
    /// a new object for each drag, so all the moves of one drag share one merge key and one Undo
    /// step, while the next drag starts a step of its own
    /// </summary>
    private object _dragMerge;

    private readonly MainViewModel _main;
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// replaced by Save with the record FlyInLibrary returns, which also re-announces Title
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))]
    private FlyInItem _item;

    /// <summary>
    /// setting it redraws the view through OnCameraChanged and re-announces the heading and the
    /// length words
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Heading), nameof(FrameTotal), nameof(LengthText))]
    private FlyInPath _camera;

    // who the camera is started again from when saved (set on opening, set to another
    // spec's or to none by the Start-the-camera-from list, and put back by undo); "" is an
    // empty camera
    private string _startedFrom;
    /// <summary>
    /// the camera and source as last saved; Dirty compares against these, not against the undo
    /// stacks
    /// </summary>
    private FlyInPath _savedCamera;
    private string _savedStartedFrom;

    // the last edit's merge key: an edit with the same one joins the Undo step of the one
    // before, so typing a number or dragging asks for one step, not one per key or move
    private object _lastMerge;

    /// <summary>
    /// the playhead, kept from 0 to Camera.Frames inclusive by SeekTo, Apply, Step and Tick
    /// </summary>
    [ObservableProperty] private int _frame;
    [ObservableProperty] private bool _playing;
    [ObservableProperty] private bool _askingUnsaved;

    /// <summary>
    /// what to run once the unsaved-changes question is answered with save or discard
    /// </summary>
    private Action _afterUnsaved;

    /// <summary>
    /// the fields are set directly rather than through their properties, so OnCameraChanged does
    /// not reach Fly before it exists; Fly is made before RefreshCamera, which sets Fly.Tried
    /// </summary>
    public FlyInEditorViewModel(MainViewModel main, FlyInItem item)
    {
        _main = main;
        _item = item;
        // an item without a camera starts from FlyInPath.Empty(300), and that same value becomes
        // the saved camera, so a newly opened editor is not dirty
        _camera = item.Camera ?? FlyInPath.Empty(300);
        _startedFrom = item.StartedFrom;
        _savedCamera = _camera;
        _savedStartedFrom = item.StartedFrom;
        // each tick moves the playhead one frame, about 1/60 of a second apart, at render priority
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromSeconds(1.0 / 60),
        };
        _timer.Tick += (_, _) => Tick();
        // picking a choice in the list calls StartFrom
        StartFromPicker = new ChoicePicker { Picked = StartFrom };

        Fly = new FlyInView(main);
        Fly.ShowAt(_camera, 0, playing: false);
        ShowKeys(rebuild: true);
        RunChecks();
        RefreshCamera();
    }

    // the spec's own name
    public string Title => Item.Name;

    /// <summary>The moving view: the spec's camera played from its start.</summary>
    public FlyInView Fly { get; }

    public string Heading => Camera.Counts.ToUpperInvariant();

    // an edit of the camera, kept in memory until Save; the Start-the-camera-from list
    // passes the source along with its camera; an edit whose merge key is the last
    // edit's joins that edit's Undo step
    private void Apply(FlyInPath camera, string startedFrom = null, object merge = null,
                       bool rebuild = true)
    {
        // a null source keeps the current one, so ordinary edits leave the Start-the-camera-from
        // choice alone; StartFrom passes "" for an empty start
        startedFrom ??= _startedFrom;
        // an edit that changes neither the path nor the source is dropped, so it makes no Undo
        // step and does not mark the spec dirty
        if (camera.Same(Camera) && startedFrom == _startedFrom)
        {
            return;
        }

        // typing 1, 2 and 3 into a row's numbers sends the merge key (row, "numbers") each time;
        // only the first pushes the old state, so one Undo goes back to before the first digit; a
        // new step also clears Redo
        if (merge is null || !Equals(merge, _lastMerge))
        {
            _undo.Push((Camera, _startedFrom));
            _redo.Clear();
        }
        _lastMerge = merge;
        _startedFrom = startedFrom;
        Camera = camera;
        // a shorter camera pulls the playhead back to its new last frame, e.g. from 250 to 200
        if (Frame > Camera.Frames)
        {
            Frame = Camera.Frames;
        }
        // rebuild false keeps the rows and refreshes them in place, for edits that keep the key
        // count and order
        ShowKeys(rebuild);
        Changed();
    }

    /// <summary>
    /// re-announces Dirty and the saved words, re-evaluates Undo, Redo and Save, then refreshes the
    /// buttons and panel through Buttons and runs the checks again
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(Dirty));
        OnPropertyChanged(nameof(SavedText));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        Buttons();
        RunChecks();
    }

    // the camera is not in the file yet
    public bool Dirty => !Camera.Same(_savedCamera) || _startedFrom != _savedStartedFrom;

    /// <summary>
    /// e.g. saved today at 14:05 shows "saved today 14:05", and an older save shows its day and
    /// month such as "saved 3 Mar"
    /// </summary>
    public string SavedText => Dirty
        ? "not saved"
        : Item.Saved.Date == DateTime.Today
            ? "saved today " + Item.Saved.ToString("HH:mm")
            : "saved " + Item.Saved.ToString("d MMM");

    /// <summary>
    /// each entry is a whole camera with its source, so Undo also puts back a Start-the-camera-from
    /// choice
    /// </summary>
    private readonly Stack<(FlyInPath Camera, string StartedFrom)> _undo = new();
    private readonly Stack<(FlyInPath Camera, string StartedFrom)> _redo = new();
    private bool CanUndo => _undo.Count > 0;
    private bool CanRedo => _redo.Count > 0;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo() => Step(_undo, _redo);
    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo() => Step(_redo, _undo);

    /// <summary>
    /// moves the current state onto the other stack and takes the top of this one; clearing
    /// _lastMerge keeps the next edit from joining a step that the undo has already crossed
    /// </summary>
    private void Step(Stack<(FlyInPath Camera, string StartedFrom)> from,
                      Stack<(FlyInPath Camera, string StartedFrom)> to)
    {
        if (from.Count == 0)
        {
            return;
        }
        to.Push((Camera, _startedFrom));
        (Camera, _startedFrom) = from.Pop();
        _lastMerge = null;
        if (Frame > Camera.Frames)
        {
            Frame = Camera.Frames;
        }
        // a full rebuild, since the restored path may have a different number of keys
        ShowKeys(rebuild: true);
        Changed();
    }

    // saves the camera onto the spec's own file and the "started again from" source onto
    // its record
    [RelayCommand(CanExecute = nameof(Dirty))]
    private void Save()
    {
        // if the save throws, nothing saved is changed, so the camera stays dirty and the message
        // gives the reason
        try
        {
            Item = FlyInLibrary.Save(_main.Home, Item, Camera, _startedFrom, Item.Name);
            _savedCamera = Camera;
            _savedStartedFrom = _startedFrom;
            // an edit after saving starts a new Undo step instead of joining the one before the
            // save
            _lastMerge = null;
            Changed();
            _main.Message = Item.Name + " is saved.";
        }
        catch (Exception exception)
        {
            _main.Message = "It couldn't be saved: " + exception.Message;
        }
    }

    // the transport row
    public string FrameTotal => $"/ {Camera.Frames}";
    public string LengthText => Camera.Frames.ToString(CultureInfo.InvariantCulture);

    [ObservableProperty] private bool _loop = true;

    /// <summary>
    /// the playhead reaches Camera.Frames itself; on the tick after that it wraps to 0 or stops, so
    /// with 300 frames the frames shown are 0 to 300, then 0 again
    /// </summary>
    private void Tick()
    {
        if (Frame >= Camera.Frames)
        {
            if (Loop)
            {
                Frame = 0;
            }
            else
            {
                Stop();
            }
            return;
        }
        Frame++;
    }

    /// <summary>Stops the clock (the page is leaving).</summary>
    public void Stop()
    {
        _timer.Stop();
        Playing = false;
    }

    [RelayCommand]
    private void TogglePlay()
    {
        if (Playing)
        {
            Stop();
            return;
        }
        // pressing play at the end starts again from frame 0 instead of stopping at once
        if (Frame >= Camera.Frames)
        {
            Frame = 0;
        }
        Playing = true;
        _timer.Start();
    }

    [RelayCommand] private void ToStart() { Stop(); Frame = 0; }
    [RelayCommand] private void ToEnd() { Stop(); Frame = Camera.Frames; }

    /// <summary>Puts the playhead at a frame.</summary>
    public void SeekTo(int frame)
    {
        Stop();
        // e.g. with 300 frames, seeking to 350 lands on 300 and seeking to -5 lands on 0
        Frame = Math.Clamp(frame, 0, Camera.Frames);
    }

    /// <summary>The length box, parsed and applied by the page when it is left.</summary>
    public void CommitLength(string text)
    {
        // a number that does not parse, or one below 1, is refused, and LengthText is announced
        // again so the box shows the current length
        if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int frames) ||
            frames < 1)
        {
            _main.Message = "The length is a number of frames, 1 or more (60 a second).";
            OnPropertyChanged(nameof(LengthText));
            return;
        }
        // the last entry of Keys is taken as the latest key; e.g. with it at frame 240, a length
        // of 200 is refused and 240 is accepted
        var lastKey = Camera.Keys[^1].Frame;
        if (frames < lastKey)
        {
            _main.Message = $"The last key is at frame {lastKey}: the fly-in can't end before it.";
            OnPropertyChanged(nameof(LengthText));
            return;
        }
        Apply(Camera with { Frames = frames });
        // announced even when Apply changes nothing, so text such as " 0300" is rewritten to 300
        OnPropertyChanged(nameof(LengthText));
    }

    #region The camera

    public bool CameraStepSmall => !CameraBigSteps;
    public string CameraStepWords => CameraBigSteps ? "NUDGE · BIG STEPS" : "NUDGE · SMALL STEPS";
    public bool ShowCameraPad => CameraThrough;
    public bool ShowUseView => !CameraThrough;
    public bool HasPendingShot => _pending is not null;

    [RelayCommand]
    private void SeeThrough() => CameraThrough = true;
    [RelayCommand]
    private void SeeOutside() => CameraThrough = false;

    [RelayCommand]
    private void StepsSmall() => CameraBigSteps = false;
    [RelayCommand]
    private void StepsBig() => CameraBigSteps = true;

    /// <summary>
    /// turns a key as stored in the file, with float values, into the editor's double-valued key
    /// </summary>
    private static EditorViewModel.PathKey From(MoveFormat.CameraKey k) => new(k.Frame,
        new Vec3d(k.Eye.X, k.Eye.Y, k.Eye.Z), new Vec3d(k.LooksAt.X, k.LooksAt.Y, k.LooksAt.Z),
        k.Roll, k.FieldOfView);

    /// <summary>
    /// rounds the frame to the nearest whole frame and narrows every value to float, e.g. frame
    /// 12.6 becomes 13
    /// </summary>
    private static MoveFormat.CameraKey To(EditorViewModel.PathKey k) => new(
        (int)Math.Round(k.Frame),
        new MoveFormat.Vec3((float)k.Eye.X, (float)k.Eye.Y, (float)k.Eye.Z),
        new MoveFormat.Vec3((float)k.At.X, (float)k.At.Y, (float)k.At.Z),
        (float)k.Roll, (float)k.Fov);

    // the playhead is on the key picked for editing
    private bool OnPickedKey() => _picked == Frame && Camera.KeyAt(Frame) >= 0;

    /// <summary>
    /// the shot that moves start from, so a series of moves off a key builds on the tried shot
    /// instead of starting from the sampled camera each time
    /// </summary>
    private EditorViewModel.PathKey Here()
    {
        // the shot already tried at the playhead, else the camera at the frame
        if (_pending is { } tried && (int)Math.Round(tried.Frame) == Frame)
        {
            return tried;
        }
        return From(Camera.Sample(Frame));
    }

    // ONE edit of the camera: on the picked key, that key changes; anywhere else the shot
    // is only TRIED until you add it
    private void CameraChange(Func<EditorViewModel.PathKey, EditorViewModel.PathKey> change, object merge = null)
    {
        Stop();
        int key = OnPickedKey() ? Camera.KeyAt(Frame) : -1;
        if (key < 0)
        {
            if (_pending is null)
            {
                // set only when a shot is first tried, so later moves of the same shot keep its
                // first answer
                _pendingOnKey = Camera.KeyAt(Frame) >= 0;
            }
            // the frame is forced to the playhead's, so the tried shot always sits on the frame
            // being shown
            _pending = change(Here()) with { Frame = Frame };
            RefreshCamera();
            return;
        }

        var changed = change(From(Camera.Keys[key])) with { Frame = Frame };
        // no rebuild, since the key keeps its index and frame
        Apply(Camera.WithKeyChanged(key, To(changed)), merge: merge, rebuild: false);
    }

    [RelayCommand]
    private void AddPendingShot()
    {
        if (_pending is not { } shot)
        {
            return;
        }
        // read before the shot is added, to say whether it replaced a key or added one
        bool replaces = Camera.KeyAt(Frame) >= 0;
        _pending = null;
        // picks the new key, so the next moves change it instead of trying another shot
        _picked = Frame;
        Apply(Camera.WithKey(To(shot with { Frame = Frame })));
        _main.Message = replaces
            ? $"The key at frame {Frame} has this shot now."
            : $"A camera key added at frame {Frame}.";
    }

    [RelayCommand]
    private void DiscardPendingShot()
    {
        _pending = null;
        RefreshCamera();
    }

    /// <summary>
    /// stops playback before the drag, so the playhead stays on the frame being edited
    /// </summary>
    public void CameraBegin()
    {
        Stop();
        _cameraDragging = true;
        _dragMerge = new object();
    }

    public void CameraOrbit(double across, double up)
    {
        if (_cameraDragging)
        {
            CameraChange(k => EditorViewModel.Orbit(k, across, up), _dragMerge);
        }
    }

    public void CameraPan(double across, double up)
    {
        if (_cameraDragging)
        {
            CameraChange(k => EditorViewModel.Pan(k, across, up), _dragMerge);
        }
    }

    public void CameraEnd()
    {
        _cameraDragging = false;
        _dragMerge = null;
    }

    /// <summary>
    /// zoom passes -2 per wheel step to Zoom, and dolly passes 0.92 to the power of the steps to
    /// Dolly (two steps give about 0.846); all wheel edits share _wheelSource, so turns made one
    /// after another join one Undo step
    /// </summary>
    public void CameraWheel(double steps, bool zoom)
    {
        CameraChange(k => zoom
            ? EditorViewModel.Zoom(k, -steps * 2)
            : EditorViewModel.Dolly(k, Math.Pow(0.92, steps)), _wheelSource);
    }

    /// <summary>Puts the playhead on a key and picks it, so the camera's moves change THAT key.</summary>
    public void CameraGoTo(int key)
    {
        GoToKey(key);
    }

    /// <summary>
    /// called by the view to report its camera; nothing is edited until UseThisView or AddKey uses
    /// it
    /// </summary>
    public void ViewIs(Vec3d eye, Vec3d target)
    {
        _viewEye = eye;
        _viewTarget = target;
        _haveView = true;
    }

    /// <summary>NUDGE · SMALL / BIG: what the nudge buttons move, one click's worth.</summary>
    private double Big(double small, double big) => CameraBigSteps ? big : small;

    #endregion

    #region The nudge pad

    /// <summary>
    /// each click passes no merge key, so each one is its own Undo step
    /// </summary>
    [RelayCommand] private void NudgeUp() => CameraChange(k => EditorViewModel.Pan(k, 0, Big(0.03, 0.12)), null);
    [RelayCommand] private void NudgeDown() => CameraChange(k => EditorViewModel.Pan(k, 0, -Big(0.03, 0.12)), null);
    [RelayCommand] private void NudgeLeft() => CameraChange(k => EditorViewModel.Pan(k, -Big(0.03, 0.12), 0), null);
    [RelayCommand] private void NudgeRight() => CameraChange(k => EditorViewModel.Pan(k, Big(0.03, 0.12), 0), null);
    [RelayCommand] private void SwingLeft() => CameraChange(k => EditorViewModel.Orbit(k, -Big(3, 15), 0), null);
    [RelayCommand] private void SwingRight() => CameraChange(k => EditorViewModel.Orbit(k, Big(3, 15), 0), null);
    [RelayCommand] private void NudgeCloser() => CameraChange(k => EditorViewModel.Dolly(k, Big(0.92, 0.7)), null);
    [RelayCommand] private void NudgeFarther() => CameraChange(k => EditorViewModel.Dolly(k, 1 / Big(0.92, 0.7)), null);
    [RelayCommand] private void ZoomIn() => CameraChange(k => EditorViewModel.Zoom(k, -Big(2, 8)), null);
    [RelayCommand] private void ZoomOut() => CameraChange(k => EditorViewModel.Zoom(k, Big(2, 8)), null);
    /// <summary>
    /// roll moves by 5 each click, and RollLevel sets it back to 0
    /// </summary>
    [RelayCommand] private void RollLeft() => CameraChange(k => k with { Roll = k.Roll - 5 }, null);
    [RelayCommand] private void RollRight() => CameraChange(k => k with { Roll = k.Roll + 5 }, null);
    [RelayCommand] private void RollLevel() => CameraChange(k => k with { Roll = 0 }, null);

    #endregion

    /// <summary>
    /// does nothing until the view has reported where it is; otherwise drops any tried shot and
    /// picks the frame
    /// </summary>
    [RelayCommand]
    private void UseThisView()
    {
        if (!_haveView)
        {
            return;
        }
        Stop();
        _pending = null;
        _picked = Frame;
        // the key takes the view's eye and target with roll 0 and the field of view 42, and
        // replaces a key already on this frame instead of adding a second one
        var key = To(new EditorViewModel.PathKey(Frame, _viewEye, _viewTarget, 0, 42));
        int at = Camera.KeyAt(Frame);
        Apply(at >= 0 ? Camera.WithKeyChanged(at, key) : Camera.WithKey(key));
        _main.Message = $"The camera key at frame {Frame} now looks from here.";
    }

    // where the shot WOULD go, named in the button that adds it
    public string AddKeyText => _pending is not null
        ? "+ " + PendingText
        : CameraThrough ? $"+ Key at frame {Frame}" : $"+ Key at frame {Frame}, from the view";

    // the camera panel's words, the tried shot, the roll box and the marks drawn over
    // the view
    private void RefreshCamera()
    {
        // a pick is dropped once the playhead leaves it or its key is gone
        if (_picked is { } picked && (picked != Frame || Camera.KeyAt(Frame) < 0))
        {
            _picked = null;
        }
        // the tried shot is dropped when the playhead left its frame, when the playhead is on the
        // picked key, or when a key appeared or vanished on its frame
        if (_pending is { } tried &&
            ((int)Math.Round(tried.Frame) != Frame || OnPickedKey() || (Camera.KeyAt(Frame) >= 0) != _pendingOnKey))
        {
            _pending = null;
        }

        Fly.Tried = _pending is { } shot ? new CameraShot(shot.Eye, shot.At, shot.Fov, shot.Roll) : null;

        bool hasKey = Camera.KeyAt(Frame) >= 0;
        PendingText = hasKey
            ? $"Use this shot for the key at frame {Frame}"
            : $"Add this shot as a key at frame {Frame}";
        OnPropertyChanged(nameof(HasPendingShot));
        OnPropertyChanged(nameof(AddKeyText));
        UseViewText = $"Use this view for the camera at frame {Frame}";

        var keys = Camera.Keys;
        bool atKey = Camera.KeyAt(Frame) >= 0;
        string line;
        if (OnPickedKey())
        {
            line = $"The key at frame {Frame} is picked: moving the camera changes it.";
        }
        else if (_pending is not null && atKey)
        {
            line = $"A shot tried at frame {Frame}, not kept yet: use it for the key here, or put it back.";
        }
        else if (_pending is not null)
        {
            line = $"A shot tried at frame {Frame}, not kept yet: add it as a key, or put it back.";
        }
        else if (atKey)
        {
            line = $"Frame {Frame} has a key: click it (its diamond or its row) to change it. Moving the camera now only tries a shot.";
        }
        else
        {
            // e.g. keys at 0 and 120 with the playhead on 60 give "(between 0 and 120)"
            var before = keys.LastOrDefault(k => k.Frame < Frame);
            var after = keys.FirstOrDefault(k => k.Frame > Frame);
            line = $"Frame {Frame} has no key"
                + (after.Frame > 0 ? $" (between {before.Frame} and {after.Frame})" : "")
                + ": moving the camera tries a shot, kept only when you add it.";
        }
        CameraLine = line;

        // guards the roll box, so filling it here is not taken as an edit by OnCameraRollChanged;
        // the finally clears the flag even if Here throws
        _rollShowing = true;
        try
        {
            // shows the tried shot's roll when there is one, else the camera's at this frame,
            // rounded to a whole number
            CameraRoll = Math.Round(Here().Roll);
        }
        finally
        {
            _rollShowing = false;
        }

        var now = Camera.Sample(Frame);
        CameraHere = CameraThrough || atKey
            ? null
            : new CameraMark(new Vec3d(now.Eye.X, now.Eye.Y, now.Eye.Z),
                new Vec3d(now.LooksAt.X, now.LooksAt.Y, now.LooksAt.Z), Frame, true);
        CameraMarks = CameraThrough
            ? null
            : keys.Select(k => new CameraMark(new Vec3d(k.Eye.X, k.Eye.Y, k.Eye.Z),
                new Vec3d(k.LooksAt.X, k.LooksAt.Y, k.LooksAt.Z), k.Frame, k.Frame == Frame)).ToList();
    }

    [ObservableProperty]
    private bool _cameraThrough = true;
    [ObservableProperty]
    private string _cameraLine = "";
    [ObservableProperty]
    private string _pendingText = "";
    [ObservableProperty]
    private string _useViewText = "";

    /// <summary>
    /// fixed for the editor's life, so wheel turns one after another, or roll entries one after
    /// another, each join a single Undo step
    /// </summary>
    private readonly object _wheelSource = new();
    private readonly object _rollSource = new();

    #region A path's keys

    public ObservableCollection<FlyInKeyRow> Keys { get; } = new();

    // the frames whose rows have their numbers open, kept across rebuilds
    private readonly HashSet<int> _numbersOpen = new();

    /// <summary>
    /// the index of the picked key, or -1 when nothing is picked
    /// </summary>
    private int CurrentKey() => _picked is { } picked ? Camera.KeyAt(picked) : -1;

    private void ShowKeys(bool rebuild)
    {
        int current = CurrentKey();
        // rebuilds when asked or when the count differs; otherwise updates the existing rows in
        // place
        if (rebuild || Keys.Count != Camera.Keys.Count)
        {
            Keys.Clear();
            for (int i = 0; i < Camera.Keys.Count; i++)
            {
                var row = new FlyInKeyRow
                {
                    Page = this,
                    Index = i,
                    NumbersOpen = _numbersOpen.Contains(Camera.Keys[i].Frame),
                    IsCurrent = i == current,
                };
                row.Show(Camera.Keys[i]);
                Keys.Add(row);
            }
            return;
        }

        for (int i = 0; i < Keys.Count; i++)
        {
            Keys[i].Index = i;
            Keys[i].Took(Camera.Keys[i]);
            Keys[i].IsCurrent = i == current;
        }
    }

    public void NumbersToggled(FlyInKeyRow row)
    {
        int frame = Camera.Keys[row.Index].Frame;
        if (row.NumbersOpen)
        {
            _numbersOpen.Add(frame);
            return;
        }
        _numbersOpen.Remove(frame);
    }

    /// <summary>
    /// out-of-range indices are ignored; _picked is set after SeekTo, because the Frame change
    /// inside it clears any pick that does not match the new frame
    /// </summary>
    public void GoToKey(int index)
    {
        if (index < 0 || index >= Camera.Keys.Count)
        {
            return;
        }
        SeekTo(Camera.Keys[index].Frame);
        _picked = Camera.Keys[index].Frame;
        foreach (var row in Keys)
        {
            row.IsCurrent = row.Index == index;
        }
        // refreshes the buttons and the panel, so they show the key as picked
        Buttons();
    }

    /// <returns><c>null</c> when the key is taken, else the reason it is not.</returns>
    public string KeyTyped(FlyInKeyRow row, MoveFormat.CameraKey key)
    {
        int index = row.Index;
        if (Camera.Keys.Where((_, i) => i != index).Any(k => k.Frame == key.Frame))
        {
            return $"Another key is at frame {key.Frame}.";
        }
        int was = Camera.Keys[index].Frame;

        var path = Camera.WithKeyChanged(index, key);
        // if the changed path no longer has this key at the same index, the rows are rebuilt;
        // otherwise only this row takes the new values
        bool inPlace = path.Keys[index].Frame == key.Frame;
        // the open numbers follow the key to its new frame
        if (was != key.Frame && _numbersOpen.Remove(was))
        {
            _numbersOpen.Add(key.Frame);
        }

        Apply(path, merge: (row, "numbers"), rebuild: !inPlace);
        if (inPlace)
        {
            row.Took(key);
        }
        return null;
    }

    public void RemoveKey(int index)
    {
        // the last key can't be taken out, so a path always keeps at least one
        if (Camera.Keys.Count <= 1)
        {
            _main.Message = "A fly-in keeps at least one key.";
            return;
        }
        int frame = Camera.Keys[index].Frame;
        Apply(Camera.WithoutKey(index));
        _main.Message = $"The key at frame {frame} is taken out.";
    }

    /// <summary>
    /// with a tried shot, adding keeps it; without one, only a frame with no key can take a new key
    /// </summary>
    public bool CanAddKey => _pending is not null || Camera.KeyAt(Frame) < 0;

    /// <summary>
    /// e.g. with keys at 100 and 101 there is nothing to cut on frame 100; on the last frame there
    /// is no next frame, so no cut
    /// </summary>
    public bool CanCut => Frame < Camera.Frames &&
        (Camera.KeyAt(Frame) < 0 || Camera.KeyAt(Frame + 1) < 0);

    /// <summary>
    /// re-announces the add and cut buttons, then refreshes the camera panel, which also drops a
    /// pick or tried shot that no longer holds
    /// </summary>
    private void Buttons()
    {
        OnPropertyChanged(nameof(CanAddKey));
        OnPropertyChanged(nameof(CanCut));
        AddKeyCommand.NotifyCanExecuteChanged();
        MakeCutCommand.NotifyCanExecuteChanged();
        RefreshCamera();
    }

    [RelayCommand(CanExecute = nameof(CanAddKey))]
    private void AddKey()
    {
        // a tried shot comes first, then the outside view when it has been reported, else a key is
        // made from the camera sampled at this frame, so the shot does not change as the key
        // appears
        if (_pending is not null)
        {
            AddPendingShot();
            return;
        }
        if (!CameraThrough && _haveView)
        {
            UseThisView();
            return;
        }
        Stop();
        _picked = Frame;
        Apply(Camera.WithKey(Camera.Sample(Frame)));
        _main.Message = $"A key at frame {Frame}: move the camera to change it.";
    }

    // a cut: keys on this frame and the next, so the shot jumps between them
    [RelayCommand(CanExecute = nameof(CanCut))]
    private void MakeCut()
    {
        // e.g. on frame 100 with no keys there, keys at 100 and 101 get their sampled shots; the
        // playhead moves to 101 and picks that key, so moving the camera edits the new shot
        Stop();
        var path = Camera;
        if (path.KeyAt(Frame) < 0)
        {
            path = path.WithKey(path.Sample(Frame));
        }
        if (path.KeyAt(Frame + 1) < 0)
        {
            path = path.WithKey(path.Sample(Frame + 1));
        }
        int at = Frame;
        Apply(path);
        Frame = at + 1;
        GoToKey(Camera.KeyAt(at + 1));
        _main.Message = $"A cut at frame {at}: the new shot starts at frame {at + 1}, where the playhead is now; move the camera for it.";
    }

    #endregion

    #region Start the camera from

    public ChoicePicker StartFromPicker { get; }

    [RelayCommand]
    private async Task ShowStartFrom()
    {
        // Value -1 marks the empty start; the list is shown at once, with an empty ORIGINAL
        // section until the games are read
        var empty = new PickChoice { Name = "Empty", Line = "one key at frame 0", Value = -1 };
        StartFromPicker.Show(new (string, IEnumerable<PickChoice>)[]
        {
            ("", [empty]),
            ("ORIGINAL", []),
        });
        // without a link the ORIGINAL section holds only a disabled hint
        if (_main.Link is null)
        {
            StartFromPicker.Show(new (string, IEnumerable<PickChoice>)[]
            {
                ("", [empty]),
                ("ORIGINAL", [new PickChoice { Name = "Link the recomp first (Linked games)", Disabled = true }]),
            });
            return;
        }

        try
        {
            // each game's Venue is stored as the choice's Value and matched again by StartFrom; if
            // reading fails, the earlier list stays and the message gives the reason
            var games = await _main.LoadGameFlyInsAsync();
            StartFromPicker.Show(new (string, IEnumerable<PickChoice>)[]
            {
                ("", [empty]),
                ("ORIGINAL", games.Select(g => new PickChoice { Name = g.Name, Line = g.Camera.Counts, Value = g.Venue })),
            });
        }
        catch (Exception exception)
        {
            _main.Message = "The original fly-ins couldn't be read: " + exception.Message;
        }
    }

    private void StartFrom(PickChoice choice)
    {
        // choices without an int value, such as the disabled hint, do nothing
        if (choice.Value is not int venue)
        {
            return;
        }
        Stop();
        // a negative value starts empty; a venue no longer in GameFlyInsNow changes nothing
        var game = venue < 0 ? null : _main.GameFlyInsNow?.FirstOrDefault(g => g.Venue == venue);
        if (venue >= 0 && game is null)
        {
            return;
        }
        // the open numbers belonged to the old path's frames, so they are all closed
        _numbersOpen.Clear();
        // goes through Apply, so one Undo puts back the path and source as they were; "" records
        // the empty start
        Apply(game?.Camera ?? FlyInPath.Empty(300), game?.Name ?? "");
        Frame = 0;
        _main.Message = game is not null
            ? "Started again from " + game.Name + "'s fly-in (Undo puts it back as it was)."
            : "Started again empty (Undo puts it back as it was).";
    }

    #endregion

    #region Checks

    public ObservableCollection<ArenaCheck> FixChecks { get; } = new();
    public ObservableCollection<ArenaCheck> LookChecks { get; } = new();

    /// <summary>
    /// e.g. 2 to fix and none to look at gives ChecksFix, and ChecksText reads "Checks: 2 to fix"
    /// </summary>
    public bool ChecksOk => FixChecks.Count + LookChecks.Count == 0;
    public bool ChecksFix => FixChecks.Count > 0;
    public bool ChecksLook => FixChecks.Count == 0 && LookChecks.Count > 0;
    public bool HasLookChecks => LookChecks.Count > 0;

    public string ChecksText => ChecksOk
        ? "Checks: all OK"
        : "Checks: " + string.Join(" · ", new[]
        {
            FixChecks.Count > 0 ? $"{FixChecks.Count} to fix" : null,
            LookChecks.Count > 0 ? $"{LookChecks.Count} to look at" : null,
        }.Where(x => x is not null));

    public string FixHeading => $"TO FIX · {FixChecks.Count}";
    public string LookHeading => $"TO LOOK AT · {LookChecks.Count}";

    /// <summary>
    /// rebuilt from scratch on each change: more than 1024 keys, a key whose eye equals the point
    /// it looks at, and a field of view at or outside 0 to 180 are each listed to fix
    /// </summary>
    private void RunChecks()
    {
        FixChecks.Clear();
        LookChecks.Clear();
        if (Camera.Keys.Count > 1024)
        {
            FixChecks.Add(new ArenaCheck($"Keys: the recomp takes at most {1024} keys (it has {Camera.Keys.Count}).", true));
        }
        foreach (var key in Camera.Keys)
        {
            if (key.Eye == key.LooksAt)
            {
                FixChecks.Add(new ArenaCheck($"Frame {key.Frame}: the camera looks at the point it stands on: move one of them.", true));
            }
            if (key.FieldOfView <= 0f || key.FieldOfView >= 180f)
            {
                FixChecks.Add(new ArenaCheck($"Frame {key.Frame}: the zoom is {key.FieldOfView:0.###}°: it needs to be between 0° and 180°.", true));
            }
        }
        // the derived flags and words are announced by hand, since clearing and filling the lists
        // does not raise them
        foreach (var name in new[]
                 {
                     nameof(ChecksOk), nameof(ChecksFix), nameof(ChecksLook), nameof(HasLookChecks),
                     nameof(ChecksText), nameof(FixHeading), nameof(LookHeading),
                 })
        {
            OnPropertyChanged(name);
        }
    }

    #endregion

    #region Leaving

    public string UnsavedText =>
        "You changed " + Item.Name + " since it was saved. Save it now, or leave the changes out?";

    // runs what comes next at once when nothing is unsaved, else after asking
    private void WhenSaved(Action then)
    {
        Stop();
        if (!Dirty)
        {
            then();
            return;
        }
        _afterUnsaved = then;
        OnPropertyChanged(nameof(UnsavedText));
        AskingUnsaved = true;
    }

    /// <summary>
    /// the action runs only if the save worked; if it failed, the editor stays open and the action
    /// is dropped
    /// </summary>
    [RelayCommand]
    private void UnsavedSave()
    {
        AskingUnsaved = false;
        Save();
        if (!Dirty)
        {
            _afterUnsaved?.Invoke();
        }
        _afterUnsaved = null;
    }

    [RelayCommand]
    private void UnsavedDiscard()
    {
        // runs the action without saving; the unsaved camera is not written anywhere
        AskingUnsaved = false;
        _afterUnsaved?.Invoke();
        _afterUnsaved = null;
    }

    [RelayCommand]
    private void UnsavedCancel()
    {
        AskingUnsaved = false;
        _afterUnsaved = null;
    }

    [RelayCommand]
    private void Back() => WhenSaved(() => _main.CloseFlyIn());

    #endregion

    // a change of the mode is a change of which shot it edits
    partial void OnCameraThroughChanged(bool value)
    {
        _pending = null;
        OnPropertyChanged(nameof(ShowCameraPad));
        OnPropertyChanged(nameof(ShowUseView));
        RefreshCamera();
    }

    /// <summary>
    /// only values the user typed become edits, rounded to a whole number and merged under
    /// _rollSource
    /// </summary>
    partial void OnCameraRollChanged(double value)
    {
        if (!_rollShowing)
        {
            CameraChange(k => k with { Roll = Math.Round(value) }, _rollSource);
        }
    }

    partial void OnCameraChanged(FlyInPath value)
    {
        Fly.ShowAt(value, Frame, Playing);
    }

    /// <summary>
    /// a pick survives only if the new frame is its own; the rows' highlight follows the picked
    /// key, and Buttons refreshes the panel for the new frame
    /// </summary>
    partial void OnFrameChanged(int value)
    {
        if (_picked != value)
        {
            _picked = null;
        }
        Fly.ShowAt(Camera, value, Playing);
        foreach (var row in Keys)
        {
            row.IsCurrent = row.Index == CurrentKey();
        }
        Buttons();
    }

    /// <summary>
    /// the view is told whether the camera is playing each time it starts or stops
    /// </summary>
    partial void OnPlayingChanged(bool value)
    {
        Fly.ShowAt(Camera, Frame, value);
    }
}
