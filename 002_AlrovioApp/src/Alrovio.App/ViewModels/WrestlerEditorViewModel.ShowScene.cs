/*
 * Turns a scene into the preview's per-frame state. Chains come either prebuilt or from per-role
 * segment lists made from the role's own clips or from game clip table entries, and ChainPlayer
 * runs each list. Anchors are then moved for walking scenes and centred unless the scene is fixed
 * or leaves the ring. Shake offsets and rope bends are computed once over the whole length. A
 * scene with a line also gets its cue frame and sample for the timing strip before the preview
 * properties are published and redrawn.
 */
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.App.ViewModels;

public partial class WrestlerEditorViewModel : ObservableObject
{
    /// <summary>Builds the preview for a scene: one chain per role, walked and centred, with its shakes, rope bends and line cue. A null scene clears the preview.</summary>
    private async Task ShowSceneAsync(Scene? scene, bool restart, bool play)
    {
        if (_sk is null) return;
        // Any voice from the previous scene stops first, even when the scene is null.
        _main.Player.Stop(VoiceTag);
        if (scene is null)
        {
            _scene = null;
            _chains = [];
            PreviewDrawn = null;
            PreviewModels = null;
            PreviewTitle = "";
            PreviewText = "";
            HasLineStrip = false;
            return;
        }
        PreviewNote = "";
        var game = _facts.Game;
        var chains = new List<ChainTrack>();
        // Starting at 1 keeps at least one picture; the value ends as the longest chain in frames.
        int length = 1;
        // This is the speed of the first role's first game clip, used later to turn the cue frame
        // into seconds; 100 plays at native rate.
        int cueSpeed = 100;
        if (scene.Built is not null)
        {
            chains.AddRange(scene.Built);
            length = Math.Max(1, chains.Max(c => c.Length));
        }
        else
        {
            lock (game)
            {
                foreach (SceneRole role in scene.Roles)
                {
                    var segments = new List<Segment>();
                    int frames = 0;
                    foreach (OwnClip own in role.Own ?? Array.Empty<OwnClip>())
                    {
                        // The span is the clip's frames at this speed plus one. For example,
                        // LastFrame 59 at speed 50 gives ceil(118) + 1 = 119.
                        int span = (int)Math.Ceiling(own.Clip.LastFrame * 100.0 / own.Speed) + 1;
                        bool first = segments.Count == 0;
                        segments.Add(new Segment(own.Name, own.Clip, own.Speed, own.Loop, span, !first,
                            first ? SegmentStart.Fresh : SegmentStart.Continue, first ? role.Start : null, false, -1, 0, "")
                        { Shakes = own.Shakes, RopeWindows = own.Ropes, Tag = own.Sounds });
                        frames += span;
                    }
                    // Game table clips are read only when the role has no own clips.
                    foreach (int clip in role.Own is not null ? Array.Empty<int>() : role.Clips)
                    {
                        var read = Clip.Read(game.ClipBytes(clip), _sk);
                        // Numbers from 10000 up index the shared table after the offset is
                        // removed, so 10003 reads SharedPlays[3].
                        int[] entry = clip >= 10000 ? game.SharedPlays[clip - 10000] : game.Plays[clip];
                        int speed = entry[16] > 0 ? entry[16] : 100;
                        if (scene.Walk != 0)
                            speed = (int)Math.Round(speed * Math.Abs(scene.Walk) / 0.37);
                        int span = (int)Math.Ceiling(read.LastFrame * 100.0 / speed) + 1;
                        // In a looping scene each clip lasts at least 120 frames.
                        if (scene.Loop)
                            span = Math.Max(span, 120);
                        var shakes = new List<ShakeCue>();
                        var ropes = new List<RopeWindow>();
                        int shakeAt = entry[8];
                        // When entry[8] is in range, a shake is placed four frames after it.
                        if (shakeAt >= 0 && shakeAt < 2047)
                            shakes.Add(new ShakeCue(entry[8] + 4, null));
                        for (int slot = 0; slot < 4; slot++)
                        {
                            int fromFrame = entry[18 + 3 * slot];
                            int toFrame = entry[19 + 3 * slot];
                            int kind = entry[20 + 3 * slot];
                            // Each of the four slots is three entries wide. Kind 25 adds a shake
                            // at each non-negative end frame, and any other kind that
                            // RopeBend.Bends accepts becomes a rope window.
                            if (kind == 25)
                                shakes.AddRange(new[] { fromFrame, toFrame }.Where(f => f >= 0).Select(f => new ShakeCue(f, null)));
                            else if (RopeBend.Bends(kind))
                                ropes.Add(new RopeWindow(fromFrame, toFrame, kind));
                        }
                        bool first = segments.Count == 0;
                        JsonArray sounds;
                        // This nested lock on the same object does not block, because C# locks are
                        // re-entrant on the holding thread.
                        lock (game)
                            sounds = MoveExport.SoundsJson(game, game.ClipName(clip));
                        // The segment loops if the scene loops or the low bit of entry[17] is set.
                        // Only the first segment starts fresh from the role's start; the rest
                        // continue.
                        segments.Add(new Segment(game.ClipName(clip), read, speed, scene.Loop || (entry[17] & 1) != 0, span, !first,
                            first ? SegmentStart.Fresh : SegmentStart.Continue, first ? role.Start : null, false, -1, 0, "")
                        { Shakes = shakes, RopeWindows = ropes, Tag = sounds });
                        frames += span;
                        // An empty chains list means this is the first role, so its first clip
                        // sets the cue speed.
                        if (chains.Count == 0 && first)
                            cueSpeed = speed;
                    }
                    chains.Add(ChainPlayer.Run(_sk, segments, role.Start));
                    length = Math.Max(length, frames);
                }
            }
        }
        if (scene.Walk != 0)
        {
            foreach (ChainTrack chain in chains)
                for (int i = 0; i < chain.Length; i++)
                {
                    double facing = chain.Starts[i].Facing * Math.PI / 180;
                    // Facing is in degrees. The anchor moves Walk units per frame along it, so
                    // frame 10 with Walk 0.5 is 5 units ahead.
                    chain.Starts[i].Anchor += new Vec3d(Math.Sin(facing), 0, Math.Cos(facing)) * (scene.Walk * i);
                }
        }
        if (!scene.Fixed && !scene.LeaveRing)
        {
            double minX = double.MaxValue, maxX = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            // Every third frame is sampled, using pose point 3 placed in world space.
            foreach (ChainTrack chain in chains)
                for (int i = 0; i < chain.Length; i += 3)
                {
                    var at = chain.Starts[i].ToWorld(PoseEngine.Build(_sk, chain.Poses[i]).Point(3));
                    minX = Math.Min(minX, at.X);
                    maxX = Math.Max(maxX, at.X);
                    minZ = Math.Min(minZ, at.Z);
                    maxZ = Math.Max(maxZ, at.Z);
                }
            // This test fails only when nothing was sampled, and then no shift is applied.
            if (minX <= maxX)
            {
                // The shift moves the X/Z bounding box's middle to the origin and leaves height
                // alone.
                var shift = new Vec3d(-(minX + maxX) / 2, 0, -(minZ + maxZ) / 2);
                foreach (ChainTrack chain in chains)
                    for (int i = 0; i < chain.Length; i++)
                        chain.Starts[i].Anchor += shift;
            }
        }
        var hit = scene.Hit;
        _shakes = ScreenShake.Offsets(length, frame => ShakeAt(chains, hit, frame));
        var ring = _arenaRing;
        // Without an arena ring there are no rope bends.
        _ropes = ring is not null ? RopeBend.Run(length, ring.RopePlaces, ring.RopeSpring, frame => RopeContacts(chains, frame)) : null;
        _cueFrame = -1;
        _lineSample = null;
        if (scene.Line is not null)
        {
            // The cue sound id depends on whether the line is the intro line.
            uint cue = scene.Line == "intro line" ? 65555u : 65556u;
            if (scene.LineFrame is { } lineFrame)
                _cueFrame = lineFrame;
            else
                lock (game)
                    _cueFrame = game.Sounds(scene.LineClip ?? game.ClipName(scene.Roles[0].Clips[0]))
                        .Where(e => e.Id == cue).Select(e => (double)e.Frame).DefaultIfEmpty(-1).First();
            _lineSample = await LineSampleAsync(scene.Line);
        }
        _scene = scene;
        _chains = chains.ToArray();
        PreviewTitle = "NOW PLAYING · " + scene.Title;
        // A side view of a fixed or prebuilt scene is replaced by the view ViewFor picks from the
        // chains.
        PreviewView = scene.View == "Side" && (scene.Fixed || scene.Built is not null) ? ViewFor(chains) : scene.View;
        PreviewText = scene.Text;
        PreviewLength = length;
        PreviewFloor = scene.Roles[0].Start.Anchor.Y;
        PreviewBox = MeasurePreviewBox();
        HasLineStrip = scene.Line is not null;
        if (HasLineStrip)
        {
            StripScene = length / 60.0;
            // Frames become seconds at the cue speed: frame 120 at speed 200 gives 120 × 100 / 200
            // / 60 = 1 s.
            StripCue = _cueFrame >= 0 ? _cueFrame * 100 / cueSpeed / 60 : -1;
            StripLine = _lineSample is null ? 0 : (double)_lineSample.Pcm.Length / _lineSample.Rate;
            StripSceneText = $"{scene.Text.Split(": ").Last()} · {StripScene:0.00} s";
            // Heard is the part of the line that fits before the scene ends; being within 0.05 s
            // of the full length counts as all heard.
            double heard = StripCue < 0 ? 0 : Math.Min(StripLine, StripScene - StripCue);
            StripLineText = _lineSample is null
                ? StripCue < 0 ? "the animation doesn't call for a line" : "no line"
                : StripCue < 0 ? $"{StripLine:0.0} s, but the animation doesn't call for it"
                : heard >= StripLine - 0.05 ? $"{StripLine:0.0} s · all heard"
                : $"{heard:0.0} s heard of {StripLine:0.0} s";
        }
        _linePlayed = false;
        // A restart returns to picture 0 and plays only if asked. Otherwise the current picture is
        // kept, clamped to the new last frame.
        if (restart)
        {
            PreviewPicture = 0;
            PreviewPlaying = play;
        }
        else
        {
            PreviewPicture = Math.Min(PreviewPicture, length - 1);
        }
        UpdateMoveRows();
        ShowPreviewPicture();
    }
}
