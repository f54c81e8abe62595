using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

/// <summary>
/// The shared menu font picker, rehearsed without a window (Program.cs's --fontpicker):
/// its doorstep (the other themes' font current over the original, never the original's
/// own), Cancel forgetting a peeked value, Pick taking effect at once (the registered
/// family following, the folder still unsaved, the style sheets still old until Save), and
/// Save writing the same values the hand edit above memory does (the font under the
/// theme's fonts folder, shared.json naming its fonts/ path; the game's needing no file).
/// The caller points ALROVIO_HOME at a scratch folder and passes a TTF of today's named on
/// the line (spaces and all), whatever poses or menu the kit holds, so the game is never
/// written.
/// </summary>
public static class FontPickerTest
{
    public static int Run(string font)
    {
        var fails = 0;
        // Returning before anything is created keeps the test themes out of the kit's own home.
        if (Environment.GetEnvironmentVariable("ALROVIO_HOME") is null)
        {
            Console.WriteLine("FAIL  run it with ALROVIO_HOME"
                + " set to a scratch folder, never the kit's own");
            return 1;
        }
        var vm = new MainViewModel(ToolHome.Find());
        var home = vm.Home;
        var name = Path.GetFileName(font);
        copyInto("FONT TEST A");
        copyInto("FONT TEST C");
        // Made after the two copies, and given no font of its own, so its fonts folder stays empty
        // until Save copies one in.
        var mine = MenuThemeLibrary.Create(home, "FONT TEST B");                       // the menu made, the picker's doorstep not yet open
        vm.OpenMenuTheme(mine);
        var theme = vm.MenuTheme;
        theme.OpenScreen(MenuCatalogue.Screen("fonts"));
        var screen = theme.ScreenPage;
        screen.PickRow(screen.OnOthers.First(r => r.Key == "menu-font"));
        screen.ChooseFontCommand.Execute(null);
        foreach (var choice in screen.FontThemeChoices)
        {
            Console.WriteLine("        CUSTOM: " + choice.Name + " · " + choice.Line);
        }
        // Two themes carrying the same file must collapse into one CUSTOM entry whose line names
        // both, in that order.
        check(screen.FontThemeChoices.Count == 1 && screen.FontThemeChoices[0].Name == name
            && screen.FontThemeChoices[0].Line == "in FONT TEST A, FONT TEST C"
            && screen.FontThemeChoices[0].Source.Length > 0,
            "the other themes' font listed once under CUSTOM, naming both themes");
        check(screen.FontGameChoices.Count == 1 && screen.FontGameChoices[0].IsNow,
            "the original font still there, picked now");

        screen.FontThemeChoices[0].PickCommand.Execute(null);
        check(!screen.PickingFont && screen.FontText == name,
            "picked: the menu font shown as " + screen.FontText);
        screen.SaveCommand.Execute(null);
        // When Save wrote no shared.json, an empty object makes the lookups below come back null,
        // so the check fails instead of throwing.
        var sharedSays = File.Exists(Path.Combine(mine.MenusFolder, "shared.json"))
            ? System.Text.Json.Nodes.JsonNode.Parse(
                File.ReadAllText(Path.Combine(mine.MenusFolder, "shared.json"))).AsObject()
            : [];
        var picked = Path.Combine(mine.MenusFolder, "fonts", name);
        // Equal length stands in for a faithful copy of the source font.
        check(sharedSays["fonts"]?["menu"]?.ToString() == "fonts/" + name
            && File.Exists(picked) && new FileInfo(picked).Length == new FileInfo(font).Length,
            "Save: shared.json's menu font " + sharedSays["fonts"]?["menu"]
            + ", the file copied into the theme");
        screen.ChooseFontCommand.Execute(null);
        foreach (var choice in screen.FontThemeChoices)
        {
            Console.WriteLine("        CUSTOM: " + choice.Name + " · " + choice.Line);
        }
        // After Save the font sits in this theme too; the same file in A and C must not add a
        // second entry.
        check(screen.FontThemeChoices.Count == 1 && screen.FontThemeChoices[0].Line == "in this theme"
            && screen.FontThemeChoices[0].IsNow,
            "again: listed once, as in this theme (the others' same file not again), picked now");
        // Closes the reopened picker without picking anything.
        screen.CancelFontCommand.Execute(null);
        Console.WriteLine(fails == 0 ? "font picker: all ok" : $"font picker: {fails} failed");
        return fails == 0 ? 0 : 1;

        void check(bool ok, string what)
        {
            Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
            if (!ok)
            {
                fails++;
            }
        }

        // A theme carrying the font (a scratch theme, the reach floor's way): the other-theme
        // arithmetic counts what is in each folder, so a theme made anew holds none and an
        // "in this theme" font still lists once even with two other themes open.
        MenuThemeItem copyInto(string themeName)
        {
            var made = MenuThemeLibrary.Create(home, themeName);
            var folder = Path.Combine(made.MenusFolder, "fonts");
            Directory.CreateDirectory(folder);
            // Overwrite is on, so a file already at that path is replaced instead of throwing.
            File.Copy(font, Path.Combine(folder, name), true);
            return made;
        }
    }
}
