/*
 * Runs the galleries page of a menu theme through one scripted pass and prints ok or FAIL for each
 * check. Paths from environment variables supply an upright picture, a wide picture and an
 * optional stop point. The pass replaces photos, builds thumbnails, toggles the cut-out, adds
 * photos, undoes and redoes, and saves. It then reads back the written JSON, the PNG alpha values
 * and the exported mod, and ends with a reset. The steps build on each other, so the slot numbers
 * and the expected counts only hold if they run in this order.
 */
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

/// <summary>
/// EXTRAS' galleries tab, end to end: the 24 tiles with their thumbnails, a picture
/// made from the chosen photo, the tickbox of a cut-out (game's and own), a thumbnail
/// made from the box, and the save written as the game reads it.
/// </summary>
internal static class MenuGalleriesTest
{
    /// <summary>
    /// Static and never reset, so a second Run in the same process adds its failures to the first
    /// run's count.
    /// </summary>
    private static int _failed;
    private static void Check(bool ok, string what) { Console.WriteLine((ok ? "ok  " : "FAIL") + "  " + what); if (!ok) _failed++; }

    /// <summary>
    /// When ALROVIO_GAL_STOP names a step, Run returns right after that step's checks and leaves
    /// the page as it stands, ready to be looked at.
    /// </summary>
    public static async Task Run(MenuThemeViewModel theme)
    {
        // An empty wait runs every step, and an unset up or wide becomes an empty path.
        string wait = Environment.GetEnvironmentVariable("ALROVIO_GAL_STOP") ?? "";
        string up = Environment.GetEnvironmentVariable("ALROVIO_GAL_UP") ?? "";
        string wide = Environment.GetEnvironmentVariable("ALROVIO_GAL_WIDE") ?? "";
        var page = theme.GalleriesPage;
        // Until gives up silently after its timeout, so the Check that follows is what reports a
        // load that never finished.
        await Until(() => page.Slots.All(s => s.Picture != null));
        Check(page.Slots.Count == 24 && page.Slots.All(s => s.Picture != null),
              "24 slots, each with the original thumbnail");
        await Until(() => page.ScreenPicture != null);
        Check(page.ScreenPicture != null, "the photo drawn");
        Check(page.Tabs.Select(t => t.Name).SequenceEqual(["CHOOSE GALLERY", "CHOOSE PHOTO", "GALLERIES"]),
              "EXTRAS' three tabs");

        if (wait == "page") return;
        if (wait is "zoom" or "zoomacross")
        {
            // "zoom" shows slot 0 and "zoomacross" shows slot 1, each through the second shown
            // mode, then waits two seconds so the result stays on screen.
            page.PickSlot(wait == "zoom" ? 0 : 1);
            page.PickShown(1);
            await Task.Delay(2000);
            return;
        }

        page.PickSlot(0);
        Check(!page.CanToggleCut && page.UseGameCut, "the tickbox: off limits on the original own thumbnail");
        await page.AskReplaceCommand.ExecuteAsync(null);
        page.ChooseFile(up);
        Check(page.CanUse && !page.ChosenAcross && page.NewPreview != null, "Replace: an upright file, shown upright");
        if (wait == "replace") return;
        await page.UseThisCommand.ExecuteAsync(null);
        Check(page.Dirty && page.Slots[0].IsChanged && page.ThumbText == "Made from the photo" && page.PictureText.Contains("× 1800"),
              $"used: {page.PictureText}, thumbnail {page.ThumbText}");

        page.PickSlot(2);
        await page.AskReplaceCommand.ExecuteAsync(null);
        page.ChooseFile(wide);
        Check(page.ChosenAcross && page.ShownText.Length > 0, "Replace: a wide file, shown across");
        if (wait == "wide") return;
        await page.UseThisCommand.ExecuteAsync(null);
        Check(page.ShownText.StartsWith("Across"), page.ShownText);

        page.PickSlot(3);
        await page.AskReplaceCommand.ExecuteAsync(null);
        string bad = Path.Combine(Path.GetTempPath(), "alrovio-broken-picture.png");
        // A text file with a .png name, so that decoding fails and the page has to raise a
        // warning.
        File.WriteAllText(bad, "not a picture");
        page.ChooseFile(bad);
        Check(!page.CanUse && page.HasWarning, $"Replace: a broken file: {page.ChosenWarning}");
        if (wait == "bad") return;
        page.CancelReplaceCommand.Execute(null);
        Check(!page.Slots[3].IsChanged, "cancelled: nothing changed");

        page.PickSlot(0);
        await page.AskThumbCommand.ExecuteAsync(null);
        // The left edge is kept before the move so the check can see that MoveBox(12, 8) pushed
        // the box right.
        double left = page.BoxLeft;
        page.MoveBox(12, 8);
        Check(page.BoxLeft > left && page.ThumbPreview != null, "the thumbnail's box moved");
        if (wait == "thumb") return;
        await page.UseThumbCommand.ExecuteAsync(null);

        page.PickSlot(2);
        await page.AskThumbCommand.ExecuteAsync(null);
        page.MakeOwnCommand.Execute(null);
        page.ChooseOwn(up);
        Check(page.CanUseThumb, "an own thumbnail chosen");
        if (wait == "own") return;
        await page.UseThumbCommand.ExecuteAsync(null);
        Check(page.ThumbText == "Own picture", page.ThumbText);

        page.PickSlot(0);
        await page.AskThumbCommand.ExecuteAsync(null);
        page.CutAsNoneCommand.Execute(null);
        if (wait == "cutnone") return;
        await page.UseThumbCommand.ExecuteAsync(null);
        Check(page.ThumbText == "Made from the photo" && !page.UseGameCut && page.CanToggleCut, "the box, no cut-out");
        // Each setter is followed by a poll, so a change that lands later is still seen before the
        // check.
        page.UseGameCut = true;
        await Until(() => page.UseGameCut);
        Check(page.UseGameCut, "the tickbox: the original cut-out on again");
        page.UseGameCut = false;
        await Until(() => !page.UseGameCut);
        Check(!page.UseGameCut, "the tickbox: off again");

        page.PickSlot(2);
        await page.AskThumbCommand.ExecuteAsync(null);
        Check(page.ThumbOwn && !page.CutNone, "an own picture opens as own, the original cut-out");
        // ALROVIO_GAL_CUT may name a picture with see-through corners. The alpha check on
        // 3-thumb.png further down expects its corner to be clear.
        page.ChooseOwn(Environment.GetEnvironmentVariable("ALROVIO_GAL_CUT") ?? up);
        page.CutAsNoneCommand.Execute(null);
        await page.UseThumbCommand.ExecuteAsync(null);
        Check(page.ThumbText == "Own picture" && !page.UseGameCut && page.CanToggleCut, "an own picture, no cut-out");
        page.UseGameCut = true;
        await Until(() => page.UseGameCut);
        page.UseGameCut = false;
        await Until(() => !page.UseGameCut);
        Check(!page.UseGameCut, "the tickbox on an own picture, there and back");

        page.AskAddCommand.Execute(null);
        // Slots 0 and 2 are already changed, so the free slots come first. Numbers are one-based,
        // giving 2 for slot index 1 and 4 for index 3. Four new photos plus the two changed slots
        // make six, and one Undo takes back the whole add, leaving two.
        var several = new[] { up, up, up }.Concat([wide]).ToList();
        page.ChooseAdd(several);
        Check(page.AddRows.Count == 4 && page.AddRows[0].Number == 2 && page.AddRows[1].Number == 4,
              $"Add photos: slots {string.Join(", ", page.AddRows.Select(r => r.Number))}");
        if (wait == "add") return;
        await page.UseAddCommand.ExecuteAsync(null);
        Check(page.Slots.Count(s => s.IsChanged) == 6, $"added: {page.Slots.Count(s => s.IsChanged)} changed");
        page.UndoCommand.Execute(null);
        Check(page.Slots.Count(s => s.IsChanged) == 2, "Undo");
        page.RedoCommand.Execute(null);
        Check(page.Slots.Count(s => s.IsChanged) == 6, "Redo");

        page.PickShown(2);
        await Task.Delay(1500);
        if (wait == "grid") return;
        // The shown mode is set back to the first one before saving.
        page.PickShown(0);
        page.SaveCommand.Execute(null);
        string menus = page.Item.MenusFolder;
        // The save is keyed by girl ("deja"), then by the one-based slot number as a string.
        var file = JsonNode.Parse(File.ReadAllText(Path.Combine(menus, "galleries.json")))!.AsObject();
        Check(page.Dirty == false && file["deja"]?.AsObject().Count == 6, $"saved: {file["deja"]?.AsObject().Count} photos in the file");
        // "1" is slot 0, which used the upright file, and "3" is slot 2, which used the wide file.
        Check(file["deja"]?["1"]?["shown"]?.GetValue<string>() == "upright" && file["deja"]?["3"]?["shown"]?.GetValue<string>() == "across",
              "upright and across written");
        Check(File.Exists(Path.Combine(menus, "galleries", "deja", "1.png")) && File.Exists(Path.Combine(menus, "galleries", "deja", "1-thumb.png")), "the pictures written");
        // Slot 0 was set to no cut-out. "2" came from the add and keeps the game's cut-out, so it
        // has no "cut" key.
        Check(file["deja"]?["1"]?["cut"]?.GetValue<string>() == "none" && file["deja"]?["2"]?["cut"] == null,
              "the cut-out written only where it is none");
        // Decodes a written PNG into row-major pixels of width w, so (x, y) is p[y * w + x]. It
        // returns the top byte as alpha, where 255 is solid and 0 is clear.
        int Cor(string file, int x, int y) { var (p, w, _) = MenuGalleries.Decode(File.ReadAllBytes(Path.Combine(menus, "galleries", "deja", file)))!.Value; return (p[y * w + x] >> 24) & 0xFF; }
        Check(Cor("1-thumb.png", 0, 0) == 255 && Cor("1-thumb.png", 0, 287) == 255, "no cut-out: the corners solid");
        Check(Cor("3-thumb.png", 0, 0) == 0 && Cor("3-thumb.png", 104, 144) == 255,
              "an own cut-out: its clear corner clear, its middle solid");
        // Any one of three edge samples being see-through is enough to pass.
        Check(Cor("2-thumb.png", 0, 0) == 0 || Cor("2-thumb.png", 0, 144) < 255 || Cor("2-thumb.png", 2, 0) < 255,
              "the original cut-out: an edge see-through");
        Check(page.Item.ChangesByScreen.GetValueOrDefault("galleries") == 6, "the tile's count");
        Check(File.Exists(Path.Combine(menus, "galleries", "deja", "_3-own.png")), "an own picture's original kept");
        // Builds the mod from the theme. The own picture's kept original, prefixed with "_", must
        // stay out of the file list.
        var (json, files) = MenuThemeLibrary.Mod(page.Item, "test/galleries", "test", "1.0.0");
        Check(!files.Any(f => f.path.Contains("_3-own")), "the original isn't exported");
        Check(json["menus"]?["galleries"]?.GetValue<string>() == "menus/galleries.json" && files.Any(f => f.path == "menus/galleries/deja/1.png"),
              "the mod carries them");
        if (wait == "changed") { page.PickSlot(0); await Task.Delay(1500); return; }

        // Returning slot 1 to the game's photo should make the next save remove 2.png. The check's
        // message lists the folder, the dirty flag and the main message to help when it fails.
        page.PickSlot(1);
        await page.BackToGameCommand.ExecuteAsync(null);
        Check(!page.Slots[1].IsChanged, "one back to original");
        page.SaveCommand.Execute(null);
        Check(!File.Exists(Path.Combine(menus, "galleries", "deja", "2.png")),
              $"its file taken away ({string.Join(" ", Directory.GetFiles(Path.Combine(menus, "galleries", "deja")).Select(Path.GetFileName))}; dirty {page.Dirty}; {page.MainForTest.Message})");
        // Switches to another girl and back. The last slot's thumbnail appearing is taken as the
        // sign that loading finished.
        page.PickGirl(1);
        await Until(() => page.Slots[23].Picture != null);
        Check(!page.AnyChanged, "T'AI: nothing changed");
        page.PickGirl(0);
        await Until(() => page.Slots[23].Picture != null);
        // Deletes slot index 2's picture, then builds a fresh view model over the same item so
        // that it has to notice the missing file.
        File.Delete(Path.Combine(menus, "galleries", "deja", "3.png"));
        var again = new MenuGalleriesViewModel(page.MainForTest, theme, page.Item);
        again.PickSlot(2);
        Check(again.ChecksFix && again.HasMissing, $"a file gone: {again.ChecksText}, {again.MissingText}");
        // After a reset and a save, the theme's galleries JSON and folder must both be gone.
        await page.DoResetCommand.ExecuteAsync(null);
        page.SaveCommand.Execute(null);
        Check(!File.Exists(Path.Combine(menus, "galleries.json")) && !Directory.Exists(Path.Combine(menus, "galleries")), "all back: the theme's gallery files gone");
        Console.WriteLine(_failed == 0 ? "galleries: all ok" : $"galleries: {_failed} failed");
    }

    private static async Task Until(Func<bool> done, int ms = 20000)
    {
        // Polls every 25 ms, at most ms / 25 times (800 for the default, about 20 seconds). It
        // stops early once done returns true and returns without error on timeout.
        for (int i = 0; i < ms / 25 && !done(); i++) await Task.Delay(25);
    }
}
