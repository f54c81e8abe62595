namespace Alrovio.App.Services;

/// <summary>
/// Draws a menu screen's view the way the game lays it out (<see cref="MenuLayout"/>), with the game's pictures or a
/// theme's in their places; a view with no places isn't drawn. Also the small picture sums the pages share.
/// </summary>
public static class MenuScreenDraw
{
    /// <summary>The game's screen, in its own points.</summary>
    public const int Width = 640, Height = 480;

    /// <summary>Themes are seen as 16:9 (the recomp's wide screen) rather than 4:3.</summary>
    public static bool SeeWide { get; set; } = true;

    /// <summary>The recomp's own wide backdrop, where it is there.</summary>
    public static MenuChange? StandardBackdrop { get; set; }

    public static bool Has(string screen) => Places(screen).Any();

    public static bool HasHelp(string view) => Places(view).Any(p => p.Piece.StartsWith("help.", StringComparison.Ordinal));

    /// <summary>The shown places of a view, in draw order, with the song box's when it's asked for.</summary>
    public static IReadOnlyList<MenuPlace> Places(string view, bool songBox = false)
    {
        var places = MenuLayout.On(view).Where(p => p.Shown);
        if (songBox && view is not (MenuCatalogue.SongBoxMenuView or MenuCatalogue.SongBoxMatch))
            places = places.Concat(MenuLayout.On(MenuCatalogue.IsMatchView(view) ? MenuCatalogue.SongBoxMatch : MenuCatalogue.SongBoxMenuView)
                .Where(p => p.Shown));
        return places.OrderBy(p => p.Order).ToList();
    }

    public static bool IsWide(MenuLook look) => SeeWide && (look.Pictures.Values.Any(c => c.Wide) || StandardBackdrop?.Wide == true);

    /// <summary>The view drawn: each place's picture (the theme's where it changes it) scaled into its corners, and a
    /// box for each place. Null when the view has no places.</summary>
    public static MenuDrawn? Draw(MenuGamePictures pictures, string screen, MenuLook? look, bool wide, bool help)
    {
        var places = Places(screen, look?.SongBox ?? false).Where(p => help || !p.Piece.StartsWith("help.", StringComparison.Ordinal)).ToList();
        if (places.Count == 0) return null;
        int w = wide ? Width * 4 / 3 : Width;  // 16:9 is 4:3 made a third wider
        double across = w / (double)Width;
        var canvas = new int[w * Height];
        Array.Fill(canvas, unchecked((int)0xFF000000));
        var boxes = new List<MenuDrawnBox>();
        foreach (var place in places)
        {
            double x0 = place.X0 * across, x1 = place.X1 * across;
            boxes.Add(new MenuDrawnBox(place, x0, place.Y0, x1, place.Y1));
            if (place.IsWord || MenuCatalogue.Piece(place.Piece) is not { IsPicture: true } piece) continue;
            (int[] Pixels, int W, int H)? picture = look?.Pictures.GetValueOrDefault(piece.Name) is { } change
                ? (change.Texels, change.W, change.H)
                : pictures.Picture(piece, place.Tex0) is var (pw, ph, px) ? (px, pw, ph) : null;
            if (picture is var (pixels, sw, sh))
                Blit(canvas, w, Height, pixels, sw, sh, x0, place.Y0, x1, place.Y1);
        }
        return new MenuDrawn(canvas, w, boxes);
    }

    /// <summary>The view as the game shows it, without a theme: Width × Height pixels, or null.</summary>
    public static int[]? Draw(MenuGamePictures pictures, string screen) => Draw(pictures, screen, null, false, false)?.Pixels;

    // A picture scaled (nearest) into a rectangle of the canvas, laid over what is there by its alpha.
    private static void Blit(int[] canvas, int cw, int ch, int[] src, int sw, int sh, double x0, double y0, double x1, double y1)
    {
        int left = (int)Math.Round(Math.Min(x0, x1)), top = (int)Math.Round(Math.Min(y0, y1));
        int right = (int)Math.Round(Math.Max(x0, x1)), bottom = (int)Math.Round(Math.Max(y0, y1));
        if (right <= left || bottom <= top || sw <= 0 || sh <= 0) return;
        for (var y = Math.Max(0, top); y < Math.Min(ch, bottom); y++)
            for (var x = Math.Max(0, left); x < Math.Min(cw, right); x++)
            {
                int s = src[(y - top) * sh / (bottom - top) * sw + (x - left) * sw / (right - left)];
                canvas[y * cw + x] = Over(s, canvas[y * cw + x]);
            }
    }

    private static int Over(int top, int under)
    {
        int a = (top >>> 24) & 0xFF;
        if (a == 255) return top;
        if (a == 0) return under;
        int Mix(int shift) => ((((top >> shift) & 0xFF) * a + ((under >> shift) & 0xFF) * (255 - a)) / 255) << shift;
        return unchecked((int)0xFF000000) | Mix(16) | Mix(8) | Mix(0);
    }

    /// <summary>A picture drawn whole from its parts, each in its share of the whole; null while a part is missing.</summary>
    public static (int[] pixels, int w, int h)? Joined(MenuPiece whole, Func<MenuPiece, (int[] p, int w, int h)?> partPixels)
    {
        if (whole.Parts is not { Count: > 0 } parts) return null;
        var got = parts.Select(p => (Part: p, Pixels: partPixels(p))).ToList();
        if (got.Any(g => g.Pixels is null)) return null;
        int w = (int)Math.Round(got.Max(g => g.Pixels!.Value.w / Math.Max(0.01, g.Part.Share.Right - g.Part.Share.X)));
        int h = (int)Math.Round(got.Max(g => g.Pixels!.Value.h / Math.Max(0.01, g.Part.Share.Bottom - g.Part.Share.Y)));
        var canvas = new int[w * h];
        foreach (var (part, pixels) in got)
        {
            var (l, t, r, b) = MenuCatalogue.OwnShare(part);
            var (p, pw, ph) = pixels!.Value;
            var (sl, st, sr, sb) = part.Share;
            // Only its own share is drawn, cut from the part's picture in proportion.
            int cx = (int)((l - sl) / Math.Max(0.0001, sr - sl) * pw), cy = (int)((t - st) / Math.Max(0.0001, sb - st) * ph);
            int cw = Math.Max(1, (int)((r - l) / Math.Max(0.0001, sr - sl) * pw)), chh = Math.Max(1, (int)((b - t) / Math.Max(0.0001, sb - st) * ph));
            var cut = new int[cw * chh];
            for (var y = 0; y < chh; y++)
                for (var x = 0; x < cw; x++)
                    cut[y * cw + x] = p[Math.Min(ph - 1, cy + y) * pw + Math.Min(pw - 1, cx + x)];
            Blit(canvas, w, h, cut, cw, chh, l * w, t * h, r * w, b * h);
        }
        return (canvas, w, h);
    }

    /// <summary>A picture on its own in a toW × toH tile: the share of it that's shown, fitted ("fit": whole, with the
    /// background around it; "fill": covering the tile; else stretched), the file's own shape kept.</summary>
    public static int[] Alone(int[] pixels, int w, int h, int toW, int toH, string fit,
        (double, double, double, double) share, int fileW, int fileH, uint background)
    {
        var (l, t, r, b) = share;
        int sx = (int)(l * w), sy = (int)(t * h);
        int sw = Math.Max(1, (int)((r - l) * w)), sh = Math.Max(1, (int)((b - t) * h));
        var cut = new int[sw * sh];
        for (var y = 0; y < sh; y++)
            for (var x = 0; x < sw; x++)
                cut[y * sw + x] = pixels[Math.Min(h - 1, sy + y) * w + Math.Min(w - 1, sx + x)];
        var tile = new int[toW * toH];
        Array.Fill(tile, unchecked((int)background));
        double aspect = fileW > 0 && fileH > 0 ? fileW * (r - l) / (fileH * (b - t)) : sw / (double)sh;
        double dw = toW, dh = toH;
        if (fit is "fit" or "fill")
        {
            bool wider = aspect > toW / (double)toH;
            if ((fit == "fit") == wider) dh = toW / aspect; else dw = toH * aspect;
        }
        double x0 = (toW - dw) / 2, y0 = (toH - dh) / 2;
        Blit(tile, toW, toH, cut, sw, sh, x0, y0, x0 + dw, y0 + dh);
        return tile;
    }

    /// <summary>Whether a picture is dark on the whole (so it's shown on a light tile).</summary>
    public static bool IsDark(int[] pixels)
    {
        double sum = 0; int n = 0;
        foreach (var p in pixels)
        {
            if ((p >>> 24) < 16) continue;
            sum += 0.299 * ((p >> 16) & 0xFF) + 0.587 * ((p >> 8) & 0xFF) + 0.114 * (p & 0xFF);
            n++;
        }
        return n > 0 && sum / n < 96;
    }

    /// <summary>Outlines drawn on a drawn view: the picked places' always, the others' when outlines is on.</summary>
    public static void Outlines(MenuDrawn drawn, bool outlines, HashSet<string> picked)
    {
        int w = drawn.W, h = drawn.Pixels.Length / Math.Max(1, drawn.W);
        foreach (var box in drawn.Boxes.OrderBy(b => picked.Contains(b.Place.Piece)))
        {
            bool on = picked.Contains(box.Place.Piece);
            if (!on && !outlines) continue;
            int colour = on ? unchecked((int)0xFFFFD000) : unchecked((int)0xFF808080);
            int l = Math.Clamp((int)box.X0, 0, w - 1), r = Math.Clamp((int)box.X1, 0, w - 1);
            int t = Math.Clamp((int)box.Y0, 0, h - 1), b = Math.Clamp((int)box.Y1, 0, h - 1);
            for (var x = l; x <= r; x++) { drawn.Pixels[t * w + x] = colour; drawn.Pixels[b * w + x] = colour; }
            for (var y = t; y <= b; y++) { drawn.Pixels[y * w + l] = colour; drawn.Pixels[y * w + r] = colour; }
        }
    }

    /// <summary>The sample words a place of the piece shows, where the game writes them while playing.</summary>
    public static string? SampleOf(string piece) => MenuLayout.Places.FirstOrDefault(p => p.Piece == piece && p.SampleText != null)?.SampleText;

    private static bool Flag(string piece, string flag)
        => MenuCatalogue.Piece(piece)?.Label.Split(' ').Contains(flag) == true;

    /// <summary>Words the game draws highlighted when picked.</summary>
    public static bool CanHighlight(string piece) => Flag(piece, "highlight");

    /// <summary>Words the game draws with a shadow.</summary>
    public static bool HasShadow(string piece) => Flag(piece, "shadow");

    /// <summary>Words drawn in the combo colour.</summary>
    public static bool IsCombo(string piece) => Flag(piece, "combo");
}
