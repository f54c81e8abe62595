/*
 * Audits the open menu theme's editor pages and prints one console line for each problem it finds.
 * Run opens each catalogue screen except galleries and passes its page to Page. The callback it
 * passes adds the screen's group and name to each finding and counts it. Run then leaves with
 * BackCommand before the next screen. Page picks rows and tiles in turn, so it changes the page's
 * picked state as it goes. It then checks drawn places, general links and rendered views, and
 * PlacesOf supplies the places each view draws.
 */
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Avalonia.Media.Imaging;

namespace Alrovio.App;

/// <summary>Walk every page of the Menu Theme editor and say what it will get wrong before
/// anyone has to look. Works from the opened menu theme.</summary>
public static class MenuPagesAudit
{
    public static async Task Run(MainViewModel main)
    {
        var theme = main.MenuTheme;
        if (theme == null)
        {
            Console.WriteLine("no menu theme open"); return;
        }
        var found = 0;
        foreach (var screen in MenuCatalogue.Screens.Where(s => s.Key != "galleries"))
        {
            theme.OpenScreen(screen);
            var page = theme.ScreenPage!;
            await Page(main, page, what =>
            {
                Console.WriteLine($"{screen.Group,-11}{screen.Name,-19}{what}");
                found++;
            });
            page.BackCommand.Execute(null);
        }
        Console.WriteLine($"menu pages: {MenuCatalogue.Screens.Count} looked at, {found} found");
    }

    /// <summary>
    /// Lines the page treats as empty are dropped. Unshown help pieces from the layout are added,
    /// matched on the screen of the first drawn place, or on the view name when nothing is drawn.
    /// </summary>
    private static List<MenuPlace> PlacesOf(string view, bool songBox)
    {
        var all = MenuScreenDraw.Places(view, songBox);
        var key = all.FirstOrDefault()?.Screen ?? view;
        var own = new List<MenuPlace>(all.Where(p => !MenuScreenPageViewModel.IsEmptyLine(p)));
        own.AddRange(MenuLayout.Places.Where(p => p.Screen == key && !p.Shown
            && MenuCatalogue.Piece(p.Piece)?.Group == "help"));
        return own;
    }

    private static async Task Page(MainViewModel main, MenuScreenPageViewModel page, Action<string> say)
    {
        var songBox = page.Screen.Key == "song-box";
        // The memory card page adds one view per tip, keyed memory-card~0, memory-card~1 and so
        // on.
        var views = (page.InAMatch ? MenuScreenPageViewModel.MatchViews() : page.Views.Select(v => v.Key)).ToList();
        if (page.Screen.Key == "memory-card")
        {
            views.AddRange(Enumerable.Range(0, MenuCatalogue.Tips.Count).Select(i => $"memory-card~{i}"));
        }
        // When this variable names a folder, every drawable view is saved as a 480-high PNG named
        // screen key, two underscores, then the view with ~ made -, e.g.
        // memory-card__memory-card-2.png.
        var viewsOut = Environment.GetEnvironmentVariable("ALROVIO_SHOT_VIEWSOUT");
        if (!string.IsNullOrEmpty(viewsOut))
        {
            Directory.CreateDirectory(viewsOut);
            foreach (var view in views)
            {
                var drawn = await main.DrawMenuScreenAsync(view, MenuLook.None, false, false, false);
                if (drawn != null)
                {
                    using var bitmap = MainViewModel.MenuBitmap(drawn.Pixels, drawn.W, 480);
                    bitmap.Save(Path.Combine(viewsOut, page.Screen.Key + "__" + view.Replace('~', '-') + ".png"));
                }
            }
        }
        var rows = page.ThisOnly.Concat(page.OnOthers).ToList();
        // An empty list is not reported on the words-and-colours page.
        if (rows.Count == 0 && !page.IsWordsAndColours) say("nothing listed");

        foreach (var row in rows)
        {
            page.PickRow(row);
            foreach (var tile in page.Tiles.ToList())
            {
                // Tiles with a tip are skipped, and Yield gives queued work a turn between picking
                // a tile and reading the page's state.
                if (tile.Tip != null) continue;
                page.PickTile(tile);
                await Task.Yield();
                var view = $"{row.Name} / {tile.Name} ({tile.Piece.Name})";
                // The names come from every drawn-as name of the tile's line pieces, or of its own
                // piece when it has no line.
                var names = (tile.Line ?? [tile.Piece]).SelectMany(MenuCatalogue.DrawnAs).ToHashSet();
                if (!page.PickedHasPlace)
                {
                    // The shown view is checked, or every view during a match.
                    var shown = page.InAMatch ? views : [page.ViewKeyShown];
                    if (!shown.Any(v => PlacesOf(v, songBox).Any(p => names.Contains(p.Piece))))
                    {
                        say("not on the picture: " + view);
                    }
                }
                if (tile.IsPicture)
                {
                    // A picture is empty if no texels come back or none has a nonzero top byte. It
                    // is all black if each texel with that byte above 8 has colour bytes summing
                    // under 40, e.g. 0x200A0A0A sums to 30. When no texel passes 8, All is true on
                    // the empty set, so it is reported as black.
                    if (await main.MenuPieceTexelsAsync(tile.Piece) is not var (t, _, _)
                        || !t.Any(p => p >>> 24 != 0))
                    {
                        say("picture with nothing in it: " + view);
                    }
                    else if (t.Where(p => p >>> 24 > 8).All(p => (p & 0xff) + (p >> 8 & 0xff) + (p >> 16 & 0xff) < 40))
                    {
                        say("picture all black: " + view);
                    }
                }
                else if (tile.Line == null && tile.Piece.Source == "text"
                    && (await main.MenuWordsAsync(tile.Piece)).Trim().Length == 0)
                {
                    say("words with nothing in them: " + view);
                }
            }
        }

        // General pages stop here. Each menu picture or words piece left unchanged by this page's
        // rows and linked general pages is reported once, whatever the number of views showing it.
        if (page.IsGeneral) return;
        var mine = rows.SelectMany(r => r.Pieces).SelectMany(MenuCatalogue.DrawnAs).ToHashSet();
        var theirs = page.FromGeneral.SelectMany(l => MenuCatalogue.PiecesOn(l.Screen.Key)).SelectMany(MenuCatalogue.DrawnAs).ToHashSet();
        var seenNothings = new HashSet<string>();
        foreach (var view in views)
        {
            foreach (var place in PlacesOf(view, songBox))
            {
                var piece = MenuCatalogue.Piece(place.Piece);
                if (piece == null || !piece.IsMenus || piece.IsBanner) continue;
                if (!(piece.IsPicture || piece.IsWords)) continue;
                if (MenuCatalogue.IsNothing(piece) || mine.Contains(piece.Name) || theirs.Contains(piece.Name)) continue;
                if (seenNothings.Add(piece.Name)) say($"on the picture, nothing changes it: {piece.Name} ({view})");
            }
        }
        // A link counts only if one of its pieces is placed in some view here.
        foreach (var link in page.FromGeneral)
        {
            var theirs2 = MenuCatalogue.PiecesOn(link.Screen.Key).SelectMany(MenuCatalogue.DrawnAs).ToHashSet();
            if (!views.Any(v => PlacesOf(v, songBox).Any(p => theirs2.Contains(p.Piece))))
            {
                say("a link to nothing on this page: " + link.Name);
            }
        }
        var seen = new Dictionary<string, string>();
        foreach (var view in views)
        {
            var drawn = await main.DrawMenuScreenAsync(view, MenuLook.None, false, false, false);
            if (drawn == null) { say("a view that can't be drawn: " + view); continue; }
            // Alpha is masked off. Under one coloured pixel in 200 is flagged, e.g. fewer than
            // 1,536 of 307,200.
            if (drawn.Pixels.Count(c => (c & 0x00ffffff) != 0) * 200 < drawn.Pixels.Length)
                say("a view with next to nothing in it: " + view);
            // The first view with a given pixel hash is kept, and later matches are reported
            // against it.
            var fingerprint = drawn.Pixels.Aggregate(new HashCode(), (h, c) => { h.Add(c); return h; }).ToHashCode().ToString();
            if (seen.TryGetValue(fingerprint, out var other)) say("two views the same: " + other + " and " + view);
            else seen[fingerprint] = view;
        }
    }
}
