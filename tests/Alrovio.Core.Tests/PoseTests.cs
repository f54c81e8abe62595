/*
 * Checks the math and animation pieces. Euler angles must round-trip through Quat, and Mat4 must
 * agree with System.Numerics. A clip from ClipWriter must read back the same, and EyeTrack must
 * add keys at both ends. FlightState must land the hips on the target spot, and ModelPose must
 * skin and place a vertex. Identity and At build the matrices these tests share.
 */
using System.Numerics;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;

namespace Alrovio.Core.Tests;

public sealed class PoseTests
{
    static Mat4 Identity => new([1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);

    static Mat4 At(double x, double y, double z) => Identity.WithTranslation(new Vec3d(x, y, z));

    [Fact]
    public void KeyAnglesRoundTripThroughQuat()
    {
        // y stays within ±1.5, inside ±π/2, and x and z stay inside ±π. In that range the
        // principal angles are unique, so they come back almost exactly.
        foreach (var x in new[] { -3.0, -1.2, 0, 0.4, 2.9 })
            foreach (var y in new[] { -1.5, -0.3, 0, 0.7, 1.4 })
                foreach (var z in new[] { -2.5, 0, 1.1, 3.1 })
                {
                    var (px, py, pz) = GameAngles.Principal(Quat.FromEuler(x, y, z));
                    Assert.Equal(x, px, 1e-12);
                    Assert.Equal(y, py, 1e-12);
                    Assert.Equal(z, pz, 1e-12);
                }
    }

    [Fact]
    public void Mat4MatchesSystemNumerics()
    {
        var q = Quaternion.Normalize(new Quaternion(0.2f, -0.5f, 0.3f, 0.8f));
        var a = Mat4.FromQuat(new Quat(q.X, q.Y, q.Z, q.W), new Vec3d(1, 2, 3));
        // System.Numerics uses row vectors, so rotating then translating is written as R * T.
        // Matching each [r, c] shows that Mat4 follows the same layout.
        var n = Matrix4x4.CreateFromQuaternion(q) * Matrix4x4.CreateTranslation(1, 2, 3);
        var b = At(-4, 0.5, 7);
        var product = a * b;
        var np = n * Matrix4x4.CreateTranslation(-4, 0.5f, 7);
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
            {
                Assert.Equal(n[r, c], a[r, c], 1e-6);
                // The product is checked more loosely because Matrix4x4 multiplies in single
                // precision.
                Assert.Equal(np[r, c], product[r, c], 1e-5);
            }
        var back = Mat4.ToQuat(a);
        // q and -q give the same rotation, so the test only requires |dot| = 1.
        Assert.Equal(1, Math.Abs(back.X * q.X + back.Y * q.Y + back.Z * q.Z + back.W * q.W), 1e-6);
    }

    [Fact]
    public void ClipWrittenByClipWriterReadsBackTheSame()
    {
        var sk = new Skeleton
        {
            Parent = [-1, 0, 1, 2], Order = [0, 1, 2, 3], RestLocal = [Identity, Identity, Identity, Identity],
            Template = [new(0, default, default), new(3, default, default), new(1, default, default), new(4, default, default)],
        };
        var clip = new Clip
        {
            LastFrame = 30, PoseWords = [(0, 0x100000u), (10, 0x8000u)],
            Rotations = [null!, [new(0, 1, -2, 3), new(30, 400, 500, -600)], [new(12, 7, 8, 9)], null!],
            Positions = [null!, [new(0, 128, 256, -128)], null!, null!],
        };
        var bytes = ClipWriter.Write(clip, sk);
        var read = Clip.Read(bytes, sk);
        Assert.Equal(30, read.LastFrame);
        Assert.Equal(clip.PoseWords, read.PoseWords);
        Assert.Equal(clip.Rotations[1], read.Rotations[1]);
        Assert.Equal(clip.Rotations[2], read.Rotations[2]);
        Assert.Equal(clip.Positions[1], read.Positions[1]);
        // Writing the clip that was read back must give the very same bytes, so reading loses
        // nothing that the writer uses.
        Assert.Equal(bytes, ClipWriter.Write(read, sk));
    }

    [Fact]
    public void EyeTrackIsWrittenWithKeysAtBothEnds()
    {
        // With last frame 20, the left keys at 5 and 40 come back at frames 0, 5 and 20. Frame 0
        // takes the first key's X, 1.0, and frame 20 takes the X of the key at 40, 3.0. The empty
        // right list still gets keys at 0 and 20. Values come back within 0.01.
        var read = EyeTrack.Read(EyeTrack.Write(20, [new EyeKey(5, 1.0, 2.0), new EyeKey(40, 3.0, 0)], []))!.Value;
        Assert.Equal(new[] { 0, 5, 20 }, read.Left.Select(k => k.Frame));
        Assert.Equal(1.0, read.Left[0].X, 0.01);
        Assert.Equal(3.0, read.Left[2].X, 0.01);
        Assert.Equal(new[] { 0, 20 }, read.Right.Select(k => k.Frame));
    }

    [Fact]
    public void FlightLandsTheContactPointOnTheSpot()
    {
        var world = Enumerable.Range(0, 42).Select(_ => Identity).ToArray();
        world[3] = At(1, 5, 2);   // the hips
        var posed = new Posed { World = world };
        var flight = new FlightState(new Flight(5, 15, 1, new Vec3d(10, 0, -4), 90, 0, 0), 100);
        var where = new Start(new Vec3d(0, 10.5, 0), 90);
        for (var f = 0; f <= 20; f++)
        {
            where = flight.Step(posed, f, where);
            // Before frame 5 the anchor stays at its start point.
            if (f < 5) Assert.Equal(new Vec3d(0, 10.5, 0), where.Anchor);
        }
        var hips = where.ToWorld(posed.Point(3));
        Assert.Equal(10, hips.X, 1e-9);
        Assert.Equal(-4, hips.Z, 1e-9);
        // After frame 20 the hips sit over x 10, z -4, while the anchor keeps its height of 10.5.
        Assert.Equal(10.5, where.Anchor.Y);
    }

    [Fact]
    public void ModelIsSkinnedByItsBonesAndPlaced()
    {
        var sk = new Skeleton
        {
            Parent = [-1, 0], Order = [0, 1], RestLocal = [Identity, At(0, 1, 0)],
            Template = [new(0, default, default), new(0, default, default)],
        };
        var piece = new ModelPiece
        {
            Slot = 1, Vertices = [new ModelVertex(1, 0, 0, 1, 0, 0, 0.25f, 0.5f)], Skin = [[(1, 1f)]], Triangles = [0, 0, 0],
        };
        var model = new WrsModel { Body = sk, BodyInverseBind = [Matrix4x4.Identity, Matrix4x4.Identity], Pieces = [piece] };
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.5f);
        var start = new Start(new Vec3d(3, 10.5, -2), 90);
        // Bone 1 gets a 0.5 rad turn about Z and a move of (0, 2, 0). The vertex at (1, 0, 0) is
        // weighted fully to bone 1, and both inverse binds are identity.
        var posed = ModelPose.Pose(model, [null, new BonePose(new Quat(turn.X, turn.Y, turn.Z, turn.W), new Vec3d(0, 2, 0))],
            new Clip { LastFrame = 0, PoseWords = [], Rotations = [], Positions = [] }, 0, start);

        // Traced: UnitX turned by 0.5 rad gives (0.8776, 0.4794, 0). Adding (0, 2, 0) gives
        // (0.8776, 2.4794, 0), and start.ToWorld then places that point. The rest offset (0, 1, 0)
        // is not part of the expectation, so the pose's translation stands in its place.
        var bone = Vector3.Transform(Vector3.UnitX, Matrix4x4.CreateFromQuaternion(turn) * Matrix4x4.CreateTranslation(0, 2, 0));
        var expected = start.ToWorld(new Vec3d(bone.X, bone.Y, bone.Z));
        Assert.Equal(expected.X, posed.Positions[0], 1e-5);
        Assert.Equal(expected.Y, posed.Positions[1], 1e-5);
        Assert.Equal(expected.Z, posed.Positions[2], 1e-5);
        // The texture coordinates pass through unchanged.
        Assert.Equal(new[] { 0.25f, 0.5f }, posed.Uvs);
    }
}
