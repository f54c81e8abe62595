using Avalonia.Media.Imaging;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.ViewModels;

/// <summary>The picture a key names, in one place: a GamePick is read out of the linked game when the key names one, a stored
/// picture out of this app's copies otherwise.</summary>
public static class AttirePictures
{
    /// <summary>Which of an attire's faces a picture key names.</summary>
    public static SelectPictureKind Of(PictureKind kind) => kind switch
    {
        PictureKind.Render => SelectPictureKind.Render,
        PictureKind.Icon => SelectPictureKind.Icon,
        PictureKind.StagePicture => SelectPictureKind.StagePicture,
        PictureKind.StageThumbnail => SelectPictureKind.StageThumbnail,
        PictureKind.StageName => SelectPictureKind.StageName,
        _ => SelectPictureKind.Logo,
    };

    /// <summary>The picture a key names, from what is already at hand: the game's copy for a game pick, a
    /// stored picture otherwise. Null where there is no match.</summary>
    public static Bitmap? Now(MainViewModel main, string? key, PictureKind kind, int width)
    {
        // A key that parses as a game pick is never looked up among stored pictures.
        GamePick? pick = GamePick.Parse(key);
        if (pick != null)
        {
            // Uses only the attires already loaded; nothing is read from the game here.
            GameAttire? attire = pick.Find(main.GameAttiresNow);
            return attire == null ? null : main.GamePictureNow(Of(kind), attire);
        }
        PictureItem? picture = PictureLibrary.Find(main.Home, key);
        // A stored picture is scaled to the width given; game picks ignore it.
        return picture == null ? null : PictureRow.Small(picture.File, width);
    }

    /// <summary>A game pick's picture, read from the linked game now. Null where the key names no game pick,
    /// the game's attires can't be had, or none matches.</summary>
    public static async Task<Bitmap?> LaterAsync(MainViewModel main, string? key, PictureKind kind)
    {
        // Every step must succeed: an unparsable key, unavailable attires or no match all give
        // null.
        if (GamePick.Parse(key) is { } pick && await main.TryGameAttiresAsync() is { } attire && pick.Find(attire) is { } game)
            return await main.GamePictureAsync(Of(kind), game);
        return null;
    }
}
