/*
 * Loads the game's menu pieces, message pieces, view names and plain names from CSV files embedded
 * as resources. Each file is read once, on first use, and kept in a static cache. Each listed
 * screen in Screens gathers the pieces whose screens or page point at it, and ShownAs folds
 * unlisted screens into the listed one they belong to. Rows marked as parts of a joined piece also
 * yield an extra whole piece built from them, and OwnShare trims a part's share where later parts
 * cover it. Views come from fixed lists for the match and song box screens; any other screen takes
 * them from the view-names file, or falls back to one view keyed by the screen itself.
 */
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Alrovio.App.Services;

/// <summary>
/// The game's menu screens and the pieces drawn on them, read from the
/// CSV tables embedded in the program (menus/menu_pieces.csv and friends).
/// </summary>
public static class MenuCatalogue
{
    /// <summary>One row of screens, as the tabs show it; the in-match words
    /// belong to a match's screens, so only the rows that exist appear.</summary>
    public static readonly string[] Groups =
    {
        "GENERAL", "START", "BATTLE", "STORY", "EXTRAS", "IN A MATCH",
    };

    /// <summary>Screens that are not on the list themselves and are shown
    /// as part of the listed screen they map to.</summary>
    static readonly Dictionary<string, string> ShownAs = new()
    {
        ["story-save-stub"] = "story-end-save",
        ["delete-user"] = "user-setup",
        ["boot-card"] = "memory-card",
        ["vs"] = "panels",
        ["survival-next"] = "panels",
        ["girlfriend"] = "panels",
        ["hud"] = "match",
        ["match-words"] = "match",
        ["winner"] = "match",
        ["intro-caption"] = "match",
        ["letterbox"] = "match",
        ["pause"] = "match",
        ["game-over"] = "match",
    };

    /// <summary>The group head each of the in-match screens shows in the
    /// piece list.</summary>
    public static readonly IReadOnlyDictionary<string, string> InMatchGroups =
        new Dictionary<string, string>
        {
            ["hud"] = "HUD",
            ["match-words"] = "BIG WORDS",
            ["winner"] = "WINNER BANNER",
            ["intro-caption"] = "INTRO CAPTION",
            ["letterbox"] = "LETTERBOX",
            ["pause"] = "PAUSE MENU",
            ["game-over"] = "GAME OVER",
        };

    public static bool IsFontsOrColours(string screen) => screen == Fonts || screen == Colours;

    /// <summary>Whether a view belongs to a match.</summary>
    public static bool IsMatchView(string view) => view == Match || view == SongBoxMatch
        || (view.StartsWith("match-") && !view.StartsWith("match-complete"))
        || (_matchViews ??= AllViewsOf(Match).Select(v => v.Key).ToHashSet()).Contains(view);

    /// <summary>
    /// AllViewsOf always returns at least one view. When a screen has several views and the first
    /// is keyed by the screen itself, that first view is dropped, unless MenuLayout.On reports
    /// entries for the screen. Because the drop needs a count above one, the result is never empty.
    /// </summary>
    public static IReadOnlyList<MenuView> ViewsOf(string screen)
    {
        var all = AllViewsOf(screen);
        return all.Count > 1 && all[0].Key == screen && !MenuLayout.On(screen).Any()
            ? all.Skip(1).ToList() : all;
    }

    /// <summary>
    /// Returns exactly the same list as ViewsOf.
    /// </summary>
    public static IReadOnlyList<MenuView> PageViewsOf(string screen) => ViewsOf(screen);

    /// <summary>
    /// No key in Screens is "off", so PiecesOn leaves a piece with this page off every listed
    /// screen.
    /// </summary>
    public static bool IsNothing(MenuPiece piece) => piece.Page == "off";

    /// <summary>The view a screen opens with.</summary>
    public static string MainView(string screen)
    {
        // The song box opens on its own key rather than on either of its two fixed views,
        // title-rest and song-box-match.
        if (screen == SongBox)
        {
            return screen;
        }

        // The select screen opens on the view keyed "select~1". Any other screen opens on the
        // first entry of ViewsOf, which always has one.
        return screen == "select" ? "select~1" : ViewsOf(screen)[0].Key;
    }

    /// <summary>
    /// These group constants hold the same strings as Groups and as the group names written into
    /// Screens, so comparing against either form matches. The screen and view keys below are
    /// compared by exact, case-sensitive string equality.
    /// </summary>
    public const string EveryScreen = "GENERAL";
    public const string Start = "START";
    public const string Battle = "BATTLE";
    public const string Story = "STORY";
    public const string Extras = "EXTRAS";
    public const string InAMatch = "IN A MATCH";
    public const string Fonts = "fonts";
    public const string Colours = "colours";
    public const string Popups = "popups";
    public const string Buttons = "buttons";
    public const string Panels = "panels";
    public const string SharedWords = "shared-words";
    public const string Galleries = "galleries";
    public const string Match = "match";
    public const string Victory = "match-victory";
    public const string SongBox = "song-box";
    public const string SongBoxMatch = "song-box-match";
    public const string SongBoxMenuView = "title-rest";

    /// <summary>
    /// Reading happens on first access, and later reads return the same list, including the whole
    /// pieces that Read appends for joined parts.
    /// </summary>
    public static IReadOnlyList<MenuPiece> Pieces => _pieces ??= Read();

    /// <summary>The pieces of each message, by message number, from
    /// menus/menu_messages.csv.</summary>
    public static IReadOnlyList<IReadOnlyList<MenuPiece>> Tips => _tips ??= ReadTips();
    /// <summary>
    /// A tip line is recognised by its name prefix alone, without looking the name up.
    /// </summary>
    public static bool IsTipLine(string piece) => piece.StartsWith("memory-card.text-");

    /// <summary>
    /// Gives how many rows of a message carry "line" in their third cell. A message number with no
    /// such rows, or one beyond the file, gives 0.
    /// </summary>
    public static int MessageLineCount(int message)
    {
        // Touching Tips runs ReadTips on first use, and that run is what fills _messageLines;
        // without it the count would stay 0 until something else loaded the messages.
        var _ = Tips;
        return _messageLines.TryGetValue(message, out var lines) ? lines : 0;
    }

    /// <summary>
    /// Rows are split on bare commas with no quote handling, and only rows of exactly five cells
    /// count: cell 0 is the message number, cell 2 marks a line and cell 3 names a piece. The piece
    /// lookup loads menu_pieces.csv first. A row whose name is not a live piece is dropped before
    /// it is counted.
    /// </summary>
    static List<IReadOnlyList<MenuPiece>> ReadTips()
    {
        var found = new List<List<MenuPiece>>();
        using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("menus/menu_messages.csv");
        if (stream == null)
        {
            return new List<IReadOnlyList<MenuPiece>>();
        }

        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            var cells = line.Split(',');
            if (!line.StartsWith('#') && cells.Length == 5
                && int.TryParse(cells[0], out var index)
                && Piece(cells[3]) is { } piece)
            {
                // Pads the list with empty messages so that the message number can be used
                // directly as the index; for example, rows numbered 0 and 3 give a list of four,
                // with entries 1 and 2 empty.
                while (found.Count <= index)
                {
                    found.Add(new List<MenuPiece>());
                }

                found[index].Add(piece);
                if (cells[2] == "line")
                {
                    _messageLines[index] = _messageLines.GetValueOrDefault(index) + 1;
                }
            }
        }

        return found.Select(t => (IReadOnlyList<MenuPiece>)t).ToList();
    }

    /// <summary>
    /// The first row that is neither blank nor a '#' comment is the header, and every later cell is
    /// found by its header name, so columns may come in any order. A column missing from the
    /// header, or a row too short to reach it, reads as an empty string. Only rows whose seen cell
    /// is "live" become pieces.
    /// </summary>
    static List<MenuPiece> Read()
    {
        var pieces = new List<MenuPiece>();
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("menus/menu_pieces.csv");
        if (stream == null)
        {
            return pieces;
        }

        using var reader = new StreamReader(stream);
        string[] head = null;
        while (reader.ReadLine() is { } line)
        {
            if (line.StartsWith('#') || line.Length == 0)
            {
                continue;
            }

            var cells = SplitCsv(line);
            string Cell(string name)
            {
                var found = Array.IndexOf(head, name);
                return found >= 0 && found < cells.Count ? cells[found] : "";
            }

            if (head == null)
            {
                head = cells.ToArray();
                continue;
            }

            if (Cell("seen") != "live")
            {
                continue;
            }

            (int, int, int, int)? uv = null;
            // A uv cell becomes four integers only when it holds exactly four space-separated
            // values; anything else leaves the piece with no uv.
            var bits = Cell("uv").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (bits is { Length: 4 })
            {
                uv = (ParseInt(bits[0]), ParseInt(bits[1]), ParseInt(bits[2]), ParseInt(bits[3]));
            }

            var source = Cell("source");
            var label = Cell("label");

            var screens = Cell("screens").Split(' ', StringSplitOptions.RemoveEmptyEntries);

            (double, double, double, double) share = (0, 0, 1, 1);
            // The share defaults to the whole area, 0 0 1 1, unless exactly four numbers are
            // given; a number that cannot be read becomes 0.
            var share_bits = Cell("share").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (share_bits is { Length: 4 })
            {
                share = (Dbl(share_bits[0]), Dbl(share_bits[1]), Dbl(share_bits[2]), Dbl(share_bits[3]));
            }

            // The tbp cell is read as hexadecimal, so "1f" gives 31.
            var tbp = ParseInt(Cell("tbp"), 16);
            var grows = Cell("grows");
            var page = Cell("page");

            // The a cell is hexadecimal only for text pieces and decimal otherwise. Grows is true
            // for any non-empty value except "0". Join maps "halves" to 1 and "stretch" to 2, and
            // anything else to 0; OwnShare only trims parts with join 1.
            var piece = new MenuPiece(Cell("name"), Cell("kind"), Cell("owner"), screens, source,
                source == "text" ? ParseInt(Cell("a"), 16) : ParseInt(Cell("a")), ParseInt(Cell("b")),
                uv, tbp, label, grows is { Length: > 0 } and not "0", Cell("joined"),
                Cell("join") switch { "halves" => 1, "stretch" => 2, _ => 0 }, share) { Page = page };
            pieces.Add(piece);
        }

        // Parts joined into one piece: the whole is added as a picture of
        // its own, drawn from its parts.
        foreach (var group in pieces.Where(p => p.IsPart).GroupBy(p => p.Joined).ToList())
        {
            // The ToList above materialises the groups before any whole is added, because adding
            // to pieces while its Where query was still being enumerated would throw. Each whole
            // is named after the shared joined value and takes the first part's owner, source, a,
            // b, tbp, label, join and page. It also gets the union of all the parts' screens, no
            // uv, the full share, an empty joined value and the parts themselves.
            var parts = group.ToList();
            var first = parts[0];

            pieces.Add(new MenuPiece(
                group.Key, "picture", first.Owner, parts.SelectMany(p => p.Screens).Distinct().ToList(),
                first.Source, first.A, first.B, default, first.Tbp, first.Label, false, "", first.Join,
                (0, 0, 1, 1), parts) { Page = first.Page });
        }

        return pieces;
    }

    /// <summary>
    /// The name index is built from Pieces on the first call. Where two pieces share a name, the
    /// earlier one in the list wins, so a CSV row named like a joined group hides the generated
    /// whole. An unknown name gives null.
    /// </summary>
    public static MenuPiece Piece(string name)
    {
        if (_byName == null)
        {
            _byName = Pieces.GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First());
        }

        return _byName.GetValueOrDefault(name);
    }

    /// <summary>
    /// Parts are never listed; the whole built from them stands in for them. A piece with no page
    /// shows on every listed screen that its own screens map to through ShownAs, so a piece on
    /// "hud" lists under "match". A piece with a page shows only on the space-separated screen keys
    /// of that page and ignores its screens.
    /// </summary>
    public static IEnumerable<MenuPiece> PiecesOn(string screen) =>
        Pieces.Where(p => !p.IsPart && (p.Page.Length <= 0
            ? p.Screens.Any(s => ShownAs.GetValueOrDefault(s, s) == screen)
            : p.Page.Split(' ').Contains(screen)));

    public static MenuScreen GeneralPageOf(MenuPiece piece)
    {
        // The whole page string is looked up as one screen key, following ShownAs. Only a screen
        // in the GENERAL group is returned; anything else gives null.
        return piece.Page.Length > 0 && Screen(piece.Page) is { Group: EveryScreen } screen
            ? screen : null;
    }

    /// <summary>
    /// Falls back to the piece itself when it is not a part or when its whole cannot be found by
    /// name.
    /// </summary>
    public static MenuPiece WholeOf(MenuPiece piece) =>
        piece.IsPart && Piece(piece.Joined) is { } whole ? whole : piece;

    public static IEnumerable<string> DrawnAs(MenuPiece piece)
    {
        // A joined piece is drawn as its parts, in the order Read grouped them from the CSV rows;
        // anything else is drawn under its own name.
        if (!piece.IsJoined)
        {
            return [piece.Name];
        }

        return piece.Parts.Select(p => p.Name);
    }

    /// <summary>The part of a joined piece's share that is its own, cut back
    /// where a later part of the same piece covers it.</summary>
    public static (double, double, double, double) OwnShare(MenuPiece part)
    {
        // The original edges are kept apart from the working ones. A later part's coverage is
        // tested against the untrimmed share, while the cut tests use the edges that earlier parts
        // have already trimmed.
        var (l, t, r, b) = part.Share;
        var (l0, t0, r0, b0) = part.Share;
        // Only a part with join 1, whose whole is found and has a parts list, is trimmed; anything
        // else keeps its full share.
        if (!part.IsPart || part.Join != 1 || Piece(part.Joined) is not { } whole
            || whole.Parts is not { } parts)
        {
            return (l, t, r, b);
        }

        // If the name occurs more than once, the last match is used; if it is not found, the
        // trimming loop below does not run.
        var own = -1;
        for (var i = 0; i < parts.Count; i++)
        {
            if (parts[i].Name == part.Name)
            {
                own = i;
            }
        }

        // A later part that spans the full height of this part cuts it from the side it overlaps,
        // and one that spans the full width cuts it from the top or bottom, with a tolerance of
        // 0.0001. Example: an own share of 0 0 1 1 and a later part at 0.5 0 1 1, which spans the
        // height and starts at 0.5, drop the right edge to 0.5, giving 0 0 0.5 1.
        for (var i = own + 1; i < parts.Count && own >= 0; i++)
        {
            var (cl, ct, cr, cb) = parts[i].Share;
            var side = ct <= t0 + 0.0001 && cb >= b0 - 0.0001;
            var across = cl <= l0 + 0.0001 && cr >= r0 - 0.0001;
            if (side && cl > l0 && cl < r) { r = cl; }
            if (side && cr < r0 && cr > l) { l = cr; }
            if (across && ct > t0 && ct < b) { b = ct; }
            if (across && cb < b0 && cb > t) { t = cb; }
        }

        return (l, t, r, b);
    }

    /// <summary>The listed screens a piece is shown on.</summary>
    public static IEnumerable<string> ScreensOf(MenuPiece piece) =>
        piece.Screens.Select(s => ShownAs.GetValueOrDefault(s) ?? s).Distinct();

    /// <summary>The listed screen for a key, following the screens shown as
    /// part of another.</summary>
    public static MenuScreen Screen(string key)
    {
        // ShownAs is followed one step only, so a key like "hud" finds the match screen. A key
        // that is neither listed nor mapped gives null.
        return Screens.FirstOrDefault(
            s => s.Key == (ShownAs.GetValueOrDefault(key) ?? key));
    }

    /// <summary>
    /// Maps a message number to the count of its "line" rows, filled as a side effect of ReadTips.
    /// </summary>
    static readonly Dictionary<int, int> _messageLines = new();
    /// <summary>
    /// These caches stay null until first use and are then kept for the life of the program. When a
    /// resource is missing, an empty result is cached and the resource is not looked for again.
    /// </summary>
    static IReadOnlyList<MenuPiece> _pieces;
    static Dictionary<string, MenuPiece> _byName;
    static IReadOnlyList<IReadOnlyList<MenuPiece>> _tips;
    /// <summary>
    /// Holds the keys of the fixed match views, built the first time IsMatchView gets past its
    /// direct and prefix checks.
    /// </summary>
    static HashSet<string> _matchViews;
    /// <summary>
    /// Holds pairs of screen key and view, in file order.
    /// </summary>
    static List<(string, MenuView)> _viewNames;

    /// <summary>
    /// Maps a piece name to its row and plain name from menu_names.csv.
    /// </summary>
    static Dictionary<string, (string, string)> _names;

    /// <summary>
    /// Splits one CSV line. A double quote switches quoting on or off wherever it appears, commas
    /// inside quotes stay in the cell, and a doubled quote inside quotes gives one literal quote.
    /// Example: a,"b,c","d""e" gives the cells a, b,c and d"e. At least one cell always comes back,
    /// so an empty line gives one empty cell and a trailing comma gives a trailing empty cell.
    /// </summary>
    internal static List<string> SplitCsv(string line)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    cell.Append(c);
                }
            }
            else if (c == '"')
            {
                quoted = true;
            }
            else if (c == ',')
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else
            {
                cell.Append(c);
            }
        }

        cells.Add(cell.ToString());
        return cells;
    }
    /// <summary>
    /// Reads with the invariant culture, so the decimal point is always '.', and any text that
    /// cannot be read gives 0.
    /// </summary>
    static double Dbl(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Empty text and text not valid in the radix both give 0. Only FormatException is caught, so
    /// other exceptions from Convert.ToInt32 reach the caller.
    /// </summary>
    internal static int ParseInt(string text, int radix = 10)
    {
        try
        {
            return text.Length == 0 ? 0 : Convert.ToInt32(text, radix);
        }
        catch (FormatException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The match screen gets a fixed list of 24 views: 14 listed scenes, one of them already a
    /// four-fighter view, then "-4" copies of ten of them. The song box gets its menu view and its
    /// in-match view. Any other screen takes its views from menu_view_names.csv in file order, or
    /// one "AT REST" view keyed by the screen itself when the file names none, so the result is
    /// never empty.
    /// </summary>
    static IReadOnlyList<MenuView> AllViewsOf(string screen)
    {
        if (screen == Match)
        {
            var scenes = new List<MenuView>();
            scenes.Add(new MenuView("match-fighting", "FIGHTING", ""));
            scenes.Add(new MenuView("match-intro", "MATCH START: THE INTRO", ""));
            scenes.Add(new MenuView("match-fight", "MATCH START: FIGHT!", ""));
            scenes.Add(new MenuView("match-move", "A MOVE", ""));
            scenes.Add(new MenuView("match-p8-1", "ROPEBREAK", ""));
            scenes.Add(new MenuView("match-pin-count", "PIN COUNT", ""));
            scenes.Add(new MenuView("match-pin", "PIN", ""));
            scenes.Add(new MenuView("match-submit", "SUBMIT", ""));
            scenes.Add(new MenuView("match-ko", "K.O.", ""));
            scenes.Add(new MenuView("match-victory", "VICTORY", ""));
            scenes.Add(new MenuView("match-fighting-4", "4 FIGHTERS", ""));
            scenes.Add(new MenuView("match-paused", "PAUSED", ""));
            scenes.Add(new MenuView("match-game-over", "GAME OVER", ""));
            scenes.Add(new MenuView("match-blazin", "BLAZIN'", ""));
            scenes.AddRange(new[]
                { "match-intro", "match-fight", "match-move", "match-blazin", "match-p8-1",
                  "match-pin-count", "match-pin", "match-submit", "match-ko", "match-paused",
                }
                .Select(k => new MenuView(k + "-4", "4 FIGHTERS", "")));
            return scenes;
        }

        if (screen == SongBox)
        {
            return new List<MenuView>
            {
                new MenuView(SongBoxMenuView, "MENU", ""), new MenuView(SongBoxMatch, "IN MATCH", ""),
            };
        }

        var named = MenuViewNames().Where(v => v.Item1 == screen).Select(v => v.Item2).ToList();
        return named is { Count: > 0 } ? named : new() { new MenuView(screen, "AT REST", "") };
    }

    /// <summary>The named views of each screen, read from
    /// <c>menus/menu_view_names.csv</c>.</summary>
    static List<(string, MenuView)> MenuViewNames()
    {
        // The file is read once, and later calls return the same list.
        if (_viewNames != null)
        {
            return _viewNames;
        }

        var views = new List<(string, MenuView)>();
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("menus/menu_view_names.csv");
        if (stream != null)
        {
            using var reader = new StreamReader(stream);
            string[] head = null;
            while (reader.ReadLine() is { } line)
            {
                if (line.StartsWith('#') || line.Length == 0)
                {
                    continue;
                }

                var cells = SplitCsv(line);
                string Cell(string name)
                {
                    var found = Array.IndexOf(head, name);
                    return found >= 0 && found < cells.Count ? cells[found] : "";
                }

                if (head == null)
                {
                    head = cells.ToArray();
                    continue;
                }

                // Each row gives the screen key it belongs to, and a view built from its view,
                // name and name_piece cells.
                views.Add((Cell("screen"), new MenuView(Cell("view"), Cell("name"), Cell("name_piece"))));
            }
        }

        return _viewNames = views;
    }

    /// <summary>
    /// The file is read on the first call only. Rows that lack either a row or a name cell are
    /// skipped, and a later row for the same piece replaces an earlier one. A piece without an
    /// entry gives null.
    /// </summary>
    public static (string, string)? PlainName(MenuPiece piece)
    {
        if (_names == null)
        {
            _names = new Dictionary<string, (string, string)>();
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("menus/menu_names.csv");
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                string[] head = null;
                while (reader.ReadLine() is { } line)
                {
                    if (line.StartsWith('#') || line.Length == 0)
                    {
                        continue;
                    }

                    var cells = SplitCsv(line);
                    string Cell(string name)
                    {
                        var found = Array.IndexOf(head, name);
                        return found >= 0 && found < cells.Count ? cells[found] : "";
                    }

                    if (head == null)
                    {
                        head = cells.ToArray();
                    }
                    else if (Cell("row").Length > 0 && Cell("name").Length > 0)
                    {
                        _names[Cell("piece")] = (Cell("row"), Cell("name"));
                    }
                }
            }
        }

        return _names.TryGetValue(piece.Name, out var n) ? n : null;
    }

    /// <summary>
    /// Lists 36 screens. Screen finds one by key with FirstOrDefault, so the first entry with a
    /// given key wins. Group names are written both as literals and as constants, and these are the
    /// same strings.
    /// </summary>
    public static IReadOnlyList<MenuScreen> Screens { get; } =
    [
        new("fonts", "FONTS", "GENERAL"),
        new("colours", "COLOURS", "GENERAL"),
        new("backdrop", "BACKDROP", "GENERAL"),
        new("header", "HEADER", "GENERAL"),
        new("help", "MESSAGE BOX", "GENERAL"),
        new("popups", "POPUP WINDOWS", "GENERAL"),
        new("song-box", "SONG BOX", "GENERAL"),
        new("memory-card", "MEMORY CARD", "GENERAL"),
        new("buttons", "BUTTONS AND CURSORS", "GENERAL"),
        new("panels", "FIGHTER PANELS", "GENERAL"),
        new("shared-words", "SHARED WORDS", "GENERAL"),
        new("title", "TITLE", Start),
        new("main-menu", "MAIN MENU", Start),
        new("options", "OPTIONS", Start),
        new("high-scores", "HIGH SCORES", Start),
        new("tutorial", "TUTORIAL", Start),
        new("choose-match", "CHOOSE MATCH", Battle),
        new("user-setup", "USER SETUP", Battle),
        new("select", "CHOOSE FIGHTER", Battle),
        new("teams", "SETUP TEAMS", "BATTLE"),
        new("stage", "CHOOSE STAGE", "BATTLE"),
        new("post-match", "POST MATCH", "BATTLE"),
        new("choose-character", "CHOOSE CHARACTER", "STORY"),
        new("home", "HOME", "STORY"),
        new("home-message", "INCOMING MESSAGE", "STORY"),
        new("ladder", "THE LADDER", "STORY"),
        new("develop", "DEVELOP CHARACTER", "STORY"),
        new("story-next", "NEXT MATCH", "STORY"),
        new("story-loading", "LOADING", "STORY"),
        new("match-complete", "MATCH COMPLETE", "STORY"),
        new("story-rewards", "UNLOCKS", "STORY"),
        new("story-end-save", "SUMMARY", "STORY"),
        new("gallery", "CHOOSE GALLERY", Extras),
        new("photo", "CHOOSE PHOTO", "EXTRAS"),
        new("galleries", "GALLERIES", "EXTRAS"),
        new("match", "IN A MATCH", InAMatch),
    ];
}
