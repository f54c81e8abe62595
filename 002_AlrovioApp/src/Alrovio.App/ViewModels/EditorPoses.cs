using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.Input;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.App.Services;
using Alrovio.App.Views;

namespace Alrovio.App.ViewModels;

/// <summary>
/// Pose editing — viewing decoded poses, IK handle dragging, mirroring, pose library.
/// </summary>
public partial class EditorViewModel
{
    [RelayCommand]

    /// <summary>Mirror the wrestler's ACTUAL pose left↔right (and swap the two gripped hands),
    /// as a single undoable edit.</summary>
    public void MirrorPose()
    {
        var role = PosedRole();
        if (role is null) return;
        int frame = Math.Clamp(KeyFrame, 0, role.LastFrame);
        // Passing true also mirrors the pose word, so the gripping hand swaps with the limbs.
        PutPose(PoseKeys.Mirror(PoseKeys.Take(role.Clip, _skeleton, frame)), "mirrored", true);
    }

    /// <summary>The role whose pose the editor edits right now; nothing when the pose tab
    /// isn't up or the posed index is out of range.</summary>
    private RoleAnimation? PosedRole() =>
        IsPoseTab && PosedIndex >= 0 && PosedIndex < Animation.Roles.Count
            ? Animation.Roles[PosedIndex] : null;

    /// <summary>Write <paramref name="pose"/> into the posed role at the current key frame as
    /// one undoable edit. With <paramref name="mirrorHands"/> the pose word at that frame is
    /// mirrored too. A refused frame or an unreadable clip leaves a message instead.</summary>
    private void PutPose(PoseCopy pose, string what, bool mirrorHands = false)
    {
        // The role's Index must also fall inside the document's roles, because
        // Part.Roles[role.Index] is read below.
        if (!IsPoseTab || PosedRole() is not { } role || role.Index >= Part.Roles.Count)
            return;
        if (Playing) Stop();
        int frame = Math.Clamp(KeyFrame, 0, role.LastFrame);
        // A non-null answer from FrameRefused is the reason the frame can't take a pose; it is
        // shown and nothing is written.
        if (FrameRefused(role, frame) is { } no) { _main.Message = no; return; }
        // The picture for a key frame is frame × 100 / Speed, one earlier in the in-game view and
        // never below zero. For example, frame 10 at speed 50 gives picture 20, or 19 in game.
        // Picture is only set when it really differs, so a tiny rounding gap raises no change.
        double task = Math.Max(0, frame * 100.0 / role.Speed - (AsInGame ? 1 : 0));
        if (Math.Abs(task - Picture) > 1e-9) Picture = task;

        RoleDoc role2 = Part.Roles[role.Index];
        byte[] bytes;
        try
        {
            Clip clip = Clip.Read(role2.Bin, _skeleton);
            clip = PoseKeys.Put(clip, _skeleton, frame, pose);
            // The pose word at this frame (which hand grips) is mirrored as well.
            if (mirrorHands)
                clip = new Clip
                {
                    LastFrame = clip.LastFrame,
                    Rotations = clip.Rotations,
                    Positions = clip.Positions,
                    PoseWords = clip.PoseWords.Select(w => w.Frame == frame
                        ? (w.Frame, PoseKeys.MirrorWord(w.Word)) : w).ToList(),
                };
            // All reading and rewriting happens before Change, so a FormatError leaves the role's
            // bytes and the undo history untouched.
            bytes = ClipWriter.Replace(role2.Bin, clip, _skeleton);
        }
        catch (FormatError e)
        {
            _main.Message = e.Message;
            return;
        }
        // Only the finished bytes and the posed mark are set inside Change, which makes the whole
        // put a single undo step.
        Change(() =>
        {
            role2.Bin = bytes;
            PosedAt(role2, frame);
        });
        RefreshPoseText();
        _main.Message = $"The pose {what} at frame {frame} ({role.Role}).";
    }

    /// <summary>A bone's point at the current key frame, in clip space, for the role chosen
    /// by <c>RoleIndex</c> (the first role when none matches).</summary>
    public Vec3d PosedPoint(int bone)
    {
        // With no roles at all, Roles[0] throws.
        var role = Animation.Roles.FirstOrDefault(x => x.Index == RoleIndex) ?? Animation.Roles[0];
        return PoseEngine.Pose(_skeleton, role.Clip, KeyFrame).Point(bone);
    }

    /// <summary>Apply "keep feet" to a freshly solved IK pose — but only when it's on and the
    /// base pose is there.</summary>
    private void KeepFeet(EditPose ep)
    {
        if (FeetStayPut && _poseBasePosed != null)
            ep.KeepFeet(_poseBasePosed);
    }

    /// <summary>Where a held handle goes: the ray through the mouse meeting a plane through
    /// the limb's pivot — for the hips, an upright plane facing the camera's level direction
    /// while lifting (none when looking almost straight down) or else a level plane; for
    /// the rest, a plane facing the camera. None when the ray runs along the plane or the
    /// meeting point isn't in front of the camera.</summary>
    private Vec3d? Grab(ViewCamera cam, EditPose ep, double x, double y)
    {
        // This is the ray through the pixel for a pinhole camera: the offset from the centre
        // divided by the focal length. Screen y grows downward, so Up is subtracted.
        Vec3d ray = EditPose.Norm(cam.Forward + cam.Right * ((x - cam.CentreX) / cam.Focal)
                                  - cam.Up * ((y - cam.CentreY) / cam.Focal));
        bool hips = _poseBone == 1;
        // The plane passes through the limb's A joint, or through the bone itself when it has no
        // limb.
        var from = _poseStart.ToWorld(ep.Point(BodyParts.Limb(_poseBone)?.A ?? _poseBone));
        // Below 0.3, the camera's level direction is too short to face an upright plane, since the
        // view is almost straight down.
        var no = new Vec3d(cam.Forward.X, 0, cam.Forward.Z);
        if (hips && _poseHandle == PoseHandle.Lift && no.Length < 0.3)
            return null;
        var axis = hips && _poseHandle == PoseHandle.Lift
            ? EditPose.Norm(no) : hips ? new Vec3d(0, 1, 0) : cam.Forward;
        double denom = EditPose.Dot(ray, axis);
        // A ray lying nearly along the plane would meet it far away or not at all.
        if (Math.Abs(denom) < 1e-6) return null;
        double t = EditPose.Dot(from - cam.Eye, axis) / denom;   // where the ray meets the plane
        // Only a meeting point in front of the eye (t > 0) counts.
        return t > 0 ? cam.Eye + ray * t : null;
    }

    /// <summary>The angle (degrees) of the mouse around a point's screen position, screen y
    /// pointing down.</summary>
    private static double AngleAround(ViewCamera cam, Vec3d p, double x, double y)
    {
        var rel = p - cam.Eye;
        // The depth is held at 0.5 or more, so a point at or behind the eye neither divides by
        // zero nor flips across the screen.
        double depth = Math.Max(0.5, EditPose.Dot(rel, cam.Forward));
        double sx = cam.CentreX + EditPose.Dot(rel, cam.Right) / depth * cam.Focal;
        double sy = cam.CentreY - EditPose.Dot(rel, cam.Up) / depth * cam.Focal;
        // The result runs from -180 to 180. With y down, growing angles turn clockwise on screen.
        return Math.Atan2(y - sy, x - sx) * 180 / Math.PI;
    }

    /// <summary>A stage point into the clip's spin frame, relative to the pose's anchor.</summary>
    private Vec3d ToClip(Vec3d w) => ToClipDirection(w - _poseStart.Anchor);

    /// <summary>Turn a direction from the stage into the clip's own spin frame.</summary>
    private Vec3d ToClipDirection(Vec3d d)
    {
        // The direction is turned about Y by Facing degrees. At 90, (1, 0, 0) becomes (0, 0, 1).
        double r = _poseStart.Facing * Math.PI / 180;
        double c = Math.Cos(r), s = Math.Sin(r);
        return new Vec3d(d.X * c - d.Z * s, d.Y, d.X * s + d.Z * c);
    }

    /// <summary>A game clip's first frame as stick-figure lines, cached by clip name; null
    /// while the game is still loading, or when the clip isn't there or can't be read.</summary>
    public IReadOnlyList<PoseLine>? PoseLinesOf(string clipName)
    {
        // Failed reads are cached as null too, so a bad clip isn't read again. While the game is
        // still loading, nothing is cached, and a later call tries again.
        if (_poseLines.TryGetValue(clipName, out var found)) return found;
        IReadOnlyList<PoseLine>? lines = null;
        try
        {
            var load = _main.LoadGameAsync();
            if (!load.IsCompletedSuccessfully) return null;
            // Clip reads take the same lock on the game as the shelf build in LoadReadyPosesAsync.
            lock (load.Result.Game)
            {
                EnsureClipIndex(load.Result.Game);
                if (_clipIndex!.TryGetValue(clipName, out var at))
                {
                    var posed = PoseEngine.Pose(_skeleton,
                        Clip.Read(load.Result.Game.ClipBytes(at), _skeleton), 0);
                    lines = Lines(posed);
                }
            }
        }
        catch { lines = null; }
        _poseLines[clipName] = lines;
        return lines;
    }

    /// <summary>The bone segments of a posed wrestler as a stick figure, fit into a unit
    /// square (Z across, Y up), centred on the shorter side.</summary>
    private IReadOnlyList<PoseLine> Lines(Posed posed)
    {
        int bones = _skeleton.Count;
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        // Bone 0 and bone 41 are left out of the bounds, just as they are left out of the lines
        // below.
        for (int b = 1; b < bones; b++)
        {
            if (b == 41) continue;
            var w = posed.Point(b);
            minX = Math.Min(minX, w.Z); maxX = Math.Max(maxX, w.Z);
            minY = Math.Min(minY, w.Y); maxY = Math.Max(maxY, w.Y);
        }
        // The larger extent sets the scale so the figure keeps its shape; 1e-6 stops a division by
        // zero when all points coincide. For example, width 0.5 and height 2 give span 2 and ox =
        // (1 − 0.25) / 2 = 0.375.
        double span = Math.Max(1e-6, Math.Max(maxX - minX, maxY - minY));
        double ox = (1 - (maxX - minX) / span) / 2;
        double oy = (1 - (maxY - minY) / span) / 2;
        var lines = new List<PoseLine>();
        for (int i = 0; i < bones; i++)
        {
            int p = _skeleton.Parent[i];
            // Bones whose parent is 0 or below get no line, so nothing is drawn from bone 0.
            if (p <= 0 || i == 41) continue;
            (double x1, double y1) Fit(Vec3d w) => ((w.Z - minX) / span + ox, 1 - (w.Y - minY) / span - oy);
            var a = Fit(posed.Point(p));
            var b = Fit(posed.Point(i));
            lines.Add(new PoseLine(a.x1, a.y1, b.x1, b.y1));
        }
        return lines;
    }

    /// <summary>Whether there's a ring-push note to show (only in the arena view).</summary>
    public bool HasPushNote => PushNote.Length > 0 && IsArena;

    /// <summary>A role's "pushed together until" setting, or no limit when it has none.</summary>
    private double PushedUntil(int role)
    {
        if (role >= 0 && role < Part.Roles.Count
            && Part.Roles[role].Settings["pushed together until"] is JsonValue u
            && PyJson.TryInt(u, out long until))
            return until;
        // MaxValue as "no limit" makes every frame count as on or before it. A missing or
        // non-integer setting counts as no limit.
        return double.MaxValue;
    }

    /// <summary>Whether the ring push applies: the arena preview is on and the move's type
    /// and kind use it.</summary>
    private bool PushOn => _main.PreviewArena && RingPush.Applies(Part.Type, Part.Move["kind"]?.ToString());

    /// <summary>A role's ring push at a picture frame — zero when the push is off or has
    /// nothing there. The pushes are worked out again whenever the move, its timing or the
    /// context view changes.</summary>
    private Vec3d PushAt(int w, double p)
    {
        if (!PushOn)
        {
            // Clearing the key makes the pushes get worked out afresh when the push comes back on.
            _pushKey = null;
            if (PushNote.Length > 0) PushNote = "";
            return default;
        }
        // The chain view is keyed by its Chain (tagged so it can't equal a move key), the single
        // move by animation, in-game view and looping. The pushes are worked out again only when
        // this key changes.
        object key = ShowContext ? (object)(Chain, "chain") : (Animation, AsInGame, Loop);
        if (!Equals(key, _pushKey))
        { _pushKey = key; _push = ShowContext ? ChainPush() : JustMovePush(); }
        // A role past the worked-out pushes, or one with none, gets no push.
        if (_push is null || w >= _push.Length || _push[w].Length == 0) return default;
        // The picture is floored and held inside the role's run, so pictures past the end keep the
        // last push.
        return _push[w][Math.Clamp((int)Math.Floor(p), 0, _push[w].Length - 1)];
    }

    /// <summary>The ring pushes of a single move: with two or more roles, each role chases
    /// up to its "pushed together until" frame and stops after that.</summary>
    private Vec3d[][] JustMovePush()
    {
        var roles = Animation.Roles;
        // One entry per whole picture up to and including the end. For example, an end picture of
        // 12.3 gives 14 entries, 0 to 13.
        int len = (int)Math.Ceiling(EndPicture) + 1;
        bool pair = roles.Count >= 2;
        var (push, first, through) = RingPush.Run(roles.Count, len, (i, p) =>
        {
            var r = roles[i];
            double f = Timing.FrameAt(p, r.Speed, r.Loop && Loop, r.LastFrame, AsInGame);
            var start = Animation.StartAt(i, f);
            var body = start.ToWorld(PoseEngine.Pose(_skeleton, r.Clip, f).Point(1));
            // Pair mode needs two or more roles and a frame at or before the role's limit. With no
            // limit set, that is every frame.
            var mode = pair && f <= PushedUntil(r.Index) ? RingPush.Mode.Pair : RingPush.Mode.Alone;
            return (body, start.Anchor, mode);
        }, null);
        PushNote = Note(first, through);
        return push;
    }

    /// <summary>The ring pushes of a chain in the context view: each track's mode comes from
    /// its current segment and that segment's role setting; the scenario branches are
    /// passed along.</summary>
    private Vec3d[][] ChainPush()
    {
        var chain = Chain;
        bool pair = chain.Chains.Count >= 2 && Part.Roles.Count >= 2;
        var scenarios = chain.Scenarios.Select(s => s.After).ToHashSet();
        var (push, first, through) = RingPush.Run(chain.Chains.Count, chain.Length, (i, p) =>
        {
            var track = chain.Chains[i];
            // A track shorter than the chain holds its last frame.
            int f = Math.Min(p, track.Length - 1);
            var start = track.Starts[f];
            var body = start.ToWorld(PoseEngine.Build(_skeleton, track.Poses[f]).Point(1));
            var seg = chain.Tracks[i].Segments[track.SegmentAt[f]];
            var mode = RingPush.ModeOf(seg, track.FrameAt[f], pair, PushedUntil(seg.MoveRole));
            return (body, start.Anchor, mode);
        }, scenarios);
        PushNote = Note(first, through);
        return push;
    }

    /// <summary>The viewport line for the ropes' stop; empty when they never stop them.</summary>
    private static string Note(int first, int through) =>
        first < 0 ? ""
        : $"The ropes stop them from picture {first + 1}, as in a match (with the ring as lines they go on through).";

    /// <summary>The nearest key frames before and after the current one where the posed role
    /// has a key that isn't filled in — for the before/after ghosts.</summary>
    public (int? before, int? after) GhostKeys()
    {
        var role = PosedRole();
        if (role is null) return (null, null);
        int frame = KeyFrame;
        // Filled keys are left out, so a ghost only ever shows a key the role really has.
        var keys = role.KeyFrames.Where(k => !KeyFilled(role.Index, k)).ToList();
        // Each key is lifted to int? so that LastOrDefault and FirstOrDefault give null when there
        // is no key on that side, not 0, which is a real frame.
        return (keys.Where(k => k < frame).Select<int, int?>(k => k).LastOrDefault(),
                keys.Where(k => k > frame).Select<int, int?>(k => k).FirstOrDefault());
    }

    /// <summary>This frame's before/after key ghost wrestlers — the posed role only, while
    /// its pose tab is up: the nearest key frames each way, drawn in their own colours with
    /// their own start and push, plus the before-fill ghost first. Empty while the tab is
    /// elsewhere.</summary>
    private void UpdatePoseGhosts()
    {
        if (!IsPoseTab || PosedRole() is not { } role) { PoseGhosts = null; return; }
        int posed = PosedIndex;
        var list = new List<DrawnWrestler>();
        var (before, after) = ShowGhostPoses ? GhostKeys() : (null, null);
        foreach (var ghost in new[] { (frame: before, colour: GhostBefore),
                                       (frame: after, colour: GhostAfter) })
        {
            if (ghost.frame is not { } at) continue;
            var ghostPose = PoseEngine.Pose(_skeleton, ClipFor(role), at);
            var start = Animation.StartAt(posed, at);
            start.Anchor += PushAt(posed, at * 100.0 / role.Speed);
            var bones = new Vec3d[_skeleton.Count];
            for (int i = 0; i < bones.Length; i++) bones[i] = start.ToWorld(ghostPose.Point(i));
            list.Add(new DrawnWrestler(bones, _skeleton.Parent, ghost.colour));
        }
        var filled = BeforeFillGhost();
        if (filled is not null) list.Insert(0, filled);
        PoseGhosts = list.Count > 0 ? list : null;
    }

    /// <summary>The ready-made poses shelf — grouped tiles of body pictures plus the
    /// custom poses group (saved to disk), replaced wholesale on a reload.</summary>
    public ObservableCollection<ReadyPoseGroup> ReadyPoseGroups { get; } = new();
    public bool HasReadyPosesNote => ReadyPosesNote.Length > 0;

    /// <summary>
    /// The library is made on first use.
    /// </summary>
    private PoseLibrary MyPoses => _poseLibrary ??= new PoseLibrary(_main.Home);

    /// <summary>Build the shelf: the game's first ten shared stances, the named game poses
    /// and the custom poses saved to disk, then draw their pictures.</summary>
    public async Task LoadReadyPosesAsync()
    {
        try
        {
            var loaded = await _main.LoadGameAsync();
            var game = loaded.Game;
            var groups = new List<ReadyPoseGroup>();
            var toDraw = new List<(ReadyPoseTile tile, Clip clip, int frame)>();
            lock (game)
            {
                EnsureClipIndex(game);
                var shared = new ReadyPoseGroup { Title = "STANCES" };
                // At most ten stances, fewer when the game has fewer shared clips.
                for (int i = 0; i < 10 && i < game.SharedClipNames.Count; i++)
                    AddGameTile(shared, "Stance " + (i + 1), game.SharedClipNames[i], toDraw, game);
                groups.Add(shared);
                foreach (var (title, tiles) in GamePoses)
                {
                    var g = new ReadyPoseGroup { Title = title };
                    foreach (var (label, name) in tiles)
                        AddGameTile(g, label, name, toDraw, game);
                    groups.Add(g);
                }
            }
            var mine = new ReadyPoseGroup { Title = "CUSTOM POSES" };
            foreach (var saved in MyPoses.All()) mine.Tiles.Add(MyTile(saved, toDraw));
            groups.Add(mine);
            // The old shelf is only replaced once every group is built, so a failure before this
            // point leaves it as it was.
            ReadyPoseGroups.Clear();
            foreach (var g in groups) ReadyPoseGroups.Add(g);
            await DrawReadyPicturesAsync(toDraw);
        }
        catch (Exception e) { ReadyPosesNote = "The ready-made poses couldn't be read: " + e.Message; }
    }

    /// <summary>The clip index, by name: the game's own clips, then its shared ones from
    /// 10000 on (the first of a name wins). Built once.</summary>
    private void EnsureClipIndex(Game game)
    {
        // The index is built once and kept, even if a different game is passed later.
        if (_clipIndex is not null) return;
        _clipIndex = new Dictionary<string, int>();
        // TryAdd keeps the first clip of a name. Shared clips are numbered from 10000 so ClipBytes
        // can tell them from the game's own.
        for (int i = 0; i < game.ClipNames.Count; i++)
            _clipIndex.TryAdd(game.ClipNames[i], i);
        for (int i = 0; i < game.SharedClipNames.Count; i++)
            _clipIndex.TryAdd(game.SharedClipNames[i], 10000 + i);
    }

    private void AddGameTile(ReadyPoseGroup group, string label, string clipName,
        List<(ReadyPoseTile, Clip, int)> drawList, Game game)
    {
        // A name not in the index gives no tile; a clip that fails to read throws up to the shelf
        // build.
        if (_clipIndex is null || !_clipIndex.TryGetValue(clipName, out int at)) return;
        var clip = Clip.Read(game.ClipBytes(at), _skeleton);
        var pose = PoseKeys.Take(clip, _skeleton, 0);
        var tile = new ReadyPoseTile
        {
            Label = label,
            Hover = label + " (the original " + clipName + ", its first frame)",
            Pose = pose,
            Put = new RelayCommand(() => PutReadyPose(pose, false, label)),
            PutMirrored = new RelayCommand(() => PutReadyPose(pose, true, label)),
            Lines = Lines(PoseEngine.Pose(_skeleton, clip, 0)),
        };
        group.Tiles.Add(tile);
        drawList.Add((tile, clip, 0));
    }

    private ReadyPoseTile MyTile(SavedPose saved,
        List<(ReadyPoseTile, Clip, int)> drawList)
    {
        var clip = PoseKeys.AsClip(saved.Pose, _skeleton);
        // The tile is declared first so the rename and delete commands can capture the tile
        // itself.
        ReadyPoseTile tile = null!;
        tile = new ReadyPoseTile
        {
            Label = saved.Name, Hover = saved.Name, Pose = saved.Pose, Saved = saved,
            Put = new RelayCommand(() => PutReadyPose(saved.Pose, false, saved.Name)),
            PutMirrored = new RelayCommand(() => PutReadyPose(saved.Pose, true, saved.Name)),
            Rename = new RelayCommand(() => StartRename(tile)),
            Delete = new RelayCommand(() => DeleteMyPose(tile)),
            Lines = Lines(PoseEngine.Pose(_skeleton, clip, 0)),
        };
        drawList.Add((tile, clip, 0));
        return tile;
    }

    /// <summary>Draw the shelf's body pictures in the posed role's attire, rendered off the
    /// UI thread. Nothing is drawn when models are hidden or there's no attire; a newer
    /// build supersedes an older one, whose pictures are discarded.</summary>
    private async Task DrawReadyPicturesAsync(List<(ReadyPoseTile tile, Clip clip, int frame)> list)
    {
        if (list.Count == 0 || !ShowModels) return;
        if (Attires.Count == 0) await LoadModelsAsync();
        var attire = AttireForRole(RoleIndex);
        if (attire is null) return;
        _readyAttire = attire;
        var model = await _main.ModelAsync(attire.Chunk);
        // The version is taken after the model has loaded, so the most recently started build is
        // the one whose pictures are kept.
        int version = ++_readyVersion;
        // Rendering runs on the thread pool; the images are set after the await.
        var pixels = await Task.Run(() => list.Select(x =>
            (x.tile, buffer: PosePictures.RenderBody(model, x.clip, x.frame, ReadyPictureSize)))
            .ToList());
        if (version != _readyVersion) return;                         // a newer build took over
        foreach (var (tile, buffer) in pixels)
            tile.Image = PosePictures.ToBitmap(buffer, ReadyPictureSize);
    }

    /// <summary>Rebuild the shelf while the pose tab is up — when it's empty, or when
    /// pictures are shown and the attire they'd be drawn in has changed.</summary>
    private void RefreshReadyPoses()
    {
        if (!IsPoseTab) return;
        // The shelf is left alone when it is full and pictures are off, there is no attire, or the
        // attire is the one already drawn.
        if (ReadyPoseGroups.Count > 0 && (!ShowModels
            || AttireForRole(RoleIndex) is null || AttireForRole(RoleIndex) == _readyAttire))
            return;
        // This is not awaited; failures end up in ReadyPosesNote.
        LoadReadyPosesAsync();
    }

    /// <summary>Put a ready-made pose onto the posed role at the current key frame,
    /// mirrored (left↔right) when asked, keeping the frame's own hips — as one undoable
    /// edit.</summary>
    public void PutReadyPose(PoseCopy pose, bool mirrored, string name)
    {
        var role = PosedRole();
        if (role is null) return;
        var cur = PoseKeys.Take(role.Clip, _skeleton, Math.Clamp(KeyFrame, 0, role.LastFrame));
        var chosen = mirrored ? PoseKeys.Mirror(pose) : pose;
        var spun = PoseKeys.WithHipsAt(chosen, cur);
        // A ready-made pose leaves the frame's pose word alone, even when it is put mirrored.
        PutPose(spun, mirrored ? "\"" + name + "\" put mirrored" : "\"" + name + "\" put", false);
    }

    /// <summary>Save the posed role's pose at this key frame to the pose library and add
    /// it to the shelf's "CUSTOM POSES" right away.</summary>
    [RelayCommand]
    public void SaveThisPose()
    {
        var role = PosedRole();
        if (role is null) return;
        int frame = Math.Clamp(KeyFrame, 0, role.LastFrame);
        var pose = PoseKeys.Take(role.Clip, _skeleton, frame);
        var saved = MyPoses.Save(pose, null);
        _main.Message = $"The pose at frame {frame} saved as \"{saved.Name}\" "
                      + "(Ready-made poses › Custom poses). Right-click it to rename it.";
        var toDraw = new List<(ReadyPoseTile, Clip, int)>();
        var tile = MyTile(saved, toDraw);
        // Without a custom poses group the tile isn't shown, but the pose is already saved.
        ReadyPoseGroups.FirstOrDefault(g => g.Title == "CUSTOM POSES")?.Tiles.Add(tile);
        DrawReadyPicturesAsync(toDraw);
    }

    /// <summary>Whether a custom pose tile is being renamed.</summary>
    public bool IsRenaming => Renaming is not null;

    /// <summary>Start renaming a custom pose tile, with its current name to edit.</summary>
    private void StartRename(ReadyPoseTile tile)
    {
        Renaming = tile;
        RenameText = tile.Label;
    }
}
