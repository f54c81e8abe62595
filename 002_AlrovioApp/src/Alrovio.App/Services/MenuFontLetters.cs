/*
 * Builds menu lettering from a TTF file with SkiaSharp in two forms: a per-character glyph table
 * scaled to the game's own 'H' for a chunk, and a 256×256 banner atlas of outlined letters. Both
 * public entry points key a static cache on the file's full path, length and UTC write time (plus
 * the chunk for glyphs). They build on a miss and store the result even when it is null, so a
 * failing font is not retried until the file changes. Letters are drawn at four times their final
 * size into Alpha8 bitmaps and reduced by 4×4 blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace Alrovio.App.Services;

/// <summary>
/// Глиф меню из TTF: ширина продвижения и покрытие в квадрате Side×Side.
/// </summary>
public sealed record MenuGlyph(int Width, byte[] Coverage, int Side);

/// <summary>
/// Атлас баннерного шрифта для букв из <c>Chars</c>.
/// <para>
/// <c>Texels</c> — row-major атлас 256×256 с упакованными ARGB-значениями.
/// <c>Rects</c> и <c>Has</c> идут в порядке <c>Chars</c>: прямоугольник буквы
/// в атласе и признак того, что буква взята из TTF.
/// </para>
/// </summary>
public sealed record MenuBannerFont(int[] Texels, (double, double, double, double)[] Rects, bool[] Has)
{
    public const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ'.!&-";
    public const int Side = 256;
}

public static class MenuFontLetters
{
    /// <summary>
    /// Scale is the supersampling factor per axis; Side is the output glyph square, so each glyph
    /// is rendered into a 128×128 bitmap.
    /// </summary>
    const int Scale = 4, Side = 32;

    /// <summary>True, если файл открывается как шрифт и содержит глифы.</summary>
    public static bool CanRead(string file)
    {
        try
        {
            using var typeface = SKTypeface.FromFile(file);
            // A null typeface or one with zero glyphs gives false, and so does any exception while
            // opening.
            return typeface is { GlyphCount: > 0 };
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Each cache is guarded by locking the dictionary itself. Lookup and store take separate
    /// locks, so concurrent misses may each build and the later store wins. Entries are never
    /// removed.
    /// </summary>
    static readonly Dictionary<(string, long, DateTime, int), Dictionary<char, MenuGlyph>> Made = new();
    static readonly Dictionary<(string, long, DateTime), MenuBannerFont> Banners = new();

    /// <summary>
    /// Атлас глифов TTF, подогнанный под высоту игровой буквы 'H' в чанке.
    /// Итог кэшируется по пути, размеру, времени записи файла и чанку;
    /// если файла нет или он нечитаем, возвращается null.
    /// </summary>
    public static Dictionary<char, MenuGlyph> For(string file, int chunk, MenuGamePictures game)
    {
        var fileInfo = new FileInfo(file);
        if (!fileInfo.Exists) return null;
        var key = (fileInfo.FullName, fileInfo.Length, fileInfo.LastWriteTimeUtc, chunk);
        // A cached null is returned as-is, which is how an unreadable font stays cheap to ask
        // about.
        lock (Made) if (Made.TryGetValue(key, out var cached)) return cached;
        Dictionary<char, MenuGlyph> atlas;
        try { atlas = Make(file, chunk, game); }
        catch (Exception) { atlas = null; }
        lock (Made) Made[key] = atlas;
        return atlas;
    }

    public static MenuBannerFont Banner(string file, (double, double, double, double)[] game)
    {
        var fileInfo = new FileInfo(file);
        if (!fileInfo.Exists) return null;
        var key = (fileInfo.FullName, fileInfo.Length, fileInfo.LastWriteTimeUtc);
        lock (Banners) if (Banners.TryGetValue(key, out var cached)) return cached;
        MenuBannerFont atlas;
        try { atlas = MakeBanner(file, game); }
        catch (Exception) { atlas = null; }
        lock (Banners) Banners[key] = atlas;
        return atlas;
    }

    static MenuBannerFont MakeBanner(string file, (double, double, double, double)[] game)
    {
        using var typeface = SKTypeface.FromFile(file);
        if (typeface == null) return null;
        using var probe = new SKFont(typeface, 100);
        // Ink bounds of 'H' at size 100 give the ratio between font size and cap height that both
        // builders use for scaling.
        probe.MeasureText("H", out var ink);
        if (ink.Height <= 0) return null;
        var rects = new (double, double, double, double)[MenuBannerFont.Chars.Length];
        var fonts = new SKRect[rects.Length];
        var has = new bool[rects.Length];
        for (var i = 0; i < rects.Length; i++)
            has[i] = typeface.ContainsGlyph("ABCDEFGHIJKLMNOPQRSTUVWXYZ'.!&-"[i]);
        if (!has.Any(h => h)) return null;
        SKFont font = null;
        var packed = false;
        var scale = 1.0;
        // Each retry shrinks the font by 10%, down to about 0.39 of the start size. Size
        // 15200/ink.Height targets an 'H' of about 152 supersampled pixels, 38 of the 50 atlas
        // rows; for ink.Height 70 the size is round(217.14) = 217.
        for (var attempt = 0; attempt < 10 && !packed; attempt++)
        {
            font?.Dispose();
            font = new SKFont(typeface, Math.Max(8f, (float)Math.Round(15200.0 * scale / ink.Height)))
            {
                Edging = SKFontEdging.Antialias,
            };
            var column = 1;
            var row = 0;
            packed = true;
            for (var i = 0; i < rects.Length && packed; i++)
            {
                if (!has[i])
                {
                    // Letters absent from the TTF keep the game's rectangle at the same index, or
                    // an empty one if the game array is shorter.
                    rects[i] = i < game.Length ? game[i] : (0, 0, 0, 0);
                    continue;
                }
                var letter = "ABCDEFGHIJKLMNOPQRSTUVWXYZ'.!&-"[i];
                font.MeasureText(letter.ToString(), out fonts[i]);
                // Adds 8 supersampled pixels of padding on each side and divides by 4 rounding up.
                // For example, ink width 100 gives (100+16+3)>>2 = 29 texels; letters without ink
                // get 8.
                var width = fonts[i].Width > 0
                    ? (int)Math.Ceiling(fonts[i].Width) + 16 + Scale - 1 >> 2
                    : 8;
                // Rows are 50 texels high with a one-texel gap, starting at column 1 and wrapping
                // before column 255.
                if (column + width > MenuBannerFont.Side - 1)
                {
                    column = 1;
                    row += 50 + 1;
                }
                // Не занимаем прямоугольник, который остаётся за игровой буквой.
                if (Taken(column, row, column + width, row + 50)) column++;
                if (column + width > MenuBannerFont.Side - 1) { column = 1; row += 50 + 1; }
                // Rows start at 0, 51, 102, 153 and 204, so at most five rows fit. A sixth fails
                // this attempt and forces a smaller font.
                if (row + 50 > MenuBannerFont.Side) packed = false;
                rects[i] = (column, row, column + width, row + 50);
                column += width + 2;
            }
            scale *= 0.90;
        }
        if (!packed || font == null) return null;
        using var letterFont = font;
        letterFont.MeasureText("H", out var reference);
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        var texels = new int[MenuBannerFont.Side * MenuBannerFont.Side];
        for (var i = 0; i < rects.Length; i++)
        {
            if (!has[i]) continue;
            var width = (int)(rects[i].Item3 - rects[i].Item1) * Scale;
            var height = 50 * Scale;
            using var supersampled = new SKBitmap(new SKImageInfo(
                width, height, SKColorType.Alpha8, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(supersampled))
            {
                canvas.Clear(SKColors.Transparent);
                // The x offset puts the ink's left edge at pixel 8. The y offset centres the 'H'
                // bounds vertically, and every letter shares that baseline.
                canvas.DrawText(
                    "ABCDEFGHIJKLMNOPQRSTUVWXYZ'.!&-"[i].ToString(),
                    8 - fonts[i].Left, (height - reference.Height) / 2 - reference.Top,
                    letterFont, paint);
            }
            var bgra = supersampled.GetPixelSpan();
            var coverage = new float[width * height];
            for (var k = 0; k < coverage.Length; k++) coverage[k] = bgra[k] / 255f;
            // Дилатация покрытия окном 17×17: сначала горизонтальный проход,
            // затем вертикальный по его результату.
            var denseBand = new float[coverage.Length];
            for (var row = 0; row < height; row++)
            for (var column = 0; column < width; column++)
            {
                var highest = 0f;
                // The window is clipped at the bitmap edges; radius 8 matches the 8-pixel padding,
                // so the outline fits inside the rectangle.
                for (var neighbour = Math.Max(0, column - 8);
                     neighbour <= Math.Min(width - 1, column + 8); neighbour++)
                    highest = Math.Max(highest, coverage[row * width + neighbour]);
                denseBand[row * width + column] = highest;
            }
            var outer = new float[coverage.Length];
            for (var row = 0; row < height; row++)
            for (var column = 0; column < width; column++)
            {
                var lower = 0f;
                for (var neighbour = Math.Max(0, row - 8);
                     neighbour <= Math.Min(height - 1, row + 8); neighbour++)
                    lower = Math.Max(lower, denseBand[neighbour * width + column]);
                outer[row * width + column] = lower;
            }
            var destinationColumn = (int)rects[i].Item1;
            var destinationRow = (int)rects[i].Item2;
            for (var downsampled = 0; downsampled < 50; downsampled++)
            for (var subcolumn = 0; subcolumn < width / Scale; subcolumn++)
            {
                double top = 0, alpha = 0;
                for (var yy = 0; yy < Scale; yy++)
                for (var xx = 0; xx < Scale; xx++)
                {
                    var index = (downsampled * Scale + yy) * width + subcolumn * Scale + xx;
                    var fill = coverage[index];
                    // Adds the outline only where the glyph does not already cover, so top is the
                    // combined glyph-plus-outline coverage of the 4×4 block.
                    top += fill + outer[index] * (1 - fill);
                    alpha += fill;
                }
                // Blocks with no glyph and no outline leave the texel at 0, fully transparent.
                if (top <= 0) continue;
                // Grey level is the glyph's share of the covered area: white body, black outline.
                // For example, 8 full glyph pixels plus 8 outline-only pixels give top 16 and
                // alpha 8, so colour 128 and band 255.
                var colour = (int)Math.Round(255 * alpha / top);
                var band = (int)Math.Round(255 * top / (Scale * Scale));
                var y = destinationRow + downsampled;
                var x = destinationColumn + subcolumn;
                if (y < MenuBannerFont.Side && x < MenuBannerFont.Side)
                    texels[y * MenuBannerFont.Side + x] = (band << 24) | (colour << 16) | (colour << 8) | colour;
            }
        }
        return new MenuBannerFont(texels, rects, has);

        // Tests whether a candidate rectangle equals a rectangle kept from the game for a letter
        // missing in the TTF.
        bool Taken(double x0, double y0, double x1, double y1) =>
            Enumerable.Range(0, rects.Length).Any(i =>
                !has[i] && i < game.Length && game[i] == (x0, y0, x1, y1));
    }

    static Dictionary<char, MenuGlyph> Make(string file, int chunk, MenuGamePictures game)
    {
        if (game.Letter(chunk, 'H') is not { } letter) return null;
        var (limit, bitmap) = letter;
        int first = -1, last = -1;
        // Scans the 24×24 game bitmap of 'H', limited to columns up to limit, for its first and
        // last inked rows.
        for (var y = 0; y < 24; y++) for (var x = 0; x <= limit && x < 24; x++)
            if (bitmap[y * 24 + x] != 0) { if (first < 0) first = y; last = y; }
        if (first < 0) return null;
        // With ink in rows 5 to 16, size is 12 and cells is 17.
        var size = last - first + 1;
        var cells = last + 1;

        using var typeface = SKTypeface.FromFile(file);
        if (typeface == null) return null;
        using var probe = new SKFont(typeface, 100);
        probe.MeasureText("H", out var ink);
        if (ink.Height <= 0) return null;
        // Font size makes the rendered 'H' about size×4 supersampled pixels tall. With size 12 and
        // ink.Height 70 it is round(68.57) = 69, giving about 48 pixels, which becomes 12 after
        // downsampling.
        using var font = new SKFont(typeface, Math.Max(8f,
            (float)Math.Round(100.0 * size * Scale / ink.Height)))
        { Edging = SKFontEdging.Antialias };
        font.MeasureText("H", out var reference);
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };

        var atlas = new Dictionary<char, MenuGlyph>();
        // Only printable ASCII characters that have a game letter for this chunk and a glyph in
        // the TTF enter the table.
        for (var code = '!'; code <= '~'; code++)
        {
            var character = (char)code;
            if (game.Letter(chunk, character) is null) continue;
            if (!typeface.ContainsGlyph(code)) continue;
            var text = character.ToString();
            var advance = font.MeasureText(text, out var pixels);

            using var supersampled = new SKBitmap(new SKImageInfo(
                Side * Scale, Side * Scale, SKColorType.Alpha8, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(supersampled))
            {
                canvas.Clear(SKColors.Transparent);
                var x = Math.Max(0, pixels.Left);
                // Ink starts at its own left bearing, or at 0 when that bearing is negative. The
                // baseline is chosen so that the bottom of 'H' lands at row cells×4, which matches
                // the game letter's bottom row.
                canvas.DrawText(text, x - pixels.Left, cells * Scale - reference.Bottom,
                    font, paint);
            }
            var bgra = supersampled.GetPixelSpan();
            var coverage = new byte[Side * Side];
            for (var inkY = 0; inkY < Side; inkY++)
            for (var inkX = 0; inkX < Side; inkX++)
            {
                int sum = 0;
                for (var yy = 0; yy < Scale; yy++)
                for (var xx = 0; xx < Scale; xx++)
                    sum += bgra[(inkY * Scale + yy) * Side * Scale + inkX * Scale + xx];
                // Each output byte is the plain average of a 4×4 block of the 128×128 render.
                coverage[inkY * Side + inkX] = (byte)(sum / (Scale * Scale));
            }
            // The width is the larger of the rounded advance and the ink extent, each reduced by
            // one and clamped to 1..31. For example, advance 60, left 4 and width 50 give 14 and
            // 13, so 14.
            var skeletonAdvance = (int)Math.Round(advance / Scale) - 1;
            var captureAdvance = Math.Max(0, pixels.Left) + pixels.Width;
            var glyphAdvance = Math.Max(skeletonAdvance,
                (int)Math.Ceiling(captureAdvance / Scale) - 1);
            atlas[character] = new MenuGlyph(
                Math.Clamp(glyphAdvance, 1, Side - 1), coverage, Side);
        }
        return atlas;
    }
}
