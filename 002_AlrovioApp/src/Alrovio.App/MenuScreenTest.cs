using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

/// <summary>
/// `alrovio --menu-screens PROJECT OUTFOLDER [SCREEN...]` -- draws each of the game's menus as a 640x480 PNG the way the theme designer shows it
/// (the pictures, and the words from the game's own tables in their own writing), written {screen}.png.
/// No SDK anywhere: the clip data is straight out of the game, the way the menu module's renderer reads it.
/// </summary>
public static class MenuScreenTest
{
    /// <summary>
    /// Draws the named screens, or every screen in the layout when none are given, and returns 1
    /// before writing anything if no recomp link is found.
    /// </summary>
    public static int Run(string outFolder, string[] screens)
    {
        var vm = new MainViewModel(ToolHome.Find());
        if (vm.Link is null) { Console.WriteLine("FAIL  not linked to the recomp"); return 1; }
        var palettes = new MenuGamePictures(vm.Link.OpenGame());
        Directory.CreateDirectory(outFolder);
        // Several places share a screen, so Distinct leaves each screen drawn and written once.
        var wanted = screens.Length > 0 ? screens : MenuLayout.Places.Select(p => p.Screen).Distinct().ToArray();
        foreach (var screen in wanted)
        {
            // Only counted for the report line; "from" lists the screens those places come from.
            var list = MenuScreenDraw.Places(screen, false);
            var pixels = MenuScreenDraw.Draw(palettes, screen);
            var at = Path.Combine(outFolder, screen + ".png");
            PngFile.Write(at, pixels, 640, 480);
            Console.WriteLine($"{screen}: {list.Count(p => !p.IsWord)} pictures, {list.Count(p => p.IsWord)} words (from {string.Join(" ", list.Select(p => p.Screen).Distinct())}) -> {at}");
        }
        return 0;
    }
}
