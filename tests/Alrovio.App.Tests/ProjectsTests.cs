using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.StandIn;
using SkiaSharp;

namespace Alrovio.App.Tests;

/// <summary>The PROJECTS side on the stand-in game, through the view models as the window makes them.</summary>
[Collection("ToolHome")]
public class ProjectsTests
{
    /// <summary>
    /// Lock held while the two environment variables are set and MainViewModel is built, so that
    /// within this class ToolHome.Find() runs with the folders its own Window call set, not ones
    /// another call set in between.
    /// </summary>
    private static readonly object Making = new();

    /// <summary>The UI thread the view models live on, as in the window (a project's stage pictures come back to it).</summary>
    private static void Ui(Func<Task> body) =>
        Headless.Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>The window's view models over a fresh stand-in recomp and a scratch tool home.</summary>
    private static MainViewModel Window(out string root)
    {
        root = Path.Combine(Path.GetTempPath(), "alrovio-projects-" + Guid.NewGuid().ToString("N"));
        StandInGame.Write(Path.Combine(root, "recomp"));
        lock (Making)
        {
            Environment.SetEnvironmentVariable("ALROVIO_RECOMP", Path.Combine(root, "recomp"));
            Environment.SetEnvironmentVariable("ALROVIO_HOME", Path.Combine(root, "home"));
            return new MainViewModel(ToolHome.Find());
        }
    }

    /// <summary>
    /// Runs the new-project dialog as the window does: open it, type the name, confirm. It returns
    /// the same ProjectsViewModel whether or not the name was accepted, and the refusal test relies
    /// on that.
    /// </summary>
    private static async Task<ProjectsViewModel> NewProject(MainViewModel main, string name)
    {
        var vm = main.Projects;
        vm.NewProjectCommand.Execute(null);
        vm.NewProjectName = name;
        await vm.ConfirmNewProjectCommand.ExecuteAsync(null);
        return vm;
    }

    /// <summary>A mod zip of one wrestler with one attire.</summary>
    private static string WrestlerZip(string root, string id, string version)
    {
        // Builds a folder whose mod.json lists one new wrestler, wrestlers/ZIPPO, with a single
        // attire 1 holding a wrestler.json; for example, id test.zip-ronin and version 1 give the
        // folder zip-test.zip-ronin1.
        var dir = Path.Combine(root, "zip-" + id + version);
        Directory.CreateDirectory(Path.Combine(dir, "wrestlers", "ZIPPO", "attires", "1"));
        File.WriteAllText(Path.Combine(dir, "mod.json"),
            $$"""{ "name": "Zip Ronin", "id": "{{id}}", "version": "{{version}}", "author": "test", "new": { "wrestlers": ["wrestlers/ZIPPO"] } }""");
        File.WriteAllText(Path.Combine(dir, "wrestlers", "ZIPPO", "attires", "1", "wrestler.json"), """{ "profile": { "name": "Zippo" } }""");
        var zip = dir + ".zip";
        // The archive is written beside the folder as <folder>.zip, and CreateFromDirectory puts
        // the folder's contents at the archive root, so mod.json is a top-level entry.
        ZipFile.CreateFromDirectory(dir, zip);
        return zip;
    }

    /// <summary>
    /// Takes one project through its whole life: ONE is made, copied (the dialog proposes ONE
    /// COPY), the copy renamed to TWO, and TWO deleted, which leaves ONE in the list.
    /// </summary>
    [Fact]
    public void A_project_is_made_copied_renamed_and_deleted() => Ui(async () =>
    {
        var main = Window(out _);
        var vm = await NewProject(main, "ONE");
        Assert.True(vm.IsProjectShown);
        Assert.Equal("ONE", vm.ProjectName);
        // Right after creation, the project found by name under the linked recomp must have a
        // project.json in its folder.
        Assert.True(File.Exists(Path.Combine(ProjectSaver.Find(main.Link!, "ONE")!.Folder, "project.json")));

        vm.AskCopyProjectCommand.Execute(null);
        Assert.Equal("ONE COPY", vm.ManageName);
        await vm.ConfirmManageCommand.ExecuteAsync(null);
        Assert.NotNull(ProjectSaver.Find(main.Link!, "ONE COPY"));

        vm.AskRenameProjectCommand.Execute(null);
        vm.ManageName = "TWO";
        await vm.ConfirmManageCommand.ExecuteAsync(null);
        // Once renamed, the old name must no longer resolve, and the page shows the project under
        // its new name.
        Assert.Null(ProjectSaver.Find(main.Link!, "ONE COPY"));
        Assert.Equal("TWO", vm.ProjectName);

        vm.AskDeleteProjectCommand.Execute(null);
        await vm.ConfirmManageCommand.ExecuteAsync(null);
        Assert.Null(ProjectSaver.Find(main.Link!, "TWO"));
        // Deleting the shown project returns the page to the list, where ONE is still listed.
        Assert.True(vm.IsListShown);
        Assert.Contains(vm.Projects, p => p.Name == "ONE");
    });

    /// <summary>
    /// Cases: empty, original, ONE (made just before in the same home) and a/b, whose separator
    /// would nest a folder.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("original")]
    [InlineData("ONE")]
    [InlineData("a/b")]
    public void A_project_name_that_cant_be_a_folder_or_is_taken_is_refused(string name) => Ui(async () =>
    {
        var main = Window(out _);
        var vm = await NewProject(main, "ONE");
        // This second NewProject is expected to fail: the dialog stays open and shows an error
        // text instead of closing.
        await NewProject(main, name);
        Assert.True(vm.NewProjectOpen);
        Assert.NotEqual("", vm.NewProjectError);
    });

    [Fact]
    public void A_copy_is_refused_a_name_taken_in_another_case_and_a_character_a_windows_folder_cant_have() => Ui(async () =>
    {
        var main = Window(out _);
        var vm = await NewProject(main, "one");
        vm.AskCopyProjectCommand.Execute(null);
        vm.ManageName = "one";
        // CanManageName is checked as the name is typed, with no confirm: one is the existing
        // project's own name, and a colon can't be in a Windows folder name.
        Assert.False(vm.CanManageName);
        vm.ManageName = "ONE:TWO";
        Assert.False(vm.CanManageName);
        vm.ManageName = "TWO";
        Assert.True(vm.CanManageName);
    });

    [Fact]
    public void A_changed_fighter_order_and_starters_are_written_and_reset_takes_both_away() => Ui(async () =>
    {
        var main = Window(out _);
        var vm = await NewProject(main, "ONE");
        vm.ShowOrderCommand.Execute(null);
        Assert.Equal(46, vm.FighterOrderTiles.Count);
        Assert.Equal(("BRIGGS", 1), (vm.FighterOrderTiles[6].Name, vm.FighterOrderTiles[6].Starter));
        // Reads the project file from disk again on each call, so every assertion checks what was
        // written.
        JsonNode Written() =>
            JsonNode.Parse(File.ReadAllText(ProjectList.FileOf(ProjectSaver.Find(main.Link!, "ONE")!)))!;

        // Each change is written to the project file at once, with no save step, since the
        // assertions just below read the file.
        vm.MoveFighter(6, 0);
        vm.SetStarter(1, "TANK");
        Assert.Equal("BRIGGS", Written()["fighter order"]![0]!.ToString());
        Assert.Equal(["TANK", "SPIDER", "BRIGGS", "PROOF"], Written()["fighter starts"]!.AsArray().Select(n => n!.ToString()));

        // Reset removes both keys from the file instead of writing the game's values, and the
        // tiles go back to the game's order.
        vm.ResetFighterOrderCommand.Execute(null);
        Assert.Null(Written()["fighter order"]);
        Assert.Null(Written()["fighter starts"]);
        Assert.Equal("BRIGGS", vm.FighterOrderTiles[6].Name);
    });

    [Fact]
    public void A_mod_zip_goes_into_a_new_slot_and_comes_out_again() => Ui(async () =>
    {
        var main = Window(out var root);
        var vm = await NewProject(main, "ONE");
        // The zip is a mod, so the install dialog opens with one row, the single ZIPPO wrestler.
        vm.OpenInstall(WrestlerZip(root, "test.zip-ronin", "1"));
        Assert.True(vm.InstallOpen);
        var row = Assert.Single(vm.WhereRows);
        row.Choice = "New slot";
        await vm.ConfirmInstallCommand.ExecuteAsync(null);

        var project = ProjectSaver.Find(main.Link!, "ONE")!;
        var slot = Assert.Single(ProjectList.Read(project).NewSlots);
        // The project's list gains one new slot holding exactly one place: the mod id, the
        // wrestler's path in the mod, and attire 1.
        Assert.Equal(SlotPlace.Of("test.zip-ronin", "wrestlers/ZIPPO", 1), Assert.Single(slot));

        vm.ShowInstalledCommand.Execute(null);
        vm.AskRemoveCommand.Execute(Assert.Single(vm.Installed));
        // Removing the installed mod must take away both the slot and the mod's copy in the
        // project.
        vm.ConfirmRemoveCommand.Execute(null);
        Assert.Empty(ProjectList.Read(project).NewSlots);
        Assert.DoesNotContain(ProjectSaver.Copies(project), c => c.Id == "test.zip-ronin");
    });

    [Fact]
    public void A_wrestler_and_an_arena_added_to_a_project_with_its_own_lists_go_into_the_lists() => Ui(async () =>
    {
        var main = Window(out _);
        var vm = await NewProject(main, "ONE");
        vm.ResetFighterOrderCommand.Execute(null);   // a change on the page: ONE keeps its own lists from now on
        await main.Wrestlers.CreateNewCommand.ExecuteAsync(null);
        main.Wrestlers.PickStartFor("BRIGGS · Attire 1");
        await main.Wrestlers.ConfirmCommand.ExecuteAsync(null);
        await main.Roster.CreateNewCommand.ExecuteAsync(null);
        main.Roster.PickProfile(main.Roster.ProfilePicker.Items.First(c => c.Value is WrestlerItem));
        main.Roster.DialogName = "RING MAN";
        await main.Roster.ConfirmCommand.ExecuteAsync(null);

        // AddNowAsync returns a message saying how the item went in: with ONE keeping its own
        // lists, the roster wrestler becomes a new slot and the arena a new place.
        Assert.Contains("as a new slot", await main.AddToProject.AddNowAsync(Assert.Single(main.Roster.Yours).Item, "ONE", null, true));
        Assert.Contains("as a new place", await main.AddArena.AddNowAsync(ArenaLibrary.CreateOnGame(main.Home, 0, "HOME RING"), "ONE", null, true));
        // The page is reloaded so that NewSlots and StageNew show what the two adds wrote to disk.
        await vm.ReloadAsync("ONE");
        Assert.Equal("wrestlers/RING MAN", Assert.Single(Assert.Single(ProjectList.Read(ProjectSaver.Find(main.Link!, "ONE")!).NewSlots)).Wrestler);
        Assert.Single(vm.NewSlots);
        Assert.Equal("HOME RING", Assert.Single(vm.StageNew).Name);
        Assert.Equal("Ready to play", vm.StatusText);
    });

    /// <summary>
    /// Makes a menu theme whose header bar draws header.png and whose battle label reads FIGHT in
    /// its own colour, puts it on ONE, and checks the pixels of a real screenshot.
    /// </summary>
    [Fact]
    public void A_chosen_menu_theme_is_drawn_on_the_themes_tab_in_its_own_look() => Ui(async () =>
    {
        var main = Window(out var root);
        main.AuthorDraft = "Ann";
        main.ConfirmAuthorCommand.Execute(null);
        var theme = MenuThemeLibrary.Create(main.Home, "GOLD MENUS");
        Directory.CreateDirectory(Path.Combine(theme.MenusFolder, "main-menu"));
        File.Copy(MediaTests.Png(root), Path.Combine(theme.MenusFolder, "header.png"));
        File.WriteAllText(Path.Combine(theme.MenusFolder, "shared.json"),
            """{ "pieces": { "header.header-bar": { "picture": "header.png" } } }""");
        File.WriteAllText(Path.Combine(theme.MenusFolder, "main-menu", "screen.json"),
            """{ "pieces": { "main-menu.battle": { "text": "FIGHT", "highlighted": [40, 200, 80] } } }""");
        var vm = await NewProject(main, "ONE");
        // GOLD MENUS is the only library theme made, so the first row backed by a library is that
        // theme.
        vm.ChangeThemeCommand.Execute(vm.Themes.First(t => t.Kind == "menus"));
        vm.PickThemeCommand.Execute(vm.ThemePickRows.First(r => r.Library != null));

        // The window on the project's THEMES tab, drawn by the tool's --shot (the tests' headless platform keeps no
        // pixels); MediaTests.Png is (40, 80, 200).
        var shot = Path.Combine(root, "themes.png");
        // A separate process runs the app's --shot mode and writes a 1400 by 900 PNG.
        // ProcessStartInfo.Environment starts as a copy of this process's environment, so the
        // child sees the same ALROVIO_ home and recomp, plus the project and the tab to open.
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Alrovio.App.dll"), "--shot", "projects", shot, "1400", "900" },
            Environment = { ["ALROVIO_SHOT_PROJECT"] = "ONE", ["ALROVIO_SHOT_TAB"] = "themes" },
        };
        // Waiting for the process to exit means the PNG is complete before it is decoded.
        using (var run = Process.Start(start)!) await run.WaitForExitAsync();
        using var picture = SKBitmap.Decode(shot);
        // Near counts the pixels whose summed per-channel distance from the colour is under 40.
        // For example, (50, 90, 205) is 10 + 10 + 5 = 25 from (40, 80, 200) and is counted, so
        // slight smoothing or scaling still matches.
        int Near(int r, int g, int b) => picture.Pixels.Count(p => Math.Abs(p.Red - r) + Math.Abs(p.Green - g) + Math.Abs(p.Blue - b) < 40);
        Assert.True(Near(40, 80, 200) > 5000, "the header bar in the theme's picture");
        Assert.True(Near(40, 200, 80) > 20, "BATTLE as the theme's FIGHT, in its colour");
    });

    [Fact]
    public void The_theme_picker_marks_only_the_original_here_while_a_library_theme_was_never_used() => Ui(async () =>
    {
        var main = Window(out _);
        MenuThemeLibrary.Create(main.Home, "GOLD MENUS");
        var vm = await NewProject(main, "ONE");
        vm.ChangeThemeCommand.Execute(vm.Themes.First(t => t.Kind == "menus"));
        Assert.Equal("ORIGINAL MENUS", Assert.Single(vm.ThemePickRows, r => r.IsHere).Text);
        Assert.Contains(vm.ThemePickRows, r => r.Text == "GOLD MENUS" && r.Right == "");
    });

    [Fact]
    public void A_zip_that_is_no_mod_is_refused() => Ui(async () =>
    {
        var main = Window(out var root);
        var vm = await NewProject(main, "ONE");
        var bad = Path.Combine(root, "bad.zip");
        // The archive's only entry is readme.txt, so there is no mod.json and the not-a-mod notice
        // must open instead of the install dialog.
        using (var zip = ZipFile.Open(bad, ZipArchiveMode.Create))
            zip.CreateEntry("readme.txt");
        vm.OpenInstall(bad);
        Assert.True(vm.NotAModOpen);
        Assert.False(vm.InstallOpen);
    });

    [Fact]
    public void An_arena_exported_as_a_mod_zip_is_imported_back_beside_or_over_itself() => Ui(async () =>
    {
        var main = Window(out var root);
        var arena = ArenaLibrary.CreateOnGame(main.Home, 0, "HOME RING");
        var zip = Path.Combine(root, "home ring.zip");
        // A null result is the success case.
        Assert.Null(await main.Share.ExportNowAsync(arena, zip, "1.0", ""));

        main.Share.OpenImport(zip);
        Assert.Equal("", main.Share.Error);
        // ImportNow(false) imports beside whatever is already there; the first time nothing is,
        // and the result holds the one arena.
        var first = main.Share.ImportNow(false)!;
        Assert.Single(first.Arenas);

        main.Share.OpenImport(zip);
        // Importing the same zip again is seen as existing, and importing beside it leaves two
        // downloads with the same id.
        Assert.True(main.Share.HasExisting);
        main.Share.ImportNow(false);
        Assert.Equal(2, DownloadLibrary.List(main.Home).Count(m => m.Id == first.Id));

        main.Share.OpenImport(zip);
        // ImportNow(true) goes over the existing ones, so only one download with that id is left.
        main.Share.ImportNow(true);
        Assert.Single(DownloadLibrary.List(main.Home), m => m.Id == first.Id);

        main.Share.OpenExport(arena);
        // After the round trip, the export summary for the arena must still be able to read its
        // Model entry.
        Assert.DoesNotContain("can't be read", main.Share.Contents.First(c => c.Key == "Model").Value);
    });
}
