using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.StandIn;

namespace Alrovio.App.Tests;

/// <summary>The tool's saved animations and the link to the game, on a scratch home and a freshly written stand-in recomp.</summary>
public sealed class LibraryTests
{
    static readonly Lazy<string> Recomp = new(() =>
    {
        var folder = Path.Combine(Path.GetTempPath(), "alrovio-app-recomp-" + Guid.NewGuid().ToString("N"));
        StandInGame.Write(folder);
        return folder;
    });

    static ToolHome ScratchHome() => ToolHome.At(Path.Combine(Path.GetTempPath(), "alrovio-app-home-" + Guid.NewGuid().ToString("N")));

    static WorkItem MakeFromGame(ToolHome home, string name)
    {
        var game = RecompLink.Check(Recomp.Value).Link!.OpenGame();
        // The 0 picks the game's first move, which the create test shows is RAPID FIRE.
        return WorkLibrary.CreateFromGame(home, game, new Catalog(game), Spec.Endings(game), 0, name);
    }

    [Fact]
    public void RecompLinkTakesTheStandInRecomp()
    {
        var (link, problem) = RecompLink.Check(Recomp.Value);
        Assert.Null(problem);
        Assert.Equal(Path.Combine(Recomp.Value, "files"), link!.DataDir);
        Assert.True(File.Exists(Path.Combine(link.GameDir, "SLUS_206.39")));
        Assert.NotEmpty(link.OpenGame().MoveNames);
    }

    [Fact]
    public void RecompLinkRefusesOtherFolders()
    {
        var home = ScratchHome();
        Assert.Equal("Not linked yet.", RecompLink.Check(null).Problem);
        Assert.StartsWith("It isn't the recomp's folder", RecompLink.Check(home.Root).Problem);
        var nowhere = Path.Combine(home.Root, "nowhere");
        var (link, problem) = RecompLink.Check(nowhere);
        Assert.Null(link);
        Assert.Equal(nowhere + " isn't there.", problem);
    }

    [Fact]
    public void NamesAreCheckedBeforeAnythingIsWritten()
    {
        var home = ScratchHome();
        var made = MakeFromGame(home, "TOOL TEST MOVE");
        Assert.NotNull(WorkLibrary.CheckName(home, " "));
        // A name may be 60 characters long but not 61, and a blank one is refused.
        Assert.NotNull(WorkLibrary.CheckName(home, new string('x', 61)));
        Assert.Null(WorkLibrary.CheckName(home, new string('x', 60)));
        // A clash is found regardless of case, but passing the move itself lets it keep its own
        // name.
        Assert.NotNull(WorkLibrary.CheckName(home, "tool test move"));
        Assert.Null(WorkLibrary.CheckName(home, "tool test move", made));
    }

    [Fact]
    public void FreeNameCountsOnFromTheNameGiven()
    {
        var home = ScratchHome();
        Assert.Equal("FREE", WorkLibrary.FreeName(home, "FREE"));
        MakeFromGame(home, "COPY");
        // FreeName returns the name unchanged when it is free and otherwise counts up: COPY
        // becomes COPY 2, and COPY 3 goes on to COPY 4.
        Assert.Equal("COPY 2", WorkLibrary.FreeName(home, "COPY"));
        MakeFromGame(home, "COPY 3");
        Assert.Equal("COPY 4", WorkLibrary.FreeName(home, "COPY 3"));
    }

    [Fact]
    public void CreateDuplicateRenameDelete()
    {
        var home = ScratchHome();
        var made = MakeFromGame(home, "TOOL TEST MOVE");
        Assert.Equal("From the recomp, based on RAPID FIRE", made.Source);
        Assert.NotEmpty(made.Animations);

        var copy = WorkLibrary.Duplicate(home, made, "TOOL TEST COPY");
        Assert.Equal("TOOL TEST COPY", WrestlerLibrary.MoveName(copy));
        Assert.Equal(made.Animations.Count, copy.Animations.Count);

        var renamed = WorkLibrary.Rename(home, copy, "TOOL TEST RENAMED");
        Assert.Equal("TOOL TEST RENAMED", renamed.FolderName);
        // Renaming moves the folder, so the old one is gone.
        Assert.False(Directory.Exists(copy.Folder));

        WorkLibrary.Delete(renamed);
        Assert.Equal(["TOOL TEST MOVE"], WorkLibrary.List(home).Select(w => w.Name));
    }
}
