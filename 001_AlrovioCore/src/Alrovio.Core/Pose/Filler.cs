using System.Numerics;
using System.Text.Json;

namespace Alrovio.Core.Pose;

// Fill In Between. Every frame between two keys of a clip is worked out from a guide pose (the clip itself, an eased
// blend or a curve through the neighbouring keys). Feet that stand on the floor at both keys are held where they stand,
// hands that hold a partner's bone at both keys follow that bone, and the hips are lifted so no bone sinks below its
// floor. The result goes back into the clip as ordinary keys, and only as many as are needed to match the filled
// motion within the tolerance.

public static class Filler
{
    // How far a partner's bone may be from the fingertips, at either key, to count as what the hand holds.
    private const double Grip = 3.0;

    // How far a tracked point may end up from the filled pose before another key is put down.
    public const double Tolerance = 0.25;

    // The legs as the chain a foot is reached with, and the toes that are checked against the floor.
    private static readonly (int Upper, int Lower, int Foot, int Toes)[] Legs =
    [
        (Human.LeftUpperLeg, Human.LeftLowerLeg, Human.LeftFoot, Human.LeftToes),
        (Human.RightUpperLeg, Human.RightLowerLeg, Human.RightFoot, Human.RightToes),
    ];

    // The rotation difference of a bone that counts as one unit of error.
    public const double Guard = 2.0;

    // The arms as the chain a hand is reached with, and the fingertip that is checked against the partner.
    private static readonly (int Upper, int Lower, int Hand, int Fingers)[] Arms =
    [
        (Human.LeftUpperArm, Human.LeftLowerArm, Human.LeftHand, Human.LeftMiddle3),
        (Human.RightUpperArm, Human.RightLowerArm, Human.RightHand, Human.RightMiddle3),
    ];

    // The points whose distance from the filled pose decides where keys are needed.
    private static readonly int[] Tracked =
    [
        Human.LeftMiddle3, Human.RightMiddle3,
        Human.LeftToes, Human.RightToes, Human.Head, Human.LeftUpperLeg, Human.RightUpperLeg,
    ];

    // The height each bone is kept above when the floor is on, less a margin of 0.3 and never above where it is at
    // either key.
    private static readonly (int Bone, double From)[] Thickness =
    [
        (Human.Hips, 0.84),
        (Human.LeftShoulder, 1.40), (Human.RightShoulder, 1.40),
        (Human.Neck, 1.00), (Human.Head, 1.00),
        (Human.LeftLowerArm, 0.47), (Human.RightLowerArm, 0.47),
        (Human.LeftMiddle3, 0.37), (Human.RightMiddle3, 0.37),
        (Human.LeftLowerLeg, 0.48), (Human.RightLowerLeg, 0.48),
        (Human.LeftFoot, 0.52), (Human.RightFoot, 0.52),
        (Human.LeftToes, 0.02), (Human.RightToes, 0.02),
    ];

    // The source with every key on one of the given frames taken out of its rotation and position tracks.
    public static Clip Strip(Clip c, IEnumerable<int> filled)
    {
        var drop = filled.ToHashSet();
        // With no frames to drop, the same clip instance is returned. Null tracks stay null either
        // way.
        if (drop.Count == 0) return c;
        return new Clip
        {
            LastFrame = c.LastFrame,
            PoseWords = c.PoseWords,
            Rotations = [.. c.Rotations.Select(keys => keys?.Where(k => !drop.Contains(k.Frame)).ToArray())],
            Positions = [.. c.Positions.Select(keys => keys?.Where(k => !drop.Contains(k.Frame)).ToArray())],
        };
    }

    // Fills every gap of the source. Whenever a track would need more keys than the game takes, the whole fill is run
    // again at twice the tolerance, until it fits or the tolerance has grown past 4.
    public static FillResult Fill(Clip source, Skeleton sk, FillSettings s, FillPartner partner)
    {
        string? note = null;
        var tol = Tolerance;
        while (true)
        {
            var result = Run(source, sk, s, partner, tol);
            // The check counts keys on every rotation and position track. The loop runs at most
            // six times, at 0.25, 0.5, 1, 2, 4 and 8, and the run at 8 is returned whether it fits
            // or not.
            if (result.Clip.Rotations.Concat(result.Clip.Positions).All(k => k == null || k.Length <= 255)
                || tol > 4)
                return result with { Note = note ?? result.Note };
            // The note names the tolerance of the next run, so it matches the result that is
            // finally returned.
            note = $"Filled in a little coarser on this animation (within {tol * 2:0.##} instead of {Tolerance}): "
                + "one bone would need more keys than the game takes (255).";
            tol *= 2;
        }
    }

    private static FillResult Run(Clip source, Skeleton sk, FillSettings s, FillPartner partner, double tol)
    {
        var keys = source.KeyFrames();
        var added = new List<int>();
        var plants = new List<Plant>();
        var holds = new List<Hold>();
        // Fewer than two keys leave no gap, and the source is returned as it is.
        if (keys.Count < 2) return new FillResult(source, added, plants, holds, null);

        // Every key's pose and its built skeleton, taken once rather than for every frame of the gaps beside it.
        var at = keys.ToDictionary(k => k, k => PoseEngine.Sample(sk, source, k));
        var posedAt = keys.ToDictionary(k => k, k => PoseEngine.Build(sk, at[k]));

        // What is written back, in order: for each gap that needs keys, its two keys and the frames chosen between them.
        var baked = new List<(int KeyFrame, BonePose?[] Pose)>();

        for (var g = 0; g + 1 < keys.Count; g++)
        {
            var k0 = keys[g];
            var k1 = keys[g + 1];
            // Adjacent keys have no frame between them.
            if (k1 - k0 < 2) continue;

            // A gap with a rule of its own but no movement in it is left as the clip has it.
            s.Gaps.TryGetValue(k0, out var slots);
            // A rule with a null Movement leaves the gap untouched. Without a rule, the settings'
            // Movement applies.
            if (slots != null && slots.Movement == null) continue;
            var mode = slots?.Movement ?? s.Movement;
            var plantLimits = new List<(int Leg, Vec3d L0, Vec3d L1, Quat A0, Quat A1, Vec3d Anchor)>();
            if (s.Feet)
                for (var b = 0; b < Legs.Length; b++)
                {
                    var (_, _, foot, toes) = Legs[b];
                    var f0 = posedAt[k0].Point(toes);
                    var f1 = posedAt[k1].Point(toes);
                    // A foot is planted only when its toes are on the floor at both keys and drift
                    // no more than 0.75 sideways between them.
                    if (!OnMat(f0) || !OnMat(f1) || Flat(f1 - f0) > 0.75) continue;
                    var slides = s.Slides.Contains((k0, b));
                    plants.Add(new Plant(k0, k1, b, slides));
                    // A sliding foot is still reported as a plant but is not pinned.
                    if (!slides)
                        plantLimits.Add((b, f0, f1, Mat4.ToQuat(posedAt[k0].World[foot]), Mat4.ToQuat(posedAt[k1].World[foot]),
                                         Local(posedAt[k0].World[foot], f0 - posedAt[k0].Point(foot))));
                }
            var holdLimits = new List<(int Arm, int Object, Vec3d Q0, Vec3d Q1, Quat A0, Quat A1, Vec3d Anchor)>();
            if (s.Hands && partner != null)
                for (var b = 0; b < Arms.Length; b++)
                {
                    var (_, _, hand, fingers) = Arms[b];
                    var h0 = posedAt[k0].Point(fingers);
                    var h1 = posedAt[k1].Point(fingers);
                    var held = Held(partner, sk, k0, k1, h0, h1);
                    if (held < 0) continue;
                    holds.Add(new Hold(k0, k1, b, held));
                    holdLimits.Add((b, held,
                                    InFrame(partner, sk, k0, held, h0), InFrame(partner, sk, k1, held, h1),
                                    Mat4.ToQuat(posedAt[k0].World[hand]), Mat4.ToQuat(posedAt[k1].World[hand]),
                                    Local(posedAt[k0].World[hand], h0 - posedAt[k0].Point(hand))));
                }

            var baseline = new Dictionary<int, BonePose?[]>();
            var kept = false;
            for (var f = k0 + 1; f < k1; f++)
            {
                // u lies strictly between 0 and 1, since only the frames inside the gap are
                // visited.
                var u = (double)(f - k0) / (k1 - k0);
                // The guide pose for this frame, by the gap's movement.
                var guide = mode switch
                {
                    Movement.Eased => PoseEngine.Sample(sk, source, k0 + Ease(u) * (k1 - k0)),
                    Movement.Smooth => Curve(sk, source, keys, g, at, u),
                    _ => PoseEngine.Sample(sk, source, f),
                };
                // Eased and Smooth gaps always write keys. A Straight gap only does when a plant,
                // a hold or the lift changed the guide.
                kept |= mode != Movement.Straight;

                var ep = new EditPose(sk, guide);
                PullPlants(ep, u);
                PullHolds(ep, f, u);
                if (s.Mat)
                {
                    // The hips are lifted by as much as the lowest bone has sunk below its floor, and the feet and hands
                    // are pulled back to where they belong.
                    var lift = 0.0;
                    // Each floor is the bone's From less 0.3, but never above its height at either
                    // key. For the hips at 0.9 and 0.8 the floor is 0.54, and at 0.5 on this frame
                    // the lift is 0.04. The lift starts at 0, so the hips are never lowered.
                    foreach (var (bone, from) in Thickness)
                        lift = Math.Max(lift, Math.Min(from - 0.3, Math.Min(posedAt[k0].Point(bone).Y, posedAt[k1].Point(bone).Y))
                                             - ep.Point(bone).Y);
                    // Moving the hips drags the feet and hands off their targets, so both are
                    // pulled again. A lift below 0.0001 is not worth the extra reach.
                    if (lift > 0.0001) { ep.Move(Human.Hips, new Vec3d(0, lift, 0)); PullPlants(ep, u); PullHolds(ep, f, u); }
                }
                // Every frame of the gap is recorded, even when it equals the guide, because Bake
                // measures against all of them.
                baseline[f] = ep.Pose;
                kept |= Differs(ep.Pose, guide);
            }
            if (!kept) continue;

            // Planted feet are matched more closely, and with the floor on no bone may end below its floor.
            var tight = plantLimits.Select(p => Legs[p.Leg].Toes).ToArray();
            var least = s.Mat
                ? Thickness.ToDictionary(x => x.Bone,
                    x => Math.Min(x.From - 0.3, Math.Min(posedAt[k0].Point(x.Bone).Y, posedAt[k1].Point(x.Bone).Y)))
                : new Dictionary<int, double>();
            var chosen = Bake(sk, k0, k1, at[k0], at[k1], baseline, tol, tight, least);
            // None chosen means the clip's own blend already stays within the tolerance, so
            // nothing is written for this gap.
            if (chosen.Count == 0) continue;
            // The gap's own keys are written as well, so the clip really holds p0 and p1 there, as
            // Bake assumed when blending from them.
            baked.Add((k0, at[k0]));
            baked.Add((k1, at[k1]));
            foreach (var frame in chosen)
            {
                baked.Add((frame, baseline[frame]));
                added.Add(frame);
            }

            void PullPlants(EditPose ep, double u)
            {
                foreach (var (leg, l0, l1, a0, a1, anchor) in plantLimits)
                {
                    var (upper, lower, foot, _) = Legs[leg];
                    var a = Quat.Slerp(a0, a1, 1 - u);
                    // The toe target moves in a straight line between where the toes are at the
                    // two keys.
                    var at = l0 + (l1 - l0) * u;
                    var world = Mat4.FromQuat(a, new Vec3d(0, 0, 0));
                    // The anchor is the toes' offset from the foot in the foot's frame. Taking it
                    // off the target places the foot so the toes land on the target.
                    ep.Reach(upper, lower, foot, at - Turned(world, anchor));
                    ep.KeepWorldTurn(foot, world);
                }
            }
            void PullHolds(EditPose ep, int f, double u)
            {
                foreach (var (arm, t, q0, q1, a0, a1, anchor) in holdLimits)
                {
                    var (upper, lower, hand, _) = Arms[arm];
                    var a = Quat.Slerp(a0, a1, 1 - u);
                    // The held point is kept in the partner's bone's frame, wherever that bone is on this frame.
                    var target = OutOfFrame(partner, sk, f, t, q0 + (q1 - q0) * u);
                    var world = Mat4.FromQuat(a, new Vec3d(0, 0, 0));
                    ep.Reach(upper, lower, hand, target - Turned(world, anchor));
                    ep.KeepWorldTurn(hand, world);
                }
            }
        }

        var c = source;
        // Keys are applied in order and Put replaces any key on the same frame. A key shared by
        // two gaps is written twice with the same pose, at[k].
        foreach (var (frame, pose) in baked) c = WholeKey(c, sk, frame, pose);
        added.Sort();

        return new FillResult(c, added, plants, holds, null);
    }

    // The frames of a gap to put keys on. Starting from the two keys, the frame where blending between the nearest
    // chosen frames is furthest from the filled pose is added, until every frame is within the tolerance.
    private static List<int> Bake(Skeleton sk, int k0, int k1, BonePose?[] p0, BonePose?[] p1,
                                  Dictionary<int, BonePose?[]> targets, double tol, int[] tight,
                                  Dictionary<int, double> least)
    {
        var targeted = targets.ToDictionary(t => t.Key, t => PoseEngine.Build(sk, t.Value));
        var chosen = new SortedSet<int> { k0, k1 };
        while (true)
        {
            var worstFrame = -1;
            // Starting at 1 means only a frame past what is allowed is added. Each pass adds one
            // frame from a finite set, so the loop always ends.
            var worst = 1.0;
            foreach (var (f, target) in targets)
            {
                if (chosen.Contains(f)) continue;
                // f is never chosen here, so lo is the nearest chosen frame strictly below it and
                // hi the nearest strictly above.
                var lo = chosen.GetViewBetween(k0, f).Max;
                var hi = chosen.GetViewBetween(f, k1).Min;
                var from = BonesPose(lo);
                var to = BonesPose(hi);
                // The weight is 1 minus the fraction of the way from lo to hi. For lo 10, hi 20
                // and f 13 it is 0.7.
                var blended = PoseEngine.Blend(from, to, 1 - (double)(f - lo) / (hi - lo));
                var angle = Error(sk, blended, target, targeted[f], tol, tight, least);
                if (angle > worst) (worstFrame, worst) = (f, angle);
            }
            if (worstFrame < 0) break;
            chosen.Add(worstFrame);
        }
        chosen.Remove(k0);
        chosen.Remove(k1);
        return [.. chosen];

        BonePose?[] BonesPose(int f) => f == k0 ? p0 : f == k1 ? p1 : targets[f];
    }

    // How far a pose is from its target, where 1 is just within what is allowed: the tracked points against the
    // tolerance, the tight points against at most 0.05, the floors against 0.05, and every bone's rotation but the
    // chest's against Guard.
    private static double Error(Skeleton sk, BonePose?[] pose, BonePose?[] target, Posed targetPosed, double tol, int[] tight,
                                Dictionary<int, double> least)
    {
        var posed = PoseEngine.Build(sk, pose);
        var error = 0.0;
        foreach (var b in Tracked)
            error = Math.Max(error, (posed.Point(b) - targetPosed.Point(b)).Length / tol);
        foreach (var b in tight)
            error = Math.Max(error, (posed.Point(b) - targetPosed.Point(b)).Length / Math.Min(tol, 0.05));
        foreach (var (b, height) in least)
            error = Math.Max(error, (height - posed.Point(b).Y) / 0.05);
        for (var bone = 0; bone < pose.Length; bone++)
        {
            // The chest is skipped to match WholeKey, which never keys it.
            if (bone == Human.Chest) continue;
            if (pose[bone]?.Rotation is Quat a && target[bone]?.Rotation is Quat t)
                error = Math.Max(error, GameAngles.Between(a, t) / Guard);
        }
        return error;
    }

    // A pose written as a key on one frame. Only tracks the clip already has are written to, so a bone without keys
    // keeps following the clip; the chest is never keyed here.
    private static Clip WholeKey(Clip c, Skeleton sk, int frame, BonePose?[] pose)
    {
        var rotations = (Key[][])c.Rotations.Clone();
        var positions = (Key[][])c.Positions.Clone();
        // Both bounds are checked, so a pose shorter or longer than the template is allowed.
        for (var bone = 0; bone < sk.Template.Length && bone < pose.Length; bone++)
        {
            if (!sk.Template[bone].Keyed) continue;
            if (bone == Human.Chest) continue;
            if (pose[bone] is not { } p) continue;
            // A rotation key is written only when the pose has a rotation. Empty or null tracks
            // are left untouched.
            if (rotations[bone] is { Length: > 0 } track && p.Rotation is { } angle)
                rotations[bone] = Put(track, GameAngles.ToKey(frame, angle, Near(track, frame)));
            if (positions[bone] is { Length: > 0 } track2)
                positions[bone] = Put(track2, ClipWriter.PosKey(frame, p.Position));
        }
        return new Clip { LastFrame = c.LastFrame, PoseWords = c.PoseWords, Rotations = rotations, Positions = positions };
    }

    // The key on the frame if there is one, else the last key before it, else the first key of the track.
    private static Key? Near(Key[] keys, int frame)
    {
        Key? last = null;
        foreach (var k in keys)
        {
            if (k.Frame == frame) return k;
            // The first key is kept until a key before the frame is found. This relies on the
            // track being in frame order, as Put keeps it.
            if (k.Frame < frame || last == null) last = k;
        }
        return last;
    }

    // One key on a frame, in place of whatever the track had there.
    private static Key[] Put(Key[] keys, Key key)
    {
        var rest = keys.Where(k => k.Frame != key.Frame).ToList();
        rest.Add(key);
        // Tracks stay sorted by frame with at most one key per frame.
        rest.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        return [.. rest];
    }

    // Smoothstep.
    private static double Ease(double u) => u * u * (3 - 2 * u);

    // A Hermite curve through the gap's two keys, with tangents taken from the keys on either side of it. Where there
    // is no key beyond the gap, one as far off as the gap is long is assumed with the pose of the key beside it.
    private static BonePose?[] Curve(Skeleton sk, Clip source, IReadOnlyList<int> keys, int g,
                                     Dictionary<int, BonePose?[]> at, double u)
    {
        var k0 = keys[g];
        var k1 = keys[g + 1];
        // With no key beyond the gap, a mirrored one is assumed. For k0 10 and k1 20, k_1 is 0 and
        // k2 is 30.
        var k_1 = g > 0 ? keys[g - 1] : 2 * k0 - k1;
        var k2 = g + 2 < keys.Count ? keys[g + 2] : 2 * k1 - k0;

        var p_1 = g > 0 ? at[keys[g - 1]] : at[k0];
        var p0 = at[k0];
        var p1w = at[k1];
        var p2 = g + 2 < keys.Count ? at[keys[g + 2]] : at[k1];

        double h00, h10, h01, h11;
        // The tangents are scaled to the gap's length for uneven key spacing. For keys 0, 10, 20,
        // 40 and the gap 10–20, sm is 0.5 and s2 is 10/30.
        double sm = (k1 - k0) / (double)(k1 - k_1), s2 = (k1 - k0) / (double)(k2 - k0);
        {
            var uu = u * u; var uuu = uu * u;
            h00 = 2 * uuu - 3 * uu + 1;
            h10 = uuu - 2 * uu + u;
            h01 = -2 * uuu + 3 * uu;
            h11 = uuu - uu;
        }
        Vec3d Pos(Vec3d a0, Vec3d a1, Vec3d a2, Vec3d a3) =>
            a1 * h00 + (a2 - a0) * (h10 * sm) + a2 * h01 + (a3 - a1) * (h11 * s2);
        double C(double a0, double a1, double a2, double a3) =>
            a1 * h00 + (a2 - a0) * (h10 * sm) + a2 * h01 + (a3 - a1) * (h11 * s2);

        var bones = new BonePose?[p0.Length];
        for (var bone = 0; bone < bones.Length; bone++)
        {
            // A bone missing at either key keeps k0's value, which may be null.
            if (p0[bone] is not BonePose a0 || p1w[bone] is not BonePose a1) { bones[bone] = p0[bone]; continue; }
            var prev = p_1[bone]?.Position ?? a0.Position;
            var next = p2[bone]?.Position ?? a1.Position;
            var point = Pos(prev, a0.Position, a1.Position, next);
            Quat? angle = null;
            if (a0.Rotation is Quat r0 && a1.Rotation is Quat r1)
            {
                // Each rotation is flipped onto the side of the one before it, so the four control
                // values lie in one hemisphere.
                var same = Side(r1, r0);
                var prevSame = Side(p_1[bone]?.Rotation ?? r0, r0);
                var nextSame = Side(p2[bone]?.Rotation ?? r1, same);
                var v = new Quat(C(prevSame.X, r0.X, same.X, nextSame.X), C(prevSame.Y, r0.Y, same.Y, nextSame.Y),
                                 C(prevSame.Z, r0.Z, same.Z, nextSame.Z), C(prevSame.W, r0.W, same.W, nextSame.W));
                var l = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z + v.W * v.W);
                // The curve's quaternion is normalised. One too short to normalise falls back to
                // r0.
                angle = l < 1e-9 ? r0 : new Quat(v.X / l, v.Y / l, v.Z / l, v.W / l);
            }
            bones[bone] = new BonePose(angle, point);
        }
        return bones;
    }

    // The antipode when that is nearer to `like`, so the curve takes the short way round.
    private static Quat Side(Quat q, Quat like) =>
        q.X * like.X + q.Y * like.Y + q.Z * like.Z + q.W * like.W < 0 ? new Quat(-q.X, -q.Y, -q.Z, -q.W) : q;

    private static bool Differs(BonePose?[] a, BonePose?[] b)
    {
        for (var i = 0; i < a.Length; i++) if (!Equals(a[i], b[i])) return true;
        return false;
    }

    // Whether a point stands on the floor: within 0.35 above and 1 below it, the floor being at 0, or at -10.5 for a
    // point lower than -5.25.
    private static bool OnMat(Vec3d sole)
    {
        // For Y = -10.3 the floor is -10.5, and 0.2 above it counts as on the floor.
        var mat = sole.Y > -5.25 ? 0 : -10.5;
        return sole.Y - mat is < 0.35 and > -1.0;
    }

    private static double Flat(Vec3d d) => Math.Sqrt(d.X * d.X + d.Z * d.Z);

    // A world direction written in a bone's own frame, and turned back out of one.
    private static Vec3d Local(Mat4 world, Vec3d d) => new(
        d.X * world[0, 0] + d.Y * world[0, 1] + d.Z * world[0, 2],
        d.X * world[1, 0] + d.Y * world[1, 1] + d.Z * world[1, 2],
        d.X * world[2, 0] + d.Y * world[2, 1] + d.Z * world[2, 2]);

    /// <summary>
    /// Turned applies the transpose of what Local applies, so it undoes Local when the upper 3x3 is
    /// a pure rotation.
    /// </summary>
    private static Vec3d Turned(Mat4 world, Vec3d l) => new(
        l.X * world[0, 0] + l.Y * world[1, 0] + l.Z * world[2, 0],
        l.X * world[0, 1] + l.Y * world[1, 1] + l.Z * world[2, 1],
        l.X * world[0, 2] + l.Y * world[1, 2] + l.Z * world[2, 2]);

    // The partner's bone where their clip has it, as an origin and three axes in the avatar's own frame.
    private static (Vec3d Origin, Vec3d X, Vec3d Y, Vec3d Z) FrameOf(FillPartner p, Skeleton sk, double frame, int bone)
    {
        Vec3d Map(Vec3d q) => ToOwn(p, p.Theirs.ToWorld(q));
        // The partner's frame is scaled by the speed ratio and clamped to their clip, so frames
        // past their end hold their last pose.
        var theirs = Math.Clamp(frame * p.Speed / p.OwnSpeed, 0, p.Clip.LastFrame);
        var m = PoseEngine.Pose(sk, p.Clip, theirs).World[bone];
        var o = m.Translation;
        var origin = Map(o);
        // The axes are mapped the same way as the point, so they stay consistent with it.
        return (origin,
                Map(o + new Vec3d(m[0, 0], m[0, 1], m[0, 2])) - origin,
                Map(o + new Vec3d(m[1, 0], m[1, 1], m[1, 2])) - origin,
                Map(o + new Vec3d(m[2, 0], m[2, 1], m[2, 2])) - origin);
    }

    private static Vec3d ToOwn(FillPartner p, Vec3d world)
    {
        var d = world - p.Own.Anchor;
        var t = p.Own.Facing * Math.PI / 180;
        double c = Math.Cos(t), s = Math.Sin(t);
        // The point is taken relative to the anchor and turned about Y by Facing degrees. Y is
        // left as it is.
        return new Vec3d(d.X * c - d.Z * s, d.Y, d.X * s + d.Z * c);
    }

    // The partner's bone that stays nearest the fingertips at both keys, or -1 when none stays within Grip of them.
    private static int Held(FillPartner p, Skeleton sk, double k0, double k1, Vec3d f0, Vec3d f1)
    {
        Posed At(double frame) => PoseEngine.Pose(sk, p.Clip, Math.Clamp(frame * p.Speed / p.OwnSpeed, 0, p.Clip.LastFrame));
        var a = At(k0);
        var b = At(k1);
        var pick = (Bone: -1, Error: Grip);
        // Bone 0 and the chest are never picked.
        for (var i = 1; i < sk.Count; i++)
        {
            if (i == Human.Chest) continue;
            // A bone is scored by the worse of its two distances, so it must stay near the
            // fingertips at both keys.
            var error = Math.Max((ToOwn(p, p.Theirs.ToWorld(a.Point(i))) - f0).Length,
                                 (ToOwn(p, p.Theirs.ToWorld(b.Point(i))) - f1).Length);
            // The comparison is strict, so on a tie the lower bone index is kept.
            if (error < pick.Error) pick = (i, error);
        }
        return pick.Bone;
    }

    // A point written in the partner's bone's frame, so it moves with that bone between the keys, and read back out.
    private static Vec3d InFrame(FillPartner p, Skeleton sk, double frame, int bone, Vec3d point)
    {
        var (o, x, y, z) = FrameOf(p, sk, frame, bone);
        var d = point - o;
        // These dot products give coordinates along the axes, and OutOfFrame reverses them only
        // while the axes are orthonormal.
        return new Vec3d(EditPose.Dot(d, x), EditPose.Dot(d, y), EditPose.Dot(d, z));
    }

    private static Vec3d OutOfFrame(FillPartner p, Skeleton sk, double frame, int bone, Vec3d off)
    {
        var (o, x, y, z) = FrameOf(p, sk, frame, bone);
        return o + x * off.X + y * off.Y + z * off.Z;
    }
}
