using System.Globalization;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.App.Services;

// How strong a light is at a place, and how to say what a light does.
//
// A light is full strength within Zero... up to Full, gone past Zero, and
// fades in a straight line between. The ring is 80 wide and its floor is at
// 10.5.
public static class LightWords
{
    // Half the ring's width and depth.
    public const double Ring = 80.0 / 2;
    // The height of the ring's floor; a point light's height is measured from it.
    public const double RingFloor = 10.5;

    // Game counts to seconds: the clock ticks 120 times a second.
    public static string Seconds(double counts) =>
        (counts / 120).ToString("0.00", CultureInfo.InvariantCulture) + " s";

    // A vector pointing at a light from where it stands, as (up, compass)
    // degrees, 0 to the front and +X to the right. A zero vector counts as
    // straight above.
    public static (double Up, double Around) Sky(Vec3 d)
    {
        double len = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        if (len < 1e-9) return (90, 0);
        // The clamp keeps Asin in range when rounding puts Y/len just past ±1. Up runs from -90 to
        // 90.
        double up = Math.Asin(Math.Clamp(d.Y / len, -1, 1)) * 180 / Math.PI;
        // Atan2(X, Z) measures from +Z, so +Z is 0 (the front) and +X is 90. Negative angles are
        // moved into 0-360.
        double around = Math.Atan2(d.X / len, d.Z / len) * 180 / Math.PI;
        return (up, around < 0 ? around + 360 : around);
    }

    // The other way round from Sky: up and around in degrees, 0 to the front,
    // +X to the right.
    public static Vec3 FromSky(double up, double around, double length = 1.0)
    {
        double u = up * Math.PI / 180, a = around * Math.PI / 180;
        return new((float)(length * Math.Cos(u) * Math.Sin(a)),
                   (float)(length * Math.Sin(u)),
                   (float)(length * Math.Cos(u) * Math.Cos(a)));
    }

    private static readonly string[] Sides =
        ["the front", "the front right", "the right", "the back right", "the back", "the back left", "the left", "the front left"];

    /// <summary>
    /// Each side covers 45 degrees centred on a multiple of 45. The 22.5 shift and % 8 put 350 back
    /// on the front: floor(372.5/45) is 8, which becomes 0.
    /// </summary>
    private static string Side(double around) => Sides[(int)Math.Floor((around + 22.5) / 45) % 8];

    // Which way a light comes from, for the row.
    public static string From(Vec3 d)
    {
        var (up, around) = Sky(d);
        // Bands: above 75 is straight above, 45-75 high, 15-45 low, -15 to 15 level, and -15 or
        // lower is below.
        if (up > 75) return "Straight above";
        if (up <= -15) return "From below, " + Side(around);
        return (up > 45 ? "High" : up > 15 ? "Low" : "Level") + ", from " + Side(around);
    }

    // Where a point light stands, for the row: over the ring or not, which
    // way from its middle, and how high above the ring's floor.
    public static string Place(Vec3 at)
    {
        string across;
        // Within 8 of the middle on both axes.
        if (Math.Abs(at.X) < 8 && Math.Abs(at.Z) < 8)
            across = "Over the middle";
        else if (Math.Max(Math.Abs(at.X), Math.Abs(at.Z)) < Ring)
            across = "Over the ring, " + (Math.Abs(at.Z) >= Math.Abs(at.X)
                ? (at.Z > 0 ? "to the front" : "to the back") : (at.X > 0 ? "to the right" : "to the left"));
        else across = "Outside the ring";
        double up = at.Y - RingFloor;
        // Heights from 15 to 35 above the floor add no word.
        string height = up > 35 ? ", high up" : up < 15 ? ", low" : "";
        return across + height;
    }

    public static string Height(Vec3 at) => ((at.Y - RingFloor).ToString("0", CultureInfo.InvariantCulture)) + " above the ring";

    // 1 up to Full, 0 from Zero out, a straight-line run down between. When
    // Zero is not past Full it is a step at Zero instead.
    public static double Strength(LightKey k, Vec3d p)
    {
        double x = k.At.X - p.X, y = k.At.Y - p.Y, z = k.At.Z - p.Z;
        double d = Math.Sqrt(x * x + y * y + z * z);
        // This step case also keeps the line below from dividing by zero or a negative width.
        if (k.Zero <= k.Full) return d <= k.Zero ? 1 : 0;
        // Example: Full 20, Zero 60 and distance 50 give 1 - 30/40 = 0.25.
        return Math.Clamp(1 - (d - k.Full) / (k.Zero - k.Full), 0, 1);
    }

    // How far a light reaches over the ring: its strength at the middle of the
    // floor, and the weakest and strongest of the four corners.
    public static (double Middle, double Nearest, double Farthest) Reach(LightKey k)
    {
        var over = new[] { -1, 1 }.SelectMany(x => new[] { -1, 1 }.Select(z =>
            Strength(k, new(x * Ring, RingFloor, z * Ring))));
        return (Strength(k, new(0, RingFloor, 0)), over.Min(), over.Max());
    }

    // How far a place is from the middle of the ring's floor, and from the
    // farthest of its four corners.
    public static ( double In, double Out) RingDistances(Vec3 at)
    {
        var places = new[] { -1, 1 }.SelectMany(x => new[] { -1, 1 }.Select(z => DistanceTo(at, x * Ring, RingFloor, z * Ring)));
        return (DistanceTo(at, 0, RingFloor, 0), places.Max());
    }

    private static string ReachWord(LightKey k)
    {
        double nearest = Reach(k).Nearest;
        // Judged by the weakest corner, so "fills the ring" means every corner gets more than 0.8.
        return nearest > 0.8 ? "fills the ring" : nearest > 0.3 ? "fades across the ring" : "a pool of light";
    }

    // A light changes when it has at least three keys and a loop.
    public static bool Changes(ArenaLight light) => light.Keys.Count >= 3 && light.Loop > 0;

    // What a light does over its loop.
    public static string Over(ArenaLight light)
    {
        if (!Changes(light)) return "steady";
        bool colour = light.Keys.Select(k => k.Colour).Distinct().Count() > 1;
        // Only point and directional keys have a position or direction that counts as movement.
        bool move = light.Kind is LightKind.Point or LightKind.Directional
            && light.Keys.Select(k => k.At).Distinct().Count() > 1;
        return (move && colour ? "moves and changes colour" : move ? "moves" : colour ? "changes colour" : "the same at every moment")
            + ", every " + Seconds(light.Loop);
    }

    public static string Line(ArenaLight light)
    {
        if (light.Keys.Count == 0) return "no keys";
        var first = light.Keys[0];
        return light.Kind switch
        {
            LightKind.Point => $"{Place(first.At)} · {ReachWord(first)} · {Over(light)}",
            LightKind.Directional => (Sweep(light) ?? From(first.At)) + " · " + Over(light),
            LightKind.Camera => "From where you look · " + Over(light),
            _ => "On everything · " + Over(light),
        };
    }

    // For a changing directional light whose compass direction swings more
    // than 45 degrees over its keys: the two sides it swings between.
    private static string Sweep(ArenaLight light)
    {
        if (!Changes(light)) return null;
        double first = Sky(light.Keys[0].At).Around;
        // Each compass reading becomes a signed turn from the first key, from -180 to 180, so a
        // swing across 0/360 is not read as a near-full turn. For example, a first key at 350 and
        // a key at 10 give 20.
        var turn = light.Keys.Select(k => (Sky(k.At).Around - first + 540) % 360 - 180).ToList();
        if (turn.Max() - turn.Min() <= 45) return null;
        // Adding the first heading back turns the widest turns either way into compass sides.
        return "Sweeps between " + Side((turn.Max() + first + 360) % 360) + " and " + Side((turn.Min() + first + 360) % 360);
    }
    internal static double DistanceTo(Vec3 a, double x, double y, double z) =>
        Math.Sqrt((a.X - x) * (a.X - x) + (a.Y - y) * (a.Y - y) + (a.Z - z) * (a.Z - z));
}
