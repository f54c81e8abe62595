/*
 * Immutable value records that describe a camera path as frame-numbered keys, each with eye
 * position, look-at point, roll and field of view.
 */
using System.Collections.Generic;

namespace Alrovio.Core.MoveFormat
{
    public readonly record struct Vec3(float X, float Y, float Z);

    public readonly record struct CameraKey(int Frame, Vec3 Eye, Vec3 LooksAt, float Roll, float FieldOfView);

    public sealed record CameraPath(int LastFrame, IReadOnlyList<CameraKey> Keys);
}
