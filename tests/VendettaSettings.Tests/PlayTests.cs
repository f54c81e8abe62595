/*
 * Drives MainViewModel against a folder from Stand.Folder, using a stub game and stub opener set
 * up through environment variables. The first test runs on the UI through Stand.OnUi. Picking a
 * project saves it to settings, and Play starts the game with that project. A second start is
 * refused while the game runs, and an early failing exit leaves a message pointing at the error
 * log. The second test checks the version and the paths sent to the opener.
 */
using VendettaSettings.Services;
using VendettaSettings.ViewModels;

namespace VendettaSettings.Tests;

public class PlayTests
{
    [Fact]
    public void Play_remembers_the_pick_starts_the_game_on_it_and_notices_an_early_exit() => Stand.OnUi(() =>
    {
        var folder = Stand.Folder(built: true);
        var main = new MainViewModel(folder, readOnly: false);
        main.Projects.Selected = main.Projects.Choices.First(c => c.Key == "Sample");
        Assert.Equal("Sample", GameSettings.LoadProject(folder.SettingsPath));

        // A started process inherits these variables, so they reach the stub game.
        Environment.SetEnvironmentVariable("STUB_GAME_SECONDS", "2");
        main.PlayCommand.Execute(null);
        Assert.True(main.GameRunning);
        Assert.Equal("The game is already running.", folder.Play("", out _));
        // Pumping lets the command and the game finish before the stub's log is read.
        Stand.Pump(() => !main.PlayCommand.IsRunning && !GameFolder.IsGameRunning());
        Assert.Contains("--project Sample", File.ReadAllText(Path.Combine(folder.LogsPath, "game-stub.log")));

        Environment.SetEnvironmentVariable("STUB_GAME_EXIT", "3");
        main.PlayCommand.Execute(null);
        Stand.Pump(() => !main.PlayCommand.IsRunning);
        // The variable is cleared so that later runs do not inherit the failing exit.
        Environment.SetEnvironmentVariable("STUB_GAME_EXIT", null);
        Assert.Equal("The game closed while starting: see logs\\game.log.err", main.Message);
        Assert.Contains("told to fail", File.ReadAllText(Path.Combine(folder.LogsPath, "game.log.err")));
    });

    [Fact]
    public void About_shows_the_version_and_opens_the_licence_and_the_folder()
    {
        var folder = Stand.Folder(built: true);
        var opened = Path.Combine(Stand.Temp(), "xdg-open-stub.log");
        Environment.SetEnvironmentVariable("TMPDIR", Path.GetDirectoryName(opened));
        var path = Environment.GetEnvironmentVariable("PATH");
        // The stub directory goes first on the ':'-separated PATH, so its opener runs. PATH is
        // restored right after the two commands.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stand.Repo, "stubs", "game-exe") + ":" + path);
        var main = new MainViewModel(folder, readOnly: true);
        main.OpenLicenceCommand.Execute(null);
        main.OpenFolderCommand.Execute(null);
        Environment.SetEnvironmentVariable("PATH", path);
        Environment.SetEnvironmentVariable("TMPDIR", null);

        Assert.Equal("v0.1.0", main.Version);
        // Opening happens outside the test, so the test polls for up to 100 × 50 ms = 5 s until
        // both lines are written.
        for (int i = 0; i < 100 && !(File.Exists(opened) && File.ReadAllLines(opened).Length == 2); i++) Thread.Sleep(50);
        // The path is the text after "open: " on each line. Sorting the paths makes the order of
        // the two openings irrelevant.
        Assert.Equal([folder.Root, Path.Combine(folder.Data, "source", "LICENSE")],
            File.ReadAllLines(opened).Select(l => l[(l.IndexOf("open: ") + 6)..]).Order());
    }
}
