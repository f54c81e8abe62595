using Alrovio.App.Services;
using Alrovio.Core;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    /// <summary>The words of a rule together with the pose it names. Telling a rule what a line says,
    /// where it draws from, and whether to count that line at all are three separate questions, and a
    /// name held somewhere somewhere else drifts away from the pose the rule is read through.</summary>
    private sealed partial record FramePose;

    /// <summary>The words on two input layers count alike: the check is on what is said to be true,
    /// however it was arrived at. One layer may have been written before it was marked test; the
    /// other has always counted.</summary>
    private sealed record StartRule(string Words, bool Exact, FramePose Pose);

    /// <summary>What may matter at a cut: what is said then — not only over that cut's span, for a
    /// CAMERA STOP reaches past its own cut, and looking at only its tail would bring in what has
    /// been over since that cut began — how the shot looks, and whether the cut is a splice or an
    /// ordinary cut.</summary>
    private sealed record EndRule(string Words, FramePose Pose, bool Outside, bool OwnFirst);

    /// <summary>One keyframe of the exported camera path: the large game frame it sits at, and the
    /// whole shot there (field of view lives in the same file). Reading keeps these, because the
    /// key-frame moves edit them; Save writes them back.</summary>
    internal readonly record struct PathKey(double Frame, Vec3d Eye, Vec3d At, double Roll, double Fov)
    {
        /// <summary>
        /// Missing or non-numeric fields fall back to frame 0, roll 0 and field of view 40. A
        /// missing eye or aim becomes the origin.
        /// </summary>
        public static PathKey Read(JsonObject k) => new(
            X(k["frame"], 0), V(k["eye"]), V(k["looks at"]), X(k["roll"], 0), X(k["field of view"], 40));

        /// <summary>The shot at game frame t, linearly between the keys that bracket it.</summary>
        public static CameraShot Sample(List<PathKey> path, double t)
        {
            // The path must be non-empty and sorted by frame; SceneShot sorts it. a ends as the
            // last key at or before t, and b as the first key at or after it.
            var a = path[0];
            var b = path[^1];
            foreach (var k in path)
            {
                if (k.Frame <= t) a = k;
                if (k.Frame >= t) { b = k; break; }
            }
            // Before the first key, both a and b are already that key. Past the last key, this
            // clamps both to it.
            if (t >= path[^1].Frame) a = b = path[^1];
            // Keys at frames 10 and 20 with t = 14 give u = 0.4. Equal frames give 0, so an exact
            // hit returns that key.
            var u = b.Frame > a.Frame ? (t - a.Frame) / (b.Frame - a.Frame) : 0.0;
            Vec3d L(Vec3d p, Vec3d q) => p + (q - p) * u;
            return new CameraShot(L(a.Eye, b.Eye), L(a.At, b.At), a.Fov + (b.Fov - a.Fov) * u, a.Roll + (b.Roll - a.Roll) * u);
        }

        internal static double X(JsonNode? n, double d) => PyJson.TryNumber(n, out var v) ? v : d;
        /// <summary>
        /// An array of any length other than three yields the origin; non-numeric items become 0.
        /// </summary>
        internal static Vec3d V(JsonNode? n)
            => n is JsonArray a && a.Count == 3 ? new Vec3d(X(a[0], 0), X(a[1], 0), X(a[2], 0)) : new Vec3d(0, 0, 0);
    }
}
