/*
 * Declares an enum of six picture kinds, numbered 0 through 5 by declaration order.
 */
namespace Alrovio.Core.MoveFormat;

public enum SelectPictureKind
{
    Render,
    Icon,
    Logo,
    StagePicture,
    StageThumbnail,
    StageName,
}
