using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Alrovio.App.Services;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;
using Alrovio.Core.Sound;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// Editing one move: the current animation posed on the current wrestler model, with its sounds.
/// It knows its move and its ending, so it can put the move back in a finished file when asked.
/// </summary>
public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    private const double PreviewCameraFacing = 90;
    private const int MinLoopFrames = 6;
    public const string ThisChoice = "This choice";
    public const string EveryEnding = "Every ending, one after another";
    [ObservableProperty]
    private string? _poseAnglesTitle;
    private (int A, int B)? _anglesFor;

    /// <summary>The ring the current pose and end point are drawn in, or null if there is none.</summary>
    [ObservableProperty]
    private ArenaRing? _arena;

    /// <summary>The selected arena's freehand note, shown when there is no ring to draw.</summary>
    [ObservableProperty]
    private string? _arenaNote = "";

    [ObservableProperty]
    private bool _cameraThrough;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CameraStepSmall), nameof(CameraStepWords))]
    private bool _cameraBigSteps;
    [ObservableProperty]
    private string? _cameraLine;
    [ObservableProperty]
    private string? _cameraWarning = "";
    [ObservableProperty]
    private double _cameraRoll;
    /// <summary>Whether the camera pad and the keys for the current wrestler are shown.</summary>
    [ObservableProperty]
    private bool _showCameraPad;
    /// <summary>True while the heads-up view is open.</summary>
    [ObservableProperty]
    private bool _showUseView;
    [ObservableProperty]
    private string? _useViewText;
    /// <summary>Where the animation is in the game's own words: the scene, then the frame.</summary>
    [ObservableProperty]
    private string? _cameraFrameText;

    private bool _rollShowing;

    /// <summary>The keys by the frame slider: camera keys, picture changes, and the where-it-ends ruler.</summary>
    [ObservableProperty]
    private IReadOnlyList<CameraMark> _cameraMarks;

    [ObservableProperty]
    private bool _copyCornersOpen;
    private readonly HashSet<double> _cameraNumbersOpen = [];

    private Vec3d _viewEye;
    private Vec3d _viewTarget;

    private bool _haveView;
    private PathKey? _pending;

    /// <summary>True while the pending camera change is a swing or a zoom - it lives on the Keyframe list.</summary>
    private bool _pendingOnKey;
    [ObservableProperty]
    private string? _pendingText;

    /// <summary>
    /// The angle the arena and pose are drawn at ahead of time. Null is the view as exported.
    /// </summary>
    private double? _pickedCamera;

    private bool _cameraDragging;
    private bool _dragOnKey;

    /// <summary>
    /// Plain objects with no state. Only their identity can be used.
    /// </summary>
    private readonly object _wheelSource = new();
    private readonly object _rollSource = new();

    [ObservableProperty]
    private bool _comparing;
    [ObservableProperty]
    private CompareChoice _compareMove;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CompareSide))]
    private bool _compareFaint;
    [ObservableProperty]
    private string? _lineUpAt;
    [ObservableProperty]
    private string? _compareNote = "";
    [ObservableProperty]
    private IReadOnlyList<DrawnWrestler>? _ghosts;
    private MoveDocument _compareDoc;
    private Task? _compareLoad;
    private LoadedAnimation? _compareAnim;
    [ObservableProperty]
    private string? _compareNow;

    private ContextBuilder? _contextBuilder;
    private IReadOnlyList<int>? _stances;
    private ContextChoices? _choices;

    /// <summary>The timeline and the context are shown for a move in an ending.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(JustTheMove), nameof(ShowContext),
        nameof(ShowTimeline))]
    private bool _withContext;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowContext), nameof(ShowTimeline))]
    private ContextView? _chain;
    [ObservableProperty]
    private string? _scenario;
    [ObservableProperty]
    private string? _nowTitle;

    private Task? _contextInit;

    [ObservableProperty]
    private ViewBox _viewBox;

    // frame -> segment and spot, for the current order; -1 outside every piece.
    private int[] _ctxSeg = [];
    private double[] _ctxFrame = [];
    private bool[] _ctxFirst = [];

    [ObservableProperty]
    private string? _modelNote = "";
    private Alrovio.Core.Model.WrsModel? _attackerModel, _receiverModel;
    private bool _loadingAttires;
    /// <summary>
    /// null! only silences the nullable warning. The field stays null until it is first assigned.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AttackerText))]
    private AttireChoice _attackerAttire = null!;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReceiverText))]
    private AttireChoice _receiverAttire = null!;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DrawModels))]
    private IReadOnlyList<PosedModel>? _models;

    private readonly MainViewModel _main;
    private readonly IReadOnlyDictionary<int, string> _endings;
    private readonly IReadOnlyList<string> _endingWords;
    private readonly GameRanges? _ranges;

    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _checkTimer;
    private readonly Stopwatch _clock = new();

    private readonly Dictionary<string, Clip> _clips = [];

    // Animation
    [ObservableProperty]
    private LoadedAnimation? _animation;

    // Pose and the parts you can move.
    [ObservableProperty]
    private PartChoice _selectedPart = null!;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMoveTab), nameof(IsAnimationTab), nameof(IsSoundsTab), nameof(IsPoseTab), nameof(IsFaceTab), nameof(ShowSections), nameof(IsContextTab), nameof(ShowRoleChips), nameof(ShowUnusedRow), nameof(ShowContext), nameof(ShowTimeline),
        nameof(PoseInput), nameof(PosedIndex))]
    private string _tab = "move";
    [ObservableProperty]
    private int _roleIndex;

    [ObservableProperty]
    private bool _showUnused;

    // Undo and redo
    private readonly Stack<string> _undo = [];
    private readonly Stack<string> _redo = [];

    // What the file on disk holds, for telling that there is something to lose
    private string? _saved;

    // A slider drag and typing both fire several PropertyChanged events for one action;
    // they become one undo step, including after releasing then pressing again.
    private object? _lastSource;
    private DateTime _lastEditAt;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SavedText))]
    private bool _dirty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SavedText))]
    private DateTime _savedAt;

    // Things You have looked at and either fixed or said are fine: gone from the Check tab.
    private readonly HashSet<string> _meantIt = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ChecksText), nameof(ChecksOk), nameof(ChecksFix), nameof(ChecksLook))]
    private int _toFix, _toLook;
    [ObservableProperty]
    private bool _showChecks;
    private bool _dragging;
    [ObservableProperty] private bool _copyingSounds;
    [ObservableProperty] private string? _copySearch = "";
    [ObservableProperty] private SoundSource? _copyPick;
    private IReadOnlyList<SoundSource>? _soundClips;
    /// <summary>
    /// The trailing bar separates this prefix from the name that follows it.
    /// </summary>
    private const string StandardSounds = "standard|";

    [ObservableProperty] private bool _askingUnsaved;
    private Action? _afterUnsaved;

    [ObservableProperty]
    private bool _askingTest;

    [ObservableProperty]
    private TestSlot _testSlot;
    [ObservableProperty]
    private string? _testProblem = "";

    /// <summary>The launched test, while it is running - a press on Play tests Your move, not a picture.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTesting), nameof(TestingText))]
    private Process? _testGame;
    private TestSlot _testedSlot;
    private TestMatchSetup? _testedMatch;
    private (int Wins1, int Wins2)? _matchStatus;
    private int _statusWaited;
    private DispatcherTimer? _statusTimer;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TestMe), nameof(TestRepeatNote),
        nameof(HasTestRepeatNote))]
    private bool _testCpu;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TestOpponentFights))]
    private bool _testOpponentDummy;
    [ObservableProperty]
    private AttireChoice _testAttacker;
    [ObservableProperty]
    private AttireChoice _testReceiver;
    [ObservableProperty]
    private StageChoice _testStage = null!;
    [ObservableProperty]
    private string _testEnd = null!;
    [ObservableProperty]
    private bool _testSkipMovies;

    [ObservableProperty]
    private double _picture;

    [ObservableProperty]
    private bool _playing;

    [ObservableProperty]
    private bool _loop;

    /// <summary>Play the way the game plays it: the small bar held still, then the run.</summary>
    [ObservableProperty]
    private bool _asInGame;

    [ObservableProperty]
    private PlaySpeed _playSpeed = PlaySpeed.Half;

    // What the frame box is showing. The slider moves while the box is focused, and writing
    // into a focused box is what throws the caret away - so the two are only tied together
    // when the box has nothing of the writer's in it.
    private string? _frameEdit;

    [ObservableProperty]
    private bool _smallestBar;

    [ObservableProperty]
    private IReadOnlyList<DrawnWrestler>? _drawn;

    [ObservableProperty]
    private CameraShot? _fightShot;
    private CameraShot[]? _justMoveShots;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSide), nameof(IsFront), nameof(IsTop),
        nameof(IsFree), nameof(IsFight))]
    private string? _view = "Side";

    /// <summary>
    /// LoadPosePicturesAsync writes -1 directly as the eye column in the picture cache, so the two
    /// must stay equal.
    /// </summary>
    public const int EyesLane = -1;
    public const double EyeRestY = 12.9;
    [ObservableProperty]
    private string? _eyesTitle;
    [ObservableProperty]
    private string? _lipsTitle;
    [ObservableProperty]
    private string? _eyesNote = "";
    [ObservableProperty]
    private string? _lipsWarning = "";

    [ObservableProperty]
    private bool _canDeleteEyeKey;

    [ObservableProperty]
    private bool _canDeleteLipKey;

    /// <summary>Whether this round's design has the talking shapes at all.</summary>
    [ObservableProperty]
    private bool _hasLips;

    private WrsModel? _eyesBuiltFor;

    [ObservableProperty]
    private bool _showEyesAndLips;

    [ObservableProperty]
    private string? _faceTitle;
    [ObservableProperty]
    private string? _leftHandTitle;
    [ObservableProperty]
    private string? _rightHandTitle;
    [ObservableProperty]
    private string? _addKeyText;
    [ObservableProperty]
    private string? _faceWarning = "";
    [ObservableProperty]
    private string? _picturesNote = "";

    [ObservableProperty]
    private bool _canDeleteFaceKey;
    [ObservableProperty]
    private bool _canDeleteLeftHandKey;
    [ObservableProperty]
    private bool _canDeleteRightHandKey;

    /// <summary>
    /// Keyed by model, pose column and pose number. Column -1 holds the eye pictures (numbers 0 to
    /// 8 and 100 to 108).
    /// </summary>
    private readonly Dictionary<(WrsModel, int, int), Bitmap> _posePictures = [];
    /// <summary>
    /// Read once, on the first picture load. The close-up and HeadAxis need it, so they stay off
    /// until then.
    /// </summary>
    private Clip? _stanceClip;
    /// <summary>
    /// Passed both to the drawing and to the bitmap conversion, so the two always agree on size.
    /// </summary>
    private const int PictureSize = 84;

    // The character the pictures are rendered with, and how many faces the picture turns through.
    private WrsModel? _pictureModel;
    /// <summary>
    /// This is 0 before the first load. Every keyed face is then beyond it, so all face tiles are
    /// Missing and the warning shows.
    /// </summary>
    private int _pictureFaces;

    /// <summary>
    /// The model the face and hand tiles were last built for. Setting it to null forces a rebuild.
    /// </summary>
    private WrsModel? _builtFor;

    /// <summary>
    /// The game's A109 clip, used for byte comparison. It stays null if it couldn't be read, and
    /// then the note stays empty.
    /// </summary>
    private byte[]? _placeholder;
    [ObservableProperty]
    private string? _placeholderNote = "";
    [ObservableProperty]
    private CloseUpShot? _closeUp;

    /// <summary>
    /// Holds the axis row and its sign, as HeadAxis returns them.
    /// </summary>
    private readonly Dictionary<WrsModel, (int X, int Y)> _headAxes = [];
    /// <summary>
    /// The key in Doc.Notes under which fill settings are kept, one object per part and role.
    /// </summary>
    private const string FillKey = "filling";

    [ObservableProperty]
    private bool _fillOn;

    [ObservableProperty]
    private bool _fillFeet;

    [ObservableProperty]
    private bool _fillHands;

    [ObservableProperty]
    private bool _fillMat;
    /// <summary>
    /// Starts on the first name, straight.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FillStraight), nameof(FillEased), nameof(FillSmooth))]
    private string _fillMovement = MovementNames[0];
    [ObservableProperty]
    private bool _showBeforeFill;
    [ObservableProperty]
    private bool _fillOpen;
    [ObservableProperty]
    private string? _fillHeader;
    [ObservableProperty]
    private string? _fillLine;
    [ObservableProperty]
    private string? _fillNote = "";
    [ObservableProperty]
    private bool _fillHasPartner;
    [ObservableProperty]
    private IReadOnlyList<FillMark> _fillMarks = [];
    /// <summary>
    /// While true, SetFill does nothing.
    /// </summary>
    private bool _fillShowing;
    /// <summary>
    /// Keyed the same way as the fill notes, by NoteKey(part, role).
    /// </summary>
    private readonly Dictionary<string, FillResult> _fillResults = [];

    /// <summary>What each move has come to, once its filling has been worked out - read again
    /// only when the move is changed or saved.</summary>
    private readonly Dictionary<string, string> _fillMade = [];

    private List<(int From, int Play)>? _markSlides;

    [ObservableProperty]
    private bool _frameRulesOpen;
    [ObservableProperty]
    private string? _frameRulesHeader;
    [ObservableProperty]
    private string? _firstFrameText;
    [ObservableProperty]
    private string? _lastFrameText;
    [ObservableProperty]
    private bool _canPutStart;
    [ObservableProperty]
    private bool _canUnlockFirst;

    [ObservableProperty]
    private bool _canLockFirst;

    [ObservableProperty]
    private bool _hasEndRule;

    [ObservableProperty]
    private bool _canSnapLast;

    [ObservableProperty]
    private int _timelineMarks;

    private bool _lastMatches;
    private object? _rulesFor;

    private StartRule? _startRule;
    private EndRule? _endRule;
    private bool _rulesWaiting;
    private enum StartChoice { FromFile, GameStart, FromAnother, Unlocked }
    private enum EndChoice { OwnFile, FromAnother, Locked }
    private readonly Dictionary<string, string?> _seenEndings = [];
    private bool _restoring;

    private JsonObject? _ruleNotes;

    [ObservableProperty]
    private bool _framesOpen;
    [ObservableProperty]
    private string? _addFramesText = "";

    [ObservableProperty]
    private string? _deleteFromText = "";

    [ObservableProperty]
    private string? _deleteToText = "";

    [ObservableProperty]
    private bool _framesBoth = true;
    [ObservableProperty]
    private string? _framesHeader;
    [ObservableProperty]
    private string? _framesLength;
    [ObservableProperty]
    private string? _addFramesWhere;

    [ObservableProperty]
    private bool _framesHasPartner;

    [ObservableProperty]
    private int _pickedBone;
    [ObservableProperty]
    private string? _posePicked;
    [ObservableProperty]
    private string? _poseHint;
    [ObservableProperty]
    private bool _feetStayPut;
    /// <summary>
    /// Static, so one copied pose is shared by every editor instance.
    /// </summary>
    private static PoseCopy _poseClipboard;
    private Clip? _poseClip;
    private int _poseRole;
    private int _poseDrawn;
    private int _poseFrame;
    private int _poseBone;
    private Start _poseStart;
    private BonePose?[]? _poseBase;
    private Posed _poseBasePosed;
    private PoseHandle _poseHandle;
    private Vec3d _poseGrab;
    private double _poseSweep;
    private double _poseAngle;
    private double _poseX0;
    private double _poseY0;
    private double _poseTurnSign;
    private bool _poseMoved;
    private readonly Dictionary<string, IReadOnlyList<PoseLine>> _poseLines = [];
    private Dictionary<string, int>? _clipIndex;
    private object? _pushKey;
    private Vec3d[][]? _push;
    [ObservableProperty]
    private string? _pushNote = "";
    [ObservableProperty]
    private bool _showGhostPoses = true;
    [ObservableProperty]
    private IReadOnlyList<DrawnWrestler>? _poseGhosts;
    private const string GhostBefore = "#ff8ad0";
    private const string GhostAfter = "#9be36f";
    [ObservableProperty]
    private bool _readyPosesOpen;
    [ObservableProperty]
    private string? _readyPosesNote = "";
    private PoseLibrary _poseLibrary;
    private const int ReadyPictureSize = 66;
    private int _readyVersion;
    private AttireChoice? _readyAttire;
    [ObservableProperty]
    private ReadyPoseTile _renaming;
    [ObservableProperty]
    private string? _renameText = "";
    [ObservableProperty]
    private bool _showGameFramePicker;
    [ObservableProperty]
    private string? _gameClipSearch;
    [ObservableProperty]
    private string? _gameClipPicked;
    [ObservableProperty]
    private double _gameClipFrame;
    [ObservableProperty]
    private double _gameClipLast;
    [ObservableProperty]
    private IReadOnlyList<PoseLine>? _gameClipLines;
    [ObservableProperty]
    private string? _gameClipText;
    private Clip? _gameClip;
    [ObservableProperty]
    private int _introCorner;
    [ObservableProperty]
    private string? _cameraName;
    private CameraShot[]? _closeUpShots;
    private LoadedAnimation? _closeUpFor;
    private int _closeUpAngle;
    [ObservableProperty]
    private bool _showShakes;
    [ObservableProperty]
    private ArenaRing? _shownArena;
    [ObservableProperty]
    private double _viewShake;
    private object? _ropesFor;
    private RopeShape[][]? _ropes;
    private SoundLibrary _sounds;
    private string? _soundsProblem;
    private readonly Random _soundRng = new();
    private double[]? _soundFrames;
    private bool[]? _soundFirstPass;
    private LoadedAnimation? _soundAnimation;
    private bool _keepSoundPlace;
    [ObservableProperty]
    private bool _soundOn;
    [ObservableProperty]
    private double _soundVolume;
    [ObservableProperty]
    private string? _floorChoice = Floors[0];
    [ObservableProperty]
    private bool _viewOptionsOpen;
    private string? _viewKey;
    [ObservableProperty]
    private VoiceLineChoice _voiceLine;
    [ObservableProperty]
    private string? _voiceNote;
    private bool _voiceLinesFor;
    private bool _voiceLinesRead;
    private string? _voiceOwner;
    private bool _voiceOwnerSpeaks;
    private readonly Dictionary<string, SoundSample> _ownLineSamples = [];
}
