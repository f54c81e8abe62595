using System.Text;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>
/// The menus' pictures and words as the linked game holds them: a picture is the GS uploads of a DATA.BIN chunk read
/// through its TEX0, words are strings of the executable; the galleries' thumbnails and photos are the uploads of the
/// entries of the galleries' chunk, a PAK. Not thread-safe: callers lock on it.
/// </summary>
public sealed class MenuGamePictures(Game game)
{
    /// <summary>The executable's addresses less its file offsets.</summary>
    private const int ElfDelta = 0x0FF000;

    /// <summary>The galleries' PAK: entry c the thumbnails of gallery chunk c, entry 5 + 24c + w the photo of window w
    /// (<see cref="MenuGalleries.Toc"/>).</summary>
    private const int GalleriesChunk = 310;

    private readonly Dictionary<(int, int), (GsMemory Memory, List<GsMemory.Upload> Uploads)?> _chunks = [];

    /// <summary>A chunk's uploads, or those of one entry of a chunk that is a PAK; null where the game hasn't it.</summary>
    private (GsMemory Memory, List<GsMemory.Upload> Uploads)? Chunk(int index, int entry = -1)
    {
        if (_chunks.TryGetValue((index, entry), out var held)) return held;
        byte[]? data;
        try { data = game.Chunk(index); }
        catch (FormatError) { return _chunks[(index, entry)] = null; }
        if (entry >= 0) data = Game.StandIn.Entry(data, .., entry);
        if (data is not { Length: > 0 }) return _chunks[(index, entry)] = null;
        var memory = new GsMemory();
        memory.Write(data);
        return _chunks[(index, entry)] = (memory, GsMemory.Scan(data));
    }

    /// <summary>A piece's picture, read with the TEX0 it's drawn with: (width, height, ARGB pixels); null where the game
    /// hasn't it.</summary>
    public (int w, int h, int[] pixels)? Picture(MenuPiece piece, ulong tex0)
    {
        if (piece.Source != "menus" || Chunk(piece.A) is not { } chunk) return null;
        var t = GsMemory.Tex0.From(tex0);
        var (u, v, r, b) = piece.Uv ?? (0, 0, 1 << (int)((tex0 >> 26) & 0xF), 1 << (int)((tex0 >> 30) & 0xF));
        int w = r - u, h = b - v;
        return w <= 0 || h <= 0 ? null : (w, h, chunk.Memory.Read(t, u, v, w, h));
    }

    /// <summary>A 32-bit upload of a galleries' entry as a picture of its own: (width, height, ARGB pixels).</summary>
    private (int w, int h, int[] pixels)? Upload(int entry, int slot)
    {
        if (Chunk(GalleriesChunk, entry) is not { } c) return null;
        var pictures = c.Uploads.Where(u => u.Psm == GsMemory.PsmCt32 && !u.IsClut).ToList();
        if (slot < 0 || slot >= pictures.Count) return null;
        var u = pictures[slot];
        var tex0 = new GsMemory.Tex0(u.Dbp, u.Dbw, u.Psm, true, 0, 0, 0);
        return (u.Width, u.Height, c.Memory.Read(tex0, u.X, u.Y, u.Width, u.Height));
    }

    /// <summary>A gallery photograph by its key: its entry (<see cref="MenuGalleries.Toc"/>), and ":turned" for a
    /// landscape one the game keeps stood up, turned back a quarter to the left.</summary>
    public (int w, int h, int[] pixels)? Photo(string key)
    {
        var parts = key.Split(':');
        if (!int.TryParse(parts[0], out var entry) || Upload(entry, 0) is not var (w, h, pixels)) return null;
        if (parts is not [_, "turned"]) return (w, h, pixels);
        var turned = new int[w * h];
        for (var y = 0; y < w; y++)
            for (var x = 0; x < h; x++)
                turned[y * h + x] = pixels[x * w + w - 1 - y];
        return (h, w, turned);
    }

    /// <summary>One picture of a gallery's thumbnail grid: gallery chunk <paramref name="chunk"/>'s thumbnail
    /// <paramref name="slot"/>.</summary>
    public (int[] pixels, int w, int h)? GalleryThumb(int chunk, int slot)
        => Upload(chunk, slot) is var (w, h, pixels) ? (pixels, w, h) : null;

    /// <summary>The words at an address of the executable; "" where there are none.</summary>
    public string Text(int a)
    {
        var elf = game.Elf.Span;
        int at = a - ElfDelta;
        if (at < 0 || at >= elf.Length) return "";
        int end = elf[at..].IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? elf[at..] : elf.Slice(at, end));
    }

    /// <summary>One letter of a menu font chunk as a 24 × 24 bitmap with its width; null where the font hasn't it.
    /// The letters are the chunk's 4-bit uploads after its palette, one per character from '!'.</summary>
    public (int limit, int[] bitmap)? Letter(int chunk, char c)
    {
        if (c < '!' || c > '~' || Chunk(chunk) is not { } font) return null;
        var letters = font.Uploads.Where(u => !u.IsClut).ToList();
        int i = c - '!';
        if (i >= letters.Count) return null;
        var u = letters[i];
        var tex0 = new GsMemory.Tex0(u.Dbp, u.Dbw, u.Psm, true, 0, 0, 0);
        var px = font.Memory.Read(tex0, u.X, u.Y, Math.Min(24, u.Width), Math.Min(24, u.Height));
        var bitmap = new int[24 * 24];
        int w = Math.Min(24, u.Width), limit = 0;
        for (var y = 0; y < Math.Min(24, u.Height); y++)
            for (var x = 0; x < w; x++)
                if ((bitmap[y * 24 + x] = (px[y * w + x] >>> 24) != 0 ? 1 : 0) != 0) limit = Math.Max(limit, x);
        return (limit, bitmap);
    }
}
