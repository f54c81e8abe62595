/*
 * Two command-line checks run the preview's pipeline outside the editor and write a plain-text
 * report. Run loads one move folder, builds context tracks for each distinct role group, and plays
 * each track through ChainPlayer, printing its state picture by picture. It then hands the same
 * chains to RingPush.Run and prints every fourth picture of the push. Sweep exports each top-level
 * catalog move to a temporary folder, plays it the same way, and keeps only the groups the ring
 * pushes. Both use one skeleton, one ContextBuilder and the same fixed ContextChoices, and both
 * return 0 once outPath is written.
 */
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace Alrovio.App;

/// <summary>A command-line check (alrovio --chaindump &lt;game&gt; &lt;move folder&gt; &lt;out&gt;):
/// the chain the preview would play for every role group of a move, picture by
/// picture - its segment and frame, its anchor and facing, the body's own turn,
/// the body's heading, the pelvis's position and heading - followed by the ring's
/// push over those groups, every fourth picture.</summary>
internal static class ChainDump
{
    public static int Run(string gameDir, string moveFolder, string outPath)
    {
        var game = Core.MoveFormat.Game.Open(gameDir);
        var endings = Spec.Endings(game);
        var sk = Skeleton.Load(game);
        var builder = new ContextBuilder(game, sk, endings);
        var stances = game.Stances;

        var doc = MoveDocument.Load(moveFolder);
        // Only the document's first part is examined.
        var part = doc.Parts[0];
        var sb = new StringBuilder();
        var inv = CultureInfo.InvariantCulture;
        // Roles in the same group map to the same index list, so DistinctBy on the comma-joined
        // list builds that group once; if roles 0 and 1 both give [0,1], one entry remains.
        var keys = part.Roles.Select((_, k) => EditorViewModel.Group(part, k))
                             .DistinctBy(g => string.Join(",", g)).ToList();
        // One clip cache shared by every group.
        var clips = new Dictionary<string, Clip>();
        // Builds one group's tracks at fixed choices against the first stance and the tenth one,
        // or the last stance when there are fewer than ten.
        IEnumerable<ContextTrack> T(IReadOnlyList<int> g) =>
            builder.Build(doc, part, LoadedAnimation.From(part, g, part.Roles[g[0]].Role, sk, clips),
                          new ContextChoices(LockUp: 20, HealthPercent: 100, Momentum: 0, Mashing: false,
                              Reaction: "big stagger", Loops: 3, StageEnding: "released", IntoStage: true, "hit", null),
                          stances[0], stances[Math.Min(9, stances.Count - 1)]).Tracks;
        var tracks = new List<(ContextTrack Track, ChainTrack Chain)>();
        // SelectMany flattens every group's tracks into one sequence, and each track is kept with
        // its chain so the push section can replay both.
        foreach (var tr in keys.SelectMany(T))
        {
            var t = ChainPlayer.Run(sk, tr.Segments, tr.First);
            tracks.Add((tr, t));
            sb.AppendLine($"== {tr.Name}: {t.Length} pictures");
            sb.AppendLine("pic  segment                      frame   anchor x/y/z              facing   turn41    body   pelvis x/y/z           pelvis heading");
            for (int k = 0; k < t.Length; k++)
            {
                var cur = PoseEngine.Build(sk, t.Poses[k]);
                var s = t.Starts[k];
                var turn = ChainPlayer.TurnOf(sk, cur);
                // The hips point is in pose space; the picture's start maps it into the world.
                var pelvis = s.ToWorld(cur.Point(Bone.Hips));
                var seg = tr.Segments[t.SegmentAt[k]].Label;
                // The pelvis's heading, taken off its world matrix.
                var w = cur.World[Bone.Hips];
                // Atan2 of the hips matrix's third row (x over z) gives a yaw in radians,
                // converted to degrees and added to the start's facing; for example w[2,0]=1,
                // w[2,2]=0 gives 90, and facing 100 gives 190, which Norm turns into -170.
                var hips = Norm(s.Facing + Math.Atan2(w[2, 0], w[2, 2]) * 180.0 / Math.PI);
                // Labels are cut to 28 characters to keep the columns aligned, and the invariant
                // culture keeps a decimal point in every number.
                sb.AppendLine(string.Format(inv, "{0,4} {1,-28} {2,6:0.0}  {3,7:0.0} {4,6:0.0} {5,7:0.0}  {6,8:0.0} {7,8:0.0} {8,7:0.0}  {9,7:0.0} {10,6:0.0} {11,7:0.0}  {12,7:0.0}",
                                            k, seg.Length > 28 ? seg[..28] : seg, t.FrameAt[k],
                                            s.Anchor.X, s.Anchor.Y, s.Anchor.Z,
                                            s.Facing, turn, Norm(s.Facing + turn),
                                            pelvis.X, pelvis.Y, pelvis.Z, hips));
            }
        }
        // A role's "pushed together until" setting, or no limit.
        double Yd(int role)
        {
            // A role index out of range, a missing setting or a value that is not an integer all
            // fall through to double.MaxValue, which stands for no limit.
            if (role >= 0 && role < part.Roles.Count
                    && part.Roles[role].Settings["pushed together until"] is JsonValue v
                    && PyJson.TryInt(v, out long y))
                return y;
            return double.MaxValue;
        }
        // The ring's push over the groups, every fourth picture: each group's mode,
        // its pushed hips and the push itself.
        if (tracks.Count > 0)
        {
            // Pairing holds only with at least two tracks and at least two roles in the part.
            var pair = tracks.Count >= 2 && part.Roles.Count >= 2;
            // The push runs for the longest chain's length, and a shorter chain is held at its
            // last picture; a 50-picture chain asked for picture 70 uses picture 49.
            var pictures = tracks.Max(x => x.Chain.Length);
            var modes = new RingPush.Mode[tracks.Count, pictures];
            var hipsAt = new Vec3d[tracks.Count, pictures];
            // The callback also stores the mode and hips it computes, so the print loop below can
            // show them next to the offsets.
            var (offsets, firstPushed, firstMet) = RingPush.Run(tracks.Count, pictures, (i, p) =>
            {
                var c = tracks[i].Chain;
                int q = Math.Min(p, c.Length - 1);
                var s = c.Starts[q];
                var h = s.ToWorld(PoseEngine.Build(sk, c.Poses[q]).Point(Bone.Hips));
                var seg = tracks[i].Track.Segments[c.SegmentAt[q]];
                var m = RingPush.ModeOf(seg, c.FrameAt[q], pair, Yd(seg.MoveRole));
                modes[i, p] = m;
                hipsAt[i, p] = h;
                return (h, s.Anchor, m);
            });
            sb.AppendLine($"== the ring's push: first pushed {firstPushed}, first through {firstMet}");
            for (int k = 0; k < pictures; k += 4)
            {
                sb.Append(k.ToString(inv).PadLeft(4));
                for (int i = 0; i < tracks.Count; i++)
                {
                    // The pushed hips are the raw hips plus that picture's offset, and only X and
                    // Z are printed.
                    var at = hipsAt[i, k] + offsets[i][k];
                    sb.Append(string.Format(inv, "   {0,-5} hips {1,6:0.0} {2,6:0.0}  push {3,6:0.0} {4,6:0.0}",
                                            modes[i, k], at.X, at.Z,
                                            offsets[i][k].X, offsets[i][k].Z));
                }
                sb.AppendLine();
            }
        }
        File.WriteAllText(outPath, sb.ToString());
        return 0;
    }

    /// <summary>
    /// Wraps an angle into (-180, 180]; since % keeps the dividend's sign, -190 stays -190 and then
    /// becomes 170, while 540 becomes 180 and is kept.
    /// </summary>
    private static double Norm(double d)
    {
        d %= 360.0;
        if (d > 180) d -= 360;
        if (d <= -180) d += 360;
        return d;
    }

    /// <summary>A command-line check (alrovio --pushsweep &lt;game&gt; &lt;out&gt;): every
    /// top-level move of the catalog exported and played, group by group, at the
    /// preview's default choices through the same ContextBuilder and RingPush.Run,
    /// reporting each group the ring pushes, largest push first.</summary>
    public static int Sweep(string gameDir, string outPath)
    {
        var game = Core.MoveFormat.Game.Open(gameDir);
        var cat = new Catalog(game);
        var endings = Spec.Endings(game);
        var sk = Skeleton.Load(game);
        var builder = new ContextBuilder(game, sk, endings);
        var stances = game.Stances;
        // Each move is exported into its own subfolder here, and the subfolder is removed again
        // when the move finishes.
        var tmp = Path.Combine(Path.GetTempPath(), "alrovio-pushsweep");
        var lines = new List<(double worst, string text)>();
        var inv = CultureInfo.InvariantCulture;
        int parts = 0, exempt = 0;
        // Top-level moves are the type keys with no parent entry, taken in ascending order.
        foreach (var move in cat.Types.Keys.Where(r => !cat.Parent.ContainsKey(r)).OrderBy(r => r))
        {
            var name = game.MoveNames[move].Trim();
            var folder = Path.Combine(tmp, move.ToString(inv));
            // Any exception for a move becomes a report line with worst set to -1, and a failure
            // while removing the folder afterwards is ignored.
            try
            {
                // A leftover folder from an earlier run is cleared so the export starts empty.
                if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
                MoveExport.Export(game, cat, move, folder, endings, new());
                var doc = MoveDocument.Load(folder);
                var part = doc.Parts[0];
                // The count includes every move that exported and loaded, exempt ones included.
                parts++;
                // A role's "pushed together until" setting, or no limit.
                double Yd(int role)
                {
                    if (role >= 0 && role < part.Roles.Count
                            && part.Roles[role].Settings["pushed together until"] is JsonValue v
                            && PyJson.TryInt(v, out long y))
                        return y;
                    return double.MaxValue;
                }
                // A part the push never touches - aerials, intros, victories,
                // turnbuckle and apron taunts - has nothing to report.
                if (part.Roles.Count == 0 || !RingPush.Applies(part.Type, part.Move["kind"]?.ToString())) { exempt++; continue; }
                var keys = part.Roles.Select((_, k) => EditorViewModel.Group(part, k))
                                     .DistinctBy(g => string.Join(",", g)).ToList();
                // The clip cache is shared by all groups of this move only.
                var clips = new Dictionary<string, Clip>();
                foreach (var g in keys)
                {
                    // The move's trimmed name is passed where Run passes the first role's name.
                    var ctx = builder.Build(doc, part, LoadedAnimation.From(part, g, name, sk, clips),
                                            new ContextChoices(LockUp: 20, HealthPercent: 100, Momentum: 0, Mashing: false,
                                                Reaction: "big stagger", Loops: 3, StageEnding: "released", IntoStage: true, "hit", null),
                                            stances[0], stances[Math.Min(9, stances.Count - 1)]);
                    var tracks = ctx.Tracks.Select(t => (t, ChainPlayer.Run(sk, t.Segments, t.First))).ToList();
                    if (tracks.Count == 0) continue;
                    bool pair = tracks.Count >= 2 && part.Roles.Count >= 2;
                    int pictures = tracks.Max(x => x.Item2.Length);
                    var (offsets, firstPushed, _) = RingPush.Run(tracks.Count, pictures, (i, p) =>
                    {
                        var c = tracks[i].Item2;
                        int q = Math.Min(p, c.Length - 1);
                        var seg = tracks[i].t.Segments[c.SegmentAt[q]];
                        return (c.Starts[q].ToWorld(PoseEngine.Build(sk, c.Poses[q]).Point(Bone.Hips)),
                                c.Starts[q].Anchor,
                                RingPush.ModeOf(seg, c.FrameAt[q], pair, Yd(seg.MoveRole)));
                    });
                    // Only a non-negative first pushed picture puts the group in the report.
                    if (firstPushed >= 0)
                    {
                        // The sort key is the largest offset length over every track and picture.
                        double span = offsets.Max(o => o.Max(v => v.Length));
                        // Each track is listed with its own largest offset length.
                        var where = string.Join(", ", tracks.Select((t, i) => $"{t.Item1.Name} {offsets[i].Max(v => v.Length).ToString("0.0", inv)}"));
                        lines.Add((span, string.Format(inv, "{0,6:0.0}  {1,-24} {2,-34} from picture {3,4} of {4,4}: {5}",
                                                       span, part.Type, $"{move} {name}", firstPushed, pictures, where)));
                    }
                }
            }
            catch (Exception e) { lines.Add((-1, $"     -  {move} {name}: {e.Message}")); }
            finally { try { Directory.Delete(folder, recursive: true); } catch { } }
        }
        var sb = new StringBuilder();
        sb.AppendLine($"The ring's push over every game move with its before and after (alrovio --pushsweep): {parts} moves, {exempt} never pushed");
        sb.AppendLine("(aerials, intros, victories, turnbuckle / apron taunts), the rest played at the preview's default choices.");
        // Error lines carry -1, so they are left out of this count.
        sb.AppendLine($"Pushed: {lines.Count(x => x.worst >= 0)} groups. Largest push first (units; the ring is 35 to the ropes):");
        // Sorting in descending order puts the error lines last.
        foreach (var l in lines.OrderByDescending(x => x.worst)) sb.AppendLine(l.text);
        File.WriteAllText(outPath, sb.ToString());
        return 0;
    }
}
