/*
 * Holds one gallery slot's immutable data, where each image can be an existing string reference,
 * new bytes, or both.
 */
namespace Alrovio.App.Services;

public sealed record MenuGallerySlot
{
    public string? Picture { get; init; }
    public string? Thumbnail { get; init; }
    public string Shown { get; init; } = "";
    public string Made { get; init; } = "";
    public string Cut { get; init; } = "";
    public double BoxX { get; init; } = 0.19;
    public double BoxY { get; init; } = 0.06;
    public double BoxW { get; init; } = 0.62;
    public string From { get; init; } = "";
    public int W { get; init; }
    public int H { get; init; }
    public byte[]? NewPicture { get; init; }
    public byte[]? NewThumbnail { get; init; }
    public string? ThumbSource { get; init; }
    public byte[]? NewThumbSource { get; init; }

    /// <summary>
    /// Each Has flag is true when either the string or its byte array is set, so a slot holding
    /// only new bytes still counts as having that image.
    /// </summary>
    public bool HasThumbSource => ThumbSource != null || NewThumbSource != null;
    public bool HasPicture => Picture != null || NewPicture != null;
    public bool HasThumbnail => Thumbnail != null || NewThumbnail != null;
}
