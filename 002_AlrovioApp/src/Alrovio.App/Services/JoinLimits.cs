namespace Alrovio.App.Services;

/// <summary>
/// The join limits, in counts, for each kind of move, into it and out of it, with defaults
/// for a kind not listed.
/// </summary>
public static class JoinLimits
{
    /// <summary>The default for any move no reading names.</summary>
    public const double AnyInto = 14.4, AnyOut = 16.8;

    /// <summary>
    /// Kinds match exactly and case-sensitively. An unlisted kind gets 14.4 into it.
    /// </summary>
    public static double Into(string kind) => ByKind.TryGetValue(kind, out var v) ? v.Into : AnyInto;
    /// <summary>
    /// An unlisted kind gets 16.8 out of it, the same as "grapple across the ropes".
    /// </summary>
    public static double Out(string kind) => ByKind.TryGetValue(kind, out var v) ? v.Out : AnyOut;

    /// <summary>The limits per kind.</summary>
    private static readonly Dictionary<string, (double Into, double Out)> ByKind = new()
    {
        ["front grapple"] = new(3.2, 12.6),
        ["back grapple"] = new(3.4, 10.2),
        ["Blazin' from the front"] = new(3.2, 11.4),
        ["Blazin' from behind"] = new(3.1, 10.6),
        ["corner move"] = new(10.9, 10.5),
        ["grapple across the ropes"] = new(5.5, 16.8),
        ["ring-edge grapple"] = new(3.2, 8.0),
        ["ground grapple"] = new(7.8, 11.1),
        ["ground strike"] = new(9.8, 12.5),
        ["hard strike"] = new(12.9, 13.0),
        ["Irish whip catch"] = new(14.4, 12.7),
        ["running catch at an edge"] = new(13.4, 12.2),
        ["rising strike"] = new(9.9, 13.0),
        ["running attack"] = new(12.0, 11.5),
        ["standing strike"] = new(12.8, 13.0),
        ["strike at a runner"] = new(5.7, 6.5),
        ["combo follow-up"] = new(12.8, 13.0),
    };
}
