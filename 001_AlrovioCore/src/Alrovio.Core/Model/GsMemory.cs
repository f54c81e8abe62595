/*
 * Models the GS's 4 MiB local memory as one byte array. Scan finds upload set-ups in a raw stream,
 * and Write copies each upload's IMAGE payload into the array one texel at a time through Put.
 * Read later pulls a texture rectangle back out through Get, turns palette indexes into colours
 * from the CLUT, and converts everything to ARGB ints. Put and Get both place texels with the
 * per-format Addr functions. Each address is built from a page number (base pointer plus buffer
 * width), a block inside the page (a Block table) and an offset inside the block (a Column table),
 * wrapped to 4 MiB. _mem is the sole per-instance state, so an upload must be written before the
 * texture that uses it is read.
 */
using System.Buffers.Binary;

namespace Alrovio.Core.Model;

/// <summary>The GS's 4 MiB video memory: upload scanning and block-order rasterisation.</summary>
public sealed class GsMemory
{
    /// <summary>Pixel storage modes; everything else the games emit is unused here.</summary>
    public const int PsmCt32 = 0, PsmCt24 = 1, PsmCt16 = 2, PsmCt16S = 10,
        PsmT8 = 19, PsmT4 = 20, PsmT8H = 27, PsmT4HL = 36, PsmT4HH = 44;

    /// <summary>One GS host-to-local upload found in the stream.</summary>
    public readonly record struct Upload(
        int Offset,     // of the qword before BITBLTBUF within the block payload
        int Dbp,        // destination base pointer, in 256-byte units
        int Dbw,        // destination width in 64-pixel units
        int Psm,
        int X, int Y,   // destination rectangle
        int Width, int Height)
    {
        /// <summary>True for an upload that should become a palette, not a texture.</summary>
        public bool IsClut => Psm == PsmCt32 && Width * Height is 16 or 256;
    }

    /// <summary>Finds the BITBLTBUF/TRXPOS/TRXREG/TRXDIR register writes that are followed by an IMAGE packet.</summary>
    public static List<Upload> Scan(ReadOnlySpan<byte> d)
    {
        var found = new List<Upload>();
        // Tries every byte offset, not just qword boundaries. A match needs 96 bytes from i: the
        // qword at i, four data/address pairs at i+16..i+79 and the packet header at i+80..i+95.
        for (var i = 0; i + 96 <= d.Length; i++)
        {
            // Each pair holds 8 data bytes and then its register address, so the addresses 0x50,
            // 0x51, 0x52 and 0x53 must sit at i+24, i+40, i+56 and i+72, in that order.
            if (d[i + 24] != 0x50 || d[i + 40] != 0x51 || d[i + 56] != 0x52 || d[i + 72] != 0x53) continue;
            // Byte i+87 is the top byte of the following header's low qword. Bits 2–3 of that byte
            // are header bits 58–59, which must equal 2 (IMAGE), the same test Write applies to
            // each packet.
            if (((d[i + 87] >> 2) & 3) != 2) continue;
            // tag is the data of the 0x50 pair, bb of the 0x51 pair and tr of the 0x52 pair.
            var tag = BinaryPrimitives.ReadUInt64LittleEndian(d[(i + 16)..]);
            var bb = BinaryPrimitives.ReadUInt64LittleEndian(d[(i + 32)..]);
            var tr = BinaryPrimitives.ReadUInt64LittleEndian(d[(i + 48)..]);
            // Width sits in tr's low 12 bits and height at bits 32–43.
            var w = (int)(tr & 0xFFF);
            var h = (int)((tr >> 32) & 0xFFF);
            // A size of zero or above 2048 drops the match, so a chance byte pattern carrying a
            // nonsense size is not recorded.
            if (w is <= 0 or > 2048 || h is <= 0 or > 2048) continue;
            // From tag: Dbp at bits 32–45, Dbw at 48–53, Psm at 56–61. From bb: X at bits 32–42, Y
            // at 48–58.
            found.Add(new Upload(i, (int)((tag >> 32) & 0x3FFF), (int)((tag >> 48) & 0x3F),
                (int)((tag >> 56) & 0x3F), (int)((bb >> 32) & 0x7FF), (int)((bb >> 48) & 0x7FF), w, h));
        }
        // Results come in increasing offset order. The scan resumes at i+1, so it never skips past
        // an earlier match.
        return found;
    }

    /// <summary>Applies every upload found in the block to memory.</summary>
    public void Write(ReadOnlySpan<byte> block)
    {
        // Uploads are applied in stream order, so a later upload to the same memory overwrites an
        // earlier one.
        foreach (var u in Scan(block)) Write(block, u, u.Dbp);
    }

    /// <summary>Writes an upload located at an overridden base pointer (its data is what it is).</summary>
    public void Write(ReadOnlySpan<byte> block, Upload u, int dbp)
    {
        // A format Bits doesn't know gives 0, and the upload is skipped without touching memory.
        var bits = Bits(u.Psm);
        if (bits == 0) return;
        // Payload size in bytes, computed in long. Example: 16×16 at 4 bits gives 16*16*4/8 = 128
        // bytes.
        var total = (long)u.Width * u.Height * bits / 8;
        // The buffer starts zeroed, so if the block ends early the texels that never arrived are
        // written as 0.
        var data = new byte[total];
        long got = 0;
        // The IMAGE header sits 80 bytes after the match offset, where Scan checked it.
        var p = u.Offset + 80;
        // Gathers data across consecutive IMAGE packets until the full size is collected or no
        // whole header fits in the block.
        while (got < total && p + 16 <= block.Length)
        {
            var h = BinaryPrimitives.ReadUInt64LittleEndian(block[p..]);
            // The low 15 bits give how many 16-byte qwords follow this header.
            var nloop = (int)(h & 0x7FFF);
            // Only IMAGE-mode packets carry the upload's data.
            if ((h >> 58 & 3) != 2) break;
            // Copies the smallest of three amounts: what is still needed, what the packet
            // declares, and what the block holds after the header. Example: 128 needed and nloop
            // 10 (160 bytes) copies 128.
            var n = (int)Math.Min(total - got, Math.Min((long)nloop * 16, block.Length - p - 16));
            block.Slice(p + 16, n).CopyTo(data.AsSpan((int)got));
            got += n;
            // Steps past the declared packet size even when fewer bytes were copied, so the next
            // header is read after the whole packet.
            p += 16 + nloop * 16;
        }
        // A buffer width of 0 is treated as 1, so page rows still advance.
        var bw = Math.Max(1, u.Dbw);
        var i = 0;
        // Texels are consumed row by row, with i counting them through data. They are placed at
        // the rectangle origin under the dbp argument, not u.Dbp, which lets a caller relocate an
        // upload.
        for (var y = 0; y < u.Height; y++)
        for (var x = 0; x < u.Width; x++, i++)
            Put(dbp, bw, u.Psm, u.X + x, u.Y + y, Texel(data, u.Psm, i));
    }

    /// <summary>
    /// T8H and the two T4H modes count 8 and 4 bits in the upload stream, though Put stores them in
    /// the top byte of 32-bit words.
    /// </summary>
    static int Bits(int psm) => psm switch
    {
        PsmCt32 => 32,
        PsmCt24 => 24,
        PsmCt16 or PsmCt16S => 16,
        PsmT8 or PsmT8H => 8,
        PsmT4 or PsmT4HL or PsmT4HH => 4,
        _ => 0,
    };

    /// <summary>
    /// Returns texel i of the packed upload data, or 0 past its end. 24-bit texels take three
    /// bytes. At 4 bits an even i is the low nibble and an odd i the high one: i=5 is the high
    /// nibble of byte 2.
    /// </summary>
    static uint Texel(byte[] p, int psm, int i) => Bits(psm) switch
    {
        32 => (i * 4L + 3) < p.Length ? BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(i * 4)) : 0,
        24 => (i * 3L + 2) < p.Length ? (uint)(p[i * 3] | p[i * 3 + 1] << 8 | p[i * 3 + 2] << 16) : 0,
        16 => (i * 2L + 1) < p.Length ? BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(i * 2)) : 0u,
        8 => i < p.Length ? p[i] : 0u,
        _ => (i / 2) < p.Length ? (uint)((i & 1) != 0 ? p[i / 2] >> 4 : p[i / 2] & 0xF) : 0,
    };

    // The 4bpp column table, the only one built rather than written out.
    static readonly ushort[,] Column4 = MakeColumn4();

    /// <summary>
    /// Builds a 16×32 table of nibble offsets (0..511) inside a 256-byte block, indexed by
    /// [y&amp;15, x&amp;31] in Addr4.
    /// </summary>
    static ushort[,] MakeColumn4()
    {
        // Rows 8..15 repeat rows 0..7, 256 nibbles further on.
        int[][] a32 =
        [
            [0x00, 0x08, 0x20, 0x28, 0x40, 0x48, 0x60, 0x68, 0x02, 0x0A, 0x22, 0x2A, 0x42, 0x4A, 0x62, 0x6A,
             0x04, 0x0C, 0x24, 0x2C, 0x44, 0x4C, 0x64, 0x6C, 0x06, 0x0E, 0x26, 0x2E, 0x46, 0x4E, 0x66, 0x6E],
            [0x10, 0x18, 0x30, 0x38, 0x50, 0x58, 0x70, 0x78, 0x12, 0x1A, 0x32, 0x3A, 0x52, 0x5A, 0x72, 0x7A,
             0x14, 0x1C, 0x34, 0x3C, 0x54, 0x5C, 0x74, 0x7C, 0x16, 0x1E, 0x36, 0x3E, 0x56, 0x5E, 0x76, 0x7E],
            [0x41, 0x49, 0x61, 0x69, 0x01, 0x09, 0x21, 0x29, 0x43, 0x4B, 0x63, 0x6B, 0x03, 0x0B, 0x23, 0x2B,
             0x45, 0x4D, 0x65, 0x6D, 0x05, 0x0D, 0x25, 0x2D, 0x47, 0x4F, 0x67, 0x6F, 0x07, 0x0F, 0x27, 0x2F],
            [0x51, 0x59, 0x71, 0x79, 0x11, 0x19, 0x31, 0x39, 0x53, 0x5B, 0x73, 0x7B, 0x13, 0x1B, 0x33, 0x3B,
             0x55, 0x5D, 0x75, 0x7D, 0x15, 0x1D, 0x35, 0x3D, 0x57, 0x5F, 0x77, 0x7F, 0x17, 0x1F, 0x37, 0x3F],
            [0xC0, 0xC8, 0xE0, 0xE8, 0x80, 0x88, 0xA0, 0xA8, 0xC2, 0xCA, 0xE2, 0xEA, 0x82, 0x8A, 0xA2, 0xAA,
             0xC4, 0xCC, 0xE4, 0xEC, 0x84, 0x8C, 0xA4, 0xAC, 0xC6, 0xCE, 0xE6, 0xEE, 0x86, 0x8E, 0xA6, 0xAE],
            [0xD0, 0xD8, 0xF0, 0xF8, 0x90, 0x98, 0xB0, 0xB8, 0xD2, 0xDA, 0xF2, 0xFA, 0x92, 0x9A, 0xB2, 0xBA,
             0xD4, 0xDC, 0xF4, 0xFC, 0x94, 0x9C, 0xB4, 0xBC, 0xD6, 0xDE, 0xF6, 0xFE, 0x96, 0x9E, 0xB6, 0xBE],
            [0x81, 0x89, 0xA1, 0xA9, 0xC1, 0xC9, 0xE1, 0xE9, 0x83, 0x8B, 0xA3, 0xAB, 0xC3, 0xCB, 0xE3, 0xEB,
             0x85, 0x8D, 0xA5, 0xAD, 0xC5, 0xCD, 0xE5, 0xED, 0x87, 0x8F, 0xA7, 0xAF, 0xC7, 0xCF, 0xE7, 0xEF],
            [0x91, 0x99, 0xB1, 0xB9, 0xD1, 0xD9, 0xF1, 0xF9, 0x93, 0x9B, 0xB3, 0xBB, 0xD3, 0xDB, 0xF3, 0xFB,
             0x95, 0x9D, 0xB5, 0xBD, 0xD5, 0xDD, 0xF5, 0xFD, 0x97, 0x9F, 0xB7, 0xBF, 0xD7, 0xDF, 0xF7, 0xFF],
        ];
        // The second eight rows add 256: t[9,0] = 0x10 + 256 = 272.
        var t = new ushort[16, 32];
        for (var r = 0; r < 16; r++)
            for (var c = 0; c < 32; c++)
                t[r, c] = (ushort)(a32[r & 7][c] + (r >= 8 ? 256 : 0));
        return t;
    }

    // 32bpp: a 64x32 region, columns interleaved every eight texels.
    static readonly byte[,] Block32 =
    {
        { 0, 1, 4, 5, 16, 17, 20, 21 }, { 2, 3, 6, 7, 18, 19, 22, 23 },
        { 8, 9, 12, 13, 24, 25, 28, 29 }, { 10, 11, 14, 15, 26, 27, 30, 31 },
    };
    /// <summary>
    /// Column32 gives a word index inside an 8×8 block; Addr32 multiplies it by 4 for bytes.
    /// </summary>
    static readonly byte[,] Column32 =
    {
        { 0, 1, 4, 5, 8, 9, 12, 13 }, { 2, 3, 6, 7, 10, 11, 14, 15 },
        { 16, 17, 20, 21, 24, 25, 28, 29 }, { 18, 19, 22, 23, 26, 27, 30, 31 },
        { 32, 33, 36, 37, 40, 41, 44, 45 }, { 34, 35, 38, 39, 42, 43, 46, 47 },
        { 48, 49, 52, 53, 56, 57, 60, 61 }, { 50, 51, 54, 55, 58, 59, 62, 63 },
    };

    // 16bpp: a 64x64 region.
    static readonly byte[,] Block16 =
    {
        { 0, 2, 8, 10 }, { 1, 3, 9, 11 }, { 4, 6, 12, 14 }, { 5, 7, 13, 15 },
        { 16, 18, 24, 26 }, { 17, 19, 25, 27 }, { 20, 22, 28, 30 }, { 21, 23, 29, 31 },
    };
    /// <summary>
    /// Addr16 takes this table in place of Block16 when the format is PsmCt16S.
    /// </summary>
    static readonly byte[,] Block16S = // same shape with the halves swapped
    {
        { 0, 2, 16, 18 }, { 1, 3, 17, 19 }, { 8, 10, 24, 26 }, { 9, 11, 25, 27 },
        { 4, 6, 20, 22 }, { 5, 7, 21, 23 }, { 12, 14, 28, 30 }, { 13, 15, 29, 31 },
    };
    /// <summary>
    /// Indexed by [y&amp;1, x&amp;15], Column16 gives a halfword index in a 16×2 strip. Addr16 adds
    /// 64 bytes for each of the four strips in a block.
    /// </summary>
    static readonly byte[,] Column16 =
    {
        { 0, 2, 8, 10, 16, 18, 24, 26, 1, 3, 9, 11, 17, 19, 25, 27 },
        { 4, 6, 12, 14, 20, 22, 28, 30, 5, 7, 13, 15, 21, 23, 29, 31 },
    };

    // 8bpp: a 128x64 region, columns walk the texel-rows two at a time.
    static readonly byte[,] Column8 =
    {
        { 0, 4, 16, 20, 32, 36, 48, 52, 2, 6, 18, 22, 34, 38, 50, 54 },
        { 8, 12, 24, 28, 40, 44, 56, 60, 10, 14, 26, 30, 42, 46, 58, 62 },
        { 33, 37, 49, 53, 1, 5, 17, 21, 35, 39, 51, 55, 3, 7, 19, 23 },
        { 41, 45, 57, 61, 9, 13, 25, 29, 43, 47, 59, 63, 11, 15, 27, 31 },
        { 96, 100, 112, 116, 64, 68, 80, 84, 98, 102, 114, 118, 66, 70, 82, 86 },
        { 104, 108, 120, 124, 72, 76, 88, 92, 106, 110, 122, 126, 74, 78, 90, 94 },
        { 65, 69, 81, 85, 97, 101, 113, 117, 67, 71, 83, 87, 99, 103, 115, 119 },
        { 73, 77, 89, 93, 105, 109, 121, 125, 75, 79, 91, 95, 107, 111, 123, 127 },
        { 128, 132, 144, 148, 160, 164, 176, 180, 130, 134, 146, 150, 162, 166, 178, 182 },
        { 136, 140, 152, 156, 168, 172, 184, 188, 138, 142, 154, 158, 170, 174, 186, 190 },
        { 161, 165, 177, 181, 129, 133, 145, 149, 163, 167, 179, 183, 131, 135, 147, 151 },
        { 169, 173, 185, 189, 137, 141, 153, 157, 171, 175, 187, 191, 139, 143, 155, 159 },
        { 224, 228, 240, 244, 192, 196, 208, 212, 226, 230, 242, 246, 194, 198, 210, 214 },
        { 232, 236, 248, 252, 200, 204, 216, 220, 234, 238, 250, 254, 202, 206, 218, 222 },
        { 193, 197, 209, 213, 225, 229, 241, 245, 195, 199, 211, 215, 227, 231, 243, 247 },
        { 201, 205, 217, 221, 233, 237, 249, 253, 203, 207, 219, 223, 235, 239, 251, 255 },
    };

    // 4bpp: a 128x128 region.
    static readonly byte[,] Block4 =
    {
        { 0, 2, 8, 10 }, { 1, 3, 9, 11 }, { 4, 6, 12, 14 }, { 5, 7, 13, 15 },
        { 16, 18, 24, 26 }, { 17, 19, 25, 27 }, { 20, 22, 28, 30 }, { 21, 23, 29, 31 },
    };

    static int Addr32(int bp, int bw, int x, int y)
    {
        // bp counts 256-byte blocks, 32 per 8 KiB page, so bp>>5 is the page. A 32-bit page is
        // 64×32 texels, and bw pages make one row.
        var block = (bp >> 5) + (y >> 5) * bw + (x >> 6);
        var loc = (bp & 31) + Block32[(y >> 3) & 3, (x >> 3) & 7];
        // loc can pass 31 when bp isn't page aligned; loc>>5 carries into the next page. Example:
        // bp 0, bw 1, x 9, y 0 gives Block32[0,1] = 1 and Column32[0,1] = 1, so 256 + 4 = 260. The
        // mask wraps the result into 4 MiB.
        return ((block << 13) + ((loc >> 5) << 13) + (loc & 31) * 256
            + Column32[y & 7, x & 7] * 4) & 0x3FFFFF;
    }

    static int Addr16(int bp, int bw, int x, int y, byte[,] blocks)
    {
        // A 16-bit page is 64×64 texels split into 16×8 blocks, laid out by whichever table is
        // passed in.
        var block = (bp >> 5) + (y >> 6) * bw + (x >> 6);
        var loc = (bp & 31) + blocks[(y >> 3) & 7, (x >> 4) & 3];
        // Example: bp 0, x 0, y 2 lands in block 0, strip (2>>1)&3 = 1 and Column16[0,0] = 0,
        // giving byte 64.
        return ((block << 13) + ((loc >> 5) << 13) + (loc & 31) * 256
            + ((y >> 1) & 3) * 0x40 + Column16[y & 1, x & 15] * 2) & 0x3FFFFF;
    }

    static int Addr8(int bp, int bw, int x, int y)
    {
        // An 8-bit page is 128 texels wide, two 64-pixel bw units, so a row holds bw>>1 pages,
        // kept at least 1 for bw = 1.
        var block = (bp >> 5) + (y >> 6) * Math.Max(1, bw >> 1) + (x >> 7);
        // Its 16×16 blocks reuse the Block32 order, and Column8 gives the byte offset inside the
        // 256-byte block directly.
        var loc = (bp & 31) + Block32[(y >> 4) & 3, (x >> 4) & 7];
        return ((block << 13) + ((loc >> 5) << 13) + (loc & 31) * 256
            + Column8[y & 15, x & 15]) & 0x3FFFFF;
    }

    /// <summary>
    /// Returns a nibble address: 16384 nibbles per page, 512 per block. The 0x7FFFFF mask equals 4
    /// MiB of nibbles. Pages are 128×128 texels and blocks 32×16.
    /// </summary>
    static int Addr4(int bp, int bw, int x, int y)
    {
        var block = (bp >> 5) + (y >> 7) * Math.Max(1, bw >> 1) + (x >> 7);
        var loc = (bp & 31) + Block4[(y >> 4) & 7, (x >> 5) & 3];
        return ((block << 14) + ((loc >> 5) << 14) + (loc & 31) * 512
            + Column4[y & 15, x & 31]) & 0x7FFFFF;
    }

    // The 4 MiB of local memory every address wraps into.
    readonly byte[] _mem = new byte[0x400000];

    /// <summary>
    /// Stores one texel at its swizzled address; a format not listed writes nothing.
    /// </summary>
    void Put(int bp, int bw, int psm, int x, int y, uint v)
    {
        switch (psm)
        {
            case PsmCt32: BinaryPrimitives.WriteUInt32LittleEndian(_mem.AsSpan(Addr32(bp, bw, x, y)), v); break;
            case PsmCt24:
            {
                // CT24 writes three bytes and leaves the fourth alone, which is where T8H, T4HL
                // and T4HH keep their indexes.
                var a = Addr32(bp, bw, x, y);
                _mem[a] = (byte)v; _mem[a + 1] = (byte)(v >> 8); _mem[a + 2] = (byte)(v >> 16);
                break;
            }
            case PsmCt16 or PsmCt16S:
                BinaryPrimitives.WriteUInt16LittleEndian(_mem.AsSpan(Addr16(bp, bw, x, y,
                    psm == PsmCt16 ? Block16 : Block16S)), (ushort)v);
                break;
            case PsmT8: _mem[Addr8(bp, bw, x, y)] = (byte)v; break;
            case PsmT4:
            {
                var a = Addr4(bp, bw, x, y);
                // The byte is the nibble address halved; an even nibble address is the low half,
                // and the other half is kept.
                ref var b = ref _mem[a >> 1];
                b = (a & 1) == 0 ? (byte)((b & 0xF0) | (v & 15)) : (byte)((b & 0x0F) | ((v & 15) << 4));
                break;
            }
            // T8H puts its index in the top byte of the 32-bit word at the same texel position.
            case PsmT8H: _mem[Addr32(bp, bw, x, y) + 3] = (byte)v; break;
            case PsmT4HL: case PsmT4HH:
            {
                ref var b = ref _mem[Addr32(bp, bw, x, y) + 3];
                // T4HL uses that byte's low nibble and T4HH its high nibble, keeping the other
                // nibble.
                b = psm == PsmT4HL ? (byte)((b & 0xF0) | (v & 15)) : (byte)((b & 0x0F) | ((v & 15) << 4));
                break;
            }
        }
    }

    /// <summary>
    /// Reads one texel back with the same addressing as Put, returning 0 for a format not listed.
    /// </summary>
    uint Get(int bp, int bw, int psm, int x, int y)
    {
        switch (psm)
        {
            case PsmCt32: return BinaryPrimitives.ReadUInt32LittleEndian(_mem.AsSpan(Addr32(bp, bw, x, y)));
            // The top byte is masked off since it may hold data from the H formats.
            case PsmCt24: return BinaryPrimitives.ReadUInt32LittleEndian(_mem.AsSpan(Addr32(bp, bw, x, y))) & 0xFFFFFF;
            case PsmCt16 or PsmCt16S:
                return BinaryPrimitives.ReadUInt16LittleEndian(_mem.AsSpan(Addr16(bp, bw, x, y,
                    psm == PsmCt16 ? Block16 : Block16S)));
            case PsmT8: return _mem[Addr8(bp, bw, x, y)];
            case PsmT4:
            {
                var a = Addr4(bp, bw, x, y);
                return (uint)((a & 1) == 0 ? _mem[a >> 1] & 0xF : _mem[a >> 1] >> 4);
            }
            case PsmT8H: return _mem[Addr32(bp, bw, x, y) + 3];
            case PsmT4HL: return _mem[Addr32(bp, bw, x, y) + 3] & 0xFu;
            case PsmT4HH: return (uint)(_mem[Addr32(bp, bw, x, y) + 3] >> 4);
            default: return 0;
        }
    }

    /// <summary>
    /// Turns a GS word (red in the low byte) into ARGB. With tcc, alpha 128 counts as opaque: 0x40
    /// gives 64*255/128 = 127, and 0x81 and above clamp to 255. Without tcc, alpha is 255.
    /// </summary>
    static int Colour32(uint c, bool tcc) =>
        ((tcc ? Math.Min(255, ((int)(c >> 24) * 255) / 128) : 255) << 24) | ((int)c & 0xFF) << 16
        | (int)(c & 0xFF00) | (int)(c >> 16) & 0xFF;

    /// <summary>ABGR1555 into the same layout, the alpha bit taking TCC's key/opaque.</summary>
    static int Colour16(uint c, bool tcc) =>
        ((c & 0x8000) != 0 || !tcc ? 255 : 0) << 24 | ((int)c & 31) << 3 << 16
        | ((int)(c >> 5) & 31) << 3 << 8 | ((int)(c >> 10) & 31) << 3;

    /// <summary>Reads <c>w × h</c> texels of a texture out of memory as ARGB pixels.</summary>
    public int[] Read(Tex0 t, int u0, int v0, int w, int h)
    {
        // An indexed texture holds indexes into a palette read from the CLUT.
        int[]? palette = null;
        if (t.Indexed)
        {
            // T8 and T8H take 256 palette entries; the other indexed formats take 16.
            var n = t.Psm is PsmT8 or PsmT8H ? 256 : 16;
            palette = new int[n];
            for (var i = 0; i < n; i++)
            {
                // A 256-entry CLUT lies 16 wide in 8×2 groups: i=8 is at (0,1), i=16 at (8,0),
                // i=0x20 at (0,2). For 16 entries CSA chooses the group: Csa 3 and i 9 give (9,3).
                var cx = n == 256 ? (i & 7) | ((i & 0x10) >> 1) : (i & 7) | ((t.Csa & 1) << 3);
                var cy = n == 256 ? ((i & 0xE0) >> 4) | ((i & 8) >> 3) : (i >> 3) + (t.Csa >> 1) * 2;
                // The CLUT is read with buffer width 1. Any Cpsm other than CT16 or CT16S is read
                // as CT32.
                palette[i] = t.Cpsm is PsmCt16 or PsmCt16S
                    ? Colour16(Get(t.Cbp, 1, t.Cpsm, cx, cy), true)
                    : Colour32(Get(t.Cbp, 1, PsmCt32, cx, cy), true);
            }
        }
        // A texture width of 0 is treated as 1, as in Write.
        var tbw = Math.Max(1, t.Tbw);
        var px = new int[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // u0 and v0 shift the rectangle inside the texture, so a sub-area can be read.
                var v = Get(t.Tbp, tbw, t.Psm, u0 + x, v0 + y);
                // An index is taken modulo the palette length. CT24 texels are made opaque, since
                // their stored top byte isn't colour.
                px[y * w + x] = palette != null
                    ? palette[(long)v % palette.Length]
                    : t.Psm is PsmCt16 or PsmCt16S ? Colour16(v, t.Tcc)
                    : t.Psm == PsmCt24 ? Colour32(v | 0x80000000, false) : Colour32(v, t.Tcc);
            }
        // Pixels are row-major, w per row; w or h of 0 gives an empty array.
        return px;
    }

    /// <summary>The GS TEX0 register, decoded.</summary>
    public readonly record struct Tex0(
        int Tbp, int Tbw, int Psm, bool Tcc, int Cbp, int Cpsm, int Csa)
    {
        /// <summary>Splits one raw <c>TEX0_1</c> qword into its fields.</summary>
        public static Tex0 From(ulong v) => new(
            (int)(v & 0x3FFF),
            (int)((v >> 14) & 0x3F),
            (int)((v >> 20) & 0x3F),
            ((v >> 34) & 1) != 0,
            (int)((v >> 37) & 0x3FFF),
            (int)((v >> 51) & 0xF),
            (int)((v >> 56) & 0x1F));

        /// <summary>True when this texture is an array of palette indexes.</summary>
        public bool Indexed => Psm is PsmT4 or PsmT8 or PsmT8H or PsmT4HL or PsmT4HH;
    }
}
