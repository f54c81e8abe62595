/*
 * Records holding contextual animation choices, with defaults for each, and a plan built from
 * named tracks, a move start, a kind and notes.
 */
using Alrovio.Core.Pose;

namespace Alrovio.App.Services;

public sealed record ContextChoices(
    int LockUp = 20, int HealthPercent = 100, int Momentum = 0, bool Mashing = false,
    string Reaction = "big stagger", int Loops = 3, string StageEnding = "released",
    bool IntoStage = true, string Aerial = "hit", int? Slot = null);

public sealed record ContextTrack(string Name, int Role, List<Segment> Segments, Start First, string After);

/// A movement's tracks, where the move starts, its kind and notes about it.
public sealed class ContextPlan
{
    public required List<ContextTrack> Tracks { get; init; }
    public required int MoveStart { get; init; }
    public required string Kind { get; init; }
    /// <summary>
    /// Unlike the required members, Notes starts empty and is filled after construction.
    /// </summary>
    public List<string> Notes { get; } = [];
}
