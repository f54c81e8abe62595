namespace Alrovio.Core.Pose;

using System.Buffers.Binary;
using MoveFormat;

/// <summary>A camera shake event: the timeline frame it falls at and its optional strength.</summary>
public sealed record ShakeCue(double Frame, double? Strength);

/// <summary>
/// The screen shake: each cue restarts a decaying shake whose amplitude grows with its strength.
/// The shake steps towards a bound that flips sign at every bounce, each bounce damping the step,
/// and it stops once the bound falls below <see cref="End"/>.
/// </summary>
public static class ScreenShake
{
    const float Bound = 0.7f, Damping = 0.7f, End = 0.1f, Step = 1f;

    /// <summary>
    /// The camera offset for each picture of a timeline; <paramref name="cue"/> gives the
    /// strength of an event starting at that picture, or null when none does.
    /// </summary>
    public static double[] Offsets(int pictures, Func<int, double?> cue)
    {
        // A negative picture count gives an empty result.
        var roll = new double[Math.Max(0, pictures)];
        float amp = 0, life = 0, vel = 0;
        bool live = false;
        for (int n = 0; n < roll.Length; n++)
        {
            // A new cue restarts the shake even while one is still running.
            if (cue(n) is double strength)
            {
                // Strength 60 gives amp -5, vel 3.5 and life 2.5; strength 0 gives amp -1.
                amp = (float)strength / 60f * -4f + -1f;
                vel = -(amp * Bound);
                life = -(amp * 0.5f);
                live = true;
            }
            if (!live) continue;
            // From amp -5 and life 2.5 the steps are -2.5, 0, 2.5 and 5. At 5 the bound 3.5 is
            // passed, so amp becomes 2.45, life -1.75 and vel -2.45.
            amp += life * Step;
            if (Math.Abs(vel) <= Math.Abs(amp))
            {
                amp = vel * Bound;
                life = -(life * Damping);
                vel = -amp;
            }
            roll[n] = amp;
            // Once the bound falls under End the offset returns to zero until the next cue.
            if (Math.Abs(vel) < End) { live = false; amp = 0; }
        }
        return roll;
    }

    /// <summary>
    /// The cue whose frame falls within the span of the given timeline frame, from it up to but
    /// excluding the next; null when none does or there are no cues.
    /// </summary>
    public static ShakeCue Reached(IReadOnlyList<ShakeCue> cues, double frame)
    {
        if (cues is null) return null;
        foreach (var cue in cues)
            if (frame <= cue.Frame && cue.Frame < frame + 1) return cue;
        return null;
    }
}
