namespace Alrovio.Core.Pose;

/// <summary>Rules for the frames no video covers.</summary>
public sealed record GapRule(Movement? Movement);

/// <summary>
/// What to do about bones a clip leaves out: feet, hands and the mat are
/// handled by default.
/// </summary>
public sealed record FillSettings
{
    /// <summary>
    /// All three default to true, so new FillSettings() fills feet, hands and the mat; a with-copy
    /// keeps the source's values unless they are set.
    /// </summary>
    public bool Feet { get; init; } = true;
    public bool Hands { get; init; } = true;
    public bool Mat { get; init; } = true;

    /// <summary>The movement feet cover between gaps.</summary>
    public Movement Movement { get; init; }

    /// <summary>Per-gap rules by gap index.</summary>
    public IReadOnlyDictionary<int, GapRule> Gaps { get; init; } =
        new Dictionary<int, GapRule>();

    /// <summary>Frame ranges through which a filled foot slides rather than
    /// starting a new plant.</summary>
    public IReadOnlySet<(int Start, int End)> Slides { get; init; } =
        new HashSet<(int, int)>();
}

/// <summary>
/// A gap filled with another movement's clip: the partner's speed, this
/// move's own speed, and where each clip starts.
/// </summary>
public sealed record FillPartner(
    Clip Clip,
    int Speed,
    int OwnSpeed,
    Start Own,
    Start Theirs);

/// <summary>A foot held on the ground from one frame to another, or
/// sliding along it.</summary>
public sealed record Plant(int From, int To, int Foot, bool Sliding);

/// <summary>A hand held on a partner's bone from one frame to another.</summary>
public sealed record Hold(int From, int To, int Hand, int PartnerBone);

/// <summary>The fill's result: the filled clip, which frames were filled,
/// the plants and holds used, and a note.</summary>
/// <param name="Plants">The feet the fill treated as planted.</param>
/// <param name="Holds">The hands the fill held on a partner's bone.</param>
public sealed record FillResult(
    Clip Clip,
    IReadOnlyList<int> Filled,
    IReadOnlyList<Plant> Plants,
    IReadOnlyList<Hold> Holds,
    string Note);
