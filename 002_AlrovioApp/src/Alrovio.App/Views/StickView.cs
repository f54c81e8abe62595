using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Alrovio.App.ViewModels;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;

namespace Alrovio.App.Views;

/// <summary>
/// The 3D view of the bout: stick figures or software-rendered models over the arena, seen
/// through an orbit camera or the player's fight camera, with handles for posing a wrestler.
/// </summary>
public sealed class StickView : Control
{
  /// <summary>
  /// Each wrestler's Points are indexed by bone, and Parent holds each point's parent as an index
  /// into those same Points.
  /// </summary>
  public static readonly StyledProperty<IReadOnlyList<DrawnWrestler>?> DrawnProperty =
    AvaloniaProperty.Register<StickView, IReadOnlyList<DrawnWrestler>?>(nameof(Drawn));
  /// <summary>
  /// The names handled are "Top", "Side", "Front", "Three-quarter", "Free", "Fight", and "Yaw:"
  /// followed by a yaw and a pitch. The binding is two-way, so when a drag switches the view to
  /// "Free" the bound source sees it too.
  /// </summary>
  public static readonly StyledProperty<string> ViewProperty =
    AvaloniaProperty.Register<StickView, string>(nameof(View), "Side", defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
  /// <summary>
  /// 10.5 is the deck height that the generic ring is drawn at.
  /// </summary>
  public static readonly StyledProperty<double> FloorProperty =
    AvaloniaProperty.Register<StickView, double>(nameof(Floor), 10.5);

  /// <summary>The wrestlers' full models. Shown instead of the sticks when <see cref="ShowModels"/> is on.</summary>
  public static readonly StyledProperty<IReadOnlyList<PosedModel>?> ModelsProperty =
    AvaloniaProperty.Register<StickView, IReadOnlyList<PosedModel>?>(nameof(Models));
  public static readonly StyledProperty<bool> ShowModelsProperty =
    AvaloniaProperty.Register<StickView, bool>(nameof(ShowModels));

  /// <summary>True while playback is running: cheaper picture, since it has a stream of frames to draw.</summary>
  public static readonly StyledProperty<bool> PlayingProperty =
    AvaloniaProperty.Register<StickView, bool>(nameof(Playing));

  /// <summary>What the editor calls the camera the player sees through, such as "the original fight camera".</summary>
  public static readonly StyledProperty<string?> CameraNameProperty =
    AvaloniaProperty.Register<StickView, string?>(nameof(CameraName), "the original fight camera");

  /// <summary>The fight camera, for the view as the player sees it.</summary>
  public static readonly StyledProperty<CameraShot?> ShotProperty =
    AvaloniaProperty.Register<StickView, CameraShot?>(nameof(Shot));

  /// <summary>The box the bodies fill, for framing the camera around them.</summary>
  public static readonly StyledProperty<ViewBox?> BoxProperty =
    AvaloniaProperty.Register<StickView, ViewBox?>(nameof(Box));

  /// <summary>The CPU wrestler in each fight, drawn as a thinner stick figure.</summary>
  public static readonly StyledProperty<IReadOnlyList<DrawnWrestler>?> GhostsProperty =
    AvaloniaProperty.Register<StickView, IReadOnlyList<DrawnWrestler>?>(nameof(Ghosts));

  /// <summary>The face shot or the hands shot, drawn after the scene so that it stands in front of it.</summary>
  public static readonly StyledProperty<CloseUpShot?> CloseUpProperty =
    AvaloniaProperty.Register<StickView, CloseUpShot?>(nameof(CloseUp));

  /// <summary>The arena's own ring, in the shapes the game saved it in.</summary>
  public static readonly StyledProperty<ArenaRing?> ArenaProperty =
    AvaloniaProperty.Register<StickView, ArenaRing?>(nameof(Arena));

  /// <summary>The grid, the ring's square and the arrow for which way is which, over a saved ring.</summary>
  public static readonly StyledProperty<bool> GuidesProperty =
    AvaloniaProperty.Register<StickView, bool>(nameof(Guides), defaultValue: true);

  /// <summary>The key help at the foot of the panel.</summary>
  public static readonly StyledProperty<bool> HintProperty =
    AvaloniaProperty.Register<StickView, bool>(nameof(Hint), defaultValue: true);

  /// <summary>The pose editor, when this panel poses a wrestler.</summary>
  public static readonly StyledProperty<IPoser?> PoserProperty =
    AvaloniaProperty.Register<StickView, IPoser?>(nameof(Poser));
  /// <summary>The body part under the pointer, ringed so that it is clear what a drag will move.</summary>
  public static readonly StyledProperty<int> PickedBoneProperty =
    AvaloniaProperty.Register<StickView, int>(nameof(PickedBone), defaultValue: -1);
  /// <summary>The wrestler being posed, whose bones and handles are drawn over them.</summary>
  public static readonly StyledProperty<int> PosedIndexProperty =
    AvaloniaProperty.Register<StickView, int>(nameof(PosedIndex), defaultValue: -1);
  /// <summary>Other wrestlers, drawn pale while posing.</summary>
  public static readonly StyledProperty<IReadOnlyList<DrawnWrestler>?> PoseGhostsProperty =
    AvaloniaProperty.Register<StickView, IReadOnlyList<DrawnWrestler>?>(nameof(PoseGhosts));

  /// <summary>
  /// The camera editor: it can steer the player view, and its saved marks are drawn in the other views.
  /// </summary>
  public static readonly StyledProperty<ICameraEditor?> CameraEditorProperty =
    AvaloniaProperty.Register<StickView, ICameraEditor?>(nameof(CameraEditor));
  /// <summary>
  /// These are drawn and hit-tested only while the editor is not looking through its camera.
  /// </summary>
  public static readonly StyledProperty<IReadOnlyList<CameraMark>?> CameraMarksProperty =
    AvaloniaProperty.Register<StickView, IReadOnlyList<CameraMark>?>(nameof(CameraMarks));
  /// <summary>Held feet and hands, for reading a pose at a glance.</summary>
  public static readonly StyledProperty<IReadOnlyList<FillMark>?> FillMarksProperty =
    AvaloniaProperty.Register<StickView, IReadOnlyList<FillMark>?>(nameof(FillMarks));
  /// <summary>How far the camera is lifted, for the bout's shake.</summary>
  public static readonly StyledProperty<double> ShakeProperty =
    AvaloniaProperty.Register<StickView, double>(nameof(Shake));

  static StickView()
  {
    // Every property that changes the picture has to be listed here. A property left out does not
    // redraw the view when it changes on its own.
    AffectsRender<StickView>(DrawnProperty, ViewProperty, FloorProperty, ModelsProperty, ShowModelsProperty, PlayingProperty,
      ShotProperty, CameraNameProperty, GhostsProperty, BoxProperty, ArenaProperty, GuidesProperty, CloseUpProperty, PoserProperty,
      PickedBoneProperty, PosedIndexProperty, ShakeProperty, PoseGhostsProperty, FillMarksProperty, CameraEditorProperty, CameraMarksProperty);
  }

  /// <summary>The models' image, at the panel's own size times its pixel scale.</summary>
  private WriteableBitmap? _bmp;
  /// <summary>
  /// These hold colour and depth at the final size for the models. _big and _bigDepth are the
  /// supersampled pair, at s × s times as many pixels.
  /// </summary>
  private int[] _color = [];
  private int[] _big = [];
  private float[] _depth = [];
  private float[] _bigDepth = [];
  /// <summary>
  /// This is true while the camera is being moved, which turns supersampling off. _settle clears
  /// it.
  /// </summary>
  private bool _moving;
  private DispatcherTimer? _settle;
  private double _yaw;

  private double _pitch;
  private double _distance;
  /// <summary>
  /// This is where an orbit or slide drag last was, and null when none is going on.
  /// </summary>
  private Point? _drag;
  private Vec3d _pan;
  private bool _sliding;
  private bool _posing;
  private double _boxHeight;
  // The handles on screen as last drawn: the ring's points and the lift ball, for telling a grab from a miss.
  private List<Point> _ring = [];
  private Point? _liftAt;
  /// <summary>The player view's camera as of the last frame, so that a click can be asked: is that a ring, or a mark?</summary>
  private ViewCamera? _lastCam;
  // The close-up's picture and the arena's, each with its own buffers.
  private WriteableBitmap? _closeBmp;
  private int[] _closeColor = [];
  private float[] _closeDepth = [];
  private WriteableBitmap? _arenaBmp;
  private int[] _arenaColor = [];
  private int[] _arenaBig = [];
  private float[] _arenaDepth = [];
  private float[] _arenaBigDepth = [];

  public ViewBox? Box
  {
    get => GetValue(BoxProperty);
    set => SetValue(BoxProperty, value);
  }

  public IReadOnlyList<DrawnWrestler>? Ghosts
  {
    get => GetValue(GhostsProperty);
    set => SetValue(GhostsProperty, value);
  }

  public CloseUpShot? CloseUp
  {
    get => GetValue(CloseUpProperty);
    set => SetValue(CloseUpProperty, value);
  }

  public bool Hint
  {
    get => GetValue(HintProperty);
    set => SetValue(HintProperty, value);
  }

  public ArenaRing? Arena
  {
    get => GetValue(ArenaProperty);
    set => SetValue(ArenaProperty, value);
  }

  public bool Guides
  {
    get => GetValue(GuidesProperty);
    set => SetValue(GuidesProperty, value);
  }

  public IPoser? Poser
  {
    get => GetValue(PoserProperty);
    set => SetValue(PoserProperty, value);
  }

  public int PickedBone
  {
    get => GetValue(PickedBoneProperty);
    set => SetValue(PickedBoneProperty, value);
  }

  public int PosedIndex
  {
    get => GetValue(PosedIndexProperty);
    set => SetValue(PosedIndexProperty, value);
  }

  public IReadOnlyList<DrawnWrestler>? PoseGhosts
  {
    get => GetValue(PoseGhostsProperty);
    set => SetValue(PoseGhostsProperty, value);
  }

  public ICameraEditor? CameraEditor
  {
    get => GetValue(CameraEditorProperty);
    set => SetValue(CameraEditorProperty, value);
  }

  public IReadOnlyList<CameraMark>? CameraMarks
  {
    get => GetValue(CameraMarksProperty);
    set => SetValue(CameraMarksProperty, value);
  }

  public IReadOnlyList<FillMark>? FillMarks
  {
    get => GetValue(FillMarksProperty);
    set => SetValue(FillMarksProperty, value);
  }

  public double Shake
  {
    get => GetValue(ShakeProperty);
    set => SetValue(ShakeProperty, value);
  }

  /// <summary>The radius of the ring around a picked hand or foot, on screen.</summary>
  private const double HandRing = 15;
  /// <summary>The radius of the ring around the hips, in world units.</summary>
  private const double HipsRing = 9;
  /// <summary>How far out the lift handle sits, above the wrestler.</summary>
  private const double LiftAbove = 46;
  /// <summary>How far below a foot mark its pin sits, and the lift ball's radius.</summary>
  private const double PinBelow = 9;

  public CameraShot? Shot
  {
    get => GetValue(ShotProperty);
    set => SetValue(ShotProperty, value);
  }
  public string? CameraName
  {
    get => GetValue(CameraNameProperty);
    set => SetValue(CameraNameProperty, value);
  }

  public IReadOnlyList<PosedModel>? Models
  {
    get => GetValue(ModelsProperty);
    set => SetValue(ModelsProperty, value);
  }

  public bool ShowModels
  {
    get => GetValue(ShowModelsProperty);
    set => SetValue(ShowModelsProperty, value);
  }

  public bool Playing
  {
    get => GetValue(PlayingProperty);
    set => SetValue(PlayingProperty, value);
  }

  public IReadOnlyList<DrawnWrestler>? Drawn
  {
    get => GetValue(DrawnProperty);
    set => SetValue(DrawnProperty, value);
  }

  public string View
  {
    get => GetValue(ViewProperty);
    set => SetValue(ViewProperty, value);
  }

  public double Floor
  {
    get => GetValue(FloorProperty);
    set => SetValue(FloorProperty, value);
  }

  public StickView()
  {
    _color = [];
    _big = [];
    _depth = [];
    _bigDepth = [];
    // The side-on view facing the wrestlers.
    _yaw = 90;
    // Together with the yaw above, this matches the "Side" preset that View defaults to. A default
    // value does not raise OnPropertyChanged, so the angles must be set here to agree with it.
    _pitch = 8;
    // 70 is also the reference distance that Distance divides by, so at this zoom a box that
    // already fits needs no pull-back.
    _distance = 70;
    _pan = new Vec3d(0, 0, 0);
    // This stands in for the fight box's height until the first fight-view render sets it. The
    // editor's slide is divided by it.
    _boxHeight = 400;
    _ring = [];
    _closeColor = [];
    _closeDepth = [];
    _arenaColor = [];
    _arenaBig = [];
    _arenaDepth = [];
    _arenaBigDepth = [];
    // Projected lines can land far outside the panel, so drawing is clipped to it.
    ClipToBounds = true;
    // This is needed for the Focus call on a press to take keyboard focus.
    Focusable = true;
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    // A switch to "Free", which every orbit or slide drag makes, keeps both the pan and the
    // angles. "Free", "Fight" and unknown names all fall to the switch's last arm, so the camera
    // does not jump.
    base.OnPropertyChanged(change);

    // A preset view is a camera position, so it resets any sliding made to the free one.
    if (change.Property == ViewProperty && View != "Free") _pan = new Vec3d(0, 0, 0);

    // A preset view is a camera position, so it sets the orbit angles.
    if (change.Property == ViewProperty)
      (_yaw, _pitch) = View switch
      {
        "Top" => (0.0, 89.0),
        "Side" => (90.0, 8.0),
        "Front" => (0.0, 8.0),
        "Three-quarter" => (30.0, 10.0),
        _ when View.StartsWith("Yaw:", StringComparison.Ordinal) => YawPitch(View[4..]),
        _ => (_yaw, _pitch),
      };
  }

  /// <summary>The yaw and pitch a preset view means, "90:12".</summary>
  private static (double Yaw, double Pitch) YawPitch(string text)
  {
    // "90:12" gives (90, 12) and "45" gives (45, 12). An empty or unparsable part falls back on
    // its own, so "x:y" gives (90, 12).
    var parts = text.Split(':');
    // The invariant culture makes "12.5" read the same under any locale.
    static double D(string[] parts, int i, double or) =>
      i < parts.Length && double.TryParse(parts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : or;
    return (D(parts, 0, 90), D(parts, 1, 12));
  }

  protected override void OnPointerPressed(PointerPressedEventArgs e)
  {
    var at = e.GetPosition(this);
    Focus();

    // The camera editor: a drag on the player view steers its camera, and a click on one of its
    // saved marks in the other views goes to that mark.
    var editor = CameraEditor;
    // The checks below run in a fixed order, and the first that takes the press returns. The order
    // is editor camera, slide, foot pin, pose handle, body part, and last a plain orbit drag.
    if (editor is not null)
    {
      var pp = e.GetCurrentPoint(this);
      var buttons = pp.Properties;
      // The player view when the editor steers it: dragging orbits, right-dragging slides.
      if (View == "Fight" && editor.CameraThrough && (buttons.IsLeftButtonPressed || buttons.IsRightButtonPressed))
      {
        _cameraDrag = at;
        _cameraSlide = buttons.IsRightButtonPressed;
        editor.CameraBegin();
        e.Pointer.Capture(this);
        return;
      }
      // Marks are tested against _lastCam, the camera of the last render, so a hit matches what is
      // on screen. The box is ±12 by ±10 pixels, a little larger than the 20 by 14 tile drawn.
      // Where marks overlap, the first in the list wins.
      if (!editor.CameraThrough && buttons.IsLeftButtonPressed && _lastCam is { } ec && CameraMarks is { } marks)
        for (var k = 0; k < marks.Count; k++)
          if (Project(ec, marks[k].Eye) is { } hit && Math.Abs(at.X - hit.X) <= 12 && Math.Abs(at.Y - hit.Y) <= 10)
          {
            editor.CameraGoTo(k);
            e.Handled = true;
            return;
          }
    }

    // The whole camera: slide the point it looks at. Shift and middle-drag are kin, so it works
    // whether or not there is a body to hit.
    var hit2 = e.GetCurrentPoint(this);
    // This comes before any pose check, so Shift or a middle drag always moves the camera, even
    // over a body.
    if (hit2.Properties.IsMiddleButtonPressed || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
    {
      _drag = at;
      _sliding = true;
      e.Pointer.Capture(this);
      return;
    }

    var poser = Poser;
    if (poser is not null && _lastCam is { } cam2)
    {
      // A click on a foot's pin toggles whether that foot slides.
      var ev2 = e.GetCurrentPoint(this);
      // The hit is measured from the pin's head, PinBelow under the foot mark, within 8 pixels.
      if (ev2.Properties.IsLeftButtonPressed && FillMarks is { } fillList)
        foreach (var m in fillList.Where(m => m.Foot))
          if (Project(cam2, m.At) is { } fp && Math.Sqrt(Math.Pow(at.X - fp.X, 2) + Math.Pow(at.Y - (fp.Y + PinBelow), 2)) <= 8)
          {
            poser.ToggleSlide(m.Id);
            e.Handled = true;
            return;
          }
    }

    // A handle first, since it sits above its wrestler and its body might otherwise be nearer.
    if (poser is not null && _lastCam is { } cam)
    {
      var ev = e.GetCurrentPoint(this);
      if (ev.Properties.IsLeftButtonPressed && poser.PosedIndex >= 0
          && HandleAt(at) is { } handle)
      {
        // Target follows the wrestlers, so it is frozen for the drag. Otherwise moving a body
        // would move the camera under the pointer.
        _heldTarget = Target();
        poser.BeginPose(poser.PosedIndex, poser.PickedBone, cam, at.X, at.Y, handle);
        // The poser may decline the drag. Then _posing stays false, and since _drag is not set
        // either, moves do nothing until release.
        _posing = poser.PoseDragging;
        e.Pointer.Capture(this);
        return;
      }
    }

    // A body part: the posed wrestler's starts a pose drag, anyone else's is picked.
    if (poser is not null && _lastCam is { } cam3)
    {
      var ev3 = e.GetCurrentPoint(this);
      if (ev3.Properties.IsLeftButtonPressed && PartAt(at, cam3) is { } pick)
      {
        if (pick.Index == poser.PosedIndex)
        {
          _heldTarget = Target();
          poser.BeginPose(pick.Index, pick.Bone, cam3, at.X, at.Y, PoseHandle.Part);
          _posing = poser.PoseDragging;
        }
        else poser.PickPart(pick.Index, pick.Bone);
        // Picking someone else's part only selects it. The pointer is captured, but nothing
        // follows the move.
        e.Pointer.Capture(this);
        return;
      }
    }

    // Nothing else took the press, so the drag orbits the camera.
    _drag = at;
    e.Pointer.Capture(this);
  }

  protected override void OnPointerMoved(PointerEventArgs e)
  {
    // The editor's camera has its own gestures: drag turns it, right-drag slides it. Clicks on
    // the marks are handled on the way down.
    if (_cameraDrag is { } cd && CameraEditor is { } ed)
    {
      var now = e.GetPosition(this);
      var dx = now.X - cd.X;
      var dy = now.Y - cd.Y;
      _cameraDrag = now;
      // Both gestures use the step since the last move. The slide is in fractions of the fight
      // box's height, and the turn is 0.3 per pixel.
      if (_cameraSlide) ed.CameraPan(dx / _boxHeight, dy / _boxHeight);
      else ed.CameraOrbit(dx * 0.3, dy * 0.3);
      return;
    }

    if (_posing)
    {
      // The pose drag can end elsewhere, when the poser is cleared or stops dragging. The local
      // state is then dropped without calling EndPose.
      if (Poser is not { } taker || !taker.PoseDragging || _lastCam is not { } cam)
      {
        _posing = false;
        _heldTarget = null;
        return;
      }
      var e3 = e.GetPosition(this);
      taker.DragPose(cam, e3.X, e3.Y);
      // This marks the view as moving, so it renders at the cheaper quality until 180 ms after the
      // last move.
      Moving();
      return;
    }

    if (_drag is not { } last) return;
    var at = e.GetPosition(this);
    if (_sliding)
    {
      // The camera's own right and up in the plane the target sits in, at the depth it sits
      // at, so the point whatever was under the pointer keeps pace with the pointer.
      var yawR = _yaw * Math.PI / 180;
      var pitchR = _pitch * Math.PI / 180;
      // toward is the unit vector from the eye to the target: the negative of the offset that
      // Render places the eye at.
      var toward = new Vec3d(
        -Math.Sin(yawR) * Math.Cos(pitchR), -Math.Sin(pitchR), -Math.Cos(yawR) * Math.Cos(pitchR));
      var right = Norm(Cross(toward, new Vec3d(0, 1, 0)));
      var up = Cross(right, toward);
      // This gives world units per pixel at the target's depth. A 40° vertical view at distance d
      // spans 2·d·tan 20°, so at d = 70 on a 700-pixel panel that is about 0.073 per pixel. The
      // height is floored at 50 so that a tiny panel does not make the slide huge.
      var scale = Distance(_heldTarget ?? Target()) * 2 * Math.Tan(40 * Math.PI / 360) / Math.Max(50, Bounds.Height);
      // Screen y grows downward, so subtracting right and adding up makes the scene follow the
      // pointer instead of moving against it.
      _pan = _pan - right * ((at.X - last.X) * scale) + up * ((at.Y - last.Y) * scale);
    }
    else
    {
      _yaw -= (at.X - last.X) * 0.4;
      // Pitch stops at 89, so the orbit never looks straight down, where right would come from a
      // zero cross product.
      _pitch = Math.Clamp(_pitch + (at.Y - last.Y) * 0.3, -10, 89);
    }
    _drag = at;
    // Any orbit or slide leaves the preset for "Free".
    if (View != "Free") View = "Free";
    Moving();
  }

  protected override void OnPointerReleased(PointerReleasedEventArgs e)
  {
    if (_cameraDrag is not null)
    {
      _cameraDrag = null;
      // CameraEnd pairs with the CameraBegin from the press. The early return keeps this release
      // from touching the pose or orbit state.
      CameraEditor?.CameraEnd();
      e.Pointer.Capture(null);
      return;
    }
    if (_posing)
    {
      _posing = false;
      Poser?.EndPose();
      // Dropping the held target lets the camera reframe the wrestlers where they now stand.
      _heldTarget = null;
      InvalidateVisual();
    }
    _drag = null;
    _sliding = false;
    e.Pointer.Capture(null);
  }

  /// <summary>
  /// The grip the pointer is on: the lift ball out above the wrestler, the ring around the picked
  /// hand, foot or hips, or none.
  /// </summary>
  private PoseHandle? HandleAt(Point at)
  {
    // The grab counts within 10 pixels of the ball's centre, a little more than its drawn radius
    // of PinBelow. The ball is tested before the ring, so it wins where the two overlap.
    if (_liftAt is { } lift
        && Math.Sqrt(Math.Pow(at.X - lift.X, 2) + Math.Pow(at.Y - lift.Y, 2)) <= 10)
      return PoseHandle.Lift;
    // _ring is a polyline of screen points, empty when no ring is drawn. A grab within 5 pixels of
    // any of its segments counts.
    for (var i = 1; i < _ring.Count; i++)
      if (SegmentDistance(at, _ring[i - 1], _ring[i]) <= 5)
        return PoseHandle.Ring;
    return null;
  }

  /// <summary>
  /// The body part nearest the pointer, within 9 pixels, over every wrestler's bones.
  /// </summary>
  private (int Index, int Bone)? PartAt(Point at, ViewCamera cam)
  {
    if (Drawn is not { Count: > 0 } wrestlers) return null;
    (int Index, int Bone)? best = null;
    // Only parts nearer than 9 pixels count. The strict comparison below keeps the first part
    // found on a tie.
    var bestDistance = 9.0;
    for (var i = 0; i < wrestlers.Count; i++)
    {
      var w = wrestlers[i];
      foreach (var part in BodyParts.All)
      {
        // A wrestler with fewer points than a part needs is skipped for that part rather than
        // indexed out of range.
        if (part.To >= w.Points.Length) continue;
        if (Project(cam, w.Points[part.Bone]) is not { } a ||
            Project(cam, w.Points[part.To]) is not { } b) continue;
        // The wrestler in hand is favoured a little, so that a pose being refined is not dropped by accident.
        var distance = SegmentDistance(at, a, b) - (i == PosedIndex ? 2 : 0);
        if (distance >= bestDistance) continue;
        bestDistance = distance;
        best = (i, part.Bone);
      }
    }
    return best;
  }

  /// <summary>Where a point falls on screen through the camera, or null when it is behind it.</summary>
  private static Point? Project(ViewCamera cam, Vec3d p)
  {
    var d = p - cam.Eye;
    var depth = Dot(d, cam.Forward);
    // Points behind the eye, or within 0.5 of it, are dropped rather than flipped or divided by a
    // depth near zero.
    if (depth < 0.5) return null;
    // Screen y grows downward, hence the minus on the up component.
    return new Point(cam.CentreX + Dot(d, cam.Right) / depth * cam.Focal, cam.CentreY - Dot(d, cam.Up) / depth * cam.Focal);
  }

  /// <summary>How far a point is from a line segment on screen.</summary>
  private static double SegmentDistance(Point p, Point a, Point b)
  {
    var dx = b.X - a.X;
    var dy = b.Y - a.Y;
    var length2 = dx * dx + dy * dy;
    // A zero-length segment counts as its first point. t is clamped, so beyond an end the distance
    // is measured to that end.
    var t = length2 < 1e-9 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length2, 0, 1);
    return Math.Sqrt(Math.Pow(p.X - (a.X + t * dx), 2) + Math.Pow(p.Y - (a.Y + t * dy), 2));
  }

  /// <summary>Where the editor camera's drag last was, while one is going on.</summary>
  private Point? _cameraDrag;

  /// <summary>Whether the editor camera's drag slides it rather than turning it.</summary>
  private bool _cameraSlide;

  /// <summary>The camera's target, held still while a pose is dragged.</summary>
  private Vec3d? _heldTarget;


  protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
  {
    // Over the editor's camera the wheel goes to it, with whether Ctrl is held.
    var editor = CameraEditor;
    if (editor is { CameraThrough: true } && View == "Fight")
    {
      editor.CameraWheel(e.Delta.Y, e.KeyModifiers.HasFlag(KeyModifiers.Control));
      e.Handled = true;
      return;
    }
    // Without Ctrl the wheel is left unhandled, so it can still scroll whatever holds the panel.
    if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
    e.Handled = true;
    // Only the wheel's sign is used: each step zooms 10% in or out, and the distance stays between
    // 15 and 300.
    _distance = Math.Clamp(_distance * (e.Delta.Y > 0 ? 0.9 : 1.1), 15, 300);
    Moving();
  }

  private void Moving()
  {
    _moving = true;
    // One timer is reused for the panel's whole life. Each call restarts it, so it fires 180 ms
    // after the last call, and the full-quality render follows then.
    _settle ??= new DispatcherTimer(TimeSpan.FromMilliseconds(180), DispatcherPriority.Background, (_, _) =>
    {
      _settle!.Stop();
      _moving = false;
      InvalidateVisual();
    });
    _settle.Stop();
    _settle.Start();
    InvalidateVisual();
  }

  private Vec3d Target()
  {
    // With no wrestlers, the camera looks at the ring's centre at waist height. The CPU wrestlers
    // are not used on their own.
    if (Drawn is not { Count: > 0 } ws) return new Vec3d(0, Floor + 9, 0);
    double x = 0, z = 0;
    // The players plus the CPU wrestlers, so that the camera keeps them in view and on the ground.
    var group = Ghosts is { Count: > 0 } g ? ws.Concat(g).ToList() : ws.ToList();
    // Point 1 is where the hips ring and the lift handle are placed. Averaging it over everyone
    // gives the group's centre on the ground plane.
    foreach (var w in group) { x += w.Points[1].X; z += w.Points[1].Z; }
    // The height of the framing box's centre, unless posing, and never below waist height.
    var box = Box;
    // While posing, the height stays at Floor + 9, so the camera does not bob as the box changes.
    var centreY = box is not null && Poser is null
      ? Math.Max(Floor + 9, (box.Min.Y + box.Max.Y) / 2)
      : Floor + 9;
    return new Vec3d(x / group.Count, centreY, z / group.Count);
  }

  /// <summary>
  /// The camera distance for the current panel and view: far enough to frame the bodies in the
  /// framing box, with room over their heads and a margin around it.
  /// </summary>
  private double Distance(Vec3d target)
  {
    // The posing camera stays close and put across wrestlers.
    if (Poser is not null) return _distance * 0.65;
    if (Box is not { } box) return _distance;
    var half = Math.Tan(40 * Math.PI / 360);
    var above = Math.Max(box.Max.Y - target.Y, target.Y - box.Min.Y) + 3;
    var width = Math.Max(box.Max.X - box.Min.X, box.Max.Z - box.Min.Z) / 2 + 3;
    // This is the distance at which the larger of the reaches above and below fits the 20°
    // half-view, and the half-width fits 1.4 times that. For above = 30 and half-width = 25, it is
    // max(30 / 0.364, 25 / 0.51) ≈ max(82.4, 49) = 82.4.
    var minimum = Math.Max(above / half, width / (half * 1.4));
    // The max with 1 only ever pulls the camera back, and the zoom stays proportional. With the
    // 82.4 above, zoom 70 gives 82.4 and zoom 35 gives 41.2.
    return _distance * Math.Max(1, minimum / 70); // 70 is the distance the view opens at.
  }

  /// <summary>
  /// Layers are drawn back to front: arena, guides, marker rings, models, close-up, figures, editor
  /// marks, held marks, pose handles, fight cover, hint. Reordering them changes what covers what.
  /// </summary>
  public override void Render(DrawingContext ctx)
  {
    var size = Bounds.Size;
    ctx.FillRectangle(new SolidColorBrush(Color.Parse("#141416")), new Rect(size));
    var target = _heldTarget ?? Target();
    var yawR = _yaw * Math.PI / 180;
    var pitchR = _pitch * Math.PI / 180;
    // The distance is taken from the target before the pan is added, so sliding never changes the
    // zoom.
    var distance = Distance(target);
    target += _pan;
    var cam = new Vec3d(
      target.X + distance * Math.Sin(yawR) * Math.Cos(pitchR),
      target.Y + distance * Math.Sin(pitchR),
      target.Z + distance * Math.Cos(yawR) * Math.Cos(pitchR));
    // The eye and the target rise together, so the shake moves the view without tilting it.
    if (Shake != 0) { cam = cam + new Vec3d(0, Shake, 0); target += new Vec3d(0, Shake, 0); }
    // This is the focal length in panel units for a 40° vertical field of view. A 600-high panel
    // gives about 824.
    var f = size.Height / (2 * Math.Tan(40 * Math.PI / 360));
    var centre = new Point(size.Width / 2, size.Height / 2);

    Rect? safe = null;
    // In every other case, including "Fight" with no shot, the editor is told the orbit camera.
    if (View == "Fight" && Shot is { } shot)
    {
      // The player's exact camera: their eye and what it looks at, with their field of view,
      // drawn only over that box on the panel and covered outside it.
      cam = shot.Eye;
      target = shot.Aim;
      // This is the largest 4:3 box that keeps a 4-unit margin. On a 1000 × 600 panel, h =
      // min(592, 744) = 592, and the width is 789.3.
      var h = Math.Min(size.Height - 8, (size.Width - 8) * 3 / 4.0);
      var w2 = h * 4 / 3;
      safe = new Rect((size.Width - w2) / 2, (size.Height - h) / 2, w2, h);
      // The shot's Fov is taken as vertical, across the box's height.
      f = h / (2 * Math.Tan(shot.Fov / 2 * Math.PI / 180));
      centre = safe.Value.Center;
      _boxHeight = Math.Max(50, h);
    }
    else CameraEditor?.ViewIs(cam, target);

    var fwd = Norm(target - cam);
    var right = Norm(Cross(fwd, new Vec3d(0, 1, 0)));
    // When the view runs along the world up, the cross product is zero, and world X stands in.
    if (right.Length < 1e-6) right = new Vec3d(1, 0, 0);
    var up = Cross(right, fwd);

    // The fight camera can carry a roll, so the screen's own up is turned about the view.
    if (safe is not null && Shot is { } rolled && rolled.Roll != 0)
    {
      // Right and up turn together in their own plane, so both new values are formed before either
      // is assigned.
      var a = rolled.Roll * Math.PI / 180;
      var c = Math.Cos(a);
      var sn = Math.Sin(a);
      var newRight = right * c - up * sn;
      var newUp = up * c + right * sn;
      up = newUp;
      right = newRight;
    }

    // This is kept in panel units for the pointer hit tests. The rasters get scaled copies.
    var cam1 = new ViewCamera(cam, fwd, right, up, f, centre.X, centre.Y);
    _lastCam = cam1;
    var arena1 = Arena;

    // The arena first, with its depth kept so that the models can be drawn against it.
    var s = SuperSample(size);
    // s must be the same for the arena and the models, since the arena's depth buffer is handed to
    // the models at that size.
    float[]? arenaDepth = null;
    if (arena1 is not null) arenaDepth = DrawArena(ctx, arena1, cam1, size, s);
    // Guides, or a ring that has none of its own: the floor grid, the square it stands on and
    // the arrow for which way is which.
    var plainGuides = arena1 is null || Guides;
    var grid = new Pen(new SolidColorBrush(arena1 is null ? Color.Parse("#26262a") : Color.FromArgb(46, 255, 255, 255)), 1);
    for (var z = -40; plainGuides && z <= 40; z += 10)
    {
      Line(ctx, new Vec3d(z, Floor, -40), new Vec3d(z, Floor, 40), grid, cam1);
      Line(ctx, new Vec3d(-40, Floor, z), new Vec3d(40, Floor, z), grid, cam1);
    }

    // Without a saved ring, the generic one; with one, only a faint square at the ring's height.
    if (arena1 is null)
    {
      DrawEnvelope(ctx, cam1);
    }
    else if (Guides)
    {
      // The 35-unit square matches the generic ring's inner dashed square, at its deck height of
      // 10.5 rather than Floor.
      RingSquare(ctx, 35, 10.5, new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), 1, new DashStyle([4, 4], 0)), cam1);
    }

    if (plainGuides)
    {
      var floorRing = new Pen(new SolidColorBrush(Color.Parse("#3a5a8a")), 1);
      Line(ctx, new Vec3d(0, Floor, 0), new Vec3d(0, Floor, 6), floorRing, cam1);
      // The label is drawn only outside the fight view.
      if (safe is null && Project(cam1, new Vec3d(0, Floor, -14)) is { } tag)
        ctx.DrawText(Text("the fight camera's side is +Z", 10.5, arena1 is null ? "#5a7aaa" : "#a0b8e0"), tag);
    }

    var ms = ShowModels && Models is { Count: > 0 } shown ? shown : null;
    // The marker rings are drawn before the models so that the bodies cover them. They sit on
    // SurfaceUnder, so a wrestler off the deck gets one on the ground.
    if (ms is not null && Drawn is not null)
    {
      // Each wrestler's marker ring under them, in their own colour.
      foreach (var w in Drawn)
        if (Project(cam1, new Vec3d(w.Points[1].X, SurfaceUnder(w.Points[1]), w.Points[1].Z)) is { } hub)
        {
          var tint = Color.Parse(w.Color);
          ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb(70, tint.R, tint.G, tint.B)), new Pen(new SolidColorBrush(tint), 1.5), hub, 16, 6);
        }
    }

    // The wrestlers' own meshes, depth-tested against the arena behind them.
    if (ms is { Count: > 0 })
    {
      DrawModels(ctx, ms, cam1, size, s, arenaDepth);

      // The close-up is left out of the fight view and is only drawn along with models.
      if (CloseUp is { } close && safe is null) DrawCloseUp(ctx, ms, close, size);
    }
    // Without models: the simple stick figures.
    else if (Drawn is not null)
      foreach (var w in Drawn)
      {
        var pen = new Pen(new SolidColorBrush(Color.Parse(w.Color)), 3, null, PenLineCap.Round);
        // Only points whose parent index is above 0 are joined, and point 41 never is. The same
        // rule holds for all three stick figure kinds below.
        for (var i = 0; i < w.Points.Length; i++)
          if (w.Parent[i] > 0 && i is not 41) Line(ctx, w.Points[w.Parent[i]], w.Points[i], pen, cam1);
        // The head circle is centred between points 7 and 8. Its radius is the screen height of
        // 1.6 units along the camera's up, so it shrinks with distance as the bones do.
        if (Project(cam1, (w.Points[7] + w.Points[8]) * 0.5) is { } head
            && Project(cam1, (w.Points[7] + w.Points[8]) * 0.5 + cam1.Up * 1.6) is { } crown)
          ctx.DrawEllipse(null, pen, head, Math.Abs(crown.Y - head.Y), Math.Abs(crown.Y - head.Y));
        if (Project(cam1, new Vec3d(w.Points[1].X, SurfaceUnder(w.Points[1]), w.Points[1].Z)) is { } hub)
          ctx.DrawEllipse(new SolidColorBrush(Color.Parse("#40000000")), null, hub, 14, 5);
      }

    // The CPU wrestler in each fight, who is in the bout but not something you play: a thinner stick figure.
    if (Ghosts is { Count: > 0 } gs)
      foreach (var w in gs)
      {
        var pen = new Pen(new SolidColorBrush(Color.Parse(w.Color)), 2.5, null, PenLineCap.Round);
        for (var i = 0; i < w.Points.Length; i++)
          if (w.Parent[i] > 0 && i is not 41) Line(ctx, w.Points[w.Parent[i]], w.Points[i], pen, cam1);
        if (Project(cam1, (w.Points[7] + w.Points[8]) * 0.5) is { } head
            && Project(cam1, (w.Points[7] + w.Points[8]) * 0.5 + cam1.Up * 1.6) is { } crown)
          ctx.DrawEllipse(null, pen, head, Math.Abs(crown.Y - head.Y), Math.Abs(crown.Y - head.Y));
      }

    if (Poser is not null && PoseGhosts is { Count: > 0 } gh)
      foreach (var w in gh)
      {
        // In a pale version of their own colour.
        var tint = Color.Parse(w.Color);
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(175, tint.R, tint.G, tint.B)), 1.8, null, PenLineCap.Round);
        for (var i = 0; i < w.Points.Length; i++)
          if (w.Parent[i] > 0 && i is not 41) Line(ctx, w.Points[w.Parent[i]], w.Points[i], pen, cam1);
        if (Project(cam1, (w.Points[7] + w.Points[8]) * 0.5) is { } head
            && Project(cam1, (w.Points[7] + w.Points[8]) * 0.5 + cam1.Up * 1.6) is { } crown)
          ctx.DrawEllipse(null, pen, head, Math.Abs(crown.Y - head.Y), Math.Abs(crown.Y - head.Y));
      }

    // The camera editor: in the player view, where its camera aims; elsewhere, its saved marks
    // with the path between them and a line to what each looks at.
    if (CameraEditor is { } editorC)
    {
      var gold = new SolidColorBrush(Color.Parse("#f0b85a"));
      if (editorC.CameraThrough && View == "Fight" && Shot is { } on
          && Project(cam1, on.Aim) is { } pin)
      {
        ctx.DrawEllipse(gold, null, pin, 4, 4);
        ctx.DrawEllipse(null, new Pen(gold, 1.2, new DashStyle([3, 3], 0)), pin, 10, 10);
      }
      if (!editorC.CameraThrough && CameraMarks is { Count: > 0 } marks)
      {
        var path = new Pen(gold, 1.5, new DashStyle([4, 4], 0));
        var line = new Pen(new SolidColorBrush(Color.FromArgb(150, 240, 184, 90)), 1, new DashStyle([3, 3], 0));
        for (var k = 1; k < marks.Count; k++) Line(ctx, marks[k - 1].Eye, marks[k].Eye, path, cam1);
        for (var k = 0; k < marks.Count; k++)
        {
          var m = marks[k];
          Line(ctx, m.Eye, m.At, line, cam1);
          if (Project(cam1, m.Eye) is { } at)
          {
            var tile = new Rect(at.X - 10, at.Y - 7, 20, 14);
            ctx.DrawRectangle(m.Current ? gold : new SolidColorBrush(Color.Parse("#2a2418")),
              new Pen(gold, 2), tile, 2, 2);
            var num = new FormattedText(
              $"frame {m.Frame:0}", System.Globalization.CultureInfo.InvariantCulture,
              FlowDirection.LeftToRight, new Typeface("Inter"), 11, new SolidColorBrush(Color.Parse("#f0d9a8")));
            // Labels alternate below and above their tiles by index, so neighbouring labels are
            // less likely to overlap.
            ctx.DrawText(num, new Point(at.X - num.Width / 2, k % 2 == 0 ? at.Y + 10 : at.Y - 10 - num.Height));
          }
        }
      }
    }

    // Held feet and hands: a yellow pin under a foot, ringed with dashes where it slides and
    // filled where it stays put, and a pair of blue circles at a hand.
    if (Poser is not null && FillMarks is { Count: > 0 } fills)
      foreach (var stat in fills)
        if (Project(cam1, stat.At) is { } mark)
        {
          if (stat.Foot)
          {
            var yellow = new SolidColorBrush(Color.Parse("#ffd84a"));
            var mat = new Point(mark.X, mark.Y + PinBelow);
            ctx.DrawLine(new Pen(yellow, 1.5), mark, mat);
            if (stat.Sliding)
              ctx.DrawEllipse(null, new Pen(yellow, 1.5, new DashStyle([2, 2], 0)), mat, 5.5, 5.5);
            else
              ctx.DrawEllipse(yellow, null, mat, 4.5, 4.5);
          }
          else
          {
            var pen = new Pen(new SolidColorBrush(Color.Parse("#6fd3ff")), 1.8);
            ctx.DrawEllipse(null, pen, mark + new Point(-2.5, 0), 3.5, 3.5);
            ctx.DrawEllipse(null, pen, mark + new Point(2.5, 0), 3.5, 3.5);
          }
        }

    // The wrestler being posed: its bones, the picked one thick, and a handle: a ring around a
    // picked hand or foot, or a ring around the hips with the lift ball above them. Their places
    // are kept for telling a grab on them from one elsewhere.
    _ring = [];
    // The handles are cleared on every render, so once none is shown, HandleAt finds nothing to
    // grab.
    _liftAt = null;
    if (Poser is not null && Drawn is { } wl && PosedIndex is var boss && boss >= 0 && boss < wl.Count)
    {
      var pick = wl[boss];
      var grey = new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), 1.2, null, PenLineCap.Round);
      var thick = new Pen(new SolidColorBrush(Color.Parse("#ffd84a")), 4, null, PenLineCap.Round);
      var faint = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
      foreach (var part in BodyParts.All)
      {
        if (part.To >= pick.Points.Length) continue;
        Line(ctx, pick.Points[part.Bone], pick.Points[part.To], part.Bone == PickedBone ? thick : grey, cam1);
      }
      foreach (var part in BodyParts.All)
      {
        if (Project(cam1, pick.Points[part.Bone]) is not { } p) continue;
        ctx.DrawEllipse(part.Bone == PickedBone ? new SolidColorBrush(Color.Parse("#ffd84a")) : faint, null, p,
          part.Bone == PickedBone ? 4 : 2.5, part.Bone == PickedBone ? 4 : 2.5);
      }
      var handleStroke = new Pen(new SolidColorBrush(Color.Parse("#ffd84a")), 2);
      // These four bones get the screen-sized ring. The is pattern binds before &&, so the length
      // check applies to all four.
      if (PickedBone is 13 or 19 or 29 or 39 && PickedBone < pick.Points.Length)
      {
        if (Project(cam1, pick.Points[PickedBone]) is { } end)
        {
          ctx.DrawEllipse(null, handleStroke, end, HandRing, HandRing);
          // 49 points at steps of π/24 run from 0 to 2π, so the last point meets the first and the
          // polyline closes.
          _ring = Enumerable.Range(0, 49).Select(k => end + new Point(HandRing * Math.Cos(k * Math.PI / 24), HandRing * Math.Sin(k * Math.PI / 24))).ToList();
        }
      }
      else if (PickedBone == 1 && Project(cam1, pick.Points[1]) is { } pelvis1)
      {
        // The hips ring lies flat in world units around point 1. If any of its points fails to
        // project, no ring is drawn or grabbable, but the lift ball still is.
        var ring = Enumerable.Range(0, 49).Select(k => Project(cam1, pick.Points[1] + new Vec3d(HipsRing * Math.Cos(k * Math.PI / 24), 0, HipsRing * Math.Sin(k * Math.PI / 24)))).ToList();
        if (ring.All(p => p is not null))
        {
          _ring = ring.Select(p => p!.Value).ToList();
          for (var i = 1; i < _ring.Count; i++) ctx.DrawLine(handleStroke, _ring[i - 1], _ring[i]);
        }
        // The ball sits a fixed LiftAbove pixels above the pelvis on screen, whatever the camera's
        // distance.
        var lifted = pelvis1 + new Point(0, -LiftAbove);
        _liftAt = lifted;
        ctx.DrawLine(handleStroke, pelvis1 + new Point(0, -8), lifted + new Point(0, PinBelow));
        ctx.DrawEllipse(new SolidColorBrush(Color.Parse("#2a2a2e")), handleStroke, lifted, PinBelow, PinBelow);
        ctx.DrawText(Text("↕", 12, "#ffd84a"), lifted + new Point(-4, -8.5));
      }
    }

    // Outside the fight box a dark cover goes over what would not be on the 4:3 screen, so
    // the box's edges read at a glance, and the box itself is drawn as a quiet outline.
    if (safe is { } box)
    {
      // The cover is drawn after the scene so that it covers figures outside the box. Its alpha of
      // e0 leaves them faintly visible.
      var cover = new SolidColorBrush(Color.Parse("#e0141416"));
      ctx.FillRectangle(cover, new Rect(0, 0, size.Width, box.Top));
      ctx.FillRectangle(cover, new Rect(0, box.Bottom, size.Width, size.Height - box.Bottom));
      ctx.FillRectangle(cover, new Rect(0, box.Top, box.Left, box.Height));
      ctx.FillRectangle(cover, new Rect(box.Right, box.Top, size.Width - box.Right, box.Height));
      ctx.DrawRectangle(new Pen(new SolidColorBrush(Color.Parse("#3a3a40"))), box);
    }

    if (Hint)
      ctx.DrawText(
        Text(Poser is not null
          ? "click a body part and drag it (or its ring) · drag elsewhere or right-drag to turn the view, Shift+drag to move it, ctrl + scroll to zoom · Esc puts a drag back"
          : View == "Fight"
            ? "as the player sees it · " + CameraName + ", 4:3 · drag to leave it"
            : View == "Free"
              ? "free view · drag to turn, Shift+drag or middle-drag to move, ctrl + scroll to zoom"
              : View.StartsWith("Yaw:", StringComparison.Ordinal)
                ? "seen from inside the ring · drag to turn, Shift+drag to move, ctrl + scroll to zoom"
              : View.ToLowerInvariant() + " view · drag to turn, Shift+drag to move, ctrl + scroll to zoom", 11.5,
          "#8c8c94"),
        new Point(12, size.Height - 22));
  }

  /// <summary>
  /// The face shot or the hands shot, in a captioned frame at the top right of the panel. Left
  /// off in the player's view and when the panel is too small for it.
  /// </summary>
  private void DrawCloseUp(DrawingContext ctx, IReadOnlyList<PosedModel> models, CloseUpShot close, Size size)
  {
    const double frame = 210;
    // 575 × 370 leaves room beside the scene for the 230-wide, 250-high frame placed 96 from the
    // top.
    if (size.Width < 575 || size.Height < 370) return;
    // The picture is rendered at the panel's pixel scale, at twice that and averaged down unless playing.
    var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
    // n is the picture's size in device pixels: 210 at a scale of 1, 315 at 1.5.
    var n = (int)Math.Round(frame * scale);
    var shots = Playing ? 1 : 2;
    var work = n * shots;
    // The bitmap and _closeColor are sized together and remade only when n changes. The depth
    // buffer follows work, which also changes with Playing.
    if (_closeBmp is null || _closeBmp.PixelSize.Width != n)
    {
      _closeBmp = new WriteableBitmap(new PixelSize(n, n), new Vector(96 * scale, 96 * scale), PixelFormat.Bgra8888, AlphaFormat.Premul);
      _closeColor = new int[n * n];
    }
    if (_closeDepth.Length != work * work) _closeDepth = new float[work * work];
    // At one shot, the render goes straight into the final colours. At two, a new work × work
    // buffer is made each frame and averaged down into them.
    var closeColor = shots == 1 ? _closeColor : new int[work * work];
    // A model index in range shows that one model alone. Any other value shows them all.
    ModelRaster.Render(
      close.Model is >= 0 and < int.MaxValue && close.Model < models.Count ? [models[close.Model]] : models.ToArray(),
      PosePictures.Camera(close.Eye, close.At, work, work, 18), closeColor, _closeDepth, work, work);
    if (shots > 1) ModelRaster.Downsample(closeColor, work, _closeColor, n, n, shots);
    // The copy goes row by row, because the bitmap's row stride can be larger than n pixels.
    using (var fb = _closeBmp.Lock())
      for (var y = 0; y < n; y++)
        System.Runtime.InteropServices.Marshal.Copy(_closeColor, y * n, fb.Address + y * fb.RowBytes, n);

    var rect = new Rect(size.Width - frame - 20 - 14, 96, frame + 20, frame + 40);
    ctx.DrawRectangle(new SolidColorBrush(Color.Parse("#1f1f21")),
      new Pen(new SolidColorBrush(Color.Parse("#3a3a3e"))), rect, 10, 10);
    ctx.DrawText(Text(close.Caption, 11.5, "#e8e8ea"), new Point(rect.X + 10, rect.Y + 8));
    var picture = new Rect(rect.X + 10, rect.Y + 30, frame, frame);
    ctx.FillRectangle(new SolidColorBrush(Color.Parse("#141416")), picture);
    ctx.DrawImage(_closeBmp, new Rect(0, 0, n, n), picture);
  }

  /// <summary>The panel's own size in device pixels, whatever the display is scaled to.</summary>
  private (int Width, int Height, double Scale) Pixels(Size size)
  {
    var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
    // Each side is kept between 1 and 4000 device pixels, so a zero-sized panel still gets a
    // one-pixel buffer. On a larger panel, the image is stretched to fit.
    return (Math.Clamp((int)Math.Round(size.Width * scale), 1, 4000), Math.Clamp((int)Math.Round(size.Height * scale), 1, 4000), scale);
  }

  /// <summary>How many device pixels each final one is drawn from: 2 on a quiet render, 1 while things are moving.</summary>
  private int SuperSample(Size size)
  {
    var (w, h, _) = Pixels(size);
    // The 4 is s², so supersampling is used only while the doubled buffer stays within 16 million
    // pixels. 2560 × 1440 gives about 14.7 million and qualifies; 3840 × 2160 gives 33 million and
    // does not.
    return !Playing && !_moving && (long)w * h * 4 <= 16_000_000 ? 2 : 1;
  }

  /// <summary>
  /// The arena's ring, drawn in software under the figures. Its depth buffer is returned so that
  /// the models can be drawn over what lies behind them and behind what is in front of them.
  /// </summary>
  private float[]? DrawArena(DrawingContext ctx, ArenaRing arena, ViewCamera cam, Size size, int s)
  {
    var (w, h, scale) = Pixels(size);
    if (_arenaBmp is null || _arenaBmp.PixelSize.Width != w || _arenaBmp.PixelSize.Height != h)
    {
      _arenaBmp = new WriteableBitmap(new PixelSize(w, h), new Vector(96 * scale, 96 * scale), PixelFormat.Bgra8888, AlphaFormat.Premul);
      _arenaColor = new int[w * h];
      _arenaDepth = new float[w * h];
    }
    // The target's pixel grid scale times the supersampling factor, so the projection and the
    // depth both work about the full-resolution image before it is turned back down.
    var c = cam with { Focal = cam.Focal * scale * s, CentreX = cam.CentreX * scale * s, CentreY = cam.CentreY * scale * s };
    float[] depth;
    if (s == 1)
    {
      // The fill is opaque and in the panel's background colour, so the image fully covers the
      // fill beneath it.
      ModelRaster.RenderArena(arena, c, _arenaColor, _arenaDepth, w, h, unchecked((int)0xFF141416));
      depth = _arenaDepth;
    }
    else
    {
      // The large buffers are remade only when their length changes, separately from the bitmap.
      if (_arenaBig.Length != w * h * s * s)
      {
        _arenaBig = new int[w * h * s * s];
        _arenaBigDepth = new float[_arenaBig.Length];
      }
      ModelRaster.RenderArena(arena, c, _arenaBig, _arenaBigDepth, w * s, h * s, unchecked((int)0xFF141416));
      ModelRaster.Downsample(_arenaBig, w * s, _arenaColor, w, h, s);
      // When s is 2, the returned depth is at the supersampled size, so DrawModels must be called
      // with the same size and s.
      depth = _arenaBigDepth;
    }
    using (var fb = _arenaBmp.Lock())
      for (var y = 0; y < h; y++)
        System.Runtime.InteropServices.Marshal.Copy(_arenaColor, y * w, fb.Address + y * fb.RowBytes, w);
    ctx.DrawImage(_arenaBmp, new Rect(0, 0, w, h), new Rect(size));
    // The buffer returned is a field that the next frame reuses.
    return depth;
  }

  private void DrawModels(DrawingContext ctx, IReadOnlyList<PosedModel> models, ViewCamera cam, Size size, int s, float[]? startDepth)
  {
    var (w, h, scale) = Pixels(size);
    if (_bmp is null || _bmp.PixelSize.Width != w || _bmp.PixelSize.Height != h)
    {
      _bmp = new WriteableBitmap(new PixelSize(w, h), new Vector(96 * scale, 96 * scale), PixelFormat.Bgra8888, AlphaFormat.Premul);
      _color = new int[w * h];
      _depth = new float[w * h];
    }
    var c = cam with { Focal = cam.Focal * scale * s, CentreX = cam.CentreX * scale * s, CentreY = cam.CentreY * scale * s };
    if (s == 1)
    {
      // startDepth, when given, is the arena's depth, which the models are drawn against.
      ModelRaster.Render(models, c, _color, _depth, w, h, startDepth);
    }
    else
    {
      if (_big.Length != w * h * s * s)
      {
        _big = new int[w * h * s * s];
        _bigDepth = new float[_big.Length];
      }
      ModelRaster.Render(models, c, _big, _bigDepth, w * s, h * s, startDepth);
      ModelRaster.Downsample(_big, w * s, _color, w, h, s);
    }
    using (var fb = _bmp.Lock())
      for (var y = 0; y < h; y++)
        System.Runtime.InteropServices.Marshal.Copy(_color, y * w, fb.Address + y * fb.RowBytes, w);
    ctx.DrawImage(_bmp, new Rect(0, 0, w, h), new Rect(size));
  }

  private static FormattedText Text(string s, double size, string color) =>
    new(s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
      new Typeface("Inter"), size, new SolidColorBrush(Color.Parse(color)));

  /// <summary>
  /// A near-zero vector is returned as it is rather than divided by its length.
  /// </summary>
  private static Vec3d Norm(Vec3d v) => v.Length < 1e-12 ? v : v * (1 / v.Length);
  private static double Dot(Vec3d a, Vec3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
  private static Vec3d Cross(Vec3d a, Vec3d b) =>
    new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

  /// <summary>
  /// What a body is standing on at this point: the ring floor inside the ring's square, the
  /// ground outside it.
  /// </summary>
  private double SurfaceUnder(Vec3d p) =>
    Floor > 0 && (Math.Abs(p.X) > 40.25 || Math.Abs(p.Z) > 40.25) ? 0 : Floor;

  private void Line(DrawingContext ctx, Vec3d a, Vec3d b, IPen pen, ViewCamera cam)
  {
    // A segment with either end behind the eye is dropped whole rather than clipped, so lines
    // passing near the camera can vanish.
    if (Project(cam, a) is { } pa && Project(cam, b) is { } pb) ctx.DrawLine(pen, pa, pb);
  }

  private void RingSquare(DrawingContext ctx, double e, double y, IPen pen, ViewCamera cam)
  {
    Line(ctx, new Vec3d(-e, y, -e), new Vec3d(e, y, -e), pen, cam);
    Line(ctx, new Vec3d(e, y, -e), new Vec3d(e, y, e), pen, cam);
    Line(ctx, new Vec3d(e, y, e), new Vec3d(-e, y, e), pen, cam);
    Line(ctx, new Vec3d(-e, y, e), new Vec3d(-e, y, -e), pen, cam);
  }

  /// <summary>
  /// The generic ring, where no saved one is given: the ground grid around it, the deck with its
  /// corner posts and its square at the ring's height, and the four masts with the walls between them.
  /// </summary>
  private void DrawEnvelope(DrawingContext ctx, ViewCamera cam)
  {
    // The ground grid outside the deck.
    var thin = new Pen(new SolidColorBrush(Color.Parse("#202024")), 1);
    for (var x = -70; x <= 70; x += 10)
    {
      Line(ctx, new Vec3d(x, 0, -77), new Vec3d(x, 0, -40.25), thin, cam);
      Line(ctx, new Vec3d(x, 0, 40.25), new Vec3d(x, 0, 77), thin, cam);
      // The cross lines run only between the deck's sides, so with the first set the ground grid
      // never runs onto the deck.
      if (x > -40 && x < 40)
      {
        Line(ctx, new Vec3d(-77, 0, x), new Vec3d(-40.25, 0, x), thin, cam);
        Line(ctx, new Vec3d(40.25, 0, x), new Vec3d(77, 0, x), thin, cam);
      }
    }
    // The deck's square on the ground, its corner posts up to the ring's height, the square at
    // that height and the inner square inside it.
    var rope = new Pen(new SolidColorBrush(Color.Parse("#3a3a42")), 1.2);
    RingSquare(ctx, 40.25, 0, rope, cam);
    foreach (var (sx, sz) in new[] { (1, 1), (1, -1), (-1, -1), (-1, 1) })
      Line(ctx, new Vec3d(sx * 40.25, 0, sz * 40.25), new Vec3d(sx * 40.25, 10.5, sz * 40.25), rope, cam);
    RingSquare(ctx, 40.25, 10.5, new Pen(new SolidColorBrush(Color.Parse("#4a4a52")), 1.5), cam);
    RingSquare(ctx, 35, 10.5, new Pen(new SolidColorBrush(Color.Parse("#34343a")), 1, new DashStyle([4, 4], 0)), cam);

    // The masts, in grey-white with the walls between them slightly darker.
    var mast = new Pen(new SolidColorBrush(Color.Parse("#6a6a74")), 2.5);
    var wall = new Pen(new SolidColorBrush(Color.Parse("#55555e")), 1.2);
    foreach (var (sx, sz) in new[] { (1, 1), (1, -1), (-1, -1), (-1, 1) })
    {
      Line(ctx, new Vec3d(sx * 43.0, 0, sz * 43.0), new Vec3d(sx * 43.0, 26.2, sz * 43.0), mast, cam);
    }
    foreach (var w in new[] { 14.5, 19.3, 24.1 })
      RingSquare(ctx, 43, w, wall, cam);
  }
}
