namespace VendettaSettings.Services;

/// <summary>
/// Members take implicit values from zero in order, so reordering renumbers them.
/// </summary>
public enum ProblemKind
{
    NotInstalled,
    Unreadable,
    NeedMissing,
    Clash,
    NoSuchWrestler,
    NoSuchArena,
    MoveMissing,
    AnimationMissing
}
