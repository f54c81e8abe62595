/*
 * Handles what happens after each edit of a menu screen: refreshing the page, undo and redo
 * through snapshots, saving the theme's JSON and pictures, checking the pictures in use, replacing
 * a picture with a chosen file, taking an override away, and asking before leaving unsaved work.
 * Edits here call Remember before changing anything and Changed afterwards, and Changed is the one
 * place that brings rows, details, checks, tiles and the drawing up to date. Save writes added
 * pictures first, then shared.json and one screen.json per screen, and then CleanPictures.
 * CleanPictures deletes pictures nothing refers to, but first copies aside the ones an undo or
 * redo step still needs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>Changing what is on a menu screen.</summary>
public partial class MenuScreenPageViewModel : ObservableObject
{
    /// <summary>
    /// When keepTyping is set, _typing is captured first and put back at the end, so it survives
    /// any reset made by the refresh steps; otherwise the typing state is dropped.
    /// </summary>
    private void Changed(bool keepTyping = false)
    {
        var typing = _typing;
        if (!keepTyping)
        {
            _typing = null;
            _typingLine = null;
        }

        // A choice may need its row's own list again.
        UpdateRows();
        ShowDetails();
        ShowColourRow();
        // Dirty and SavedText are computed, so the view only rereads them when told.
        OnPropertyChanged(nameof(Dirty));
        OnPropertyChanged(nameof(SavedText));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        BackToGameCommand.NotifyCanExecuteChanged();
        RunChecks();
        LoadTiles();
        Redraw();
        if (keepTyping) _typing = typing;
    }
    
    // --- saving ------------------------------------------------------------

    public bool Dirty => Snapshot().Key != _savedKey;

    /// <summary>
    /// Worked example: a clean theme saved today at 14:05 reads "saved today 14:05"; one saved on
    /// an earlier day also shows the day and short month name before the time.
    /// </summary>
    public string SavedText =>
        Dirty ? "not saved"
              : Item.Saved.Date == DateTime.Today
                  ? "saved today " + Item.Saved.ToString("HH:mm")
                  : "saved " + Item.Saved.ToString("d MMM HH:mm");

    private bool CanUndo => _undo.Count > 0;
    private bool CanRedo => _redo.Count > 0;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo() => Step(_undo, _redo);

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo() => Step(_redo, _undo);

    /// <summary>
    /// The current state goes onto the other stack before the popped one is restored, so every step
    /// can be walked back; Undo and Redo share this with the stacks swapped.
    /// </summary>
    private void Step(Stack<Snap> from, Stack<Snap> to)
    {
        if (from.Count == 0) return;
        to.Push(Snapshot());
        Restore(from.Pop());
        Changed();
    }

    private bool CanSave => Dirty;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        try
        {
            var menus = Item.MenusFolder;

            // Pictures first, so the ones not saved can be left behind.
            foreach (var (subject, file) in _added)
            {
                // Subjects are '/'-separated paths relative to the menus folder and are turned
                // into OS paths here.
                var path = Path.Combine(menus, subject.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Skipping a copy onto itself keeps File.Copy from overwriting the source it is
                // reading.
                if (!SameFile(file, path)) File.Copy(file, path, overwrite: true);
            }

            // The folder is made even when no picture was added, because the JSON files below are
            // written into it.
            Directory.CreateDirectory(menus);

            var shared = Path.Combine(menus, "shared.json");
            // shared.json is deleted rather than written when it holds nothing, or only an empty
            // "pieces" object; for example {"pieces":{}} removes the file.
            Write(shared, _shared, _shared.Count > 0 && !(_shared.Count == 1 && (_shared["pieces"] as JsonObject is { Count: 0 })));

            // Every screen a piece belongs to is visited as well as those with a file, so a screen
            // whose overrides were all removed gets its screen.json handled too.
            foreach (var subject in _files.Keys
                .Concat(ThisOnly.Concat(OnOthers).SelectMany(r => r.Pieces).Select(FileFor).OfType<string>())
                .Distinct().ToList())
            {
                // Missing screen and layout values are filled in before the emptiness test, so a
                // new file always names its screen.
                var file = _files.GetValueOrDefault(subject) ?? [];
                file["screen"] ??= subject;
                file["layout"] ??= "game";
                Write(Path.Combine(menus, subject, "screen.json"), file, !IsEmpty(file));
            }

            // Runs after the JSON is written, so only pictures the saved files and the undo steps
            // no longer use are removed.
            CleanPictures(menus);

            // The theme is read back from its folder, falling back to the current item, so the
            // saved time shown comes from disk.
            Item = MenuThemeLibrary.Touch(MenuThemeLibrary.Read(Item.Folder) ?? Item);
            _theme.ThemeSaved(Item);
            Load();
            OnPropertyChanged(nameof(ThemeName));
            Changed();
            _main.Message = Screen.Name + " is saved in " + Item.Name + ".";
        }
        catch (Exception e)
        {
            // Files written before the failure stay as they are; only the message reports it.
            _main.Message = "It couldn't be saved: " + e.Message;
        }
    }

    /// <summary>
    /// With keep false the file is deleted instead. Otherwise the text goes to a ".new" file first
    /// and is moved over the target, so a failed write never leaves a half-written file at the
    /// path.
    /// </summary>
    private static void Write(string path, JsonObject json, bool keep)
    {
        if (!keep)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".new", json.ToJsonString(Indented) + "\n");
        File.Move(path + ".new", path, overwrite: true);
    }

    /// <summary>
    /// Removes a picture something no longer uses. One the saved theme used again,
    /// or undone, comes back; until then it waits in a folder of its own.
    /// </summary>
    private void CleanPictures(string menus)
    {
        // Pictures referred to by the state about to be kept on disk.
        var shared = Refs(_shared, _files.Select(f => (f.Key, f.Value)));
        // Each undo and redo snapshot keeps its JSON as strings, so it is parsed here to find the
        // pictures it refers to.
        var steps = _undo.Concat(_redo).Select(snap => (snap, Refs(
            JsonNode.Parse(snap.Shared)!.AsObject(),
            snap.Files.Select(f => (f.Key, JsonNode.Parse(f.Value)!.AsObject())))))
            .ToList();

        // What a step the artist can still undo uses belongs to that step.
        var held = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The temporary folder is made at most once per call, on the first picture that must be
        // kept, under a new GUID so runs do not mix.
        string? held2 = null;
        // The folders searched are each screen folder in use plus "shared"; the Common name stands
        // for the menus folder itself.
        foreach (var source in ThisOnly.Concat(OnOthers).SelectMany(r => r.Pieces).Select(FileFor).OfType<string>()
            .Append("shared").Distinct()
            .Select(s => s == MenuThemeLibrary.Common ? menus : Path.Combine(menus, s))
            .Where(Directory.Exists))
        {
            // Only PNGs directly in each folder are looked at, not in subfolders.
            foreach (var file in Directory.GetFiles(source, "*.png"))
            {
                // Made relative with '/' so it matches the form used in the JSON references.
                var inMenus = Path.GetRelativePath(menus, file).Replace(Path.DirectorySeparatorChar, '/');
                if (!shared.Contains(inMenus))
                {
                    // A picture is copied aside only when some step refers to it and that step did
                    // not add it itself, since an added picture is already kept by its step's
                    // Added entry.
                    if (steps.Any(s => s.Item2.Contains(inMenus) &&
                                       !s.snap.Added.ContainsKey(inMenus)))
                    {
                        held2 ??= Path.Combine(Path.GetTempPath(), "alrovio-menus-undo", Guid.NewGuid().ToString("N"));
                        var tmp = Path.Combine(held2, inMenus.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
                        File.Copy(file, tmp, overwrite: true);
                        held[inMenus] = tmp;
                    }
                    File.Delete(file);
                }
            }
            // A folder left empty by the deletions is removed as well.
            if (!Directory.EnumerateFileSystemEntries(source).Any()) Directory.Delete(source);
        }

        // Enumerating a Stack gives the top first, so the list is reversed before pushing back:
        // with A on top of B, the list [A, B] becomes [B, A], and pushing B then A leaves A on top
        // again.
        if (held.Count > 0)
        {
            // Every step is remade: its picture is where it was made, which may no longer exist.
            var undo = _undo.Select(snap => MenuScreenPageViewModel.Remake(snap, held)).Reverse().ToList();
            var redo = _redo.Select(snap => MenuScreenPageViewModel.Remake(snap, held)).Reverse().ToList();
            _undo.Clear();
            _redo.Clear();
            foreach (var s in undo) _undo.Push(s);
            foreach (var s in redo) _redo.Push(s);
        }
    }
    
    /// <summary>What a place tells the artist about the pictures now being shown.</summary>
    public ObservableCollection<ArenaCheck> FixChecks { get; } = [];
    public ObservableCollection<ArenaCheck> LookChecks { get; } = [];
    public bool ChecksOk => FixChecks.Count == 0 && LookChecks.Count == 0;
    public bool ChecksFix => FixChecks.Count > 0;
    /// <summary>
    /// "To look at" only counts as the state when nothing needs fixing, so the two states never
    /// show together.
    /// </summary>
    public bool ChecksLook => FixChecks.Count == 0 && LookChecks.Count > 0;
    public bool HasLookChecks => LookChecks.Count > 0;
    /// <summary>
    /// With 2 to fix and 1 to look at this reads "Checks: 2 to fix · 1 to look at"; a count of zero
    /// drops its part.
    /// </summary>
    public string ChecksText => ChecksOk
        ? "Checks: all OK"
        : "Checks: " + string.Join(" · ",
            new[] { FixChecks.Count > 0 ? $"{FixChecks.Count} to fix" : null,
                    LookChecks.Count > 0 ? $"{LookChecks.Count} to look at" : null }
                .Where(x => x != null));
    public string FixHeading => $"TO FIX · {FixChecks.Count}";
    public string LookHeading => $"TO LOOK AT · {LookChecks.Count}";

    /// <summary>
    /// Looks at the pictures in use and writes them down. It only looks: it never
    /// changes a picture, and it lets through anything it would only guess about.
    /// </summary>
    private void RunChecks()
    {
        // Both lists are rebuilt from scratch on every change.
        FixChecks.Clear();
        LookChecks.Clear();
        foreach (var row in ThisOnly.Concat(OnOthers))
        foreach (var piece in row.Pieces)
        {
            // Pieces with no entry, or with an entry that has no picture, keep the game's own
            // picture and are not checked.
            if (Entry(piece) is not { } e || MenuThemePictures.Text(e, "picture") is not { Length: > 0 } file) continue;
            var name = TileName(row, piece);
            var path = Where(Folder(e, piece) + file);
            var named = Path.GetFileName(file);
            if (!File.Exists(path))
            {
                FixChecks.Add(new ArenaCheck(
                    $"{name}: {named} isn't in the theme's folder, so the original picture is drawn: replace it again.", true));
                continue;
            }
            // Open gives back five values, the last two being width and height; an unreadable file
            // counts as something to fix.
            if (MenuThemePictures.Open(path) is not (_, _, _, var w, var h)) { FixChecks.Add(new ArenaCheck($"{name}: {named} can't be read as a picture, so the original is drawn: replace it with a PNG.", true)); continue;}

            var shape = (double)w / h;
            // Shapes within 3% pass. For a backdrop, 1920 × 1200 gives 1.6, and 1.6 / 1.778 is
            // about 0.90, so it is 10% off and listed.
            if (IsHeaderBar(piece) && Math.Abs(shape / (854.0 / 96.0) - 1) > 0.03)
                LookChecks.Add(new ArenaCheck(
                    $"{name}: {named} is {w} × {h}, not the wide header's shape (854 × 96), so it is stretched to fit.", false));
            if (IsBackdrop(piece) && Math.Abs(shape / (16.0 / 9.0) - 1) > 0.03)
                LookChecks.Add(new ArenaCheck(
                    $"{name}: {named} is {w} × {h}, not 16:9, so it is cut to fill the wide screen.", false));

            // A picture is listed as soft when it is under half its place's size on either side.
            if (PlaceSize(piece) is { } place && (w < place.W / 2 || h < place.H / 2))
                LookChecks.Add(new ArenaCheck(
                    $"{name}: {named} is {w} × {h}, much smaller than its place on the screen ({place.W:0} × {place.H:0}), so it looks soft.", false));
        }

        WordsChecks();

        // Every computed checks property is announced after both lists are filled.
        foreach (var p in new[] { nameof(ChecksOk), nameof(ChecksFix), nameof(ChecksLook), nameof(HasLookChecks),
                                  nameof(ChecksText), nameof(FixHeading), nameof(LookHeading) })
            OnPropertyChanged(p);
    }

    // --- replacing a picture ------------------------------------------------

    /// <summary>What has been chosen to replace it with.</summary>
    public bool HasChosen => ChosenFile.Length > 0;
    public bool FitInside => Fit == "fit";
    public bool FitFill => Fit == "fill";
    public bool FitStretch => Fit == "stretch";
    public bool ShapeNarrow => !ShapeWide;
    public bool ColourGame => !ColourNone;
    /// <summary>
    /// Headers and backdrops have their fit set by UseThis, so the fit choice is not offered for
    /// them.
    /// </summary>
    public bool ShowFit => !ReplacingFrame && !ReplacingBackdrop && !ReplacingHeader;
    public bool ShowShape => ReplacingBackdrop || ReplacingHeader;

    [RelayCommand] private void FitAsInside() => Fit = "fit";
    [RelayCommand] private void FitAsFill() => Fit = "fill";
    [RelayCommand] private void FitAsStretch() => Fit = "stretch";
    [RelayCommand] private void ColourAsNone() => ColourNone = true;
    [RelayCommand] private void ColourAsGame() => ColourNone = false;

    private bool CanReplace => Tile is { IsPicture: true };

    /// <summary>
    /// Characters not allowed in file names become spaces: a tile named "Back/Next" gives "Back
    /// Next.png".
    /// </summary>
    public string SavePngName => Tile is { } t
        ? string.Concat(t.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c)).Trim() + ".png"
        : "picture.png";

    public async Task SaveGamePictureAsync(string path)
    {
        if (Tile is not { IsPicture: true } tile) return;
        try
        {
            int[] pixels;
            int w, h;
            // A null result means the game gave no texels; the message says so and nothing is
            // written.
            if (await _main.MenuPieceTexelsAsync(tile.Piece) is var (p, pw, ph))
            { pixels = p; w = pw; h = ph; }
            else { _main.Message = "The picture couldn't be read from the game."; return; }
            PngFile.Write(path, pixels, w, h);
            _main.Message = Path.GetFileName(path) + " is saved.";
        }
        catch (Exception e)
        {
            _main.Message = "It couldn't be saved: " + e.Message;
        }
    }

    /// <summary>
    /// Each opening resets the whole dialog, so nothing chosen for an earlier tile carries over.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReplace))]
    private async Task AskReplace()
    {
        if (Tile is not { IsPicture: true } tile) return;

        ReplacingFrame = tile.Piece.Tag is IFramePiece;
        ReplacingBackdrop = IsBackdrop(tile.Piece);
        ReplacingHeader = IsHeaderBar(tile.Piece);
        ShapeWide = true;
        Fit = "fit";
        ColourNone = true;
        ChosenFile = "";
        ChosenText = "";
        ReplaceTitle = tile.Name;
        // Cleared before Replacing is set, so the dialog does not show the previous tile's picture
        // while the new one is awaited.
        GamePicture = null;
        Replacing = true;
        GamePicture = await _main.MenuPieceAsync(tile.Piece);
    }

    /// <summary>
    /// A file that cannot be opened is refused, and any earlier choice stays.
    /// </summary>
    public void ChooseFile(string path)
    {
        if (MenuThemePictures.Open(path) is not (_, _, _, var w, var h))
        {
            _main.Message = Path.GetFileName(path) + " can't be read as a picture: choose a PNG.";
            return;
        }
        ChosenFile = path;
        ChosenText = Path.GetFileName(path) + " · " + w + " × " + h;
        ShowYours();
    }

    /// <summary>
    /// Draws the chosen file in its place, where it stands among its neighbours.
    /// </summary>
    private void ShowYours()
    {
        // The preview is cleared when no dialog is open, no tile is selected, nothing is chosen,
        // or the file cannot be read.
        if (!Replacing || Tile is not { } tile || ChosenFile.Length == 0
            || MenuThemePictures.Open(ChosenFile) is not (var pixels, var pw, var ph, var w, var h))
        { YourPicture = null; return; }

        // Measured as the pictures measure, not by what is asked of them.
        var (sw, sh) = ReplacingBackdrop ? (ShapeWide ? 16.0 : 4, ShapeWide ? 9.0 : 3.0)
                     : ReplacingHeader ? (854.0 / 96.0, 1.0)
                     : PlaceSize(tile.Piece) ?? ((double)w, (double)h);

        // Scaled to fit inside the shown area: in a hypothetical 400 × 300 area, 16:9 gives a
        // scale of 25 and a 400 × 225 frame.
        var scale = Math.Min(ShownW / sw, ShownH / sh);
        var cw = Math.Max(1, (int)(sw * scale));
        var ch = Math.Max(1, (int)(sh * scale));
        // The fill colour is chosen from how dark the picture is, so it stands apart from the
        // picture.
        var dark = MenuScreenDraw.IsDark(pixels);
        var shown = MenuScreenDraw.Alone(pixels, pw, ph, cw, ch, Fit, (0, 0, 1, 1), pw, ph,
            dark ? (uint)0xff8a8a92 : 0xff26262a);

        var board = new int[ShownW * ShownH];
        Array.Fill(board, unchecked((int)0xff111111));
        // The frame is centred on a dark board.
        var left = (ShownW - cw) / 2;
        var top = (ShownH - ch) / 2;
        for (var y = 0; y < ch; y++)
            Array.Copy(shown, y * cw, board, (top + y) * ShownW + left, cw);

        // Where a sharing piece is cut, so the picture can be made to meet its neighbours.
        if (tile.Piece is { Stretches: true } equal && equal.Parts is { } pieces)
        {
            // Only cuts inside the piece count; positions near 0 or 1 are its own edges.
            var xs = pieces.SelectMany(p => new[] { p.Share.X, p.Share.Right }).Where(v => v is > 0.001 and < 0.999).Distinct().ToList();
            var ys = pieces.SelectMany(p => new[] { p.Share.Y, p.Share.Bottom }).Where(v => v is > 0.001 and < 0.999).Distinct().ToList();
            const int dimmed = unchecked((int)0xff6fb3ff);
            // Cut lines are dashed three pixels on and three off, and any pixel outside the board
            // is skipped.
            foreach (var f in xs)
                for (var y = 0; y < ch; y++)
                    if (y % 6 < 3 && (int)Math.Round(f * cw) is var x && left + x is var px && px is >= 0 and < ShownW)
                        board[(top + y) * ShownW + px] = dimmed;
            foreach (var f in ys)
                for (var x = 0; x < cw; x++)
                    if (x % 6 < 3 && (int)Math.Round(f * ch) is var y && top + y is var py && py is >= 0 and < ShownH)
                        board[py * ShownW + left + x] = dimmed;
        }

        YourPicture = MainViewModel.MenuBitmap(board, ShownW, ShownH);
    }
    
    private bool CanUseThis => HasChosen;

    [RelayCommand(CanExecute = nameof(CanUseThis))]
    private void UseThis()
    {
        if (Tile is not { } tile || ChosenFile.Length == 0) return;
        var piece = tile.Piece;
        // The state is remembered before any change, so undo returns to it.
        Remember();
        // The old entry is kept before it is removed, so its other values carry over into the new
        // one.
        var saved = Entry(piece);

        RemoveEntry(piece);
        var home = FileFor(piece);
        var inTheme = TakeIn(ChosenFile, home);

        // A piece with no screen folder goes into the shared object; otherwise its screen's object
        // is used, or a new one is made with an empty pieces list.
        var file = home == null ? _shared : (_files.TryGetValue(home, out var f) ? f
            : _files[home] = new JsonObject { ["screen"] = (JsonNode?)home, ["layout"] = "game", ["pieces"] = (JsonNode?)new JsonObject() });
        // A picture keeps where it will be shown, as it was, and changes only what it is.
        var values = saved != null ? (JsonObject)saved.DeepClone() : [];
        // A picture under a screen is stored relative to that folder: "title/x.png" with home
        // "title" becomes "x.png".
        values["picture"] = home == null ? inTheme : inTheme[(home.Length + 1)..];
        values["fit"] = Fit;
        // A header is always stretched, whatever fit was picked.
        if (ReplacingHeader)
        {
            values["shape"] = "16:9";
            values["fit"] = "stretch";
        }
        if (ReplacingBackdrop)
        {
            values["shape"] = ShapeWide ? "16:9" : "4:3";
            values["fit"] = "fill";
            // With no colour chosen the backdrop gets "white"; choosing the game's colour removes
            // the key so none is set.
            if (ColourNone) values["colour"] = "white"; else values.Remove("colour");
        }
        Pieces(file)[piece.Name] = values;

        Replacing = false;
        Changed();
    }

    [RelayCommand]
    private void CancelReplace() => Replacing = false;

    // --- taking one away ----------------------------------------------------

    private bool CanBackToGame => Tile is { Tip: { } lines } ? TipChanged(lines)
        : Tile is null ? RowIsHighlight ? HasThemeColours : RowIsFont && HasFont
        : Entry(Tile.Piece) != null;

    /// <summary>
    /// The checks here follow CanBackToGame, so each branch only acts when the button could be
    /// pressed for it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBackToGame))]
    private void BackToGame()
    {
        if (Tile is null && ((RowIsHighlight && HasThemeColours) || (RowIsFont && HasFont)))
        {
            Remember();
            if (RowIsHighlight)
                foreach (var k in new[] { HighlightRow, "normal", "combo", "shadow", "shadows" }) _shared.Remove(k);
            else
                SetFont(FontSlot, "");
            Changed();
            return;
        }
        // A tip loses only its text, and only when it differs.
        if (Tile is { Tip: { } lines }) { if (TipChanged(lines)) EditPieces(lines, e => e.Remove("text"), true); return; }
        // A picture is put back by removing its whole entry, which also closes an open replace
        // dialog.
        if (Tile is not { } tile || Entry(tile.Piece) is null) return;
        Remember();
        RemoveEntry(tile.Piece);
        Replacing = false;
        Changed();
    }

    // --- leaving without saving --------------------------------------------

    public string UnsavedText =>
        $"You changed {Screen.Name} since it was saved. Save it now, or leave the changes out?";

    /// <summary>
    /// Clean work runs the action at once; otherwise it is kept and the unsaved question is shown.
    /// </summary>
    public void WhenSaved(Action then)
    {
        if (!Dirty) then();
        else { _afterUnsaved = then; AskingUnsaved = true; }
    }
}
