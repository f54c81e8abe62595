namespace Alrovio.App.Services;

/// <summary>The 12 arenas the game shipped, by venue number.</summary>
public static class GameArenas
{
    /// <summary>
    /// The index is the venue number, which PlaceOrder and game keys rely on, so entries must not
    /// be reordered.
    /// </summary>
    public static readonly string[] Names =
    [
        "THE BOUNTY CLUB", "THE JUNKYARD", "THE WAREHOUSE", "GRIMEYVILLE", "THE DRAGON HOUSE",
        "DA BRIDGE", "CLUB LUDA", "THE FACE CLUB", "AFTER HOURS", "SANCTUARY", "DEF JAM",
        "DEF JAM VENDETTA",
    ];

    /// <summary>The order the menu lists them in, by venue.</summary>
    public static readonly int[] PlaceOrder = [7, 9, 5, 2, 3, 6, 4, 1, 8, 10, 11, 0];

    /// <summary>Venue → arena, in title case.</summary>
    public static string Title(int venue) =>
        System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Name(venue).ToLowerInvariant());

    /// <summary>Venue → arena, in full capitals.</summary>
    public static string Name(int venue) =>
        venue >= 0 && venue < Names.Length ? Names[venue] : "venue " + venue;

    /// <summary>Arena → venue, or -1.</summary>
    public static int Venue(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return -1;
        // A leading "THE " is ignored on both sides, so "junkyard" and "The Junkyard" both give 1.
        static string Plain(string s) => s.Trim().ToUpperInvariant() is var u && u.StartsWith("THE ") ? u[4..] : u;
        var want = Plain(name);
        for (int v = 0; v < Names.Length; v++)
            if (Plain(Names[v]) == want) return v;
        // An extra name for venue 8 that the table itself can't match.
        return want == "FACE CLUB AFTER HOURS" ? 8 : -1;
    }
}
