using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

// The members the other parts of the editor call and no part held: the context (what the game
// plays before and after the move), the comparison with an original move, the play bar's
// refresh, the gap rules, the face and hand keys, and the camera keys' helpers.
public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    // ---- the context ------------------------------------------------------------------------

    /// <summary>The chain before and after the move is shown (not while posing: the pose tab edits the move alone).</summary>
    public bool ShowContext => WithContext && Chain != null && !IsPoseTab;
    public bool ShowTimeline => !ShowContext;
    public bool JustTheMove => !WithContext;
    public bool IsContextTab => Tab == "context";

    /// <summary>Done once the original clips the context is made of are read.</summary>
    public Task ContextReady => _contextInit ?? Task.CompletedTask;

    public ObservableCollection<NowLine> NowLines { get; } = [];

    [RelayCommand] private void TabContext() => Tab = "context";

    /// <summary>Reads what the context is made of off the UI thread: the game's clips and the
    /// roster's stances; then places the move as the game does and lays out the chain.</summary>
    private async Task InitContextAsync()
    {
        try
        {
            // Any failure to load, including the game's, ends in the catch with the title set, and
            // the animation is not rebuilt.
            var (game, _, endings) = await _main.LoadGameAsync();
            var (builder, stances) = await Task.Run(() =>
            {
                // The builder and the stances are made on a worker thread, under the game's lock.
                lock (game) return (new ContextBuilder(game, _skeleton, endings), game.Stances);
            });
            _contextBuilder = builder;
            _stances = stances;
            // Choices already made are kept.
            _choices ??= new ContextChoices();
        }
        catch (Exception e)
        {
            NowTitle = "The original clips couldn't be read: " + e.Message;
            return;
        }
        Animation = Build();
        RebuildContext();
        BuildSections();
        Update();
    }

    /// <summary>The chain for the choices made, or none when the move is shown alone.</summary>
    private void RebuildContext()
    {
        // This runs on every path, including when the chain is cleared below.
        ResetContextSound();
        if (!WithContext || _contextBuilder == null || _choices == null || Animation.Roles.Count == 0)
        {
            Chain = null;
            return;
        }
        // Without an attire, or with a row past the roster's stances, AttackerAttire falls back to
        // style 0 and ReceiverAttire to 9.
        int attacker = StanceOf(AttackerAttire, 0), receiver = StanceOf(ReceiverAttire, 9);
        try
        {
            var plans = new List<(string Name, ContextPlan Plan)>();
            // The builder is locked once for every scenario, so all the chains are laid out
            // together.
            lock (_contextBuilder)
                foreach (var (name, choices) in Scenarios())
                    plans.Add((name, _contextBuilder.Build(Doc, Part, Animation, choices, attacker, receiver)));
            Chain = Assemble(plans);
        }
        catch (Exception e)
        {
            Chain = null;
            _main.Message = "The context couldn't be laid out: " + e.Message;
        }
    }

    /// <summary>The choices to play: this one, or with "every ending" each outcome the game can roll in turn.</summary>
    private IEnumerable<(string Name, ContextChoices Choices)> Scenarios()
    {
        var kind = Part.Type;
        // The stage is the part's own type when it is a hold, pin or submission. For the first
        // part, it is the type of a second part of that kind. Otherwise there is none.
        var stage = kind is "hold" or "pin" or "submission" ? kind
            : ReferenceEquals(Part, Doc.Parts[0]) && Doc.Parts.Count > 1 && Doc.Parts[1].Type is "hold" or "pin" or "submission"
                ? Doc.Parts[1].Type : null;
        // With "every ending", a strike other than a running attack gives one chain per outcome,
        // three in all. Anything else with no stage gives one unnamed chain.
        if (Scenario != EveryEnding)
            yield return ("", _choices!);
        else if (IsStrikeKind(kind) && kind != "running attack")
            foreach (var o in Outcomes) yield return (o, _choices! with { Reaction = o });
        else if (kind == "aerial")
            foreach (var (value, text) in ContextBuilder.AerialOutcomes(Part)) yield return (text, _choices! with { Aerial = value });
        else if (stage != null)
            foreach (var e in StageEndings(stage)) yield return (e.Text, _choices! with { StageEnding = e.Value });
        else
            yield return ("", _choices!);
    }

    /// <summary>Grapples that start in a lock-up: the wrestlers stand locked before the move.</summary>
    private static bool LockUpKind(string kind) => kind is "front grapple" or "back grapple" or "ring-edge grapple"
        or "grapple across the ropes" or "Blazin' from the front" or "Blazin' from behind";

    private static bool IsStrikeKind(string kind) => kind is "hard strike" or "standing strike" or "ground strike"
        or "rising strike" or "strike at a runner" or "running attack";

    /// <summary>How a hold, pin or submission can end.</summary>
    private static IReadOnlyList<ChoiceItem> StageEndings(string stage) =>
    [
        new("released", "Released"),
        new("broken up", "Broken up"),
        new("finish", stage == "pin" ? "The count of three" : "Finished"),
    ];

    /// <summary>The stance style of an attire's wrestler, as the roster gives it.</summary>
    private int StanceOf(AttireChoice? attire, int fallback) =>
        attire is { Row: var row } && _stances is { } s && row >= 0 && row < s.Count ? s[row] : fallback;

    // ---- comparing with an original move -----------------------------------------------------

    /// <summary>The game's moves of this move's type, to compare with.</summary>
    private async Task FillCompareMovesAsync()
    {
        try
        {
            var (game, cat, _) = await _main.LoadGameAsync();
            List<CompareChoice> list;
            lock (game)
            {
                var owners = game.SceneOwners();
                // Only types of this move's kind that have no parent entry are listed, sorted by
                // shown name regardless of case.
                list = cat.Types.Where(t => t.Value == Kind && !cat.Parent.ContainsKey(t.Key))
                    .Select(t => game.ShownName(t.Key, owners) is var n ? new CompareChoice(t.Key, n, $"{n} (#{t.Key})") : null!)
                    .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
            CompareMoves.Clear();
            foreach (var c in list) CompareMoves.Add(c);
            CompareNote = list.Count == 0 ? $"The game has no {Kind} to compare with." : "";
            // An earlier pick stays. With no moves, the choice is left null.
            CompareMove ??= CompareMoves.FirstOrDefault()!;
            // The fill finishes only after any load already under way, so waiting on CompareReady
            // also waits for the first comparison.
            if (_compareLoad is { } load) await load;
        }
        catch (Exception e)
        {
            CompareNote = "The original moves couldn't be read: " + e.Message;
        }
    }

    /// <summary>Reads an original move (exported to a scratch folder) to compare with.</summary>
    private async Task LoadCompareAsync(int record)
    {
        try
        {
            var (game, cat, endings) = await _main.LoadGameAsync();
            // Each record has its own folder, emptied first so files from an earlier export of it
            // are not read with the new ones.
            var folder = Path.Combine(Path.GetTempPath(), "alrovio-compare", record.ToString(CultureInfo.InvariantCulture));
            var doc = await Task.Run(() =>
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                lock (game) MoveExport.Export(game, cat, record, folder, endings);
                return MoveDocument.Load(folder);
            });
            // The choice may have changed while the move was read. An older result is then
            // dropped, and so is the rebuild below. A failure still clears the comparison.
            if (CompareMove?.Record != record) return;
            _compareDoc = doc;
            CompareNote = "";
        }
        catch (Exception e)
        {
            _compareDoc = null!;
            CompareNote = "That move couldn't be read: " + e.Message;
        }
        BuildCompareAnim();
        Update();
    }

    /// <summary>The compared move as an animation, and the rows setting its numbers beside this one's.</summary>
    private void BuildCompareAnim()
    {
        CompareRows.Clear();
        _compareAnim = null;
        // Without a compared move that has a role, the rows stay empty and no ghosts are drawn.
        if (_compareDoc is not { Parts.Count: > 0 } doc || doc.Parts[0].Roles.Count == 0) return;
        var part = doc.Parts[0];
        _compareAnim = LoadedAnimation.From(part, Group(part, 0), CompareMove?.Name ?? "", _skeleton, []);
        var mine = Part.Roles.Count > 0 ? Part.Roles[0].Settings : new JsonObject();
        var theirs = part.Roles[0].Settings;
        // A range reads as from-to, so {"from": 3, "to": 7} gives "3-7". A missing key gives "-".
        string Num(JsonObject s, string key) => s[key] is JsonObject o ? $"{o["from"]}-{o["to"]}" : s[key]?.ToString() ?? "-";
        CompareRows.Add(new("Frames", $"{(Animation.Roles.Count > 0 ? Animation.Roles[0].LastFrame : 0)}", $"{_compareAnim.Roles[0].LastFrame}", ""));
        foreach (var (what, key) in new[] { ("Speed", "speed"), ("Damage frame", "damage frame"), ("Impact", "impact"),
                     ("Release", "release"), ("Hit window", "hit window") })
            CompareRows.Add(new(what, Num(mine, key), Num(theirs, key), ""));
        CompareRows.Add(new("Sounds", $"{(mine["sounds"] as JsonArray)?.Count ?? 0}", $"{(theirs["sounds"] as JsonArray)?.Count ?? 0}", ""));
        CompareRows.Add(new("Damage", Num(Doc.Parts[0].Move, "damage"), Num(part.Move, "damage"), ""));
    }

    /// <summary>The compared move drawn as grey wrestlers at the same moment: beside this one's, or faint behind it.</summary>
    private void UpdateGhosts()
    {
        if (!Comparing || _compareAnim is not { Roles.Count: > 0 } other || Animation.Roles.Count == 0)
        {
            Ghosts = null;
            CompareNow = "";
            return;
        }
        // With the context shown, pictures count from the chain's start, so the move's own picture
        // is found by taking off where the move starts.
        double own = ShowContext && Chain != null ? Picture - Chain.MoveStart : Picture;
        // This lines the two moves up at the chosen moment. With this picture at 40, this move's
        // damage frame at picture 20 and the other's at 35, the ghost shows picture 55. It never
        // goes below 0.
        double pic = Math.Max(0, own - MomentPicture(Animation, LineUpAt) + MomentPicture(other, LineUpAt));
        var beside = CompareSide ? new Vec3d(-30, 0, 0) : default;
        var ghosts = new List<DrawnWrestler>();
        double shown = 0;
        for (int i = 0; i < other.Roles.Count; i++)
        {
            var r = other.Roles[i];
            double frame = Timing.FrameAt(pic, r.Speed, false, r.LastFrame, AsInGame);
            if (i == 0) shown = frame;
            var posed = PoseEngine.Pose(_skeleton, r.Clip, frame);
            var start = other.StartAt(i, frame);
            var pts = new Vec3d[_skeleton.Count];
            for (int j = 0; j < pts.Length; j++) pts[j] = start.ToWorld(posed.Point(j)) + beside;
            ghosts.Add(new DrawnWrestler(pts, _skeleton.Parent, CompareFaint ? "#5a5a62" : "#9a9aa2"));
        }
        Ghosts = ghosts;
        CompareNow = $"{CompareMove?.Name}: frame {shown:0.#} / {other.Roles[0].LastFrame}, lined up at {LineUpAt ?? LineUps[0]}";
    }

    /// <summary>The picture a moment of the first role falls on ("the start" is 0).</summary>
    private static double MomentPicture(LoadedAnimation a, string? lineUp)
    {
        if (a.Roles.Count == 0) return 0;
        var key = lineUp switch { "the damage frame" => "damage frame", "the impact" => "impact", "the release" => "release", _ => null };
        var m = key == null ? null : a.Roles[0].Moments.FirstOrDefault(x => x.Key == key);
        // A moment's frame becomes a picture at 100 over the speed: frame 10 at speed 50 is
        // picture 20. A missing moment, or "the start", gives 0.
        return m == null ? 0 : m.From * 100.0 / a.Roles[0].Speed;
    }

    /// <summary>The play bar's texts, after the picture moved.</summary>
    private void Bar()
    {
        foreach (var p in BarProperties) OnPropertyChanged(p);
        OnPropertyChanged(nameof(PictureEnd));
    }

    /// <summary>The last picture the timeline reaches.</summary>
    public double PictureEnd => EndPicture;

    private int FrameMax
    {
        // This rounds the shown frame. 12.5 gives 12, because Math.Round rounds halves to even.
        get => (int)Math.Round(Frame);
        set => SeekFrame(value);
    }

    // ---- the filling's gap rules, the face and the hands ------------------------------------

    /// <summary>How the stretch after key <paramref name="frame"/> of a role is filled; null goes back to the role's own.</summary>
    private void SetGapRule(int role, int frame, string? rule)
    {
        // A role outside the part is ignored.
        if (role < 0 || role >= Part.Roles.Count) return;
        var doc = Part.Roles[role];
        Change(() =>
        {
            var notes = FillNotes(Part, doc);
            // The gaps object is made on first use.
            if (notes["gaps"] is not JsonObject gaps) notes["gaps"] = gaps = new JsonObject();
            // Keys are frame numbers in the invariant culture. A null rule removes the key.
            var key = frame.ToString(CultureInfo.InvariantCulture);
            if (rule == null) gaps.Remove(key);
            else gaps[key] = rule;
        });
    }

    private void SetFace(int number) => PickPose(PoseWords.Face, number);

    /// <summary>A hand's pose (shift 15 the left, 10 the right) at a role's frame.</summary>
    private void SetLine(int role, int frame, int shift, int number)
    {
        if (role < 0 || role >= Part.Roles.Count) return;
        Change(() =>
        {
            var all = PoseKeysOf(role);
            var keys = all[shift];
            int at = keys.FindIndex(k => k.Frame == frame);
            // A key already at this frame is replaced in place. Only a new key goes through
            // HoldToEnd first.
            if (at >= 0) keys[at] = new PoseKey(frame, number);
            else
            {
                HoldToEnd(role, keys, frame, number);
                keys.Add(new PoseKey(frame, number));
            }
            SetPoseKeys(role, all);
        });
    }

    private static double Deg(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>The game's animations by the file they are listed in, to copy sounds from.</summary>
    private IEnumerable<(string GroupName, int? Count, string Json, string Bin)> CopiedMoves()
    {
        var load = _main.LoadGameAsync();
        // A game not yet loaded gives no moves rather than being waited for.
        if (!load.IsCompletedSuccessfully) return [];
        var game = load.Result.Game;
        lock (game)
            return game.Animations.Select(a => a.JsonPath).Distinct()
                .Select(json => (Path.GetFileNameWithoutExtension(json), (int?)null, json, Path.ChangeExtension(json, ".bin")))
                .ToList();
    }

    // ---- the camera keys ---------------------------------------------------------------------

    internal static PathKey Roll(PathKey k, double degrees) => k with { Roll = degrees };

    /// <summary>A key turned about the ring's centre from one corner's side to another's.</summary>
    private static PathKey Turned(PathKey k, int fromCorner, int toCorner)
    {
        // The turn is the difference of the two facings: from corner 0 to corner 1 is -90 degrees,
        // and from 1 to 3 is 180.
        var by = SpotFacing[toCorner] - SpotFacing[fromCorner];
        var up = new Vec3d(0, 1, 0);
        return k with { Eye = Turn(k.Eye, up, by), At = Turn(k.At, up, by) };
    }

    /// <summary>A path written again the way the tool writes keys: in frame order, rounded.</summary>
    private void Represent(JsonArray path)
    {
        var keys = Keys(path);
        path.Clear();
        foreach (var k in keys) path.Add(Write(k));
    }

    /// <summary>Key <paramref name="index"/> of a path moved by some frames.</summary>
    private void MoveKey(JsonArray path, int index, double byFrames)
    {
        var keys = Keys(path);
        // An index outside the path changes nothing.
        if (index < 0 || index >= keys.Count) return;
        // A moved key is rounded and kept at 0 or later, so frame 3 moved by -5 becomes 0.
        keys[index] = keys[index] with { Frame = Math.Max(0, Math.Round(keys[index].Frame + byFrames)) };
        path.Clear();
        // Keys are written back in frame order, so a key moved past another takes its place in the
        // path.
        foreach (var k in keys.OrderBy(k => k.Frame)) path.Add(Write(k));
    }

    private static string CornerNote(int keys) => Keys(keys);

    /// <summary>The camera keys' rows of the camera tab.</summary>
    public IReadOnlyList<CameraKeyRow> CameraKeyRows => Sections.SelectMany(s => s.Rows).OfType<CameraKeyRow>().ToList();

    /// <summary>The keys of an intro corner's camera (a victory has one camera).</summary>
    internal List<PathKey> PathKeys(int corner)
    {
        if (Part.Roles.Count == 0) return [];
        var camera = Part.Roles[0].Settings["camera"];
        // A single array is one camera for every corner. Otherwise the corner's name picks its
        // path, with the corner held between 0 and 3, so 7 reads corner 3.
        var path = camera as JsonArray ?? (camera as JsonObject)?[Spec.Corners[Math.Clamp(corner, 0, 3)]] as JsonArray;
        return path == null ? [] : Keys(path);
    }
}
