/*
 * Runs updates against the feed started by Stand.Feed, which offers 0.2.0. That release changes
 * README.txt and adds NEW.txt, so the README's first line shows which version the source holds. A
 * failed rebuild puts the old files back and leaves no journal. An update stopped after Apply is
 * finished from its journal when the page starts. A download whose digest doesn't match is not
 * left at ZipPath.
 */
using VendettaSettings.Services;
using VendettaSettings.ViewModels;

namespace VendettaSettings.Tests;

public class UpdateTests
{
    private static string Readme(GameFolder folder) => File.ReadAllText(Path.Combine(folder.Data, "source", "README.txt"));

    [Fact]
    public void An_update_whose_rebuild_fails_is_rolled_back_and_goes_through_on_trying_again() => Stand.OnUi(() =>
    {
        var folder = Stand.Folder(built: true);
        using var feed = Stand.Feed(folder);
        var updates = new UpdateViewModel(folder, () => true, () => { });
        // StartAsync isn't awaited; Pump runs its work on the window's thread until the notice
        // shows.
        updates.StartAsync(inSetup: false);
        Stand.Pump(() => updates.ShowNotice);
        Assert.Equal("Version 0.2.0 is available", updates.NoticeTitle);

        Environment.SetEnvironmentVariable("STUB_SETUP_FAIL", "5");
        updates.UpdateNowCommand.Execute(null);
        Stand.Pump(() => updates.IsFailed);
        Environment.SetEnvironmentVariable("STUB_SETUP_FAIL", null);
        // After the failed rebuild, the source is back at 0.1.0, the added file is gone, and no
        // journal remains.
        Assert.Equal("Def Jam Vendetta Recompiled 0.1.0\n", Readme(folder));
        Assert.False(File.Exists(Path.Combine(folder.Data, "source", "NEW.txt")));
        Assert.Null(Updater.LoadJournal(folder));

        updates.TryAgainCommand.Execute(null);
        Stand.Pump(() => updates.IsDone);
        Assert.Equal("Def Jam Vendetta Recompiled 0.2.0\n", Readme(folder));
        // The build's manifest records that it was built from 0.2.0.
        Assert.StartsWith("# Def Jam Vendetta Recompiled 0.2.0", File.ReadAllText(Path.Combine(folder.Data, "build", "built-from-manifest.txt")));
    });

    [Fact]
    public async Task An_update_cut_off_in_its_rebuild_carries_on_from_the_journal()
    {
        var folder = Stand.Folder(built: true);
        using (Stand.Feed(folder))
        {
            // Downloads and applies without the page, so the update stops before its rebuild and
            // its journal is left behind.
            var release = (await Updater.CheckAsync())!;
            await Updater.DownloadAsync(release, Updater.ZipPath(folder), (_, _) => { }, CancellationToken.None);
            Updater.Apply(folder, Updater.ZipPath(folder), release, _ => { });
        }
        // The feed has stopped by now, so carrying on needs only what Apply left on disk.
        Stand.OnUi(() => CarriesOn(folder));
    }

    private static void CarriesOn(GameFolder folder)
    {

        var updates = new UpdateViewModel(folder, () => false, () => { });
        updates.StartAsync(inSetup: false);
        // IsWorking already holds when StartAsync returns, before any pumping.
        Assert.True(updates.IsWorking);
        Stand.Pump(() => updates.IsDone);
        Assert.Null(Updater.LoadJournal(folder));
        Assert.Equal("Def Jam Vendetta Recompiled 0.2.0\n", Readme(folder));
    }

    [Fact]
    public async Task A_download_that_doesnt_match_its_digest_never_reaches_the_game()
    {
        var folder = Stand.Folder(built: true);
        // With --bad-digest the feed announces a digest the download won't match, so DownloadAsync
        // throws a damaged UpdateException and keeps no zip.
        using var feed = Stand.Feed(folder, "--bad-digest");
        var release = (await Updater.CheckAsync())!;
        var error = await Assert.ThrowsAsync<UpdateException>(() =>
            Updater.DownloadAsync(release, Updater.ZipPath(folder), (_, _) => { }, CancellationToken.None));
        Assert.Equal("damaged", error.Kind);
        Assert.False(File.Exists(Updater.ZipPath(folder)));
    }
}
