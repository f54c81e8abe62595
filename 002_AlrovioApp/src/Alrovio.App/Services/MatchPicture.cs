namespace Alrovio.App.Services;

// The latest match picture, held so it can be copied into frames.
public static class MatchPicture
{
    // The picture's full size in pixels.
    public const int FullW = 854;
    public const int FullH = 480;

    /// <summary>
    /// The field is volatile so a CopyTo on another thread sees the latest array. CopyTo reads it
    /// once, so one call uses one picture throughout.
    /// </summary>
    private static volatile int[]? _picture;

    public static void Use(int[]? picture) => _picture = picture;

    // Copies the middle of the picture into a frame of w x h pixels, as many
    // rows as both hold.
    public static void CopyTo(int[] px, int w, int h)
    {
        var picture = _picture;
        if (picture is null) return;
        // Centres the frame across the width, e.g. a 640-wide frame starts at column 107.
        int x = (FullW - w) / 2;
        for (int row = 0; row < Math.Min(h, FullH); row++)
            Array.Copy(picture, row * FullW + x, px, row * w, w);
    }
}
