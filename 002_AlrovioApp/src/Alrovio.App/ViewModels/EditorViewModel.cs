/*
 * Builds the editor's context preview, in which the edited part plays inside the surrounding
 * fight, and keeps it in step with the current picture. Assemble lays the named plans end to end
 * per track, runs each track through ChainPlayer, and derives the strip blocks, the join marks
 * worth a look, the move's span and one camera shot per picture. UpdateContext reads the result
 * through Chain at ChainPicture to pose and draw each wrestler, then updates the shot, the shake,
 * the sound and the now-playing lines. The sound state in _ctxSeg, _ctxFrame and _ctxFirst
 * persists between calls and is cleared by ResetContextSound.
 */
using Alrovio.App.Services;
using Alrovio.Core;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.Core.Sound;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Alrovio.App.ViewModels;

public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser {
    // ======================================================================
    // CONTEXT - everything around the part being edited, for making COMBOS:
    // the edited part where it is edited, the original move everywhere else
    // ======================================================================

    /// <summary>
    /// Lays the plans end to end: each track's parts in a row, the shorter tracks held on their last part,
    /// then the strip blocks per track and the joins around the edited parts worth a look.
    /// </summary>
    private ContextView Assemble(List<(string Name, ContextPlan Plan)> plans) {
        // The plans may have different track counts, so the track slots are sized for the widest
        // plan.
        int trackCount = plans.Max(p => p.Plan.Tracks.Count);
        List<Segment>[] segs = Enumerable.Range(0, trackCount).Select(_ => new List<Segment>()).ToArray();
        var scenarios = new List<(int After, string Name)>();
        int start = 0;
        foreach (var (name, plan) in plans) {
            scenarios.Add((start, name));
            // A part of zero or fewer pictures still counts as one, the same rule the strips, the
            // now lines and ChainPlayer's lengths rely on.
            List<int> lengths = plan.Tracks.Select(t => t.Segments.Sum(s => Math.Max(1, s.Pictures))).ToList();
            int longest = lengths.Count == 0 ? 0 : lengths.Max();
            for (int v = 0; v < trackCount; v++) {
                if (v >= plan.Tracks.Count) {
                    continue;
                }
                List<Segment> own = plan.Tracks[v].Segments.ToList();
                if (segs[v].Count > 0 && own.Count > 0) {
                    // a later plan goes on from where the one before it left the wrestler
                    own[0] = own[0] with { StartMode = SegmentStart.Continue, Start = own[0].Start ?? plan.Tracks[v].First, Blend = false };
                }
                // Padding the last part keeps every track the same length within a plan: with
                // tracks of 30 and 24 pictures, the shorter one's last part gains 6, so the next
                // plan starts at the same picture on both.
                if (lengths[v] < longest && own.Count > 0) {
                    own[^1] = own[^1] with { Pictures = own[^1].Pictures + longest - lengths[v] };
                }
                segs[v].AddRange(own);
            }
            // start becomes the picture where the next plan begins, which is recorded as that
            // scenario's After.
            start += longest;
        }
        ContextPlan first = plans[0].Plan;
        // Track names, roles and first starts come from the first plan; only the concatenated
        // segments are swapped in.
        List<ContextTrack> tracks = first.Tracks.Select((t, i) => t with { Segments = segs[i] }).ToList();
        List<ChainTrack> chains = tracks.Select(t => ChainPlayer.Run(_skeleton, t.Segments, t.First)).ToList();
        var strips = new List<IReadOnlyList<StripBlock>>();
        var joins = new List<JoinMark>();
        string type = Part.Type;
        for (int y = 0; y < tracks.Count; y++) {
            var blocks = new List<StripBlock>();
            int at = 0;
            Segment? last = null;
            foreach (Segment s in tracks[y].Segments) {
                int n = Math.Max(1, s.Pictures);
                // Consecutive edited pieces of one clip that simply continue it, without a blend
                // and from a frame past 0, are one stretch of the move, so they widen the previous
                // block instead of starting a new one: pieces of 10 and 5 pictures from picture 0
                // give one block of 15.
                if (last != null && ReferenceEquals(last.Clip, s.Clip) && s.Edited && last.Edited && s.StartMode == SegmentStart.Continue && !s.Blend && s.FromFrame > 0) {
                    blocks[^1] = blocks[^1] with { Pictures = blocks[^1].Pictures + n };
                } else {
                    blocks.Add(new StripBlock(at, n, s.Label, s.Edited, s.Wait, s.Note));
                }
                at += n;
                last = s;
            }
            strips.Add(blocks);
            foreach (var (pic, jump, bone) in chains[y].Joins) {
                // prev is read at index - 1, so a join is taken to fall on the first picture of a
                // part that is not the track's first.
                int index = chains[y].SegmentAt[pic];
                Segment next = tracks[y].Segments[index];
                Segment prev = tracks[y].Segments[index - 1];
                if (!next.Edited && !prev.Edited) {
                    continue;
                }
                // A join inside one edited clip, where it resumes from a later frame, is the
                // edit's own continuation and not a seam to check.
                if (ReferenceEquals(next.Clip, prev.Clip) && next.Edited && prev.Edited && next.FromFrame > 0) {
                    continue;
                }
                // Joins on the picture where a later scenario starts are skipped, since each
                // scenario begins as a cut of its own.
                if (scenarios.Any(sc => sc.After == pic)) {
                    continue;
                }
                bool entering = next.Edited && !prev.Edited;
                double limit = entering ? JoinLimits.Into(type) : JoinLimits.Out(type);
                bool fromStance = entering && prev.Note == "the stance" && LockUpKind(type);
                // The 0.05 margin keeps a jump only just over the limit from being flagged: with a
                // limit of 2.0, a jump of 2.04 passes and one of 2.1 is over.
                bool over = !fromStance && jump > limit + 0.05;
                // "between" covers a join where both sides are edited but the clip differs or
                // restarts.
                string way = entering ? "into" : prev.Edited && !next.Edited ? "out of" : "between";
                string text = $"{tracks[y].Name}: {prev.Label} → {next.Label}, {way} the move: the {JoinsCheck.BoneName(bone)} jumps {jump:0.0}"
                    + (fromStance
                        ? " (straight in from the stance: the original are measured from the lock-up, so not compared)"
                        : over
                            ? $", more than the original {type} moves do here (up to {limit:0.0})"
                            : $" (the original {type} moves: up to {limit:0.0})");
                joins.Add(new JoinMark(pic, y, jump, limit, over, text));
            }
        }
        IReadOnlyList<StripBlock> lead = strips.Count > 0 ? strips[0] : Array.Empty<StripBlock>();
        // The move starts at the lead track's first edited block, or at the first plan's own
        // MoveStart when that track has no edited block.
        int moveStart = lead.FirstOrDefault(b => b.Edited)?.From ?? first.MoveStart;
        // Only edited blocks starting before the second scenario count, so later scenarios
        // replaying the move do not stretch its end; with no such block, the end equals the start.
        int moveEnd = lead
            .Where(b => b.Edited && b.From < (scenarios.Count > 1 ? scenarios[1].After : int.MaxValue))
            .Select(b => b.From + b.Pictures)
            .DefaultIfEmpty(moveStart)
            .Max();
        return new ContextView {
            Tracks = tracks,
            Chains = chains,
            Blocks = strips,
            Joins = joins,
            Shots = Shots(tracks, chains),
            MoveStart = moveStart,
            MoveEnd = moveEnd,
            Scenarios = scenarios,
            Skeleton = _skeleton,
        };
    }

    /// <summary>The fight camera's shot at each picture, following every wrestler (one standing in the stance is followed a little above his anchor).</summary>
    private CameraShot[] Shots(IReadOnlyList<ContextTrack> tracks, IReadOnlyList<ChainTrack> chains) {
        // Shorter chains hold their last picture, so the camera covers the longest chain.
        int length = chains.Count == 0 ? 0 : chains.Max(c => c.Length);
        // One camera is stepped through the pictures in order, so each shot follows on from the
        // one before.
        var camera = new FightCamera(PreviewCameraFacing);
        var shots = new CameraShot[length];
        var followed = new List<Followed>();
        for (int pic = 0; pic < length; pic++) {
            followed.Clear();
            for (int r = 0; r < chains.Count; r++) {
                ChainTrack track = chains[r];
                int at = Math.Min(pic, track.Length - 1);
                Start start = track.Starts[at];
                Segment seg = tracks[r].Segments[track.SegmentAt[at]];
                // Skeleton point 1 is the point followed for each wrestler.
                Vec3d point = start.ToWorld(PoseEngine.Build(_skeleton, track.Poses[at]).Point(1));
                bool stance = seg.Note == "the stance";
                followed.Add(new Followed(stance ? new Vec3d(point.X, start.Anchor.Y + 10, point.Z) : point, start.Anchor, true));
            }
            shots[pic] = camera.Step(followed);
        }
        return shots;
    }

    /// <summary>
    /// Floors the fractional Picture and clamps it to the chain: Picture 12.7 on a 10-picture chain
    /// gives 9; with no chain, or an empty one, it gives 0.
    /// </summary>
    private int ChainPicture => Chain == null ? 0 : Math.Clamp((int)Math.Floor(Picture), 0, Math.Max(0, Chain.Length - 1));

    private void UpdateContext() {
        // Chain must already be assembled; it is used without a null check.
        ContextView c = Chain!;
        int pic = ChainPicture;
        var drawn = new List<DrawnWrestler>();
        var models = new List<PosedModel>();
        bool withModels = ShowModels && _attackerModel != null && _receiverModel != null;
        for (int r = 0; r < c.Chains.Count; r++) {
            var track = c.Chains[r];
            int at = Math.Min(pic, track.Length - 1);
            Posed posed = PoseEngine.Build(_skeleton, track.Poses[at]);
            // The push offset for this wrestler at this picture moves the anchor before the
            // skeleton points are placed in the world.
            Start start = track.Starts[at] with { Anchor = track.Starts[at].Anchor + PushAt(r, pic) };
            var pts = new Vec3d[_skeleton.Count];
            for (int i = 0; i < pts.Length; i++) {
                pts[i] = start.ToWorld(posed.Point(i));
            }
            drawn.Add(new DrawnWrestler(pts, _skeleton.Parent, Colors[c.Tracks[r].Role % Colors.Length]));
            if (withModels) {
                Segment seg = c.Tracks[r].Segments[track.SegmentAt[at]];
                // an edited move part takes the eyes of the role it was made for
                byte[]? eyes = seg is { IsMove: true, Edited: true } ? EyesOf(seg.MoveRole) : null;
                // Even roles are posed on the attacker model and odd roles on the receiver model.
                models.Add(Alrovio.Core.Model.ModelPose.Pose(c.Tracks[r].Role % 2 == 0 ? _attackerModel! : _receiverModel!, track.Poses[at], seg.Clip, track.FrameAt[at], start, eyes));
            }
        }
        Drawn = drawn;
        Models = withModels ? models : null;
        FightShot = pic < c.Shots.Length ? Shaken(c.Shots[pic], pic) : null;
        UpdateViewShake(pic);
        UpdateContextSound(pic);
        UpdateNow(pic);
    }

    /// <summary>
    /// What is playing at a picture, named for the view: before, during or after the move, the scenario it belongs to,
    /// and the part each wrestler is in.
    /// </summary>
    private void UpdateNow(int pic) {
        ContextView c = Chain!;
        string phase = pic < c.MoveStart ? "BEFORE THE MOVE" : pic < c.MoveEnd ? "THE MOVE" : "AFTER THE MOVE";
        // The scenario is the last one starting at or before the picture; when none matches, the
        // default tuple has a null name, which IsNullOrEmpty leaves out of the title.
        string name = c.Scenarios.LastOrDefault(s => s.After <= pic).Name;
        NowTitle = "NOW PLAYING · " + phase + (string.IsNullOrEmpty(name) ? "" : " · " + name.ToUpperInvariant());
        NowLines.Clear();
        for (int r = 0; r < c.Chains.Count; r++) {
            ChainTrack t = c.Chains[r];
            int at = Math.Min(pic, t.Length - 1);
            int s = t.SegmentAt[at];
            Segment seg = c.Tracks[r].Segments[s];
            // before is the number of pictures in this track's earlier parts, so the position in
            // the part is 1-based: at 23 with 20 before gives picture 4.
            int before = c.Tracks[r].Segments.Take(s).Sum(x => Math.Max(1, x.Pictures));
            string desc = seg.Edited
                ? $"{seg.Label}, frame {t.FrameAt[at]:0.#}"
                : $"{seg.Label}{(seg.Note.Length > 0 ? " (" + seg.Note + ")" : "")}, picture {at - before + 1} of {Math.Max(1, seg.Pictures)}";
            NowLines.Add(new NowLine(Colors[c.Tracks[r].Role % Colors.Length], Cap(c.Tracks[r].Name) + ": " + desc));
        }
    }

    // --- the sound of the whole chain, each wrestler's cues under his own role -------------------------------------

    /// <summary>Forgets where each wrestler was, so the next update starts over.</summary>
    private void ResetContextSound() { _ctxSeg = Array.Empty<int>(); _ctxFrame = Array.Empty<double>(); }

    private void UpdateContextSound(int pic) {
        ContextView c = Chain!;
        int n = c.Chains.Count;
        // A different track count means a new chain, or one just reset, so the per-track state is
        // rebuilt.
        if (_ctxSeg.Length != n) {
            _ctxSeg = Enumerable.Repeat(-1, n).ToArray();
            _ctxFrame = Enumerable.Repeat(double.NaN, n).ToArray();
            _ctxFirst = Enumerable.Repeat(true, n).ToArray();
            if (!Playing) {
                // when not playing, only note where each wrestler stands, so nothing before it is played
                for (int i = 0; i < n; i++) {
                    int at0 = Math.Min(pic, c.Chains[i].Length - 1);
                    _ctxSeg[i] = c.Chains[i].SegmentAt[at0];
                    _ctxFrame[i] = c.Chains[i].FrameAt[at0];
                }
                return;
            }
        }
        // The position is stored before the sound checks, so switching sound on or resuming play
        // does not fire the cues passed while it was off.
        for (int r = 0; r < n; r++) {
            var t = c.Chains[r];
            int at = Math.Min(pic, t.Length - 1);
            int seg = t.SegmentAt[at];
            int prevSeg = _ctxSeg[r];
            double frame = t.FrameAt[at];
            double prevFrame = _ctxFrame[r];
            _ctxSeg[r] = seg;
            _ctxFrame[r] = frame;
            if (!SoundOn || _sounds == null || !Playing) {
                continue;
            }
            // each wrestler's own sound list, played under his role
            var seg2 = c.Tracks[r].Segments[seg];
            if (seg2.Tag is not JsonArray list) {
                continue;
            }
            double after;
            if (seg != prevSeg) {
                // a new part: going on in the same clip carries on from the last frame, otherwise everything up to
                // this frame is played, `first time only` notes included
                var prevClip = prevSeg >= 0 && prevSeg < c.Tracks[r].Segments.Count ? c.Tracks[r].Segments[prevSeg] : null;
                // Going forward in the same clip carries on just after the previous frame;
                // otherwise the window opens just before FromFrame: FromFrame 12 gives 11.999,
                // which floors to 11, so a cue on frame 12 still fires; with no FromFrame, -1 lets
                // a cue on frame 0 fire.
                after = prevClip is not null && ReferenceEquals(prevClip.Clip, seg2.Clip) && !double.IsNaN(prevFrame) && frame >= prevFrame
                    ? prevFrame : seg2.FromFrame > 0 ? seg2.FromFrame - 0.001 : -1;
                _ctxFirst[r] = true;
            } else if (frame < prevFrame) {
                // the same part from the top, a loop - a very short clip recrossing its frames is not one
                if (seg2.Clip.LastFrame < 6) continue;
                after = -1;
                // After a loop, _ctxFirst is false, so cues marked first time only stay silent
                // until a new part starts.
                _ctxFirst[r] = false;
            } else {
                after = prevFrame;
            }
            // Both ends are floored to whole frames, and the next call starts from the floored
            // frame reached here, so each cue frame falls in exactly one window: 14.6 ends this
            // window at 14, and the next one starts after 14.
            FireList(list, c.Tracks[r].Role, (int)Math.Floor(after), (int)Math.Floor(frame), _ctxFirst[r]);
        }
    }

    private void FireList(JsonArray list, int role, int afterFrame, int upToFrame, bool firstPass) {
        // The window is (afterFrame, upToFrame]; an empty or backward window fires nothing.
        if (upToFrame <= afterFrame) {
            return;
        }
        for (int i = 0; i < list.Count; i++) {
            // Entries that are not objects or have no whole-number frame are passed over; only
            // cues inside the window fire, each at most once per window.
            if (list[i] is not JsonObject o || !PyJson.TryInt(o["frame"], out long f) || f <= afterFrame || f > upToFrame) {
                continue;
            }
            // A cue is held back only when its flag is true and this is not a first pass through
            // the part.
            if (o["first time only"] is JsonValue v && v.TryGetValue(out bool firstOnly) && firstOnly && !firstPass) {
                continue;
            }
            PlayEvent(role, list, i);
        }
    }
}
