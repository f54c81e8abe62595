namespace Alrovio.Core.Pose;

/// <summary>Pushes bodies out of the ropes and off the apron edge.</summary>
public static class RingPush
{
    /// <summary>Clamp for hips inside the ring.</summary>
    public const double Inside = 31;

    /// <summary>Clamp for hips near a corner, up to the rope line.</summary>
    public const double RopeLine = 35;

    /// <summary>The line outside the ring that feet on the floor are moved to.</summary>
    public const double RingSide = 41;

    /// <summary>The outer limit of the floor.</summary>
    public const double Wall = 77;

    /// <summary>How far the hips must move, given where they are and where the anchor stands.</summary>
    public static Vec3d Need(Vec3d hips, Vec3d anchor)
    {
        // An anchor at height 5 or more counts as on the mat. Below that, the body is on the floor
        // outside the ring.
        if (anchor.Y >= 5)
        {
            // A raised anchor beyond 35.5 on either axis gets no push at all.
            if (System.Math.Abs(anchor.X) > 35.5 || System.Math.Abs(anchor.Z) > 35.5) return default;
            // Hips beyond 29 on both axes are in a corner, where they may reach the rope line
            // instead of the inner clamp.
            double pull = System.Math.Abs(hips.X) > 29 && System.Math.Abs(hips.Z) > 29 ? RopeLine : Inside;
            return new(System.Math.Clamp(hips.X, -pull, pull) - hips.X, 0,
                System.Math.Clamp(hips.Z, -pull, pull) - hips.Z);
        }

        double x = System.Math.Clamp(hips.X, -Wall, Wall);
        double z = System.Math.Clamp(hips.Z, -Wall, Wall);
        // On the floor, hips inside the 41 square move out along their larger axis. Ties go to X,
        // and 0 counts as positive. Example: hips (10, 0, -20) become (10, 0, -41), a need of (0,
        // 0, -21).
        if (System.Math.Abs(x) < RingSide && System.Math.Abs(z) < RingSide)
        {
            if (System.Math.Abs(x) >= System.Math.Abs(z)) x = (x < 0 ? -1 : 1) * RingSide;
            else z = (z < 0 ? -1 : 1) * RingSide;
        }
        return new(x - hips.X, 0, z - hips.Z);
    }

    /// <summary>Clips played on the turnbuckle.</summary>
    public static bool OnTheTurnbuckle(string clip) => clip is "H101" or "H201" or "H301"
        or "H401" or "H102" or "H202" or "H302" or "H402" or "H106" or "H107"
        or "H303" or "H304";

    /// <summary>Whether pushing applies to a move of this type and kind.</summary>
    public static bool Applies(string type, string kind)
        => type is not ("aerial" or "intro" or "victory")
            && !(type == "taunt" && kind is "turnbuckle" or "apron");

    /// <summary>Who owes room for the segment.</summary>
    public static Mode ModeOf(Segment seg, double frame, bool pair, double pushedUntil)
        => !seg.IsMove && OnTheTurnbuckle(seg.Label) ? Mode.Free
            : !(seg.IsMove && pair) || !(frame <= pushedUntil) ? Mode.Alone
            : Mode.Pair;

    /// <summary>
    /// Runs the pushes over all pictures and returns the accumulated offsets per wrestler,
    /// the first picture that was pushed and the first picture where a free body needed room.
    /// </summary>
    public static (Vec3d[][] Adjusted, int FirstHeld, int FirstPhysical) Run(int wrestlers,
        int pictures, System.Func<int, int, (Vec3d Hips, Vec3d Anchor, Mode Mode)> at,
        System.Collections.Generic.ICollection<int>? resets = null)
    {
        var adjusted = new Vec3d[wrestlers][];
        for (int w = 0; w < wrestlers; ++w) adjusted[w] = new Vec3d[pictures];
        var offset = new Vec3d[wrestlers];
        var need = new Vec3d[wrestlers];
        var mode = new Mode[wrestlers];
        int firstHeld = -1, firstPhysical = -1;
        for (int f = 0; f < pictures; ++f)
        {
            // Offsets are cleared before this picture's need is measured, so a reset picture
            // starts from the raw pose.
            if (resets?.Contains(f) ?? false) System.Array.Clear(offset);
            Vec3d pair = default;
            for (int w = 0; w < wrestlers; ++w)
            {
                var (hips, anchor, type) = at(w, f);
                mode[w] = type;
                // Need is measured with the accumulated offset applied, so a body already held out
                // is not pushed again.
                need[w] = Need(hips + offset[w], anchor + offset[w]);
                // Pair bodies share one push: per axis, the largest-magnitude need among them, so
                // they move together.
                if (type == Mode.Pair) pair = new(
                    System.Math.Abs(need[w].X) > System.Math.Abs(pair.X) ? need[w].X : pair.X, 0,
                    System.Math.Abs(need[w].Z) > System.Math.Abs(pair.Z) ? need[w].Z : pair.Z);
            }
            for (int w = 0; w < wrestlers; ++w)
            {
                var push = mode[w] switch
                {
                    Mode.Alone => need[w],
                    Mode.Pair => pair,
                    _ => default(Vec3d),
                };
                if (push.Length > 0.01 && firstHeld < 0) firstHeld = f;
                // Free bodies are never moved. This only records the first picture where one
                // needed more than 0.5.
                if (mode[w] == Mode.Free && need[w].Length > 0.5 && firstPhysical < 0) firstPhysical = f;
                offset[w] += push;
                // adjusted holds the running total, not this picture's push.
                adjusted[w][f] = offset[w];
            }
        }
        return (adjusted, firstHeld, firstPhysical);
    }

    public enum Mode
    {
        Free = 0,
        Alone = 1,
        Pair = 2,
    }
}
