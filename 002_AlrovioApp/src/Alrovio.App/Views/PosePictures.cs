/*
 * Turns a WrsModel held in a pose into int pixel buffers for the pose screens, then into Avalonia
 * bitmaps. RenderDetail and Render hold the stance at one packed pose word, while RenderBody and
 * RenderTurned use the given clip at a frame. Each then poses the model with ModelPose, picks an
 * eye and an aim point, builds a ViewCamera with Camera and rasterizes through ModelRaster.
 * Framing comes either from Shot's fixed skeleton points or from the posed vertices' own extent.
 * The vector helpers at the end supply the camera basis and the right-hand mirroring.
 */
using Alrovio.Core.Model;
using Alrovio.Core.Pose;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Runtime.InteropServices;

namespace Alrovio.App.Views;

/// <summary>Software renders of a posed model for the pose screens'
/// pictures.</summary>
public static class PosePictures
{
    /// <summary>The camera for a cap shift, as eye and aim point.
    /// Shift 15 aims at point 14 from the +X side, shift 20 aims at
    /// point 8 (lowered and brought forward) from straight in front,
    /// any other shift aims at point 20 from the -X side.</summary>
    public static (Vec3d, Vec3d) Shot(Posed body, int shift)
    {
        int point = shift switch { PoseWords.LeftHand => 14, PoseWords.Face => 8, _ => 20 };
        var at = body.Point(point);
        if (shift == PoseWords.Face)
        {
            // Lowering the aim by 1.2 and bringing it forward by 0.6 comes first, then the eye is
            // placed a further 1.8 below and 8.5 in front, so the camera looks slightly upward at
            // the moved point.
            at += new Vec3d(0, -1.2, 0.6);
            return (at + new Vec3d(0, -1.8, 8.5), at);
        }
        // The eye sits 3.4 to the side, 1 up and 3.4 forward, so it looks down and inward at 45
        // degrees horizontally.
        return (at + new Vec3d(shift == PoseWords.LeftHand ? 3.4 : -3.4, 1, 3.4), at);
    }

    /// <summary>The face close-up: the held stance with the given lip
    /// code, the eyes looking at (x, y) when asked, seen through the
    /// front camera and aimed at the face.</summary>
    public static int[] RenderDetail(
        WrsModel model, Clip stance, bool eyes,
        double x, double y, int lip, int size)
    {
        // Bits 20, 15 and 10 each carry a 1, and the lip code fills the 5-bit field at bit 5, so
        // it fits 0–31; lip 2 gives 0x108440.
        uint statePose = (1u << 20) | (1u << 15) | (1u << 10) | (uint)(lip << 5);
        // The same word at frame 0 and at the last frame keeps the state constant at any sampled
        // frame, while rotations and positions still come from the stance.
        Clip held = new()
        {
            LastFrame = stance.LastFrame,
            PoseWords = [(0, statePose), (stance.LastFrame, statePose)],
            Rotations = stance.Rotations,
            Positions = stance.Positions,
        };
        // Both keys hold (x, y), so the gaze stays fixed; a NaN x or eyes off passes no eye
        // animation.
        byte[]? animation = eyes && !double.IsNaN(x)
            ? EyeTrack.Write(stance.LastFrame,
                new[] { new EyeKey(0, x, y, 0) },
                new[] { new EyeKey(0, x, y, 0) })
            : null;
        // body feeds the full pose here and the head-only pose in FaceFocus; standing supplies the
        // skeleton points that Shot reads.
        var body = PoseEngine.Sample(model.Body, held, 0);
        var posed = ModelPose.Pose(
            model, body, held, 0, new Start(new Vec3d(0, 0, 0), 0), animation);
        var standing = PoseEngine.Pose(model.Body, held, 0);
        // Aim at the face's own center; without one, shift the shot's
        // point up for the eyes or down for the mouth.
        var eyeCamera = Shot(standing, 20);
        var (point0, point2) = eyeCamera;
        // fix moves eye and aim by the same offset, so the view direction stays the one Shot chose
        // and only the target slides onto the face.
        Vec3d fix = FaceFocus(model, body, held, eyes)
            is { } spot ? spot - point2
            : eyes ? new Vec3d(0, 0.62, 0)
            : new Vec3d(0, -0.3, 0);
        point2 += fix;
        point0 += fix;
        // Rendering at twice the side and downsampling to size by size smooths edges; the 8 or 10
        // degree field keeps the close-up tight.
        int render = size * 2;
        int[] pixels = new int[render * render];
        ModelRaster.Render(
            new[] { posed },
            Camera(point0, point2, render, render, eyes ? 8 : 10),
            pixels, new float[render * render], render, render);
        int[] finalPixels = new int[size * size];
        ModelRaster.Downsample(pixels, render, finalPixels, size, size);
        return finalPixels;
    }

    /// <summary>The posed mean position of the head piece's vertices
    /// weighted more than half to the eye (or lip) skeleton's rotating
    /// bones; null when there is no such head piece or skeleton, or no
    /// vertex qualifies.</summary>
    private static Vec3d? FaceFocus(
        WrsModel model, BonePose?[] bodyPose, Clip clip, bool eyes)
    {
        // The head is the first opaque piece rigged to the Face shift.
        var head = model.Pieces.FirstOrDefault(
            p => p.Rig?.Shift == PoseWords.Face && !p.Translucent);
        var sk = eyes ? head?.Rig?.EyeSkeleton : head?.Rig?.LipSkeleton;
        if (head is null || sk is null) return null;
        // Only template bones that have a rotation count as moving face bones.
        var bones = Enumerable.Range(0, sk.Template.Length)
            .Where(i => sk.Template[i].HasRot).ToHashSet();
        // Posing a model made of just the head gives positions indexed like head.Vertices, three
        // values per vertex.
        var posedHead = ModelPose.Pose(
            new WrsModel
            {
                Body = model.Body, BodyInverseBind = model.BodyInverseBind,
                Texture = model.Texture, Pieces = [head],
            },
            bodyPose, clip, 0, new Start(new Vec3d(0, 0, 0), 0));
        var center = new Vec3d(0, 0, 0);
        int count = 0;
        // The loop stops at whichever runs out first, the vertex list or the posed positions.
        for (int v = 0; v < head.Vertices.Length && v * 3 + 2 < posedHead.Positions.Length; v++)
        {
            // A vertex qualifies only when its weights on those bones sum above 0.5: weights of
            // 0.3 and 0.3 qualify, a lone 0.5 does not. The negated form also skips a NaN sum.
            if (!(head.Skin[v].Where(s => bones.Contains(s.Bone)).Sum(s => s.Weight) > 0.5f))
                continue;
            center += new Vec3d(
                posedHead.Positions[v * 3], posedHead.Positions[v * 3 + 1],
                posedHead.Positions[v * 3 + 2]);
            count++;
        }
        return count > 0 ? center * (1.0 / count) : null;
    }

    /// <summary>Each wanted face or hand (its shift and pose number) drawn with <see cref="Render"/>.</summary>
    public static IEnumerable<((int Col, int N) Wanted, int[] Pixels)> Faces(
        WrsModel model, Clip stance, IEnumerable<(int Col, int N)> wanted, int size)
        => wanted.Select(w => (w, Render(model, stance, w.Col, w.N, size)));

    /// <summary>
    /// Draws one body part with a single pose code written into the packed word. For the face shift
    /// it draws the whole model through Shot's camera; for any other shift it draws only the pieces
    /// rigged to that shift, framed around them.
    /// </summary>
    public static int[] Render(
        WrsModel model, Clip stance, int shift, int pose, int size)
    {
        const uint statePose = (1u << 20) | (1u << 15) | (1u << 10);
        // & binds tighter than |, so the 5-bit field at shift is cleared before pose is written
        // into it; for shift 15 and pose 3 the 1 at bit 15 is cleared and 3 << 15 is set, giving
        // 0x118400.
        uint word = statePose
            & ~(0x1Fu << shift) | (uint)(pose << shift);
        Clip held = new()
        {
            LastFrame = stance.LastFrame,
            PoseWords = [(0, word)],
            Rotations = stance.Rotations,
            Positions = stance.Positions,
        };
        Start standing = new(new Vec3d(0, 0, 0), 0);
        int[] pixels = new int[size * size];
        // This path draws straight at the final size with an 18-degree field and no downsampling.
        if (shift == PoseWords.Face)
        {
            // The whole posed model through the shift's own camera.
            var posed = ModelPose.Pose(model, held, 0, standing);
            var (point0, point2) = Shot(PoseEngine.Pose(model.Body, held, 0), shift);
            ModelRaster.Render(
                [posed],
                Camera(point0, point2, size, size, 18),
                pixels,
                new float[size * size], size, size);
            return pixels;
        }
        var unposed = ModelPose.Pose(
            new WrsModel
            {
                Body = model.Body, BodyInverseBind = model.BodyInverseBind,
                Texture = model.Texture,
                Pieces = [.. model.Pieces.Where(p => p.Rig?.Shift == shift)],
            },
            held, 0, standing);
        int count = unposed.Positions.Length / 3;
        // With no matching pieces, the buffer is returned all zero.
        if (count == 0) return pixels;
        var center = new Vec3d(0, 0, 0);
        for (int i = 0; i < count; i++)
            center += new Vec3d(unposed.Positions[i * 3],
                unposed.Positions[i * 3 + 1], unposed.Positions[i * 3 + 2]);
        center *= 1.0 / count;
        // The radius is the farthest vertex's distance from the mean, and never below 0.5.
        double radius = 0.5;
        for (int i = 0; i < count; i++)
        {
            radius = Math.Max(radius, (new Vec3d(
                unposed.Positions[i * 3], unposed.Positions[i * 3 + 1],
                unposed.Positions[i * 3 + 2]) - center).Length);
        }
        var body = PoseEngine.Pose(model.Body, held, 0);
        // The line from point 13 to point 14 becomes the camera's up hint.
        var horizontal = Norm(body.Point(14) - body.Point(13));
        // A fixed front-side direction, made square to the line from
        // point 13 to point 14.
        var direction = new Vec3d(0.85, 0, 0.5);
        // Removing the component along horizontal makes the view direction perpendicular to it.
        direction = Norm(direction - horizontal * Dot(direction, horizontal));
        if (shift == PoseWords.RightHand)
        {
            var rest = PoseEngine.Build(model.Body, new BonePose?[model.Body.Count]);
            horizontal = Norm(Mirror(horizontal));
            direction = Norm(Mirror(direction));
            Vec3d Mirror(Vec3d v)
            {
                // v is carried from bone 13's current frame into the rest pose and mirrored in
                // world X there, then taken from bone 19's rest frame into its current frame.
                Vec3d local = FromLocal(ToLocal(v, body.World[13]), rest.World[13]);
                return FromLocal(ToLocal(new(-local.X, local.Y, local.Z),
                    rest.World[19]), body.World[19]);
            }
        }
        // 0.3141592653589793 is π/10, half the 36-degree field, so the part's sphere fits with a
        // 5% margin; radius 2 puts the eye 2.1 / tan 18° ≈ 6.46 from the center.
        var eye = center + direction * (radius * 1.05 / Math.Tan(0.3141592653589793));
        int render = size * 2;
        int[] renderPixels = new int[render * render];
        ModelRaster.Render(
            [unposed], Camera(eye, center, render, render, 36, horizontal),
            renderPixels,
            new float[render * render], render, render);
        ModelRaster.Downsample(renderPixels, render, pixels, size, size);
        return pixels;
    }

    /// <summary>The model posed by the clip at a frame, seen from the
    /// front-right and framed by its own bounds.</summary>
    public static int[] RenderBody(
        WrsModel model, Clip clip, double frame, int size)
    {
        var posed = ModelPose.Pose(
            model, clip, frame, new Start(new Vec3d(0, 0, 0), 0));
        int[] pixels = new int[size * size];
        int count = posed.Positions.Length / 3;
        if (count == 0) return pixels;
        double minX = double.MaxValue, minY = minX, minZ = minX;
        double maxX = double.MinValue, maxY = maxX, maxZ = maxX;
        for (int i = 0; i < count; i++)
        {
            double x = posed.Positions[i * 3], y = posed.Positions[i * 3 + 1],
                z = posed.Positions[i * 3 + 2];
            minX = Math.Min(minX, x); minY = Math.Min(minY, y); minZ = Math.Min(minZ, z);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); maxZ = Math.Max(maxZ, z);
        }
        var center = new Vec3d((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
        // The radius is half the box diagonal, never below 1.
        double radius = Math.Max(1, new Vec3d(maxX - minX, maxY - minY, maxZ - minZ).Length / 2);
        var direction = Norm(new Vec3d(0.55, 0.3, 1));
        // π/12 is half the 30-degree field; radius 1 gives a distance of 1.02 / tan 15° ≈ 3.81.
        double distance = radius * 1.02 / Math.Tan(0.2617993877991494);
        int render = size * 2;
        int[] renderPixels = new int[render * render];
        ModelRaster.Render(
            [posed], Camera(center + direction * distance, center, render, render, 30),
            renderPixels, new float[render * render],
            render, render);
        ModelRaster.Downsample(renderPixels, render, pixels, size, size);
        return pixels;
    }

    /// <summary>The model posed by the clip at a frame, turned
    /// <paramref name="angle"/> degrees about the vertical axis (0 = its
    /// front). Rectangular output, the same bounds framing as
    /// <see cref="RenderBody"/>.</summary>
    public static int[] RenderTurned(
        WrsModel model, Clip clip, double frame, double angle,
        int w, int h)
    {
        var posed = ModelPose.Pose(
            model, clip, frame, new Start(new Vec3d(0, 0, 0), 0));
        int[] pixels = new int[w * h];
        int count = posed.Positions.Length / 3;
        if (count == 0) return pixels;
        double minX = double.MaxValue, minY = minX, minZ = minX;
        double maxX = double.MinValue, maxY = maxX, maxZ = maxX;
        for (int i = 0; i < count; i++)
        {
            double x = posed.Positions[i * 3], y = posed.Positions[i * 3 + 1],
                z = posed.Positions[i * 3 + 2];
            minX = Math.Min(minX, x); minY = Math.Min(minY, y); minZ = Math.Min(minZ, z);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); maxZ = Math.Max(maxZ, z);
        }
        var center = new Vec3d((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
        double radius = Math.Max(1,
            new Vec3d(maxX - minX, maxY - minY, maxZ - minZ).Length / 2);
        double th = angle * Math.PI / 180;
        // Angle 0 looks from +Z and 90 from +X; the 0.18 lifts the eye a little above the center.
        var direction = Norm(new Vec3d(Math.Sin(th), 0.18, Math.Cos(th)));
        // Camera measures the field against h, so a wide output gets extra horizontal room beyond
        // the 1.08 margin.
        double distance = radius * 1.08 / Math.Tan(0.2617993877991494);
        int rw = w * 2, rh = h * 2;
        int[] renderPixels = new int[rw * rh];
        ModelRaster.Render(
            [posed], Camera(center + direction * distance, center, rw, rh, 30),
            renderPixels, new float[rw * rh], rw, rh);
        ModelRaster.Downsample(renderPixels, rw, pixels, w, h);
        return pixels;
    }

    /// <summary>
    /// Copies each row of w ints into the locked buffer at its RowBytes stride, which can be wider
    /// than w × 4 bytes; the pixels land as premultiplied BGRA.
    /// </summary>
    public static WriteableBitmap ToBitmap(int[] px, int w, int h)
    {
        var bitmap = new WriteableBitmap(new PixelSize(w, h), new Avalonia.Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var buffer = bitmap.Lock();
        for (int y = 0; y < h; y++)
            Marshal.Copy(px, y * w, buffer.Address + y * buffer.RowBytes, w);
        return bitmap;
    }

    /// <summary>The studio camera framing: its basis, its focal length in
    /// pixels and its pixel center.</summary>
    public static ViewCamera Camera(
        Vec3d eye, Vec3d at, int w, int h, double fov,
        Vec3d? upHint = null)
    {
        var forward = Norm(at - eye);
        // right = forward × hint and up = right × forward form an orthonormal basis; if forward is
        // parallel to the hint, the cross product is zero and Norm leaves it zero.
        var right = Norm(Cross(forward, upHint ?? new Vec3d(0, 1, 0)));
        var up = Cross(right, forward);
        // fov is the vertical field in degrees: h 200 with fov 30 gives 200 / (2 tan 15°) ≈ 373
        // pixels.
        double focal = h / (2 * Math.Tan(fov / 2 * Math.PI / 180));
        return new ViewCamera(eye, forward, right, up,
            focal, w / 2.0, h / 2.0);
    }

    /// <summary>
    /// Square form of the other ToBitmap, copying each row by stride the same way.
    /// </summary>
    public static WriteableBitmap ToBitmap(int[] px, int size)
    {
        var bitmap = new WriteableBitmap(
            new PixelSize(size, size), new Avalonia.Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var buffer = bitmap.Lock();
        for (int y = 0; y < size; y++)
            Marshal.Copy(px, y * size, buffer.Address + y * buffer.RowBytes, size);
        return bitmap;
    }

    static double Dot(Vec3d a, Vec3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    /// <summary>
    /// Each row is normalized so that a scaled bone matrix still yields unit axes.
    /// </summary>
    static Vec3d Row(Mat4 m, int r) => Norm(new(m[r, 0], m[r, 1], m[r, 2]));
    /// <summary>
    /// The rows act as the frame's axes: ToLocal projects onto them and FromLocal recombines them,
    /// and the two invert each other when the rows are orthonormal.
    /// </summary>
    static Vec3d ToLocal(Vec3d v, Mat4 m) => new(Dot(v, Row(m, 0)), Dot(v, Row(m, 1)), Dot(v, Row(m, 2)));
    static Vec3d FromLocal(Vec3d l, Mat4 m) => Row(m, 0) * l.X + Row(m, 1) * l.Y + Row(m, 2) * l.Z;
    /// <summary>
    /// Vectors shorter than 1e-12 come back unchanged instead of being divided by their length.
    /// </summary>
    static Vec3d Norm(Vec3d v) => v.Length < 1e-12 ? v : v * (1 / v.Length);
    static Vec3d Cross(Vec3d a, Vec3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
