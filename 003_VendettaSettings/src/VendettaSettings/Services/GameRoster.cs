using System.Globalization;

namespace VendettaSettings.Services;

/// <summary>The game's own wrestlers, which a mod can replace.</summary>
public static class GameRoster
{
    /// <summary>A wrestler: the name shown, the full name (what two replacements clash on), the game's short name, and how many attires.</summary>
    public sealed record Wrestler(string Name, string Full, string Short, int Attires);

    /// <summary>Every wrestler by the game's own name.</summary>
    private static readonly string[] Shorts =
    [
        "ARII", "BRIGGS", "CAPONE", "CARLA", "CHUKKLEZ", "CRUZ", "D-MOB", "DAN G",
        "DEEBO", "DEJA", "DMX", "DRAKE", "FUNKMASTER FLEX", "GHOSTFACE KILLAH", "HEADACHE",
        "HOUSE", "ICEBERG", "JOE BUDDEN", "KEITH MURRAY", "LUDACRIS", "MANNY", "MASA",
        "METHOD MAN", "MOSES", "NORE", "NYNE", "OMAR", "OPAL", "PEEWEE", "PENNY", "POCKETS",
        "PROOF", "RAZOR", "REDMAN", "RUFFNECK", "SCARFACE", "SKETCH", "SNOWMAN", "SPIDER",
        "STEEL", "T'AI MONIQUE", "TANK", "WC", "ZAHEER",
    ];

    /// <summary>The attires counted per wrestler: the three the game's folders hold room for (attires/1-3).</summary>
    private const int AttireRoom = 3;

    public static readonly IReadOnlyList<Wrestler> All =
        [.. Shorts.Select(s => new Wrestler(Shown(s), s, s, AttireRoom))];

    // these names keep their all-caps form; the others go to title case
    private static string Shown(string name) =>
        name is "DMX" or "NORE" or "WC" or "D-MOB" ? name
        : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.ToLowerInvariant());

    /// <summary>The wrestler by name, full name or short name, in any case; null when the game has none of that name.</summary>
    public static Wrestler? Find(string name)
    {
        var want = name.Trim();
        return All.FirstOrDefault(w => w.Name.Equals(want, StringComparison.OrdinalIgnoreCase)
                                       || w.Full.Equals(want, StringComparison.OrdinalIgnoreCase)
                                       || w.Short.Equals(want, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>The 12 arenas the game shipped, by venue number.</summary>
public static class GameArenas
{
    public static readonly string[] Names =
    [
        "THE BOUNTY CLUB", "THE JUNKYARD", "THE WAREHOUSE", "GRIMEYVILLE", "THE DRAGON HOUSE",
        "DA BRIDGE", "CLUB LUDA", "THE FACE CLUB", "AFTER HOURS", "SANCTUARY", "DEF JAM",
        "DEF JAM VENDETTA",
    ];

    /// <summary>Arena → venue, or -1.</summary>
    public static int Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return -1;
        static string Plain(string s) => s.Trim().ToUpperInvariant() is var u && u.StartsWith("THE ") ? u[4..] : u;
        var want = Plain(name);
        for (int v = 0; v < Names.Length; v++)
            if (Plain(Names[v]) == want) return v;
        return want == "FACE CLUB AFTER HOURS" ? 8 : -1;
    }
}
