using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace Alrovio.App.Services;

/// <summary>
/// What one wording comes out as: its colours, whether the shadow
/// under it is drawn at all, and the wording itself where the theme
/// supplies one.
/// </summary>
public sealed record MenuWordsChange(string? Text = null, (int R, int G, int B)? Normal = null,
    (int R, int G, int B)? Highlighted = null, bool? Shadow = null, bool NormalIsHighlight = false,
    bool? ShadowHigh = null);

/// <summary>
/// Everything a theme amounts to on one screen: the pictures it
/// replaces, the wordings it styles, and the three colours and three
/// shadows a theme may replace in all of them at once.
/// </summary>
public sealed class MenuLook
{
    public Dictionary<string, MenuChange> Pictures { get; init; } = [];
    public Dictionary<string, MenuWordsChange> Words { get; } = [];
    public (int R, int G, int B)? Highlight { get; set; }
    public (int R, int G, int B)? Normal { get; set; }
    public (int R, int G, int B)? Combo { get; set; }
    public bool ShadowNormal { get; set; } = true;
    public bool ShadowHigh { get; set; } = true;
    public bool ShadowCombo { get; set; } = true;

    /// <summary>
    /// Whether the theme's shared file sets its story card to none.
    /// </summary>
    public bool StoryCardPlain { get; init; }

    /// <summary>
    /// Is anything to be drawn with a shadow off?
    /// </summary>
    public bool AnyShadowOff => !ShadowNormal || !ShadowHigh || !ShadowCombo;

    public int WordsShown { get; set; }

    /// <summary>
    /// The fonts the theme names for its menus, headers and banners,
    /// where the named file exists.
    /// </summary>
    public string? MenuFont { get; set; }
    public string? HeaderFont { get; set; }
    public string? BannerFont { get; set; }

    public int? Tip { get; set; }
    public (MenuPlace Object, MenuPlace Word)? PickedPlace { get; set; }

    public bool SongBox { get; set; }
    public bool OnlySongBox { get; set; }

    public (int[] Pixels, int Width, int Height)? PhotoPicture { get; set; }

    public string? PhotoKey { get; set; }

    public Dictionary<int, (int[] Pixels, int Width, int Height)> GalleryThumbs { get; } = [];

    public static readonly MenuLook None = new();
}

public static class MenuThemePictures
{
    /// <summary>
    /// Returns null, never throws, when the file is missing or anything fails while reading it. A
    /// result is reused only while the file's full path, length and last write time all stay the
    /// same, so an edited file decodes again. A picture that decodes to null is kept as null too,
    /// but a thrown failure is not kept and is retried on the next call.
    /// </summary>
    public static (int[] Pixels, int Width, int Height, int SourceWidth, int SourceHeight)? Open(
        string file)
    {
        try
        {
            var info = new FileInfo(file);
            if (!info.Exists) return null;
            var key = (info.FullName, info.Length, info.LastWriteTimeUtc);
            // The lock covers only the lookup and the store, not the decode. Two callers can both
            // decode the same file, and the later store replaces the earlier one with the same
            // result.
            lock (Read)
                if (Read.TryGetValue(key, out var done)) return done;
            var decoded = Decode(file);
            lock (Read) Read[key] = decoded;
            return decoded;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The longest side a decoded picture is kept at.
    /// </summary>
    private const int ViewSide = 1024;

    /// <summary>
    /// Each file's pixels, decoded once and kept for as long as the
    /// application runs, keyed by path, size and time written.
    /// </summary>
    private static readonly Dictionary<(string File, long Size, DateTime Written),
        (int[] Pixels, int Width, int Height, int SourceWidth, int SourceHeight)?> Read = [];

    private static (int[] Pixels, int Width, int Height, int SourceWidth, int SourceHeight)? Decode(
        string file)
    {
        using var codec = SKCodec.Create(file);
        if (codec is null) return null;
        using var loaded = SKBitmap.Decode(codec,
            new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888,
                SKAlphaType.Unpremul));
        if (loaded is null) return null;
        var sourceWidth = loaded.Width;
        var sourceHeight = loaded.Height;
        var bitmap = loaded;
        SKBitmap? reduced = null;
        // Only pictures larger than ViewSide on some side are reduced, keeping their proportions.
        // For example, 2048x1536 gives a scale of 0.5 and becomes 1024x768.
        if (sourceWidth > ViewSide || sourceHeight > ViewSide)
        {
            var scale = ViewSide / (double)Math.Max(sourceWidth, sourceHeight);
            // The cast truncates, and Math.Max keeps a thin side at one pixel. For example, 4000x3
            // scales by 0.256 and becomes 1024x1, not 1024x0.
            reduced = loaded.Resize(new SKImageInfo(Math.Max(1, (int)(sourceWidth * scale)),
                Math.Max(1, (int)(sourceHeight * scale)), SKColorType.Bgra8888,
                SKAlphaType.Unpremul), new SKSamplingOptions(SKCubicResampler.Mitchell));
            // When Resize yields null, the full-size bitmap is used.
            if (reduced is not null) bitmap = reduced;
        }
        // With Bgra8888, each int holds one pixel, which reads as 0xAARRGGBB on a little-endian
        // machine. ToArray copies the pixels so both bitmaps can be disposed afterwards.
        var pixels = MemoryMarshal.Cast<byte, int>(bitmap.GetPixelSpan()).ToArray();
        // SourceWidth and SourceHeight are the sizes before any reduction.
        var result = ((int[], int, int, int, int)?)(pixels, bitmap.Width, bitmap.Height,
            sourceWidth, sourceHeight);
        reduced?.Dispose();
        return result;
    }

    /// <summary>
    /// A piece's full name: <c>screen.name</c> where the catalogue knows
    /// a piece by that name, and the name as given otherwise.
    /// </summary>
    public static string FullName(string? screen, string name) =>
        screen is not null && MenuCatalogue.Piece($"{screen}.{name}") is not null
            ? $"{screen}.{name}" : name;

    /// <summary>
    /// The shared file is scanned first, so a screen's entry with the same full name replaces the
    /// shared one.
    /// </summary>
    public static Dictionary<string, MenuChange> Changes(JsonObject shared,
        IEnumerable<(string Screen, JsonObject Content)> screens, Func<string, string> where)
    {
        var changes = new Dictionary<string, MenuChange>();
        Scan(shared, null, where, changes);
        foreach (var (screen, content) in screens) Scan(content, screen, where, changes);
        return changes;
    }

    /// <summary>
    /// An entry's fit, in the three values the player has: &lt;c&gt;stretch&lt;/c&gt;
    /// when no fit is named or the word is none of the three, and the
    /// word itself otherwise.
    /// </summary>
    public static string FitOf(JsonObject entry)
    {
        var fit = Text(entry, "fit");
        return fit is "fit" or "fill" ? Text(entry, "fit")! : "stretch";
    }

    /// <summary>
    /// Yields an empty string, not null, when the key is missing or isn't a JSON string. Callers
    /// test the length.
    /// </summary>
    public static string Text(JsonObject? o, string key) =>
        o?[key] is JsonValue value && value.TryGetValue(out string? text) ? text : "";

    /// <summary>
    /// A three-number colour, clamped and rounded the way the player's
    /// bytes are kept, or nothing of it when absent or not three
    /// numbers.
    /// </summary>
    public static (int R, int G, int B)? Rgb(JsonNode? node)
    {
        if (node is not JsonArray { Count: 3 } array
            || Number(array[0]) is not { } red || Number(array[1]) is not { } green
            || Number(array[2]) is not { } blue) return null;
        // Math.Round rounds halves to even, so 127.5 gives 128 and 128.5 gives 128. Then -3
        // becomes 0 and 300 becomes 255.
        static int Byte(double n) => (int)Math.Clamp(Math.Round(n), 0, 255);
        return (Byte(red), Byte(green), Byte(blue));
    }

    /// <summary>
    /// Parses the raw JSON text, so only real JSON numbers count. A quoted "12" keeps its quotes
    /// and fails.
    /// </summary>
    internal static double? Number(JsonNode? n) => n is JsonValue &&
        double.TryParse(n.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture,
            out var number) ? number : null;

    private static void Scan(JsonObject file, string? screen, Func<string, string> where,
        Dictionary<string, MenuChange> changes)
    {
        if (file["pieces"] is not JsonObject pieces) return;
        // A screen's picture paths are looked up under that screen's own folder. The shared file's
        // paths are passed to where as given.
        var directory = screen is null ? "" : $"{screen}/";
        foreach (var (name, node) in pieces)
        {
            var full = FullName(screen, name);
            if (node is not JsonObject entry) continue;
            // Only the pictures are taken here.
            var piece = MenuCatalogue.Piece(full);
            // Names the catalogue doesn't know, or knows as something other than a menu picture,
            // are skipped.
            if (piece is not { IsPicture: true, IsMenus: true }) continue;
            if (Text(entry, "picture") is not { Length: > 0 } path) continue;
            var decoded = Open(where($"{directory}{path}"));
            // A missing or undecodable picture leaves any earlier change for the same name in
            // place, such as the shared file's.
            if (decoded is not { } d) continue;
            var change = new MenuChange(d.Pixels, d.Width, d.Height, d.SourceWidth,
                d.SourceHeight, FitOf(entry), Text(entry, "colour") == "white",
                Text(entry, "shape") == "16:9");
            changes[full] = change;
            // A joined piece is also stored under each of its parts' names, with the same pixels
            // and each copy tagged with its Part. This replaces any earlier entries for those
            // names.
            if (piece is { IsJoined: true })
                foreach (var part in piece.Parts)
                    changes[part.Name] = change with { Part = part };
        }
    }

    private static void Style(JsonObject file, string? screen, MenuLook look)
    {
        if (file["pieces"] is not JsonObject pieces) return;
        foreach (var (name, node) in pieces)
        {
            var full = FullName(screen, name);
            if (node is not JsonObject entry) continue;
            var piece = MenuCatalogue.Piece(full);
            if (piece is not { IsWords: true, IsMenus: true }) continue;
            // The colour key may be a three-number array, which gives the normal colour. It may
            // also be the string "highlight", which sets NormalIsHighlight and leaves Normal null.
            var top = entry["colour"];
            look.Words[full] = new MenuWordsChange(piece.Source == "text" ? WordsOf(entry) : null,
                Rgb(top),
                Rgb(entry["highlighted"]),
                entry["shadow"] is JsonValue b && b.TryGetValue(out bool shown) ? shown : null,
                NormalIsHighlight: top is JsonValue v && v.TryGetValue(out string? use)
                    && use == "highlight",
                ShadowHigh: entry["shadow highlighted"] is JsonValue h
                    && h.TryGetValue(out bool raised) ? raised : null);
        }
    }

    /// <summary>
    /// A wording's words: <c>text</c> where the file gives one, and
    /// otherwise the first of its lines.
    /// </summary>
    public static string? WordsOf(JsonObject entry)
    {
        if (entry["text"] is JsonValue text && text.TryGetValue(out string? all)) return all;
        if (entry["lines"] is JsonArray lines && lines.Count > 0
            && lines[0] is JsonValue line && line.TryGetValue(out string? first))
            return first;
        return null;
    }

    /// <summary>
    /// Whether a shadow is on: the entry's own line, then the all-line
    /// underneath that, then on.
    /// </summary>
    public static bool ShadowOf(JsonObject shared, string kind) =>
        shared["shadows"] is not JsonObject shadows
            || shadows[kind] is not JsonValue value || !value.TryGetValue(out bool shown)
            ? shared["shadow"] is not JsonValue fallback || !fallback.TryGetValue(out bool all) || all
            : shown;

    /// <summary>
    /// Everything one theme amounts to on the screen called here:
    /// the pictures its pieces replace, the wordings it styles, and
    /// the three colours and three shadows it replaces in all of them.
    /// </summary>
    public static MenuLook Look(JsonObject shared,
        IEnumerable<(string Screen, JsonObject Content)> screens, Func<string, string> where)
    {
        // Taken once into a list because it is walked twice: once for pictures and once for
        // wordings.
        var list = screens.ToList();
        var look = new MenuLook
        {
            Pictures = Changes(shared, list, where),
            Highlight = Rgb(shared["highlight"]),
            Normal = Rgb(shared["normal"]),
            Combo = Rgb(shared["combo"]),
            ShadowNormal = ShadowOf(shared, "normal"),
            ShadowHigh = ShadowOf(shared, "highlighted"),
            ShadowCombo = ShadowOf(shared, "combo"),
            StoryCardPlain = Text(shared, "story card") == "none",
        };
        // The fonts the theme names, taken where the named file exists.
        if (shared["fonts"] is JsonObject fonts)
        {
            // The font file has to exist when the look is built. Otherwise that font stays null.
            if (Text(fonts, "menu") is { Length: > 0 } menu && File.Exists(where(menu)))
                look.MenuFont = where(menu);
            if (Text(fonts, "header") is { Length: > 0 } header && File.Exists(where(header)))
                look.HeaderFont = where(header);
            if (Text(fonts, "banner") is { Length: > 0 } banner && File.Exists(where(banner)))
                look.BannerFont = where(banner);
        }
        // Shared styles go first, and a screen's entry with the same full name replaces them.
        Style(shared, null, look);
        foreach (var (screen, content) in list) Style(content, screen, look);
        return look;
    }

    /// <summary>
    /// The format codes in a text, each followed by a bar; a doubled
    /// percent sign is no code.
    /// </summary>
    public static string Codes(string text)
    {
        var codes = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '%') continue;
            // A doubled percent sign skips both characters, so "%%d" yields no code.
            if (i + 1 < text.Length && text[i + 1] == '%') { i++; continue; }
            // Flags, widths, precision and l/h length letters are run over, and the next character
            // ends the code. For example, "Score %5d of %%" yields "%5d|".
            var end = i + 1;
            while (end < text.Length && "-+ #0123456789.lh".Contains(text[end])) end++;
            // A code cut off by the end of the text is dropped.
            if (end >= text.Length) continue;
            codes.Append(text.AsSpan(i, end - i + 1)).Append('|');
            i = end;
        }
        return codes.ToString();
    }
}
