using Alrovio.Core.Pose;

namespace Alrovio.App.Services;

// The rules the animation editor plays and checks by: which kind a timeline mark is, where the
// game puts the wrestlers, which frame plays at a picture, and the first- and last-frame rules.

/// <summary>What a timeline mark stands for in the move file.</summary>
public enum MomentKind { Point, Span, Window, Sound }

/// <summary>Where the wrestlers stand when a move of a type starts, as the preview lays them.</summary>
public static class Placement
{
    /// <summary>One start per wrestler and a note on it (null when the clips place them themselves:
    /// every clip of a move is authored about the same spot).</summary>
    public static (Start[] Starts, string? Note) For(string moveType, int wrestlers)
    {
        var starts = new Start[Math.Max(1, wrestlers)];
        var strike = moveType is "hard strike" or "standing strike" or "ground strike" or "rising strike"
            or "strike at a runner" or "running attack";
        for (int i = 0; i < starts.Length; i++)
            starts[i] = strike && i % 2 == 1
                ? new Start(new Vec3d(0, 10.5, 8.5), 180)
                : new Start(new Vec3d(0, 10.5, 0), 0);
        return (starts, strike && wrestlers > 1
            ? "The game doesn't place the opponent of a strike: shown in front, facing the wrestler."
            : null);
    }
}

/// <summary>The clip frame shown at a picture (a 60th of a second).</summary>
public static class Timing
{
    /// <summary>A role of <paramref name="speed"/> (hundredths of a frame a picture) at
    /// <paramref name="picture"/>: as the game plays it, a picture ahead (the first one is the bar
    /// held still); looping round the clip, or held on its last frame.</summary>
    public static double FrameAt(double picture, int speed, bool loop, int lastFrame, bool asInGame)
    {
        double frame = Math.Max(0, picture + (asInGame ? 1 : 0)) * speed / 100.0;
        if (lastFrame <= 0) return 0;
        if (frame <= lastFrame) return frame;
        return loop ? frame % lastFrame : lastFrame;
    }
}

/// <summary>The first- and last-frame rules: how near two poses are, the pose a clip hands on,
/// the ending's pose, and clips with a frame put in a pose.</summary>
public static class FrameRules
{
    /// <summary>How far apart two poses are: the farthest any bone is from its place in the other
    /// (the facing bone, set where it stands, left out).</summary>
    public static double Apart(Posed a, Posed b)
    {
        double worst = 0;
        for (int i = 1; i < Math.Min(a.World.Length, b.World.Length); i++)
            if (i != 41) worst = Math.Max(worst, Vec3d.Distance(a.Point(i), b.Point(i)));
        return worst;
    }

    /// <summary>The pose a clip leaves at a frame as the next clip picks it up: its hips set over
    /// the spot it then stands on; with how far the body has turned there.</summary>
    public static (PoseCopy Pose, double Turn) Carried(Clip clip, Skeleton sk, int frame)
    {
        var sample = PoseEngine.Sample(sk, clip, frame);
        double turn = ChainPlayer.TurnOf(sk, PoseEngine.Build(sk, sample));
        var pose = PoseKeys.Take(clip, sk, frame);
        if (pose.Positions.Length > 1 && pose.Positions[1] is { } hip)
        {
            var p = (Key?[])pose.Positions.Clone();
            p[1] = hip with { X = 0, Z = 0 };
            pose = pose with { Positions = p };
        }
        return (pose, turn);
    }

    /// <summary>The clip whose first frame an ending code leaves the wrestler in (the stance for
    /// standing); null when the ending has no pose of its own.</summary>
    public static string? EndingClip(int n, string? word) => n switch
    {
        0 or 1 => "A101",
        3 => "Q601",
        4 => "Q501",
        21 or 22 => "G104",
        >= 51 and <= 78 when word is not null && word.LastIndexOf('(') is var open and >= 0 && word.EndsWith(')')
            => word[(open + 1)..^1],
        _ => null,
    };

    /// <summary>The clip with its last frame put in the ending's pose, where the clip's own last
    /// frame stands and the way it faces; outside on the floor it keeps its own height too.</summary>
    public static Clip SnapLast(Clip clip, Skeleton sk, PoseCopy pose, bool outside)
    {
        int last = clip.LastFrame;
        var own = PoseKeys.Take(clip, sk, last);
        var at = PoseKeys.WithHipsAt(pose, own);
        if (outside && at.Positions.Length > 1 && at.Positions[1] is { } hip && own.Positions[1] is { } ownHip)
        {
            var p = (Key?[])at.Positions.Clone();
            p[1] = hip with { Y = ownHip.Y };
            at = at with { Positions = p };
        }
        double turn = ChainPlayer.TurnOf(sk, PoseEngine.Pose(sk, clip, last));
        return PutTurned(clip, sk, last, at, -turn);
    }

    /// <summary>The clip with the pose put at a frame, turned back by <paramref name="turn"/>
    /// degrees about the upright (the turn the clip before it had made).</summary>
    public static Clip PutTurned(Clip clip, Skeleton sk, int frame, PoseCopy pose, double turn)
    {
        var put = PoseKeys.Put(clip, sk, frame, pose);
        if (Math.Abs(turn % 360) < 1e-9) return put;
        var root = PoseEngine.Sample(sk, put, frame) is { Length: > 1 } s && s[1] is { } r ? r : (BonePose?)null;
        if (root is not { Rotation: { } q } bone) return put;
        var rad = -turn * Math.PI / 180;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        var about = new Mat4([cos, 0, -sin, 0, 0, 1, 0, 0, sin, 0, cos, 0, 0, 0, 0, 1]);
        var turned = new BonePose(Mat4.ToQuat(Mat4.FromQuat(q, new Vec3d()) * about),
            new Vec3d(bone.Position.X * cos + bone.Position.Z * sin, bone.Position.Y,
                bone.Position.Z * cos - bone.Position.X * sin));
        return ClipWriter.SetPose(put, sk, frame, new Dictionary<int, BonePose> { [1] = turned });
    }
}
