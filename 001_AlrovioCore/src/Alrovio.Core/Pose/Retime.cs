using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;

namespace Alrovio.Core.Pose;

/// Insert frames / Remove frames: re-time every frame the animation keeps — the
/// clip's keys, the pose words, the eye files, and the settings' frames — by one
/// mapping, with no dependency on the editor's state.
public static class Retime
{
    /// The largest last frame an insert may reach.
    public const int MaxLast = 2045;

    /// What the frame becomes under the move — null where it is removed.
    public static Func<double, double?> Inserting(int after, int n) => f => f > after ? f + n : f;
    /// <summary>
    /// Frames from..to inclusive are removed and later frames move back by that count. With from=5
    /// and to=7, 4 stays, 6 is removed and 8 becomes 5.
    /// </summary>
    public static Func<double, double?> Deleting(int from, int to) => f =>
        f < from ? f : f > to ? f - (to - from + 1) : null;

    /// The clip rebuilt under a frame map, with the pose at the edit's edge keyed first.
    public static Clip InsertFrames(Clip c, Skeleton sk, int after, int n)
    {
        // The frame at after itself stays put. With after=10 and n=5, frame 11 becomes 16.
        after = Math.Clamp(after, 0, c.LastFrame);
        return Move(ClipWriter.SetPose(c, sk, after, new Dictionary<int, BonePose>()),
            c.LastFrame + n, Inserting(after, n));
    }

    public static Clip DeleteFrames(Clip c, Skeleton sk, int from, int to)
    {
        from = Math.Clamp(from, 0, c.LastFrame);
        to = Math.Clamp(to, from, c.LastFrame);
        // The held value at each edge is keyed before the removed frames go.
        Clip cut = c;
        // Each edge is keyed before removal, so the frames on either side sample as they did.
        // Otherwise they would interpolate across the gap toward keys further out.
        if (from > 0) cut = ClipWriter.SetPose(cut, sk, from - 1, new Dictionary<int, BonePose>());
        if (to < c.LastFrame) cut = ClipWriter.SetPose(cut, sk, to + 1, new Dictionary<int, BonePose>());

        // The last frame drops by the removed count. MaxLast is not checked here.
        return Move(cut, c.LastFrame - (to - from + 1), Deleting(from, to));
    }

    static Clip Move(Clip c, int last, Func<double, double?> map)
    {
        // Words and keys that the map removes disappear. Both maps keep frame order, so the lists
        // stay sorted, and null channels stay null.
        var words = c.PoseWords.Select(w => map(w.Frame) is double f ? ((int)f, w.Word) : ((int, uint)?)null)
            .Where(w => w.HasValue).Select(w => w!.Value).ToList();
        return new Clip
        {
            LastFrame = last, PoseWords = words,
            Rotations = c.Rotations.Select(keys => keys == null ? null
                : keys.Select(k => map(k.Frame) is double f ? k with { Frame = (int)f } : (Key?)null)
                      .Where(k => k.HasValue).Select(k => k!.Value).ToArray()).ToArray(),
            Positions = c.Positions.Select(keys => keys == null ? null
                : keys.Select(k => map(k.Frame) is double f ? k with { Frame = (int)f } : (Key?)null)
                      .Where(k => k.HasValue).Select(k => k!.Value).ToArray()).ToArray(),
        };
    }

    /// Both eye tracks re-timed; a file that does not read comes back unchanged.
    public static byte[] Eyes(byte[] eyes, Func<double, double?> map, int last)
    {
        // Anything EyeTrack.Read does not accept comes back as the same array.
        if (EyeTrack.Read(eyes) is not var (_, intQ, pupilQ)) return eyes;
        List<EyeKey> Shift(List<EyeKey> keys) => keys
            .Select(k => map(k.Frame) is double f ? k with { Frame = (int)f } : (EyeKey?)null)
            .Where(k => k.HasValue).Select(k => k!.Value).ToList();
        return EyeTrack.Write(last, Shift(intQ), Shift(pupilQ));
    }

    /// The settings record's frames through the map, in place: single keys, a frame's
    /// from and to, window and sound frames, and camera path keys (a path key the map
    /// removes is dropped). Other frames the map removes land on the cut; the count of
    /// those is returned.
    public static int Settings(JsonObject s, Func<double, double?> map, int cut)
    {
        int landed = 0;
        void Frame(JsonObject u, string key)
        {
            // Only integer values are mapped. Values of other types are left as they are.
            if (u[key] is JsonValue v && PyJson.TryInt(v, out long n))
            {
                // A frame the map removes is set to cut and counted, not deleted.
                if (map(n) is double f) u[key] = (int)f;
                else { u[key] = cut; landed++; }
            }
        }
        void Path(JsonArray keys)
        {
            // ToList copies the array so keys can be removed inside the loop. Path frames may be
            // fractional and are rounded after mapping.
            foreach (var k in keys.OfType<JsonObject>().ToList())
                if (PyJson.TryNumber(k["frame"], out double f))
                    if (map(f) is double g) k["frame"] = (int)Math.Round(g);
                    else keys.Remove(k);
        }

        foreach (var key in Spec.SingleKeys) Frame(s, key.Key);
        // "catch window" holds a from and to frame as well, though it is not among Spec.FrameKeys.
        foreach (var key in Spec.FrameKeys.Keys.Append("catch window")) if (s[key] is JsonObject fr) { Frame(fr, "from"); Frame(fr, "to"); }
        foreach (var key in new[] { "windows", "sounds" })
            if (s[key] is JsonArray arr)
                foreach (var it in arr.OfType<JsonObject>())
                { Frame(it, key == "sounds" ? "frame" : "from"); if (key == "windows") Frame(it, "to"); }
        // camera is either a single path or an object of named paths.
        if (s["camera"] is JsonArray cam) Path(cam);
        else if (s["camera"] is JsonObject cams)
            foreach (var (_, kv) in cams) if (kv is JsonArray arr) Path(arr);
        return landed;
    }
}
