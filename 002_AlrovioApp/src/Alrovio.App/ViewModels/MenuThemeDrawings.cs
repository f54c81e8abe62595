using System.Text.Json.Nodes;
using Avalonia.Media.Imaging;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// Draws ahead, while the player decides, what the menu pages would show under a theme:
/// every screen's picture for the tiles, and every page of the screens. Nothing is drawn
/// while the player's own page is being drawn.
public sealed class MenuThemeDrawings
{
    private readonly MainViewModel _main;
    /// What an earlier theme of the list already drew, by screen; it is what a
    /// tile shows until its own picture is drawn, so going from a theme to the
    /// next shows one picture swapping for the other and not every tile going
    /// grey first.
    private readonly IReadOnlyDictionary<string, Bitmap?> _earlier;
    /// <summary>
    /// Keyed by view, not by screen. An entry is made when first asked for or drawn.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<Bitmap?>> _tiles = new();
    private readonly Dictionary<(string View, bool Help, int Tip, bool Samples),
                                MenuDrawn> _drawn = new();
    private readonly CancellationTokenSource _stop = new();
    private bool _finished;

    /// The theme these drawings are of, and the linked menus it was drawn with.
    public MenuThemeItem Item { get; }
    public string Key { get; }

    /// The look the theme was read into; null until it has been.
    public MenuLook? Look { get; private set; }
    public bool IsDone { get; private set; }

    /// How many pages have been drawn and kept.
    public int DrawnCount => _drawn.Count;

    /// The key the pictures of a theme are known by.
    public static string KeyOf(MenuThemeItem item, bool linked) => string.Join('\n',
        new[] { item.Folder, linked.ToString(),
            MenuScreenDraw.SeeWide.ToString(),
            item.Saved.Ticks.ToString(),
            item.Shared.ToJsonString() }
        // the files in the same order every time they are read, so redrawing can be ruled out
        // when a theme is seen to be what it still was
        .Concat(item.ScreenFiles.OrderBy(f => f.Key, StringComparer.Ordinal)
            .Select(f => f.Key + '=' + f.Value.ToJsonString())));

    /// The menu screen to draw in place of the page a tile leads to: the colours' and the
    /// fonts' screens are only the main menu with the page that was being changed on it, so
    /// their tile is the main menu itself, and the galleries' page is the photo.
    public static string TileView(string screen) =>
        MenuCatalogue.IsFontsOrColours(screen) ? "main-menu" :
        screen == "galleries" ? "photo" :
        screen;

    public MenuThemeDrawings(MainViewModel main, MenuThemeItem item, string key,
                             MenuThemeDrawings? before)
    {
        _main = main;
        Item = item;
        Key = key;
        // Taken once. Pictures the earlier theme draws after this point are not carried over.
        _earlier = before?.TilesSoFar() ?? new Dictionary<string, Bitmap?>();
        // Runs without being awaited. RunAsync catches every exception and always ends in Finish.
        // With no link it returns at once, so the tiles are finished before the constructor
        // returns.
        _ = RunAsync();
    }

    private Dictionary<string, Bitmap?> TilesSoFar()
    {
        var tiles = new Dictionary<string, Bitmap?>(_earlier);
        // Only pictures that were drawn count, so a failed tile never hides an earlier theme's
        // picture.
        foreach (var (screen, tile) in _tiles)
            if (tile.Task.IsCompletedSuccessfully && tile.Task.Result is not null)
                tiles[screen] = tile.Task.Result;
        return tiles;
    }

    private TaskCompletionSource<Bitmap?> Tile(string view)
    {
        if (_tiles.TryGetValue(view, out var tile)) return tile;
        _tiles[view] = tile = new TaskCompletionSource<Bitmap?>();
        // Without this, a tile asked for after the drawing ended would wait forever.
        if (_finished) tile.TrySetResult(null);
        return tile;
    }

    /// The picture of a screen, drawn under the theme, or null when it could not be drawn.
    public Task<Bitmap?> TileAsync(string view) => Tile(view).Task;

    /// What a screen shows until its own picture is drawn: the one an earlier theme of the list
    /// drew, otherwise nothing yet.
    public Bitmap? TileNow(string view) =>
        _tiles.TryGetValue(view, out var tile) && tile.Task.IsCompletedSuccessfully
        && tile.Task.Result is not null ? tile.Task.Result : _earlier.GetValueOrDefault(view);

    /// The picture a page was drawn into, if it has been.
    public MenuDrawn? Find(string view, bool help, int tip, bool samples) =>
        _drawn.GetValueOrDefault((view, help, tip, samples));

    public void Keep(string view, bool help, int tip, bool samples, MenuDrawn drawn) =>
        _drawn[(view, help, tip, samples)] = drawn;

    /// Stops the drawing; the tiles still waited for get no picture.
    public void Stop()
    {
        _stop.Cancel();
        // Finish also runs from RunAsync's finally. TrySetResult makes the second call do nothing.
        Finish();
    }

    private void Finish()
    {
        _finished = true;
        foreach (var tile in _tiles.Values) tile.TrySetResult(null);
    }

    private async Task RunAsync()
    {
        var stop = _stop.Token;
        try
        {
            if (_main.Link is null) return;
            // Copies are read on a worker thread, so the item's own nodes are never touched from
            // there.
            var shared = (JsonObject)Item.Shared.DeepClone();
            var files = Item.ScreenFiles.ToDictionary(f => f.Key, f => (JsonObject)f.Value.DeepClone());
            var folder = Item.MenusFolder;
            MenuLook Read() => MenuThemePictures.Look(shared,
                files.Select(f => (f.Key, f.Value)), inMenus => Path.Combine(folder,
                    inMenus.Replace('/', Path.DirectorySeparatorChar)));
            // The token only keeps the read from starting. Once started, it runs to the end.
            var look = await Task.Run(() => Read(), stop);

            Look = look;

            // the tiles the player is shown as the list comes up, in the order they are listed: the
            // main menu and the screens
            foreach (var view in new[] { "main-menu" }
                .Concat(MenuCatalogue.Screens.Select(s => TileView(s.Key))).Distinct())
            {
                await MyTurnAsync(stop);
                var tile = Tile(view);
                // After Stop the tile already holds null, and this does nothing.
                tile.TrySetResult(await _main.MenuThemeScreenAsync(look, view));
            }

            // and the pieces of the menus that are pictures
            foreach (var piece in MenuCatalogue.Pieces.Where(p => p.IsMenus && p.IsPicture))
            {
                await MyTurnAsync(stop);
                await _main.MenuPieceAsync(piece);
            }

            // and every page of every screen, the first page of each screen first
            var allPages = MenuCatalogue.Screens.Select(s => MenuCatalogue.PageViewsOf(s.Key))
                .ToList();
            // First pages of all screens come first. DistinctBy drops their second appearance.
            foreach (var view in allPages.Select(v => v[0])
                         .Concat(allPages.SelectMany(v => v)).DistinctBy(v => v.Key))
            {
                await DrawAsync(view.Key, look, false, stop);
            }

            // and the song boxes, drawn over a look of their own with the starting samples put in
            var withSamples = await Task.Run(() => Read(), stop);
            MenuScreenPageViewModel.PutSamples(withSamples, MenuScreenPageViewModel.StartingSamples);
            foreach (var view in MenuScreenPageViewModel.SongBoxViews())
                await DrawAsync(view, withSamples, true, stop);
            // Stays false when the drawing was stopped or failed.
            IsDone = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Tiles still waiting get null from Finish.
            Console.Error.WriteLine("the menu theme's screens weren't drawn ahead: " + e.Message);
        }
        finally
        {
            Finish();
        }
    }

    private async Task DrawAsync(string view, MenuLook look, bool samples,
                                 CancellationToken stop)
    {
        // Pages drawn ahead are kept with no help and tip -1. The samples flag keeps song boxes
        // apart from the same view without samples.
        if (_drawn.ContainsKey((view, false, -1, samples))) return;
        await MyTurnAsync(stop);
        var drawn = await _main.DrawMenuScreenAsync(view, look, MenuScreenDraw.IsWide(look),
            false, true);
        if (drawn is not null) _drawn[(view, false, -1, samples)] = drawn;
    }

    /// Waits while the player's own page is being drawn, so that drawing ahead never holds
    /// it up.
    private async Task MyTurnAsync(CancellationToken stop)
    {
        // Polls every 10 ms. Cancelling makes the delay throw, which ends RunAsync quietly.
        stop.ThrowIfCancellationRequested();
        while (_main.PageIsDrawing) await Task.Delay(10, stop);
    }
}
