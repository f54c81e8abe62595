namespace Alrovio.Core.Pose;

public static partial class EyeTrack
{
    /// <summary>The keys as the file holds them: in frame order within 0 to
    /// <paramref name="last"/> (one key a frame, the one nearest it), with a key on the first
    /// and the last frame, copies of the nearest key (looking straight ahead when there are none).</summary>
    public static IReadOnlyList<EyeKey> WithEnds(IReadOnlyList<EyeKey> keys, int last)
    {
        last = Math.Max(0, last);
        var r = keys.GroupBy(k => Math.Clamp(k.Frame, 0, last))
            .Select(g => g.MinBy(k => Math.Abs(k.Frame - g.Key)) with { Frame = g.Key })
            .OrderBy(k => k.Frame).ToList();
        if (r.Count == 0) r.Add(new EyeKey(0, 0, 0));
        if (r[0].Frame > 0) r.Insert(0, r[0] with { Frame = 0 });
        if (r[^1].Frame < last) r.Add(r[^1] with { Frame = last });
        return r;
    }
}
