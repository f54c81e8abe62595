/*
 * Sets up the editor for one work item and builds the side-panel sections that describe what plays
 * before and after a move. The constructor loads the move document, picks the first part, takes a
 * baseline snapshot, builds the playable animation, creates the playback and check timers, and
 * starts background loads. ContextSections turns the selected part's type and the current
 * `_choices` record into rows. Each row's setter goes through SetChoice and ChoicesChanged, which
 * stop playback, rebuild the context and queue a fresh BuildSections. Group picks which roles play
 * together, Build loads and places that group, and the role chips summarise each role from clips
 * cached by LastFrameOf.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.App.ViewModels;

/// <summary>The editor page: what one animation IS and how it plays. Change a value and it shows it at once;
/// every choice the game had remains. Players pick values, not files.</summary>
public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    public MainViewModel Main => _main;
    public WorkItem Item { get; private set; }
    public MoveDocument Doc { get; }
    public ObservableCollection<PartChoice> Parts { get; } = [];
    public ObservableCollection<RoleChip> RoleChips { get; } = [];
    public ObservableCollection<FieldSection> Sections { get; } = [];
    public ObservableCollection<CheckItem> Checks { get; } = [];
    /// <summary>Show words, not the engine's only language: the game plays it at 1 picture per 1/60 s.</summary>
    public ObservableCollection<PlaySpeed> Speeds { get; } =
    [
        new("1× (as the game)", 1), new("0.5×", 0.5), new("0.25×", 0.25), new("0.1×", 0.1), new("2×", 2),
    ];

    /// <summary>
    /// Order matters here: `_selectedPart` must be set before anything reads `Part`, and the fill
    /// note is copied into `Doc.Notes` before Refill and Snapshot run, so the baseline snapshot
    /// already contains it.
    /// </summary>
    public EditorViewModel(MainViewModel main, WorkItem item, Skeleton skeleton,
        IReadOnlyDictionary<int, string> endings, GameRanges ranges)
    {
        _main = main;
        _skeleton = skeleton;
        _endings = endings;
        // Several ending ids can share one word; Distinct keeps each word once, in first-seen
        // order.
        _endingWords = endings.Values.Distinct().ToList();
        _ranges = ranges;
        Item = item;
        Doc = MoveDocument.Load(item.MoveFolder);
        // Part 0 is labelled with the item's name; later parts drop the "The move › " prefix from
        // their own names.
        for (var i = 0; i < Doc.Parts.Count; i++)
            Parts.Add(new PartChoice(i, i == 0 ? item.Name + " (the move)" : Doc.Parts[i].Name.Replace("The move › ", "")));
        // Expects the document to have at least one part; with none, `Parts[0]` throws.
        _selectedPart = Parts[0];
        try
        {
            // A missing file, bad JSON or a non-object root throws, and the empty catch leaves the
            // notes unchanged. DeepClone is needed because a System.Text.Json node that already
            // has a parent cannot be added to a second object.
            var raw = System.IO.File.ReadAllText(System.IO.Path.Combine(item.Folder, "animation.json"));
            if (System.Text.Json.Nodes.JsonNode.Parse(raw)?.AsObject()[FillKey] is System.Text.Json.Nodes.JsonObject f)
                Doc.Notes[FillKey] = f.DeepClone();
        }
        catch { }
        Refill();
        _saved = Doc.Snapshot();
        SeeEndings();
        _meantIt = LoadMeantIt();
        _animation = Build();
        _playSpeed = Speeds[0];
        // 1000 / 60 ≈ 16.67 ms gives one tick per game picture at 60 pictures a second.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(1000.0 / 60) };
        _timer.Tick += (_, _) => Tick();
        _checkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // The timer stops itself before checking, so it fires once per Start.
        _checkTimer.Tick += (_, _) => { _checkTimer.Stop(); RunChecks(); };
        RebuildRoleChips();
        BuildSections();
        ShowFill();
        RunChecks();
        InitSound();
        Update();
        LoadModelsAsync();
        LoadArenaAsync();
        LoadPlaceholderAsync();
        LoadVoiceLinesAsync();
        // Not awaited: until `_contextBuilder` is set, ContextSections shows the reading message
        // and Build skips the game placement.
        _contextInit = InitContextAsync();
    }

    /// <summary>
    /// The SHOW section always comes first. It is the only section returned when context is off,
    /// when the builder isn't ready, and (with an extra note) for an intro or victory.
    /// </summary>
    List<FieldSection> ContextSections()
    {
        var sections = new List<FieldSection>();
        var kind = Part.Type;
        var isStage = kind is "hold" or "pin" or "submission";
        // `isStage` means the selected part is itself a hold, pin or submission. `hasStage` means
        // the first part is selected and the next part is one of those, e.g. a grapple followed by
        // a hold.
        var hasStage = !isStage && ReferenceEquals(Part, Doc.Parts[0]) && Doc.Parts.Count > 1
            && Doc.Parts[1].Type is "hold" or "pin" or "submission";

        var show = new FieldSection { Title = "SHOW" };
        show.Rows.Add(Switch("Before and after", WithContext, v => WithContext = v,
            "Off: just the move. On: the move with what the game plays before it and after it, from its own clips and rules."));
        if (_contextBuilder == null)
            show.Rows.Add(new InfoRow { Label = "", Value = "Reading the original clips…" });
        sections.Add(show);
        if (!WithContext || _contextBuilder == null) return sections;
        if (kind is "intro" or "victory")
        {
            show.Rows.Add(new InfoRow { Label = "", Value = "An intro or a victory plays on its own, with its scene's camera: nothing comes before or after it." });
            return sections;
        }

        var before = new FieldSection { Title = BeforeTitle(kind, isStage) };
        // The stored value is the lock-up length in pictures as text, parsed back with int.Parse.
        // A length not in this list shows the first item as selected. `behind` only changes which
        // clips and distance the hint names.
        if (LockUpKind(kind))
        {
            var behind = kind.Contains("behind") || kind == "back grapple";
            before.Rows.Add(Pick("Lock-up lasts",
                new List<ChoiceItem>
                {
                    new("0", "None (straight in)"),
                    new("20", "20 pictures (the CPU's usual)"),
                    new("60", "60 pictures (1 s)"),
                    new("250", "250 pictures (the longest a player holds a weak grapple)"),
                    new("350", "350 pictures (a strong grapple)"),
                },
                _choices.LockUp.ToString(),
                v => SetChoice(_choices with { LockUp = int.Parse(v) }),
                $"Both in the lock-up ({(behind ? "D301 / D302, from behind" : "D201 / D202")}), {(behind ? "3.4" : "8.5")} apart as the game places them; the move starts with the original 12-picture blend. Players decide how long."));
        }
        else if (kind == "ground grapple")
            before.Rows.Add(Info("", "The wrestler walks to the body crouching (J502); the opponent lies in the pose the last move ended in (from the move's position). The move starts with the 12-picture blend."));
        else if (kind == "corner move")
            before.Rows.Add(Info("", "The wrestler walks in (D401) while the opponent is slumped in the corner (G104)."));
        else if (IsStrikeKind(kind))
            before.Rows.Add(Info("", "The wrestler stands in the stance; the opponent stands in front, facing the wrestler, where the strike reaches (where its first contact point is at the hit). The game doesn't place the opponent: the tool puts the opponent where the strike connects."));
        else if (isStage)
            before.Rows.Add(Info("", $"A {kind} starts on the picture its grapple's attacker animation ends; the receiver's grapple animation is cut there. Shown: the last 60 frames of the move it belongs to."));
        else
            before.Rows.Add(Info("", "Both in their stances (this type's lead-in is the original code: a run, a climb, a whip)."));
        sections.Add(before);

        // The loops section appears either for the stage part itself or for a first part that
        // leads into a stage; only the latter gets the "go on into it" switch.
        if (isStage || hasStage)
        {
            var stage = isStage ? kind : Doc.Parts[1].Type;
            var loops = new FieldSection { Title = isStage ? "THE LOOPS AND THE ENDING" : "ITS " + stage.ToUpperInvariant() };
            if (hasStage)
                loops.Rows.Add(Switch("Go on into it", _choices.IntoStage, v => SetChoice(_choices with { IntoStage = v }),
                    $"The move goes on into its {stage} (its second stage): its loops, then the ending picked below."));
            // Passing `false` skips the section rebuild, so the number box being typed in keeps
            // its own state.
            loops.Rows.Add(new NumberRow
            {
                Label = "Loops before it ends", Min = 1, Max = 20,
                Text = _choices.Loops.ToString(),
                Set = v => SetChoice(_choices with { Loops = (int)v }, false),
                Hint = "In real matches the CPU held 84 to 270 pictures.",
            }.Also(r => r.Ready()));
            loops.Rows.Add(Pick("It ends with", StageEndings(stage), _choices.StageEnding,
                v => SetChoice(_choices with { StageEnding = v }),
                "Released = the opponent escaped, reached the ropes or was let go. Broken up = a third wrestler stopped it (3 or 4 in the match). The ending starts from wherever the loop is, with the 12-picture blend."));
            sections.Add(loops);
        }

        var after = new FieldSection { Title = "AFTER: WHAT EACH ONE DOES NEXT" };
        // One row per chain track, describing what that wrestler does next.
        if (Chain != null)
            foreach (var track in Chain.Tracks)
                after.Rows.Add(new InfoRow { Label = Cap(track.Name), Value = track.After });
        if (IsStrikeKind(kind))
        {
            if (kind == "running attack")
                after.Rows.Add(Info("What the hit does", "Always a knockdown: from the front R704 or the move's running reaction, then lying, the get-up."));
            else
                after.Rows.Add(Pick("What the hit does", Outcomes.Select(o => new ChoiceItem(o, Cap(o))).ToList(), _choices.Reaction,
                    v => SetChoice(_choices with { Reaction = v }),
                    "The game rolls which of these happens; pick one to see it. Each plays the original clip for this move's reaction."));
        }
        if (kind == "aerial")
            after.Rows.Add(Pick("What happens", ContextBuilder.AerialOutcomes(Part).Select(o => new ChoiceItem(o.Item1, o.Item2)).ToList(), _choices.Aerial,
                v => SetChoice(_choices with { Aerial = v }),
                Part.Move["kind"]?.ToString() == "top rope onto a downed opponent"
                    ? "Each plays the clip the game picks for it. The cover and the landing without a cover come with \"cover into a pin\", the crash on the back with \"rolled-away landing\" (The move › Switches)."
                    : "A dive hits, or the opponent dodges it with a timed block as the diver arrives."));
        // Each value packs health and momentum as "health,momentum"; the current value is built
        // the same way so it can be matched. Any other pair falls back to "Fresh".
        var condition = new List<ChoiceItem>
        {
            new("100,0", "Fresh (100 %, momentum 0)"),
            new("50,30", "Mid-match (50 %, momentum 30)"),
            new("15,20", "Nearly out (15 %, momentum 20)"),
        };
        after.Rows.Add(Pick("The opponent", condition, $"{_choices.HealthPercent},{_choices.Momentum}", v =>
            {
                var parts = v.Split(',');
                // "50,30" splits into HealthPercent 50 and Momentum 30.
                SetChoice(_choices with { HealthPercent = int.Parse(parts[0]), Momentum = int.Parse(parts[1]) });
            },
            "Health and momentum decide how long the opponent stays down and which get-up: the original formula, checked in real matches (the move's damage as written; the wrestlers' stats change it a little in a match)."));
        after.Rows.Add(Switch("The opponent mashes to get up", _choices.Mashing, v => SetChoice(_choices with { Mashing = v }),
            "On halves the time down (the CPU mashes)."));
        sections.Add(after);

        var play = new FieldSection { Title = "PLAY IT THROUGH" };
        play.Rows.Add(Pick("Play", [new ChoiceItem(ThisChoice, ThisChoice), new ChoiceItem(EveryEnding, EveryEnding)], Scenario,
            v => Scenario = v,
            "Every ending plays each outcome in turn, from the same start, as the game would."));
        if (Chain != null)
        {
            if (Chain.Joins.Count == 0)
                play.Rows.Add(Info("Joins", "No joins of this move to check."));
            // Joins with the same track and text keep only the first, and at most 24 rows are
            // shown.
            foreach (var join in Chain.Joins.GroupBy(j => (j.Track, j.Text)).Select(g => g.First()).Take(24))
            {
                // Copied into a local so each row's command jumps to its own join's picture.
                var at = join.Picture;
                play.Rows.Add(new JoinRow
                {
                    Label = join.Look ? "! A join to look at" : "✓ A smooth join",
                    Text = join.Text,
                    Look = join.Look,
                    GoTo = new RelayCommand(() => GoToPicture(at)),
                });
            }
        }
        sections.Add(play);
        sections.Add(new FieldSection
        {
            Title = "WHAT CHANGES IT",
            Note = "Each animation's ending (the pose left lying in, the get-up), the move's damage (how long the opponent lies, which get-up), its speed, its reaction (a strike), its second stage (its hold). Change one and the preview shows the result at once. Grey is the original: the clips, how they blend, where they stand, the get-up and the time down.",
        });
        return sections;
    }

    /// <summary>
    /// The article follows the first letter: "aerial" gives "AN AERIAL", "corner move" gives "A
    /// CORNER MOVE". Expects a nonempty kind.
    /// </summary>
    static string BeforeTitle(string kind, bool isStage) =>
        isStage
            ? "BEFORE: THE GRAPPLE IT COMES FROM"
            : "BEFORE: HOW THE GAME STARTS A" + ("aeiouAEIOU".Contains(kind[0]) ? "N" : "") + " " + kind.ToUpperInvariant();

    /// <summary>
    /// Replaces the whole choices record, then reacts as any change does.
    /// </summary>
    void SetChoice(ContextChoices c, bool panel = true)
    {
        _choices = c;
        ChoicesChanged(panel);
    }

    /// <param name="panel">False when the click was in the panel being shown: that panel keeps its own
    /// state.</param>
    void ChoicesChanged(bool panel = true)
    {
        if (Playing) Stop();
        RebuildContext();
        // Posting defers the rebuild until the click handler that made the change has returned.
        if (panel) Dispatcher.UIThread.Post(BuildSections); // after the click resolved
    }

    void GoToPicture(int picture)
    {
        if (Playing) Stop();
        // Lands 6 pictures before the join so the lead-in is visible; a join at picture 3 goes to
        // 0.
        Picture = Math.Max(0, picture - 6);
    }

    public void SeekPicture(double picture)
    {
        if (Playing) Stop();
        // Keeps a scrub inside 0 to EndPicture.
        Picture = Math.Clamp(picture, 0, EndPicture);
    }

    static InfoRow Info(string label, string text) => new() { Label = label, Value = text };

    static PickRow Pick(string label, IReadOnlyList<ChoiceItem> items, string value,
        Action<string> set, string hint = "")
    {
        // Selects the item whose value matches, else the first non-header item, else null for an
        // empty or all-header list.
        return new PickRow { Label = label, Items = items, Set = set, Hint = hint,
            Selected = items.FirstOrDefault(i => i.Value == value) ?? items.FirstOrDefault(i => !i.IsHeader) }.Also(r => r.Ready());
    }

    static SwitchRow Switch(string label, bool value, Action<bool> set, string hint = "")
        { var r = new SwitchRow { Label = label, Set = set, Hint = hint, Value = value }; r.Ready(); return r; }

    /// <summary>
    /// "pin" becomes "Pin"; an empty string is returned as is.
    /// </summary>
    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

    public string Title
    {
        get
        {
            // Falls back to the item's name when the first part's move has no name or an empty
            // one.
            var name = Doc.Parts.Count > 0 ? Doc.Parts[0].Move["name"]?.ToString() : null;
            return string.IsNullOrEmpty(name) ? Item.Name : name;
        }
    }

    public string Kind => Doc.Parts[0].Type;
    public string DownloadedTag => DownloadLibrary.Tag(Item.From, Item.Author) ?? "";
    public bool IsDownloaded => Item.From != null;
    public string Source => Item.Source;
    public string PlacementNote => Animation.PlacementNote;
    public bool HasPlacementNote => PlacementNote != null;
    public bool HasParts => Parts.Count > 1;
    /// <summary>
    /// With no selected part, index 0 is used.
    /// </summary>
    PartDoc Part => Doc.Parts[SelectedPart?.Index ?? 0];

    public bool IsMoveTab => Tab == "move";
    public bool IsAnimationTab => Tab == "animation";
    public bool IsSoundsTab => Tab == "sounds";
    public bool IsPoseTab => Tab == "pose";
    public bool ShowUnusedRow => Tab is "move" or "animation";
    public bool ShowRoleChips => Tab is "animation" or "sounds" or "face" or "pose";
    public bool ShowSections => Tab is not ("pose" or "face");

    [RelayCommand] void TabMove() => Tab = "move";
    [RelayCommand] void TabAnimation() => Tab = "animation";
    [RelayCommand] void TabSounds() => Tab = "sounds";
    [RelayCommand] void TabPose() => Tab = "pose";

    /// <summary>
    /// Returns the indices of the roles that play together with the picked one. Holds pair roles
    /// two by two: 5 roles give {0,1}, {2,3}, {4}, so picking 3 gives {2,3}. A three-role whip or
    /// edge catch splits as {0} and {1,2}, and an aerial with several roles plays each alone. With
    /// no roles the result is empty.
    /// </summary>
    public static IReadOnlyList<int> Group(PartDoc part, int picked)
    {
        var n = part.Roles.Count;
        // Out-of-range picks are pulled back in, e.g. 7 with 4 roles becomes 3.
        picked = Math.Clamp(picked, 0, Math.Max(0, n - 1));
        List<int[]> groups = part.Type switch
        {
            "hold" or "pin" or "submission" =>
                Enumerable.Range(0, (n + 1) / 2).Select(g => Enumerable.Range(g * 2, Math.Min(2, n - g * 2)).ToArray()).ToList(),
            "Irish whip catch" or "running catch at an edge" when n == 3 =>
                new List<int[]> { new[] { 0 }, new[] { 1, 2 } },
            "aerial" when n > 1 =>
                Enumerable.Range(0, n).Select(i => new[] { i }).ToList(),
            _ => new List<int[]> { Enumerable.Range(0, n).ToArray() },
        };
        return groups.FirstOrDefault(g => g.Contains(picked)) ?? Array.Empty<int>();
    }

    /// <summary>
    /// Null when every role of the part is playing. Otherwise names the playing roles, calling the
    /// others a "pair" when two roles play and a "turn" otherwise.
    /// </summary>
    public string GroupNote => Part.Roles.Count <= Animation.Roles.Count
        ? null
        : $"Playing {string.Join(" and ", Animation.Roles.Select(r => r.Role))}: pick another animation in the side panel to see its {(Animation.Roles.Count == 2 ? "pair" : "turn")}.";

    public bool HasGroupNote => GroupNote != null;

    void RebuildRoleChips()
    {
        RoleChips.Clear();
        for (var i = 0; i < Part.Roles.Count; i++)
        {
            // The for loop's `i` is one variable shared across iterations, so without this copy
            // every chip would pick the final index.
            var at = i;
            RoleChips.Add(new RoleChip
            {
                Index = i,
                Name = Cap(Part.Roles[i].Role),
                Color = Colors[i % Colors.Length],
                On = i == RoleIndex,
                Pick = new RelayCommand(() => RoleIndex = at),
            });
        }
        RefreshRoleDetails();
    }

    void RefreshRoleDetails()
    {
        // Bounded by both counts, since the chips and the roles can be out of step.
        for (var i = 0; i < RoleChips.Count && i < Part.Roles.Count; i++)
        {
            var role = Part.Roles[i];
            var frames = LastFrameOf(role.BinFile);
            // Speed is a percentage; a missing or non-positive value becomes 100, which also
            // avoids dividing by zero.
            var speed = PyJson.TryInt(role.Settings["speed"], out var s) && s > 0 ? s : 100;
            IReadOnlyList<int> keys = _clips.TryGetValue(role.BinFile, out var clip) ? clip.KeyFrames() : Array.Empty<int>();
            // Key frames not filled in count as posed by hand; the rest are reported as filled.
            var poses = keys.Count(f => !KeyFilled(i, f));
            var filled = keys.Count - poses;
            var sounds = role.Settings["sounds"] is JsonArray list ? list.Count : 0;
            var why = UnusedWhy(i);
            RoleChips[i].UnusedWhy = why;
            // Duration is frames × 100 / speed / 60, so 120 frames at speed 100 gives 2.00 s and
            // at speed 50 gives 4.00 s.
            RoleChips[i].Details = (why.Length > 0 ? why + " · " : "")
                + $"{frames} frames · {frames * 100.0 / speed / 60.0:0.00} s · {poses} key poses{(filled > 0 ? $" ({filled} filled in)" : "")} · {sounds} sound{(sounds == 1 ? "" : "s")}";
        }
    }

    /// <summary>
    /// Loads the current role group. An intro gives every role IntroStart. An aerial uses the
    /// builder's aerial placement, mapping role indexes past its length to the last start.
    /// Otherwise the game starts alternate by role index (role 2 takes start 0). Any failure falls
    /// back to the unplaced animation.
    /// </summary>
    LoadedAnimation Build()
    {
        var animation = LoadedAnimation.From(Part, Group(Part, RoleIndex), Item.Name, _skeleton, _clips);
        if (Part.Type == "intro" && animation.Roles.Count > 0)
            return animation.WithStarts(animation.Roles.Select(_ => IntroStart).ToArray(), null, null);
        if (_contextBuilder != null && animation.Roles.Count > 0)
        {
            try
            {
                var attacker = StanceOf(AttackerAttire, 0);
                var receiver = StanceOf(ReceiverAttire, 9);
                if (Part.Type == "aerial")
                {
                    (Start[], Start[])? placed;
                    // Calls into the shared builder are serialised by locking on it.
                    lock (_contextBuilder) placed = _contextBuilder.AerialPlacement(Doc, Part, attacker, receiver, null);
                    if (placed is { } p)
                        return animation.WithStarts(
                            animation.Roles.Select(r => p.Item1[Math.Min(r.Index, p.Item1.Length - 1)]).ToArray(), null, p.Item2);
                }
                Start[] game;
                lock (_contextBuilder) game = _contextBuilder.GameStarts(Doc, Part, attacker, receiver);
                if (game != null)
                    return animation.WithStarts(animation.Roles.Select(r => game[r.Index % 2]).ToArray(), null, null);
            }
            catch { }
        }
        return animation;
    }

    /// <summary>
    /// Cached clips answer at once. Otherwise the first role in any part using that bin file is
    /// read and cached; an unknown file gives 0 and caches nothing.
    /// </summary>
    int LastFrameOf(string binFile)
    {
        if (_clips.TryGetValue(binFile, out var clip)) return clip.LastFrame;
        var role = Doc.Parts.SelectMany(p => p.Roles).FirstOrDefault(r => r.BinFile == binFile);
        if (role == null) return 0;
        return (_clips[binFile] = Clip.Read(role.Bin, _skeleton)).LastFrame;
    }
}
