using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alrovio.Core;

namespace Alrovio.App.Services;

#region pictures

/// <summary>
/// The pictures the tool's library keeps: one folder per kind under the tool's Pictures folder.
/// </summary>
public static class PictureLibrary
{
    /// <summary>The library folder holding the pictures of a kind.</summary>
    public static string Folder(PictureKind kind) => kind switch
    {
        PictureKind.Render => "renders",
        PictureKind.Icon => "icons",
        PictureKind.Logo => "logos",
        PictureKind.StagePicture => "stage pictures",
        PictureKind.StageThumbnail => "stage thumbnails",
        _ => "stage name strips",
    };

    /// <summary>What a kind is called in the screen's words.</summary>
    public static string Words(PictureKind kind) => kind switch
    {
        PictureKind.Render => "render",
        PictureKind.Icon => "icon",
        PictureKind.Logo => "logo",
        PictureKind.StagePicture => "big picture",
        PictureKind.StageThumbnail => "thumbnail",
        _ => "name strip",
    };

    /// <summary>True for the pictures an arena is chosen by.</summary>
    public static bool IsStage(PictureKind kind) => kind >= PictureKind.StagePicture;

    /// <summary>The size the game wants the picture to be.</summary>
    public static (int width, int height) GameSize(PictureKind kind) => kind switch
    {
        PictureKind.Render => (128, 256),
        PictureKind.Icon => (64, 64),
        PictureKind.Logo => (128, 64),
        PictureKind.StagePicture => (256, 128),
        PictureKind.StageThumbnail => (64, 64),
        _ => (256, 32),
    };

    /// <summary>The game's size for a picture, as the screen writes it: "256 × 128,
    /// can be bigger".</summary>
    public static string SizeLine(PictureKind kind)
    {
        var (w, h) = GameSize(kind);
        return $"{w} × {h}, can be bigger";
    }

    /// <summary>
    /// Small is reported by Problem, ProblemOf and AddedText, but Refused lets it through: a small
    /// picture is kept and only warned about.
    /// </summary>
    private enum Fault { None, Unreadable, Shape, Small }

    /// <summary>What is wrong with a picture, compared to the size the game wants.</summary>
    private static Fault Check(PictureItem item) => Check(item.Kind, item.File);

    private static Fault Check(PictureKind kind, string file)
    {
        var size = Size(file);
        // A file Size can't read, or one whose header gives a zero or negative side, counts as
        // unreadable.
        if (size is not { } s || s.width <= 0 || s.height <= 0) return Fault.Unreadable;
        var (w, h) = GameSize(kind);
        // A picture passes the shape check when its aspect ratio is within 2% of the game's. For
        // 256 × 128 (ratio 2.0, allowance 0.04), a 300 × 152 picture (1.974) passes, but 300 × 160
        // (1.875) is a Shape fault.
        if (Math.Abs((double)s.width / s.height - (double)w / h) > 0.02 * w / h) return Fault.Shape;
        // Only a picture of the right shape gets here, and it must reach the game size in both
        // directions to pass.
        return s.width >= w && s.height >= h ? Fault.None : Fault.Small;
    }

    /// <summary>The reason to refuse a picture, or null when there is none. <paramref name="done"/>
    /// is the past tense the verdict is written in — "added", "chosen", "kept".</summary>
    public static string? Refused(PictureKind kind, string file, string done = "added")
    {
        var (w, h) = GameSize(kind);
        // Only Unreadable and Shape refuse a picture; Small falls to null here.
        return Check(kind, file) switch
        {
            Fault.Unreadable => $"{Path.GetFileName(file)} isn't {done}: it can't be read as a PNG.",
            Fault.Shape => $"{Path.GetFileName(file)} isn't {done}: it isn't the same shape as {w} × {h}.",
            _ => null,
        };
    }

    /// <summary>The size problem in words for a row, or null when the picture is the right
    /// size and shape.</summary>
    public static string? Problem(PictureItem item)
    {
        var (w, h) = GameSize(item.Kind);
        return Check(item) switch
        {
            Fault.Unreadable => "It can't be read as a PNG.",
            Fault.Shape => $"Not the same shape as {w} × {h}: it will be stretched.",
            Fault.Small => $"Smaller than {w} × {h}: it will look soft.",
            _ => null,
        };
    }

    /// <summary>The size problem in words, opened with <paramref name="what"/> — which says what
    /// sits there instead: "The banner", "The background", and so on.</summary>
    public static string? ProblemOf(string what, PictureItem item)
    {
        var (w, h) = GameSize(item.Kind);
        return Check(item) switch
        {
            Fault.Unreadable => what + " can't be read as a PNG.",
            Fault.Shape => $"{what} isn't the same shape as {w} × {h}: it will be stretched.",
            Fault.Small => $"{what} is smaller than {w} × {h}: it will look soft.",
            _ => null,
        };
    }

    /// <summary>What the screen writes when a picture is added and something is wrong with it,
    /// or null when nothing is.</summary>
    public static string? AddedText(PictureItem item)
    {
        var (w, h) = GameSize(item.Kind);
        return Check(item) switch
        {
            Fault.Unreadable => $"{item.Name} is added. It can't be read as a PNG.",
            Fault.Shape => $"{item.Name} is added. It isn't the same shape as {w} × {h}: it will be stretched.",
            Fault.Small => $"{item.Name} is added. It's smaller than {w} × {h}: it will look soft.",
            _ => null,
        };
    }

    /// <summary>The pictures of a kind, by name.</summary>
    public static List<PictureItem> List(ToolHome home, PictureKind kind)
    {
        var folder = Path.Combine(home.Pictures, Folder(kind));
        return !Directory.Exists(folder) ? [] :
            Directory.GetFiles(folder, "*.png").Order(StringComparer.CurrentCultureIgnoreCase)
                .Select(f => new PictureItem { Kind = kind, File = f }).ToList();
    }

    /// <summary>The picture a key names, among the library's — null when it names none.</summary>
    public static PictureItem? Find(ToolHome home, string key)
    {
        // A key is exactly "folder/name". A name holding a backslash or starting with a dot, such
        // as "..", is turned away.
        if (string.IsNullOrEmpty(key) || key.Split('/') is not [var folder, var name] ||
            name.Contains('\\') || name.StartsWith('.')) return null;
        foreach (var kind in Enum.GetValues<PictureKind>())
        {
            // The first kind whose folder matches decides the result. If that file is missing, no
            // other kind is tried.
            if (Folder(kind) != folder) continue;
            var file = Path.Combine(home.Pictures, folder, name);
            return File.Exists(file) ? new PictureItem { Kind = kind, File = file } : null;
        }
        return null;
    }

    /// <summary>Copies a PNG into the library folder of its kind, named for what it is rather
    /// than for the file that held it when a name is given.</summary>
    public static PictureItem Add(ToolHome home, PictureKind kind, string source, string? name = null)
    {
        // Only the file name's extension is checked here. The content is judged by Check.
        if (!Path.GetExtension(source).Equals(".png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Pictures are PNG files.");
        var folder = Path.Combine(home.Pictures, Folder(kind));
        Directory.CreateDirectory(folder);

        var stem = ModExport.SafeName(name ?? Path.GetFileNameWithoutExtension(source));
        var dest = Path.Combine(folder, stem + ".png");
        // An existing "Sky.png" makes the copy "Sky 2.png", then "Sky 3.png", and so on.
        for (var n = 2; File.Exists(dest); n++) dest = Path.Combine(folder, $"{stem} {n}.png");
        File.Copy(source, dest);
        return new PictureItem { Kind = kind, File = dest };
    }

    /// <summary>Puts a new PNG file where a library picture is.</summary>
    public static void Replace(PictureItem item, string source)
    {
        if (!Path.GetExtension(source).Equals(".png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Pictures are PNG files.");
        // The path stays the same, so the picture's key, and everything naming it, still holds.
        File.Copy(source, item.File, overwrite: true);
    }

    /// <summary>Takes a picture away from the library for good.</summary>
    public static void Delete(PictureItem item) => File.Delete(item.File);

    /// <summary>Takes a picture away from the library for good — and, for an arena picture,
    /// takes it away from the arenas that name it, so none of them is left holding a name that
    /// ceased to exist.</summary>
    public static void Delete(ToolHome home, PictureItem item)
    {
        Delete(item);
        // Arenas drop the deleted picture's name (null). Roster pictures are only deleted from
        // disk.
        if (IsStage(item.Kind)) ArenaLibrary.PictureMoved(home, item.Key, null);
    }

    /// <summary>What the screen says about a name for a kind: why it can't be used, or null
    /// when it can. <paramref name="renaming"/> is the picture being renamed, whose own name
    /// may be given again.</summary>
    public static string? CheckName(ToolHome home, PictureKind kind, string name, PictureItem? renaming = null)
    {
        name = name.Trim();
        if (name.Length == 0) return "A name is needed.";
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "A name can't have any of these: \\ / : * ? \" < > |";
        // Another picture's name blocks this one, ignoring case. With no picture being renamed,
        // every existing picture counts, so FreeName's item blocks its own name.
        if (List(home, kind).Any(p => p.File != renaming?.File &&
                                      p.BareName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return $"Another {Words(kind)} in the tool is called {name}: type another name.";
        return null;
    }

    /// <summary>A name such a picture can take: the one it had, counted up until the library
    /// holds no picture of this kind with it.</summary>
    public static string FreeName(ToolHome home, PictureItem item)
    {
        var stem = item.BareName.Trim();
        var n = 2;
        var at = stem.LastIndexOf(' ');
        // A trailing positive number is counted on from. "Sky 3" tries "Sky 4" first, and "Sky"
        // tries "Sky 2". "Sky 0" keeps its whole name as the stem and tries "Sky 0 2".
        if (at > 0 && int.TryParse(stem[(at + 1)..], out var counted) && counted > 0)
        {
            n = counted + 1;
            stem = stem[..at];
        }
        for (var i = n; i < n + 1000; i++)
        {
            var candidate = $"{stem} {i}";
            if (CheckName(home, item.Kind, candidate) is null) return candidate;
        }
        // After a thousand taken candidates the bare stem comes back, which may itself be taken.
        return stem;
    }

    /// <summary>Gives a library picture its name, keeping its kind — and carries the name to
    /// the places that would otherwise hold a name that ceased to exist.</summary>
    public static PictureItem Rename(ToolHome home, PictureItem item, string name)
    {
        var file = Path.Combine(Path.GetDirectoryName(item.File)!, name.Trim() + ".png");
        // The comparison is ordinal, so a rename that only changes case still moves the file.
        if (!file.Equals(item.File, StringComparison.Ordinal)) File.Move(item.File, file);
        var renamed = new PictureItem { Kind = item.Kind, File = file };
        // Arenas or rosters are told only when the key really changed. Stage pictures go to arenas
        // and every other kind to rosters.
        if (renamed.Key != item.Key)
        {
            if (IsStage(item.Kind)) ArenaLibrary.PictureMoved(home, item.Key, renamed.Key);
            else RosterLibrary.PictureMoved(home, item.Key, renamed.Key);
        }
        return renamed;
    }

    /// <summary>Puts a copy of a picture under a new name in its folder.</summary>
    public static PictureItem Duplicate(ToolHome home, PictureItem item, string name)
    {
        var file = Path.Combine(Path.GetDirectoryName(item.File)!, name.Trim() + ".png");
        // Without overwrite this throws when the name is already taken.
        File.Copy(item.File, file);
        return new PictureItem { Kind = item.Kind, File = file };
    }

    /// <summary>The size a PNG is, read from its IHDR chunk.</summary>
    public static (int width, int height)? Size(string file)
    {
        try
        {
            using var f = File.OpenRead(file);
            var head = new byte[24];
            // Only bytes 1–3 of the PNG signature are checked. Width and height are the big-endian
            // ints at offsets 16 and 20, inside IHDR.
            if (f.Read(head, 0, 24) < 24 || head[1] != 0x50 || head[2] != 0x4E || head[3] != 0x47) return null;
            // A side of 2^31 or more reads back negative, which Check treats as unreadable.
            int Big(int at) => (head[at] << 24) | (head[at + 1] << 16) | (head[at + 2] << 8) | head[at + 3];
            return (Big(16), Big(20));
        }
        catch { return null; }
    }
}
#endregion

#region png

/// <summary>
/// Writes an 8-bit RGBA PNG with every row unfiltered.
/// </summary>
public static class PngFile
{
    public static void Write(string path, int[] texels, int w, int h)
    {
        using var raw = new MemoryStream();
        // leaveOpen keeps raw usable after z is disposed. The block must close before raw.ToArray
        // so the compressed data is flushed.
        using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            var row = new byte[1 + w * 4]; // filter byte 0 = None per row
            for (var y = 0; y < h; y++)
            {
                // The row buffer is reused, so the filter byte is set again every row.
                row[0] = 0;
                for (var x = 0; x < w; x++)
                {
                    // Texels are row-major, w × h, with alpha in the top byte and then red, green,
                    // blue. They are written out as R, G, B, A.
                    var v = texels[y * w + x];
                    var o = 1 + x * 4;
                    row[o] = (byte)(v >> 16);
                    row[o + 1] = (byte)(v >> 8);
                    row[o + 2] = (byte)v;
                    row[o + 3] = (byte)(v >> 24);
                }
                z.Write(row);
            }
        }

        // Bytes 10–12 (compression, filter and interlace methods) stay 0, as PNG requires.
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 6; // RGBA

        // The whole file is written beside the target and then moved over it, so the path never
        // holds a partial PNG. A failure part-way leaves the ".part" file.
        var part = path + ".part";
        using (var f = File.Create(part))
        {
            f.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            Chunk(f, "IHDR", ihdr);
            Chunk(f, "IDAT", raw.ToArray());
            Chunk(f, "IEND", []);
        }
        File.Move(part, path, overwrite: true);
    }

    private static void Chunk(Stream f, string type, byte[] data)
    {
        var len = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        f.Write(len);
        var name = System.Text.Encoding.ASCII.GetBytes(type);
        f.Write(name);
        f.Write(data);
        // CRC-32 as PNG uses it: it covers the chunk type and data but not the length, starts from
        // all ones and is inverted at the end.
        var crc = 0xFFFFFFFFu;
        foreach (var b in name.Concat(data))
        {
            crc ^= b;
            for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        // The length buffer is reused to write the CRC.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(len, ~crc);
        f.Write(len);
    }
}
#endregion
