// The stand-in game's pictures, venues and cameras: GS uploads (as SkinTexture and ArenaRing find them), the twelve
// venues' scene and texture chunks (a floor and the lights' slots), and the camera PAK (chunk 125: twelve fly-ins,
// then the moves' cameras). Layouts as the readers in Core and the App take them: ArenaRing.ReadGameWhole the scenes,
// the App's ArenaLightsFile the light sets, Game.Camera the camera PAK.
using System.Buffers.Binary;
using Alrovio.Core.MoveFormat;

namespace Alrovio.StandIn;

static class Pictures
{
    const int Ct32 = 0, T4 = 0x14;

    /// <summary>One GS upload: GIFtag, BITBLTBUF, TRXPOS, TRXREG, TRXDIR, the IMAGE GIFtag, then the data at +96.</summary>
    public static byte[] Upload(int block, int psm, int w, int h, byte[] data)
    {
        int qwords = (data.Length + 15) / 16;
        var b = new byte[96 + 16 * qwords];
        void U64(int o, ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(o), v);
        U64(0, 1 | 4UL << 60); U64(8, 0xEEEE);
        U64(16, (ulong)(uint)block << 32 | (ulong)(uint)Math.Max(1, w / 64) << 48 | (ulong)(uint)psm << 56); U64(24, 0x50);
        U64(40, 0x51);
        U64(48, (uint)w | (ulong)(uint)h << 32); U64(56, 0x52);
        U64(72, 0x53);
        U64(80, (uint)qwords | 2UL << 58);
        data.CopyTo(b, 96);
        return b;
    }

    /// <summary>A 4-bit picture and its 16-colour CLUT right after it (RGB colours, opaque).</summary>
    public static byte[] Indexed(int w, int h, Func<int, int, int> index, int[] colours)
    {
        var texels = new byte[w * h / 2];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                texels[(y * w + x) / 2] |= (byte)((index(x, y) & 15) << ((x & 1) * 4));
        return [.. Upload(0, T4, w, h, texels), .. Upload(0x100, Ct32, 8, 2, Rgba(Enumerable.Range(0, 16)
            .Select(i => i < colours.Length ? colours[i] : 0).ToArray()))];
    }

    /// <summary>A 32-bit picture.</summary>
    public static byte[] Direct(int block, int w, int h, Func<int, int, int> colour) =>
        Upload(block, Ct32, w, h, Rgba([.. Enumerable.Range(0, w * h).Select(i => colour(i % w, i / w))]));

    static byte[] Rgba(int[] rgb) =>
        [.. rgb.SelectMany(c => new[] { (byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)0x80 })];
}

static class Venues
{
    public const int Count = 12;
    /// <summary>Light sets per venue (as ArenaLightsFile.GameSetCounts).</summary>
    static readonly int[] LightSets = [7, 9, 6, 7, 10, 3, 7, 12, 2, 6, 7, 10];
    static readonly int[] Floors = [0x3A5FCD, 0x8B5A2B, 0x707070, 0x556B2F, 0x8B0000, 0x2F4F4F, 0x6A0DAD, 0x1E90FF, 0x191970, 0x8B8B00, 0xB22222, 0x202020];

    /// <summary>A venue's scene chunk: the object count, the rope spring at 16, the directory at 0x14 (id, offset
    /// from the entry's second word), then a Post (id 81, the floor: 4 vertices, 2 triangles, its TEX0) and the
    /// LIT block (id -2) with four empty slots a light set.</summary>
    public static byte[] Scene(int venue)
    {
        var post = new byte[16 + 64 * 4 + 12];
        Body.Put(post, 0, 4); Body.Put(post, 4, 2);
        BinaryPrimitives.WriteUInt64LittleEndian(post.AsSpan(8), 0xCC000000);   // 8×8 CT32 at block 0
        float[][] corners = [[-40, -40], [40, -40], [-40, 40], [40, 40]];
        for (int v = 0; v < 4; v++)
        {
            int o = 16 + 64 * v;
            Body.PutF(post, o, corners[v][0] / 10); Body.PutF(post, o + 4, corners[v][1] / 10);
            for (int c = 0; c < 4; c++) Body.PutF(post, o + 16 + 4 * c, 128);
            Body.PutF(post, o + 48, corners[v][0]); Body.PutF(post, o + 52, 10.5f); Body.PutF(post, o + 56, corners[v][1]);
        }
        ushort[] triangles = [0, 2, 1, 1, 2, 3];
        for (int t = 0; t < 6; t++) BinaryPrimitives.WriteUInt16LittleEndian(post.AsSpan(16 + 64 * 4 + 2 * t), triangles[t]);

        (int Id, byte[] Data)[] objects = [(81, post), (-2, Lit(venue))];
        int at = (0x14 + 8 * objects.Length + 15) & ~15;
        var scene = new byte[at + objects.Sum(o => (o.Data.Length + 15) & ~15)];
        Body.Put(scene, 0, objects.Length);
        Body.PutF(scene, 16, 0.75f);
        for (int g = 0; g < objects.Length; g++)
        {
            Body.Put(scene, 0x14 + 8 * g, objects[g].Id);
            Body.Put(scene, 0x18 + 8 * g, at - (0x18 + 8 * g));
            objects[g].Data.CopyTo(scene, at);
            at += (objects[g].Data.Length + 15) & ~15;
        }
        return scene;
    }

    /// <summary>A light: kind (0 directional, 1 point, 3 ambient), time, loop, start (counts, 120 a second), and its keys:
    /// frame, where it stands (not for ambient), colour 0-255, and for a point light the distances of full and no light.</summary>
    sealed record Light(int Kind, float Time, float Loop, float Start, float[][] Keys);

    /// <summary>The LIT block (id -2): four slots a light set, an offset to each light from its slot (-1 empty), the
    /// lights one after another. Each set: a point light over the ring, a directional one, an empty slot, the ambient.
    /// The Dragon House's first set lights the ring by a fire: a point light of 161 keys.</summary>
    static byte[] Lit(int venue)
    {
        var lights = new List<Light?>();
        for (int set = 0; set < LightSets[venue]; set++)
        {
            float r = 90 + 15 * ((venue + set) % 8), g = 80 + 10 * (set % 5), b = 200 - 12 * (venue % 9);
            Light point = venue == 4 && set == 0
                ? new(1, 0, 160 * 4, 0, [.. Enumerable.Range(0, 161).Select(k => new float[] { 4 * k, 0, 45 + k % 3, 0, 230, 120 + 37 * k % 60, 40, 30, 90 })])
                : new(1, 0, 160, 0, [[0, 10, 55, 10, r, g, b, 40, 100], [80, 10, 55, 10, b, r, g, 40, 100], [160, 10, 55, 10, r, g, b, 40, 100]]);
            lights.AddRange([point, new(0, 0, 0, 0, [[0, -0.4f, 1, 0.6f, 120, 120, 140]]), null, new(3, 0, 0, 0, [[0, 60 + 5 * set, 60, 70]])]);
        }
        int size = 12 + 4 * lights.Count + lights.Sum(l => l == null ? 0 : 20 + 4 * l.Keys.Sum(k => k.Length));
        var lit = new byte[size];
        "LIT "u8.CopyTo(lit);
        Body.Put(lit, 4, size - 8); Body.Put(lit, 8, lights.Count);
        int o = 12 + 4 * lights.Count;
        for (int i = 0; i < lights.Count; i++)
        {
            if (lights[i] is not { } l) { Body.Put(lit, 12 + 4 * i, -1); continue; }
            Body.Put(lit, 12 + 4 * i, o - (12 + 4 * i));
            Body.Put(lit, o, l.Kind); Body.PutF(lit, o + 4, l.Time); Body.PutF(lit, o + 8, l.Loop); Body.PutF(lit, o + 12, l.Start);
            Body.Put(lit, o + 16, l.Keys.Length);
            o += 20;
            foreach (float f in l.Keys.SelectMany(k => k)) { Body.PutF(lit, o, f); o += 4; }
        }
        return lit;
    }

    /// <summary>A venue's texture chunk: where the uploads start and their length, then one 8×8 CT32 floor at block 0.</summary>
    public static byte[] Textures(int venue)
    {
        byte[] floor = Pictures.Direct(0, 8, 8, (x, y) => (x + y) % 2 == 0 ? Floors[venue] : Floors[venue] / 2 & 0x7F7F7F);
        var chunk = new byte[16 + floor.Length];
        Body.Put(chunk, 0, 16); Body.Put(chunk, 4, floor.Length);
        floor.CopyTo(chunk, 16);
        return chunk;
    }

    /// <summary>Per venue: frames, keys and cut frames of its fly-in (a cut: two keys a frame apart).</summary>
    static readonly (int Frames, int Keys, int[] Cuts)[] FlyIns =
    [
        (520, 22, [174, 349]), (400, 6, [150, 240]), (450, 6, [112, 280]), (410, 6, [120, 220]),
        (500, 8, [120, 255, 375]), (420, 6, [150, 250]), (420, 6, [120, 270]), (450, 13, [140, 270]),
        (240, 12, []), (410, 4, [200]), (600, 6, [200, 400]), (599, 10, [89, 209, 314, 419]),
    ];

    /// <summary>The moves' cameras after the fly-ins: the intro's four corners, then the victory's.</summary>
    public const int IntroCamera = 12, VictoryCamera = 16;

    /// <summary>Chunk 125: a PAK of camera blocks (i32 frames, u32 keys, 36 bytes a key: frame, eye, looks at, roll, field of view).</summary>
    public static byte[] CameraPak()
    {
        var blocks = new List<byte[]?>();
        foreach (var (frames, keys, cuts) in FlyIns)
        {
            var at = new SortedSet<int> { 0, frames };
            foreach (int c in cuts) { at.Add(c); at.Add(c + 1); }
            while (at.Count < keys)
            {
                var (a, b) = at.Zip(at.Skip(1)).Where(p => p.Second - p.First > 4).MaxBy(p => p.Second - p.First);
                at.Add((a + b) / 2);
            }
            int shot = 0;
            blocks.Add(Block(frames, [.. at.Select(f =>
            {
                if (cuts.Contains(f - 1)) shot++;
                double turn = shot * Math.PI / 2 + f / (double)frames;
                return (f, Math.Round(60 * Math.Cos(turn)), 20 + shot * 4, Math.Round(60 * Math.Sin(turn)), 0, 12, 0);
            })]));
        }
        for (int corner = 0; corner < 4; corner++)
        {
            double x = corner is 0 or 3 ? 45 : -45, z = corner < 2 ? 45 : -45;
            blocks.Add(Block(240, [(0, x, 20, z, x / 2, 18, z / 2), (240, x / 2, 18, z / 2, 0, 16, 0)]));
        }
        blocks.Add(Block(60, [(0, 0, 25, -40, 0, 16, 0), (60, 20, 22, -30, 0, 16, 0)]));
        return Game.StandIn.Pak(blocks);
    }

    static byte[] Block(int frames, (int Frame, double X, double Y, double Z, double TX, double TY, double TZ)[] keys)
    {
        var b = new byte[8 + 36 * keys.Length];
        Body.Put(b, 0, frames); Body.Put(b, 4, keys.Length);
        for (int k = 0; k < keys.Length; k++)
        {
            int o = 8 + 36 * k;
            var key = keys[k];
            Body.Put(b, o, key.Frame);
            float[] v = [(float)key.X, (float)key.Y, (float)key.Z, (float)key.TX, (float)key.TY, (float)key.TZ, 0, 50];
            for (int i = 0; i < v.Length; i++) Body.PutF(b, o + 4 + 4 * i, v[i]);
        }
        return b;
    }
}
