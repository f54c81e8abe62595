using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;
namespace Alrovio.App.Services;

//@ A fly-in: the camera over a number of frames. <c>Frames</c> is how long it takes; <c>Keys</c> are where the
//@ camera is set, by frame, and whatever is between them is glided.
public sealed record FlyInPath(int Frames, IReadOnlyList<CameraKey> Keys)
{
    //@ A key is 36 bytes in the game's file; at most 1024 of them.
    public const int MostKeys = 1024;

    public bool Same(FlyInPath? other) =>
        other != null && Frames == other.Frames && Keys.SequenceEqual(other.Keys);

    //@ Where the camera cuts: two keys a frame apart, named by the first of them.
    public IReadOnlyList<int> CutFrames =>
        Enumerable.Range(0, Math.Max(0, Keys.Count - 1))
                  .Where(i => Keys[i + 1].Frame == Keys[i].Frame + 1).Select(i => Keys[i].Frame).ToList();

    public string Counts
    {
        get
        {
            // For example "300 frames · 1 key", with " · 2 cuts" added only when there are cuts.
            var every = $"{Frames} frame{(Frames == 1 ? "" : "s")} · {Keys.Count} key{(Keys.Count == 1 ? "" : "s")}";
            var cuts = CutFrames.Count;
            return cuts > 0 ? $"{every} · {cuts} cut{(cuts == 1 ? "" : "s")}" : every;
        }
    }

    /// <summary>
    /// Cuts at 10, 40 and 90 → "3, at 10, 40 and 90"; one cut at 10 → "1, at 10".
    /// </summary>
    public string CutsText =>
        CutFrames is var cuts && cuts.Count > 0
            ? $"{cuts.Count}, at " + (cuts.Count == 1 ? $"{cuts[0]}"
                                                      : $"{string.Join(", ", cuts.Take(cuts.Count - 1))} and {cuts[^1]}")
            : "none";

    /// <summary>
    /// The first key on that frame, or -1 if none.
    /// </summary>
    public int KeyAt(int frame) { for (var i = 0; i < Keys.Count; i++) if (Keys[i].Frame == frame) return i; return -1; }

    //@ The camera at a frame, between the two keys around it (and at the end, where there is only one).
    public CameraKey Sample(double t)
    {
        // Needs at least one key. Before the first key, both ends are the first key, so the camera
        // holds there.
        var earlier = Keys[0]; var later = Keys[^1];
        foreach (var k in Keys) { if (k.Frame <= t) earlier = k; if (k.Frame >= t) { later = k; break; } }
        // Past the last key, the camera holds the last key.
        if (t >= Keys[^1].Frame) earlier = later = Keys[^1];
        // Keys at 0 and 100 with t = 25 give w = 0.25. Equal frames give 0, so there is no
        // division by zero.
        var w = later.Frame > earlier.Frame ? (t - earlier.Frame) / (later.Frame - earlier.Frame) : 0;
        float L(float a, float b) => (float)(a + (b - a) * w);
        Vec3 V(Vec3 a, Vec3 b) => new(L(a.X, b.X), L(a.Y, b.Y), L(a.Z, b.Z));
        return new((int)Math.Round(t), V(earlier.Eye, later.Eye), V(earlier.LooksAt, later.LooksAt),
                   L(earlier.Roll, later.Roll), L(earlier.FieldOfView, later.FieldOfView));
    }

    /// <summary>
    /// A key on the same frame is replaced. Frames grows to reach the key and never shrinks.
    /// </summary>
    public FlyInPath WithKey(CameraKey key) =>
        this with { Keys = Keys.Where(k => k.Frame != key.Frame).Append(key).OrderBy(k => k.Frame).ToList(),
                    Frames = Math.Max(Frames, key.Frame) };

    //@ Replaces the key at a slot, wherever its frame now puts it, and keeps the order.
    public FlyInPath WithKeyChanged(int index, CameraKey key)
    {
        var all = Keys.ToList(); all[index] = key;
        return this with { Keys = all.OrderBy(k => k.Frame).ToList(), Frames = Math.Max(Frames, key.Frame) };
    }

    /// <summary>
    /// Frames is left as it was.
    /// </summary>
    public FlyInPath WithoutKey(int index) => this with { Keys = Keys.Where((_, i) => i != index).ToList() };

    //@ How far the camera is from where it is told to look.
    public static double Away(CameraKey k)
    {
        double x = k.LooksAt.X - k.Eye.X, y = k.LooksAt.Y - k.Eye.Y, z = k.LooksAt.Z - k.Eye.Z;
        return Math.Sqrt(x * x + y * y + z * z);
    }

    //@ A key in short: how far away it is and how wide it opens.
    public static string About(CameraKey k) => $"{Away(k):0} away, zoom {k.FieldOfView:0.#}°";

    //@ One key at the start: the camera up and back, looking at the middle.
    public static FlyInPath Empty(int frames = 300) =>
        new(frames, [new CameraKey(0, new Vec3(0, 80, 260), new Vec3(0, 20, 0), 0, 40)]);

    /// <summary>
    /// The frame count is taken as the path's last frame.
    /// </summary>
    public static FlyInPath From(CameraPath path) => new(path.LastFrame, path.Keys.ToList());

    public JsonObject ToJson() => new()
    {
        ["frames"] = Frames,
        ["keys"] = new JsonArray(Keys.Select(k => (JsonNode)new JsonObject
        {
            ["frame"] = k.Frame, ["eye"] = Vec(k.Eye), ["target"] = Vec(k.LooksAt),
            ["roll"] = JsonValue.Create(k.Roll), ["fov"] = JsonValue.Create(k.FieldOfView)
        }).ToArray())
    };

    public static FlyInPath? FromJson(JsonNode? node, out string problem)
    {
        problem = "";
        // Frames must be 1 or more and there must be at least one key.
        if (!Num(node?["frames"], out var frames) || frames < 1 || node?["keys"] is not JsonArray keys || keys.Count == 0)
        { problem = "It needs \"frames\" (1 or more) and \"keys\"."; return null; }
        var built = new List<CameraKey>();
        var last = -1;
        foreach (var n in keys)
        {
            // Frames must rise strictly, so two keys on one frame are refused. A fractional frame
            // is cut down: 2.7 → 2.
            if (!Num(n?["frame"], out var frame) || !Vec(n?["eye"], out var eye) || !Vec(n?["target"], out var at)
                || !Num(n?["roll"], out var roll) || !Num(n?["fov"], out var fov) || (int)frame <= last || frame > frames)
            { problem = "Its keys need \"frame\" (in order, within \"frames\"), \"eye\", \"target\", \"roll\" and \"fov\"."; return null; }
            last = (int)frame; built.Add(new((int)frame, eye, at, (float)roll, (float)fov));
        }
        return new((int)frames, built);
    }

    static JsonArray Vec(Vec3 v) => [JsonValue.Create(v.X), JsonValue.Create(v.Y), JsonValue.Create(v.Z)];
    static bool Num(JsonNode? n, out double d) { d = 0; return n is JsonValue x && x.TryGetValue(out d); }
    static bool Vec(JsonNode? n, out Vec3 v)
    {
        v = default;
        return n is JsonArray a && a.Count == 3 && Num(a[0], out var x) && Num(a[1], out var y) && Num(a[2], out var z)
            && (v = new((float)x, (float)y, (float)z)) is var _;
    }

    //@ The game's camera file: the frame count and the key count, then 36 bytes a key.
    public byte[] GameBytes()
    {
        // A key is 4 bytes of frame plus 8 floats of 4 bytes, 36 in all. Two keys → 8 + 72 = 80
        // bytes.
        var bytes = new byte[8 + 36 * Keys.Count];
        // The span is always long enough, so the write cannot fail. Byte order is the machine's.
        BitConverter.TryWriteBytes(bytes.AsSpan(0), Frames);
        BitConverter.TryWriteBytes(bytes.AsSpan(4), (uint)Keys.Count);
        for (var i = 0; i < Keys.Count; i++)
        {
            var k = Keys[i]; var at = 8 + 36 * i;
            BitConverter.TryWriteBytes(bytes.AsSpan(at), k.Frame);
            //@ Eye, target, roll, zoom in that order, 4 bytes each.
            var floats = new float[] { k.Eye.X, k.Eye.Y, k.Eye.Z, k.LooksAt.X, k.LooksAt.Y, k.LooksAt.Z, k.Roll, k.FieldOfView };
            for (var f = 0; f < 8; f++) BitConverter.TryWriteBytes(bytes.AsSpan(at + 4 + 4 * f), floats[f]);
        }
        return bytes;
    }
}

//@ One of the game's camera paths: which arena, and the camera of it.
public sealed record GameFlyIn(int Venue, FlyInPath Camera)
{
    public string Name => GameArenas.Name(Venue);
}

//@ The game's own fly-ins, one for each arena.
public static class GameFlyIns
{
    public static IReadOnlyList<GameFlyIn> Read(Alrovio.Core.MoveFormat.Game game) =>
        [.. GameArenas.PlaceOrder.Select(v => new GameFlyIn(v, FlyInPath.From(game.Camera(v))))];
}
