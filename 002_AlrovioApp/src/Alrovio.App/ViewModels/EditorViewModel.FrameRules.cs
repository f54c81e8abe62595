using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.App.ViewModels;

public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    /// <summary>Fills in every role whose hold filling is on (or strips what was filled when it is
    /// off), redoing a role only when its clip, its notes or its partner's clip changed.</summary>
    private void Refill()
    {
        // A refill rewrites role bins and fill notes, so it is skipped while _restoring is set.
        if (_restoring)
            return;
        foreach (var part in Doc.Parts)
        {
            for (int i = 0; i < part.Roles.Count; i++)
            {
                var doc = part.Roles[i];
                string key = NoteKey(part, doc);
                var notes = FillNotesIfAny(part, doc);
                bool on = Flag(notes, "on", false);
                var filled = Frames(notes, "filled");
                // Off with nothing filled before: there is nothing to strip, so only a leftover
                // fill result is dropped.
                if (!on && filled.Count == 0)
                {
                    _fillResults.Remove(key);
                    continue;
                }
                (int Index, FillPartner Partner)? partner = on && Flag(notes, "hands", true) ? PartnerOf(part, i) : null;
                // The stamp joins a hash of this role's bin, the notes' JSON and the partner's bin
                // hash. An equal stamp means nothing the fill reads has changed. Null notes add
                // nothing to the string.
                string Stamp(JsonObject n)
                    => Convert.ToBase64String(SHA1.HashData(doc.Bin)) + n?.ToJsonString()
                        + (partner == null ? "" : Convert.ToBase64String(SHA1.HashData(part.Roles[partner.Value.Index].Bin)));
                if (_fillMade.TryGetValue(key, out var last) && last == Stamp(notes))
                    continue;
                try
                {
                    // The filled frames are always stripped first. Filling again then starts from
                    // the posed keys, and switching off gives back the clip without them.
                    var clip = Filler.Strip(Clip.Read(doc.Bin, _skeleton), filled);
                    if (on)
                    {
                        var res = Filler.Fill(clip, _skeleton, SettingsOf(notes), partner?.Partner);
                        doc.Bin = ClipWriter.Replace(doc.Bin, res.Clip, _skeleton);
                        // The filled frames are recorded so that the next refill, or switching
                        // off, strips exactly those.
                        FillNotes(part, doc)["filled"] = new JsonArray(res.Filled.Select(f => (JsonNode)f).ToArray());
                        _fillResults[key] = res;
                    }
                    else
                    {
                        doc.Bin = ClipWriter.Replace(doc.Bin, clip, _skeleton);
                        FillNotes(part, doc).Remove("filled");
                        _fillResults.Remove(key);
                    }
                }
                catch (FormatError e)
                {
                    // On a format error the bin is left as it was. The stamp below is still
                    // stored, so the same inputs are not retried on every pass.
                    _main.Message = "Filling in " + doc.Role + " didn't work: " + e.Message;
                }
                // The stamp is taken after the write, from the new bin and notes. Otherwise the
                // fill's own change would look like an edit and refill again on the next pass.
                _fillMade[key] = Stamp(FillNotesIfAny(part, doc));
            }
        }
    }
    /// <summary>The other wrestler of a role's group, whose clip the hands hold on to (none when
    /// the role is alone or that clip can't be read).</summary>
    private (int Index, FillPartner Partner)? PartnerOf(PartDoc part, int i)
    {
        var group = Group(part, i);
        if (group.Count < 2)
            return null;
        // Only the first other member in group order is used, so a larger group still pairs with
        // one wrestler.
        int other = group.First(x => x != i);
        static int Speed(RoleDoc r)
            => PyJson.TryInt(r.Settings["speed"], out long s) && s > 0 ? (int)s : 100;
        // Start spots go by place in the group; a place past the last spot uses the last one. For
        // example, three members with two spots gives the third member starts[1].
        var starts = Placement.For(part.Type, group.Count).Item1;
        var order = group.ToList();
        try
        {
            var clip = Clip.Read(part.Roles[other].Bin, _skeleton);
            return (other, new FillPartner(clip, Speed(part.Roles[other]), Speed(part.Roles[i]),
                starts[Math.Min(order.IndexOf(i), starts.Length - 1)],
                starts[Math.Min(order.IndexOf(other), starts.Length - 1)]));
        }
        catch (FormatError)
        {
            // An unreadable partner clip means filling goes ahead without holding hands.
            return null;
        }
    }
    /// <summary>A frame posed by hand is no longer one of the filled frames.</summary>
    private void PosedAt(RoleDoc role, int frame)
    {
        // Dropping the frame from "filled" means the next strip keeps the hand-posed pose there.
        if (FillNotesIfAny(Part, role)?["filled"] is not JsonArray filled)
            return;
        var node = filled.FirstOrDefault(x => x is JsonValue v && v.TryGetValue<int>(out int f) && f == frame);
        if (node != null)
            filled.Remove(node);
    }
    /// <summary>The before-fill ghost of the posed role at the key frame.</summary>
    private DrawnWrestler BeforeFillGhost()
    {
        if (!ShowBeforeFill || !IsPoseTab
            || PosedRole() is not { } r || r.Index >= Part.Roles.Count)
            return null;
        var doc = Part.Roles[r.Index];
        var notes = FillNotesIfAny(Part, doc);
        if (!Flag(notes, "on", false))   // hold filling is off: what is there already
            return null;
        // The filled frames are stripped, so the ghost shows only what was posed by hand.
        var clip = Filler.Strip(ClipFor(r), Frames(notes, "filled"));
        int key = KeyFrame;
        var pose = PoseEngine.Pose(_skeleton, clip, key);
        int posedRole = PosedIndex;
        var at = Animation.StartAt(posedRole, key);
        // The push is added so the ghost stands where the wrestler drawn at this picture stands.
        var anchor = at.Anchor + PushAt(posedRole, Picture);
        at = at with { Anchor = anchor };
        // The frame at that keypoint, before the filling: the posing grid drawn as it was.
        var pts = new Vec3d[_skeleton.Count];
        for (int i = 0; i < pts.Length; i++)
            pts[i] = at.ToWorld(pose.Point(i));
        return new DrawnWrestler(pts, _skeleton.Parent, "#9a9aa2");
    }
    /// <summary>Whether the posed role's last frame is kept matching its ending (saved as a rule note).</summary>
    public bool LastMatches
    {
        get => _lastMatches;
        set
        {
            if (PosedRole() is not { } r || r.Index >= Part.Roles.Count)
                return;
            // The note is saved even when the value is unchanged, so a default worked out from
            // closeness becomes a saved choice.
            SaveRuleNote(Part, Part.Roles[r.Index], "last frame", value ? "matches its ending" : "free");
            if (value == _lastMatches)
                return;
            _lastMatches = value;
            OnPropertyChanged(nameof(LastMatches));
            // Clearing _rulesFor makes the next RefreshFrameRules work everything out again.
            _rulesFor = null;
            if (value)
            {
                // SnapLast refreshes the rules itself before writing the clip.
                SnapLast();
                return;
            }
            RefreshFrameRules();
        }
    }
    /// <summary>Works out the posed role's first and last frame rules and the texts and buttons
    /// that show them (only when the clip, the ending or the lock changed).</summary>
    private void RefreshFrameRules()
    {
        if (!IsPoseTab || PosedRole() is not { } r || r.Index >= Part.Roles.Count)
            return;
        var doc = Part.Roles[r.Index];
        // The tuple holds doc.Bin by reference, so only a write that assigns a new array counts as
        // a clip change.
        var key = (Part, r.Index, doc.Bin, EndingWord(doc), FirstLocked(Part, r.Index));
        // A null _rulesFor never equals the key, so clearing it forces a refresh.
        if (Equals((object)key, _rulesFor))
            return;
        var game = GameNow();
        // Nothing is cached without a loaded game; GameNow refreshes once loading ends.
        if (game == null)
            return;
        _rulesFor = key;
        // The clip index and the rule lookups run under a lock on the game, as they do in Exact.
        lock (game)
        {
            EnsureClipIndex(game);
            _startRule = StartFor(Part, r.Index, game);
            _endRule = EndFor(Part, r.Index, game, null);
        }
        var clip = Clip.Read(doc.Bin, _skeleton);
        string kind = KindWords(Part, doc.Role);
        bool locked = FirstLocked(Part, r.Index);
        var start = _startRule;
        if (start == null)
        {
            FirstFrameText = $"No fixed start for {kind}: {StartlessWhy(Part, doc.Role)}.";
            CanPutStart = CanUnlockFirst = CanLockFirst = false;
        }
        else
        {
            var pose = start.Pose;
            // "apart" is the distance between frame 0 now and frame 0 with the start put in. It is
            // NaN when the start has no pose.
            double apart = pose != null
                ? FrameRules.Apart(PoseEngine.Pose(_skeleton, clip, 0),
                    PoseEngine.Pose(_skeleton, FrameRules.PutTurned(clip, _skeleton, 0, pose.Pose, pose.Turn), 0))
                : double.NaN;
            string close = double.IsNaN(apart) ? "" : " " + Closeness(apart, "the original start");
            FirstFrameText = start.Exact
                ? $"The game starts {kind} {start.Words}: {(locked ? "locked" : "unlocked")}.{close}"
                : $"The game usually starts {kind} {start.Words} (it blends in, so it needn't be exact).{close}";
            // Putting the start in is offered only when it would move frame 0 by more than the
            // match limit of 0.05.
            CanPutStart = pose != null && (double.IsNaN(apart) || apart > 0.05);
            CanUnlockFirst = start.Exact && locked;
            CanLockFirst = start.Exact && !locked;
        }
        var end = _endRule;
        HasEndRule = end?.Pose != null;
        if (end?.Pose == null)
        {
            LastFrameText = end?.Words ?? "";
            CanSnapLast = false;
            SetLastMatches(false);
        }
        else
        {
            var snapped = SnappedLast(clip, end);
            // "lastApart" measures how far the last frame is from its snapped pose.
            double lastApart = FrameRules.Apart(PoseEngine.Pose(_skeleton, clip, clip.LastFrame),
                PoseEngine.Pose(_skeleton, snapped, clip.LastFrame));
            string note = RuleNote(Part, doc, "last frame");
            // With no saved note, the last frame counts as matching when it is within 0.5, the
            // same limit Closeness calls close. A saved note overrides that.
            SetLastMatches(note == null ? lastApart <= 0.5 : note == "matches its ending");
            LastFrameText = end.Words + ". " + Closeness(lastApart, end.OwnFirst ? "its first frame" : "the ending's pose");
            CanSnapLast = lastApart > 0.05;
        }
        string first = _startRule == null ? "NO FIRST RULE"
            : !_startRule.Exact ? "FIRST FREE"
            : locked ? "FIRST LOCKED" : "FIRST UNLOCKED";
        string last = !HasEndRule ? "NO LAST RULE" : LastMatches ? "LAST MATCHES" : "LAST FREE";
        FrameRulesHeader = "FIRST AND LAST FRAME · " + first + " · " + last;
        // The counter changes so the timeline redraws its held marks.
        TimelineMarks++;
    }
    private void SetLastMatches(bool on)
    {
        if (on == _lastMatches)
            return;
        _lastMatches = on;
        OnPropertyChanged(nameof(LastMatches));
    }
    /// <summary>
    /// Examples: 0.03 gives "It matches …", 0.3 gives "… (0.30 apart; …)", and 1.24 gives "… (1.2
    /// apart)".
    /// </summary>
    private static string Closeness(double apart, string what)
    {
        if (apart <= 0.05)
            return "It matches " + what + ".";
        if (apart <= 0.5)
            return $"It is close to {what} ({apart:0.00} apart; the original blend hides that).";
        return $"It differs from {what} ({apart:0.0} apart).";
    }
    /// <summary>The game, if it is loaded already; else null, and the frame rules are worked out
    /// again once it is.</summary>
    private Game GameNow()
    {
        var load = _main.LoadGameAsync();
        // This never waits: only a load that has already succeeded gives the game.
        if (load.IsCompletedSuccessfully)
            return load.Result.Item1;
        // _rulesWaiting keeps one continuation at a time. It runs whatever the load's outcome and
        // posts to the UI thread, because the refresh sets bound properties.
        if (!_rulesWaiting)
        {
            _rulesWaiting = true;
            load.ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                _rulesWaiting = false;
                _rulesFor = null;
                RefreshFrameRules();
            }));
        }
        return null;
    }
    [RelayCommand]
    public void PutGameStart()
    {
        // The rules are refreshed first, so _startRule belongs to the role posed now.
        RefreshFrameRules();
        if (PosedRole() is not { } r || r.Index >= Part.Roles.Count || _startRule?.Pose is not { } pose)
            return;
        var doc = Part.Roles[r.Index];
        // WriteClip returns false when the write failed or nothing changed; no message follows
        // then.
        if (!WriteClip(doc, FrameRules.PutTurned(Clip.Read(doc.Bin, _skeleton), _skeleton, 0, pose.Pose, pose.Turn)))
            return;
        _main.Message = $"The first frame of {doc.Role} put in the original start ({pose.Words}).";
    }
    [RelayCommand]
    public void UnlockFirst() => SetFirstLock(false);
    [RelayCommand]
    public void LockFirst() => SetFirstLock(true);
    private void SetFirstLock(bool locked)
    {
        if (PosedRole() is not { } r || r.Index >= Part.Roles.Count)
            return;
        SaveRuleNote(Part, Part.Roles[r.Index], "first frame", locked ? "locked" : "unlocked");
        // The lock is part of the cache key, so clearing the key here only makes sure of a
        // refresh.
        _rulesFor = null;
        RefreshPoseText();
    }
    [RelayCommand]
    public void SnapLast()
    {
        if (PosedRole() is not { } r || r.Index >= Part.Roles.Count)
            return;
        // The key is cleared so the end rule is worked out against the saved clip before snapping.
        _rulesFor = null;
        RefreshFrameRules();
        if (_endRule is not { Pose: { } pose } end)
            return;
        var doc = Part.Roles[r.Index];
        var clip = Clip.Read(doc.Bin, _skeleton);
        if (WriteClip(doc, SnappedLast(clip, end)))
            _main.Message = $"The last frame of {doc.Role} put in {pose.Words}.";
    }
    /// <summary>The clip with its last frame put in the ending's pose (or its own first frame).</summary>
    private Clip SnappedLast(Clip clip, EndRule end)
        => end.OwnFirst
            ? PoseKeys.Put(clip, _skeleton, clip.LastFrame, PoseKeys.Take(clip, _skeleton, 0))
            : FrameRules.SnapLast(clip, _skeleton, end.Pose.Pose, end.Outside);
    /// <summary>Writes a changed clip into the role (as one undoable change); false when nothing changed.</summary>
    private bool WriteClip(RoleDoc role, Clip clip)
    {
        byte[] bytes;
        try
        {
            bytes = ClipWriter.Replace(role.Bin, clip, _skeleton);
        }
        catch (FormatError e)
        {
            _main.Message = e.Message;
            return false;
        }
        // Identical bytes make no undo step.
        if (bytes.AsSpan().SequenceEqual(role.Bin))
            return false;
        if (Playing)
            Stop();
        // The bin is assigned inside Change so it is one undoable step.
        Change(() => role.Bin = bytes);
        RefreshPoseText();
        return true;
    }
    /// <summary>Is this key frame held by a frame rule (a locked original start, or a last frame
    /// that matches its ending)?</summary>
    public bool KeyHeld(int role, int frame)
    {
        if (!IsPoseTab || PosedRole() is not { } r || r.Index != role || r.Index >= Part.Roles.Count)
            return false;
        RefreshFrameRules();
        // Frame 0 is held only by an exact start that is also locked.
        if (frame == 0)
            return _startRule is { Exact: true } && FirstLocked(Part, r.Index);
        return frame == r.LastFrame && HasEndRule && LastMatches;
    }
    /// <summary>What makes a frame pose refuse (the message, else null): the first frame of an
    /// original-edge role while that rule holds it locked, or a player's last frame while the
    /// Frame rules say it matches its ending.</summary>
    private string FrameRefused(RoleAnimation r, int frame)
    {
        if (r.Index >= Part.Roles.Count)
            return null;
        if (frame == 0 && FirstLocked(Part, r.Index) && Exact(Part, r.Index))
            return "The first frame is the original start for " + KindWords(Part, Part.Roles[r.Index].Role) + ": locked. "
                + "Unlock it under First and last frame to pose it.";
        // "frame > 0" keeps frame 0 of a one-frame clip under the first-frame rule alone.
        if (frame == r.LastFrame && frame > 0 && LastMatchesFor(Part, r.Index))
            return "The last frame matches its ending: switch that off under First and last frame to pose it.";
        return null;
    }
    /// <summary>Is the role's first rule the game's own map's exact (so usually locked) start?</summary>
    private bool Exact(PartDoc part, int index)
    {
        if (part == Part && PosedRole()?.Index == index)
        {
            RefreshFrameRules();   // the rule is about what is saved, not what was shown
            // A null _rulesFor after the refresh means the game isn't loaded. The start then
            // counts as exact, matching the fallback below.
            return _rulesFor == null || _startRule is { Exact: true };
        }
        var game = GameNow();
        if (game == null)
            return true;   // without a catalog there is nothing to lose
        lock (game)
        {
            EnsureClipIndex(game);
            return StartFor(part, index, game) is { Exact: true };
        }
    }
    /// <summary>Is the first frame locked (the default)? Only a rule note saying "unlocked" frees it.</summary>
    private bool FirstLocked(PartDoc part, int index)
        => index < part.Roles.Count && RuleNote(part, part.Roles[index], "first frame") != "unlocked";
    // ---- Holds: which frames hold the wrestler as the game would (the game's own rule players) ----
    public bool KeyFilled(int role, int frame)
        => role >= 0 && role < Part.Roles.Count
            && Frames(FillNotesIfAny(Part, Part.Roles[role]), "filled").Contains(frame);
    /// <summary>A role's <c>gaps</c>: the frames whose gap was changed, sorted.</summary>
    public IReadOnlyList<int> GapsSet(int role)
    {
        if (role < 0 || role >= Part.Roles.Count ||
            FillNotesIfAny(Part, Part.Roles[role])?["gaps"] is not JsonObject gaps)
            return new List<int>();
        // Keys that aren't numbers, or are negative, are skipped.
        return gaps.Select(x => int.TryParse(x.Key, out int f) ? f : -1)
            .Where(f => f >= 0).ToList();
    }
    /// <summary>The menu for a frame of a key frame pair: how this stretch is filled (straight,
    /// eased or smooth, not filled in, or like the rest).</summary>
    public IReadOnlyList<GapChoice> GapChoices(int role, int frame)
    {
        if (role < 0 || role >= Part.Roles.Count)
            return Array.Empty<GapChoice>();
        var doc = Part.Roles[role];
        var filled = Frames(FillNotesIfAny(Part, doc), "filled").ToHashSet();
        // Frame 0 and filled frames do not bound a stretch.
        var kf = (Animation.Roles.FirstOrDefault(r => r.Index == PosedIndex)?.KeyFrames
            ?? Array.Empty<int>())
            .Where(k => k != 0 && !filled.Contains(k)).ToList();
        // The stretch runs from the last key at or before the frame to the first key after it, and
        // needs a frame between them. Keys 10 and 11 give no menu; keys 10 and 12 do.
        int? k0 = kf.Where(k => k <= frame).Select(k => (int?)k).LastOrDefault();
        int? k1 = kf.Where(k => k > frame).Select(k => (int?)k).FirstOrDefault();
        if (k0 == null || k1 == null || k1.Value - k0.Value < 2)
            return Array.Empty<GapChoice>();
        // The gap's own rule (if it has one), and the role's movement (what the rest do).
        var settings = SettingsOf(FillNotesIfAny(Part, doc));
        // Gap rules are keyed by the key frame that starts the stretch.
        settings.Gaps.TryGetValue(k0.Value, out var own);
        string roleMove = MovementNames[(int)settings.Movement].Replace(" (as the game)", "");
        // Picking straight, when the role already moves straight and the gap has no rule of its
        // own, removes the rule rather than adding a same one. A rule with no movement is "don't
        // fill in".
        return new[]
        {
            new GapChoice($"THIS STRETCH (FRAMES {k0} TO {k1})", false, () => { }),
            new GapChoice("Straight (as the game)", own?.Movement == Movement.Straight,
                () => SetGapRule(role, k0.Value, own == null && settings.Movement == Movement.Straight ? Setting.RuleRemove : Setting.RuleStraight)),
            new GapChoice("Eased", own?.Movement == Movement.Eased,
                () => SetGapRule(role, k0.Value, Setting.RuleEased)),
            new GapChoice("Smooth", own?.Movement == Movement.Smooth,
                () => SetGapRule(role, k0.Value, Setting.RuleSmooth)),
            new GapChoice("Don't fill in (straight, nothing kept on)", own is { Movement: null },
                () => SetGapRule(role, k0.Value, Setting.RuleNo)),
            new GapChoice($"Like the rest ({roleMove})", own == null,
                () => SetGapRule(role, k0.Value, Setting.RuleRemove)),
        };
    }
    /// <summary>The filling's marks at the key frame: the planted feet (which can slide) and the
    /// holding hands.</summary>
    private void UpdateFillMarks()
    {
        // Marks show only while filling is on and a fill result exists for the role.
        if (!IsPoseTab || PosedRole() is not { } r || r.Index >= Part.Roles.Count
            || !_fillResults.TryGetValue(NoteKey(Part, Part.Roles[r.Index]), out var res)
            || !Flag(FillNotesIfAny(Part, Part.Roles[r.Index]), "on", false))
        {
            FillMarks = null;
            return;
        }
        // World positions at the pinned keypoint (the same pose as the wrestlers on it).
        var clip = ClipFor(r);   // the clip as it is while posing: the key frame clips are live
        var pose = PoseEngine.Pose(_skeleton, clip, KeyFrame);
        int posedRole = PosedIndex;
        int frame = KeyFrame;
        var at = Animation.StartAt(posedRole, frame);
        var anchor = at.Anchor + PushAt(posedRole, Picture);
        at = at with { Anchor = anchor };
        var marks = new List<FillMark>();
        // A slide mark's number: its index in _markSlides, which ToggleSlide reads back.
        _markSlides = new List<(int From, int Foot)>();
        // Both ends of a plant's span are included.
        foreach (var p in res.Plants.Where(p => frame >= p.From && frame <= p.To))
        {
            int foot = p.Foot == 0 ? 30 : 40;
            _markSlides.Add((p.From, p.Foot));
            marks.Add(new FillMark(at.ToWorld(pose.Point(foot)), true, p.Sliding,
                _markSlides.Count - 1));
        }
        foreach (var h in res.Holds.Where(h => frame >= h.From && frame <= h.To))
        {
            int hand = h.Hand == 0 ? 14 : 20;   // the grips on the wrestler's arms
            marks.Add(new FillMark(at.ToWorld(pose.Point(hand)), false, false, -1));
        }
        // Null rather than an empty list when there are no marks.
        FillMarks = marks.Count > 0 ? marks : null;
    }
    /// <summary>Clicking a slide mark lets that foot slide to the next key (and plants it again).</summary>
    public void ToggleSlide(int id)
    {
        if (id < 0 || id >= _markSlides.Count
            || PosedRole() is not { } r || r.Index >= Part.Roles.Count)
            return;
        var (frame, foot) = _markSlides[id];
        var doc = Part.Roles[r.Index];
        // The slide word is the plant's first frame and its foot, such as "12:left". Clicking
        // again removes the same word.
        var word = $"{frame}:{(foot == 0 ? "left" : "right")}";
        bool sliding = false;
        // The toggle runs inside Change so it can be undone; sliding is set there and read after
        // it.
        Change(() =>
        {
            var notes = FillNotes(Part, doc);
            if (notes["slides"] is not JsonArray a)
                notes["slides"] = a = new JsonArray();
            var line = a.FirstOrDefault(x => x?.ToString() == word);
            if (line is not null)
                a.Remove(line);
            else
            {
                a.Add(word);
                sliding = true;
            }
        });
        _main.Message = sliding
            ? $"The {(foot == 0 ? "left" : "right")} foot slides from frame {frame} to the next key."
            : $"The {(foot == 0 ? "left" : "right")} foot is planted again.";
    }
}
