namespace Alrovio.App.Services;

/// <summary>
/// The kind of one light of a .lit, as the file stores it (a little-endian uint before the light's timing).
/// The numbers are not stated anywhere in the code: they follow the order the tool lists the kinds in
/// (directional, point, camera; the ambient in its own slot).
/// </summary>
public enum LightKind : uint
{
    Directional = 0,
    Point = 1,
    Camera = 2,
    Ambient = 3,
}
