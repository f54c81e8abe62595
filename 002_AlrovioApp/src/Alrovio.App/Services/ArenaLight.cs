using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>
/// One key of a light track: time, position or direction, colour, and the two falloff values.
/// </summary>
public readonly record struct LightKey(float T, Vec3 At, Vec3 Colour, float Full, float Zero);

/// <summary>
/// One moving light: the kind, the playback timing, and the keys. Record equality compares the
/// key list by reference, so <see cref="Same"/> compares the keys one by one. Every kind keeps
/// all the fields, and <see cref="As"/> resets them for another kind.
/// </summary>
public sealed record ArenaLight(LightKind Kind, float Time, float Loop, float Start,
    IReadOnlyList<LightKey> Keys)
{
    /// <summary>Equality that compares the keys one by one.</summary>
    public bool Same(ArenaLight? other) => other is not null && Kind == other.Kind
        && Time == other.Time && Loop == other.Loop && Start == other.Start
        && Keys.SequenceEqual(other.Keys);

    /// <summary>
    /// This light under another kind: At, Full and Zero on every key get the new kind's
    /// defaults; the colour and time of each key stay.
    /// </summary>
    public ArenaLight As(LightKind kind) => kind == Kind ? this : this with
    {
        Kind = kind,
        Keys = Keys.Select(k => kind switch
        {
            LightKind.Directional => k with
            {
                At = Kind == LightKind.Directional ? k.At : new Vec3(0, 0.8f, 0.6f),
                Full = 0,
                Zero = 0,
            },
            LightKind.Point => k with
            {
                At = Kind == LightKind.Point ? k.At : new Vec3(0, 55.9f, 0),
                Full = Kind == LightKind.Point ? k.Full : 0,
                Zero = Kind == LightKind.Point ? k.Zero : 1000,
            },
            _ => k with { At = default, Full = 0, Zero = 0 },
        }).ToList(),
    };

    /// <summary>
    /// Starts as Ambient so that As applies every default of the target kind. A Point light gets At
    /// (0, 55.9, 0), Full 0 and Zero 1000, and all kinds keep the grey key at time 0.
    /// </summary>
    public static ArenaLight New(LightKind kind) => new ArenaLight(LightKind.Ambient, 0, 0, 0,
        [new LightKey(0, default, new Vec3(64, 64, 64), 0, 0)])
        .As(kind);
}

/// <summary>
/// The four light slots of one stage; an empty slot is null.
/// </summary>
public sealed record ArenaLightSet(IReadOnlyList<ArenaLight?> Slots)
{
    /// <summary>
    /// Each read builds a new four-slot list.
    /// </summary>
    public static ArenaLightSet Empty => new([null, null, null, null]);

    /// <summary>
    /// The count check comes first because Zip stops at the shorter list. Two null slots count as
    /// equal.
    /// </summary>
    public bool Same(ArenaLightSet other) => Slots.Count == other.Slots.Count
        && Slots.Zip(other.Slots).All(p => p.First is null ? p.Second is null : p.First.Same(p.Second));

    /// <summary>
    /// Builds a new set and leaves this one unchanged. A slot outside the range changes nothing.
    /// </summary>
    public ArenaLightSet With(int slot, ArenaLight light)
        => new(Slots.Select((s, i) => i == slot ? light : s).ToList());
}
