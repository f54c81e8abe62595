/*
 * Turns the loaded game's menu data, arena and wrestler pictures into Avalonia bitmaps and PNG
 * sheets for the app's pages. Most methods follow one pattern. A lazily started Task does the game
 * read on the thread pool and is cached in a field or dictionary. The read runs under a lock on
 * the shared game or MenuGamePictures object. The caller then converts the returned straight-alpha
 * texels with ToBitmap and caches the bitmap. The shared menu pictures task feeds the screen,
 * piece, gallery and song-box drawings; match screens first wait for the match picture, and wide
 * drawings first load the standard backdrop.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Alrovio.App.Services;
using Alrovio.App.Views;
using Alrovio.Core;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;

namespace Alrovio.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>The loaded game's menu pictures, read once; a read that failed or was cancelled is started again.</summary>
    private Task<Alrovio.App.Services.MenuGamePictures> MenuPicturesAsync()
    {
        // A faulted or cancelled task is dropped so the next call starts a new read; a task still
        // running or already finished is shared by every caller.
        if ((_menuPictures?.IsFaulted ?? false) || (_menuPictures?.IsCanceled ?? false))
        {
            _menuPictures = null;
        }
        return _menuPictures ??= Task.Run(async () =>
        {
            var game = (await LoadGameAsync()).Item1;
            // The game object is the lock that the other game readers in this class also take, so
            // only one of them reads it at a time.
            lock (game)
            {
                return new Alrovio.App.Services.MenuGamePictures(game);
            }
        });
    }
    /// <summary>
    /// The key combines the theme item with whether a game is linked. A matching key returns the
    /// current drawings unless afresh is set. Otherwise the old drawings are stopped and handed to
    /// the new ones only when both come from the same folder.
    /// </summary>
    public MenuThemeDrawings PrepareMenuTheme(Alrovio.App.Services.MenuThemeItem item, Boolean afresh = false)
    {
        var key = MenuThemeDrawings.KeyOf(item, Link is not null);
        if (!afresh && _themeDrawings?.Key == key) { return _themeDrawings; }
        var old = _themeDrawings;
        old?.Stop();
        return _themeDrawings = new MenuThemeDrawings(this, item, key, old?.Item.Folder == item.Folder ? old : null);
    }
    private Task MatchPictureAsync()
    {
        // The lock makes the check-and-start atomic, so concurrent screens share one task. Unlike
        // the menu pictures task it is never reset, and its own catch means it always completes
        // normally.
        lock (_matchPictureLock)
        {
            return _matchPicture ??= Task.Run(async () =>
            {
                try
                {
                    // Arena number 0 is used both for the arena and for its lights.
                    var arena = await GameWholeArenaAsync(0);
                    var game = (await LoadGameAsync()).Item1;
                    ArenaLights lights;
                    lock (game) { lights = ArenaLightsFile.ReadGame(game, 0); }
                    // Without a standing pair the arena is drawn empty.
                    IReadOnlyList<PosedModel> standing = Array.Empty<PosedModel>();
                    // Any failure reading the standing pair is swallowed, leaving the empty list.
                    try { standing = await StandingPairAsync(); } catch (Exception) { }
                    // The arena is drawn at 854 by 480 and handed to MatchPicture.
                    MatchPicture.Use(Alrovio.App.Views.ArenaPicture.Draw(arena, lights, standing, StandingShot(), 854, 480));
                }
                catch (Exception error) { Console.Error.WriteLine("the match picture wasn't made: " + error.Message); }
            });
        }
    }
    /// <summary>A BGRA texel grid with straight alpha, as a premultiplied bitmap.</summary>
    private static Bitmap ToBitmap(Int32[] texels, Int32 w, Int32 h)
    {
        // Each channel is scaled by alpha with truncating integer division. For example,
        // 0x80FF0000 gives a=128 and r=255*128/255=128, so 0x80800000. texels must hold at least
        // w*h entries.
        var argb = new Int32[texels.Length];
        for (var i = 0; i < argb.Length; i++)
        {
            var p = (UInt32)texels[i];
            var a = (Int32)(p >> 24 & 0xFF);
            var r = (Int32)(p >> 16 & 0xFF);
            var g = (Int32)(p >> 8 & 0xFF);
            var b = (Int32)(p & 0xFF);
            argb[i] = a << 24 | r * a / 255 << 16 | g * a / 255 << 8 | b * a / 255;
        }
        var bitmap = new Avalonia.Media.Imaging.WriteableBitmap(
            new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var framebuffer = bitmap.Lock();
        for (var y = 0; y < h; y++)
        {
            // Rows are copied one at a time because the framebuffer's RowBytes may be wider than
            // w*4; each copies w ints from offset y*w to the start of row y.
            System.Runtime.InteropServices.Marshal.Copy(argb, y * w,
                IntPtr.Add(framebuffer.Address, y * framebuffer.RowBytes), w);
        }
        return bitmap;
    }

    public static Bitmap MenuBitmap(Int32[] texels, Int32 w, Int32 h) => ToBitmap(texels, w, h);

    /// <summary>
    /// True while any DrawMenuScreenAsync call not made ahead is still running.
    /// </summary>
    public bool PageIsDrawing => _pageDraws > 0;

    /// <summary>The standard backdrop for wide drawings, read again only when the game folder changes.</summary>
    private void StandardBackdropOnce()
    {
        lock (_standardBackdropLock)
        {
            var from = StandardArenas.GameDir;
            // Same folder as last time returns at once, so the backdrop file is opened again only
            // when GameDir changes.
            if (from == _standardBackdropFrom) { return; }
            _standardBackdropFrom = from;
            var file = from is null ? null : Path.Combine(from, "standard", "menus", "backdrop.png");
            // The backdrop becomes null when there is no folder, no file, or Open returns null.
            MenuScreenDraw.StandardBackdrop = file is not null && File.Exists(file) && MenuThemePictures.Open(file) is { } opened
                ? new MenuChange(opened.Item1, opened.Item2, opened.Item3, opened.Item4, opened.Item5, "fill", false, true)
                : null;
        }
    }

    /// <summary>
    /// One menu screen drawn in a given look, wide or not, with or without the help box.  A drawing made
    /// <paramref name="ahead"/> is not counted as a page drawing.  <c>null</c> where no game is linked, the
    /// screen cannot be drawn or the drawing fails.
    /// </summary>
    public async Task<Alrovio.App.Services.MenuDrawn?> DrawMenuScreenAsync(string screen, Alrovio.App.Services.MenuLook look, Boolean wide, Boolean help, Boolean ahead = false)
    {
        // An unlinked game or unknown screen returns before either counter is raised, so the
        // finally never lowers a counter that was not raised.
        if (Link is null || !MenuScreenDraw.Has(screen)) { return null; }
        // Raised before the try so that the finally lowers exactly what was raised here, even when
        // the drawing throws.
        GameReadsPending++;
        if (!ahead) { _pageDraws++; }
        try
        {
            return await Task.Run(async () =>
            {
                // The match's own screens are drawn over the match picture.
                if (MenuCatalogue.IsMatchView(screen))
                {
                    await MatchPictureAsync();
                }
                if (wide)
                {
                    // Only wide drawings use the standard backdrop.
                    StandardBackdropOnce();
                }
                var pictures = await MenuPicturesAsync();
                // The shared pictures object is the lock, so all drawings from it run one at a
                // time.
                lock (pictures)
                {
                    return MenuScreenDraw.Draw(pictures, screen, look, wide, help);
                }
            });
        }
        catch { return null; }
        finally { GameReadsPending--; if (!ahead) { _pageDraws--; } }
    }

    public async Task<Bitmap?> MenuThemeScreenAsync(MenuLook look, String screen)
    {
        // changed is true when the look is wide or sets a highlight or normal colour. It is also
        // true when it turns any shadow off, or sets a menu or header font. Finally, it is true
        // when it gives pictures or words for a piece placed on this screen, or has a banner font
        // with a banner piece placed here.
        var wide = MenuScreenDraw.IsWide(look);
        // A look that changes nothing on this screen shows the standard screen.
        var changed = wide || look.Highlight.HasValue || look.Normal.HasValue || look.AnyShadowOff
            || look.MenuFont is not null || look.HeaderFont is not null || MenuScreenDraw.Places(screen, false)
                .Any(p => (look.Pictures.ContainsKey(p.Piece) || look.Words.ContainsKey(p.Piece))
                    ? true : look.BannerFont is not null && MenuCatalogue.Piece(p.Piece) is { IsBanner: true });
        // An unchanged look reuses the cached standard screen from MenuScreenAsync instead of
        // drawing again.
        if (!changed)
        {
            return await MenuScreenAsync(screen);
        }
        // Drawn ahead, so it does not count towards PageIsDrawing; the height is always 480 and
        // the width comes from the drawing.
        return await DrawMenuScreenAsync(screen, look, wide, false, true) is { } drawn
            ? ToBitmap(drawn.Pixels, drawn.W, 480) : null;
    }

    public async Task<Bitmap?> MenuLookScreenAsync(MenuLook look, String view, Boolean wide)
    {
        // Unlike MenuThemeScreenAsync this always draws, even for a look that changes nothing.
        if (await DrawMenuScreenAsync(view, look, wide, false, true) is { } drawn)
        {
            return ToBitmap(drawn.Pixels, drawn.W, 480);
        }
        return null;
    }

    public async Task<(Int32[] pixels, Int32 w, Int32 h)?> MenuPieceTexelsAsync(MenuPiece piece)
    {
        // A joined piece fetches each part recursively and lets MenuScreenDraw.Joined combine
        // them. A part missing from the dictionary gives null there, and parts with the same name
        // keep the last result.
        if (piece.IsJoined)
        {
            if (Link is null) { return null; }
            var parts = new Dictionary<String, (Int32[] p, Int32 w, Int32 h)?>();
            foreach (var part in piece.Parts) { parts[part.Name] = await MenuPieceTexelsAsync(part); }
            return MenuScreenDraw.Joined(piece, part => parts.GetValueOrDefault(part.Name));
        }
        // The first choice is a place of this very piece with a nonzero Tex0. The fallback is a
        // place whose piece has the same Source, A and Tbp; with no game linked there is no place.
        var place = Link is not null
            ? MenuLayout.Places.FirstOrDefault(p => p.Piece == piece.Name && p.Tex0 != 0)
              ?? MenuLayout.Places.FirstOrDefault(p => p.Tex0 != 0
                  && MenuCatalogue.Piece(p.Piece) is { } other
                  && other.Source == piece.Source && other.A == piece.A && other.Tbp == piece.Tbp)
            : null;
        if (place is null) { return null; }
        GameReadsPending++;
        try
        {
            return await Task.Run<(Int32[] pixels, Int32 w, Int32 h)?>(async () =>
            {
                var pictures = await MenuPicturesAsync();
                lock (pictures)
                {
                    // Picture yields width, height and pixels, reordered here to pixels, width,
                    // height.
                    return pictures.Picture(piece, place.Tex0) is { } p ? (p.Item3, p.Item1, p.Item2) : null;
                }
            });
        }
        catch { return null; }
        finally { GameReadsPending--; }
    }

    /// <summary>One grid of every menu piece with bitmaps in the given groups, written as a PNG – the pieces' own order, six a row.</summary>
    public async Task PieceSheet(IReadOnlyList<String> groups, String path)
    {
        // Only menu picture pieces that are not parts of a joined piece and belong to one of the
        // groups, kept in catalogue order.
        var pieces = MenuCatalogue.Pieces.Where(p => p.IsMenus && p.IsPicture && !p.IsPart && groups.Contains(p.Group)).ToList();
        const Int32 Cell = 150, Row = 184, Columns = 6;
        // Ceiling division with at least one row: 13 pieces give (13+5)/6 = 3 rows, a 900 by 552
        // sheet.
        var rows = Math.Max(1, (pieces.Count + Columns - 1) / Columns);
        using var sheet = new SKBitmap(Cell * Columns, rows * Row, false);
        using var canvas = new SKCanvas(sheet);
        canvas.Clear(new SKColor(24, 24, 28));
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var back = new SKPaint { Color = new SKColor(70, 70, 76) };
        using var name = new SKFont(SKTypeface.Default, 11);
        for (var i = 0; i < pieces.Count; i++)
        {
            // Piece 7 lands in column 1, row 1, at x=150 and y=184.
            Single x = i % Columns * Cell;
            Single y = i / Columns * Row;
            canvas.DrawRect(x + 4, y + 4, Cell - 8, Cell - 8, back);
            // Pieces are fetched one after another; a null or empty picture leaves just the grey
            // square.
            if (await MenuPieceTexelsAsync(pieces[i]) is var (pixels, w, h) && w > 0 && h > 0)
            {
                using var bitmap = new SKBitmap(w, h, false);
                bitmap.Pixels = pixels.Select(t => new SKColor((UInt32)t)).ToArray();
                // Fits the picture into a 138-pixel square keeping its shape. A 276 by 69 picture
                // scales by 0.5 to 138 by 34.5 and is centred in the cell.
                var scale = Math.Min((Cell - 12) / (Single)w, (Cell - 12) / (Single)h);
                var drawnW = w * scale;
                var drawnH = h * scale;
                canvas.DrawBitmap(bitmap, new SKRect(
                    x + (Cell - drawnW) / 2, y + (Cell - drawnH) / 2, x + (Cell + drawnW) / 2, y + (Cell + drawnH) / 2));
            }
            // Name and label go in the 34-pixel strip below the 150-pixel cell.
            canvas.DrawText(pieces[i].Name, x + 4, y + Cell + 13, name, paint);
            canvas.DrawText(pieces[i].Label ?? "", x + 4, y + Cell + 27, name, paint);
        }
        using var image = sheet.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, image.ToArray());
        Console.WriteLine($"sheet: {pieces.Count} pieces -> {path}");
    }

    /// <summary>A standard wrestler's picture file of the given kind, or null where there is none.</summary>
    public static String? StandardFile(SelectPictureKind kind, Int32 number)
    {
        var wrestler = StandardWrestlers.ByNumber(number);
        // An unknown number or kind gives null.
        return wrestler is null ? null : kind switch
        {
            SelectPictureKind.Render => wrestler.Render,
            SelectPictureKind.Icon => wrestler.Icon,
            SelectPictureKind.Logo => wrestler.Logo,
            _ => null,
        };
    }

    /// <summary>A game wrestler's picture, or null where the loaded game has none at that number.</summary>
    public Task<Bitmap?> GamePictureAsync(SelectPictureKind kind, Int32 number)
    {
        if (number < 0) { return Task.FromResult<Bitmap?>(null); }
        // Cached results include null, so a missing picture is not looked up again.
        if (_gamePictures.TryGetValue((kind, number), out var cached)) { return Task.FromResult(cached); }
        // A standard wrestler's picture is read from his standard file.
        if (StandardFile(kind, number) is { } file)
        {
            Bitmap? loaded;
            // A file that fails to open is cached as null.
            try { loaded = new Bitmap(file); } catch { loaded = null; }
            return Task.FromResult(_gamePictures[(kind, number)] = loaded);
        }
        // One texel task per kind and number is shared by all callers and by GameTexelsAsync. Only
        // _gameSizes is locked, since it is written inside the pool task.
        if (!_gamePixels.TryGetValue((kind, number), out var task))
        {
            _gamePixels[(kind, number)] = task = Task.Run(async () =>
            {
                var game = (await LoadGameAsync()).Item1;
                SkinTexture? p;
                lock (game) { p = game.SelectPicture(kind, number); }
                if (p is null) { return null; }
                // The size is stored apart because the task returns only the texels.
                lock (_gameSizes) { _gameSizes[(kind, number)] = (p.Width, p.Height); }
                return p.Texels;
            });
        }
        return Load();
        async Task<Bitmap?> Load()
        {
            // Counted as a pending game read while it waits.
            int[]? texels;
            GameReadsPending++;
            // A failed read is removed from the dictionary so the next call tries again.
            try { texels = await task; }
            catch (Exception) { _gamePixels.Remove((kind, number)); return null; }
            finally { GameReadsPending--; }
            // Another caller may have made the bitmap while this one waited; returning it keeps
            // one bitmap per key.
            if (_gamePictures.TryGetValue((kind, number), out var now)) { return now; }
            (Int32 w, Int32 h) size;
            lock (_gameSizes) { size = _gameSizes.GetValueOrDefault((kind, number)); }
            return _gamePictures[(kind, number)] = texels is null ? null : ToBitmap(texels, size.w, size.h);
        }
    }

    /// <summary>A game wrestler's picture's texels and size; null where the game has none at that number,
    /// or where it is one of the standard roster's own pictures.</summary>
    public async Task<(Int32[] Texels, Int32 W, Int32 H)?> GameTexelsAsync(SelectPictureKind kind, Int32 number)
    {
        // Standard roster pictures come from files, so they have no game texels.
        if (number < 0 || StandardFile(kind, number) is not null) { return null; }
        if (!_gamePixels.TryGetValue((kind, number), out var task))
        {
            // GamePictureAsync starts the shared task. If that read failed it has already removed
            // the entry, so the second lookup then returns null.
            await GamePictureAsync(kind, number);
            if (!_gamePixels.TryGetValue((kind, number), out task)) { return null; }
        }
        int[]? texels;
        try { texels = await task; }
        catch (Exception) { return null; }
        if (texels is null) { return null; }
        (Int32 w, Int32 h) size;
        // The size was recorded before the task returned non-null texels, so it is present here.
        lock (_gameSizes) { size = _gameSizes.GetValueOrDefault((kind, number)); }
        return (texels, size.w, size.h);
    }

    /// <summary>The picture number an attire uses for a picture kind.</summary>
    public static Int32 GamePictureNumber(SelectPictureKind kind, GameAttire attire) => kind switch
    {
        SelectPictureKind.Render => attire.Render,
        SelectPictureKind.Icon => attire.Icon,
        _ => attire.Logo,
    };

    /// <summary>
    /// Both overloads pick the attire's number for the kind, with any kind other than Render or
    /// Icon taking the Logo number.
    /// </summary>
    public Task<Bitmap?> GamePictureAsync(SelectPictureKind kind, GameAttire attire) =>
        GamePictureAsync(kind, GamePictureNumber(kind, attire));

    public Bitmap? GamePictureNow(SelectPictureKind kind, GameAttire attire) =>
        GamePictureNow(kind, GamePictureNumber(kind, attire));

    /// <summary>One menu screen's standard drawing, cached by screen.</summary>
    public async Task<Bitmap?> MenuScreenAsync(String screen)
    {
        if (Link is null) { return null; }
        // Null results are cached as well, so an undrawable screen is not tried again.
        if (_menuScreens.TryGetValue(screen, out var cached)) { return cached; }
        if (!_menuPixels.TryGetValue(screen, out var task))
        {
            _menuPixels[screen] = task = Task.Run(async () =>
            {
                // See DrawMenuScreenAsync above: the match's screens draw over its picture either way.
                if (MenuCatalogue.IsMatchView(screen))
                {
                    await MatchPictureAsync();
                }
                var pictures = await MenuPicturesAsync();
                lock (pictures)
                {
                    // An unknown screen yields null, which is then cached.
                    return MenuScreenDraw.Has(screen) ? MenuScreenDraw.Draw(pictures, screen) : null;
                }
            });
        }
        int[]? texels;
        GameReadsPending++;
        try { texels = await task; }
        catch (Exception) { _menuPixels.Remove(screen); return null; }
        finally { GameReadsPending--; }
        if (_menuScreens.TryGetValue(screen, out cached)) { return cached; }
        // Standard screens are always 640 by 480.
        return _menuScreens[screen] = texels is null ? null : ToBitmap(texels, 640, 480);
    }

    /// <summary>One picture of the gallery's thumbnail grid; null where there is none.</summary>
    public async Task<(Int32[] pixels, Int32 w, Int32 h)?> MenuGalleryThumbAsync(Int32 chunk, Int32 slot)
    {
        if (Link is null) { return null; }
        try
        {
            var pictures = await MenuPicturesAsync();
            // The lock is taken on the pool thread; unlike the other reads this one does not touch
            // GameReadsPending.
            return await Task.Run(() => { lock (pictures) { return pictures.GalleryThumb(chunk, slot); } });
        }
        catch (Exception) { return null; }
    }

    /// <summary>One gallery photograph by its key; null where there is none.</summary>
    public async Task<(Int32[] pixels, Int32 w, Int32 h)?> MenuGalleryPhotoAsync(String key)
    {
        if (Link is null) { return null; }
        try
        {
            var pictures = await MenuPicturesAsync();
            return await Task.Run<(Int32[] pixels, Int32 w, Int32 h)?>(() =>
            {
                lock (pictures)
                {
                    // Reordered from width, height, pixels to pixels, width, height.
                    return pictures.Photo(key) is { } p ? (p.Item3, p.Item1, p.Item2) : null;
                }
            });
        }
        catch (Exception) { return null; }
    }

    /// <summary>The song box with the given artist, song and album, on the match screen or the title screen, as a
    /// 258 by 70 strip.  <c>null</c> where no game is linked or the drawing fails.</summary>
    public async Task<Bitmap?> SongBoxAsync(Boolean inMatch, String artist, String song, String album)
    {
        if (Link is null) { return null; }
        // The strip's first row: 300 on the match screen, 330 on the title screen.
        int top = inMatch ? 300 : 330;
        try
        {
            var look = new MenuLook { OnlySongBox = true };
            // Sample keys 1, 2 and 3 carry the artist, song and album.
            MenuScreenPageViewModel.PutSamples(look, new Dictionary<int, string> { [1] = artist, [2] = song, [3] = album });
            var view = inMatch ? "song-box-match" : "title-rest";
            var drawn = await Task.Run(async () =>
            {
                // The match's drawing is made over the match picture.
                if (inMatch)
                {
                    await MatchPictureAsync();
                }
                var pictures = await MenuPicturesAsync();
                lock (pictures)
                {
                    return MenuScreenDraw.Draw(pictures, view, look, false, false);
                }
            });
            // A null drawing makes the next access throw, and the catch below turns that into a
            // null result.
            var strip = drawn!;
            var pixels = new Int32[258 * 70];
            // Copies the leftmost 258 pixels of rows top to top+69. In a match, strip row 0 starts
            // at 300*W in the drawing.
            for (var y = 0; y < 70; y++) { Array.Copy(strip.Pixels, (top + y) * strip.W, pixels, y * 258, 258); }
            return MenuBitmap(pixels, 258, 70);
        }
        catch (Exception) { return null; }
    }
}
