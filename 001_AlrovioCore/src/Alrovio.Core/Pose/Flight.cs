namespace Alrovio.Core.Pose;

/// <summary>A flight through the air: from <paramref name="Takeoff"/> to <paramref name="Landing"/>
/// (clip frames) the body is carried over the ground so its <paramref name="Contact"/> point
/// (an index of <see cref="MoveFormat.Spec.BodyPoints"/>, -1 for the hips) comes down on
/// <paramref name="Spot"/>; from <paramref name="TurnFrom"/> it turns to <paramref name="Facing"/>
/// (degrees) over <paramref name="TurnFrames"/> frames.</summary>
public sealed record Flight(double Takeoff, double Landing, int Contact, Vec3d? Spot, double Facing,
    double TurnFrom, double TurnFrames);

/// <summary>One segment's flight as it is played, picture by picture.</summary>
public sealed class FlightState(Flight flight, int speed)
{
    // Where the turn starts from, where the body stood as it took off, and whether it has landed.
    double? _turnedFrom;
    Vec3d? _tookOff;
    bool _landed;

    /// <summary>Where the body stands for this picture, from where it stood for the last one.</summary>
    public Start Step(Posed posed, double frame, Start where)
    {
        if (frame >= flight.TurnFrom)
        {
            _turnedFrom ??= where.Facing;
            var u = flight.TurnFrames <= 0 ? 1 : Math.Min(1, (frame - flight.TurnFrom) / flight.TurnFrames);
            var by = ((flight.Facing - _turnedFrom.Value) % 360 + 540) % 360 - 180;
            where = where with { Facing = _turnedFrom.Value + by * u };
        }
        if (flight.Spot is not { } spot || frame < flight.Takeoff || _landed)
            return where;
        var from = _tookOff ??= where.Anchor;
        // The last picture before the landing (the next one steps past it) puts the point down.
        var span = flight.Landing - flight.Takeoff;
        _landed = span <= 0 || frame + speed / 100.0 > flight.Landing;
        var t = _landed ? 1 : (frame - flight.Takeoff) / span;
        var point = where.ToWorld(BodyPoints.Of(posed, flight.Contact < 0 ? 1 : flight.Contact)) - where.Anchor;
        return where with { Anchor = new Vec3d(from.X + (spot.X - point.X - from.X) * t, where.Anchor.Y,
                                               from.Z + (spot.Z - point.Z - from.Z) * t) };
    }
}
