/*
 * Display rows for a picture library. PictureRow wraps a PictureItem with a thumbnail, a joined
 * list of its users, a problem message from PictureLibrary and tile dimensions chosen by kind.
 * GamePictureRow describes a game picture in one attire, with a thumbnail that can be set later, a
 * key picked from whichever identifying field is set, and a PNG file name built from name, attire
 * and kind. PictureTab holds a tab's label, which raises change notifications.
 */
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Alrovio.App.ViewModels;

/// <summary>One picture in the library.</summary>
public sealed class PictureRow
{
    public PictureItem Item { get; }
    public Bitmap? Thumb { get; }
    public string UsedBy { get; }
    public int UsedByCount { get; }
    public string Problem { get; } = "";
    public string Name => Item.Name;
    /// <summary>
    /// When PictureLibrary.Size returns null the text is empty; a size of (640, 480) gives "640 ×
    /// 480".
    /// </summary>
    public string? SizeText => PictureLibrary.Size(Item.File) is { } size ? $"{size.Item1} × {size.Item2}" : "";
    public string Caption => Name + " · " + SizeText;
    public bool HasProblem => Problem.Length > 0;
    public string DownloadedTag { get; }
    public bool IsDownloaded => DownloadedTag.Length > 0;
    /// <summary>A tile's outer width and thumbnail height — each kind is shaped like the picture it
    /// stands for.</summary>
    public double TileWidth => TileSize(Item.Kind).Width;
    public double ThumbHeight => TileSize(Item.Kind).Height;

    public static (double Width, double Height) TileSize(PictureKind kind) => kind switch
    {
        PictureKind.Render => (150, 170),
        PictureKind.Icon or PictureKind.StageThumbnail => (138, 126),
        PictureKind.StagePicture => (200, 104),
        PictureKind.StageName => (220, 64),
        _ => (200, 96),
    };

    public PictureRow(PictureItem item, Bitmap? thumb, IReadOnlyList<string> usedBy, string? downloadedTag = null)
    {
        Item = item;
        Thumb = thumb;
        // An empty list gives UsedBy "" and UsedByCount 0.
        UsedBy = string.Join(", ", usedBy);
        UsedByCount = usedBy.Count;
        // A null problem or tag is stored as "", so HasProblem and IsDownloaded only need to test
        // the length.
        Problem = PictureLibrary.Problem(item) ?? "";
        DownloadedTag = downloadedTag ?? "";
    }

    /// <summary>A thumbnail decoded small, at the given width; null where the file can't be read.</summary>
    public static Bitmap? Small(string file, int width)
    {
        // Any failure while opening or decoding returns null instead of throwing, so one bad file
        // doesn't stop the library from loading.
        try
        {
            using var stream = File.OpenRead(file);
            return Bitmap.DecodeToWidth(stream, width, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>One game picture, in one attire.</summary>
public sealed partial class GamePictureRow : ObservableObject
{
    public required SelectPictureKind Kind { get; init; }
    public int Stage { get; init; } = -1;
    public string? StandardFile { get; init; }
    public int Spare { get; init; } = -1;
    public required string Name { get; init; }
    public required string Line { get; init; }
    public required string SizeText { get; init; }
    public bool IsArena => Stage >= 0 || StandardFile != null;
    /// <summary>
    /// Stage wins over Spare; when neither is set, the number is worked out from kind and attire.
    /// </summary>
    public int Number => Stage >= 0 ? Stage : Spare >= 0 ? Spare : MainViewModel.GamePictureNumber(Kind, Attire);
    public Alrovio.Core.MoveFormat.GameAttire? Attire { get; init; }
    public double TileWidth { get; init; }
    public double ThumbHeight { get; init; }
    public string SubText => Line.Length > 0 ? Line + " · " + SizeText : SizeText;
    public string Caption => (Line.Length > 0 ? Name + " · " + Line : Name) + " · " + SizeText + " · original";
    /// <summary>
    /// Spare is checked first, so a row with both Spare and Stage set is keyed as a spare, for
    /// example "spare:Icon:3".
    /// </summary>
    public string Key => Spare >= 0 ? $"spare:{Kind}:{Spare}"
        : StandardFile != null ? StandardArenas.Key(Name)
        : Stage >= 0 ? ArenaParts.GameKey(Stage)
        : GamePick.Of(Attire).Key;

    /// <summary>
    /// The generated Thumb property raises change notifications, so a thumbnail can be assigned
    /// after the row is shown.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _thumb;

    public string FileName
    {
        get
        {
            var kind = Kind switch
            {
                SelectPictureKind.Render => "render",
                SelectPictureKind.Icon => "icon",
                SelectPictureKind.StagePicture => "big picture",
                SelectPictureKind.StageThumbnail => "thumbnail",
                SelectPictureKind.StageName => "name strip",
                _ => "logo",
            };
            // Characters that aren't allowed in file names are dropped, so a name like "A:B "
            // becomes "AB".
            var name = new string(Name.Where(c => !System.IO.Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
            // The attire is added only when its Of isn't 1 and the kind isn't Logo, so "Kai" with
            // attire 2 of 3 as a Render gives "Kai 2 render.png".
            return Attire is { Of: not 1 } && Kind != SelectPictureKind.Logo
                ? $"{name} {Attire.Attire} {kind}.png"
                : $"{name} {kind}.png";
        }
    }

    /// <summary>What the picture filter matches — the name and the line together.</summary>
    public string SearchText => Name + " " + Line;
}

/// <summary>One of the library's tabs.</summary>
public sealed partial class PictureTab : ObservableObject
{
    [ObservableProperty]
    private string _label = "";
}
