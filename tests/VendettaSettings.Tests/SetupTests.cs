/*
 * Runs the setup page on the window's thread through Stand.OnUi. Its asynchronous work is waited
 * on with Stand.Await and Stand.Pump, which run the dispatcher's queued jobs until a condition
 * holds. Environment switches read by the setup under stubs/ make it fail at a chosen step or run
 * slowly; each is set just before a build starts and cleared after it. The tests cover disc
 * checks, a failed build and a retry, cancelling and restarting, and the progress line replayed
 * from the setup's output.
 */
using VendettaSettings.ViewModels;

namespace VendettaSettings.Tests;

public class SetupTests
{
    [Fact]
    public void Setup_refuses_another_disc_builds_from_the_USA_disc_and_tries_again_after_a_failure() => Stand.OnUi(() =>
    {
        var folder = Stand.Folder(built: false);
        var discs = Stand.Discs();
        bool finished = false;
        var setup = new SetupViewModel(folder, () => finished = true) { MakeShortcuts = false };

        Stand.Await(setup.SetDiscAsync(Path.Combine(discs, "other.iso")));
        Assert.False(setup.CanBuild);
        // The other disc's serial is named in the problem, and building stays off until a disc
        // passes.
        Assert.Contains("SLES-99999", setup.DiscProblem);
        Stand.Await(setup.SetDiscAsync(Path.Combine(discs, "usa.iso")));
        Assert.True(setup.CanBuild);

        // The failure at step 5 should leave Steps[3], the fourth step, done and Steps[4], the
        // fifth, next.
        Environment.SetEnvironmentVariable("STUB_SETUP_FAIL", "5");
        setup.BuildCommand.Execute(null);
        Stand.Pump(() => setup.HasError);
        Environment.SetEnvironmentVariable("STUB_SETUP_FAIL", null);
        var moment = DateTime.UtcNow.AddSeconds(1);   // as a person reads it; the setup's exit comes after its error
        Stand.Pump(() => DateTime.UtcNow > moment);
        // The error joins the failure message to the build's own output after a blank line.
        Assert.StartsWith("Building the game: the stand-in setup was told to fail at step 5.\n\nWhat the build said:\nFAILED:", setup.Error);
        Assert.True(setup.Steps[3].IsDone && setup.Steps[4].IsNext);

        setup.TryAgainCommand.Execute(null);
        Stand.Pump(() => setup.Done);
        // Percent is a fraction here, so 1 is the whole build.
        Assert.Equal(1, setup.Percent);
        Assert.False(folder.NeedsSetup);
        // The setup's log keeps its [step] lines, and step 8 is the last one.
        Assert.Contains("[step] 8 Finishing", File.ReadAllText(setup.LogPath));
        Assert.True(File.Exists(Path.Combine(folder.Root, "Def Jam Vendetta Recompiled.desktop")));
        setup.ContinueCommand.Execute(null);
        Assert.True(finished);
    });

    [Fact]
    public void Cancel_stops_the_setup_goes_back_to_the_disc_and_Next_at_once_builds_the_game() => Stand.OnUi(() =>
    {
        var folder = Stand.Folder(built: false);
        var setup = new SetupViewModel(folder, () => { }) { MakeShortcuts = false };
        Stand.Await(setup.SetDiscAsync(Path.Combine(Stand.Discs(), "usa.iso")));
        Environment.SetEnvironmentVariable("STUB_SETUP_SECONDS", "5");
        setup.BuildCommand.Execute(null);
        Environment.SetEnvironmentVariable("STUB_SETUP_SECONDS", null);
        // Waits until a step is running, so the cancel stops a live build.
        Stand.Pump(() => setup.Steps.Any(s => s.IsNow));
        setup.CancelCommand.Execute(null);
        // Cancel goes back to the disc page with no error, and the folder still needs setup.
        Assert.True(setup.IsDiscPage);
        Assert.False(setup.HasError);
        Assert.True(folder.NeedsSetup);

        setup.BuildCommand.Execute(null);   // Next at once: the cancelled setup's exit comes during this run
        Stand.Pump(() => setup.Done || setup.HasError);
        // The cancelled run's late exit must not show up as an error of this run.
        Assert.Equal("", setup.Error);
        Assert.False(folder.NeedsSetup);
        Assert.Contains("[step] 8 Finishing", File.ReadAllText(setup.LogPath));
    });

    [Fact]
    public async Task A_chd_is_taken_on_its_header_and_other_files_are_refused()
    {
        var folder = Stand.Folder(built: false);
        var dir = Stand.Discs();
        // CheckDiscAsync gives null for an accepted disc and a problem otherwise: a real CHD
        // header passes, a .chd holding other bytes fails, and the USA image copied under .bin is
        // refused.
        Assert.Null(await folder.CheckDiscAsync(Path.Combine(dir, "usa.chd")));
        File.WriteAllText(Path.Combine(dir, "fake.chd"), "not a chd");
        Assert.NotNull(await folder.CheckDiscAsync(Path.Combine(dir, "fake.chd")));
        File.Copy(Path.Combine(dir, "usa.iso"), Path.Combine(dir, "usa.bin"));
        Assert.NotNull(await folder.CheckDiscAsync(Path.Combine(dir, "usa.bin")));
    }

    [Fact]
    public void The_rebuild_arc_follows_the_setups_steps_and_progress()
    {
        var updates = new UpdateViewModel(Stand.Folder(built: false), () => false, () => { });
        // Step 4 starts the arc at 24%, and its progress 0.5 moves it to 47%, halfway to step 5's
        // 70%. The build line [3/8] shows as part 3 of 8; the columns are percent, step, detail
        // and time so far.
        var shown = updates.ReplayRebuild(["[step] 4 Turning the game's code into C++", "[progress] 0.5", "[step] 5 Building the game", "[3/8] Building CXX object x"]).ToList();
        Assert.Equal(" 24% | 4 of 8: turning the game's code into C++ and checking what changed |  | Under a minute so far", shown[0]);
        Assert.StartsWith(" 47% | 4 of 8", shown[1]);
        Assert.Equal(" 70% | 5 of 8: building the game | Building: part 3 of 8 | Under a minute so far", shown[^1]);
    }
}
