namespace Alrovio.Core.Pose;

/// <summary>
/// One rope's bend: where along the rope it is pushed, how wide the pushed stretch is,
/// and how far it moves up and outward.
/// </summary>
public readonly record struct RopeShape(double Along, double Width, double Up, double Out)
{
    /// <summary>
    /// 70 / 12: the rope from -35 to 35 is split into twelve segments.
    /// </summary>
    private const double Step = 5.833333333333333;

    /// <summary>The rope's displacement at a point along it.</summary>
    public (double Up, double Out) At(double x)
    {
        // At or beyond ±35 the rope is at the posts and never moves.
        if (Up == 0 && Out == 0 || System.Math.Abs(x) >= 35) return (0, 0);
        int point = System.Math.Clamp((int)System.Math.Floor((x + 35) / Step), 0, 11);
        double left = -35 + Step * point;
        double right = left + Step;
        double t = (x - left) / Step;
        double factor = Factor(left, point) * (1 - t) + Factor(right, point + 1) * t;
        return (Up * factor, Out * factor);
    }

    /// <summary>
    /// Full bend within Along ± Width, falling linearly to 0 at the posts. Points 0 and 12 are the
    /// posts. Example: Along 0, Width 0, x -17.5 gives 0.5.
    /// </summary>
    private double Factor(double x, int point)
    {
        if (point is 0 or 12) return 0;
        double low = Along - Width;
        double high = Along + Width;
        if (x < low)
            return System.Math.Abs(low + 35) < 1e-06 ? 0 : System.Math.Abs(x + 35) / System.Math.Abs(low + 35);
        if (x > high)
            return System.Math.Abs(high - 35) < 1e-06 ? 0 : System.Math.Abs(x - 35) / System.Math.Abs(high - 35);
        return 1;
    }
}
