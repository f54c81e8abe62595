/*
 * Runs the app headless and opens the animation, fly-in and sound set "create new" dialogs,
 * checking that each dialog's preview stops, and its sounds stop, once the dialog closes. Run
 * starts the async Flow and then loops until Flow finishes. Each pass of the loop runs queued UI
 * jobs and calls Drive, which calls the private Tick directly on every watched editor whose timer
 * is enabled. Check prints each result and counts failures. Run returns 1 if any check failed or
 * Flow threw, otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

namespace Alrovio.App;

/// <summary>
/// Proves on screen that a preview started in a dialog stands still the moment the dialog
/// closes - whether by Create, Cancel, or the screen being left.
/// </summary>
internal static class DialogPreviewTest
{
    public static int Run(string search)
    {
        // Skia is set up with UseHeadlessDrawing off, so the headless platform uses Skia drawing.
        // SetupWithoutStarting prepares the app without running an application lifetime.
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont().SetupWithoutStarting();

        var main = new MainViewModel(Alrovio.App.Services.ToolHome.Find());
        // Sound playback is left enabled. Every sound check compares the VoicesStarted counter
        // before and after a delay.
        SoundPlayer.Disabled = false;
        main.Player.Offline = true;

        var sounds = main.Player;
        var failed = 0;
        void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "ok  " : "FAIL") + " " + what);
            if (!ok) failed++;
        }

        // Reads the private _timer field through reflection. If the field is renamed, GetField
        // returns null and the first call to Ticking throws.
        var timerField = typeof(EditorViewModel).GetField("_timer", BindingFlags.Instance | BindingFlags.NonPublic)!;
        bool Ticking(EditorViewModel ed) => ((Avalonia.Threading.DispatcherTimer)timerField.GetValue(ed)!).IsEnabled;
        // Every StartPreview ever seen stays in this list. A preview from an earlier dialog is
        // still ticked if its timer comes back on, and it still counts in later checks.
        var watched = new List<EditorViewModel>();
        var tick = typeof(EditorViewModel).GetMethod("Tick", BindingFlags.Instance | BindingFlags.NonPublic)!;
        void Drive()
        {
            var p = main.Animations.StartPreview;
            if (p != null && !watched.Contains(p)) watched.Add(p);
            foreach (var ed in watched)
                if (Ticking(ed)) tick.Invoke(ed, null);       // stands in for the timer
        }

        async Task Flow()
        {
            var anims = main.Animations;
            main.PageIndex = 0;

            // Every way a dialog closes.
            foreach (var how in new[] { "Create", "Cancel", "page left" })
            {
                await anims.CreateNewCommand.ExecuteAsync(null);
                anims.GameSearch = search;
                // Waits up to 60 s for a preview to start playing. If none starts, the moves and
                // link state are printed and Flow returns, skipping every later check.
                var started = await WaitUntil(() => anims.StartPreview is { Playing: true }, 60000);
                Check(started,
                    "Create new: " + anims.PickedMove?.Name + " plays");
                if (!started)
                {
                    Console.WriteLine($"     linked {main.IsLinked}, {anims.GameMoves.Count} moves, {anims.GameProblem}{anims.StartNote}");
                    return;
                }

                var preview = anims.StartPreview!;
                // The preview counts as audible only if VoicesStarted rises within 2.5 s.
                var before = sounds.VoicesStarted;
                await Task.Delay(2500);
                Check(sounds.VoicesStarted > before,
                    $"Create new: {sounds.VoicesStarted - before} sounds started in 2.5 s (picture {preview.Picture:0}, sound {preview.SoundOn})");
                Console.WriteLine($"[test] closed by " + how);

                switch (how)
                {
                    case "Create":
                        anims.DialogName = Alrovio.App.Services.WorkLibrary.FreeName(main.Home, "STOP TEST");
                        await anims.ConfirmCommand.ExecuteAsync(null);
                        break;
                    case "Cancel": anims.CancelCommand.Execute(null); break;
                    // Moving to page 5 leaves the animations page, which is the third way of
                    // closing the dialog.
                    default: main.PageIndex = 5; break;       // tear the whole screen down
                }
                Check(!anims.DialogOpen, how + ": the dialog closed");
                Check(!preview.Playing && !Ticking(preview) && anims.StartPreview == null,
                    how + ": its preview stopped (picture clock too) and let go");

                // The sound, not just the timer.
                var closedAt = sounds.VoicesStarted;
                await Task.Delay(2500);
                Check(!Ticking(preview) && sounds.VoicesStarted == closedAt,
                    $"{how}: 2.5 s later still stopped, {sounds.VoicesStarted - closedAt} sounds started");
                // Goes back to page 0 so the next pass opens its dialog from the same page.
                main.PageIndex = 0;
            }

            // Once more: a preview closed while another move is being picked.
            await anims.CreateNewCommand.ExecuteAsync(null);
            anims.GameSearch = "";
            await WaitUntil(() => anims.StartPreview is { Playing: true }, 60000);
            // Picks the fourth move, or null when there are fewer than four, and then cancels
            // straight away.
            anims.PickedMove = anims.GameMoves.Skip(3).FirstOrDefault();
            anims.CancelCommand.Execute(null);
            await Task.Delay(4000);
            // Passes only if no editor that was ever watched still has its timer on.
            Check(anims.StartPreview == null && !watched.Any(Ticking),
                "closed while reading: nothing plays after");

            // The fly-in dialog.
            await main.FlyIns.CreateNewCommand.ExecuteAsync(null);
            main.FlyIns.StartFly.PlayCommand.Execute(null);
            Check(main.FlyIns.StartFly.Playing, "fly-in Create new: " + main.FlyIns.Start?.Name + " plays");
            main.FlyIns.DialogName = Alrovio.App.Services.FlyInLibrary.FreeName(main.Home, "STOP TEST FLY-IN");
            main.FlyIns.ConfirmCreateCommand.Execute(null);
            Check(!main.FlyIns.Creating && !main.FlyIns.StartFly.Playing,
                "fly-in Create: the dialog closed, its preview stopped");

            // And the sound set dialog.
            main.Sounds.CreateNewCommand.Execute(null);
            var s = main.Sounds.Start;
            // If the sound set dialog has no Start, every sound set check is skipped without being
            // counted.
            if (s != null)
            {
                main.Sounds.PlayStart(s);
                Check(await WaitUntil(() => ReferenceEquals(main.SoundPlayback.Owner, s), 30000),
                    "sound set Create new: " + s.Name + " plays");
                main.Sounds.DialogName = Alrovio.App.Services.SoundSetLibrary.FreeName(main.Home, "STOP TEST SOUNDS");
                main.Sounds.ConfirmCreateCommand.Execute(null);
                Check(!main.Sounds.Creating && main.SoundPlayback.Owner == null,
                    "sound set Create: the dialog closed, its tile stopped");
                var closedAt = sounds.VoicesStarted;
                await Task.Delay(2500);
                Check(sounds.VoicesStarted == closedAt,
                    $"sound set Create: 2.5 s later {sounds.VoicesStarted - closedAt} sounds started");
            }
        }

        var flow = Flow();
        while (!flow.IsCompleted)
        {
            // Queued UI work runs here. The 16 ms sleep paces the loop at about sixty passes a
            // second.
            Dispatcher.UIThread.RunJobs();
            Drive();
            Thread.Sleep(16);
        }
        // A faulted task holds an AggregateException, so the inner exception's message is printed
        // when there is one.
        if (flow.Exception is { } ex) { Console.WriteLine("FAIL " + (ex.InnerException?.Message ?? ex.Message)); failed++; }
        Console.WriteLine(failed == 0 ? "dialog previews: all ok" : $"dialog previews: {failed} failed");
        return failed != 0 ? 1 : 0;
    }

    internal static async Task<bool> WaitUntil(Func<bool> done, int ms)
    {
        // Polls every 50 ms, so 60000 ms means at most 1200 polls. The final done() call lets a
        // condition that becomes true at the deadline still count. When ms is 0 or less, the
        // condition is checked only once.
        for (var t = 0; t < ms && !done(); t += 50) await Task.Delay(50);
        return done();
    }
}
