namespace Alrovio.App.Services;

/// <summary>
/// One piece of the game's menus, as menus/menu_pieces.csv lists it: its name ("screen.piece"), its kind ("picture" or
/// "words"), the screen that owns it and the screens it's on, where it comes from ("menus": a picture of the menus'
/// chunk A, upload B, at Uv in texture page Tbp; "text": the words at address A), its label, whether it grows, and,
/// for a part of a picture drawn whole, the whole it joins, how (1 halves, 2 stretched) and its share of the whole.
/// </summary>
public sealed record MenuPiece(string Name, string Kind, string Owner, IReadOnlyList<string> Screens, string Source,
    int A, int B, (int Left, int Top, int Right, int Bottom)? Uv, int Tbp, string Label, bool Grows, string Joined, int Join,
    (double X, double Y, double Right, double Bottom) Share, IReadOnlyList<MenuPiece>? Parts = null)
{
    /// <summary>The page it's listed on, where that isn't its screens' ("off": on none).</summary>
    public string Page { get; init; } = "";

    /// <summary>Anything a page attaches to it.</summary>
    public object? Tag { get; init; }

    /// <summary>A part of a picture drawn whole.</summary>
    public bool IsPart => Joined != "";

    /// <summary>A picture drawn whole from its parts.</summary>
    public bool IsJoined => Parts != null;

    public bool Stretches => Join == 2;

    public bool IsPicture => Kind == "picture";

    public bool IsWords => Kind == "words";

    /// <summary>Part of the winner's banner.</summary>
    public bool IsBanner => Owner == "winner";

    /// <summary>Something a menu theme changes: the menus' pictures and words (not a font).</summary>
    public bool IsMenus => Source is "menus" or "text";

    /// <summary>The screen it belongs to.</summary>
    public string Group => Owner;
}

/// <summary>One of the menu screens the theme pages list: its key, its name and the tab row it is in.</summary>
public sealed record MenuScreen(string Key, string Name, string Group);

/// <summary>One view of a screen (the way it looks at one moment): its key, its name, and the piece that names it.</summary>
public sealed record MenuView(string Key, string Name, string NamePiece);

/// <summary>A piece a page shows as a frame.</summary>
public interface IFramePiece;
