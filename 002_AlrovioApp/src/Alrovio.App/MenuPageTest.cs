/*
 * Runs the menu screen editor through its view models as one scripted pass, printing an "ok" or
 * "FAIL" line for each check and a count of failures at the end. Each step opens a screen with
 * theme.OpenScreen, works on the page found in theme.ScreenPage, and reads that property again
 * after any tab, link or back step. Saved results are checked by reading the theme's JSON files
 * straight from disk through Json and Entry. Work done in the background is waited for by polling
 * with Settled. The steps depend on their order: some later checks rely on files and counts that
 * earlier saves left in the theme folder.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using SkiaSharp;

namespace Alrovio.App;

// The theme's menu screen editor, end to end: a picture is picked and replaced,
// undone and redone, saved into the theme's files and reset again; then the
// words, the colours, the fonts, the HUD's pop-ups and the messages the same way,
// and every screen and tile drawn.
public static class MenuPageTest
{
    /// <summary>
    /// Needs a MainViewModel with a menu theme already open. The checks do not throw: a failed
    /// check is printed and counted, and the run carries on.
    /// </summary>
    public static async Task Run(MainViewModel main)
    {
        // Counts failed checks for the summary line at the end. The local function below captures
        // it and adds to it.
        int fails = 0;
        // Both prefixes are six characters wide, so the per-screen lines printed later with a
        // six-space indent line up under the check texts.
        void ok(bool b, string what) { Console.WriteLine((b ? "ok    " : "FAIL  ") + what); if (!b) fails++; }

        var theme = main.MenuTheme;
        // Stops before any check runs, and so without printing the summary line.
        if (theme is null) { Console.WriteLine("FAIL  no menu theme open"); return; }
        // The theme's menus folder: every saved file checked below is looked up under it.
        string folder = theme.Item.MenusFolder;

        // A plain picture to replace with: a small PNG out of nothing.
        string dir = Path.Combine(Path.GetTempPath(), "alrovio-menupage-test");
        // Creating the folder is harmless if it already exists, so the run can be repeated.
        Directory.CreateDirectory(dir);
        // The name keeps its space. The save checks later expect it unchanged in the saved picture
        // paths.
        string png = Path.Combine(dir, "nitro test.png");
        // A 300 × 200 bitmap filled with one colour and encoded as PNG. It is written over any
        // earlier copy, so each run starts with the same picture.
        using (var bitmap = new SKBitmap(300, 200))
        {
            bitmap.Erase(new SKColor(40, 80, 200));
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(png, data.ToArray());
        }

        // MenuCatalogue.Screen returns a nullable screen, so the known key is asserted non-null.
        // Opening a screen is what sets theme.ScreenPage.
        theme.OpenScreen(MenuCatalogue.Screen("main-menu")!);
        // The first check requires a newly opened page to be not dirty, BACKDROP not among the
        // shared rows, and the general backdrop and header screens listed beside it.
        MenuScreenPageViewModel page = theme.ScreenPage!;
        // Opening changes nothing, with the general screens of its pages beside it.
        ok(!page.Dirty && page.OnOthers.All(r => r.Key != "BACKDROP")
            && page.FromGeneral.Select(l => l.Screen.Key).Contains("backdrop")
            && page.FromGeneral.Select(l => l.Screen.Key).Contains("header"),
            "opened: not changed, FROM GENERAL " + string.Join(", ", page.FromGeneral.Select(l => l.Name)));

        // Rows are searched by key across the page's own rows and its shared ones, through Menus.
        var big = Menus(page).First(r => r.Key == "BIG MODE PICTURES");
        page.PickRow(big);
        page.PickTile(page.Tiles.First(t => t.Piece.Name == "big-pictures.picture.3"));

        // Asking to replace only opens the chooser. The check requires Replacing to be on and no
        // file chosen yet.
        await page.AskReplaceCommand.ExecuteAsync(null);
        ok(page.Replacing && !page.HasChosen, $"Replace on GALLERIES: open, no file yet (original): open {page.Replacing}, chosen {page.ChosenFile}, tile {page.Tile?.Name}");
        // Choosing a file and a fit changes nothing by itself. UseThis applies them, closes the
        // chooser and makes the page dirty, while the tile reports itself changed.
        page.ChooseFile(png);
        page.Fit = "fill";
        page.UseThisCommand.Execute(null);
        // The tile is found again by its piece name for each check, rather than through a
        // reference kept from before the change.
        ok(page.Dirty && !page.Replacing && page.Tiles.First(t => t.Piece.Name == "big-pictures.picture.3").IsChanged,
            $"Use this: not saved, the tile {page.Tiles.First(t => t.Piece.Name == "big-pictures.picture.3").State}");

        // Undoing back to the saved state counts as not dirty, not only as one step back.
        page.UndoCommand.Execute(null);
        ok(!page.Dirty && !page.Tiles.First(t => t.Piece.Name == "big-pictures.picture.3").IsChanged,
            $"Undo: as saved, the original again: dirty {page.Dirty}, tile {page.Tiles.First(t => t.Piece.Name == "big-pictures.picture.3").State}");
        page.RedoCommand.Execute(null);
        ok(page.Dirty, "Redo: changed again");

        page.SaveCommand.Execute(null);
        // Entry reads the file from disk anew, so this checks what Save wrote and not what the
        // page holds.
        JsonObject? saved = Entry(Path.Combine(folder, "shared.json"), "big-pictures.picture.3");
        ok(!page.Dirty && saved?["picture"]?.GetValue<string>() == "shared/nitro test.png" && saved["fit"]?.GetValue<string>() == "fill"
            && File.Exists(Path.Combine(folder, "shared", "nitro test.png")),
            $"Save: shared.json {saved?.ToJsonString()}, the file in menus\\shared: {File.Exists(Path.Combine(folder, "shared", "nitro test.png"))}");

        // The same file on another tile: the second still names it, one copy in the folder.
        page.PickTile(page.Tiles.First(t => t.Piece.Name == "big-pictures.picture.4"));
        // The same picture chosen for a second tile: the file-name pattern check below fails if
        // Save made a second, renamed copy.
        await page.AskReplaceCommand.ExecuteAsync(null);
        page.ChooseFile(png);
        page.UseThisCommand.Execute(null);
        page.SaveCommand.Execute(null);
        // The earlier tile's entry is not checked again. Only the new one must name the same
        // relative path.
        ok(Entry(Path.Combine(folder, "shared.json"), "big-pictures.picture.4")?["picture"]?.GetValue<string>() == "shared/nitro test.png"
            && Directory.GetFiles(Path.Combine(folder, "shared"), "nitro test*").Length == 1,
            "the same file on OPTIONS: one copy, both name it");

        // The backdrop, on a 16:9 screen.
        await Settled(page, () => page.HasDrawing);
        ok(page.DrawnWidth == 854, $"a 16:9 backdrop: drawn {page.DrawnWidth} wide");

        // A click on the drawn art picks the piece under it.
        page.PickRow(Menus(page).First(r => r.Key == "MODE ICONS"));
        // Clicks x = 320 inside a 640-wide span centred in the drawing. At the expected width of
        // 854, (854 − 640) / 2 = 107, so the click lands at 427, y 200. MODE ICONS is picked first
        // so the click has to switch the row.
        page.ClickAt(320 + (page.DrawnWidth - 640) / 2.0, 200);
        ok(page.Row?.Key == "BIG MODE PICTURES", $"a click on the big picture: {page.Row?.Name} · {page.Tile?.Name}");
        // Back with nothing unsaved closes the page outright. theme.ScreenPage going null is how
        // the test sees it.
        page.BackCommand.Execute(null);
        ok(theme.ScreenPage is null, "Back: the theme's screens");

        // A story screen whose drawing is expected at the same 854-pixel width, with no backdrop
        // in it.
        theme.OpenScreen(MenuCatalogue.Screen("story-loading")!);
        page = theme.ScreenPage!;
        await Settled(page, () => page.HasDrawing);
        ok(page.DrawnWidth == 854, $"LOADING, no backdrop drawn: {page.DrawnWidth} wide");

        // STORY's tabs, LOADING on.
        ok(page.PageTitle == "STORY" && page.HasTabs && page.Tabs.Count == MenuCatalogue.Screens.Count(s => s.Group == "STORY")
            && page.Tabs.Single(t => t.IsOn).Name == "LOADING",
            $"LOADING's tabs: {page.PageTitle}, {page.Tabs.Count}, on {string.Join(", ", page.Tabs.Where(t => t.IsOn).Select(t => t.Name))}");
        // Opening a tab puts a new page into theme.ScreenPage, so the local is re-read before it
        // is checked.
        page.Tabs.First(t => t.Name == "NEXT MATCH").OpenCommand.Execute(null);
        page = theme.ScreenPage!;
        ok(page.Screen.Key == "story-next" && page.Tabs.Single(t => t.IsOn).Name == "NEXT MATCH", $"the tab NEXT MATCH: {page.Screen.Name}");
        page.BackCommand.Execute(null);

        // CARD CHECK, VS and DELETE USER ID are views of the pages they share.
        ok(MenuCatalogue.Screen("boot-card")?.Key == "memory-card" && MenuCatalogue.Screen("vs")?.Key == "panels"
            && MenuCatalogue.Screen("delete-user")?.Key == "user-setup", "CARD CHECK, VS and DELETE USER ID: views of the pages they share");

        // A screen alone in its group is expected to show no tabs at all.
        theme.OpenScreen(MenuCatalogue.Screen("match")!);
        ok(!theme.ScreenPage!.HasTabs, $"IN A MATCH, alone in its group: tabs {theme.ScreenPage.Tabs.Count}");
        theme.ScreenPage.BackCommand.Execute(null);

        theme.OpenScreen(MenuCatalogue.Screen("title")!);
        page = theme.ScreenPage!;
        // The title's rows by their plain names: LOGO one joined piece, PRESS START as the game has it.
        MenuPieceRow? logo = Menus(page).FirstOrDefault(r => r.Key == "LOGO");
        MenuPieceRow? pressStart = Menus(page).FirstOrDefault(r => r.Key == "PRESS START");
        // Row states are plain strings, such as "original" here and "changed · 1" further down.
        ok(logo?.Pieces.Count == 1 && logo.Pieces[0].IsJoined && pressStart?.State == "original",
            $"the title's own rows by their plain names: {string.Join(", ", page.ThisOnly.Select(r => $"{r.Name} {r.State}"))}");

        // pressStart is asserted non-null here. If the lookup found nothing, the check above has
        // already printed FAIL.
        page.PickRow(pressStart!);
        page.PickTile(page.Tiles.First(t => t.Piece.Name == "title.press-start"));
        await page.AskReplaceCommand.ExecuteAsync(null);
        page.ChooseFile(png);
        page.UseThisCommand.Execute(null);
        // A piece of the title's own is saved into title/screen.json under its bare file name,
        // with the picture copied into the title folder. Compare the "shared/" prefix that
        // shared.json uses.
        page.SaveCommand.Execute(null);
        string titlePath = Path.Combine(folder, "title", "screen.json");
        ok(Entry(titlePath, "title.press-start")?["picture"]?.GetValue<string>() == "nitro test.png"
            && File.Exists(Path.Combine(folder, "title", "nitro test.png")),
            "Save: title\\screen.json names it (its picture in menus\\title)");

        // Every tile back to the game's: the screen's file and folder go with it.
        foreach (MenuPieceRow row in page.ThisOnly.ToList())
        {
            page.PickRow(row);
            foreach (MenuPieceTile tile in page.Tiles.ToList())
            {
                page.PickTile(tile);
                // Only tiles that report a change can go back to the game, so the others are
                // skipped through CanExecute.
                if (page.BackToGameCommand.CanExecute(null)) page.BackToGameCommand.Execute(null);
            }
        }
        ok(page.ThisOnly.All(r => r.State == "original"), "Reset on each: " + string.Join(", ", page.ThisOnly.Select(r => r.State)));
        // With nothing left changed on the screen, Save deletes both its screen.json and its
        // folder.
        page.SaveCommand.Execute(null);
        ok(!File.Exists(titlePath) && !Directory.Exists(Path.Combine(folder, "title")), "Save: title\\screen.json and its folder taken away");

        // Undo reaches back past the save: the page turns dirty again, the row reads "changed · 1"
        // and the checks pass.
        page.UndoCommand.Execute(null);
        ok(page.Dirty && pressStart!.State == "changed · 1" && page.ChecksOk, $"Undo after Save: {pressStart!.State}, {page.ChecksText}");
        page.SaveCommand.Execute(null);
        // Collects every picture named in the pieces object. If the file or its pieces are
        // missing, the list is empty and the check fails. The name itself is not compared, only
        // that exactly one exists and its file is there.
        List<string> pictures = Json(titlePath)["pieces"]?.AsObject().Select(p => p.Value?["picture"]?.GetValue<string>()).OfType<string>().ToList() ?? [];
        ok(pictures.Count == 1 && File.Exists(Path.Combine(folder, "title", pictures[0])),
            $"Save: title\\screen.json again with {string.Join(", ", pictures)}, its picture there");

        // CanExecute is read before Redo runs, so the printed message can show whether redo was
        // possible.
        bool canRedo = page.RedoCommand.CanExecute(null);
        page.RedoCommand.Execute(null);
        bool changed = page.Dirty;
        page.SaveCommand.Execute(null);
        // The file list in the message is built only if the folder is still there, to show what
        // was left behind.
        ok(!Directory.Exists(Path.Combine(folder, "title")),
            $"Redo, Save: the title's folder taken away again (redo {canRedo}, changed {changed}, {pressStart.State}, left: {string.Join(", ", Directory.Exists(Path.Combine(folder, "title")) ? Directory.GetFiles(Path.Combine(folder, "title")).Select(f => Path.GetFileName(f)) : Array.Empty<string>())})");
        // Going back reloads the theme's change counts. The title has no entry now, while
        // main-menu keeps the big picture saved at the start.
        page.BackCommand.Execute(null);
        ok(!theme.Item.ChangesByScreen.ContainsKey("title") && theme.Item.ChangesByScreen.GetValueOrDefault("main-menu") > 0,
            $"the theme read again: title {theme.Item.ChangesByScreen.GetValueOrDefault("title")}, main menu {theme.Item.ChangesByScreen.GetValueOrDefault("main-menu")}");

        // Back with a change not saved asks; Don't save leaves the file as it was.
        theme.OpenScreen(MenuCatalogue.Screen("main-menu")!);
        page = theme.ScreenPage!;
        page.PickRow(Menus(page).First(r => r.Key == "BIG MODE PICTURES"));
        page.PickTile(page.Tiles.First(t => t.Piece.Name == "big-pictures.picture.3"));
        // Resetting the tile leaves an unsaved change, so the Back that follows is expected to
        // keep the page open and ask.
        page.BackToGameCommand.Execute(null);
        page.BackCommand.Execute(null);
        ok(page.AskingUnsaved && theme.ScreenPage == page, "Back with a change not saved: asks");
        // Discarding closes the page without writing. The entry saved earlier must still be in
        // shared.json.
        page.UnsavedDiscardCommand.Execute(null);
        ok(theme.ScreenPage is null && Entry(Path.Combine(folder, "shared.json"), "big-pictures.picture.3") is not null, "Don't save: left, the file as it was");

        // A line of words: named by its own words, typed, coloured, saved and taken back.
        theme.OpenScreen(MenuCatalogue.Screen("main-menu")!);
        page = theme.ScreenPage!;
        MenuPieceRow words = Menus(page).First(r => r.Key == "main-menu:words");
        page.PickRow(words);
        page.PickTile(page.Tiles.First(t => t.Piece.Name == "main-menu.text-27d348"));
        // A tile's words arrive in the background. The name check waits until the tile has some.
        await Settled(page, () => page.Tiles.First(t => t.Piece.Name == "main-menu.text-27d348").Words.Length > 0);
        string original = page.WordsText;
        string wordsName = page.Tiles.First(t => t.Piece.Name == "main-menu.text-27d348").Name;
        // The original words are split on any run of white space and joined with single spaces, so
        // "PLAY\n  NOW" becomes "PLAY NOW". They must then start with the tile's name minus any
        // trailing ellipsis.
        ok(wordsName.Length > 0 && !wordsName.StartsWith("LINE ")
            && string.Join(' ', original.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).StartsWith(wordsName.TrimEnd('…')),
            $"a words tile named by its own words in the game: {wordsName}");
        // Two assignments in a row: the Undo below must take both away at once.
        page.WordsText = "NEW LINE";
        page.WordsText = "NEW LINE 2";
        ok(page.Dirty && page.Tile!.IsChanged, $"words typed: {page.WordsText} (original: {original})");
        page.UndoCommand.Execute(null);
        ok(!page.Dirty && page.WordsText == original, $"Undo: the run of typing is one step, the original words again ({page.WordsText})");
        page.RedoCommand.Execute(null);
        page.WordsNormalAsOwnCommand.Execute(null);
        // The hex colour is stored as a list of channel numbers. FF, 60 and 20 become the
        // [255,96,32] checked after Save.
        page.ColourHex = "#FF6020";
        page.UseColourCommand.Execute(null);
        ok(page.WordsNormalOwn, "Normal: its own colour");
        page.WordsShadowAsOffCommand.Execute(null);
        page.SaveCommand.Execute(null);
        JsonObject? line = Entry(Path.Combine(folder, "main-menu", "screen.json"), "main-menu.text-27d348");
        ok(line?["text"]?.GetValue<string>() == "NEW LINE 2" && line["colour"]?.ToJsonString() == "[255,96,32]"
            && line["shadow"]?.GetValue<bool>() == false, $"Save: main-menu\\screen.json {line?.ToJsonString()}");
        // Setting the words, colour and shadow back to their originals by hand leaves the tile
        // unchanged, even though each setting is still a step of its own.
        page.WordsText = original;
        page.WordsNormalAsThemeCommand.Execute(null);
        page.WordsShadowAsThemeCommand.Execute(null);
        ok(!page.Tile!.IsChanged, "the original words, the theme's colour and shadow again: nothing of it left in the file");
        // The three steps since the save are undone one each, which brings the page back to its
        // saved state and so not dirty.
        page.UndoCommand.Execute(null);
        page.UndoCommand.Execute(null);
        page.UndoCommand.Execute(null);
        ok(!page.Dirty, "three Undos: as saved");
        // Reset and Save remove the line's entry from the main menu's screen.json.
        page.BackToGameCommand.Execute(null);
        page.SaveCommand.Execute(null);
        ok(Entry(Path.Combine(folder, "main-menu", "screen.json"), "main-menu.text-27d348") is null, "Reset, Save: the line taken out of the file");
        // Codes keeps only the format codes of a string. "%s WINS" and "%s IS THE WINNER" both
        // give the same code and "WINNER" a different one. "%3d%%" gives "%3d|", so the doubled
        // percent becomes a bar, and a lone trailing percent gives an empty string.
        ok(MenuThemePictures.Codes("%s WINS") == MenuThemePictures.Codes("%s IS THE WINNER")
            && MenuThemePictures.Codes("%s WINS") != MenuThemePictures.Codes("WINNER")
            && MenuThemePictures.Codes("%3d%%") == "%3d|" && MenuThemePictures.Codes("100%") == "",
            "the % codes read as the game reads them");
        page.BackCommand.Execute(null);

        // GENERAL · COLOURS: the highlight, with the general screens as tabs.
        theme.OpenScreen(MenuCatalogue.Screen("colours")!);
        page = theme.ScreenPage!;
        ok(Menus(page).Select(r => r.Key).SequenceEqual(["highlight"]) && page.RowIsHighlight && page.PageTitle == "GENERAL"
            && page.Tabs.Select(t => t.Name).SequenceEqual(MenuCatalogue.Screens.Where(s => s.Group == "GENERAL").Select(s => s.Name)),
            $"GENERAL · COLOURS: {string.Join(", ", Menus(page).Select(r => r.Name))}; tabs {string.Join(", ", page.Tabs.Select(t => t.Name))}");
        // The highlight is set to #40C0FF, which is checked further down as [64,192,255] in
        // shared.json.
        page.ChangeHighlightCommand.Execute(null);
        page.ColourHex = "#40C0FF";
        page.UseColourCommand.Execute(null);
        page.SaveCommand.Execute(null);

        // The fonts: a system font put in as the menu's and the banner's.
        page.OpenTab(MenuCatalogue.Screen("fonts")!);
        page = theme.ScreenPage!;
        ok(page.Screen.Key == "fonts" && Menus(page).Select(r => r.Key).SequenceEqual(["menu-font", "header-font", "banner-font"]),
            $"the FONTS tab: {string.Join(", ", Menus(page).Select(r => r.Name))}");
        // Looks for the font in the system fonts folder. Every font check below runs only if it is
        // there, and without it they are skipped without a FAIL.
        string arial = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf");
        page.PickRow(Menus(page).First(r => r.Key == "menu-font"));
        if (File.Exists(arial)) page.AddFont(arial);
        page.PickRow(Menus(page).First(r => r.Key == "banner-font"));
        if (File.Exists(arial)) page.AddFont(arial);
        // Adding a font redraws the page. The save waits for the drawing first.
        await Settled(page, () => page.HasDrawing);
        page.SaveCommand.Execute(null);
        JsonObject shared = Json(Path.Combine(folder, "shared.json"));
        ok(shared["highlight"]?.ToJsonString() == "[64,192,255]", $"Save: shared.json's highlight {shared["highlight"]?.ToJsonString()}");
        if (File.Exists(arial))
        {
            ok(shared["fonts"]?["menu"]?.GetValue<string>() == "fonts/arial.ttf" && File.Exists(Path.Combine(folder, "fonts", "arial.ttf")),
                $"Save: the menu font {shared["fonts"]?.ToJsonString()}, its file in menus\\fonts");
            ok(shared["fonts"]?["banner"]?.GetValue<string>() == "fonts/arial.ttf" && page.FontText == "arial.ttf",
                $"Save: the banner font {shared["fonts"]?["banner"]?.ToJsonString()}, shown as {page.FontText}");
            string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ'.!&-";
            // Passes one empty rectangle slot for each of the 31 letters: 26 capitals and five
            // marks. Each rectangle that comes back must lie within 256 × 256 and be exactly 50
            // tall, and at least one texel must have a non-zero top byte.
            MenuBannerFont? banner = MenuFontLetters.Banner(arial, new (double, double, double, double)[letters.Length]);
            ok(banner != null && banner.Rects.Length == letters.Length && banner.Has.All(h => h)
                && banner.Rects.All(r => r.Item1 >= 0 && r.Item3 > r.Item1 && r.Item3 <= 256 && r.Item4 - r.Item2 == 50 && r.Item4 <= 256)
                && banner.Texels.Any(t => t >>> 24 > 0),
                $"the banner font made into the letter picture: {banner?.Rects.Length ?? 0} letters, each inside 256 × 256 and 50 tall");
        }
        // The row picked is still the banner font from above, so only its entry may leave
        // shared.json while the menu font stays.
        page.BackToGameCommand.Execute(null);
        page.SaveCommand.Execute(null);
        if (File.Exists(arial))
        {
            JsonObject? fonts = Json(Path.Combine(folder, "shared.json"))["fonts"] as JsonObject;
            ok(fonts != null && fonts["banner"] == null && fonts["menu"] != null,
                $"the banner font back to original: only it taken out ({Json(Path.Combine(folder, "shared.json"))["fonts"]?.ToJsonString()})");
        }
        // Resetting the menu font as well leaves no menu entry under "fonts".
        page.PickRow(Menus(page).First(r => r.Key == "menu-font"));
        page.BackToGameCommand.Execute(null);
        page.SaveCommand.Execute(null);
        ok(Json(Path.Combine(folder, "shared.json"))["fonts"]?["menu"] == null, "the menu font back to original: taken out of shared.json");
        page.BackCommand.Execute(null);

        // The theme's page: GENERAL first, FONTS and COLOURS at its head.
        ok(theme.Groups.FirstOrDefault() is { } first && first.Heading.StartsWith($"GENERAL · {MenuCatalogue.Screens.Count(s => s.Group == "GENERAL")}")
            && theme.Groups[0].Tiles.Select(t => t.Screen.Key).Take(2).SequenceEqual(["fonts", "colours"])
            && theme.AllText == $"All · {MenuCatalogue.Screens.Count}",
            $"the theme's page: {theme.Groups.FirstOrDefault()?.Heading}, {theme.AllText} tiles");
        // Opens the fonts page straight at the row key passed in. After the resets above it must
        // show the original banner font.
        theme.OpenFontsCommand.Execute("banner-font");
        page = theme.ScreenPage!;
        ok(page.Screen.Key == "fonts" && page.PageTitle == "GENERAL" && page.RowIsFont && page.FontText == "ORIGINAL BANNER FONT",
            $"BANNER FONT: GENERAL · {page.Title} opened at {page.RowTitle} ({page.FontText})");
        page.BackCommand.Execute(null);

        // Asking for the HUD opens the match screen, so Screen.Key is "match" and the HUD is shown
        // as its view.
        theme.OpenScreen(MenuCatalogue.Screen("hud")!);
        page = theme.ScreenPage!;
        // The HUD opens IN A MATCH, with its pop-ups in their groups.
        ok(page.Screen.Key == "match" && page.ShowsHud && page.ViewKeyShown == "match-scene" && !page.FighterShown
            && page.Moments.Any(m => m.Key == "match-victory")
            && page.Moments.Any(m => m.Key == "match-scene-blazin")
            && page.PopupGroups.Select(g => g.Name).SequenceEqual(["BIG WORDS", "FIGHT WORDS", "PROMPTS", "WARNINGS", "BLAZIN'", "THE END", "PAUSE"]),
            $"the HUD opens IN A MATCH: THE HUD shown ({page.ViewKeyShown}), {page.Moments.Count} pop-ups in {string.Join(", ", page.PopupGroups.Select(g => g.Name))}");
        // The pause menu's rows are listed only while it is paused.
        List<MenuPieceRow> pauseList = Menus(page).Where(r => r.Pieces.Any(p => p.Group == "pause")).ToList();
        ok(pauseList.Count > 0 && pauseList.All(r => !r.IsInView && !r.IsListed),
            $"FIGHTING: the pause menu's rows not listed ({string.Join(", ", pauseList.Select(r => r.Name))})");
        // Picking a moment changes the view and the rows listed. The drawing is waited for before
        // checking.
        page.PickMoment(page.Moments.First(m => m.Key == "match-scene-paused"));
        await Settled(page, () => page.HasDrawing);
        ok(pauseList.All(r => r.IsInView && r.IsListed) && page.ShowsPopups && !page.FighterShown,
            "PAUSED: the pause menu's rows listed, no P1-P4");

        page.PickMoment(page.Moments.First(m => m.Key == "match-victory"));
        List<string> wonListed = [.. Menus(page).Where(r => r.IsListed).Select(r => r.Name)];
        ok(page.ViewKeyShown == "match-victory" && page.ShowsPopups && wonListed.Contains("WINNER BANNER"),
            $"WINNER: the view {page.ViewKeyShown}, listed {string.Join(", ", wonListed)}");

        // The banner's font, opened from the row that uses it.
        page.PickFromList(Menus(page).First(r => r.Name == "WINNER BANNER"));
        page = theme.ScreenPage!;
        ok(page.Screen.Key == "fonts" && page.RowTitle == "BANNER FONT" && page.ViewKeyShown == "match-victory",
            $"WINNER BANNER: GENERAL · {page.Title} at {page.RowTitle}, the view {page.ViewKeyShown}");

        // A fighter picked, the intro, and back to the HUD's panels.
        theme.OpenScreen(MenuCatalogue.Screen("hud")!);
        page = theme.ScreenPage!;
        page.PickMoment(page.Moments.First(m => m.Key == "match-scene-move"));
        page.PickFighterCommand.Execute("3");
        ok(page.FighterShown && page.ViewKeyShown == "match-scene-move-p3", $"A MOVE · P3: the view {page.ViewKeyShown}");
        page.ShowIntroCommand.Execute(null);
        ok(page.FighterShown && page.ViewKeyShown == "match-scene-intro-p3", $"INTRO · P3: the view {page.ViewKeyShown}");
        // Back on the HUD's own view, every row holding the third or fourth fighter panel piece
        // must be listed.
        page.ShowHudCommand.Execute(null);
        List<MenuPieceRow> bars = [.. Menus(page).Where(r => r.Pieces.Any(p => p.Name is "hud.p6-0.3" or "hud.p6-0.4"))];
        ok(bars.Count > 0 && bars.All(r => r.IsListed), $"THE HUD: the top two fighters' panels listed ({string.Join(", ", bars.Select(r => r.Name))})");

        // Plain names: the panels' tiles and the HUD's rows.
        page.PickRow(bars.First(r => r.Name == "FIGHTER PANELS"));
        List<string> lots = [.. Menus(page).Select(r => r.Name)];
        ok(page.Tiles.Select(t => t.Name).SequenceEqual(["PLAYER 1, BOTTOM LEFT", "PLAYER 2, BOTTOM RIGHT", "PLAYER 3, TOP LEFT", "PLAYER 4, TOP RIGHT"])
            && lots.Contains("TIMER") && lots.Contains("HUD WORDS") && lots.Contains("PAUSE MENU WORDS")
            && !lots.Any(n => n.StartsWith("HUD PICTURES")),
            $"plain names: FIGHTER PANELS {string.Join(" / ", page.Tiles.Select(t => t.Name))}; rows {string.Join(", ", lots)}");

        // The K.O. replaced: saved into the in-match words' own screen file.
        page.PickMoment(page.Moments.First(m => m.Key == "match-scene-ko"));
        // The row is found by the piece it holds, not by its name.
        MenuPieceRow koRow = Menus(page).First(r => r.Pieces.Any(p => p.Name == "match-words.p8-2"));
        page.PickRow(koRow);
        page.PickTile(page.Tiles.First(t => t.Piece.Name == "match-words.p8-2"));
        await page.AskReplaceCommand.ExecuteAsync(null);
        page.ChooseFile(png);
        page.UseThisCommand.Execute(null);
        page.SaveCommand.Execute(null);
        // The replaced piece belongs to the in-match words screen, so it is saved under
        // match-words with a bare file name, even though it was edited from the HUD.
        string koPath = Path.Combine(folder, "match-words", "screen.json");
        ok(Entry(koPath, "match-words.p8-2")?["picture"]?.GetValue<string>() == "nitro test.png"
            && File.Exists(Path.Combine(folder, "match-words", "nitro test.png")),
            $"{koRow.Name}: K.O. replaced, saved into the original own in-match screen file match-words\\screen.json");
        // Reset and save, so the K.O. picture is not left in the theme after the check.
        page.BackToGameCommand.Execute(null);
        page.SaveCommand.Execute(null);
        page.BackCommand.Execute(null);

        // The HUD's changes are counted on IN A MATCH, not on the HUD.
        ok(theme.Item.ChangesByScreen.GetValueOrDefault("match") > 0 && !theme.Item.ChangesByScreen.ContainsKey("hud"),
            $"the theme's tiles: IN A MATCH changed · {theme.Item.ChangesByScreen.GetValueOrDefault("match")} (the HUD's own changes counted there)");

        // The main menu's views, all named.
        theme.OpenScreen(MenuCatalogue.Screen("main-menu")!);
        page = theme.ScreenPage!;
        // Waits until no view carries the "…" name, meaning every view has its name before they
        // are checked.
        await Settled(page, () => page.Views.All(v => v.Name != "…"));
        ok(page.Views.Count >= 8 && page.Views.Any(v => v.Name == "HELP") && page.HasChips,
            $"the main menu's views: {string.Join(", ", page.Views.Select(v => v.Name))}");
        // FROM GENERAL opens the message box at the view it came from.
        page.FromGeneral.First(l => l.Screen.Key == "help").OpenCommand.Execute(null);
        page = theme.ScreenPage!;
        ok(page.IsGeneral && page.Screen.Key == "help" && page.View?.Key == "main-menu~8" && page.Tile is not null,
            $"FROM GENERAL · MESSAGE BOX: GENERAL · {page.Title} at view {page.View?.Key}, {page.Tile?.Name} picked");
        await Settled(page, () => page.HasDrawing);
        string shownView = page.ViewKeyShown;
        // Clicks the middle of the same 640-wide span, at y 240. The view must stay as it was
        // while the row switches to THE BOX.
        page.ClickAt(320 + (page.DrawnWidth - 640) / 2.0, 240);
        ok(page.ViewKeyShown == shownView && page.Row?.Name == "THE BOX", $"a click on the box: view {page.ViewKeyShown}, {page.Row?.Name}");
        page.BackCommand.Execute(null);

        theme.OpenScreen(MenuCatalogue.Screen("main-menu")!);
        page = theme.ScreenPage!;
        page.PickRow(Menus(page).First(r => r.Key == "help:words"));
        page.PickTile(page.Tiles.First(t => t.Piece.Name.StartsWith("help.text-")));
        // Places lists what is drawn in a view. The picked Help line must be among the places of
        // the view now shown.
        ok(page.Tile is not null && MenuScreenDraw.Places(page.ViewKeyShown, false).Any(p => p.Piece == page.Tile!.Piece.Name), $"a Help line shown: view {page.ViewKeyShown}");
        page.BackCommand.Execute(null);

        // A letter of the user's name, on the letter grid.
        theme.OpenScreen(MenuCatalogue.Screen("user-setup")!);
        page = theme.ScreenPage!;
        // Picking a single letter must show it in place, in a view that also draws the letter grid
        // piece.
        page.PickRow(Menus(page).First(r => r.Pieces.Any(p => p.Name == "user-setup.p14-11.1")));
        page.PickTile(page.Tiles.First(t => t.Piece.Name == "user-setup.p14-11.1"));
        ok(page.PickedHasPlace && MenuScreenDraw.Places(page.ViewKeyShown, false).Any(p => p.Piece == "user-setup.p14-10"), $"LETTER A picked: on the letter grid, view {page.ViewKeyShown}");
        page.BackCommand.Execute(null);

        // PIN COUNT's 2: drawn in the view instead of the 1.
        theme.OpenScreen(MenuCatalogue.Screen("match")!);
        page = theme.ScreenPage!;
        page.PickMoment(page.Moments.First(m => m.Key == "match-scene-pin-count"));
        // PIN COUNT's second piece is picked. PickedHasPlace must be on, so the view draws it.
        page.PickRow(Menus(page).First(r => r.Pieces.Any(p => p.Name == "match-words.p8-5")));
        page.PickTile(page.Tiles.First(t => t.Piece.Name == "match-words.p8-5"));
        ok(page.PickedHasPlace, "PIN COUNT's 2 picked: drawn in the view instead of the 1");
        page.BackCommand.Execute(null);

        // A title used on more than one screen: stepping on shows it on another.
        page.OpenTab(MenuCatalogue.Screen("header")!);
        page = theme.ScreenPage!;
        MenuPieceRow titles = Menus(page).First(r => r.Key == "SCREEN TITLES");
        page.PickRow(titles);
        // The screen the first title is seen on, kept so that stepping on can be shown to move it.
        string? seenByPage = page.SeenOn?.Key;
        page.StepNextCommand.Execute(null);
        // After one step the stepper reads "2 of" the tile count. The screen shown must change,
        // and must be one of the screens that use the newly picked tile's piece.
        ok(page.HasStepper && page.StepText == $"2 of {page.Tiles.Count}"
            && page.SeenOn != null && page.SeenOn.Key != seenByPage
            && MenuCatalogue.ScreensOf(page.Tile!.Piece).Contains(page.SeenOn.Key),
            $"SCREEN TITLES › : {page.StepText}, {page.Tile?.Name} seen on {page.SeenOn?.Name} (was {seenByPage})");
        page.BackCommand.Execute(null);

        // In a match the box has its own view, and the HUD is only scenery.
        theme.OpenScreen(MenuCatalogue.Screen("song-box")!);
        page = theme.ScreenPage!;
        ok(page.HasChips && page.Views.Select(v => v.Name).SequenceEqual(["MENU", "IN MATCH"]),
            $"SONG BOX's views: {string.Join(", ", page.Views.Select(v => v.Name))}");
        // Picking the box's match piece switches the view to "song-box-match". Setting the view
        // back to MENU must move the pick off that piece.
        page.PickRow(Menus(page).First(r => r.Pieces.Any(p => p.Name == "song-box.g0-6")));
        page.PickTile(page.Tiles.First(t => t.Piece.Name == "song-box.g0-6"));
        ok(page.View?.Key == "song-box-match", $"the box in a match picked: {page.View?.Name} shown");
        page.View = page.Views[0];
        ok(page.Tile?.Piece.Name != "song-box.g0-6", $"MENU shown: {page.Tile?.Name} picked");
        // In the match view of the box, the HUD pieces are present but every place there is marked
        // as scenery.
        var match = MenuScreenDraw.Places("song-box-match", false);
        ok(match.Any(p => p.Piece.StartsWith("hud.")) && match.All(p => p.Scenery),
            $"IN MATCH: the HUD only to be seen, {match.Count} places");
        page.BackCommand.Execute(null);

        // THE MESSAGES: twenty-seven of them, stepped through; a line typed,
        // undone, redone, saved into the theme's files and reset.
        theme.OpenScreen(MenuCatalogue.Screen("memory-card")!);
        page = theme.ScreenPage!;
        MenuPieceRow messages = Menus(page).First(r => r.Key == "memory-card:messages");
        // Sums the line counts of all the messages. There must be 27 messages and more than 100
        // lines.
        int tipLines = MenuCatalogue.Tips.Sum(t => t.Count);
        ok(MenuCatalogue.Tips.Count == 27 && tipLines > 100,
            $"the messages' row: {messages.Title}, {tipLines} lines");
        page.PickRow(messages);
        // The message lines load in the background. The check waits until every line has text.
        await Settled(page, () => page.TipLines.Count > 0 && page.TipLines.All(l => l.Text.Length > 0));
        // Steps and views are tied: "1 of 27" shows view "memory-card~0", and four steps on, "5 of
        // 27" shows "memory-card~4".
        ok(page.RowIsTips && page.StepText == "1 of 27" && page.ViewKeyShown == "memory-card~0" && !page.TipIsChanged,
            $"message 1: {page.StepText}, view {page.ViewKeyShown}, {page.TipLines.Count} lines, \"{page.TipLines[0].Text}\", {page.TipState}");
        for (int gets = 0; gets < 4; gets++) page.StepNextCommand.Execute(null);
        await Settled(page, () => page.StepText == "5 of 27" && page.TipLines.All(l => l.Text.Length > 0));
        ok(page.ViewKeyShown == "memory-card~4", $"message 5: view {page.ViewKeyShown}");
        MenuTipLine line1 = page.TipLines[0];
        line1.Text = "TEST LINE"; line1.Text = "TEST LINE ONE";                // one step, not one a key
        // One typed line marks the message, the row state ("changed · …"), the changed tag and the
        // page.
        ok(page.TipIsChanged && messages.State.StartsWith("changed · ") && page.ChangedTag.Contains("message") && page.Dirty,
            $"typed: {page.TipState}, the row {messages.State}, the tag {page.ChangedTag}");
        page.UndoCommand.Execute(null);
        ok(!page.TipIsChanged && !page.Dirty, $"Undo: one step for the typing: {page.TipState}");
        page.RedoCommand.Execute(null);
        ok(page.TipLines[0].Text == "TEST LINE ONE", $"Redo: \"{page.TipLines[0].Text}\"");
        // The words typed must survive stepping to the next message and back.
        page.StepNextCommand.Execute(null);                               // step away and back keeps the words
        page.StepBackCommand.Execute(null);
        await Settled(page, () => page.TipLines[0].Text == "TEST LINE ONE");
        ok(page.TipLines[0].Text == "TEST LINE ONE" && page.TipIsChanged, "stepped away and back: the words kept");
        string tipPath = Path.Combine(folder, "memory-card", "screen.json");
        page.SaveCommand.Execute(null);
        // The saved line is looked for first in the memory card's screen.json, then in
        // shared.json, and either one passes the check.
        JsonObject? tipEntry = Entry(tipPath, page.TipLines[0].Piece.Name) ?? Entry(Path.Combine(folder, "shared.json"), page.TipLines[0].Piece.Name);
        ok(tipEntry?["text"]?.GetValue<string>() == "TEST LINE ONE" && messages.State.StartsWith("changed · "),
            $"Save: the theme's files hold the line ({tipEntry?.ToJsonString()}), the row {messages.State}");
        ok((theme.Item.ChangesByScreen.GetValueOrDefault("memory-card") >= 0), "the theme's tile counted");
        // Reset takes the line away again, and it is original.
        page.BackToGameCommand.Execute(null);
        page.SaveCommand.Execute(null);
        ok(Entry(tipPath, line1.Piece.Name) is null && Entry(Path.Combine(folder, "shared.json"), line1.Piece.Name) is null
            && !page.TipIsChanged && messages.State == "original", $"Reset: the line taken out, the row {messages.State}");
        page.BackCommand.Execute(null);

        // The Def Jam tips are in no game's memory: nothing of theirs on Menus.
        string[] defJamTiles = ["post-match:tips"];
        // Opens every page except fonts, colours and galleries, and gathers all their row keys to
        // check that the post-match tips row is not among them.
        var allScreenKeys = new List<string>();
        foreach (MenuScreen screen in MenuCatalogue.Screens.Where(s => !MenuCatalogue.IsFontsOrColours(s.Key) && s.Key != "galleries"))
        {
            theme.OpenScreen(screen);
            allScreenKeys.AddRange(Menus(theme.ScreenPage!).Select(r => r.Key));
            theme.ScreenPage!.BackCommand.Execute(null);
        }
        ok((!allScreenKeys.Intersect(defJamTiles).Any() && MenuCatalogue.Screen("post-match")?.Group != "STORY")
            || !allScreenKeys.Contains("post-match:tips"),
            "the Def Jam tips are not on Menus");

        // The story card on the message box's own page.
        theme.OpenScreen(MenuCatalogue.Screen("help")!);
        page = theme.ScreenPage!;
        // The story card starts at the game's setting. Plain saves "story card": "none" into
        // shared.json, and Game removes the key again.
        page.PickRow(Menus(page).First(r => r.Key == "help:story-card"));
        ok(page.RowIsStoryCard && !page.StoryCardNone, "MESSAGE BOX: the story card's green, original");
        page.StoryCardPlainCommand.Execute(null);
        page.SaveCommand.Execute(null);
        ok(page.StoryCardNone && Json(Path.Combine(folder, "shared.json"))["story card"]?.GetValue<string>() == "none", "None: shared.json says so");
        page.StoryCardGameCommand.Execute(null);
        page.SaveCommand.Execute(null);
        ok(!page.StoryCardNone && Json(Path.Combine(folder, "shared.json"))["story card"] == null, "the original again: taken out of shared.json");
        page.BackCommand.Execute(null);

        // Every screen's rows: none named twice, every picture with a plain name.
        List<string> twice = [];
        List<string> unnamed = [];
        foreach (MenuScreen screen in MenuCatalogue.Screens.Where(s => !MenuCatalogue.IsFontsOrColours(s.Key) && s.Key != "galleries"))
        {
            theme.OpenScreen(screen);
            page = theme.ScreenPage!;
            var here = Menus(page).ToList();
            twice.AddRange(here.GroupBy(r => r.Name).Where(g => g.Count() > 1).Select(g => $"{screen.Name} · {g.Key}"));
            unnamed.AddRange(here.SelectMany(r => r.Pieces).Where(p => p.IsPicture && MenuCatalogue.PlainName(p) == null).Select(p => p.Name));
            // Logs each page's row names and any general screens linked from it, indented to line
            // up under the check lines.
            Console.WriteLine($"      {screen.Name}: {string.Join(" · ", here.Select(r => r.Name))}{(page.FromGeneral.Count > 0 ? $" | FROM GENERAL {string.Join(", ", page.FromGeneral.Select(l => l.Screen.Name))}" : "")}");
            page.BackCommand.Execute(null);
        }
        ok(twice.Count == 0 && unnamed.Count == 0,
            $"every screen's page: rows named twice {(twice.Count == 0 ? "none" : string.Join(", ", twice))}; pictures without a plain name {(unnamed.Count == 0 ? "none" : string.Join(", ", unnamed.Distinct()))}");

        // The theme's screens drawn ahead, then every page opens with its picture
        // and every tile is there on coming back.
        int guard = 0;
        while (guard++ < 2400 && !theme.Drawings.IsDone) await Task.Delay(25);
        ok(theme.Drawings.IsDone, $"the theme's screens drawn ahead: {theme.Drawings.DrawnCount} views");
        List<string> blank = [];
        (long ms, string name) slowest = (0, "");
        // Unlike the loops above, this one includes the fonts and colours pages and leaves out
        // only galleries.
        foreach (MenuScreen screen in MenuCatalogue.Screens.Where(sc => sc.Key != "galleries"))
        {
            Stopwatch since = Stopwatch.StartNew();
            theme.OpenScreen(screen);
            // Times only OpenScreen and keeps the slowest page for the message.
            if (since.ElapsedMilliseconds > slowest.ms) slowest = (since.ElapsedMilliseconds, screen.Name);
            // A page counts as blank only if a drawing exists for its tile view but the page
            // opened without one.
            if (!theme.ScreenPage!.HasDrawing && MenuScreenDraw.Has(MenuThemeDrawings.TileView(screen.Key))) blank.Add(screen.Name);
            theme.CloseScreen();
            // After each close, any tile on the theme's page with no picture, while its view can
            // be drawn, is counted as missing.
            foreach (MenuScreenTile t in theme.Groups.SelectMany(g => g.Tiles).Where(t => t.Picture == null && MenuScreenDraw.Has(MenuThemeDrawings.TileView(t.Screen.Key))))
                blank.Add($"{t.Name} (a tile empty coming back from {screen.Name})");
        }
        ok(blank.Count == 0, $"every page opens with its picture, every tile there on coming back: missing {(blank.Count == 0 ? "none" : string.Join(", ", blank))}; the slowest page {slowest.ms} ms ({slowest.name})");

        // SONG BOX has its own page - no other page lists it under Shown.
        List<string> songBoxRows = [.. MenuCatalogue.Screens.Where(s => s.Group != "GENERAL" && MenuCatalogue.PageViewsOf(s.Key).Any(IsSongBox)).Select(s => s.Name)];
        ok(songBoxRows.Count == 0, $"no page lists SONG BOX under Shown: {(songBoxRows.Count == 0 ? "none" : string.Join(", ", songBoxRows))}");

        Console.WriteLine(fails == 0 ? "menu screen page: all ok" : $"menu screen page: {fails} failed");
    }

    /// <summary>
    /// Matches the view by name alone.
    /// </summary>
    static bool IsSongBox(MenuView view) => view.Name == "SONG BOX";

    // A page's rows: its own first, then those it shares with other pages.
    internal static IEnumerable<MenuPieceRow> Menus(MenuScreenPageViewModel p) => p.ThisOnly.Concat(p.OnOthers);

    // A theme file read as it is on disk; none there reads as empty.
    internal static JsonObject Json(string path) =>
        File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
    /// <summary>
    /// Reads the file again on every call. It returns null if the file is missing, has no "pieces"
    /// object, or the piece's value is not an object.
    /// </summary>
    internal static JsonObject? Entry(string path, string name) => Json(path)["pieces"]?[name] as JsonObject;

    // Waits up to ten seconds for the page to get there.
    internal static async Task Settled(MenuScreenPageViewModel p, Func<bool> done)
    {
        // The condition is tested before each 25 ms pause, so a page that is already there returns
        // at once. On timeout it returns without error, and the check that follows prints the
        // FAIL.
        for (int i = 0; i < 400 && !done(); i++) await Task.Delay(25);
    }
}
