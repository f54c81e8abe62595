using System.Text.Json.Nodes;
using System.Windows.Input;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.App.Views;
using Alrovio.Core.MoveFormat;
using Alrovio.StandIn;
using Avalonia.Logging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.Tests;

/// <summary>The window's own jobs: pages and sides, the settings, linking the recomp; through MainViewModel as the window makes it.</summary>
[Collection("ToolHome")]
public class ShellTests
{
    /// <summary>The window's view model over a scratch home; with a stand-in recomp when linked.</summary>
    private static MainViewModel Window(bool linked, out string root)
    {
        root = Path.Combine(Path.GetTempPath(), "alrovio-shell-" + Guid.NewGuid().ToString("N"));
        StandInGame.Write(Path.Combine(root, "recomp"));
        // Setting the variable to null removes it, so an unlinked window starts on LinkedPage even
        // though a recomp exists on disk under root.
        Environment.SetEnvironmentVariable("ALROVIO_RECOMP", linked ? Path.Combine(root, "recomp") : null);
        Environment.SetEnvironmentVariable("ALROVIO_HOME", Path.Combine(root, "home"));
        return new MainViewModel(ToolHome.Find());
    }

    [Fact]
    public void The_window_opens_on_wrestlers_and_the_build_side_comes_back_to_its_last_page()
    {
        var main = Window(true, out _);
        Assert.Equal(MainViewModel.RosterPage, main.PageIndex);
        Assert.True(main.IsBuildSide && main.IsWrestlersKind && main.IsWrestlersParts);

        main.ShowFlyInsCommand.Execute(null);
        Assert.True(main.IsArenasKind && main.IsArenasParts && main.IsFlyInsNav && !main.IsWrestlersKind);

        main.ShowProjectsSideCommand.Execute(null);
        Assert.True(main.IsProjectsSide && !main.IsBuildSide);

        main.ShowBuildSideCommand.Execute(null);
        Assert.Equal(MainViewModel.FlyInsPage, main.PageIndex);
    }

    [Fact]
    public void Settings_are_kept_in_alrovio_json()
    {
        var main = Window(true, out var root);
        main.AuthorDraft = "Ann";
        main.ConfirmAuthorCommand.Execute(null);
        Assert.False(main.NeedsAuthor);
        main.SettingsAuthor = "Bea";
        main.PreviewAsText = "Stick figures";
        main.RingText = "Lines";
        // Each setting is written as it is set, with no save command. The file stores the chosen
        // texts in lower case and the arena as its index in ArenaNames.
        main.SettingsArena = MainViewModel.ArenaNames[1];

        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "home", "alrovio.json")))!;
        Assert.Equal("Bea", (string?)saved["author"]);
        Assert.Equal("stick figures", (string?)saved["previewAs"]);
        Assert.Equal("lines", (string?)saved["previewRing"]);
        Assert.Equal(1, (int?)saved["previewArena"]);

        // A blank author is refused: a problem text is set and Author keeps Bea.
        main.SettingsAuthor = "  ";
        Assert.NotEqual("", main.SettingsAuthorProblem);
        Assert.Equal("Bea", main.Author);
    }

    [Fact]
    public void Linking_refuses_a_folder_that_is_not_the_recomp()
    {
        var main = Window(false, out var root);
        Assert.Equal(MainViewModel.LinkedPage, main.PageIndex);

        main.Linked.Pick(Path.Combine(root, "home"));
        Assert.False(main.IsLinked);
        Assert.True(main.Linked.ShowProblem);

        main.Linked.Pick(Path.Combine(root, "recomp"));
        Assert.True(main.IsLinked);
        Assert.Equal(Path.Combine(root, "recomp"), main.Home.RecompFolder);
    }

    /// <summary>What Avalonia logs while the window is up (a missing resource, a binding that can't be made).</summary>
    private sealed class Logged : ILogSink
    {
        /// <summary>
        /// Each warning or worse, formatted with its area, template, values and source, so the
        /// failing Assert.Empty prints what went wrong.
        /// </summary>
        public readonly List<string> Entries = [];
        /// <summary>
        /// Only Warning and above reach Log, so information and debug messages never fail the test.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning;
        /// <summary>
        /// The overload without values forwards with an empty array, so both paths go through the
        /// one filter.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Log(level, area, source, messageTemplate, []);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] values)
        {
            // a binding path that meets a null on its way (an editor not open yet, nothing selected) is no fault
            if (!values.Contains("Value is null.")) Entries.Add($"[{area}] {messageTemplate} {string.Join(" | ", values)} ({source})");
        }
    }

    /// <summary>
    /// Fills the home with one of each library item so every list has a row. It then shows
    /// MainWindow with a log sink attached, runs every Show…Command and opens every editor, and
    /// fails if Avalonia logged any warning.
    /// </summary>
    [Fact]
    public void Every_page_opens_in_the_window_with_the_resources_its_views_ask_for() =>
        Headless.Session.Dispatch(async () =>
        {
            var main = Window(true, out _);
            var (home, game) = (main.Home, main.Link!.OpenGame());
            // One item of each kind is made here so that list.Rows[0] below exists for every
            // editor.
            WorkLibrary.CreateFromGame(home, game, new Catalog(game), Spec.Endings(game), 0, "MY MOVE");
            RosterLibrary.Create(home, WrestlerLibrary.CreateFromGame(home, game, 0, "MY PROFILE", "test"), "test", "MY WRESTLER");
            ArenaLibrary.CreateOnGame(home, 0, "MY ARENA");
            MenuThemeLibrary.Create(home, "MY MENUS");
            VideoThemeLibrary.Create(home, "MY VIDEOS", null);
            MusicThemeLibrary.Create(home, "MY MUSIC", null);
            FlyInLibrary.Create(home, "MY FLY-IN", FlyInPath.Empty(), "");
            SoundSetLibrary.Create(home, "MY SOUNDS", GameSoundSets.Pieces(10), GameArenas.Name(10));
            var logged = new Logged();
            // Logger.Sink is global to Avalonia, so the finally block resets it even when an
            // assertion fails.
            Logger.Sink = logged;
            try
            {
                var window = new MainWindow { DataContext = main };
                window.Show();
                // Reflection takes every public property named Show…Command, so a page added later
                // is covered without changing the test; async commands are awaited.
                foreach (var show in typeof(MainViewModel).GetProperties().Where(p => p.Name.StartsWith("Show") && p.Name.EndsWith("Command")))
                {
                    if (show.GetValue(main) is IAsyncRelayCommand run) await run.ExecuteAsync(null);
                    else ((ICommand)show.GetValue(main)!).Execute(null);
                    // RunJobs drains queued dispatcher work and UpdateLayout forces measure and
                    // arrange, so the page's bindings and resources are resolved, and any failure
                    // logged, before the next page.
                    Dispatcher.UIThread.RunJobs();
                    window.UpdateLayout();
                }
                // and each editor, opened from its list
                foreach (var (show, list) in new (ICommand, dynamic)[] { (main.ShowAnimationsCommand, main.Animations), (main.ShowWrestlersCommand, main.Wrestlers),
                    (main.ShowRosterCommand, main.Roster), (main.ShowArenasCommand, main.Arenas), (main.ShowFlyInsCommand, main.FlyIns),
                    (main.ShowSoundSetsCommand, main.Sounds), (main.ShowMenusCommand, main.Menus), (main.ShowVideosCommand, main.Videos), (main.ShowMusicCommand, main.Music) })
                {
                    show.Execute(null);
                    list.Selected = list.Rows[0];
                    var open = (ICommand)(list is AnimationsViewModel ? list.OpenEditorCommand : list.OpenCommand);
                    var page = main.PageIndex;
                    if (open is IAsyncRelayCommand run) await run.ExecuteAsync(null); else open.Execute(null);
                    Dispatcher.UIThread.RunJobs();
                    window.UpdateLayout();
                    // Opening an editor must move to another page; if PageIndex stayed the same,
                    // the open command did nothing.
                    Assert.NotEqual(page, main.PageIndex);
                }
                Assert.Empty(logged.Entries);
            }
            finally
            {
                Logger.Sink = null;
            }
            return true;
        }, CancellationToken.None).GetAwaiter().GetResult();
}
