using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.StandIn;
using SkiaSharp;

namespace Alrovio.App.Tests;

/// <summary>Menus, videos and music: their themes, files and pages, through the view models as the window makes them,
/// on a scratch home linked to the stand-in recomp (no FFmpeg there: nothing is decoded).</summary>
[Collection("ToolHome")]
public class MediaTests
{
    /// <summary>A test's body on the headless UI thread, as the window runs its view models (they draw bitmaps).</summary>
    private static void Ui(Action body) => Headless.Session.Dispatch(body, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Returning true makes the session await the whole async body; GetResult blocks until it ends
    /// and rethrows any failed assertion.
    /// </summary>
    private static void Ui(Func<Task> body) =>
        Headless.Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    private static MainViewModel Window(out string root)
    {
        // A new folder for each call keeps every test's recomp and home apart; both variables are
        // set before ToolHome.Find is reached.
        root = Path.Combine(Path.GetTempPath(), "alrovio-media-" + Guid.NewGuid().ToString("N"));
        StandInGame.Write(Path.Combine(root, "recomp"));
        Environment.SetEnvironmentVariable("ALROVIO_RECOMP", Path.Combine(root, "recomp"));
        Environment.SetEnvironmentVariable("ALROVIO_HOME", Path.Combine(root, "home"));
        return new MainViewModel(ToolHome.Find());
    }

    /// <summary>
    /// Always writes to the same file name in the given folder, so a second call replaces the first
    /// file; the picture is 64 by 32, twice as wide as it is tall, with every pixel the same
    /// colour.
    /// </summary>
    internal static string Png(string root)
    {
        var path = Path.Combine(root, "blue.png");
        using var bitmap = new SKBitmap(64, 32);
        bitmap.Erase(new SKColor(40, 80, 200));
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void A_menu_theme_is_created_opened_duplicated_renamed_and_deleted() => Ui(() =>
    {
        var main = Window(out _);
        var menus = main.Menus;
        menus.CreateNewCommand.Execute(null);
        menus.DialogName = "my menus";
        // The name is turned to upper case as it is typed, before anything is confirmed.
        Assert.Equal("MY MENUS", menus.DialogName);
        menus.ConfirmCreateCommand.Execute(null);
        Assert.Equal("MY MENUS", main.MenuTheme!.Name);
        Assert.Contains(main.MenuTheme.Groups, g => g.Heading.StartsWith("START"));
        main.MenuTheme.PickChangedCommand.Execute(null);
        Assert.Empty(main.MenuTheme.Groups);
        main.MenuTheme.BackCommand.Execute(null);

        menus.AskDuplicateCommand.Execute(null);
        menus.ConfirmCommand.Execute(null);
        Assert.Equal(2, menus.Rows.Count);
        menus.AskRenameCommand.Execute(null);
        menus.DialogName = "MY MENUS";
        // MY MENUS is already taken by a row, so the rename shows a name problem.
        Assert.True(menus.HasNameProblem);
        menus.DialogName = "OTHER MENUS";
        menus.ConfirmCommand.Execute(null);
        Assert.Contains(menus.Rows, r => r.Name == "OTHER MENUS");
        menus.AskDeleteCommand.Execute(null);
        menus.ConfirmCommand.Execute(null);
        Assert.Single(menus.Rows);
    });

    [Fact]
    public void A_screen_picture_is_replaced_undone_redone_saved_and_put_back() => Ui(() =>
    {
        var main = Window(out var root);
        var item = MenuThemeLibrary.Create(main.Home, "SCREENS");
        main.OpenMenuTheme(item);
        main.MenuTheme!.OpenScreen(MenuCatalogue.Screen("title")!);
        var page = main.MenuTheme.ScreenPage!;
        Assert.False(page.Dirty);

        // A row is picked by a piece it holds, and then that piece's tile, before replace can act
        // on it.
        page.PickRow(page.ThisOnly.First(r => r.Pieces.Any(p => p.Name == "title.logo")));
        page.PickTile(page.Tiles.First(t => t.Piece.Name == "title.logo"));
        page.AskReplaceCommand.Execute(null);
        page.ChooseFile(Png(root));
        page.UseThisCommand.Execute(null);
        // Use this makes the tile changed and the page dirty; undo and redo then return to that
        // state before saving.
        Assert.True(page.Dirty && page.Tile!.IsChanged);
        page.UndoCommand.Execute(null);
        Assert.False(page.Dirty);
        page.RedoCommand.Execute(null);
        page.SaveCommand.Execute(null);

        // The save writes screen.json in the theme's title folder, naming the picture's file, and
        // copies the picture beside it under its own name.
        var screenJson = Path.Combine(item.MenusFolder, "title", "screen.json");
        var entry = JsonNode.Parse(File.ReadAllText(screenJson))!["pieces"]!["title.logo"]!;
        Assert.Equal("blue.png", (string?)entry["picture"]);
        Assert.True(File.Exists(Path.Combine(item.MenusFolder, "title", "blue.png")));
        Assert.False(page.Dirty);

        // Back to the game's: the screen's file and its picture go with the save.
        page.BackToGameCommand.Execute(null);
        page.SaveCommand.Execute(null);
        Assert.False(File.Exists(screenJson));
        Assert.False(Directory.Exists(Path.Combine(item.MenusFolder, "title")));
    });

    [Fact]
    public void A_gallery_photo_is_replaced_saved_and_reset() => Ui(async () =>
    {
        var main = Window(out var root);
        main.OpenMenuTheme(MenuThemeLibrary.Create(main.Home, "GALLERY"));
        main.MenuTheme!.OpenScreen(MenuCatalogue.Screen("galleries")!);
        var page = main.MenuTheme.GalleriesPage!;
        // On this page, replace and use are async commands and must be awaited before Dirty and
        // AnyChanged are read.
        await page.AskReplaceCommand.ExecuteAsync(null);
        page.ChooseFile(Png(root));
        await page.UseThisCommand.ExecuteAsync(null);
        Assert.True(page.Dirty && page.AnyChanged);
        page.SaveCommand.Execute(null);
        Assert.False(page.Dirty);
        // CountOf reads what the save wrote: one changed photo, and none after the reset and a
        // second save.
        Assert.Equal(1, MenuGalleries.CountOf(page.Item));

        await page.DoResetCommand.ExecuteAsync(null);
        page.SaveCommand.Execute(null);
        Assert.Equal(0, MenuGalleries.CountOf(page.Item));
    });

    [Fact]
    public void The_menu_screens_are_drawn_to_png_with_the_games_pictures_and_words() => Ui(() =>
    {
        var main = Window(out var root);
        var folder = Path.Combine(root, "screens");
        // Run returns 0 and writes one PNG for each screen named in MenuLayout.Places, each screen
        // taken once through Distinct.
        Assert.Equal(0, MenuScreenTest.Run(folder, []));
        Assert.All(MenuLayout.Places.Select(p => p.Screen).Distinct(), view => Assert.True(File.Exists(Path.Combine(folder, view + ".png")), view));

        // Every picture the layout places is in the game where its TEX0 says; the main menu: the backdrop out of
        // chunk 300, BATTLE in the game's letters and its highlight.
        var pictures = new MenuGamePictures(main.Link!.OpenGame());
        // Each placed picture that is neither words nor a photo must have at least one non-zero
        // pixel where its TEX0 points.
        Assert.All(MenuLayout.Places.Where(p => !p.IsWord && p.Photo is null),
            p => Assert.Contains(pictures.Picture(MenuCatalogue.Piece(p.Piece)!, p.Tex0)!.Value.pixels, px => px != 0));
        var drawn = MenuScreenDraw.Draw(pictures, "main-menu", null, false, false)!;
        // Pixels are stored row by row, so 5 * W + 100 is the pixel at x 100, y 5; unchecked lets
        // the hex literal, which is above int.MaxValue, be cast to int.
        Assert.Equal(unchecked((int)0xFF101848), drawn.Pixels[5 * drawn.W + 100]);
        Assert.Contains(Inside(drawn, "main-menu.battle"), p => p == unchecked((int)0xFFFFCC00));
    });

    [Fact]
    public void The_theme_page_draws_a_tile_for_every_screen_the_game_lays_out() => Ui(async () =>
    {
        var main = Window(out _);
        main.OpenMenuTheme(MenuThemeLibrary.Create(main.Home, "TILES"));
        var theme = main.MenuTheme!;
        // The loop polls every 25 ms for at most 800 rounds, about 20 seconds, until the drawings
        // are done, before the tiles are checked.
        for (var i = 0; i < 800 && !theme.Drawings.IsDone; i++) await Task.Delay(25);
        // Only tiles whose screen MenuScreenDraw can draw are required to have a picture, but
        // every catalogue group must still have at least one such tile.
        var drawable = theme.Groups.SelectMany(g => g.Tiles).Where(t => MenuScreenDraw.Has(MenuThemeDrawings.TileView(t.Screen.Key))).ToList();
        Assert.All(drawable, t => Assert.NotNull(t.Picture));
        Assert.All(MenuCatalogue.Groups, group => Assert.Contains(drawable, t => t.Screen.Group == group));
    });

    [Fact]
    public void A_pictures_drawn_whole_from_its_halves_is_saved_as_png() => Ui(async () =>
    {
        var main = Window(out var root);
        main.OpenMenuTheme(MenuThemeLibrary.Create(main.Home, "PNG"));
        main.MenuTheme!.OpenScreen(MenuCatalogue.Screen("select")!);
        var page = main.MenuTheme.ScreenPage!;
        page.PickRow(page.ThisOnly.First(r => r.Name == "FIGHTER FRAME"));
        var path = Path.Combine(root, "frame.png");
        await page.SaveGamePictureAsync(path);
        using var saved = SKBitmap.Decode(path);
        // The halves are joined into one picture: the saved PNG decodes at 128 by 64.
        Assert.Equal((128, 64), (saved.Width, saved.Height));
    });

    [Fact]
    public void A_looks_words_colours_and_fit_are_drawn_in_their_places() => Ui(() =>
    {
        var main = Window(out _);
        var pictures = new MenuGamePictures(main.Link!.OpenGame());
        var look = new MenuLook { Highlight = (0, 255, 0) };
        look.Words["main-menu.story"] = new MenuWordsChange("A LONGER STORY", Normal: (255, 0, 0));
        var drawn = MenuScreenDraw.Draw(pictures, "main-menu", look, false, false)!;
        // Each colour is looked for as 0xAARRGGBB with full alpha: the highlight inside BATTLE's
        // box and STORY's Normal colour inside its own box.
        Assert.Contains(Inside(drawn, "main-menu.battle"), p => p == unchecked((int)0xFF00FF00));
        Assert.Contains(Inside(drawn, "main-menu.story"), p => p == unchecked((int)0xFFFF0000));
        var story = drawn.Boxes.Single(b => b.Place.Piece == "main-menu.story");
        // The box grows with the words, so STORY's box becomes wider than 200 pixels.
        Assert.True(story.X1 - story.X0 > 200, "the box is the longer words'");

        // A 2:1 picture in the logo's 256 × 120: fitted, the backdrop shows at its sides; stretched, it covers them.
        int Edge(string fit)
        {
            var blue = new MenuLook();
            // The change is a 2 by 1 picture with both pixels 0xFF0000FF; the fit mode is the only
            // thing that differs between the two draws.
            blue.Pictures["title.logo"] = new MenuChange([unchecked((int)0xFF0000FF), unchecked((int)0xFF0000FF)], 2, 1, 200, 100, fit, false, false);
            var title = MenuScreenDraw.Draw(pictures, "title", blue, false, false)!;
            // The pixel read is at x 194, y 180 of the drawn title screen, the point checked
            // beside the fitted picture.
            return title.Pixels[180 * title.W + 194];
        }
        Assert.NotEqual(unchecked((int)0xFF0000FF), Edge("fit"));
        Assert.Equal(unchecked((int)0xFF0000FF), Edge("stretch"));
    });

    [Fact]
    public void A_gallery_shows_the_games_thumbnails_and_a_landscape_photo_turned_back() => Ui(async () =>
    {
        var main = Window(out _);
        main.OpenMenuTheme(MenuThemeLibrary.Create(main.Home, "PHOTOS"));
        main.MenuTheme!.OpenScreen(MenuCatalogue.Screen("galleries")!);
        var page = main.MenuTheme.GalleriesPage!;
        // The loop waits up to 400 rounds of 25 ms, about 10 seconds, for every slot to have a
        // picture.
        for (var i = 0; i < 400 && page.Slots.Any(s => s.Picture == null); i++) await Task.Delay(25);
        Assert.All(page.Slots, s => Assert.NotNull(s.Picture));
        // Two keys from MenuGalleries.Toc are asked for, the second with ":turned" added; the
        // first must come back taller than wide and the second wider than tall.
        var upright = (await main.MenuGalleryPhotoAsync($"{MenuGalleries.Toc(0, 0)}"))!.Value;
        var across = (await main.MenuGalleryPhotoAsync($"{MenuGalleries.Toc(0, 1)}:turned"))!.Value;
        Assert.True(upright.h > upright.w && across.w > across.h);
    });

    [Fact]
    public void A_theme_made_with_a_wide_backdrop_passes_the_menus_self_test() => Ui(() =>
    {
        var main = Window(out var root);
        var item = MenuThemeLibrary.Create(main.Home, "WIDE");
        main.OpenMenuTheme(item);
        main.MenuTheme!.OpenScreen(MenuCatalogue.Screen("backdrop")!);
        var page = main.MenuTheme.ScreenPage!;
        page.PickRow(page.ThisOnly.First(r => r.Pieces.Any(p => p.Name == "backdrop.background")));
        page.AskReplaceCommand.Execute(null);
        page.ChooseFile(Png(root));
        page.UseThisCommand.Execute(null);
        page.SaveCommand.Execute(null);
        // MenuThemeTest.Run returns 0 for the saved theme folder with the 2:1 PNG as its backdrop.
        Assert.Equal(0, MenuThemeTest.Run(item.Folder));

        page.AskReplaceCommand.Execute(null);
        page.ChooseFile(Png(root));
        // Replacing the picture again with ShapeWide off and saving makes the saved theme's
        // WideBackdrop false.
        page.ShapeWide = false;
        page.UseThisCommand.Execute(null);
        page.SaveCommand.Execute(null);
        Assert.False(MenuThemeLibrary.Read(item.Folder)!.WideBackdrop);
    });

    [Fact]
    public void Typed_words_are_one_undo_step_and_a_font_is_picked_for_the_theme() => Ui(() =>
    {
        var main = Window(out _);
        main.OpenMenuTheme(MenuThemeLibrary.Create(main.Home, "WORDS"));
        main.MenuTheme!.OpenScreen(MenuCatalogue.Screen("main-menu")!);
        var page = main.MenuTheme.ScreenPage!;
        // The main menu lists these four general screens, in this order.
        Assert.Equal(["backdrop", "header", "help", "buttons"], page.FromGeneral.Select(l => l.Screen.Key));
        page.PickRow(page.ThisOnly.First(r => r.Pieces.Any(p => p.Name == "main-menu.story")));
        page.PickTile(page.Tiles.First(t => t.Piece.Name == "main-menu.story"));
        page.WordsText = "NEW";
        // Setting the text twice in a row makes a single undo step: one undo clears Dirty.
        page.WordsText = "NEW STORY";
        Assert.True(page.Dirty);
        page.UndoCommand.Execute(null);
        Assert.False(page.Dirty);

        main.MenuTheme.OpenScreen(MenuCatalogue.Screen("fonts")!);
        var fonts = main.MenuTheme.ScreenPage!;
        Assert.Equal(["menu-font", "header-font", "banner-font"], fonts.OnOthers.Select(r => r.Key));
        fonts.PickRow(fonts.OnOthers[0]);
        Assert.Equal("ORIGINAL MENU FONT", fonts.FontText);
        // The path is a .txt file that the test never writes; adding it leaves the fonts page
        // clean.
        fonts.AddFont(Path.Combine(Path.GetTempPath(), "not-a-font.txt"));
        Assert.False(fonts.Dirty);
    });

    [Fact]
    public void A_video_theme_takes_a_file_of_video_files_is_undone_and_saved_and_its_checks_say_what_is_wrong() => Ui(() =>
    {
        var main = Window(out var root);
        var clip = Path.Combine(root, "intro.mp4");
        File.WriteAllBytes(clip, [0, 0, 0, 24]);
        // AddFiles puts the file into the home's Video files folder, which is where the check
        // later looks for it.
        main.VideoFiles.AddFiles([clip]);
        Assert.Contains(main.VideoFiles.Rows, r => r.Name == "intro.mp4");

        main.Videos.CreateNewCommand.Execute(null);
        main.Videos.DialogName = "MY VIDEOS";
        main.Videos.ConfirmCreateCommand.Execute(null);
        var theme = main.VideoTheme!;
        theme.ChooseCommand.Execute(null);
        // intro.mp4 is the only video file, so there is only one choice.
        theme.PickChoice(theme.Choices.Single());
        theme.UseChoiceCommand.Execute(null);
        // CanSave follows the undo history: it is true after use and false after undo.
        Assert.True(theme.CanSave);
        theme.UndoCommand.Execute(null);
        Assert.False(theme.CanSave);
        theme.RedoCommand.Execute(null);
        theme.SaveCommand.Execute(null);
        Assert.Equal("intro.mp4", VideoThemeLibrary.Read(theme.Item.Folder)!.Entries.Values.Single());

        // The check reports the deleted copy in Video files, not the source file in root.
        File.Delete(Path.Combine(main.Home.VideoFiles, "intro.mp4"));
        theme.RunChecks();
        Assert.Contains(theme.Problems, p => p.Contains("isn't in Video files any more"));
    });

    [Fact]
    public void Video_files_are_added_duplicated_renamed_and_deleted_under_the_name_rules() => Ui(() =>
    {
        var main = Window(out var root);
        var clip = Path.Combine(root, "clip.mp4");
        File.WriteAllBytes(clip, [1, 2, 3]);
        var files = main.VideoFiles;
        // The same file added twice gets a numbered name the second time: clip 2.mp4.
        files.AddFiles([clip, clip]);
        Assert.Equal(["clip 2.mp4", "clip.mp4"], files.Rows.Select(r => r.Name).Order());

        files.Selected = files.Rows.First(r => r.Name == "clip.mp4");
        var told = new List<string?>();
        // Every PropertyChanged name is recorded from here on, so the order of the notices can be
        // checked.
        files.PropertyChanged += (_, e) => told.Add(e.PropertyName);
        files.AskRenameCommand.Execute(null);
        // The Rename button is told again once renaming, so the file's own name doesn't stay taken.
        Assert.True(told.LastIndexOf(nameof(files.CanName)) > told.IndexOf(nameof(files.Renaming)));
        files.DialogName = "clip 2";
        Assert.True(files.HasNameProblem);
        // A slash in the name is also a name problem.
        files.DialogName = "a/b";
        Assert.True(files.HasNameProblem);
        files.DialogName = "opening";
        // The typed name has no extension, and the file keeps .mp4.
        files.ConfirmNameCommand.Execute(null);
        Assert.Contains(files.Rows, r => r.Name == "opening.mp4");

        files.AskDeleteCommand.Execute(null);
        files.ConfirmDeleteCommand.Execute(null);
        Assert.Single(files.Rows);
    });

    [Fact]
    public void A_music_theme_takes_a_file_of_music_files_and_keeps_its_fight_and_song_box_choices() => Ui(() =>
    {
        var main = Window(out var root);
        var song = Path.Combine(root, "anthem.mp3");
        File.WriteAllBytes(song, [0xff, 0xfb, 0x90, 0x00]);
        main.MusicFiles.AddFiles([song]);
        Assert.Contains(main.MusicFiles.Rows, r => r.Name == "anthem.mp3");

        main.Music.CreateNewCommand.Execute(null);
        main.Music.DialogName = "MY MUSIC";
        main.Music.ConfirmCreateCommand.Execute(null);
        var theme = main.MusicTheme!;
        // The first line that is a row and has a song is picked before choosing.
        theme.Pick(theme.Lines.First(l => l.IsRow && l.Song is not null));
        theme.ChooseCommand.Execute(null);
        theme.PickChoice(theme.Choices.Single());
        theme.UseChoiceCommand.Execute(null);
        theme.SetFightGameCommand.Execute(null);
        theme.SetBoxHiddenCommand.Execute(null);
        theme.SaveCommand.Execute(null);

        // Read back from disk: the single entry, the fight choice "game" and the song box off,
        // while UsedBy lists the theme for the file.
        var saved = MusicThemeLibrary.Read(theme.Item.Folder)!;
        Assert.Equal("anthem.mp3", saved.Entries.Values.Single());
        Assert.Equal("game", saved.Fight);
        Assert.False(saved.SongBox);
        Assert.Contains("MY MUSIC", MusicFileLibrary.UsedBy(main.Home, "anthem.mp3"));
    });

    [Fact]
    public void Theme_names_are_needed_and_never_another_themes() => Ui(() =>
    {
        var main = Window(out _);
        var home = main.Home;
        var menus = MenuThemeLibrary.Create(home, "ONE");
        Assert.NotNull(MenuThemeLibrary.CheckName(home, "  "));
        // Names clash regardless of case; passing the theme itself lets it keep its own name;
        // FreeName adds " 2".
        Assert.NotNull(MenuThemeLibrary.CheckName(home, "one"));
        Assert.Null(MenuThemeLibrary.CheckName(home, "one", menus));
        Assert.Equal("ONE 2", MenuThemeLibrary.FreeName(home, "ONE"));

        // A video theme may take the name ONE beside the menu theme, so each kind keeps its own
        // names, and the music check still finds ONE free.
        VideoThemeLibrary.Create(home, "ONE", null);
        Assert.NotNull(VideoThemeLibrary.CheckName(home, "One"));
        Assert.Null(MusicThemeLibrary.CheckName(home, "ONE"));
    });

    /// <summary>The pixels of a drawn place's box.</summary>
    private static IEnumerable<int> Inside(MenuDrawn drawn, string piece)
    {
        // The first box for the piece is used; the casts cut its float corners to whole pixels,
        // the far edges are left out, and each pixel is read at y * W + x.
        var box = drawn.Boxes.First(b => b.Place.Piece == piece);
        for (var y = (int)box.Y0; y < (int)box.Y1; y++)
            for (var x = (int)box.X0; x < (int)box.X1; x++)
                yield return drawn.Pixels[y * drawn.W + x];
    }
}
