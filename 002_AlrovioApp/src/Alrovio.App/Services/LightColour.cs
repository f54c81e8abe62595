using Avalonia;
using Avalonia.Media;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

// What the app paints for a stored light colour.
//
// A stored colour is not shown as it is. Where its strongest part is at most
// half of 255, every part is doubled; past that, every part is scaled so the
// strongest one lands on 255.
public static class LightColour
{
    /// <summary>
    /// Pure builds colours at this value. Doubling 128 would give 256, so Shown scales instead and
    /// the strongest part lands on 255.
    /// </summary>
    public const double Full = 128;
    public const double Most = 255;

    // What a stored colour shows as.
    public static Color Shown(Vec3 c)
    {
        // Rounds to the nearest whole number and clamps to 0-255 so a scaled part never wraps when
        // cast to byte.
        byte B(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, (int)Most);
        double m = Math.Max(c.X, Math.Max(c.Y, c.Z));
        // Nothing above zero shows as black; otherwise double it, or scale
        // the strongest part to 255 when doubling would pass it.
        double k = m <= 0 ? 0 : 2 * m <= Most ? 2 : Most / m;
        return Color.FromRgb(B(k * c.X), B(k * c.Y), B(k * c.Z));
    }

    // The colour a hue alone gives: 0 red, 1/3 green, 2/3 blue.
    public static Color Pure(double hue, double sat = 1) => Shown(FromHsv(hue, sat, Full));

    // Hue round the colour wheel and saturation, both 0-1, and the strongest
    // part as the value.
    public static (double Hue, double Sat, double Value) ToHsv(Vec3 c)
    {
        double r = c.X, g = c.Y, b = c.Z;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        if (max <= 0) return (0, 0, 0);
        double span = max - min, sat = span / max, hue = 0;
        if (span > 0)
        {
            // Hue is worked in sixths: red is centred on 0, green on 2 and blue on 4. Dividing by
            // 6 and adding 1 to negatives gives 0-1, e.g. (255, 0, 128) gives -0.084, which
            // becomes 0.916.
            hue = max == r ? (g - b) / span : max == g ? 2 + (b - r) / span : 4 + (r - g) / span;
            hue /= 6;
            if (hue < 0) hue++;
        }
        return (hue, sat, max);
    }

    public static Vec3 FromHsv(double hue, double sat, double value)
    {
        // Wraps any hue, negative or past 1, into 0-1 before scaling to 0-6, e.g. -0.25 becomes
        // 0.75 and then 4.5.
        hue = (hue % 1 + 1) % 1 * 6;
        sat = Math.Clamp(sat, 0, 1);
        // value is on the stored scale (0-255) and is clamped to it.
        value = Math.Clamp(value, 0, Most);
        int sector = (int)Math.Floor(hue) % 6;
        double frac = hue - Math.Floor(hue);
        double entry = value * (1 - sat);
        double rising = value * (1 - sat * frac), falling = value * (1 - sat * (1 - frac));
        var (r, g, b) = sector switch
        {
            0 => (value, falling, entry),
            1 => (rising, value, entry),
            2 => (entry, value, falling),
            3 => (entry, rising, value),
            4 => (falling, entry, value),
            _ => (value, entry, rising),
        };
        return new((float)r, (float)g, (float)b);
    }

    // A light's key colours as a horizontal strip. When every key has the same
    // colour the strip is one flat swatch; otherwise up to 16 stops are spread
    // evenly along it.
    public static IBrush Swatch(IReadOnlyList<Vec3> colours)
    {
        // An empty key list paints black.
        if (colours.Count == 0) return Brushes.Black;
        if (colours.All(c => c == colours[0])) return new SolidColorBrush(Shown(colours[0]));
        int n = Math.Min(16, colours.Count);
        var brush = new LinearGradientBrush
        {
            StartPoint = new(0, 0.5, RelativeUnit.Relative),
            EndPoint = new(1, 0.5, RelativeUnit.Relative)
        };
        for (int i = 0; i < n; i++)
        {
            // Example: with 40 keys n is 16 and stop i reads key round(i/15 * 39), so stop 1 takes
            // key 3 and the last stop takes key 39.
            double offset = n == 1 ? 0 : (double)i / (n - 1);
            brush.GradientStops.Add(new(
                Shown(colours[(int)Math.Round(offset * (colours.Count - 1))]), offset));
        }
        return brush;
    }
}
