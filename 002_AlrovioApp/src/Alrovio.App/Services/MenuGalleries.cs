using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace Alrovio.App.Services;

/// <summary>A theme's galleries (<c>galleries.json</c> in the theme): for every girl and window the
/// picture, its thumbnail and the window's box on the picture.</summary>
public static class MenuGalleries
{
    public const string FileName = "galleries.json";
    public const int Photos = 24;
    /// <summary>Starting box when a window's region has not been set.</summary>
    public const double BoxStartX = 0.19, BoxStartY = 0.06, BoxStartW = 0.62;
    public const int ThumbW = 208, ThumbH = 288;
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>The sampler every resize and draw here uses.</summary>
    private static readonly SKSamplingOptions Good = new(SKCubicResampler.Mitchell);

    /// <summary>The girls a gallery belongs to, in the order <c>galleries.json</c> is read and
    /// written. Each one's chunk fixes where her windows lie: her offset plus the window's number
    /// less one.</summary>
    public static readonly IReadOnlyList<MenuGalleryGirl> Girls =
    [
        new("deja", "DEJA", 1, "photo"),
        new("tai", "T'AI", 2, "photo~tai"),
        new("opal", "OPAL", 3, "photo~opal"),
        new("penny", "PENNY", 4, "photo~penny"),
        new("angel", "ANGEL", 0, "photo~angel")
    ];

    /// <summary>Where a girl's window lies: five entries first, then <see cref="Photos"/> for every
    /// chunk before hers.</summary>
    public static int Toc(int girl, int slot) => 5 + MenuGalleries.Photos * Girls[girl].Chunk + slot;

    /// <summary>Whether a window is one of the landscape ones.</summary>
    public static bool IsGameAcross(int girl, int slot) => GameAcross.Contains(Toc(girl, slot));

    /// <summary>The windows, by <see cref="Toc"/>, that run landscape.</summary>
    private static readonly HashSet<int> GameAcross =
    [
        22, 23, 25, 26,
        30, 33, 41, 44,
        50, 51, 52, 57,
        65, 66, 69, 76,
        90, 93,
        100, 105, 112, 114, 116, 118
    ];

    /// <summary>How many of its windows the file holds — zero when it is not read.</summary>
    public static int CountOf(MenuThemeItem item) => Read(item).Count;

    /// <summary>Parse a theme's <c>galleries.json</c> : every window it places, by window.</summary>
    public static Dictionary<(int Girl, int Slot), MenuGallerySlot> Read(MenuThemeItem item)
    {
        var slots = new Dictionary<(int, int), MenuGallerySlot>();
        var file = Path.Combine(item.MenusFolder, FileName);
        JsonObject? root;
        // An unreadable or unparsable file gives no windows. So does a root that is not an object,
        // since every girl is then skipped.
        try { root = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null; }
        catch (Exception) { return slots; }

        for (var g = 0; g < Girls.Count; g++)
        {
            if (root?[Girls[g].Key] is not JsonObject girl) continue;
            foreach (var (number, node) in girl)
            {
                // Keys that are not numbers from 1 to 24 are dropped. "1" and "01" both parse to
                // window 1, so the later one wins.
                if (!int.TryParse(number, out var window) || window is < 1 || window > MenuGalleries.Photos) continue;
                if (node is not JsonObject entry) continue;
                var box = entry["box"] as JsonArray;

                // The keys Save writes.
                static string Text(JsonObject d, string key) => d[key] is JsonValue v && v.TryGetValue<string>(out var x) ? x : "";

                var picture = Text(entry, "picture");
                var thumbnail = Text(entry, "thumbnail");
                slots[(g, window - 1)] = new()
                {
                    Picture = picture.Length > 0 ? picture : null,
                    Thumbnail = thumbnail.Length > 0 ? thumbnail : null,
                    ThumbSource = Text(entry, "own") is { Length: > 0 } own ? own : null,
                    Shown = Text(entry, "shown"),
                    Made = Text(entry, "made"),
                    Cut = Text(entry, "cut"),
                    BoxX = Box(0, BoxStartX), BoxY = Box(1, BoxStartY), BoxW = Box(2, BoxStartW),
                    From = Text(entry, "from"),
                    W = entry["width"] is JsonValue wv && wv.TryGetValue<int>(out var w) ? w : 0,
                    H = entry["height"] is JsonValue hv && hv.TryGetValue<int>(out var h) ? h : 0
                };
                // The box counts only as exactly three entries. Any entry that is not a number
                // falls back to its starting value alone.
                double Box(int i, double start) => box is { Count: 3 }
                    && box[i] is JsonValue v && v.TryGetValue<double>(out var x) ? x : start;
            }
        }
        return slots;
    }

    /// <summary>Write the file: every window's entry with picture, thumbnail, dimensions and the
    /// window's box, wrapped per girl in the order of <see cref="Girls"/>. New pictures go under a
    /// galleries folder, grouped by girl.</summary>
    public static void Save(MenuThemeItem item, IReadOnlyDictionary<(int Girl, int Slot), MenuGallerySlot> slots)
    {
        var menus = item.MenusFolder;
        var root = new JsonObject();
        var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var g = 0; g < Girls.Count; g++)
        {
            var girl = new JsonObject();
            foreach (var (key, s) in slots.Where(k => k.Key.Girl == g).OrderBy(k => k.Key.Slot))
            {
                var slot = key.Slot;
                var entry = new JsonObject();
                string Save(string kind, string? name, byte[]? bytes, string suffix, string prefix = "")
                {
                    // Named by the window's number.
                    if (bytes is not null)
                    {
                        // The name depends only on girl, window and kind, so a new picture
                        // overwrites the window's previous file.
                        name = $"galleries/{Girls[g].Key}/{prefix}{slot + 1}{suffix}.png";
                        var to = Path.Combine(menus, name.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                        Retry(() => File.WriteAllBytes(to, bytes));
                    }
                    // Every named picture is recorded, rewritten or not, so the clean-up below
                    // keeps it. Paths are compared ignoring case.
                    if (name is not null) { entry[kind] = name; kept.Add(Path.GetFullPath(Path.Combine(menus, name.Replace('/', Path.DirectorySeparatorChar)))); }
                    return name ?? "";
                }
                Save("picture", s.Picture, s.NewPicture, "");
                if (s.Shown.Length > 0) entry["shown"] = s.Shown;
                Save("thumbnail", s.Thumbnail, s.NewThumbnail, "-thumb");
                Save("own", s.ThumbSource, s.NewThumbSource, "-own", "_");
                if (s.Made.Length > 0) entry["made"] = s.Made;
                if (s.Cut.Length > 0) entry["cut"] = s.Cut;
                // Only photo-made windows keep a box. Others read back with the starting box.
                if (s.Made == "photo") entry["box"] = new JsonArray(
                    (JsonNode)Math.Round(s.BoxX, 4),
                    Math.Round(s.BoxY, 4), Math.Round(s.BoxW, 4));
                if (s.From.Length > 0) entry["from"] = s.From;
                if (s.W > 0) { entry["width"] = s.W; entry["height"] = s.H; }
                girl[(slot + 1).ToString()] = entry;
            }
            if (girl.Count > 0) root[Girls[g].Key] = girl;
        }

        var file = Path.Combine(menus, FileName);
        // With no windows left the file is removed rather than written empty.
        if (root.Count == 0) { if (File.Exists(file)) File.Delete(file); }
        else
        {
            Directory.CreateDirectory(menus);
            File.WriteAllText(file + ".new", root.ToJsonString(Indented) + "\n");
            // The whole file is written aside first, so a failed write leaves the previous file in
            // place.
            File.Move(file + ".new", file, true);
        }

        // Drop the pictures nothing names any more, then the folders left empty, and the galleries
        // folder itself when it is empty.
        var files = Path.Combine(menus, "galleries");
        if (!Directory.Exists(files)) return;
        // The listing is taken first so that deleting does not disturb it.
        foreach (var file2 in Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories).ToList())
            if (!kept.Contains(Path.GetFullPath(file2))) Retry(() => File.Delete(file2));
        // Only the folders directly under galleries are checked for emptiness.
        foreach (var folder in Directory.EnumerateDirectories(files).ToList())
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        if (!Directory.EnumerateFileSystemEntries(files).Any()) Directory.Delete(files);
    }

    private static void Retry(Action act)
    {
        // Up to 21 attempts, 50 ms apart. The last IOException passes the filter and propagates.
        for (int a = 0; ; a++)
        {
            try { act(); break; }
            catch (IOException) when (a < 20) { Thread.Sleep(50); }
        }
    }

    /// <summary>Open a picture as a bitmap, or null when it cannot be read.</summary>
    public static SKBitmap? Open(string file)
    {
        try
        {
            using var codec = SKCodec.Create(file);
            return codec == null ? null : SKBitmap.Decode(codec, new(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        }
        catch (Exception) { return null; }
    }

    /// <summary>Decode a PNG to its texels, along with its size.</summary>
    public static (int[] Texels, int W, int H)? Decode(byte[] png)
    {
        using var data = SKData.CreateCopy(png);
        using var codec = SKCodec.Create(data);
        if (codec is null) return null;
        using var bitmap = SKBitmap.Decode(codec, new(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        return bitmap is null ? null : (Pixels(bitmap), bitmap.Width, bitmap.Height);
    }

    /// <summary>
    /// The bytes are reinterpreted and copied, so the bitmap must be a four-byte colour type.
    /// </summary>
    public static int[] Pixels(SKBitmap bitmap) => MemoryMarshal.Cast<byte, int>(bitmap.GetPixelSpan()).ToArray();

    public static byte[] Png(int[] texels, int w, int h)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        // texels must be w·h long. A longer array makes CopyTo throw, and a shorter one leaves the
        // rest of the bitmap unset.
        MemoryMarshal.AsBytes(texels.AsSpan()).CopyTo(bitmap.GetPixelSpan());
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>The picture shrunk so that its longer side is no more than <paramref name="side"/>.</summary>
    public static SKBitmap Smaller(SKBitmap source, int side)
    {
        // k never exceeds 1, so pictures are never enlarged: 4000×3000 at side 1000 gives
        // 1000×750. Max(1, …) keeps a side from reaching zero.
        var k = Math.Min(1d, (double)side / Math.Max(source.Width, source.Height));
        // A failed resize still returns a new bitmap, so the caller always owns and disposes the
        // result.
        return source.Resize(new SKImageInfo(Math.Max(1, (int)(source.Width * k)), Math.Max(1, (int)(source.Height * k)),
            SKColorType.Bgra8888, SKAlphaType.Unpremul), Good) ?? source.Copy();
    }

    /// <summary>The picture cut to a thumbnail's shape — 1.5:1 across, 2:3 otherwise — on black:
    /// <c>fit</c> shows all of it, <c>stretch</c> squeezes it, anything else fills the shape; no
    /// side larger than 4096.</summary>
    public static SKBitmap Compose(SKBitmap source, bool across, string fit)
    {
        var ratio = across ? 1.5 : 2 / 3d;
        // Stretch sets only the long side when across, or the short side otherwise, and leaves ph
        // at 0 for the ratio to fill in. For 1200×800 that gives 1200×800 across and 800×1200
        // upright. Fit grows the short side to the ratio; fill shrinks the long one.
        var (per, ph) = fit switch
        {
            "stretch" => (across ? Math.Max(source.Width, source.Height) : Math.Min(source.Width, source.Height), 0),
            "fit" => (double)source.Width / source.Height > ratio
                ? (source.Width, (int)Math.Round(source.Width / ratio))
                : ((int)Math.Round(source.Height * ratio), source.Height),
            _ => (double)source.Width / source.Height > ratio
                ? ((int)Math.Round(source.Height * ratio), source.Height)
                : (source.Width, (int)Math.Round(source.Width / ratio))
        };
        if (ph == 0) ph = (int)Math.Round(per / ratio);
        // Caps the longer side at 4096. A 3000×1000 picture fitted upright needs 3000×4500 and
        // becomes 2730×4096.
        var k = Math.Min(1d, 4096d / Math.Max(per, ph));
        per = Math.Max(1, (int)(per * k));
        ph = Math.Max(1, (int)(ph * k));

        var bitmap = new SKBitmap(new SKImageInfo(per, ph, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        using var picture = SKImage.FromBitmap(source);
        // Black shows as bars wherever fit leaves the shape uncovered.
        canvas.Clear(SKColors.Black);
        var from = new SKRect(0, 0, source.Width, source.Height);
        SKRect to;
        if (fit == "stretch") to = new(0, 0, per, ph);
        else if (fit == "fit")
        {
            var scale = Math.Min((double)per / source.Width, (double)ph / source.Height);
            var dw = (float)(source.Width * scale);
            var dh = (float)(source.Height * scale);
            to = SKRect.Create((per - dw) / 2f, (ph - dh) / 2f, dw, dh);
        }
        else
        {
            var scale = Math.Max((double)per / source.Width, (double)ph / source.Height);
            var dw = (float)(source.Width * scale);
            var dh = (float)(source.Height * scale);
            // Scaling by the larger factor overflows one side. The negative offset centres the
            // picture, and the canvas crops what hangs over.
            to = SKRect.Create((per - dw) / 2f, (ph - dh) / 2f, dw, dh);
        }
        canvas.DrawImage(picture, from, to, Good);
        return bitmap;
    }
    /// <summary>A bitmap to an encoded PNG.</summary>
    public static byte[] Encode(SKBitmap bitmap)
    {
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>The window's box on a picture of a given size, as shares of it. The width is given;
    /// the height follows from the thumbnail's shape so the window is not stretched, and both are
    /// shrunk when the height would pass the picture's.</summary>
    public static (double X, double Y, double W, double H) BoxOn(double x, double y, double boxW, int photoW, int photoH)
    {
        var w = Math.Clamp(boxW, 0.05, 1);
        // Keeps the box in the thumbnail's 208:288 shape in pixels. On a 1000×1000 picture w =
        // 0.62 gives h ≈ 0.858. On 2000×1000, h ≈ 1.717, so w becomes 0.361 and h becomes 1.
        var h = w * photoW * ThumbH / ThumbW / photoH;
        if (h > 1) { w /= h; h = 1; }
        // w and h are at most 1 here, so the upper bound never falls below zero and Math.Clamp
        // cannot throw.
        return (Math.Clamp(x, 0, 1 - w), Math.Clamp(y, 0, 1 - h), w, h);
    }

    /// <summary>A thumbnail sampled from the picture's texels within the box, opaque, then
    /// masked.</summary>
    public static byte[] ThumbFromPhoto((int[] Texels, int W, int H) photo, double boxX, double boxY, double boxW, (int[] Texels, int W, int H)? mask)
    {
        var (x, y, w, h) = BoxOn(boxX, boxY, boxW, photo.W, photo.H);
        var texels = new int[ThumbW * ThumbH];
        for (var row = 0; row < ThumbH; row++)
            for (var col = 0; col < ThumbW; col++)
            {
                // Samples each thumbnail pixel's centre, nearest neighbour. The clamp holds the
                // index inside the picture when x + w reaches 1.
                var sx = Math.Clamp((int)((x + w * (col + 0.5) / ThumbW) * photo.W), 0, photo.W - 1);
                var sy = Math.Clamp((int)((y + h * (row + 0.5) / ThumbH) * photo.H), 0, photo.H - 1);
                // With Bgra8888 read as little-endian ints, alpha is the top byte, so this forces
                // every texel opaque before masking.
                texels[row * ThumbW + col] = photo.Texels[sy * photo.W + sx] | unchecked((int)0xFF000000);
            }
        return Png(Masked(texels, ThumbW, ThumbH, mask), ThumbW, ThumbH);
    }

    private static int[] Masked(int[] texels, int w, int h, (int[] Texels, int W, int H)? mask)
    {
        if (mask is not { } m) return texels;
        var result = new int[w * h];
        for (var row = 0; row < h; row++)
            for (var col = 0; col < w; col++)
            {
                // Nearest mask texel, multiplied before dividing so the integer steps stay even. A
                // 416×576 mask on a 208×288 thumbnail reads mask row 2·row and column 2·col. Only
                // the mask's alpha byte is used.
                var keep = m.Texels[row * m.H / h * m.W + col * m.W / w] >> 24 & 0xFF;
                var px = texels[row * w + col];
                // The arithmetic shift carries the sign of an opaque texel down, and & 0xFF strips
                // it again.
                var a = px >> 24 & 0xFF;
                // Precedence makes this (px & 0x00FFFFFF) | ((a * keep / 255) << 24), so only the
                // alpha changes. It is scaled by the mask's alpha: a = 255 and keep = 128 give
                // 128.
                result[row * w + col] = px & 0x00FFFFFF | a * keep / 255 << 24;
            }
        return result;
    }

    /// <summary>A thumbnail filled from the whole picture: on black and masked, or on transparent
    /// and unmasked when <paramref name="noCut"/> is set.</summary>
    public static byte[] ThumbFromPicture(SKBitmap source, (int[] Texels, int W, int H)? mask, bool noCut)
    {
        using var cut = new SKBitmap(new SKImageInfo(ThumbW, ThumbH, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(cut))
        using (var picture = SKImage.FromBitmap(source))
        {
            canvas.Clear(noCut ? SKColors.Transparent : SKColors.Black);
            // The larger scale fills the whole thumbnail and crops the overflow.
            var scale = Math.Max((double)ThumbW / source.Width, (double)ThumbH / source.Height);
            var dw = (float)(source.Width * scale);
            var dh = (float)(source.Height * scale);
            canvas.DrawImage(picture, new SKRect(0, 0, source.Width, source.Height),
                SKRect.Create((ThumbW - dw) / 2f, (ThumbH - dh) / 2f, dw, dh), Good);
        }
        // Without a cut the pixels are read back unpremultiplied so the transparent edges keep
        // their colours.
        if (!noCut) return Png(Masked(Pixels(cut), ThumbW, ThumbH, mask), ThumbW, ThumbH);
        var texels = new int[ThumbW * ThumbH];
        // Pinned so the native read can write straight into the managed array. Rows are ThumbW·4
        // bytes.
        var pin = GCHandle.Alloc(texels, GCHandleType.Pinned);
        try
        {
            using var shot = cut.PeekPixels();
            shot.ReadPixels(new SKImageInfo(ThumbW, ThumbH, SKColorType.Bgra8888, SKAlphaType.Unpremul), pin.AddrOfPinnedObject(), ThumbW * 4);
        }
        finally { pin.Free(); }
        return Png(texels, ThumbW, ThumbH);
    }
}
