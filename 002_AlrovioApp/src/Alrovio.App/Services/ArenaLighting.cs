using Alrovio.Core.MoveFormat;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;

namespace Alrovio.App.Services;

/// The light an arena's colour sets put on the scene, per vertex, and the
/// clock that moves those colours along.
public static class ArenaLighting
{
    /// The frame rate the clock runs by.
    public const double PerSecond = 120;

    /// Where in a light's colours it stands after this many seconds of
    /// playback: the head of its range while it's still, and otherwise moved
    /// on from there, wrapping back once past the loop's length. A light with
    /// fewer than three keys stays at its head.
    public static double Clock(ArenaLight light, double elapsed)
    {
        var head = light.Start;
        var loop = light.Loop;
        if (light.Keys.Count < 3 || loop <= 0 || elapsed <= 0) return head;
        var at = head + elapsed;
        // Past the loop it steps back by whole loops. With start 10 and loop 100, 150 s gives 160,
        // less 100, so 60; 250 s gives 260, less 200, also 60. The result lands above 0 and at
        // most the loop.
        if (at > loop) at -= Math.Ceiling((at - loop) / loop) * loop;
        return at;
    }

    /// What a light reads as at that moment of its colours.
    public static LightKey At(ArenaLight light, double elapsed) => Sample(light, Clock(light, elapsed));

    /// The scene lit by a colour set. `set` is the number of the set in
    /// ArenaLights.Sets; a number outside them lights by the default axes.
    public static IReadOnlyList<PosedModel> Lit(IReadOnlyList<PosedModel> models,
                                                ArenaLights lights, int set, Vec3d forward,
                                                double elapsed = 0)
        => models.Select(m => m.WithLight(Light(m, Set(lights, set), Middle(m), forward, elapsed))).ToList();

    /// The stands the same way: each piece lit at its place, under the set it
    /// was slotted under.
    public static ArenaRing LitCrowd(ArenaRing arena, ArenaLights lights, Vec3d forward, double elapsed = 0)
    {
        if (arena.Crowd.Count == 0) return arena;
        var lit = new List<PosedModel>(arena.Crowd.Count);
        for (var i = 0; i < arena.Crowd.Count; i++)
        {
            // A piece past the slotted sets takes set 0; a piece past the places is lit from its
            // own middle.
            var set    = i < arena.CrowdLightSets.Count ? arena.CrowdLightSets[i] : 0;
            var middle = i < arena.CrowdPlaces.Count ? arena.CrowdPlaces[i] : Middle(arena.Crowd[i]);
            lit.Add(arena.Crowd[i].WithLight(Light(arena.Crowd[i], Set(lights, set), middle, forward, elapsed)));
        }
        return arena.WithCrowd(lit);
    }

    private static ArenaLightSet? Set(ArenaLights lights, int set)
        => set >= 0 && set < lights.Sets.Count ? lights.Sets[set] : null;

    /// The middle of a mesh, by the mean of its vertices: where what it's lit
    /// by is written from, and where a point light's distance is taken to.
    private static Vec3d Middle(PosedModel m)
    {
        double x = 0, y = 0, z = 0;
        // At least one, so an empty mesh gives the origin instead of dividing by zero. A trailing
        // partial triple is skipped.
        var n = Math.Max(1, m.Positions.Length / 3);
        for (var i = 0; i + 2 < m.Positions.Length; i += 3)
        {
            x += m.Positions[i];
            y += m.Positions[i + 1];
            z += m.Positions[i + 2];
        }
        return new Vec3d(x / n, y / n, z / n);
    }

    /// No colour set lights by a colour per axis at full strength and no
    /// ambient term.
    private static ((Vec3d Direction, Vec3d Colour)[] Vectors, Vec3d Ambient) Build(ArenaLightSet? set,
                                                                                    Vec3d at, Vec3d forward, double elapsed)
    {
        if (set is null)
            return ([(new(1, 0, 0), new(1, 0, 0)), (new(0, 1, 0), new(0, 1, 0)), (new(0, 0, 1), new(0, 0, 1))], default);

        var vector = new List<(Vec3d, Vec3d)>();
        Vec3d ambient = default;
        // At most three vectors are carried; any past the third are left out.
        foreach (var slot in set.Slots)
        {
            // A missing slot or one with no keys lights nothing.
            if (slot is null || slot.Keys.Count == 0) continue;
            var k = At(slot, elapsed);
            var c = new Vec3d(k.Colour.X, k.Colour.Y, k.Colour.Z);
            switch (slot.Kind)
            {
                case LightKind.Directional:
                    vector.Add((new(k.At.X, k.At.Y, k.At.Z), c));
                    break;
                case LightKind.Point:
                {
                    // Toward the light from the thing it lights, at full
                    // strength within `Full` of it and fading to nothing at `Zero`.
                    var from  = new Vec3d(k.At.X, k.At.Y, k.At.Z) - at;
                    // Floored so that a light sitting on the middle doesn't divide by zero.
                    var range = Math.Max(1e-6, from.Length);
                    var span  = k.Zero - k.Full;   // full reads closer than zero
                    // With Full 100 and Zero 300, a light 200 away gives 1 - 100/200 = 0.5. When
                    // Full equals Zero it is a step: full strength within Full, none past it.
                    var fade  = Math.Clamp(span == 0 ? range <= k.Full ? 1.0 : 0.0
                                                     : 1 - (range - k.Full) / span, 0, 1);
                    vector.Add((from * (1 / range), c * fade));
                    break;
                }
                case LightKind.Camera:
                    // The view direction turned 20 degrees about x.
                    var view = forward * -1;
                    const double angle = 20 * Math.PI / 180;
                    var (cos, sin) = (Math.Cos(angle), Math.Sin(angle));
                    vector.Add((new(view.X, view.Y * cos - view.Z * sin, view.Y * sin + view.Z * cos), c));
                    break;
                case LightKind.Ambient:
                    // A later ambient slot replaces an earlier one.
                    ambient = c;
                    break;
            }
        }

        return ([.. vector.Take(3)], ambient);
    }

    /// A light's key at a time along its own keys: blended between the two
    /// it stands between, the last one after the end and the first before
    /// the start.
    private static LightKey Sample(ArenaLight light, double time)
    {
        float lerp(float a, float b, float w) => a * w + b * (1 - w);
        var keys = light.Keys;
        if (keys.Count == 1) return keys[0];
        var from = (float)time;
        LightKey? previous = null, next = null;
        // With keys in time order, previous is the last key at or before the time and next the
        // first at or after it.
        foreach (var k in keys) if (k.T <= from) previous = k;
        for (var i = keys.Count - 1; i >= 0; i--) if (from <= keys[i].T) next = keys[i];
        if (previous is not { } a) return next ?? keys[0];
        // Also hit when the time lands exactly on a key, which keeps the divisor below off zero.
        if (next is not { } b || b.T == a.T) return a;
        // With keys at 0 and 10 and time 2.5, w = 0.75, so the result is three parts the earlier
        // key.
        var w = 1 - (from - a.T) / (b.T - a.T);
        return new((float)time,
                   new(lerp(a.At.X, b.At.X, w), lerp(a.At.Y, b.At.Y, w), lerp(a.At.Z, b.At.Z, w)),
                   new(lerp(a.Colour.X, b.Colour.X, w), lerp(a.Colour.Y, b.Colour.Y, w), lerp(a.Colour.Z, b.Colour.Z, w)),
                   lerp(a.Full, b.Full, w), lerp(a.Zero, b.Zero, w));
    }

    /// Per vertex, the ambient term plus a cosine term per light by the
    /// vertex normal, cut to a byte and read with 128 as full strength.
    private static float[] Light(PosedModel m, ArenaLightSet? set,
                                 Vec3d at, Vec3d forward, double elapsed)
    {
        var (vector, ambient) = Build(set, at, forward, elapsed);
        // One lit colour per normal, three floats each.
        var n = m.Normals.Length / 3;
        var light = new float[n * 3];
        for (var i = 0; i < n; i++)
        {
            var nx = m.Normals[i * 3];
            var ny = m.Normals[i * 3 + 1];
            var nz = m.Normals[i * 3 + 2];
            double r = ambient.X, g = ambient.Y, b = ambient.Z;
            foreach (var (direction, colour) in vector)
            {
                // A normal facing away adds nothing rather than darkening the vertex.
                var shade = Math.Max(0, nx * direction.X + ny * direction.Y + nz * direction.Z);
                r += shade * colour.X;
                g += shade * colour.Y;
                b += shade * colour.Z;
            }
            // Truncated, then held to 0–255 before scaling. 200 reads 1.5625, 300 is held at 255
            // and reads about 1.99, and anything negative reads 0.
            light[i * 3]     = (float)(Math.Clamp(Math.Truncate(r), 0, 255) / 128.0);
            light[i * 3 + 1] = (float)(Math.Clamp(Math.Truncate(g), 0, 255) / 128.0);
            light[i * 3 + 2] = (float)(Math.Clamp(Math.Truncate(b), 0, 255) / 128.0);
        }
        return light;
    }
}
