using System.Numerics;
using Alrovio.Core.Pose;

namespace Alrovio.Core.Model;

/// <summary>A wrestler model posed: the body by its pose, the face and hands by the clip's pose
/// words on the bone each is mounted on, the eyes by their track, each vertex skinned as the
/// arena's crowd is (inverse bind × bone × place).</summary>
public static class ModelPose
{
    /// <summary>The model as the clip has it at <paramref name="frame"/>.</summary>
    public static PosedModel Pose(WrsModel m, Clip clip, double frame, Start start)
        => Pose(m, PoseEngine.Sample(m.Body, clip, frame), clip, frame, start);

    /// <summary>The model in a body pose of its own, the clip giving the face and hand poses and
    /// <paramref name="eyes"/> (an .erd) the eyes.</summary>
    public static PosedModel Pose(WrsModel m, BonePose?[] pose, Clip clip, double frame, Start start,
        byte[]? eyes = null)
    {
        var world = PoseEngine.Build(m.Body, pose).World;
        var place = Matrix4x4.CreateRotationY((float)(start.Facing * Math.PI / 180))
                  * Matrix4x4.CreateTranslation((float)start.Anchor.X, (float)start.Anchor.Y, (float)start.Anchor.Z);
        var words = PoseWords.Keys(clip.PoseWords, clip.LastFrame);
        var gaze = eyes is null ? null : EyeTrack.Read(eyes);
        var rigs = new Dictionary<ModelRig, (BonePose?[] Pose, Mat4[] World)>();

        List<float> positions = [], normals = [], uvs = [];
        List<int> opaque = [], translucent = [];
        foreach (var piece in m.Pieces)
        {
            var skin = Skin(piece);
            var first = positions.Count / 3;
            foreach (var (vertex, weights) in piece.Vertices.Zip(piece.Skin))
            {
                Vector3 sum = default, normal = default;
                foreach (var (bone, weight) in weights)
                    if (bone >= 0 && bone < skin.Length)
                    {
                        sum += Vector3.Transform(new Vector3(vertex.X, vertex.Y, vertex.Z), skin[bone]) * weight;
                        normal += Vector3.TransformNormal(new Vector3(vertex.Nx, vertex.Ny, vertex.Nz), skin[bone]) * weight;
                    }
                if (normal.LengthSquared() > 0) normal = Vector3.Normalize(normal);
                positions.AddRange([sum.X, sum.Y, sum.Z]);
                normals.AddRange([normal.X, normal.Y, normal.Z]);
                uvs.AddRange([vertex.U, vertex.V]);
            }
            (piece.Translucent ? translucent : opaque).AddRange(piece.Triangles.Select(t => t + first));
        }
        return new PosedModel
        {
            Positions = [.. positions], Normals = [.. normals], Uvs = [.. uvs],
            Triangles = [.. opaque, .. translucent], FirstTranslucent = opaque.Count, Texture = m.Texture,
        };

        // Each of the piece's bones as it moves its vertices.
        Matrix4x4[] Skin(ModelPiece piece)
        {
            if (piece.OwnBones is { } own && piece.OwnInverseBind is { } binds)
            {
                // Its own skeleton, keyed as the body (or the rig it follows) is on the bones they share.
                var from = piece.Rig is { } r ? Rig(r).Pose : pose;
                var ownPose = new BonePose?[own.Count];
                for (var i = 0; i < Math.Min(own.Template.Length, Math.Min(own.Count, from.Length)); i++)
                    ownPose[i] = from[i];
                var w = PoseEngine.Build(own, ownPose).World;
                return Skinned(binds, i => piece.Rig is { } mr ? w[i] * world[mr.Mount] : w[i], w.Length);
            }
            if (piece.Rig is { } rig)
            {
                var w = Rig(rig).World;
                return Skinned(rig.InverseBind, i => w[i] * world[rig.Mount], w.Length);
            }
            if (piece.GearSources is { } sources && piece.GearSteps is { } steps)
                return Skinned(steps, i => world[sources[i].Mdlx is var b && b >= 0 && b < world.Length ? b : 0],
                    sources.Length);
            return Skinned(m.BodyInverseBind, i => world[i], world.Length);
        }

        Matrix4x4[] Skinned(Matrix4x4[] binds, Func<int, Mat4> bone, int count)
        {
            var skin = new Matrix4x4[Math.Min(binds.Length, count)];
            for (var i = 0; i < skin.Length; i++)
            {
                var b = bone(i).M;
                skin[i] = binds[i] * new Matrix4x4((float)b[0], (float)b[1], (float)b[2], (float)b[3],
                    (float)b[4], (float)b[5], (float)b[6], (float)b[7], (float)b[8], (float)b[9], (float)b[10],
                    (float)b[11], (float)b[12], (float)b[13], (float)b[14], (float)b[15]) * place;
            }
            return skin;
        }

        // A face or hand in the pose its word names at this frame (the pose number is the frame of
        // its pose clip), with the lips and the eyes set on the face's own bones.
        (BonePose?[] Pose, Mat4[] World) Rig(ModelRig rig)
        {
            if (rigs.TryGetValue(rig, out var done)) return done;
            var sk = rig.Skeleton;
            var p = rig.Poses is { } poses
                ? PoseEngine.Sample(sk, poses, PoseWords.PoseAt(words[rig.Shift], frame))
                : new BonePose?[sk.Count];
            if (rig.LipSkeleton is { } lips && rig.LipPoses is { } lipPoses)
            {
                var lp = PoseEngine.Sample(lips, lipPoses, PoseWords.PoseAt(words[PoseWords.Lips], frame));
                for (var i = 0; i < Math.Min(lp.Length, p.Length); i++) p[i] = lp[i] ?? p[i];
            }
            if (gaze is var (_, left, right) && rig.EyeSkeleton is { } eye)
            {
                // The eye template's turning bones, the left eyeball first.
                var balls = Enumerable.Range(0, Math.Min(eye.Template.Length, p.Length)).Where(i => eye.Template[i].HasRot).ToList();
                foreach (var (ball, track) in balls.Zip([left, right]))
                    if (At(track, frame) is { } k)
                        p[ball] = new BonePose(Quat.FromEuler(k.X * Math.PI / 180, k.Y * Math.PI / 180, k.Z * Math.PI / 180),
                            p[ball]?.Position ?? eye.Template[ball].RestPosition);
            }
            return rigs[rig] = (p, PoseEngine.Build(sk, p).World);
        }
    }

    /// <summary>An eye track's angles at a frame, between the keys around it.</summary>
    static EyeKey? At(List<EyeKey> keys, double frame)
    {
        if (keys.Count == 0) return null;
        var a = keys.LastOrDefault(k => k.Frame <= frame, keys[0]);
        var b = keys.FirstOrDefault(k => k.Frame > frame, a);
        if (b.Frame == a.Frame) return a;
        var u = Math.Clamp((frame - a.Frame) / (b.Frame - a.Frame), 0, 1);
        return new EyeKey((int)frame, a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u, a.Z + (b.Z - a.Z) * u);
    }
}
