namespace Alrovio.Core.Pose;

/// <summary>A run of poses with who gets hit.</summary>
public sealed record Segment(
    string Label,
    Clip Clip,
    /// <summary>Play-back speed, in hundredths of a frame stepped per picture.</summary>
    int Speed,
    bool Loop,
    /// <summary>Drawn this many times, stepping along. 1 is a pose held still, more is motion.</summary>
    int Pictures,
    /// <summary>Whether to glide in from the pose before, as well as snapping.</summary>
    bool Blend,
    /// <summary>Where each frame of it is set down.</summary>
    SegmentStart StartMode,
    /// <summary>Where it is started from, for SegmentStart.Fresh only.</summary>
    Start? Start = null,
    bool IsMove = false,
    int MoveRole = -1,
    double FromFrame = 0,
    string Note = ""
)
{
    /// <summary>Whatever the host wants, carried so it needn't be looked up again.</summary>
    public object? Tag { get; init; }
    public bool Edited { get; init; }
    /// <summary>A clip whose poses are not all listed would snap half way through.</summary>
    public bool Wait { get; init; }
    /// <summary>What the torso and pelvis do between keys, when they drift.</summary>
    public Flight? Flight { get; init; }
    /// <summary>Set every frame of it down at this height instead, when it would otherwise
    /// float over or sink into the ground.</summary>
    public double? Ground { get; init; }
    /// <summary>Tremors the host has cued to now, read while drawing only.</summary>
    public IReadOnlyList<ShakeCue> Shakes { get; init; }
    /// <summary>When the host has the rope around something.</summary>
    public IReadOnlyList<RopeWindow> RopeWindows { get; init; }
}

/// <summary>The frames played, and where the body is laid each one.</summary>
public sealed class ChainTrack
{
    public required IReadOnlyList<Segment> Segments { get; init; }
    /// <summary>One picture of the puppet per frame, in the order drawn.</summary>
    public required BonePose?[][] Poses { get; init; }
    /// <summary>Where the pelvis lies on each.</summary>
    public required Start[] Starts { get; init; }
    /// <summary>The segment each one belongs to.</summary>
    public required int[] SegmentAt { get; init; }
    /// <summary>The frame of that segment each one shows.</summary>
    public required double[] FrameAt { get; init; }
    /// <summary>Where a segment is set somewhere the pose ends does not fit, and by how much.</summary>
    public required IReadOnlyList<(int Frame, double Jump, int Bone)> Joins { get; init; }

    public int Length => Poses.Length;
}

public static class ChainPlayer
{
    /// <summary>Play each segment after the one before and put the body where each needs it.</summary>
    public static ChainTrack Run(Skeleton sk, IReadOnlyList<Segment> segments, Start first)
    {
        var poses = new List<BonePose?[]>();
        var starts = new List<Start>();
        var segmentAt = new List<int>();
        var frameAt = new List<double>();
        var joins = new List<(int, double, int)>();
        BonePose?[]? held = null;
        var where = first;
        var turn = first.Facing;

        for (var s = 0; s < segments.Count; s++)
        {
            var segment = segments[s];
            // The place before this segment is chosen, kept so the seam can be measured against
            // it.
            var from = where;
            // A given start stands for this segment and those opened with it, until a later one
            // carries on from its own ground instead.
            if (segment.StartMode == SegmentStart.Fresh && segment.Start is { } set)
                where = set;
            else if (segment.StartMode == SegmentStart.Continue && held is not null)
                where = Carry(sk, held, where);

            // The height each frame of it is set down at, when its own root's does not fit.
            if (segment.Ground is { } height)
                where = where with { Anchor = where.Anchor with { Y = height } };

            var last = segment.Clip.LastFrame;
            var flight = segment.Flight is { } f ? new FlightState(f, segment.Speed) : null;
            // A Pictures of zero or less still draws one picture, so every segment adds at least
            // one frame to the track.
            for (var k = 0; k < Math.Max(1, segment.Pictures); k++)
            {
                // Speed is in hundredths of a frame per picture. With FromFrame 2, Speed 150 and k
                // 3, this gives 2 + 450/100 = 6.5.
                var trackFrame = segment.FromFrame
                               + k * segment.Speed / 100.0;
                // Past the end, a looping clip wraps and any other holds on its last frame. With
                // last 6, frame 6.5 becomes 0.5 when looping and 6 otherwise. A LastFrame of zero
                // skips this, which also avoids a remainder by zero.
                if (last > 0 && trackFrame > last)
                    trackFrame = segment.Loop ? trackFrame % last : last;
                var pose = PoseEngine.Sample(sk, segment.Clip, trackFrame);
                // A seam is measured only on the first picture of each segment after the first.
                // The index is the frame about to be added.
                if (k == 0 && held is not null && s > 0)
                    joins.Add((poses.Count, Jump(sk, held, from, pose, where, out var bone), bone));
                // The glide runs only over the first twelve pictures. Its factor falls from 12/13
                // at k 0 to 1/13 at k 11, and after that the sampled pose is used alone. Each
                // picture is blended from the one before it, since held is overwritten, so the
                // glide compounds.
                if (segment.Blend && held is not null && k < 12)
                {
                    // The held pose was drawn facing `turn`. It is turned onto this segment's
                    // facing first so that limbs take the short way round.
                    var blended = PoseEngine.Blend(TurnRoot(held, turn - where.Facing),
                                                   pose, (12 - k) / 13.0);
                    // The pelvis height comes from the blend, but its X and Z come straight from
                    // the new pose, so the body is not slid sideways.
                    if (blended.Length > 1 && blended[1] is { } method && pose[1] is { } word)
                        blended[1] = method with
                        {
                            Position = new Vec3d(word.Position.X, method.Position.Y, word.Position.Z)
                        };
                    held = blended;
                }
                else held = pose;
                if (flight is not null)
                    where = flight.Step(PoseEngine.Build(sk, held), trackFrame, where);
                // This keeps the facing of the last picture drawn for the next segment's glide,
                // including any drift from Flight.
                turn = where.Facing;

                poses.Add(held);
                starts.Add(where);
                segmentAt.Add(s);
                frameAt.Add(trackFrame);
            }
        }
        return new ChainTrack
        {
            Segments = segments, Poses = [.. poses], Starts = [.. starts],
            SegmentAt = [.. segmentAt], FrameAt = [.. frameAt], Joins = joins,
        };
    }

    /// <summary>
    /// The same body turned flat about the pelvis. The two poses to be glided between may
    /// be turned round different ways about upright, and then every limb swings through
    /// the long way rather than the short one.
    /// </summary>
    private static BonePose?[] TurnRoot(BonePose?[] pose, double degrees)
    {
        // The remainder keeps the sign, so -370 becomes -10.
        degrees %= 360;
        // Nothing is turned when the angle is near zero, there is no pelvis, or the pelvis has no
        // rotation. The same array is then returned.
        if (Math.Abs(degrees) < 1e-9 || pose.Length < 2 || pose[1]?.Rotation is not { } root)
            return pose;
        var r = degrees * Math.PI / 180;
        var cos = Math.Cos(r);
        var sin = Math.Sin(r);
        var about = new Mat4([cos, 0, -sin, 0,
                              0, 1, 0, 0,
                              sin, 0, cos, 0,
                              0, 0, 0, 1]);
        var local = Mat4.FromQuat(root, new Vec3d()) * about;
        var position = pose[1]!.Value.Position;
        var turned = (BonePose?[])pose.Clone();
        turned[1] = new BonePose(Mat4.ToQuat(local),
            new Vec3d(position.X * cos + position.Z * sin, position.Y,
                      position.Z * cos - position.X * sin));
        return turned;
    }

    /// <summary>Where the pelvis must lie for the body just played to keep standing as it ends.</summary>
    private static Start Carry(Skeleton sk, BonePose?[] shown, Start start)
    {
        var posed = PoseEngine.Build(sk, shown);
        var pelvis = posed.Point(1);
        var planted = start.ToWorld(new Vec3d(pelvis.X, 0, pelvis.Z));
        planted.Y = start.Anchor.Y;   // The ground it stands on is not to change.
        // The facing gained during the segment is added on, so the next one starts turned the same
        // way.
        return new Start(planted, start.Facing + TurnOf(sk, posed));
    }

    /// <summary>How far the body it leaves has turned, about the vertical.</summary>
    public static double TurnOf(Skeleton sk, Posed posed)
    {
        // Skeletons without bone 41 are treated as never turning.
        if (sk.Count <= 41)
            return 0;
        var b = posed.World[41];
        // The result is in degrees, from -180 to 180.
        return Math.Atan2(b[2, 0], b[0, 0]) * 180.0 / Math.PI;
    }

    /// <summary>Where the next segment would be set if it carried on where this one left off.</summary>
    public static Start NextStart(Skeleton sk, ChainTrack track)
        => track.Length == 0
            ? new Start(new Vec3d(), 0)
            : Carry(sk, track.Poses[^1], track.Starts[^1]);

    /// <summary>How far a bone was seen to move at the seam between two poses, for showing.</summary>
    private static double Jump(Skeleton sk, BonePose?[] before, Start was, BonePose?[] after,
                               Start now, out int bone)
    {
        var a = PoseEngine.Build(sk, before);
        var b = PoseEngine.Build(sk, after);
        var worst = 0.0;
        bone = -1;
        // Bone 0 is never compared. If nothing moves, bone stays -1 and the jump is 0.
        for (var i = 1; i < sk.Count; i++)
        {
            if (i == 41) continue;   // Set where it stands, deliberately.
            // Each pose is placed in the world by its own start, so a move of the start counts as
            // a jump.
            var moved = Vec3d.Distance(was.ToWorld(a.Point(i)), now.ToWorld(b.Point(i)));
            if (moved > worst) { worst = moved; bone = i; }
        }
        return worst;
    }
}
