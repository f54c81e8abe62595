namespace Alrovio.App.Services;

/// <summary>
/// Where the game draws each menu piece on each screen view. The layouts are the game's running state, which no
/// file of the game holds and the stand-in game has none of: the list is empty, and a screen without places isn't
/// drawn (<see cref="MenuScreenDraw.Has"/>).
/// </summary>
public static class MenuLayout
{
    public static IReadOnlyList<MenuPlace> Places { get; } = [];

    /// <summary>The places of one view.</summary>
    public static IEnumerable<MenuPlace> On(string screen) => Places.Where(p => p.Screen == screen);
}
