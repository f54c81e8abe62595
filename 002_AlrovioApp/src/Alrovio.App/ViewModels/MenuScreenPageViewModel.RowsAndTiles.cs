using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;

#nullable enable

namespace Alrovio.App.ViewModels;

/// <summary>
/// One screen of the catalogue that people change: every picture and every
/// word it is built from, with names they recognise.
/// </summary>
public partial class MenuScreenPageViewModel : ObservableObject
{
    /// A row is in view when some piece of it is drawn here now; rows of a
    /// match screen that are not in view are not listed.
    private void UpdateInView()
    {
        var drawn = MenuScreenDraw.Places(ViewKey, Screen.Key == "song-box")
            .Select(p => p.Piece).ToHashSet();
        foreach (MenuPieceRow r in ThisOnly.Concat(OnOthers))
        {
            // The winner banner row is in view when any drawn piece is a banner. Other rows are
            // always in view on a screen with no views that is neither in a match nor general, and
            // rows without pieces are always in view.
            r.IsInView = r.Key == WinnerBannerRow ? drawn.Any(n => MenuCatalogue.Piece(n) is { IsBanner: true })
                : !(HasViews || InAMatch || IsGeneral) || r.Pieces.Count == 0 || r.Pieces.Any(p => MenuCatalogue.DrawnAs(p).Any(drawn.Contains));
            // Only match screens hide rows that are out of view.
            r.IsListed = !InAMatch || r.IsInView;
        }
    }

    public string Title => Screen.Name;

    public bool InAMatch => Screen.Group == "IN A MATCH";

    public ObservableCollection<MenuPieceRow> ThisOnly { get; } = new();
    public ObservableCollection<MenuPieceRow> OnOthers { get; } = new();
    public bool HasThisOnly => ThisOnly.Count > 0;
    public bool HasOnOthers => OnOthers.Count > 0;
    public bool HasPieces => HasThisOnly || HasOnOthers;

    /// What a piece is shown as: the history of messages on its own row, the
    /// words of a page on the page's row, a colour of one picture on that
    /// picture's row, and anything else separately.
    private static string RowKey(MenuPiece p)
    {
        // Order matters: tip lines are caught first so they never fall into a words row below.
        if (MenuCatalogue.IsTipLine(p.Name)) return TipsRow;
        if (p.Group == "help" && p.IsWords) return "help:words";
        if (p.Group == "song-box" && p.IsWords && SongLine(p) > 0) return "song-box:lines";
        if (p.IsWords && p.Page == "photo") return "photo:words";
        // A picture with a plain name joins the row of its page.
        if (p.IsPicture && MenuCatalogue.PlainName(p) is (var pg, _)) return pg;
        if (p.Name == "options.text-2956d8") return "pause:words";
        if (p.IsWords)
        {
            // Words of in-match groups, and of groups this screen borrows, keep the group's name;
            // a screen's own words go under that screen's key.
            string g = MenuCatalogue.InMatchGroups.ContainsKey(p.Group) || !IsOwnGroup(p.Group)
                ? p.Group : MenuCatalogue.Screen(p.Group)?.Key ?? p.Group;
            return g + ":words";
        }

        // Header pieces are split by the second dot-separated part of the name: "header-bar",
        // "title", anything starting "prompt", and the rest under "header".
        if (p.Group == "header")
            return p.Name.Split('.') is [_, var seg, ..]
                ? seg switch { "header-bar" => "header-bar", "title" => "header-title",
                              _ when seg.StartsWith("prompt") => "header-prompts", _ => "header" }
                : "header";

        // A screen's own pictures are grouped by what they show, which on a
        // faceda screen is what she calls them - pictures of people, each
        // picture her own, are not all called "pictures"
        return IsOwnGroup(p.Group) ? $"{p.Group}:{(p.IsWords ? "words" : LabelName(p.Label) is { Length: > 0 } ln ? ln : "pictures")}" : p.Group;
    }

    /// What a row is called: the group she calls it by - the game's name, or
    /// "PICTURES" for its pictures and "WORDS" for its words.
    private static string LabelName(string label)
    {
        // An empty label gives "", and RowKey then falls back to "pictures".
        if (label.Length == 0) return "";
        if (label.StartsWith("A bar")) return "BARS";
        // Text is cut before the first '(', '+' or ':', so "Big frames (left)" gives "BIG FRAMES".
        // A label that starts with one of these is kept whole because cut must be above 0.
        int cut = label.IndexOfAny(['(', '+', ':']);
        return (cut > 0 ? label[..cut] : label).Trim().ToUpperInvariant();
    }

    /// True when a picture is one this screen draws - as opposed to one it
    /// borrows from a screen's general templates.
    private static bool IsOwnGroup(string group)
    {
        MenuScreen? screen = MenuCatalogue.Screen(group);
        // A group with no screen of its own counts as own unless GroupNames knows it.
        return screen == null ? !GroupNames.ContainsKey(group) : screen.Group != "GENERAL";
    }

    /// <summary>
    /// A word place with no characters is empty unless its piece takes typed text. A piece that is
    /// not found has no "text" source, so such a place counts as empty too.
    /// </summary>
    internal static bool IsEmptyLine(MenuPlace p) =>
        p.IsWord && p.Chars == 0 && MenuCatalogue.Piece(p.Piece)?.Source != "text";

    /// <summary>
    /// The order of the arms matters, because in-match words are named before borrowed words. A
    /// borrowed words key with no known name is spelled out; for example "tool-tips:words" gives
    /// "TOOL TIPS WORDS". Any other key with a colon is named by what follows the first colon.
    /// </summary>
    private static string RowName(string key, bool general) => key switch
    {
        "song-box:lines" => "THE THREE LINES",
        TipsRow => "MESSAGES",
        "help:words" => "HELP BOX WORDS",
        _ when key.EndsWith(":words") && MenuCatalogue.InMatchGroups.TryGetValue(key[..^":words".Length], out string? mg) => mg + " WORDS",
        _ when key.EndsWith(":words") && !general && !IsOwnGroup(key[..^":words".Length]) =>
            WordsRowNames.TryGetValue(key[..^":words".Length], out string? wn) ? wn
            : (GroupNames.TryGetValue(key[..^":words".Length], out string? gn) ? gn
                : key[..^":words".Length].Replace('-', ' ').ToUpperInvariant()) + " WORDS",
        _ when key.EndsWith(":words") => "WORDS",
        _ when key.EndsWith(":pictures") => "PICTURES",
        _ when !key.Contains(':') => GroupNames.TryGetValue(key, out string? n) ? n
                                     : key.Replace('-', ' ').ToUpperInvariant(),
        _ => key[(key.IndexOf(':') + 1)..],
    };

    private void BuildRows()
    {
        ThisOnly.Clear();
        OnOthers.Clear();
        // The order of these keys sets the order of the rows below.
        var keys = Views.Select(m => m.Key).ToList();
        // A paused match still needs every prompt - and every box for the
        // pauser-draggable camera / wordsearch photo (mastermind has no
        // paused-both-cameras screen of its own, so those have to be added
        // from the level up: for a team choice the pauser's name is on the
        // top / free screen and the other is on both)
        if (InAMatch) keys.AddRange(["match-paused-help", "match-paused-camera", "match-paused-camera-wk2", "match-prompts", "match-prompts-blazin"]);

        // Only pieces marked IsMenus become rows.
        var pieces = MenuCatalogue.PiecesOn(Screen.Key).Where(p => p.IsMenus).ToList();
        bool general = MenuCatalogue.Screen(Screen.Key)?.Group == "GENERAL";

        FromGeneral.Clear();
        // A general screen is linked only from a screen that is not itself general, and only when
        // one of its pieces is drawn on one of the views.
        if (!general)
            foreach (MenuScreen screen in MenuCatalogue.Screens.Where(s => s.Group == "GENERAL"))
                if (keys.Any(k => MenuScreenDraw.Places(k).Any(p => MenuCatalogue.Piece(p.Piece)?.Group == screen.Key)))
                    FromGeneral.Add(new MenuGeneralLink { Screen = screen, Page = this });

        // Rows from the GENERAL group come first, then rows by the position of their page among
        // the views. A page that is not among the views sorts at 9.
        foreach (var row in pieces.GroupBy(RowKey)
            .OrderBy(g => g.First().Group == "GENERAL" ? 0 : keys.IndexOf(g.First().Page) is var i && i < 0 ? 9 : i)
            .ThenBy(g => g.First().Label))
        {
            var list = row.ToList();
            ThisOnly.Add(new MenuPieceRow
            {
                Key = row.Key, Name = RowName(row.Key, general), Pieces = list,
                ScreenCount = 1, OnOthers = false, Page = this,
                Shows = row.Key == TipsRow ? MenuCatalogue.Tips.Count : null,
            });
        }
        // This row and the next one have no pieces and carry their state in their own keys.
        if (Screen.Key == "help")
            ThisOnly.Add(new MenuPieceRow { Key = StoryCardRow, Name = "STORY CARD COLOUR", Pieces = [], ScreenCount = 1, OnOthers = false, Page = this });
        if (InAMatch)
            ThisOnly.Add(new MenuPieceRow { Key = WinnerBannerRow, Name = "WINNER BANNER", Pieces = [], ScreenCount = 1, OnOthers = false, Page = this });
        if (IsWordsAndColours) BuildColourRows();
        // The collections changed in place, so the properties derived from them are raised by
        // hand.
        OnPropertyChanged(nameof(HasFromGeneral));
        OnPropertyChanged(nameof(HasThisOnly));
        OnPropertyChanged(nameof(HasOnOthers));
        OnPropertyChanged(nameof(HasPieces));
    }

    /// Says which rows have her changes, in colour - a mark is no use in a
    /// list this long. Counts the pieces changed on each row.
    private void UpdateRows()
    {
        // Words-and-colours screens keep their rows through UpdateColourRows only.
        if (IsWordsAndColours) { UpdateColourRows(); return; }
        int tips = MenuCatalogue.Tips.Count(TipChanged);
        bool tipsEdited = MenuCatalogue.Tips.Any(t => t.Any(TipLineStyled));
        foreach (MenuPieceRow row in ThisOnly.Concat(OnOthers))
        {
            // Styled lines with no changed text still mark the row as changed, but without a
            // count.
            if (row.Key == TipsRow) { row.IsChanged = tips > 0 || tipsEdited; row.State = tips > 0 ? $"changed · {tips}" : tipsEdited ? "changed" : "original"; continue; }
            if (row.Key == StoryCardRow) { row.IsChanged = StoryCardNone; row.State = StoryCardNone ? "changed" : "original"; continue; }
            if (row.Key == WinnerBannerRow)
            {
                // The state reads the same either way because the row leads to the fonts.
                row.IsChanged = FontNow("banner").Length > 0; row.State = "FONTS ›"; continue;
            }
            int n = row.Pieces.Count(p => Entry(p) != null);
            row.IsChanged = n > 0;
            row.State = n == 0 ? "original"
                : IsBackdrop(row.Pieces[0]) && Entry(row.Pieces[0]) is { } b && MenuThemePictures.Text(b, "shape") == "16:9"
                    ? "changed · 16:9" : $"changed · {n}";
        }
        foreach (MenuPieceTile tile in Tiles)
            tile.IsChanged = tile.Tip != null ? TipChanged(tile.Tip) : Entry(tile.Piece) != null;
        // Tip lines are counted as messages, not pieces. Styling with no changed text adds a
        // single piece, so 2 changed pieces plus styled tips read "changed · 3 pieces".
        int changed = MenuCatalogue.PiecesOn(Screen.Key).Count(p => p.IsMenus && !MenuCatalogue.IsTipLine(p.Name) && Entry(p) != null)
            + (tips == 0 & tipsEdited ? 1 : 0);
        var tag = new List<string>();
        if (changed > 0) tag.Add(changed == 1 ? "1 piece" : $"{changed} pieces");
        if (tips > 0) tag.Add(tips == 1 ? "1 message" : $"{tips} messages");
        ChangedTag = tag.Count == 0 ? "" : "changed · " + string.Join(", ", tag);
        OnPropertyChanged(nameof(TipState));
        OnPropertyChanged(nameof(TipIsChanged));
    }

    public bool HasChangedTag => ChangedTag.Length > 0;

    public bool HasRow => Row != null;
    public bool ShowsPieces => Row != null && !IsWordsAndColours;
    public string RowTitle => Row?.Name ?? "";

    public ObservableCollection<MenuPieceTile> Tiles { get; } = [];
    public bool HasTile => Tile != null;
    public bool TileIsPicture => Tile is { IsPicture: true };
    public ObservableCollection<MenuDetail> Details { get; } = [];

    public void PickRow(MenuPieceRow? row)
    {
        // A null row is ignored and keeps the current one.
        if (row == null) return;
        foreach (MenuPieceRow r in ThisOnly.Concat(OnOthers)) r.IsPicked = r == row;
        Row = row;
        ShowColourRow();
        Tiles.Clear();
        // Song lines give one tile per line number in order; the tile's Line holds every piece of
        // that line.
        if (row.Key == "song-box:lines")
            foreach (IGrouping<int, MenuPiece> g in row.Pieces.GroupBy(SongLine).OrderBy(g => g.Key))
                Tiles.Add(new MenuPieceTile { Piece = g.First(), Name = $"LINE {g.Key} · {SongLineNames[g.Key]}", Page = this, Line = g.ToList() });
        else if (row.Key == TipsRow)
            for (int i = 0; i < MenuCatalogue.Tips.Count; i++)
                Tiles.Add(new MenuPieceTile { Piece = MenuCatalogue.Tips[i][0], Name = $"MESSAGE {i + 1}", Page = this, Tip = MenuCatalogue.Tips[i], Line = row.Pieces });
        else
            foreach (MenuPiece p in row.Pieces)
                Tiles.Add(new MenuPieceTile { Piece = p, Name = TileName(row, p), Page = this });
        // UpdateRows runs before LoadTiles so the new tiles are marked as changed or not before
        // their pictures arrive.
        UpdateRows();
        LoadTiles();
        // A row with no tiles leaves no tile picked.
        PickTile(Tiles.FirstOrDefault());
    }

    public void PickTile(MenuPieceTile? tile)
    {
        foreach (MenuPieceTile t in Tiles) t.IsPicked = t == tile;
        // The next keystroke starts a new edit rather than joining one made on the previous tile.
        _typing = null;
        _typingLine = null;
        Tile = tile;
        if (tile?.Tip != null) _shownTip = Tiles.IndexOf(tile);
        FollowTile(); ShowStep();
        OnPropertyChanged(nameof(WordsLabel));
        ShowDetails();
        Redraw();
    }

    /// What a tile is called: a plain-coloured background is RED, not its coordinates
    private string TileName(MenuPieceRow row, MenuPiece piece)
    {
        if (piece.IsWords)
        {
            string? game = _gameWords.GetValueOrDefault(piece.Name);
            // Words not taken from text are named by their plain name, or else as made while
            // playing.
            if (piece.Source != "text") return MenuCatalogue.PlainName(piece)?.Item2 ?? "MADE WHILE PLAYING";
            string? first = game == null ? null : WordsName(game);
            if (first is { Length: > 0 }) return first;
            // The count covers words pieces only and starts at 1.
            return row.Pieces.Count == 1 ? row.Name : $"LINE {row.Pieces.Where(p => p.IsWords).ToList().IndexOf(piece) + 1}";
        }
        if (MenuCatalogue.PlainName(piece) is (_, var colour)) return colour;
        if (row.Pieces.Count == 1) return row.Name; // a screen's own picture - that IS its name
        // The group and its dot are taken off, so "mode-icons.icon.5" gives "icon.5".
        string annex = piece.Name.Length > piece.Group.Length + 1 ? piece.Name[(piece.Group.Length + 1)..] : piece.Name;
        // Icons come in dim/lit pairs: 4 gives "ICON 3 DIM" and 5 gives "ICON 3 LIT".
        if (piece.Group == "mode-icons" && annex.StartsWith("icon.") && int.TryParse(annex[5..], out int n)) return $"ICON {n / 2 + 1} {(n % 2 == 0 ? "DIM" : "LIT")}";
        if (piece.Group == "big-pictures" && annex.StartsWith("picture.") && int.TryParse(annex[8..], out int k)) return $"PICTURE {k + 1}";
        return annex.Replace('-', ' ').Replace('.', ' ').ToUpperInvariant();
    }

    private static string WordsName(string words)
    {
        // Runs of whitespace and line breaks become single spaces. Anything over 40 characters is
        // cut to 39 plus an ellipsis, so the name is never longer than 40.
        string name = string.Join(' ', words.Split(new[] { '\n', '\r', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries));
        return name.Length <= 40 ? name : name[..39] + "…";
    }

    /// Loads the game words of every row so the tiles can be named by them.
    private async void NameWords()
    {
        // Each name is fetched once; the list is copied first because the rows can change while
        // awaiting.
        foreach (MenuPiece p in ThisOnly.Concat(OnOthers).SelectMany(r => r.Pieces).Where(p => p.IsWords && p.Source == "text").ToList())
            if (!_gameWords.ContainsKey(p.Name)) _gameWords[p.Name] = await _main.MenuWordsAsync(p);
        // Song-line tiles are named by their line, not by their words.
        if (Row is { } row) foreach (MenuPieceTile tile in Tiles.Where(t => t.IsWords && t.Line == null)) tile.Name = TileName(row, tile.Piece);
        ShowTip();
        RunChecks();
    }

    private async void LoadTiles()
    {
        var tiles = Tiles.ToList();
        // A clean page reuses the pictures of the loaded look; otherwise the changes are read
        // again.
        Dictionary<string, MenuChange> changes = !Dirty && _theme.Drawings.Look is { } look ? look.Pictures : await ReadChanges();
        foreach (MenuPieceTile tile in tiles)
        {
            // Awaiting can outlast the row, so once a tile has been removed the rest are skipped.
            if (!Tiles.Contains(tile)) return;
            if (tile.Tip != null) continue;
            if (tile.Line != null) tile.Words = _samples[SongLine(tile.Piece)];
            else if (tile.IsWords)
            {
                string game = await _main.MenuWordsAsync(tile.Piece);
                _gameWords[tile.Piece.Name] = game;
                if (Row is { } row) tile.Name = TileName(row, tile.Piece);
                tile.Words = Entry(tile.Piece) is { } entry && MenuThemePictures.WordsOf(entry) is { } own ? own
                    : tile.Piece.Source == "text" ? game : MenuScreenDraw.SampleOf(tile.Piece.Name) ?? "made while playing";
                // The details are not refreshed while the tile is being typed in, which would
                // overwrite the box.
                if (tile == Tile && !_showingWords && _typing == null) ShowDetails();
            }
            else if (changes.TryGetValue(tile.Piece.Name, out MenuChange? c))
            {
                // her own texels, as they will be drawn
                tile.Picture = MainViewModel.MenuBitmap(c.Texels, c.W, c.H);
                tile.IsDark = MenuScreenDraw.IsDark(c.Texels);
            }
            else
            {
                tile.Picture = await _main.MenuPieceAsync(tile.Piece);
                // A picture whose texels cannot be read counts as not dark.
                tile.IsDark = await _main.MenuPieceTexelsAsync(tile.Piece) is (var texels, _, _) && MenuScreenDraw.IsDark(texels);
            }
        }
    }

    /// Fits the tile to where it is on the screen - a picture's right shape,
    /// and a stripe's span of it - instead of scaling a square.
    private (double W, double H)? PlaceSize(MenuPiece piece)
    {
        // The screen of the first place is the starting key; InScreen may move it.
        string key = MenuScreenDraw.Places(ViewKey, false).FirstOrDefault()?.Screen ?? ViewKey;
        if (piece.IsJoined)
        {
            foreach (MenuPiece part in piece.Parts)
                if (InScreen(part.Name, ref key) is { } p && !p.IsWord)
                {
                    var (pl, pt, pr, pb) = part.Share;
                    // The whole size is one part's place divided by its share. A part 100 wide
                    // spanning 0.25 to 0.75 gives 200. The 0.0001 floor avoids dividing by a
                    // zero-width share.
                    return ((p.X1 - p.X0) / Math.Max(0.0001, pr - pl), (p.Y1 - p.Y0) / Math.Max(0.0001, pb - pt));
                }
            return null;
        }
        MenuPlace? place = InScreen(piece.Name, ref key);
        // A word place has no picture size.
        return place is { IsWord: false } ? (place.X1 - place.X0, place.Y1 - place.Y0) : null;
    }

    private static string FitName(string fit) => fit switch
    {
        "fit" => "fit inside", "fill" => "fill", _ => "stretched",
    };
}
