/*
 * Imports two theme packages through the Share dialog of one MainViewModel, the way the import
 * page does: OpenImport, then ConfirmCommand, then the dialog is set back to None. A menu theme is
 * imported and looked for on the Menus page, then a video theme is imported and looked for on the
 * Videos page and in Video files. The video theme is then imported twice more, first keeping both
 * and then replacing, to show that its videos are shared rather than copied. It returns 0 only
 * when no check failed, and refuses to run unless ALROVIO_HOME is set, since the imports write
 * into the home folder.
 */
using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

/// <summary>
/// Checks the two theme imports against the places they land: a menu theme on the
/// Menus page, a video theme on the Videos page (its videos into Video files, each
/// once) — and re-importing either replaces it there, never a second copy.
/// </summary>
public static class ThemeImportTest
{
    /// <summary>
    /// Failure count shared by Run and Check, reset at the start of each run.
    /// </summary>
    private static int fails;

    /// <summary>menusZip is a menu theme package, videosZip a video theme package</summary>
    public static async Task<int> Run(string menusZip, string videosZip)
    {
        fails = 0;
        var main = new MainViewModel(ToolHome.Find());
        var home = main.Home;
        // Stops before any import touches the home folder.
        if (Environment.GetEnvironmentVariable("ALROVIO_HOME") == null)
        {
            Console.WriteLine("FAIL  run it with ALROVIO_HOME set to a scratch folder, never the kit's own");
            return 1;
        }

        // the menu theme first
        main.Share.OpenImport(menusZip);
        // An empty Error means the package was read without complaint.
        Check(main.Share.IsImport && main.Share.Error.Length == 0,
              $"Import: {main.Share.Title} ({main.Share.ImportLine}) {main.Share.Error}");
        foreach (var c in main.Share.Contents) Console.WriteLine("        " + c.Key + ": " + c.Value.Replace('\n', ' '));
        Check(main.Share.Contents.Any(c => c.Key == "Menu theme")
              && main.Share.Contents.All(c => c.Key != "Wrestlers"),
              "it says it is a menu theme (no wrestlers or moves lines)");
        Console.WriteLine("        " + main.Share.ImportHint);
        await main.Share.ConfirmCommand.ExecuteAsync(null);
        Console.WriteLine("        " + main.Share.Title + ": " + main.Share.DoneLine);
        var menus = MenuThemeLibrary.List(home);
        // Exactly one menu theme, with a source and at least one changed screen; a home that
        // already held a menu theme fails here.
        bool landed = menus.Count == 1 && menus[0].From != null && menus[0].ScreensChanged > 0;
        Check(landed, $"on the Menus page: {menus.FirstOrDefault()?.Name}, " +
            $"{DownloadLibrary.Tag(menus.FirstOrDefault()?.From, menus.FirstOrDefault()?.Author)}, {menus.FirstOrDefault()?.ScreensChanged} screens changed");

        // then the video theme
        if (!VideoFfmpeg.Ready(main.Link)) { Console.WriteLine("FFmpeg: " + VideoFfmpeg.Problem); return 1; }
        // Closes the previous dialog before the next import opens one.
        main.Share.Dialog = ShareViewModel.Kind.None;
        main.Share.OpenImport(videosZip);
        foreach (var c in main.Share.Contents) Console.WriteLine("        " + c.Key + ": " + c.Value.Replace('\n', ' '));
        // A video theme's contents line starts with its video count, so "7:" means seven videos.
        Check(main.Share.Contents.Any(c => c.Key == "Video theme" && c.Value.StartsWith("7:")),
              "it says it is a video theme of 7 videos");
        await main.Share.ConfirmCommand.ExecuteAsync(null);
        Console.WriteLine("        " + main.Share.Title + ": " + main.Share.DoneLine);
        main.Share.Dialog = ShareViewModel.Kind.None;
        var videos = VideoThemeLibrary.List(home);
        var files = VideoFileLibrary.List(home, main.Link);
        bool landed2 = videos.Count == 1 && videos[0].From != null && videos[0].Entries.Count == 7;
        Check(landed2, $"on the Videos page: {videos.FirstOrDefault()?.Name}, " +
            $"{DownloadLibrary.Tag(videos.FirstOrDefault()?.From, videos.FirstOrDefault()?.Author)}, {videos.FirstOrDefault()?.Entries.Count} videos");
        // Seven theme entries resolve to four files in Video files, each with its Info read.
        Check(files.Count == 4 && files.All(f => f.Info != null),
              "its videos in Video files: " + string.Join(", ", files.Select(f => f.Name)));
        Check(VideoThemeLibrary.Checks(home, main.Link!, videos[0]).Count == 0, "its checks: all OK");
        main.OpenVideoTheme(videos[0]);
        // ChangedText counts the seven changed entries.
        Check(main.VideoTheme.ChangedText == "Changed · 7", "opened: " + main.VideoTheme.Name + " · " + main.VideoTheme.ChangedTag);
        main.CloseVideoTheme();

        // a second import of it: Keep both, then Replace (the theme's videos are already
        // there — the same files used by each)
        main.Share.OpenImport(videosZip);
        // Importing the same package again must be recognised as already present.
        Check(main.Share.HasExisting, $"again: \"{main.Share.ExistingText}\"; replace says \"{main.Share.ReplaceHint}\"");
        // Keep both adds a second theme, while Video files stays at four because the same files
        // are used again.
        main.Share.KeepBoth = true;
        await main.Share.ConfirmCommand.ExecuteAsync(null);
        main.Share.Dialog = ShareViewModel.Kind.None;
        videos = VideoThemeLibrary.List(home);
        bool onlyOne = videos.Count == 2 && VideoFileLibrary.List(home, main.Link).Count == 4;
        Check(onlyOne, $"kept both: {string.Join(", ", videos.Select(v => v.Name))}; Video files still {VideoFileLibrary.List(home, main.Link).Count} (the same files used again)");
        main.Share.OpenImport(videosZip);
        // Replace brings the themes back to one, with still four files and all its checks passing.
        main.Share.KeepBoth = false;
        await main.Share.ConfirmCommand.ExecuteAsync(null);
        main.Share.Dialog = ShareViewModel.Kind.None;
        videos = VideoThemeLibrary.List(home);
        files = VideoFileLibrary.List(home, main.Link);
        bool replaced = videos.Count == 1 && files.Count == 4
                        && VideoThemeLibrary.Checks(home, main.Link!, videos[0]).Count == 0;
        Check(replaced, $"replaced: {string.Join(", ", videos.Select(v => v.Name))}; Video files {files.Count}, its checks clean");
        // The replace must touch only video themes, leaving the one menu theme in place.
        Check(MenuThemeLibrary.List(home).Count == 1, "the menu theme untouched by the video theme's replace");

        Console.WriteLine(fails == 0 ? "theme import: all ok" : $"theme import: {fails} failed");
        return fails == 0 ? 0 : 1;
    }

    /// <summary>
    /// One line per check; a failure only adds to fails and never stops the run.
    /// </summary>
    private static void Check(bool ok, string what)
    {
        Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
        if (!ok) fails++;
    }
}
