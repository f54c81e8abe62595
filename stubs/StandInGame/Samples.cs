// The stand-in game's sample inputs (samples/ beside files/): plain stand-ins for files a user brings to the tool's
// self-tests, made from the stand-in game's own content. arena/defjam.arena with "defjam textures" (a DJARENA1 model,
// as the Blender plugin exports one, of venue 10 with its lights), wrestler/briggs.wrs with "briggs textures" and
// wrestler/render.png (a model and a render), mods/ (the eight test mods --selftest-projectlist names), and
// menu-theme/ (a menu theme's menus folder, for --selftest-menus).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Alrovio.StandIn;

static class Samples
{
    public static void Write(string folder, byte[] wrs, Func<int, (byte[] Scene, byte[] Textures)> venue)
    {
        byte[] arena = Arena(10, venue(10));
        byte[] render = Png(128, 256, (x, y) => y < 40 ? 0x303030 : Math.Abs(x - 64) < 20 + y / 12 ? 0xB07850 : 0x202040);
        byte[] skin = Png(16, 32, (x, y) => y >= 16 ? new[] { 0, 0xB07850, 0x8A5A3A, 0xF0F0F0, 0x803030, 0 }[x / 3]   // as the model's page
            : (x / 4 + y / 4) % 2 == 0 ? 0xB07850 : 0x8A5A3A);
        byte[] floor = Png(8, 8, (x, y) => (x + y) % 2 == 0 ? 0x8B8B00 : 0x454500);
        Put(Path.Combine(folder, "arena", "defjam.arena"), arena);
        Put(Path.Combine(folder, "arena", "defjam textures", "@0000.png"), floor);
        Put(Path.Combine(folder, "wrestler", "briggs.wrs"), wrs);
        Put(Path.Combine(folder, "wrestler", "briggs textures", "skin.png"), skin);
        Put(Path.Combine(folder, "wrestler", "render.png"), render);

        // The test mods: two wrestlers new to the game, one in S-WORD's place with an attire more, two arenas in new
        // places, two music themes and a menu theme.
        string mods = Path.Combine(folder, "mods");
        void Wrestler(string mod, string name, int attires)
        {
            for (int n = 1; n <= attires; n++)
            {
                string at = Path.Combine(mods, mod, "wrestlers", name, "attires", n.ToString());
                // An attire after the first is named as its own (KATANA II), as the test mods' attires are.
                string shown = n == 1 ? name : name + " " + new string('I', n);
                Put(Path.Combine(at, "wrestler.json"), Encoding.UTF8.GetBytes($"{{\n  \"format\": 1,\n  \"profile\": {{ \"name\": \"{shown}\", \"full name\": \"{shown}\" }}\n}}\n"));
                Put(Path.Combine(at, "model.wrs"), wrs);
                Put(Path.Combine(at, "textures", "skin.png"), skin);
                Put(Path.Combine(at, "render.png"), render);
            }
        }
        void Arena2(string mod, string name, int from)
        {
            string at = Path.Combine(mods, mod, "arenas", name);
            Put(Path.Combine(at, "model.arena"), Arena(from, venue(from)));
            Put(Path.Combine(at, "textures", "@0000.png"), floor);
            Put(Path.Combine(at, "arena.json"), Encoding.UTF8.GetBytes($"{{\n  \"format\": 1,\n  \"name\": \"{name}\"\n}}\n"));
        }
        void Mod(string mod, string id, string category, string what)
        {
            Put(Path.Combine(mods, mod, "mod.json"), Encoding.UTF8.GetBytes(
                $"{{\n  \"name\": \"{mod}\",\n  \"id\": \"{id}\",\n  \"category\": \"{category}\",\n  \"author\": \"stand-in\",\n  \"version\": \"1.0\",\n  \"description\": \"\",\n  {what}\n}}\n"));
        }
        Mod("Katana", "katana", "Wrestlers", "\"replace\": { \"wrestlers\": { \"S-WORD\": \"wrestlers/KATANA\" } }");
        Wrestler("Katana", "KATANA", 2);
        Mod("Ronin", "ronin", "Wrestlers", "\"new\": { \"wrestlers\": [ \"wrestlers/RONIN\" ] }");
        Wrestler("Ronin", "RONIN", 1);
        Mod("Ronin Two", "ronin-two", "Wrestlers", "\"new\": { \"wrestlers\": [ \"wrestlers/RONIN II\" ] }");
        Wrestler("Ronin Two", "RONIN II", 1);
        Mod("Stage Test", "stage-test", "Arenas", "\"new\": { \"arenas\": [ \"arenas/DRAGON COPY\" ] }");
        Arena2("Stage Test", "DRAGON COPY", 4);
        Mod("Stage Two", "stage-two", "Arenas", "\"new\": { \"arenas\": [ \"arenas/GRIM COPY\" ] }");
        Arena2("Stage Two", "GRIM COPY", 3);
        foreach (var (mod, id) in new[] { ("Song Theme", "song-theme"), ("Song Theme Two", "song-theme-two") })
        {
            Mod(mod, id, "Music", "\"music\": { \"format\": 1, \"list\": \"music/music.json\" }");
            // Each replaces one song (Party Up) with a file of its own: an MP3 frame header, heard through FFmpeg only.
            Put(Path.Combine(mods, mod, "music", "music.json"), Encoding.UTF8.GetBytes("{\n  \"format\": 1,\n  \"songs\": { \"party-up\": { \"file\": \"party-up.mp3\" } },\n  \"3-on-1\": null,\n  \"song box\": true\n}\n"));
            Put(Path.Combine(mods, mod, "music", "party-up.mp3"), [0xff, 0xfb, 0x90, 0x00]);
        }
        Mod("Song Box Test", "song-box-test", "Menus", "\"menus\": { \"format\": 1, \"shared\": \"menus/shared.json\" }");
        Put(Path.Combine(mods, "Song Box Test", "menus", "shared.json"), Encoding.UTF8.GetBytes("{\n  \"format\": 1\n}\n"));
        // A menu theme someone made (the menus folder of a .alrovio, for --selftest-menus): a 16:9 backdrop.
        Put(Path.Combine(folder, "menu-theme", "menus", "shared.json"), Encoding.UTF8.GetBytes(
            "{\n  \"format\": 1,\n  \"pieces\": { \"backdrop.background\": { \"shape\": \"16:9\" } }\n}\n"));
    }

    static void Put(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>A DJARENA1 model: the venue at 0x0C, the scene's offset and size at 0x10, the textures' at 0x18 (no crowd).</summary>
    internal static byte[] Arena(int venue, (byte[] Scene, byte[] Textures) parts)
    {
        var (scene, textures) = parts;
        int tex = 64 + (scene.Length + 15 & ~15);
        var b = new byte[tex + textures.Length];
        "DJARENA1"u8.CopyTo(b);
        Body.Put(b, 12, venue); Body.Put(b, 16, 64); Body.Put(b, 20, scene.Length); Body.Put(b, 24, tex); Body.Put(b, 28, textures.Length);
        scene.CopyTo(b, 64);
        textures.CopyTo(b, tex);
        return b;
    }

    /// <summary>A PNG: 8-bit RGB, one zlib stream, no filter.</summary>
    internal static byte[] Png(int w, int h, Func<int, int, int> rgb)
    {
        var raw = new byte[h * (1 + 3 * w)];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int c = rgb(x, y), o = y * (1 + 3 * w) + 1 + 3 * x;
                (raw[o], raw[o + 1], raw[o + 2]) = ((byte)(c >> 16), (byte)(c >> 8), (byte)c);
            }
        using var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal)) zs.Write(raw);
        var head = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(head, w); BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(4), h);
        head[8] = 8; head[9] = 2;
        using var png = new MemoryStream();
        png.Write([0x89, .. "PNG\r\n"u8, 0x1A, (byte)'\n']);
        foreach (var (type, data) in new[] { ("IHDR", head), ("IDAT", z.ToArray()), ("IEND", Array.Empty<byte>()) })
        {
            byte[] chunk = [.. Encoding.ASCII.GetBytes(type), .. data];
            png.Write(Be(data.Length)); png.Write(chunk); png.Write(Be((int)Crc(chunk)));
        }
        return png.ToArray();
    }

    static byte[] Be(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); return b; }

    static uint Crc(byte[] data)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte d in data)
        {
            c ^= d;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
