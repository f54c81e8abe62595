/*
 * Renders triangle lists into caller-owned colour and depth arrays of w*h entries. Render and
 * RenderArena reset the buffers, then draw in passes, opaque work before see-through or glowing
 * work, because only solid triangles write depth. Each triangle goes from DrawModel or DrawPart to
 * Triangle, which clips it at the near plane, and then to Fill, which projects, depth-tests and
 * shades its pixels. Downsample and Over are separate helpers that average a larger picture down
 * and stack one finished picture on another.
 */
using Alrovio.Core.Model;
using Alrovio.Core.Pose;

namespace Alrovio.App.Views;

/// <summary>
/// The software rasteriser behind every picture of a model or an arena: triangles through a
/// <see cref="ViewCamera"/> into a colour buffer of premultiplied 0xAARRGGBB pixels (Bgra8888 in
/// memory) and a depth buffer of distances along the camera's forward axis. Solid triangles are
/// depth-tested and written; see-through ones are blended over, glowing ones added on, neither
/// writing depth.
/// </summary>
public static class ModelRaster
{
    /// <summary>
    /// Camera-space distance along Forward below which corners are cut away, keeping Fill's divide
    /// by Z well away from zero.
    /// </summary>
    const double Near = 0.05;
    /// <summary>
    /// The texel used when a triangle has no texture; its top byte is full alpha, so untextured
    /// solid triangles pass the alpha test.
    /// </summary>
    const int Unpainted = unchecked((int)0xFFB4B4B8);

    /// <summary>Draws posed models on a clear (transparent) picture. With <paramref name="startDepth"/>
    /// (an arena's depth at the same size) they are hidden where what was drawn there stands in front.</summary>
    public static void Render(IReadOnlyList<PosedModel> models, ViewCamera cam, int[] color, float[] depth,
        int w, int h, float[]? startDepth = null)
    {
        Array.Clear(color, 0, w * h);
        // Copying the arena's depth lets its nearer surfaces hide the models; a missing or too
        // short array falls back to infinity, which hides nothing.
        if (startDepth != null && startDepth.Length >= w * h) Array.Copy(startDepth, depth, w * h);
        else Array.Fill(depth, float.PositiveInfinity, 0, w * h);
        var t = new Target(cam, color, depth, w, h);
        // Every model's solid triangles go before any translucent ones, so blended triangles land
        // over all solid pixels whatever the model order.
        foreach (var m in models) DrawModel(t, m, false);
        foreach (var m in models) DrawModel(t, m, true);
    }

    /// <summary>Draws an arena's room and its crowd over the background colour <paramref name="bg"/>.</summary>
    public static void RenderArena(ArenaRing arena, ViewCamera cam, int[] color, float[] depth, int w, int h, int bg)
    {
        Array.Fill(color, bg, 0, w * h);
        Array.Fill(depth, float.PositiveInfinity, 0, w * h);
        var t = new Target(cam, color, depth, w, h);
        // Order matters: the solid room, then the crowd, then the see-through and glow parts, so
        // nothing solid is painted over those blended pixels afterwards.
        foreach (var p in arena.Parts.Where(p => p.Blend == ArenaBlend.Solid)) DrawPart(t, p);
        foreach (var m in arena.Crowd) DrawModel(t, m, false);
        foreach (var m in arena.Crowd) DrawModel(t, m, true);
        foreach (var p in arena.Parts.Where(p => p.Blend == ArenaBlend.SeeThrough)) DrawPart(t, p);
        foreach (var p in arena.Parts.Where(p => p.Blend == ArenaBlend.Glow)) DrawPart(t, p);
    }

    /// <summary>Averages each <paramref name="factor"/> x <paramref name="factor"/> block of a big picture into one pixel.</summary>
    public static void Downsample(int[] big, int bigW, int[] small, int w, int h, int factor = 2)
    {
        int n = factor * factor;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int a = 0, r = 0, g = 0, b = 0;
                for (int dy = 0; dy < factor; dy++)
                {
                    // The big picture must be at least w*factor wide and h*factor tall. With
                    // factor 2, four pixels of alpha 255, 255, 0 and 0 sum to 510 and average to
                    // 127, because the division truncates.
                    int row = (y * factor + dy) * bigW + x * factor;
                    for (int dx = 0; dx < factor; dx++)
                    {
                        int c = big[row + dx];
                        a += (c >> 24) & 255; r += (c >> 16) & 255; g += (c >> 8) & 255; b += c & 255;
                    }
                }
                small[y * w + x] = (a / n) << 24 | (r / n) << 16 | (g / n) << 8 | b / n;
            }
    }

    /// <summary>Lays a premultiplied picture over another of the same size, in place.</summary>
    public static void Over(int[] top, int[] under)
    {
        for (int i = 0; i < top.Length && i < under.Length; i++)
        {
            int c = top[i], a = (c >> 24) & 255;
            // A transparent pixel leaves under as it is and an opaque one replaces it, so only
            // partial alpha needs Mix.
            if (a == 0) continue;
            if (a == 255) { under[i] = c; continue; }
            under[i] = Mix(c, under[i], 255 - a);
        }
    }

    sealed class Target(ViewCamera cam, int[] color, float[] depth, int w, int h)
    {
        public readonly ViewCamera Cam = cam;
        public readonly int[] Color = color;
        public readonly float[] Depth = depth;
        public readonly int W = w, H = h;
    }

    enum Mode { Solid, Blend, Add }

    /// <summary>A corner in camera space with what is carried across the triangle.</summary>
    struct Corner
    {
        public double X, Y, Z, U, V, R, G, B, A;
        public static Corner Lerp(Corner p, Corner q, double t) => new()
        {
            X = p.X + (q.X - p.X) * t, Y = p.Y + (q.Y - p.Y) * t, Z = p.Z + (q.Z - p.Z) * t,
            U = p.U + (q.U - p.U) * t, V = p.V + (q.V - p.V) * t,
            R = p.R + (q.R - p.R) * t, G = p.G + (q.G - p.G) * t, B = p.B + (q.B - p.B) * t, A = p.A + (q.A - p.A) * t,
        };
    }

    static Corner ToCamera(ViewCamera c, double x, double y, double z)
    {
        double dx = x - c.Eye.X, dy = y - c.Eye.Y, dz = z - c.Eye.Z;
        return new Corner
        {
            X = dx * c.Right.X + dy * c.Right.Y + dz * c.Right.Z,
            Y = dx * c.Up.X + dy * c.Up.Y + dz * c.Up.Z,
            Z = dx * c.Forward.X + dy * c.Forward.Y + dz * c.Forward.Z,
        };
    }

    static void DrawModel(Target t, PosedModel m, bool translucent)
    {
        var tri = m.Triangles;
        int split = Math.Clamp(m.FirstTranslucent, 0, tri.Length);
        // Indices before FirstTranslucent are opaque and those from it on translucent; the clamp
        // keeps an out-of-range split from indexing past the list.
        int from = translucent ? split : 0, to = translucent ? tri.Length : split;
        var f = t.Cam.Forward;
        Corner Make(int i)
        {
            var c = ToCamera(t.Cam, m.Positions[3 * i], m.Positions[3 * i + 1], m.Positions[3 * i + 2]);
            if (2 * i + 1 < m.Uvs.Length) { c.U = m.Uvs[2 * i]; c.V = m.Uvs[2 * i + 1]; }
            if (m.Light is { } l && 3 * i + 2 < l.Length) { c.R = l[3 * i]; c.G = l[3 * i + 1]; c.B = l[3 * i + 2]; }
            else
            {
                // Unlit: a light from the eye, so the shape reads.
                double nd = 3 * i + 2 < m.Normals.Length
                    ? Math.Abs(m.Normals[3 * i] * f.X + m.Normals[3 * i + 1] * f.Y + m.Normals[3 * i + 2] * f.Z) : 1;
                // Without per-corner light, brightness is 0.45 plus 0.55 times |normal·Forward|: a
                // face square to the view gives 1.0, an edge-on one 0.45, and a corner with no
                // normal 1.
                c.R = c.G = c.B = 0.45 + 0.55 * nd;
            }
            c.A = 1;
            return c;
        }
        // Stops at the last whole triple of indices; one or two trailing indices are ignored.
        for (int k = from; k + 2 < to; k += 3)
            Triangle(t, Make(tri[k]), Make(tri[k + 1]), Make(tri[k + 2]), m.Texture, translucent ? Mode.Blend : Mode.Solid);
    }

    static void DrawPart(Target t, ArenaPart p)
    {
        var mode = p.Blend switch { ArenaBlend.SeeThrough => Mode.Blend, ArenaBlend.Glow => Mode.Add, _ => Mode.Solid };
        Corner Make(int i)
        {
            var c = ToCamera(t.Cam, p.Positions[3 * i], p.Positions[3 * i + 1], p.Positions[3 * i + 2]);
            if (2 * i + 1 < p.Uvs.Length) { c.U = p.Uvs[2 * i]; c.V = p.Uvs[2 * i + 1]; }
            // Four colour values per corner, alpha included; without them the corner is opaque
            // white, so the texture shows unchanged.
            if (4 * i + 3 < p.Colors.Length) { c.R = p.Colors[4 * i]; c.G = p.Colors[4 * i + 1]; c.B = p.Colors[4 * i + 2]; c.A = p.Colors[4 * i + 3]; }
            else c.R = c.G = c.B = c.A = 1;
            return c;
        }
        var tri = p.Triangles;
        for (int k = 0; k + 2 < tri.Length; k += 3)
            Triangle(t, Make(tri[k]), Make(tri[k + 1]), Make(tri[k + 2]), p.Texture, mode);
    }

    /// <summary>Cuts a triangle at the near plane and draws what is left as one or two.</summary>
    static void Triangle(Target t, Corner a, Corner b, Corner c, SkinTexture? tex, Mode mode)
    {
        if (a.Z >= Near && b.Z >= Near && c.Z >= Near) { Fill(t, a, b, c, tex, mode); return; }
        // Wholly behind the near plane, so there is nothing to draw.
        if (a.Z < Near && b.Z < Near && c.Z < Near) return;
        Span<Corner> poly = stackalloc Corner[4];
        int n = 0;
        Corner[] src = [a, b, c];
        // Walks each edge, keeping corners in front and adding the point where the edge crosses
        // Near. One corner behind yields four corners and two triangles; two behind yields three
        // corners and one triangle.
        for (int i = 0; i < 3; i++)
        {
            var p = src[i]; var q = src[(i + 1) % 3];
            if (p.Z >= Near) poly[n++] = p;
            if (p.Z >= Near != q.Z >= Near) poly[n++] = Corner.Lerp(p, q, (Near - p.Z) / (q.Z - p.Z));
        }
        for (int i = 1; i + 1 < n; i++) Fill(t, poly[0], poly[i], poly[i + 1], tex, mode);
    }

    static void Fill(Target t, Corner a, Corner b, Corner c, SkinTexture? tex, Mode mode)
    {
        var cam = t.Cam;
        // Perspective projection: x grows with Right, and y is flipped because screen rows grow
        // downward.
        double ax = cam.CentreX + a.X / a.Z * cam.Focal, ay = cam.CentreY - a.Y / a.Z * cam.Focal;
        double bx = cam.CentreX + b.X / b.Z * cam.Focal, by = cam.CentreY - b.Y / b.Z * cam.Focal;
        double cx = cam.CentreX + c.X / c.Z * cam.Focal, cy = cam.CentreY - c.Y / c.Z * cam.Focal;
        // Twice the signed screen area; a near-zero value means a degenerate or edge-on triangle,
        // which is skipped. The sign divides out of the weights, so both windings fill and no face
        // is culled.
        double area = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        if (Math.Abs(area) < 1e-9) return;
        int x0 = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
        int x1 = Math.Min(t.W - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
        int y0 = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
        int y1 = Math.Min(t.H - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
        if (x0 > x1 || y0 > y1) return;
        double ia = 1 / a.Z, ib = 1 / b.Z, ic = 1 / c.Z, inv = 1 / area;
        for (int y = y0; y <= y1; y++)
        {
            double py = y + 0.5;
            for (int x = x0; x <= x1; x++)
            {
                double px = x + 0.5;
                // Barycentric weights at the pixel centre; a negative weight puts the pixel
                // outside the triangle.
                double wa = ((bx - px) * (cy - py) - (by - py) * (cx - px)) * inv;
                double wb = ((cx - px) * (ay - py) - (cy - py) * (ax - px)) * inv;
                double wc = 1 - wa - wb;
                if (wa < 0 || wb < 0 || wc < 0) continue;
                // 1/z, not z, is linear across the screen, so it is interpolated and then inverted
                // to get the depth.
                double iz = wa * ia + wb * ib + wc * ic;
                float z = (float)(1 / iz);
                int at = y * t.W + x;
                // Every mode is depth-tested, so translucent and glowing triangles hide behind
                // solid ones even though they never write depth.
                if (z >= t.Depth[at]) continue;
                // Perspective-correct weights for colour, alpha and texture coordinates.
                double ka = wa * ia / iz, kb = wb * ib / iz, kc = wc * ic / iz;
                double r = ka * a.R + kb * b.R + kc * c.R, g = ka * a.G + kb * b.G + kc * c.G, bl = ka * a.B + kb * b.B + kc * c.B;
                double al = ka * a.A + kb * b.A + kc * c.A;
                int texel = tex == null ? Unpainted : Sample(tex, ka * a.U + kb * b.U + kc * c.U, ka * a.V + kb * b.V + kc * c.V);
                double ta = ((texel >> 24) & 255) / 255.0 * Math.Min(al, 1);
                // Solid triangles are alpha-tested rather than blended: texels below half alpha
                // are dropped, and on CutOut textures anything short of 0.99.
                if (mode == Mode.Solid && (ta < 0.5 || (tex?.CutOut == true && ta < 0.99))) continue;
                // Texel channels are scaled by the interpolated light and clamped to a byte.
                int R = Math.Clamp((int)(((texel >> 16) & 255) * r), 0, 255);
                int G = Math.Clamp((int)(((texel >> 8) & 255) * g), 0, 255);
                int B = Math.Clamp((int)((texel & 255) * bl), 0, 255);
                switch (mode)
                {
                    case Mode.Solid:
                        t.Color[at] = unchecked((int)0xFF000000) | R << 16 | G << 8 | B;
                        t.Depth[at] = z;
                        break;
                    case Mode.Blend:
                        int A = (int)(ta * 255);
                        if (A == 0) break;
                        // Premultiplies the colour by A, then lays it over what is already there
                        // with Mix.
                        t.Color[at] = Mix(A << 24 | (R * A / 255) << 16 | (G * A / 255) << 8 | B * A / 255, t.Color[at], 255 - A);
                        break;
                    default:
                        int d = t.Color[at];
                        // Glow keeps the existing alpha and adds colour weighted by alpha, capping
                        // each channel at 255.
                        t.Color[at] = (int)((uint)d & 0xFF000000) | Math.Min(255, ((d >> 16) & 255) + (int)(R * ta)) << 16
                            | Math.Min(255, ((d >> 8) & 255) + (int)(G * ta)) << 8 | Math.Min(255, (d & 255) + (int)(B * ta));
                        break;
                }
            }
        }
    }

    static int Sample(SkinTexture tex, double u, double v)
    {
        // Nearest texel with wrapping: on a 64-wide texture, u = 1.5 gives 32, and u = -0.25 gives
        // -16, which the next lines turn into 48.
        int x = (int)Math.Floor(u * tex.Width) % tex.Width, y = (int)Math.Floor(v * tex.Height) % tex.Height;
        if (x < 0) x += tex.Width;
        if (y < 0) y += tex.Height;
        return tex.Texels[y * tex.Width + x];
    }

    /// <summary>A premultiplied colour plus another kept at <paramref name="keep"/>/255.</summary>
    static int Mix(int top, int under, int keep)
    {
        // Each channel is top plus under scaled by keep/255, then capped: alpha 128 over 255 with
        // keep 127 gives 255.
        int a = Math.Min(255, ((top >> 24) & 255) + ((under >> 24) & 255) * keep / 255);
        int r = Math.Min(255, ((top >> 16) & 255) + ((under >> 16) & 255) * keep / 255);
        int g = Math.Min(255, ((top >> 8) & 255) + ((under >> 8) & 255) * keep / 255);
        int b = Math.Min(255, (top & 255) + (under & 255) * keep / 255);
        return a << 24 | r << 16 | g << 8 | b;
    }
}
