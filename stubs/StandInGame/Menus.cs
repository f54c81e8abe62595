// The stand-in game's menus, where the tool's MenuGamePictures reads them: chunk 300 the menus' pictures (32-bit GS
// uploads, each at the texture page and size menus/menu_pieces.csv gives it: the tbp and uv columns), chunk 301 the
// menu font (its palette at block 0, then one 4-bit 24 × 24 letter a character from '!' to '~'), chunk 310 the
// galleries (a PAK: entry c the thumbnails of gallery chunk c, 24 uploads; entry 5 + 24c + w the photo of window w,
// the landscape ones stored turned), and the menus' words in the executable at the addresses the CSV's "a" column
// gives. Keep the three in step with menus/menu_pieces.csv and menus/menu_layout.csv of 002_AlrovioApp/resources.
using System.Text;
using Alrovio.Core.MoveFormat;

namespace Alrovio.StandIn;

static class Menus
{
    const int PicturesChunk = 300, FontChunk = 301, GalleriesChunk = 310, ElfDelta = 0x0FF000, Ct32 = 0, T4 = 0x14;

    /// <summary>The menus' pictures: piece, texture page, size, ARGB (alpha 255 opaque) by pixel.</summary>
    static readonly (string Piece, int Tbp, int W, int H, Func<int, int, uint> Colour)[] Pieces =
    [
        ("backdrop.background", 0x000, 64, 32, (x, y) => Mix(0xFF101848, 0xFF481850, y / 31.0) + ((x + y) % 16 < 2 ? 0x101010u : 0)),
        ("header.header-bar", 0x020, 64, 16, (x, y) => y >= 14 ? 0xFFF0C040 : Mix(0xFFA01818, 0xFF500808, y / 13.0)),
        ("title.logo", 0x040, 128, 32, (x, y) => Border(x, y, 128, 32, 3) ? 0xFFFFE080 : (x / 8 + y / 8) % 2 == 0 ? 0xFFE07010 : 0xFFC05008),
        ("select.frame", 0x080, 128, 64, (x, y) => Border(x, y, 128, 64, 4) ? 0xFFE0B020 : x < 64 ? 0x60204080u : 0x60802040u),
        ("stage.thumbnail-frame", 0x100, 64, 32, (x, y) => Border(x, y, 64, 32, 2) ? 0xFF40E040 : 0xFF205020),
        ("help.box", 0x120, 64, 16, (x, y) => Border(x, y, 64, 16, 1) ? 0xFFC0C0C0 : 0xC0202020u),
        ("buttons.cursor", 0x140, 16, 16, (x, y) => Math.Abs(y - 8) <= (15 - x) / 2 ? 0xFFFFD000 : 0),
        ("home.picture", 0x160, 64, 32, (x, y) => y > 20 + (x * 7 % 5) ? 0xFF302820 : x % 12 < 8 && y > 8 + x % 7 ? 0xFF806040 : 0xFF4070A0),
        ("hud.bar", 0x180, 64, 16, (x, y) => Border(x, y, 64, 16, 1) ? 0xFFFFFFFF : x < 44 ? 0xFF20C020 : 0xFFC02020),
        ("winner.banner", 0x1A0, 64, 16, (x, y) => Border(x, y, 64, 16, 2) ? 0xFF805000 : 0xFFFFC020),
        ("gallery.frame", 0x1C0, 64, 32, (x, y) => Border(x, y, 64, 32, 2) ? 0xFFFF80C0 : 0xFF401830),
        ("memory-card.icon", 0x1E0, 16, 16, (x, y) => x is > 2 and < 13 && y > 1 ? y < 6 && x > 8 ? 0xFF303030 : 0xFFB0B0B0 : 0),
        ("song-box.box", 0x200, 64, 16, (x, y) => Border(x, y, 64, 16, 1) ? 0xFFF0C040 : 0xD0101010u),
        ("popups.window", 0x220, 64, 32, (x, y) => Border(x, y, 64, 32, 2) ? 0xFF80A0E0 : y < 8 ? 0xE0304080u : 0xE0182040u),
    ];

    /// <summary>The menus' words: address, words.</summary>
    static readonly (int At, string Words)[] Words =
    [
        (0x200000, "MAIN MENU"), (0x200020, "PRESS START"), (0x200040, "BATTLE"), (0x200060, "STORY"),
        (0x200080, "OPTIONS"), (0x2000A0, "EXTRAS"), (0x2000C0, "SOUND"), (0x2000E0, "CONTROLLER"),
        (0x200100, "VOLUME"), (0x200120, "PLAYER 1"), (0x200140, "CHOOSE STAGE"), (0x200160, "PRESS X TO CHOOSE"),
        (0x200180, "PRESS O TO GO BACK"), (0x2001A0, "CHECKING THE MEMORY CARD"), (0x2001C0, "PLEASE WAIT"),
        (0x2001E0, "SAVING"), (0x200200, "NEW USER"), (0x200220, "LOAD USER"), (0x200240, "DELETE USER"),
        (0x200260, "HOME"), (0x200280, "THE LADDER"), (0x2002A0, "CHOOSE GALLERY"), (0x2002C0, "CHOOSE PHOTO"),
        (0x2002E0, "WINNER"), (0x200300, "RESUME"), (0x200320, "QUIT"),
        // The song box's three lines, at the song table's artist (+4), song (+44) and album (+74).
        (0x2613A4, "ARTIST"), (0x2613CC, "SONG"), (0x2613EA, "ALBUM"),
    ];

    /// <summary>The letters, 5 × 7, a hex byte a row (bit 4 the left column); lower case drawn as upper case.</summary>
    const string Glyphs =
        "A0E11111F111111 B1E11111E11111E C0E11101010110E D1E11111111111E E1F10101E10101F F1F10101E101010 " +
        "G0E11101711110F H1111111F111111 I0E04040404040E J0702020202120C K11121418141211 L1010101010101F " +
        "M111B1515111111 N11111915131111 O0E11111111110E P1E11111E101010 Q0E11111115120D R1E11111E141211 " +
        "S0F10100E01011E T1F040404040404 U1111111111110E V11111111110A04 W1111111515150A X11110A040A1111 " +
        "Y1111110A040404 Z1F01020408101F 00E11131519110E 1040C040404040E 20E11010204081F 31F02040201110E " +
        "402060A121F0202 51F101E0101110E 60608101E11110E 71F010204080808 80E11110E11110E 90E11110F01020C " +
        "!04040404040004 '04040800000000 .00000000000C0C ,000000000C0408 -0000001F000000 &0C12140815120D " +
        "?0E110102040004 :000C0C000C0C00 /00010204081000 %18190204081303 (02040808080402 )08040202020408 " +
        "+0004041F040400";

    public static void Write(IDictionary<int, byte[]> chunks, byte[] elf)
    {
        chunks[PicturesChunk] = [.. Pieces.SelectMany(p => Upload(p.Tbp, Ct32, p.W, p.H, Argb(p.W, p.H, p.Colour)))];
        chunks[FontChunk] = Font();
        chunks[GalleriesChunk] = Galleries();
        foreach (var (at, words) in Words) Encoding.Latin1.GetBytes(words).CopyTo(elf, at - ElfDelta);
    }

    static byte[] Font()
    {
        var rows = new Dictionary<char, int[]>();
        foreach (var g in Glyphs.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            rows[g[0]] = [.. Enumerable.Range(0, 7).Select(r => Convert.ToInt32(g.Substring(1 + 2 * r, 2), 16))];
        // Palette: 0 clear, 1 white.
        var clut = new byte[64];
        clut[4] = clut[5] = clut[6] = 0xFF; clut[7] = 0x80;
        var font = new List<byte>(Upload(0, Ct32, 8, 2, clut));
        for (char c = '!'; c <= '~'; c++)
        {
            // Each letter is three times the 5 × 7 dots, a row down, in its 24 × 24 cell.
            var texels = new byte[24 * 24 / 2];
            if (rows.TryGetValue(char.ToUpperInvariant(c), out var glyph))
                for (int y = 0; y < 21; y++)
                    for (int x = 0; x < 15; x++)
                        if ((glyph[y / 3] >> (4 - x / 3) & 1) != 0)
                            texels[((y + 1) * 24 + x) / 2] |= (byte)(1 << (x & 1) * 4);
            font.AddRange(Upload(0x20 + 2 * (c - '!'), T4, 24, 24, texels));
        }
        return [.. font];
    }

    /// <summary>The five galleries' thumbnails (16 × 22, cut at the corners) and the first four photos of gallery
    /// chunk 1 (24 × 32; window 1, one of the landscape ones, stored turned).</summary>
    static byte[] Galleries()
    {
        uint[] shades = [0xFFC04040, 0xFFC08040, 0xFF40A040, 0xFF4080C0, 0xFF8040C0];
        var entries = new byte[]?[5 + 24 * 5];
        for (int chunk = 0; chunk < 5; chunk++)
        {
            uint shade = shades[chunk];
            entries[chunk] = [.. Enumerable.Range(0, 24).SelectMany(slot => Upload(0x20 * slot, Ct32, 16, 22, Argb(16, 22, (x, y) =>
                (x is 0 or 15) && (y is 0 or 21) ? 0u : y > 16 - slot % 6 ? 0xFFF0E0D0 : shade)))];
        }
        for (int window = 0; window < 4; window++)
        {
            uint shade = shades[(window + 1) % 5];
            Func<int, int, uint> photo = (x, y) => Math.Abs(x - 12) + Math.Abs(y - 12) < 8 + window ? 0xFFF0D0B0 : y > 24 ? 0xFF303030 : shade;
            entries[5 + 24 + window] = window == 1
                ? Upload(0, Ct32, 24, 32, Argb(24, 32, (x, y) => photo(y, 23 - x)))    // turned: the landscape 32 × 24 stood up
                : Upload(0, Ct32, 24, 32, Argb(24, 32, photo));
        }
        return Game.StandIn.Pak(entries);
    }

    static bool Border(int x, int y, int w, int h, int t) => x < t || y < t || x >= w - t || y >= h - t;

    static uint Mix(uint a, uint b, double t)
    {
        uint Channel(int shift) => (uint)Math.Round(((a >> shift) & 0xFF) * (1 - t) + ((b >> shift) & 0xFF) * t) << shift;
        return 0xFF000000 | Channel(16) | Channel(8) | Channel(0);
    }

    /// <summary>ARGB pixels as the GS holds them: RGBA bytes, alpha 0x80 for opaque.</summary>
    static byte[] Argb(int w, int h, Func<int, int, uint> colour) =>
        [.. Enumerable.Range(0, w * h).SelectMany(i =>
        {
            uint c = colour(i % w, i / w);
            return new[] { (byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)((c >> 24) * 0x80 / 0xFF) };
        })];

    static byte[] Upload(int block, int psm, int w, int h, byte[] data) => StandIn.Pictures.Upload(block, psm, w, h, data);
}
