using System.Text;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>
/// The menus' pictures and words as the linked game holds them: a picture is the GS uploads of a DATA.BIN chunk read
/// through its TEX0, words are strings of the executable. Not thread-safe: callers lock on it.
/// </summary>
public sealed class MenuGamePictures(Game game)
{
    /// <summary>The executable's addresses less its file offsets.</summary>
    private const int ElfDelta = 0x0FF000;

    private readonly Dictionary<int, (GsMemory Memory, List<GsMemory.Upload> Uploads)> _chunks = [];

    private (GsMemory Memory, List<GsMemory.Upload> Uploads)? Chunk(int index)
    {
        if (_chunks.TryGetValue(index, out var held)) return held;
        byte[] data;
        try { data = game.Chunk(index); }
        catch (FormatError) { return null; }
        var memory = new GsMemory();
        memory.Write(data);
        return _chunks[index] = (memory, GsMemory.Scan(data));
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

    /// <summary>A 32-bit upload of a chunk as a picture of its own: (width, height, ARGB pixels).</summary>
    private (int w, int h, int[] pixels)? Upload(int chunk, int slot)
    {
        if (Chunk(chunk) is not { } c) return null;
        var pictures = c.Uploads.Where(u => u.Psm == GsMemory.PsmCt32 && !u.IsClut).ToList();
        if (slot < 0 || slot >= pictures.Count) return null;
        var u = pictures[slot];
        var tex0 = new GsMemory.Tex0(u.Dbp, u.Dbw, u.Psm, true, 0, 0, 0);
        return (u.Width, u.Height, c.Memory.Read(tex0, u.X, u.Y, u.Width, u.Height));
    }

    /// <summary>A gallery photograph by its key, "chunk:picture".</summary>
    public (int w, int h, int[] pixels)? Photo(string key)
        => key.Split(':') is [var c, var s] && int.TryParse(c, out var chunk) && int.TryParse(s, out var slot)
            ? Upload(chunk, slot) : null;

    /// <summary>One picture of a gallery's thumbnail grid.</summary>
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
