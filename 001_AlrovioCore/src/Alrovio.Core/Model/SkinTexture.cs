/*
 * Finds image uploads in a raw byte span by matching a fixed header pattern at every offset, then
 * decodes each texel upload, with the CLUT upload right after it, into ARGB ints. T4 and T8
 * uploads are looked up through the palette directly. CT32 uploads whose size fits whole 64 by 32
 * blocks are treated as swizzled index data and reordered by Unpack first. ReadAll collects every
 * texture it can decode, while Read returns only the first. Rows cuts a horizontal band out of a
 * decoded texture.
 */
using System.Buffers.Binary;

namespace Alrovio.Core.Model;

public sealed class SkinTexture
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int[] Texels { get; init; }
    public bool CutOut { get; init; }

    // T8 uploads pair with a 256 entry CT32 CLUT, T4 with a 16 entry one. Each upload is followed by its
    // CLUT, so pairing is by position.
    private const int PsmCt32 = 0, PsmT8 = 0x13, PsmT4 = 0x14;

    /// <summary>
    /// Texel data starts this many bytes after the header's first byte; Scan also needs this many
    /// bytes left so its header reads stay in range.
    /// </summary>
    private const int DataStart = 96;

    public static List<SkinTexture> ReadAll(ReadOnlySpan<byte> part)
    {
        List<SkinTexture> result = [];
        List<Upload> uploads = Scan(part);
        for (int i = 0; i < uploads.Count; ++i)
        {
            Upload texels = uploads[i];
            // A CLUT is never decoded as an image, and a texel upload without a CLUT right after
            // it is dropped.
            if (texels.IsClut || i + 1 >= uploads.Count || !uploads[i + 1].IsClut)
                continue;

            Upload clut = uploads[i + 1];
            if (texels.Offset + DataStart + texels.Bytes > part.Length
                || clut.Offset + DataStart + clut.Width * clut.Height * 4 > part.Length)
                continue;

            ReadOnlySpan<byte> pixels = part.Slice(texels.Offset + DataStart, texels.Bytes);
            ReadOnlySpan<byte> palette = part.Slice(clut.Offset + DataStart, clut.Width * clut.Height * 4);
            // The palette must hold at least 16 four-byte entries (64 bytes); otherwise the upload
            // is skipped.
            if (texels.IsPacked && palette.Length >= 64)
                result.Add(Packed(texels, pixels, palette));
            else if (texels.Psm is PsmT4 or PsmT8 && palette.Length >= 64)
                result.Add(Indexed(texels, pixels, palette));
        }

        return result;
    }

    // A contiguous band of rows.
    public SkinTexture Rows(int y, int height)
    {
        int[] texels = new int[Width * height];
        Array.Copy(Texels, y * Width, texels, 0, Width * height);
        return new SkinTexture { Width = Width, Height = height, Texels = texels, CutOut = CutOut };
    }

    /// <summary>
    /// A missing or out-of-range CLUT leaves an empty palette, which fails the 64-byte test, so
    /// that upload is passed over. CLUT uploads are tried too, but they are neither packed nor
    /// T4/T8, so they never decode. Returns null if nothing decodes.
    /// </summary>
    public static SkinTexture? Read(ReadOnlySpan<byte> part)
    {
        List<Upload> uploads = Scan(part);
        for (int i = 0; i < uploads.Count; ++i)
        {
            Upload texels = uploads[i];
            Upload? clut = i + 1 < uploads.Count && uploads[i + 1].IsClut ? uploads[i + 1] : null;
            if (texels.Offset + DataStart + texels.Bytes > part.Length)
                continue;

            ReadOnlySpan<byte> pixels = part.Slice(texels.Offset + DataStart, texels.Bytes);
            ReadOnlySpan<byte> palette = clut is { } l && l.Offset + DataStart + l.Width * l.Height * 4 <= part.Length
                ? part.Slice(l.Offset + DataStart, l.Width * l.Height * 4) : default;

            if (texels.IsPacked && palette.Length >= 64)
                return Packed(texels, pixels, palette);

            if (texels.Psm is PsmT4 or PsmT8 && palette.Length >= 64)
                return Indexed(texels, pixels, palette);
        }

        return null;
    }

    private readonly record struct Upload(int Offset, int Width, int Height, int Psm)
    {
        /// <summary>
        /// 16 or 256 entries, for example 16 by 16 or 8 by 2.
        /// </summary>
        public bool IsClut => Psm == PsmCt32 && Width * Height is 16 or 256;
        public bool IsPacked => Psm == PsmCt32 && !IsClut && Width % 64 == 0 && Height % 32 == 0;
        /// <summary>
        /// T4 holds two texels per byte; any other format gives 0 bytes.
        /// </summary>
        public int Bytes => Psm switch
        {
            PsmT8 => Width * Height,
            PsmCt32 => Width * Height * 4,
            PsmT4 => Width * Height / 2,
            _ => 0,
        };
    }

    /// <summary>
    /// Every byte offset is tested, so matches may overlap.
    /// </summary>
    private static List<Upload> Scan(ReadOnlySpan<byte> d)
    {
        List<Upload> uploads = [];
        for (int i = 0; i + DataStart <= d.Length; ++i)
        {
            if (d[i] != 1 || d[i + 7] != 0x40 || d[(i + 1)..(i + 7)].ContainsAnyExcept((byte)0))
                continue;

            if (d[i + 24] != 0x50 || d[i + 56] != 0x52)
                continue;

            // BITBLTBUF: destination pixel format at bit 56.
            int psm = (int)(BinaryPrimitives.ReadUInt64LittleEndian(d[(i + 16)..]) >> 56 & 0x3F)
                ,width = (int)(BinaryPrimitives.ReadUInt64LittleEndian(d[(i + 48)..])       & 0xFFF)
                ,height = (int)(BinaryPrimitives.ReadUInt64LittleEndian(d[(i + 48)..]) >> 32 & 0xFFF);

            // TRXREG: width << bit 0, height << bit 32.
            if (width is > 0 and <= 1024 && height is > 0 and <= 1024)
                uploads.Add(new(i, width, height, psm));
        }

        return uploads;
    }

    // GS alpha runs 0..0x80, with 0x80 read as opaque.
    private static byte Alpha(byte gs) => (byte)Math.Min(255, gs * 255 / 128);

    // A 256 entry CLUT is stored with bits 3 and 4 of the index swapped.
    private static int[] Palette(ReadOnlySpan<byte> clut, int count)
    {
        int[] palette = new int[count];
        for (int entry = 0; entry < count && entry * 4 + 3 < clut.Length; ++entry)
        {
            // Entry 8 goes to slot 16, entry 16 goes to slot 8, and entry 24 stays at 24. A CLUT
            // that is too short leaves the remaining slots 0.
            int at = count == 256 ? entry & 0xE7 | (entry & 8) << 1 | (entry & 0x10) >> 1 : entry;
            // Source bytes are R, G, B, A; the packed int is A, R, G, B from the high byte down.
            palette[at] = Alpha(clut[entry * 4 + 3]) << 24 | clut[entry * 4] << 16
                        | clut[entry * 4 + 1] << 8 | clut[entry * 4 + 2];
        }

        return palette;
    }

    private static SkinTexture Indexed(Upload texels, ReadOnlySpan<byte> pixels, ReadOnlySpan<byte> clut)
    {
        bool t8 = texels.Psm == PsmT8;
        int[] palette = Palette(clut, t8 ? 256 : 16);
        int[] decoded = new int[texels.Width * texels.Height];
        for (int i = 0; i < decoded.Length; ++i)
        {
            // In T4 the even texel takes the low nibble and the odd texel the high nibble.
            int entry = t8 ? pixels[i] : (i & 1) == 0 ? pixels[i >> 1] & 0xF : pixels[i >> 1] >> 4;
            decoded[i] = palette[entry];
        }

        return new()
        {
            Width = texels.Width,
            Height = texels.Height,
            Texels = decoded,
        };
    }

    private static SkinTexture Packed(Upload texels, ReadOnlySpan<byte> pixels, ReadOnlySpan<byte> clut)
    {
        // 1024 bytes is 256 entries, so the data is treated as T8; otherwise it is T4.
        bool t8 = clut.Length >= 1024;
        (int width, int height, int[] texture) = Unpack(pixels, texels.Width, texels.Height, t8, Palette(clut, t8 ? 256 : 16));
        return new() { Width = width, Height = height, Texels = texture };
    }

    public static (int Width, int Height, int[] Texels) Unpack(ReadOnlySpan<byte> pixels, int w, int h, bool t8, int[] pal)
    {
        // The 4wh source bytes become 2w by 2h texels for T8, or 2w by 4h for T4 (two per byte).
        // For example, w 64 and h 32 in T8 give 128 by 64.
        int width = w * 2, height = t8 ? h * 2 : h * 4;
        int[] texture = new int[width * height];
        for (int y = 0; y < height; ++y)
        {
            // Rows repeat in groups of 16. page picks the byte (T8) or the nibble (T4), and swap
            // flips bit 2 of the column on alternate row pairs.
            int within = y & 15, page = within >> 1 & 1, block = (within >> 2 << 1) | (within & 1),
                swap = (page ^ (within >> 2)) & 1;
            for (int x = 0; x < width; ++x)
            {
                int u, v, index;
                if (t8)
                {
                    u = (x >> 4 << 3) | ((x & 7) ^ (swap << 2));
                    v = (y >> 4 << 3) | block;
                    index = pixels[(v * w + u) * 4 + (page | ((x >> 3 & 1) << 1))];
                }
                else
                {
                    int b = x & 0x1F, half = x >> 5 & 3, nib = y >> 4 & 7;
                    u = (x >> 7) * 64 + nib * 8 + ((b & 7) ^ (swap << 2));
                    v = (y >> 7) * 32 + half * 8 + block;
                    index = pixels[(v * w + u) * 4 + (b >> 3)] >> (page << 2) & 0xF;
                }

                // The modulo wraps indices when a direct caller passes a palette shorter than 16
                // or 256 entries.
                texture[y * width + x] = pal[index % pal.Length];
            }
        }

        return (width, height, texture);
    }
}
