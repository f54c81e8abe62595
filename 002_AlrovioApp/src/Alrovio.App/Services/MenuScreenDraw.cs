namespace Alrovio.App.Services;

/// <summary>
/// Draws a menu screen's view the way the game lays it out (<see cref="MenuLayout"/>), with the game's pictures and
/// words or a theme's in their places; a view with no places isn't drawn. Also the small picture sums the pages share.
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

    /// <summary>The game's own colours of words: normal, highlighted and combo lines.</summary>
    private static readonly (int R, int G, int B) GameNormal = (255, 255, 255), GameHighlight = (255, 204, 0), GameCombo = (128, 200, 255);

    /// <summary>The view drawn: each place's picture (the theme's where it changes it, fitted as it says) in its
    /// corners, each place's words in the game's letters or the theme's font and colours, and a box for each place.
    /// A wide view keeps the places' size, in its middle, and draws across it what is across the whole screen; a
    /// match's view is drawn over the match picture. Null when the view has no places.</summary>
    public static MenuDrawn? Draw(MenuGamePictures pictures, string screen, MenuLook? look, bool wide, bool help)
    {
        var places = Places(screen, look?.SongBox ?? false).Where(p => help || !p.Piece.StartsWith("help.", StringComparison.Ordinal)).ToList();
        // A piece picked where the view doesn't draw it is drawn in the place given, or in the place of the one it stands for.
        if (look?.PickedPlace is var (instead, picked))
            places = instead is null ? [.. places, picked] : [.. places.Select(p => p == instead ? picked : p)];
        if (look?.OnlySongBox == true) places = [.. places.Where(p => p.Piece.StartsWith("song-box.", StringComparison.Ordinal))];
        if (places.Count == 0) return null;
        int w = wide ? MatchPicture.FullW : Width;
        double shift = (w - Width) / 2.0;
        var canvas = new int[w * Height];
        Array.Fill(canvas, unchecked((int)0xFF000000));
        if (MenuCatalogue.IsMatchView(screen)) MatchPicture.CopyTo(canvas, w, Height);
        var boxes = new List<MenuDrawnBox>();
        foreach (var place in places)
        {
            if (place.IsWord)
            {
                boxes.Add(Words(canvas, w, pictures, place, look, shift));
                continue;
            }
            bool across = place.X0 <= 0 && place.X1 >= Width;
            double x0 = across ? 0 : place.X0 + shift, x1 = across ? w : place.X1 + shift;
            boxes.Add(new MenuDrawnBox(place, x0, place.Y0, x1, place.Y1));
            int bw = (int)Math.Round(x1 - x0), bh = (int)Math.Round(place.Y1 - place.Y0);
            var change = look?.Pictures.GetValueOrDefault(place.Piece)
                ?? (wide && place.Piece == "backdrop.background" ? StandardBackdrop : null);
            (int[] Pixels, int W, int H)? picture = null;
            if (change is not null && bw > 0 && bh > 0)
                picture = (Alone(change.Texels, change.W, change.H, bw, bh, change.Fit, change.Part?.Share ?? (0, 0, 1, 1),
                    change.FileW, change.FileH, 0), bw, bh);
            else if (place.Photo is { } photo)
                picture = PhotoOf(pictures, photo, look);
            else if (MenuCatalogue.Piece(place.Piece) is { IsPicture: true } piece && pictures.Picture(piece, place.Tex0) is var (pw, ph, px))
                picture = (px, pw, ph);
            if (picture is var (pixels, sw, sh))
                Blit(canvas, w, Height, pixels, sw, sh, x0, place.Y0, x1, place.Y1);
        }
        return new MenuDrawn(canvas, w, boxes);
    }

    /// <summary>A gallery's picture in a place: a thumbnail ("thumb:chunk:slot", the theme's own where it has one) or
    /// the photo (the theme's, or the game's by the key the look or the place gives).</summary>
    private static (int[] Pixels, int W, int H)? PhotoOf(MenuGamePictures pictures, string photo, MenuLook? look)
    {
        if (photo.Split(':') is ["thumb", var c, var s] && int.TryParse(c, out var chunk) && int.TryParse(s, out var slot))
            return look?.GalleryThumbs.TryGetValue(slot, out var own) == true ? own
                : pictures.GalleryThumb(chunk, slot) is var (tp, tw, th) ? (tp, tw, th) : null;
        if (look?.PhotoPicture is { } picture) return picture;
        return pictures.Photo(look?.PhotoKey ?? photo) is var (pw, ph, px) ? (px, pw, ph) : null;
    }

    /// <summary>A place's words drawn: the theme's words, the game's, or the sample the game writes there; in the
    /// colour of the kind of line it is (the theme's, or the game's), with its shadow where it has one; in the game's
    /// letters, or the theme's font made to their size. The box is where they went.</summary>
    private static MenuDrawnBox Words(int[] canvas, int w, MenuGamePictures pictures, MenuPlace place, MenuLook? look, double shift)
    {
        var piece = MenuCatalogue.Piece(place.Piece);
        var change = look?.Words.GetValueOrDefault(place.Piece);
        var text = change?.Text ?? (piece?.Source == "text" ? pictures.Text(piece.A) : null) ?? place.SampleText ?? "";
        (int R, int G, int B) own = place.Colours is [var (r, g, b, _), ..] ? ((int)r, (int)g, (int)b) : GameNormal;
        bool highlighted = look?.WordsShown switch
        {
            1 => false,
            2 => CanHighlight(place.Piece) || own == GameHighlight,
            _ => own == GameHighlight,
        };
        bool combo = !highlighted && own == GameCombo && look?.WordsShown != 1;
        bool normal = !highlighted && !combo && (own == GameNormal || look?.WordsShown == 1);
        (int R, int G, int B) colour = highlighted ? change?.Highlighted ?? look?.Highlight ?? GameHighlight
            : combo ? look?.Combo ?? GameCombo
            : change?.NormalIsHighlight == true ? look?.Highlight ?? GameHighlight
            : change?.Normal ?? (normal ? look?.Normal ?? GameNormal : own);
        bool shadow = HasShadow(place.Piece) && (highlighted ? change?.ShadowHigh ?? change?.Shadow ?? look?.ShadowHigh ?? true
            : combo ? look?.ShadowCombo ?? true : change?.Shadow ?? look?.ShadowNormal ?? true);
        var font = piece?.IsBanner == true ? look?.BannerFont : piece?.Group == "header" ? look?.HeaderFont : look?.MenuFont;
        var letters = font is null ? null : MenuFontLetters.For(font, place.FontChunk, pictures);

        // Each character: its coverage (0-255) in a cell, and how far it moves on.
        var glyphs = new List<(byte[]? Cover, int Side, double Advance)>();
        foreach (var c in text)
        {
            if (c == ' ') glyphs.Add((null, 0, place.Space * place.ScaleX));
            else if (letters?.GetValueOrDefault(c) is { } glyph)
                glyphs.Add((glyph.Coverage, glyph.Side, (glyph.Width + 1 + place.Gap) * place.ScaleX));
            else if (pictures.Letter(place.FontChunk, c) is var (limit, bitmap))
                glyphs.Add(([.. bitmap.Select(on => on != 0 ? (byte)255 : (byte)0)], 24, (limit + 1 + place.Gap) * place.ScaleX));
        }
        double width = glyphs.Sum(g => g.Advance);
        double x = (place.CentreOn > 0 ? place.CentreOn - width / 2 : place.RightOn > 0 ? place.RightOn - width : place.X0) + shift;
        double top = place.Y0, left = x;
        int rgb = unchecked((int)0xFF000000) | colour.R << 16 | colour.G << 8 | colour.B;
        foreach (var (cover, side, advance) in glyphs)
        {
            if (cover is not null)
            {
                if (shadow) Letter(canvas, w, cover, side, x + 2, top + 2, place.ScaleX, place.ScaleY, unchecked((int)0xFF000000));
                Letter(canvas, w, cover, side, x, top, place.ScaleX, place.ScaleY, rgb);
            }
            x += advance;
        }
        return new MenuDrawnBox(place, left, top, Math.Max(left + width, left + 1), top + 24 * place.ScaleY);
    }

    // One letter's coverage laid over the canvas in a colour, each of its dots scaled.
    private static void Letter(int[] canvas, int w, byte[] cover, int side, double x, double y, double sx, double sy, int colour)
    {
        int h = canvas.Length / w;
        for (var gy = 0; gy < side; gy++)
            for (var gx = 0; gx < side; gx++)
            {
                if (cover[gy * side + gx] is var a && a == 0) continue;
                int tint = (a << 24) | (colour & 0xFFFFFF);
                for (var py = (int)(y + gy * sy); py < (int)(y + (gy + 1) * sy); py++)
                    for (var px = (int)(x + gx * sx); px < (int)(x + (gx + 1) * sx); px++)
                        if (px >= 0 && px < w && py >= 0 && py < h) canvas[py * w + px] = Over(tint, canvas[py * w + px]);
            }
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
