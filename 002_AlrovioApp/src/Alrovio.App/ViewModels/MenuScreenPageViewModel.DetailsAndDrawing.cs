using System.IO;
using System.Text.Json.Nodes;
using Avalonia.Media.Imaging;
using Alrovio.Core;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>One screen's menu art, opened on its own: pick a piece, see it on the screen, put something else in its
/// place, and run the checks (errors and warnings) against what is still unsaved.</summary>
public partial class MenuScreenPageViewModel : ObservableObject
{
    /// <summary>Fills the details box for the picked tile: the words it draws, or the picture in its place, its shape,
    /// its size on the screen and tint, and the other screens it also shows on.</summary>
    private void ShowDetails()
    {
        Details.Clear();
        ShowWords();
        ShowTip();
        // Pictures, shape, size and screens are only listed for a tile that is not a tip.
        if (Tile is not { Tip: null } tile)
        {
            return;
        }

        var piece = tile.Piece;
        var entry = Entry(piece);
        var screens = MenuCatalogue.ScreensOf(piece).ToList();
        if (piece.IsWords)
        {
            if (piece.Source != "text")
            {
                Details.Add(new MenuDetail("Words", "made while playing (a name, a number): their colour and shadow can change"));
            }
        }
        else if (entry is not null && MenuThemePictures.Text(entry, "picture") is { Length: > 0 } picture)
        {
            var size = MenuThemePictures.Open(Where(Folder(entry, piece) + picture)) is { } opened
                ? $" · {opened.Item4} × {opened.Item5}"
                : "";
            Details.Add(new MenuDetail("Picture", Path.GetFileName(picture) + size));
            if (IsBackdrop(piece) || IsHeaderBar(piece))
            {
                // Any shape other than "16:9" is shown as 4:3.
                Details.Add(new MenuDetail("Shape", MenuThemePictures.Text(entry, "shape") == "16:9" ? "16:9" : "4:3"));
            }

            if (PlaceSize(piece) is { } placed)
            {
                Details.Add(new MenuDetail("On the screen",
                    $"{placed.Item1:0} × {placed.Item2:0} · {FitName(MenuThemePictures.FitOf(entry))}"));
            }

            if (IsBackdrop(piece))
            {
                // A "white" colour means the picture keeps its own colours, with no tint.
                Details.Add(new MenuDetail("Colour", MenuThemePictures.Text(entry, "colour") == "white" ? "none" : "the original tint"));
            }
        }
        else
        {
            Details.Add(new MenuDetail("Picture", "original"));
            if (PlaceSize(piece) is { } original)
            {
                Details.Add(new MenuDetail("On the screen", $"{original.Item1:0} × {original.Item2:0}"));
            }
        }

        if (!IsGeneral)
        {
            // Other screens are named by their catalogue name, falling back to the key, with
            // duplicates removed.
            var also = screens.Where(s => s != Screen.Key)
                .Select(s => MenuCatalogue.Screen(s)?.Name ?? s)
                .Distinct()
                .ToList();
            if (also.Count > 0)
            {
                Details.Add(new MenuDetail("Also on", string.Join(", ", also)));
            }
        }
    }

    private static bool IsBackdrop(MenuPiece piece) => piece.Name == "backdrop.background";

    private static bool IsHeaderBar(MenuPiece piece) => piece.Name == "header.header-bar";

    /// <summary>The one screen's file a piece is kept in, or null where it belongs in the shared file.</summary>
    private static string? FileFor(MenuPiece piece)
    {
        var screens = piece.Screens;
        // A piece on more than one screen, or on none, or in a general or named group, goes in the
        // shared file.
        if (screens.Count != 1 || MenuCatalogue.Screen(piece.Group)?.Group == "GENERAL" || GroupNames.ContainsKey(piece.Group))
        {
            return null;
        }

        return screens[0];
    }

    private static JsonObject Pieces(JsonObject file)
    {
        if (file["pieces"] is not JsonObject pieces)
        {
            // A missing "pieces" object is created here, so callers can always index into it.
            file["pieces"] = pieces = new JsonObject();
        }

        return pieces;
    }

    /// <summary>Where the theme keeps its entry for a piece: the file, the screen it belongs to (null for the shared
    /// file) and the name it is kept under there.</summary>
    private (JsonObject File, string? Screen, string Name)? Find(MenuPiece piece)
    {
        // The shared file is looked at first, so an entry there wins over one in a screen's file.
        if (_shared["pieces"] is JsonObject sharedPieces && sharedPieces[piece.Name] is JsonObject)
        {
            return (_shared, null, piece.Name);
        }

        foreach (var screen in piece.Screens)
        {
            if (!_files.TryGetValue(screen, out var file) || file["pieces"] is not JsonObject pieces)
            {
                continue;
            }

            if (pieces[piece.Name] is JsonObject)
            {
                return (file, screen, piece.Name);
            }

            // Inside a screen's own file a piece may be kept without its screen prefix. For
            // example, "header.header-bar" on screen "header" is kept as "header-bar".
            if (piece.Name.StartsWith(screen + ".") && pieces[piece.Name.Substring(screen.Length + 1)] is JsonObject)
            {
                return (file, screen, piece.Name.Substring(screen.Length + 1));
            }
        }

        return null;
    }

    private JsonObject? Entry(MenuPiece piece) =>
        Find(piece) is { } found ? Pieces(found.File)[found.Name] as JsonObject : null;

    private string Folder(JsonObject entry, MenuPiece piece) =>
        Find(piece) is { Screen: { } screen } ? screen + "/" : "";

    /// <summary>The file on disk a path inside the menus folder stands for, a picture taken in but not yet saved
    /// included.</summary>
    private string Where(string inMenus) =>
        _added.TryGetValue(inMenus, out var path)
            ? path
            : Path.Combine(Item.MenusFolder, inMenus.Replace('/', Path.DirectorySeparatorChar));

    private void RemoveEntry(MenuPiece piece)
    {
        // Find returns only the first match. Looping removes the entry from the shared file and
        // from every screen's file, under both the full and the short name.
        while (Find(piece) is { } found)
        {
            Pieces(found.File).Remove(found.Name);
        }
    }

    /// <summary>The path inside the menus folder a picture is taken in under: the first free name in the screen's
    /// folder, or the one already holding the same file.</summary>
    private string TakeIn(string source, string? screen)
    {
        var folder = screen ?? "shared";
        var name = Path.GetFileNameWithoutExtension(source);
        var extension = Path.GetExtension(source).ToLowerInvariant();
        // The first try has no number, then " 2", " 3" and so on, as in "logo.png", then "logo
        // 2.png". The loop ends only at a free name or one already holding the same file.
        for (var number = 1; ; number++)
        {
            var inMenus = $"{folder}/{name}{(number > 1 ? $" {number}" : "")}{extension}";
            if (_added.TryGetValue(inMenus, out var added))
            {
                if (SameFile(added, source))
                {
                    return inMenus;
                }

                // This name is held by a different picture taken in but not yet saved, so the next
                // number is tried.
                continue;
            }

            var path = Where(inMenus);
            if (!File.Exists(path))
            {
                _added[inMenus] = source;
                return inMenus;
            }

            if (SameFile(path, source))
            {
                return inMenus;
            }
        }
    }

    private static bool SameFile(string first, string second)
    {
        try
        {
            // The same path in any letter case counts as the same file. Otherwise the lengths are
            // compared before any bytes are read.
            if (Path.GetFullPath(first).Equals(Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var firstInfo = new FileInfo(first);
            var secondInfo = new FileInfo(second);
            return firstInfo.Exists && secondInfo.Exists && firstInfo.Length == secondInfo.Length
                   && File.ReadAllBytes(first).AsSpan().SequenceEqual(File.ReadAllBytes(second));
        }
        catch (Exception)
        {
            // A file that cannot be read counts as different, so the caller moves on to another
            // name.
            return false;
        }
    }

    public bool HasHelp => MenuScreenDraw.HasHelp(ViewKey);

    public bool WordsAsShown
    {
        get => WordsShown == 0;
    }

    public bool WordsAllNormal
    {
        get => WordsShown == 1;
    }

    public bool WordsAllHighlighted
    {
        get => WordsShown == 2;
    }

    [RelayCommand]
    private void ShowWordsAsShown() => WordsShown = 0;

    [RelayCommand]
    private void ShowWordsNormal() => WordsShown = 1;

    [RelayCommand]
    private void ShowWordsHighlighted() => WordsShown = 2;

    public bool SeeWide => MenuScreenDraw.SeeWide;
    public bool SeeAs43 => !MenuScreenDraw.SeeWide;

    [RelayCommand]
    private void SeeAsWide() => _theme.SeeWide(true);

    [RelayCommand]
    private void SeeAsFourThree() => _theme.SeeWide(false);

    public void SeenWideChanged()
    {
        OnPropertyChanged(nameof(SeeWide));
        OnPropertyChanged(nameof(SeeAs43));
        Redraw();
    }

    /// <summary>What the theme changes, read off the thread from copies of its files, so a slow disk cannot freeze
    /// the menus while it is done.</summary>
    private Task<Dictionary<string, MenuChange>> ReadChanges()
    {
        var shared = (JsonObject)_shared.DeepClone();
        var files = _files.ToDictionary(f => f.Key, f => (JsonObject)f.Value.DeepClone());
        var added = new Dictionary<string, string>(_added);
        var folder = Item.MenusFolder;
        return Task.Run(() => MenuThemePictures.Changes(shared, files.Select(f => (f.Key, f.Value)),
            inMenus => added.TryGetValue(inMenus, out var path)
                ? path
                : Path.Combine(folder, inMenus.Replace('/', Path.DirectorySeparatorChar))));
    }

    public int DrawnWidth => _drawn?.W ?? 640;

    public bool HasDrawing => _drawn is not null;

    /// <summary>The theme's drawings made ahead, usable only while nothing is unsaved and the samples are the
    /// starting ones.</summary>
    private MenuThemeDrawings? DrawnAhead =>
        Dirty || !_samples.All(s => StartingSamples[s.Key] == s.Value) ? null : _theme.Drawings;

    private void Redraw()
    {
        // Nothing is drawn while the page is still opening.
        if (_opening)
        {
            return;
        }

        // Each redraw takes a new ticket. A slower, older drawing that finishes later is still
        // kept ahead, but is not shown over the newer one.
        var ticket = ++_drawing;
        var view = ViewKey;
        var help = ShowHelp && HasHelp;
        // -1 leaves whatever tip the look itself carries.
        var tip = -1;
        var songBox = Screen.Key == "song-box";
        var outlines = ShowOutlines;
        var picked = Tile is not null
            ? Row?.Pieces.SelectMany(p => MenuCatalogue.DrawnAs(p)).ToHashSet() ?? new HashSet<string>()
            : new HashSet<string>();
        // Drawings made ahead only hold the plain view, so they are not used while a place is
        // picked or the words are forced normal or highlighted.
        var ahead = _pickedPlace is null && WordsShown == 0 ? DrawnAhead : null;
        if (ahead?.Find(view, help, tip, songBox) is { } kept)
        {
            ShowDrawn(kept, outlines, picked);
            return;
        }

        if (ScreenPicture is null)
        {
            ScreenPicture = ahead?.TileNow(MenuThemeDrawings.TileView(Screen.Key));
        }

        DrawThenShow(ticket, view, help, tip, outlines, picked, ahead, songBox);
    }

    private async void DrawThenShow(int ticket, string view, bool help, int tip, bool outlines, HashSet<string> picked,
        MenuThemeDrawings? ahead, bool songBox)
    {
        // The theme is copied before going off the thread, so edits made meanwhile cannot change
        // what is being read.
        var shared = (JsonObject)_shared.DeepClone();
        var files = _files.ToDictionary(f => f.Key, f => (JsonObject)f.Value.DeepClone());
        var added = new Dictionary<string, string>(_added);
        var look = await Task.Run(() => MenuThemePictures.Look(shared, files.Select(f => (f.Key, f.Value)),
            inMenus => added.TryGetValue(inMenus, out var path)
                ? path
                : Path.Combine(Item.MenusFolder, inMenus.Replace('/', Path.DirectorySeparatorChar))));
        WithSamples(look);
        if (tip >= 0)
        {
            look.Tip = tip;
        }

        look.PickedPlace = _pickedPlace;
        look.WordsShown = WordsShown;
        var drawn = await _main.DrawMenuScreenAsync(view, look, MenuScreenDraw.IsWide(look), help, false);
        if (drawn is null)
        {
            return;
        }

        ahead?.Keep(view, help, tip, songBox, drawn);
        if (ticket == _drawing)
        {
            ShowDrawn(drawn, outlines, picked);
        }
    }

    private void ShowDrawn(MenuDrawn clean, bool outlines, HashSet<string> picked)
    {
        // Outlines are drawn on a copy of the pixels. The clean drawing may be held by the ahead
        // drawings and shown again, so it must stay unmarked.
        var drawn = clean with { Pixels = (int[])clean.Pixels.Clone() };
        MenuScreenDraw.Outlines(drawn, outlines, picked);
        _drawn = drawn;
        _wordsBoxes = drawn.Boxes
            .Where(b => b.Place.IsWord)
            .GroupBy(b => b.Place.Piece)
            .ToDictionary(g => g.Key, g => g.Select(b => (b.X0 - b.Across, b.X1 - b.Across))
                .OrderByDescending(b => b.Item2 - b.Item1)
                .First());
        foreach (var (piece, width) in drawn.TipWidths)
        {
            // Tip words are centred on x 320 of the drawn menu, so a tip 200 wide spans 220 to
            // 420. This replaces any box found for the same piece above.
            _wordsBoxes[piece] = (320d - width / 2d, 320d + width / 2d);
        }

        foreach (var line in TipLines)
        {
            line.Warning = WarningFor(line.Piece);
        }

        var warning = Tile is { IsWords: true } tile ? WarningFor(tile.Piece) : "";
        // Checks run again only when the words warning changed, or when the presence of width
        // checks no longer matches whether any word boxes exist.
        if (warning != WordsWarning
            || LookChecks.Any(c => c.Text.Contains("too wide") || c.Text.Contains("runs off")) != _wordsBoxes.Any())
        {
            WordsWarning = warning;
            RunChecks();
        }

        ScreenPicture = MainViewModel.MenuBitmap(drawn.Pixels, drawn.W, 480);
        OnPropertyChanged(nameof(DrawnWidth));
    }

    /// <summary>Picks the row and the tile of the topmost piece drawn under a pixel of the drawn menu.</summary>
    /// <param name="x">A pixel of the drawn menu, left to right.</param>
    /// <param name="y">... and top to bottom.</param>
    public void ClickAt(double x, double y)
    {
        if (_drawn is null)
        {
            return;
        }

        var shown = ThisOnly.Concat(OnOthers).ToList();
        // Boxes are walked from last to first because later ones are drawn on top, so the topmost
        // hit wins.
        for (var i = _drawn.Boxes.Count - 1; i >= 0; i--)
        {
            var box = _drawn.Boxes[i];
            // The right and bottom edges are outside the box.
            if (x < box.X0 || x >= box.X1 || y < box.Y0 || y >= box.Y1)
            {
                continue;
            }

            // A label is selected whichever of its pieces is drawn: as the game draws a rename its label carries its real
            // name under a display name, so that this finds the row showing it again too.
            if (shown.FirstOrDefault(r => r.Pieces.Any(p => MenuCatalogue.DrawnAs(p).Contains(box.Place.Piece))) is { } row)
            {
                if (Row != row)
                {
                    this.PickRow(row);
                }

                PickTile(Tiles.FirstOrDefault(t => t.Tip is null
                    ? MenuCatalogue.DrawnAs(t.Piece).Contains(box.Place.Piece)
                    : t.Tip.Any(p => p.Name == box.Place.Piece)));
                return;
            }
        }
    }

    /// <summary>
    /// A file with no pieces and no keys other than "screen", "layout" and "pieces" counts as
    /// empty. Snapshot leaves such files out, so Restore drops them from the files.
    /// </summary>
    private static bool IsEmpty(JsonObject file) =>
        file["pieces"] is not JsonObject { Count: > 0 }
        && !file.Any(kv => kv.Key is not ("screen" or "layout" or "pieces"));

    private Snap Snapshot() => new(_shared.ToJsonString(),
        _files.Where(f => !IsEmpty(f.Value)).ToDictionary(f => f.Key, f => f.Value.ToJsonString()),
        new Dictionary<string, string>(_added));

    private void Restore(Snap snap)
    {
        _shared = JsonNode.Parse(snap.Shared)!.AsObject();
        _files = snap.Files.ToDictionary(f => f.Key, f => JsonNode.Parse(f.Value)!.AsObject());
        _added = new Dictionary<string, string>(snap.Added);
    }

    private void Remember()
    {
        // A new change makes the redo steps meaningless, so they are dropped.
        _undo.Push(Snapshot());
        _redo.Clear();
    }
}
