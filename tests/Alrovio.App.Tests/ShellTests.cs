using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.StandIn;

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
        main.SettingsArena = MainViewModel.ArenaNames[1];

        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "home", "alrovio.json")))!;
        Assert.Equal("Bea", (string?)saved["author"]);
        Assert.Equal("stick figures", (string?)saved["previewAs"]);
        Assert.Equal("lines", (string?)saved["previewRing"]);
        Assert.Equal(1, (int?)saved["previewArena"]);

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
}
