/*
 * Drives the simple move editor headlessly against one saved work item and prints a pass or fail
 * line for each expectation. Run starts Avalonia without a main loop and opens the editor through
 * MainViewModel. It then walks a long fixed sequence: field rows, checks, dragged moments, saving
 * and packing, the chained context and compare views, posing by code and by a simulated mouse, the
 * first- and last-frame rules, typed angles, filling in, and adding and deleting frames. Most
 * steps read results straight back from the document's JSON settings and clip bytes, and many undo
 * and redo to confirm that each action is a single step. Order matters: later sections start from
 * what earlier ones left or saved, and the local helpers at the end all read through the same ed
 * and vm.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Headless;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.App.Views;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Avalonia.Threading;
namespace Alrovio.App;

/// <summary>
/// Spot checks of the simple editor against a saved move: the move's numbers, per-animation editing, windows and
/// sounds, the context chain, comparing, posing, the first and last frame rules, typed angles, filling in, and
/// frames added and taken out. With "write" it also prepares a test copy in the game's folder.
/// </summary>
public static partial class EditTest
{
    /// <summary>
    /// Returns 1 when the item or the editor can't be had, or when any expectation failed, and 0
    /// when all passed; writeTest adds the step that writes into the linked game's folder.
    /// </summary>
    public static int Run(string name, bool writeTest)
    {
        // Avalonia is set up headless with Skia drawing but never started, so nothing runs the
        // dispatcher by itself; every wait below pumps Dispatcher.UIThread.RunJobs by hand.
        AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true }).WithInterFont()
            .SetupWithoutStarting();
        var home = ToolHome.Find();
        // The main view model gets the tool's home and from then on holds the editor, the game
        // link and the loaded game that the whole run reads.
        var vm = new MainViewModel(home);
        var item = Named(home, name);
        // An item name that Named can't resolve ends the run with exit code 1 before anything is
        // opened.
        if (item is null) return 1;
        var opened = vm.OpenEditorAsync(item);
        // Opening is awaited by polling: each pass runs the queued UI jobs and then sleeps 10 ms,
        // because with the dispatcher never started, work posted to the UI thread runs only when
        // pumped here.
        while (!opened.IsCompleted) { Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(10); }
        var ed = vm.Editor;
        // A null Editor after the task completes means the open failed; the view model's Message
        // is printed and the run returns 1.
        if (ed is null) { Console.WriteLine("the editor didn't open: " + vm.Message); return 1; }
        // The count of failed expectations, raised through Expect and Check and turned into the
        // exit code at the end.
        var fails = 0;

        // The header line: the editor's kind, how many parts the document has, and the role names
        // of part 0.
        Console.WriteLine($"{item.Name}: {ed.Kind}, {ed.Doc.Parts.Count} part(s), "
                        + string.Join(", ", ed.Doc.Parts[0].Roles.Select(r => r.Role)));
        // A listing pass rather than a test: for each part, tab and role the section titles are
        // printed with ShowUnused on, so sections that would normally be hidden are listed too.
        for (var part = 0; part < ed.Parts.Count; part++)
        {
            ed.SelectedPart = ed.Parts[part];
            foreach (var tab in new[] { "move", "animation", "sounds" })
            {
                // The move tab has one set of rows per part, so it is listed once; the animation
                // and sounds tabs are per role and are listed once for each role.
                var roleCount = tab == "move" ? 1 : ed.Doc.Parts[part].Roles.Count;
                for (var r = 0; r < roleCount; r++)
                {
                    ed.Tab = tab;
                    ed.RoleIndex = r;
                    ed.ShowUnused = true;
                    Console.WriteLine($"[{ed.Parts[part].Name}] {(tab == "move" ? "The move" : tab + ": " + ed.Doc.Parts[part].Roles[r].Role)}: "
                                    + string.Join(" | ", ed.Sections.Select(s => s.Title)));
                    // ShowUnused is put back off so the edits below work on the rows a user
                    // normally sees.
                    ed.ShowUnused = false;
                }
            }
        }
        ed.SelectedPart = ed.Parts[0];     // the attacker's rows below

        // Checks run once before any edit, so the printed baseline shows what the saved move
        // already reports.
        ed.RunChecksNow();
        Console.WriteLine("checks at the start: " + ed.ChecksText);
        Console.WriteLine("editing:");
        ed.Tab = "move";

        // A pair of values: one line shows it, Custom… the plain boxes.
        var damage = Rows().OfType<SetRow>().FirstOrDefault(r => r.Label == "Damage");
        if (damage is not null)
        {
            var lasting = ed.Doc.Parts[0].Move["damage"]?["lasting"]?.ToString();
            // The game choice is the item whose text begins with the current lasting value
            // followed by " for "; when none matches, the first item that isn't Custom is taken.
            // With lasting 4, an item whose text starts "4 for " is picked.
            var gameChoice = damage.Items.FirstOrDefault(i => lasting is not null && i.Text.StartsWith(lasting + " for ", StringComparison.Ordinal))
                             ?? damage.Items.First(i => i.Value != SetRow.Custom);
            damage.Selected = gameChoice;
            var dmg = ed.Doc.Parts[0].Move["damage"];
            // An item's Value has the form "hit / lasting", so the two numbers just written are
            // joined the same way before comparing.
            Expect($"{dmg!["hit"]} / {dmg["lasting"]}" == gameChoice.Value,
                $"the game pair {gameChoice.Text} picked: hit and lasting written");
            damage = Rows().OfType<SetRow>().First(r => r.Label == "Damage");
            damage.Selected = damage.Items.First(i => i.Value == SetRow.Custom);
            Expect(damage.IsCustom, "Custom… shows the plain boxes");
        }

        var number = Rows().OfType<NumberRow>().FirstOrDefault(r => r.Label == "Hit");
        // Without a Hit number row there is no damage to edit, so the run stops with 1 and prints
        // how to make a move that has one.
        if (number is null) { Console.WriteLine(item.Name + " is " + ed.Kind + ": this test edits a move's damage, so it needs a strike or a grapple (alrovio --selftest \"JUMP START\" makes one, TOOL TEST MOVE)"); return 1; }
        // A value different from the current one, so the write can be seen: a Hit showing 80 gets
        // 81, anything else gets 80.
        var before = number.Text == "80" ? 81 : 80;
        number.Text = before.ToString();
        // PyJson.TryInt reads the integer back from the damage object in part 0's move settings;
        // it must equal the value typed.
        Expect(PyJson.TryInt(ed.Doc.Parts[0].Move["damage"]?["hit"], out var wrote) && wrote == before, $"Hit typed as {before} is in move.json");
        number.Text = "999";
        // 999 is typed to get a refusal: the row must report a problem while the document still
        // holds the earlier value.
        Expect(number.HasProblem && PyJson.TryInt(ed.Doc.Parts[0].Move["damage"]?["hit"], out wrote) && wrote == before,
               $"Hit 999 refused ({number.Problem}), {before} kept");
        // Revert stands in for leaving the box: the text must go back to the last accepted value
        // and the problem must clear.
        number.Revert();
        Expect(!number.HasProblem && number.Text == before.ToString(), $"leaving the box after 999 puts back {before}");
        // Typed again so the page stays dirty, which the next expectation reads from Dirty and
        // SavedText.
        number.Text = before.ToString();
        Expect(ed.Dirty && ed.SavedText.Contains("unsaved"), "the page says it has unsaved changes");

        // Per animation: one animation's own values.
        ed.Tab = "animation";
        ed.RoleIndex = 0;
        var speed = Row<SetRow>("Speed");
        // Speed is set first from its SetRow list, by the item whose Value is "110", and then by
        // its plain number box.
        speed.Selected = speed.Items.First(i => i.Value == "110");   // a choice, not the plain box
        // Every role of part 0 is checked, not only the selected one, because speed is expected to
        // be shared across the pair.
        Expect(ed.Doc.Parts[0].Roles.All(r => r.Settings["speed"]?.ToString() == "110"), "speed 110 picked from its list, on every animation");
        Row<NumberRow>("Speed").Text = "150";                   // a pair shares one speed, so both move
        Expect(ed.Doc.Parts[0].Roles.All(r => r.Settings["speed"]?.ToString() == "150"), "speed 150 set on every animation of the move (a pair shares one speed)");
        // The second animation when there is one, otherwise the only one; most of the animation
        // edits below are read back from this role's settings.
        var role = ed.Doc.Parts[0].Roles.Count > 1 ? 1 : 0;
        ed.RoleIndex = role;
        // The last frame comes from the Animation view's entry whose Role name matches this role,
        // and later bounds the impact frame.
        var lastFrame = ed.Animation.Roles.First(p => p.Role == ed.Doc.Parts[0].Roles[role].Role).LastFrame;
        ed.RoleIndex = role;

        // Impact is edited only when this role's settings already hold the key; the 500 typed must
        // be written as it is.
        if (Ints(role).ContainsKey("impact"))
        {
            Row<FrameRow>("Impact").Text = "500";
            Expect(PyJson.TryInt(Ints(role)["impact"], out var impact) && impact == 500, "impact typed as 500");
        }
        var release = Rows().OfType<FrameRow>().FirstOrDefault(r => r.Label == "Release");
        if (release is not null)
        {
            // FrameChoices("frame") returns the picker's entries with headings included; IsItem
            // marks the selectable ones, which are counted in the message.
            var pickable = release.FrameChoices("frame");
            Expect(pickable.Any(c => c.Text == "USUAL IN ORIGINAL MOVES") && pickable.Any(c => c.Text.StartsWith("at the playhead", StringComparison.Ordinal)),
                $"the release's picker lists the original usual and the playhead ({pickable.Count(c => c.IsItem)} choices)");
            // The entry right after the heading is the first frame listed under it, and its Value
            // is what PickFrame must write as the release.
            var usual = pickable.SkipWhile(c => c.Text != "USUAL IN ORIGINAL MOVES").Skip(1).First();
            release.PickFrame("frame", usual.Value);
            Expect(Ints(role)["release"]?.ToString() == usual.Value, $"picked \"{usual.Text}\": the release is {usual.Value}");
        }
        var endRow = Rows().OfType<FrameRow>().FirstOrDefault(r => r.Label == "End");
        // Only with two or more roles: End is switched to its "end" mode, and typing 60 must then
        // set every role's end to 60.
        if (endRow is not null && ed.Doc.Parts[0].Roles.Count > 1)
        {
            endRow.PickFrame("frame", "end");
            endRow.Text = "60";
            Expect(ed.Doc.Parts[0].Roles.All(r => r.Settings["end"]?.ToString() == "60"),
                "pushed together until 60 set on both animations (one value, as in every game move)");
        }
        var ending = Rows().OfType<PickRow>().FirstOrDefault(r => r.Label == "Ending");
        if (ending is not null)
        {
            // The first selectable item of the Ending picker; its Value is the ending name that is
            // stored in settings.
            var pick = ending.Items.First(i => i.IsItem);
            ending.Selected = pick;
            Expect(Ints(role)["ending"]?.ToString() == pick.Value, $"the ending picked by its words: {pick.Value} (picture: {(pick.HasPose ? "yes" : "no")})");
            // A separate check that the "standing, turned" entry's text describes it in words and
            // does not show only its key.
            Expect(ending.Items.Any(i => i.Value == "standing, turned" && i.Text.Contains("stands up turning", StringComparison.Ordinal)), "\"standing, turned\" is said as what it is");
        }
        // The playhead goes to frame 20 so that a window added without a damage frame has a known
        // start.
        ed.SeekFrame(20);
        // The current window count, 0 when the array is missing, is the baseline for the add
        // below.
        var windowCount = (Ints(role)["windows"] as JsonArray)?.Count ?? 0;
        ed.Sections.First(s => s.Title.StartsWith(MoveLabels.Windows, StringComparison.OrdinalIgnoreCase)).Add.Execute(null);
        var windows = Ints(role)["windows"] as JsonArray;
        // Whether a damage frame exists decides what the add is expected to produce.
        long? damageFrame = PyJson.TryInt(Ints(role)["damage frame"], out var dfValue) ? dfValue : null;
        // With a damage frame d, the new window must start at max(0, d - 2) and read "ring
        // shakes": d = 15 gives 13, d = 1 gives 0. Without one, it must start at the playhead, 20.
        Expect(windows?.Count == windowCount + 1 && PyJson.TryInt(windows![^1]!["from"], out var winFrom)
            && (damageFrame is { } dmgAt ? winFrom == Math.Max(0, dmgAt - 2) && windows[^1]!["what"]?.ToString() == "ring shakes" : winFrom == 20),
            damageFrame is { } shakeAt ? $"ring shakes added at the damage frame ({Math.Max(0, shakeAt - 2)} to {shakeAt}), as the original moves have them" : "a window added at the playhead (frame 20)");
        // Two whats in one window are shown apart, and the one written is the game's own join of them.
        var shown = ed.Sections.SelectMany(s => s.Rows).OfType<WindowRow>().Last();
        // From 40 and To 30 are set in reverse on purpose, so the next checks run sees a window
        // that ends before it starts; Kind, Rope and By are the pieces joined into "what".
        shown.From = "40"; shown.To = "30"; shown.Kind = "ropes"; shown.Rope = "top rope"; shown.By = "left foot";
        // The last element of the windows array is the window just added and edited.
        var written = (Ints(role)["windows"] as JsonArray)!.Last()!;
        Expect(written["what"]?.ToString() == "top rope, left foot", $"a window split: ropes · top rope · left foot = \"{written["what"]}\"");
        // Switching the kind to screen shake changes the row itself: its two frames become moments
        // labelled first and second.
        shown.Kind = "screen shake";
        Expect(shown.IsTwoMoments && shown.FromLabel == "first", "a screen shake's frames are \"first\" and \"second\"");
        // The checks reach the move's own numbers too: a window that ends before it starts.
        ed.RunChecksNow();
        // The check must name this role and mention "before it starts", and while such a check
        // stands the Test command can't run.
        Expect(ed.Checks.Any(c => c.Role == role && c.Detail.Contains("before it starts")), "a window ending before it starts is \"to fix\"");
        Expect(!ed.TestCommand.CanExecute(null), "Test in game waits while something is to fix");
        Console.WriteLine("  checks now: " + ed.ChecksText);
        // Every check is printed with its class, so the output shows the whole state and not only
        // the one asserted on.
        foreach (var c in ed.Checks) Console.WriteLine($"    {(c.ToFix ? "to fix" : "to look at")}: {c.Text}: {c.Detail}");

        // Sounds: a sound's values are named, and a sound that takes none writes none.
        ed.Tab = "sounds";
        var soundCount = (Ints(role)["sounds"] as JsonArray)?.Count ?? 0;
        // A baseline sound count is taken, then the playhead goes to 10 so the added sound's frame
        // is known.
        ed.SeekFrame(10);
        ed.Sections.First(s => s.Title.StartsWith(MoveLabels.Sounds, StringComparison.OrdinalIgnoreCase)).Add.Execute(null);
        Expect((Ints(role)["sounds"] as JsonArray)?.Count == soundCount + 1, "a sound added at the playhead");
        // The new row is told apart from any existing sounds by its frame text "10", the playhead
        // frame it was added at.
        var added = ed.Sections.First(s => s.Title.StartsWith(MoveLabels.Sounds, StringComparison.OrdinalIgnoreCase)).Rows.OfType<SoundRow>().First(r => r.Frame == "10");   // the one added at the playhead
        added.Sound = "FLEX shout";
        // FLEX shout must bring two value slots with preset selections; the exact values 16417 and
        // 0 are compared as shown.
        Expect(added.Slots.Count == 2 && added.Slots[0].Selected?.Value == 16417 && added.Slots[1].Selected?.Value == 0L,
            $"another sound brings its own named values ({added.Slots.Count}: {string.Join(" / ", added.Slots.Select(s => s.Label))})");
        added.Sound = "Stomp";
        // Stomp must clear the slots and leave the written object, found by frame 10 and name,
        // with neither "value" nor "values".
        Expect(added.Slots.Count == 0 && (Ints(role)["sounds"] as JsonArray)!.OfType<JsonObject>().Any(o => o["frame"]?.ToString() == "10" && o["sound"]?.ToString() == "Stomp" && !o.ContainsKey("value") && !o.ContainsKey("values")),
            "a sound that takes no value writes none");
        added.Sound = "Controller vibration";
        // Controller vibration gets a first-slot choice above 1 and First time only turned on, so
        // the sound, its value and the flag are all written.
        added.Slots[0].Selected = added.Slots[0].Choices.First(c => c.Value > 1);
        added.FirstTimeOnly = true;
        var withExtra = (Ints(role)["sounds"] as JsonArray)!.OfType<JsonObject>().First(o => o["sound"]?.ToString() == "Controller vibration");
        Expect(withExtra["sound"]?.ToString() == "Controller vibration" && withExtra["first time only"] is JsonValue firstOnly && firstOnly.GetValue<bool>(),
            "its sound, value and first time only written");

        // Dragging the damage frame twice in one drag is one undo step.
        var damageMoment = ed.Animation.Roles.First(p => p.Role == ed.Doc.Parts[0].Roles[role].Role).Moments.FirstOrDefault(m => m.Key == "damage frame");
        if (damageMoment is not null)
        {
            // BeginDrag and EndDrag bracket both DragMoment calls, and that bracket is what must
            // make the two moves one undo step.
            ed.BeginDrag();
            ed.DragMoment(role, damageMoment, damageMoment.From + 3);
            // The second call passes a copy of the moment with From and To already at the first
            // target, as the view holds it after the first move; the final target is the start
            // plus 7.
            ed.DragMoment(role, damageMoment with { From = damageMoment.From + 3, To = damageMoment.From + 3 }, damageMoment.From + 7);
            ed.EndDrag();
            Expect(PyJson.TryInt(Ints(role)["damage frame"], out var frameAfter) && frameAfter == damageMoment.From + 7,
                $"the damage frame dragged from {damageMoment.From} to {damageMoment.From + 7}");
            // A single undo must return all the way to the starting frame, and a single redo must
            // go back to start plus 7.
            ed.UndoCommand.Execute(null);
            Expect(PyJson.TryInt(Ints(role)["damage frame"], out frameAfter) && frameAfter == damageMoment.From, "undo puts it back (one step for the whole drag)");
            ed.RedoCommand.Execute(null);
            Expect(PyJson.TryInt(Ints(role)["damage frame"], out frameAfter) && frameAfter == damageMoment.From + 7, "redo moves it again");
        }
        // A sound dragged keeps the list in frame order.
        var sounds = (JsonArray)Ints(role)["sounds"]!;
        if (sounds.Count >= 2)
        {
            // The first sound moment in the view's order is dragged to frame 60, after which the
            // sounds array must still be sorted by frame.
            var first = ed.Animation.Roles.First(p => p.Role == ed.Doc.Parts[0].Roles[role].Role).Moments.First(m => m.Kind == MomentKind.Sound);
            ed.BeginDrag();
            ed.DragMoment(role, first, 60);
            ed.EndDrag();
            // Frames are read back with -1 for any that don't parse and are compared with their
            // own sorted order.
            var frames = sounds.Select(s => PyJson.TryInt(s!["frame"], out var f) ? f : -1).ToList();
            Expect(frames.SequenceEqual(frames.Order()), $"a sound dragged to 60: the list stays in frame order ({string.Join(", ", frames)})");
        }

        ed.Tab = "animation";
        ed.RoleIndex = role;
        // Back on the animation tab, the reversed window added earlier is the last WindowRow and
        // is removed.
        ed.Sections.SelectMany(s => s.Rows).OfType<WindowRow>().Last().Remove.Execute(null);
        // Impact goes to 35, or to the last frame when that is smaller, bringing it back into
        // range after the 500 typed earlier.
        if (Ints(role).ContainsKey("impact")) Row<FrameRow>("Impact").Text = Math.Min(35, lastFrame).ToString();
        ed.RunChecksNow();
        // With both problems undone, ToFix must be 0 and the Test command must be able to run
        // again.
        Expect(ed.ToFix == 0 && ed.TestCommand.CanExecute(null), $"fixed: {ed.ChecksText}");
        var look = ed.Checks.FirstOrDefault(c => !c.ToFix);
        if (look is not null)
        {
            ed.MeantItCommand.Execute(look);
            Expect(!ed.Checks.Any(c => c.Id == look.Id) && ed.HasPutAway,
                $"\"I meant it\" puts \"{look.Text}\" away ({ed.PutAwayText})");
            // Put-away checks are shown again before the save that follows.
            ed.ShowAllChecksCommand.Execute(null);
        }
        // The snapshot taken before saving is compared with a fresh load from the work folder, so
        // the save must write every file exactly as the editor holds it.
        var savedText = ed.Doc.Snapshot();
        ed.SaveCommand.Execute(null);
        Expect(!ed.Dirty, "saved: " + ed.SavedText);
        var reopened = MoveDocument.Load(item.MoveFolder);
        Expect(reopened.Snapshot() == savedText, "reopened from the work folder: every file equal to the editor's");
        // Item3 of the loaded game tuple, later named moveNames, is what MovePack needs in order
        // to pack the folder.
        var packNames = vm.LoadGameAsync().Result.Item3;
        var packed = MovePack.Pack(item.MoveFolder, packNames);
        // Packed numbers are read by index as the messages label them: Record[0] the hit, Play[16]
        // the speed, Play[12] the damage frame.
        Expect(packed.Record[0] == before, $"packed as the game will read it: f0 (hit) {packed.Record[0]}");
        Expect(packed.Roles.All(r => r.Play[16] == 150),
               "each animation's f16 (speed): " + string.Join(", ", packed.Roles.Select(r => r.Play[16])));
        // Only when a damage frame was dragged: the packed value must be the start plus 7 that the
        // redo left.
        if (damageMoment is not null) Expect(packed.Roles[role].Play[12] == damageMoment.From + 7, $"the {packed.Roles[role].Role}'s f12 (damage frame): {packed.Roles[role].Play[12]}");
        // The sound added with First time only must carry the Spec.FirstTimeOnly bit in its packed
        // Id.
        Expect(packed.Roles[role].Sounds.Any(s => (s.Id & Spec.FirstTimeOnly) != 0), "the added sound (dragged to 60) packed with first time only");
        if (writeTest)
        {
            // What the game's Test in game would do: write this animation into the game's folder for a slot.
            var slots = GameTest.SlotsFor(ed.Doc.Parts[0].Move);
            Console.WriteLine("Test in game: the slots offered: " + string.Join(", ", slots.Select(s => (s.Slot == -1 ? "AI " : "") + s.Name)));
            // Runs only with a game link and at least one slot offered; slot 0 is preferred, and
            // otherwise the first slot offered is used.
            if (vm.Link is { } link && slots.Count > 0)
            {
                var pick = slots.FirstOrDefault(s => s.Slot == 0) ?? slots[0];
                // Prepare returns null on success and an error text otherwise, and that text
                // doubles as the failure message.
                var code = GameTest.Prepare(link, ed.Doc, item.Name, pick);
                Expect(code is null, code ?? $"the test copy written into {link.DataDir} (slot {pick.Slot})");
                // Every file written under mods/alrovio test in the data folder is listed with its
                // size, and then the test project's project.json is printed on one line.
                foreach (var file in Directory.EnumerateFiles(Path.Combine(link.DataDir, "mods", "alrovio test"), "*", SearchOption.AllDirectories))
                    Console.WriteLine($"    {Path.GetRelativePath(link.DataDir, file)} ({new FileInfo(file).Length} bytes)");
                Console.WriteLine("    " + File.ReadAllText(Path.Combine(link.DataDir, "projects", "Tool test", "project.json")).ReplaceLineEndings(" ").Replace("  ", ""));
            }
        }

        // The chained fight behind the game position, built from this very document.
        Console.WriteLine("Before and after:");
        // Waits for the context task before the chain is switched on, so Chain is built from
        // loaded data.
        Settle(ed.ContextReady);
        ed.SelectedPart = ed.Parts[0];
        ed.WithContext = true;
        // After WithContext is turned on, RunJobs lets any chain work queued on the UI thread
        // finish before Chain is read.
        Dispatcher.UIThread.RunJobs();
        // One track is expected for each role playing in the Animation view.
        Expect(ed.Chain is not null && ed.Chain.Tracks.Count == ed.Animation.Roles.Count,
            $"worked out for every animation playing ({ed.Chain?.Tracks.Count} wrestlers, {ed.Chain?.Length} pictures)");
        var context = ed.Chain;
        if (context is not null)
        {
            foreach (var track in context.Tracks)
                Console.WriteLine($"    {track.Name}: {string.Join(" > ", track.Segments.Select(s => s.Label))} | {track.After}");
            if (ed.Kind is "front grapple" or "back grapple")
                Expect(context.MoveStart == 40, $"the move starts at picture {context.MoveStart} (his stance 20 + the lock-up 20)");
            // The last segment of every track must carry the note "the stance".
            Expect(context.Tracks.All(tr => tr.Segments[^1].Note == "the stance"), "each wrestler ends back in his stance");
            // His lie: the original formula from his part's own hit.
            var atk = ed.Doc.Parts.Count > 1 && ed.Doc.Parts[1].Type is "hold" or "pin" or "submission" ? ed.Doc.Parts[1] : ed.Doc.Parts[0];
            var hit = PyJson.TryInt(atk.Move["damage"]?["hit"], out var hv) ? (int)hv : 0;
            // The first segment anywhere whose note starts with "lies " gives the lying length
            // that is compared with LyingPictures.
            var lying = context.Tracks.FirstOrDefault(tr => tr.Segments.Any(s => s.Note.StartsWith("lies ")))?.Segments.FirstOrDefault(s => s.Note.StartsWith("lies "));
            if (lying is not null)
            {
                Expect(lying.Pictures == LyingPictures(hit), $"he lies {lying.Pictures} pictures: the original formula for a fresh opponent and hit {hit} gives {LyingPictures(hit)}");
                ed.Tab = "move";
                // Hit is typed only when it came from part 0, whose move tab is showing; 16 must
                // change the lying length at once, and undo then puts it back.
                if (ReferenceEquals(atk, ed.Doc.Parts[0]))
                {
                    Row<NumberRow>("Hit").Text = "16";
                    Dispatcher.UIThread.RunJobs();
                    var lies = ed.Chain?.Tracks.FirstOrDefault(tr => tr.Segments.Any(s => s.Note.StartsWith("lies ")))?.Segments.FirstOrDefault(s => s.Note.StartsWith("lies "))?.Pictures;
                    Expect(lies == LyingPictures(16), $"the damage typed as 16: he lies {lies} picture(s) at once (the formula: {LyingPictures(16)})");
                    ed.UndoCommand.Execute(null);
                    Dispatcher.UIThread.RunJobs();
                }
            }
            // The context tab holds the chain's own settings, among them a Lock-up pick and the
            // joins between segments.
            ed.Tab = "context";
            Dispatcher.UIThread.RunJobs();
            Console.WriteLine("    the tab: " + string.Join(" | ", ed.Sections.Select(s => s.Title)));
            var lockUpRow = Rows().OfType<PickRow>().FirstOrDefault(r => r.Label == "Lock-up");
            if (lockUpRow is not null)
            {
                // With the lock-up set to none, the move must start at picture 20, with only the
                // stance before it.
                lockUpRow.Selected = lockUpRow.Items.First(i => i.Value == "none");
                Dispatcher.UIThread.RunJobs();
                Expect(ed.Chain?.MoveStart == 20, $"the lock-up set to none: the move starts at picture {ed.Chain?.MoveStart}");
            }
            var joinRows = Rows().OfType<JoinRow>().ToList();
            Expect(joinRows.Count > 0, $"the joins listed: {string.Join("; ", joinRows.Select(j => j.Text))}");
            // The scenario that plays every ending in turn must yield two or more scenarios, and
            // Item2 of each is printed.
            ed.Scenario = "Every ending, one after another";
            Dispatcher.UIThread.RunJobs();
            Expect(ed.Chain is not null && ed.Chain.Scenarios.Count >= 2,
                "every ending, one after another: " + string.Join(", ", ed.Chain?.Scenarios.Select(s => s.Item2) ?? Array.Empty<string>()));
            // Back to a single scenario before the camera checks, which read the chain as it
            // stands then.
            ed.Scenario = "This choice";
            var view = ed.Chain!;
            // The camera needs a shot for every picture, each with its eye at a larger X than its
            // aim point.
            Expect(view.Shots.Length == view.Length && view.Shots.All(shot => shot.Eye.X - shot.Aim.X > 0), $"the fight camera: a shot every picture, from the side ({view.Shots[0].Eye.X - view.Shots[0].Aim.X:0.0} units out at the start)");
            ed.View = "Fight";
            ed.SeekPicture(view.MoveStart + 10);
            // The Fight view at 10 pictures past the move's start must yield a FightShot; the view
            // is then set back to Side.
            Expect(ed.FightShot.HasValue, "As the player sees it: the view looks through it");
            ed.View = "Side";
        }

        // Compare: every wrestler's key frames drawn into one strip.
        ed.Comparing = true;
        // Comparing is turned on, and its data is awaited before anything is read.
        Settle(ed.CompareReady);
        ed.SeekPicture(50);
        // At picture 50 there must be six or more compare rows and at least one ghost drawn.
        Expect(ed.CompareRows.Count >= 6 && ed.Ghosts.Count > 0, $"compare: {ed.CompareMove?.Text}; {ed.Ghosts.Count} wrestlers drawn; {string.Join("; ", ed.CompareRows.Select(l => l.What + " " + l.Mine))}");
        ed.LineUpAt = "the impact";
        // Lining up at the impact must be reported in CompareNow; comparing is switched off after.
        Expect(ed.CompareNow.Contains("lined up at the impact"), ed.CompareNow);
        ed.Comparing = false;

        Console.WriteLine("posing:");
        ed.SelectedPart = ed.Parts[0];
        ed.Tab = "pose";
        ed.RoleIndex = 0;
        var poseRole = ed.Doc.Parts[0].Roles[0];
        var poseClip = Clip.Read(poseRole.Bin, ed.Skeleton);
        var keyFrames = poseClip.KeyFrames();
        // t is the first frame after the first key that isn't itself a key, or -1. For keys 0, 1,
        // 5 and a last frame of 40 the range is 1 to 39, so t is 2; the last frame is never
        // chosen.
        var t = Enumerable.Range(keyFrames[0] + 1, Math.Max(0, poseClip.LastFrame - keyFrames[0] - 1)).FirstOrDefault(f => !keyFrames.Contains(f), -1);
        Expect(t > 0, $"a frame between keys to pose at: {t} (keys at {string.Join(", ", keyFrames.Take(8))} …)");
        if (t > 0)
        {
            ed.SeekFrame(t);
            // A copy of the role's bytes before any posing; the undo checks below compare against
            // it.
            var ctx = poseRole.Bin.ToArray();

            // a key: turn the left forearm 30° — a key at the playhead.
            var typed = new EditPose(ed.Skeleton, PoseEngine.Sample(ed.Skeleton, poseClip, t));
            typed.Turn(12, new Vec3d(1, 0, 0), 30);
            // PoseForTest applies that turn through the editor, which must add exactly one key, at
            // t.
            ed.PoseForTest(12, new Vec3d(1, 0, 0), 30);
            var forearm = Clip.Read(poseRole.Bin, ed.Skeleton);
            Expect(forearm.KeyFrames().Contains(t) && forearm.KeyFrames().Count == keyFrames.Count + 1, $"one key made at frame {t} ({keyFrames.Count} → {forearm.KeyFrames().Count} key frames)");
            var read = PoseEngine.Pose(ed.Skeleton, forearm, t);
            // Both measures are distances in units: deg compares the vector from joint 12 to 13,
            // dis compares joint 13's point, and small leftovers are allowed for rounding.
            var deg = (read.Point(13) - read.Point(12) - (typed.Point(13) - typed.Point(12))).Length;
            var dis = (read.Point(13) - typed.Point(13)).Length;
            Expect(deg < 0.002 && dis < 0.01, $"the left forearm turned 30°: read back by the original sampler, the forearm {deg:0.00000} units from the turn worked out apart, the wrist {dis:0.0000} (the hips' rounding)");

            // outside the keys either side nothing moves.
            var prev = keyFrames.Last(f => f < t);
            var next = keyFrames.FirstOrDefault(f => f > t, poseClip.LastFrame);
            // prev is the last key before t and next is the first key after it, or the clip's last
            // frame; on frames at or beyond either, the new clip must match the old one.
            var dir = MaxMoved(poseClip, forearm, f => f <= prev || f >= next);
            Expect(dir < 0.01, $"outside the keys either side ({prev} and {next}) nothing moved: {dir:0.0000} units at most (the new keys' rounding)");
            Expect(ed.Dirty && ed.CanUndo, "unsaved, and it can be undone");

            // end: the right hand moved, on the same key.
            var rightHand = PoseEngine.Pose(ed.Skeleton, forearm, t).Point(19);
            // Joint 19 is moved by (0, 1, 1) with no turn; it must land there within 0.001, and
            // the key at t must be reused.
            ed.PoseForTest(19, new Vec3d(0, 1, 1));
            var moved = Clip.Read(poseRole.Bin, ed.Skeleton);
            var endError = (PoseEngine.Pose(ed.Skeleton, moved, t).Point(19) - (rightHand + new Vec3d(0, 1, 1))).Length;
            Expect(endError < 0.001, $"the right hand moved: read back {endError:0.00000} units from where it was taken");
            Expect(moved.KeyFrames().Count == keyFrames.Count + 1, "the second change goes on the same key");
            // Joint 13 is compared with the clip after the first change only, so the second change
            // must leave it where it was.
            Expect((PoseEngine.Pose(ed.Skeleton, moved, t).Point(13) - PoseEngine.Pose(ed.Skeleton, forearm, t).Point(13)).Length < 1e-6, "the left forearm's turn kept");
            var twoChanges = poseRole.Bin.ToArray();
            ed.UndoCommand.Execute(null);
            // After one undo, the bytes must equal the saved copy rebuilt by ClipWriter.Replace
            // with the first change alone.
            Expect(ed.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(ClipWriter.Replace(ctx, forearm, ed.Skeleton)), "undo: the hand back (one step for the drag)");
            ed.UndoCommand.Execute(null);
            Expect(ed.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(ctx), "undo again: the animation's bytes as they were");
            ed.RedoCommand.Execute(null); ed.RedoCommand.Execute(null);
            // Two redos must give back exactly the bytes held after both changes.
            Expect(ed.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(twoChanges), "redo twice: both changes back");

            // the mouse: a camera set up beside the body, the right hand dragged up, then the left forearm swept.
            var far = ed.Drawn[ed.PosedIndex];
            // goal is a point 45 units from the figure's point 1, 8° up from the X axis, and is
            // passed as the camera's first argument.
            var goal = far.Points[1] + new Vec3d(45 * Math.Cos(8 * Math.PI / 180), 45 * Math.Sin(8 * Math.PI / 180), 0);
            // The camera looks from goal toward point 1; right is that direction crossed with Y
            // up, and up is right crossed with that direction.
            var eyeFit = EditPose.Norm(far.Points[1] - goal);
            var rightFit = EditPose.Norm(EditPose.Cross(eyeFit, new Vec3d(0, 1, 0)));
            // The focal length 760 / (2 tan 20°) is about 1044 pixels, which gives a 40° view
            // across 760 pixels, centred at (550, 380).
            var cam = new ViewCamera(goal, eyeFit, rightFit, EditPose.Cross(rightFit, eyeFit), 760 / (2 * Math.Tan(20 * Math.PI / 180)), 550, 380);
            (double X, double Y) PixelOf(Vec3d p)
            {
                // PixelOf projects through a pinhole: the offset from the eye is split along right
                // and up, divided by its depth along forward, scaled by the focal length, and Y is
                // flipped. At depth 100, a point 10 units to the right lands about 104 pixels
                // right of 550.
                var d = p - cam.Eye;
                var depth = EditPose.Dot(d, cam.Forward);
                return (cam.CentreX + EditPose.Dot(d, cam.Right) / depth * cam.Focal, cam.CentreY - EditPose.Dot(d, cam.Up) / depth * cam.Focal);
            }
            var (midX, midY) = PixelOf(far.Points[19]);
            // Joint 19 is grabbed where it is drawn and dragged up in two steps of 20 pixels, and
            // EndPose closes the drag.
            ed.BeginPose(ed.PosedIndex, 19, cam, midX, midY);
            ed.DragPose(cam, midX, midY - 20); ed.DragPose(cam, midX, midY - 40);
            ed.EndPose();
            var (endX, endY) = PixelOf(ed.Drawn[ed.PosedIndex].Points[19]);
            // After the drag the hand must be drawn within a pixel of a point 40 pixels above
            // where it started.
            Expect(Math.Abs(endX - midX) < 1 && Math.Abs(endY - (midY - 40)) < 1, $"the right hand dragged 40 pixels up with the mouse: on screen it moved ({endX - midX:0.0}, {endY - midY:0.0})");
            far = ed.Drawn[ed.PosedIndex];
            var (elbowX, elbowY) = PixelOf(far.Points[12]);
            var (wristX, wristY) = PixelOf(far.Points[13]);
            // ScreenAngle takes dy and then dx; this is the forearm's on-screen direction before
            // the sweep.
            var startAngle = ScreenAngle(wristY - elbowY, wristX - elbowX);
            // The forearm is grabbed at its on-screen midpoint, and the mouse then moves on a
            // circle round the elbow at half the forearm's screen length, 10°, 20° and 30° past
            // the start angle.
            ed.BeginPose(ed.PosedIndex, 12, cam, (elbowX + wristX) / 2, (elbowY + wristY) / 2);
            var radius = Math.Sqrt(Math.Pow((wristX - elbowX) / 2, 2) + Math.Pow((wristY - elbowY) / 2, 2));
            for (var pan = 1; pan <= 3; pan++)
                ed.DragPose(cam, elbowX + radius * Math.Cos((startAngle + 10 * pan) * Math.PI / 180), elbowY + radius * Math.Sin((startAngle + 10 * pan) * Math.PI / 180));
            ed.EndPose();
            far = ed.Drawn[ed.PosedIndex];
            var (elbowAfterX, elbowAfterY) = PixelOf(far.Points[12]);
            var (wristAfterX, wristAfterY) = PixelOf(far.Points[13]);
            var swept = ScreenAngle(wristAfterY - elbowAfterY, wristAfterX - elbowAfterX) - startAngle;
            // The difference is wrapped into -180..180: a raw -330 becomes -330 - 360 ×
            // round(-0.917) = 30.
            swept -= 360 * Math.Round(swept / 360);
            // The sweep must be 30° within 1.5°, and the elbow must stay within half a pixel.
            Expect(Math.Abs(swept - 30) < 1.5 && Math.Abs(elbowAfterX - elbowX) < .5 && Math.Abs(elbowAfterY - elbowY) < .5,
                $"the left forearm swept 30° round its elbow with the mouse: on screen it turned {swept:0.00}°, the elbow stayed");
            var couldUndo = ed.CanUndo;
            ed.UndoCommand.Execute(null);
            ed.UndoCommand.Execute(null);
            // Each mouse drag is one undo step, so two undos must land exactly on the bytes held
            // after the two changes made by code.
            Expect(couldUndo && ed.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(twoChanges), "the two mouse drags undone, one step each");
            ed.SaveCommand.Execute(null);
            var keyed = MoveDocument.Load(item.MoveFolder);
            var kin = Clip.Read(keyed.Parts[0].Roles[0].Bin, ed.Skeleton);
            // After saving and reloading from the work folder, the bytes must match and the key at
            // t must still be there.
            Expect(keyed.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(twoChanges) && kin.KeyFrames().Contains(t), $"saved and read again from the work folder: the key at {t} there ({keyed.Parts[0].Roles[0].BinFile})");

            Console.WriteLine("posing, part 2:");
            var start = PoseNow(0);
            // Using the ring handle, joint 13 is turned by 40° about X; points 12 and 13 must stay
            // put, and point 14 must move more than 0.1.
            ed.PoseForTest(13, new Vec3d(1, 0, 0), 40, PoseHandle.Ring);   // the ring turns the hand on its own
            var ringed = PoseNow(0);
            Expect((ringed.Point(12) - start.Point(12)).Length < .01 && (ringed.Point(13) - start.Point(13)).Length < .01 && (ringed.Point(14) - start.Point(14)).Length > .1,
                $"the left hand turned on its own by its ring: the forearm stayed ({(ringed.Point(13) - start.Point(13)).Length:0.0000}), the fist moved {(ringed.Point(14) - start.Point(14)).Length:0.00}");
            // The hand's direction from 19 to 20 is kept, to compare after the arm is moved by its
            // hand.
            var handTurn = ringed.Point(20) - ringed.Point(19);
            ed.PoseForTest(19, new Vec3d(0, 1, 0));                        // the arm moved by its hand: the hand keeps its own turn
            var swung = PoseNow(0);
            var swungTurn = swung.Point(20) - swung.Point(19);
            Expect((swung.Point(19) - ringed.Point(19) - new Vec3d(0, 1, 0)).Length < .01 && (swungTurn - handTurn).Length < .01, $"the right arm moved by its hand: the hand kept its turn ({(swungTurn - handTurn).Length:0.0000} off)");
            // FeetStayPut is turned on before the lift handle lowers point 1 by 1.5, and it stays
            // on for the ring turn that follows.
            ed.FeetStayPut = true;
            ed.PoseForTest(1, new Vec3d(0, -1.5, 0), 0, PoseHandle.Lift);  // the hips lowered by their handle
            var lowered = PoseNow(0);
            Expect(Math.Abs(lowered.Point(1).Y - swung.Point(1).Y + 1.5) < .01 && FeetApart(lowered, swung) < .01, $"the hips lowered 1.5 by their handle ({lowered.Point(1).Y - swung.Point(1).Y:0.000}), the feet kept ({FeetApart(lowered, swung):0.0000} off)");
            ed.PoseForTest(1, new Vec3d(0, 1, 0), 30, PoseHandle.Ring);    // the whole body turned by the hips' ring
            var turned = PoseNow(0);
            var hipTurn = HipTurn(turned) - HipTurn(lowered);
            // The change in the hips' facing is wrapped into -180..180, and its size, not its
            // sign, must be 30° within 0.5.
            hipTurn -= 360 * Math.Round(hipTurn / 360);
            Expect(Math.Abs(Math.Abs(hipTurn) - 30) < .5 && FeetApart(turned, lowered) < .01, $"the whole body turned by the hips' ring: the hips turned {hipTurn:0.00}°, the feet kept ({FeetApart(turned, lowered):0.0000} off)");
            // The bytes before mirroring are kept; one mirror must put every joint on its
            // partner's mirrored place within 0.1, and a second must return these exact bytes.
            var unmirrored = ed.Doc.Parts[0].Roles[0].Bin.ToArray();
            ed.MirrorPose();
            var mirrored = PoseNow(0);
            Expect(MirroredApart(mirrored, turned) < .1, $"mirror this pose: every joint on its partner's mirrored place within {MirroredApart(mirrored, turned):0.000} units (the skeleton's own left / right difference)");
            ed.MirrorPose();                    // and back — mirroring twice returns the same bytes
            Expect(ed.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(unmirrored), "mirrored twice: the same bytes back");
            ed.UndoCommand.Execute(null);
            // One undo leaves the first mirror in place, so the bytes differ; redo returns to the
            // twice-mirrored bytes.
            Expect(!ed.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(unmirrored), "undo: the first mirror back (one step each)");
            ed.RedoCommand.Execute(null);
            Expect(ed.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(unmirrored), "redo: mirrored twice again");
            ed.CopyPose();
            // The pose at t is copied; pasteAt is the first non-key frame after t, judged on the
            // keys as they were before any posing.
            var pasteAt = Enumerable.Range(t + 1, Math.Max(0, poseClip.LastFrame - t - 1)).FirstOrDefault(f => !keyFrames.Contains(f), -1);
            Expect(pasteAt > 0, $"another frame to paste on: {pasteAt}");
            if (pasteAt > 0)
            {
                ed.SeekFrame(pasteAt);
                var bytes = ed.Doc.Parts[0].Roles[0].Bin.ToArray();
                ed.PastePose();
                // Pasting must reproduce the pose from t on pasteAt, and PasteMirrored its mirror;
                // two undos must then restore the bytes from before both.
                Expect(PoseApart(PoseOf(0, pasteAt), turned) < .01, $"pasted at frame {pasteAt}: the pose of frame {t} ({PoseApart(PoseOf(0, pasteAt), turned):0.0000} units off)");
                ed.PasteMirrored();
                Expect(MirroredApart(PoseOf(0, pasteAt), turned) < .1, $"pasted mirrored at frame {pasteAt}: every joint on its partner's mirrored place within {MirroredApart(PoseOf(0, pasteAt), turned):0.000}");
                ed.UndoCommand.Execute(null);
                ed.UndoCommand.Execute(null);
                Expect(ed.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(bytes), "both pastes undone, one step each");
                if (ed.Doc.Parts[0].Roles.Count > 1)   // the other animation: the attacker's pose pasted on the receiver
                {
                    ed.RoleIndex = 1;
                    var receiver = Clip.Read(ed.Doc.Parts[0].Roles[1].Bin, ed.Skeleton);
                    // On the second role, the same copied pose is pasted at pasteAt, or at that
                    // role's last frame when it is earlier.
                    var at = Math.Min(pasteAt, receiver.LastFrame);
                    ed.SeekFrame(at);
                    ed.PastePose();
                    Expect(PoseApart(PoseOf(1, at), turned) < .01, $"pasted on the receiver at frame {at}: the attacker's pose ({PoseApart(PoseOf(1, at), turned):0.0000} units off)");
                    ed.RoleIndex = 0;
                }
            }
            ed.SaveCommand.Execute(null);
            var now = MoveDocument.Load(item.MoveFolder);
            // Every role's reloaded bytes are zipped with the editor's and must match one for one.
            Expect(now.Parts[0].Roles.Select(r => r.Bin).Zip(ed.Doc.Parts[0].Roles.Select(r => r.Bin)).All(p => p.First.AsSpan().SequenceEqual(p.Second)), "saved and read again: every animation as posed");

            // ghost poses, then a ready-made pose put in, mirrored, undone, and my own saved pose.
            Console.WriteLine("posing, part 3:");
            ed.RoleIndex = 0;
            ed.SeekFrame(t);
            var keysNow = Clip.Read(ed.Doc.Parts[0].Roles[0].Bin, ed.Skeleton).KeyFrames();
            var (ghostBefore, ghostAfter) = ed.GhostKeys();
            // At t, which is now a key, GhostKeys must give the keys before and after it, or -1
            // after the last, and two ghost poses must be drawn.
            Expect(keysNow.Contains(t) && ghostBefore == keysNow.Last(f => f < t) && ghostAfter == keysNow.FirstOrDefault(f => f > t, -1) && ed.PoseGhosts?.Count == 2,
                $"ghost poses on the key at {t}: the keys before ({ghostBefore}) and after ({ghostAfter}), {ed.PoseGhosts?.Count} drawn");
            // away is the first non-key frame after the first key, judged on the keys as they are
            // now.
            var away = Enumerable.Range(keysNow[0] + 1, Math.Max(0, poseClip.LastFrame - keysNow[0] - 1)).FirstOrDefault(f => !keysNow.Contains(f), -1);
            Expect(away > 0, $"a frame between keys for a ready-made pose: {away}");
            if (away > 0)
            {
                ed.SeekFrame(away);
                var (prevKey, nextKey) = ed.GhostKeys();
                Expect(prevKey == keysNow.Last(f => f < away) && nextKey == keysNow.FirstOrDefault(f => f > away, -1), $"ghost poses between keys at {away}: {prevKey} and {nextKey}");
                ed.ShowGhostPoses = false;
                // Turning ghosts off must set PoseGhosts to null; ghosts are turned back on before
                // the ready-made poses load.
                Expect(ed.PoseGhosts == null, "ghost poses switched off: none drawn");
                ed.ShowGhostPoses = true;
                Settle(ed.LoadReadyPosesAsync());
                var tag = string.Join(", ", ed.ReadyPoseGroups.Select(g => g.Title));
                var tile = ed.ReadyPoseGroups.FirstOrDefault(g => g.Title == MoveLabels.DefaultPoses)?.Tiles.FirstOrDefault();
                // The default poses group must hold exactly 10 tiles, and its first tile is put in
                // below.
                Expect(ed.ReadyPoseGroups.FirstOrDefault(g => g.Title == MoveLabels.DefaultPoses)?.Tiles.Count == 10 && tile is not null, "the ready-made poses: " + tag);
                if (tile is not null)
                {
                    var top = ed.Doc.Parts[0].Roles[0].Bin.ToArray();
                    var hipsBefore = PoseKeys.Take(Clip.Read(top, ed.Skeleton), ed.Skeleton, away).Positions[1];
                    // Point 1's stored position before the put, and the tile's pose on its own at
                    // frame 0, which is the body to match.
                    var poseItself = PoseEngine.Pose(ed.Skeleton, PoseKeys.AsClip(tile.Pose, ed.Skeleton), 0);
                    ed.PutReadyPose(tile.Pose, false, tile.Label);
                    var put = Clip.Read(ed.Doc.Parts[0].Roles[0].Bin, ed.Skeleton);
                    var hipsAfter = PoseKeys.Take(put, ed.Skeleton, away).Positions[1];
                    Expect(put.KeyFrames().Contains(away) && BodyApart(PoseAt(away), poseItself) < .01, $"\"{tile.Label}\" put at frame {away}: the body as the original pose within {BodyApart(PoseAt(away), poseItself):0.0000} units");
                    // Putting a pose must keep point 1's X and Z where the clip had them and take
                    // Y from the pose itself, all compared exactly.
                    Expect(hipsAfter is { } hipsNowKey && hipsBefore is { } hipsWasKey && tile.Pose.Positions[1] is { } poseHips
                           && hipsNowKey.X == hipsWasKey.X && hipsNowKey.Z == hipsWasKey.Z && hipsNowKey.Y == poseHips.Y,
                        $"the hips kept on his spot (across {hipsAfter?.X} forward {hipsAfter?.Z} as before: {hipsBefore?.X} / {hipsBefore?.Z}), the pose's own height ({hipsAfter?.Y} = {tile.Pose.Positions[1]?.Y})");
                    ed.PutReadyPose(tile.Pose, true, tile.Label);
                    var mirroredPut = PoseAt(away);
                    // The mirrored put is measured around point 1 within 0.15; then two undos
                    // restore the bytes from before the first put, and redo brings back the plain
                    // put.
                    Expect(MirroredAroundHips(mirroredPut, poseItself) < .15, $"put mirrored: every joint on its partner's mirrored place within {MirroredAroundHips(mirroredPut, poseItself):0.000} (around the hips)");
                    ed.UndoCommand.Execute(null);
                    ed.UndoCommand.Execute(null);
                    Expect(ed.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(top), "both undone, one step each");
                    ed.RedoCommand.Execute(null);
                    Expect(BodyApart(PoseAt(away), poseItself) < .01, "redo: the pose back");

                    // my own pose: saved in the tool's folder, renamed, put in, deleted.
                    var library = new PoseLibrary(home);
                    // A pose library on the tool's home; after saving, its last entry is taken as
                    // the pose just saved.
                    var savedBefore = library.All().Count;
                    ed.SaveThisPose();
                    var saved = library.All();
                    var mySaved = saved.LastOrDefault();
                    var keysThere = PoseKeys.Take(Clip.Read(ed.Doc.Parts[0].Roles[0].Bin, ed.Skeleton), ed.Skeleton, away);
                    // The saved rotations must equal the keys at away with each key's Frame set to
                    // 0, and the saved-poses group must show as many tiles as the library holds.
                    Expect(saved.Count == savedBefore + 1 && mySaved is not null
                        && mySaved.Pose.Rotations.SequenceEqual(keysThere.Rotations.Select(k => k is { } x ? x with { Frame = 0 } : k))
                        && ed.ReadyPoseGroups.First(g => g.Title == MoveLabels.SavedPoses).Tiles.Count == saved.Count,
                        $"\"Save this pose\": \"{mySaved?.Name}\" in the tool's folder, read again the same numbers ({saved.Count} saved)");
                    if (mySaved is not null)
                    {
                        var renamed = library.Rename(mySaved, "Lying test");
                        Expect(library.All().Any(p => p.File == mySaved.File && p.Name == "Lying test"), "renamed, the same file");
                        // Rename must keep the same file; later is the first frame after away that
                        // isn't among the keys read before any posing.
                        var later = Enumerable.Range(away + 1, Math.Max(0, poseClip.LastFrame - away - 1)).FirstOrDefault(f => !keyFrames.Contains(f), -1);
                        if (later > 0)
                        {
                            ed.SeekFrame(later);
                            ed.PutReadyPose(renamed.Pose, false, renamed.Name);
                            // The renamed pose put at later must give the same body as at away,
                            // and undo takes it back before the pose is deleted.
                            Expect(BodyApart(PoseAt(later), PoseAt(away)) < .01,
                                $"my pose put at frame {later}: the body as at {away} ({BodyApart(PoseAt(later), PoseAt(away)):0.0000})");
                            ed.UndoCommand.Execute(null);
                        }
                        library.Delete(renamed);
                        // After the delete, the library count must be back where it started.
                        Expect(library.All().Count == savedBefore, "deleted from the tool's folder");
                    }
                    // This undo takes back the redone put from earlier, so the bytes must return
                    // to top.
                    ed.UndoCommand.Execute(null);
                    Expect(ed.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(top), "undone back to before the ready-made pose");
                }
            }
        }

        // The first frame locked to the lock-up, and the last frame matching the ending.
        Console.WriteLine("posing, part 4 (the first and last frame):");
        Settle(vm.LoadGameAsync());
        // Settle pumps the load to completion before Result is read, yielding the game, its
        // catalog and the move names.
        var (game, catalog, moveNames) = vm.LoadGameAsync().Result;
        ed.SelectedPart = ed.Parts[0];
        ed.Tab = "pose";
        ed.RoleIndex = 0;
        ed.SeekFrame(0);
        // At frame 0 of role 0, the first-frame text names the lock-up clip; the regex takes the
        // D201 or D301 in the brackets before ": locked", or an empty string when the text
        // differs.
        var lockUpName = Regex.Match(ed.FirstFrameText, "lock-up[^(]*\\((D[23]01)\\): locked").Groups[1].Value;
        Expect(ed.FrameRulesHeader.Contains("FIRST LOCKED") && lockUpName.Length > 0, $"a {ed.Kind}'s attacker: \"{ed.FirstFrameText}\" ({ed.FrameRulesHeader})");
        Expect(ed.FirstFrameText.Contains("It matches") || ed.FirstFrameText.Contains("It is close to"), "made from a game move, it already starts in the lock-up (" + lockUpName + ")");
        var lockedBytes = RoleBin(0).ToArray();  // a drag on the locked first frame is refused
        ed.PoseForTest(12, new Vec3d(1, 0, 0), 30);
        // While the first frame is locked, the same turn must leave the bytes unchanged and give a
        // hint that mentions "locked".
        Expect(RoleBin(0).AsSpan().SequenceEqual(lockedBytes) && ed.PoseHint.Contains("locked"), "a drag on the locked first frame refused: \"" + ed.PoseHint + "\"");
        ed.UnlockFirstCommand.Execute(null);
        Expect(ed.FrameRulesHeader.Contains("FIRST UNLOCKED") && ed.CanLockFirst, "unlocked (the tool's note)");
        ed.PoseForTest(12, new Vec3d(1, 0, 0), 30);
        // Once unlocked, the turn must go through, Put start must be offered, and the text must
        // stop saying it matches.
        Expect(!RoleBin(0).AsSpan().SequenceEqual(lockedBytes) && ed.CanPutStart && !ed.FirstFrameText.Contains("It matches"), "unlocked, the first frame posed: \"" + ed.FirstFrameText + "\"");
        ed.PutGameStartCommand.Execute(null);
        Expect(ed.FirstFrameText.Contains("It matches the original start") && !ed.CanPutStart, $"\"Put the original start\": the lock-up ({lockUpName}) again: \"{ed.FirstFrameText}\"");
        ed.UndoCommand.Execute(null); ed.UndoCommand.Execute(null);
        // Putting the start brings the match back; the put and the earlier turn are one undo step
        // each, so two undos restore the locked bytes.
        Expect(RoleBin(0).AsSpan().SequenceEqual(lockedBytes), "both undone, one step each");
        ed.LockFirstCommand.Execute(null);
        Expect(ed.FrameRulesHeader.Contains("FIRST LOCKED"), "locked again");
        // A move that goes on into a hold, pin or submission has no lying ending to match, so only
        // a note is printed.
        if (ed.Doc.Parts.Count > 1 && ed.Doc.Parts[1].Type is "hold" or "pin" or "submission")
            Console.WriteLine($"  (it goes on into its {ed.Doc.Parts[1].Type}: \"{ed.LastFrameText}\"; the lying ending's checks are skipped)");
        else
        {
            var lr = 1;
            var firstEnding = moveNames[51];
            // The second role's last frame is worked on; the two endings come from moveNames at
            // fixed indices, and the last frame is later expected to match game clips V101 and
            // V102.
            var secondEnding = moveNames[52];
            ed.RoleIndex = lr;
            ed.SeekFrame(RoleClip(lr).LastFrame);
            ed.LastMatches = false;
            var lastBytes = RoleBin(lr).ToArray();
            PickEnding(firstEnding);               // the switch is off, so the last frame stays as it is
            // With LastMatches off, picking an ending must leave the bytes alone, and the header
            // must read LAST FREE.
            Expect(RoleBin(lr).AsSpan().SequenceEqual(lastBytes) && ed.FrameRulesHeader.Contains("LAST FREE"), "the switch off: a new ending (" + firstEnding + ") leaves the last frame as it is");
            var unsnapped = RoleClip(lr);
            var last = unsnapped.LastFrame;
            ed.LastMatches = true;
            var should = PoseKeys.Take(GameClip("V101"), ed.Skeleton, 0);
            // Switching on must give the same bytes as SnapLast produces separately from the
            // unsnapped clip and V101's keys at frame 0.
            Expect(RoleBin(lr).AsSpan().SequenceEqual(ClipWriter.Replace(lastBytes, FrameRules.SnapLast(unsnapped, ed.Skeleton, should, false), ed.Skeleton)), "switched on: the last frame snapped (the same bytes as the rule worked out apart)");
            // The facing of the unsnapped last pose; ApartFrom turns V101 by this much before
            // measuring.
            var turn = ChainPlayer.TurnOf(ed.Skeleton, PoseEngine.Pose(ed.Skeleton, unsnapped, last));
            var snapped = PoseEngine.Pose(ed.Skeleton, RoleClip(lr), last);
            var hipsWere = PoseKeys.Take(unsnapped, ed.Skeleton, last).Positions[1];
            var hipsNow = PoseKeys.Take(RoleClip(lr), ed.Skeleton, last).Positions[1];
            // Point 1's X and Z must stay exactly as they were before the snap.
            Expect(ApartFrom(snapped, GameClip("V101"), turn) < .01 && hipsNow is { } hn && hipsWere is { } hw && hn.X == hw.X && hn.Z == hw.Z,
                $"the last frame is V101 (every joint within {ApartFrom(snapped, GameClip("V101"), turn):0.0000} around the hips, turned {turn:0.0}° as his facing), the hips kept on his spot");
            Expect(ed.FrameRulesHeader.Contains("LAST MATCHES") && ed.LastFrameText.Contains("matches"), $"\"{ed.LastFrameText}\" ({ed.FrameRulesHeader})");
            var snapBytes = RoleBin(lr).ToArray();
            ed.UndoCommand.Execute(null);                  // the snap is its own step
            Expect(RoleBin(lr).AsSpan().SequenceEqual(lastBytes), "undo: the snap taken back");
            ed.RedoCommand.Execute(null);
            // The snap is an undo step of its own, and redo must give the same snapped bytes.
            Expect(RoleBin(lr).AsSpan().SequenceEqual(snapBytes), "redo: snapped again");
            PickEnding(secondEnding);
            var turnAgain = ChainPlayer.TurnOf(ed.Skeleton, PoseEngine.Pose(ed.Skeleton, RoleClip(lr), last));
            // With the switch on, a new ending re-snaps the last frame to follow V102, measured
            // against the facing after the change.
            Expect(ApartFrom(PoseEngine.Pose(ed.Skeleton, RoleClip(lr), last), GameClip("V102"), turnAgain) < .01,
                $"the ending changed to {secondEnding}: the last frame follows it (within {ApartFrom(PoseEngine.Pose(ed.Skeleton, RoleClip(lr), last), GameClip("V102"), turnAgain):0.0000})");
            ed.UndoCommand.Execute(null);                  // the ending and the snapped frame are one step
            // A single undo must take back both the ending and the re-snap, leaving the first
            // ending and its V101 snap.
            Expect(RoleBin(lr).AsSpan().SequenceEqual(snapBytes) && ed.Doc.Parts[0].Roles[lr].Settings["ending"]?.ToString() == firstEnding, "undo: the ending and the snap taken back together (one step)");
            var matchedBytes = RoleBin(lr).ToArray();
            ed.PoseForTest(12, new Vec3d(1, 0, 0), 30);
            // A drag on the matched last frame must be refused with a hint saying it matches its
            // ending.
            Expect(RoleBin(lr).AsSpan().SequenceEqual(matchedBytes) && ed.PoseHint.Contains("matches its ending"), "a drag on the last frame refused while it matches: \"" + ed.PoseHint + "\"");
            ed.SaveCommand.Execute(null);
            var reread = MoveDocument.Load(item.MoveFolder);
            var onDisk = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "animation.json")));
            // animation.json is read raw from the item folder, and its posing notes are keyed by
            // "|" followed by the role name.
            Expect(reread.Parts[0].Roles[lr].Bin.AsSpan().SequenceEqual(RoleBin(lr))
                   && onDisk?["posing"]?["|" + ed.Doc.Parts[0].Roles[lr].Role]?["last frame"]?.ToString() == "matches its ending"
                   && onDisk?["posing"]?["|" + ed.Doc.Parts[0].Roles[0].Role]?["first frame"]?.ToString() == "locked",
                "saved and read again: the snapped frame, and the tool's notes (first locked, last matching) in animation.json");
        }
        // A standing strike made from the game: nothing locked, and "Put the original start" is its stance.
        var strikeType = catalog.Types.Where(p => p.Value == "standing strike").Select(p => p.Key).Order().First();
        // A fresh work item is made from that game move under a free name, opened the same polled
        // way, and its folder is removed after this block.
        var strike = WorkLibrary.CreateFromGame(home, game, catalog, moveNames, strikeType, WorkLibrary.FreeName(home, "FRAME RULES STRIKE"));
        var opening = vm.OpenEditorAsync(strike);
        while (!opening.IsCompleted) { Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(10); }
        var strikeEd = vm.Editor;
        // The new editor must be a different object from ed, which the local helpers still read.
        if (strikeEd is not null && !ReferenceEquals(strikeEd, ed))
        {
            strikeEd.Tab = "pose";
            strikeEd.RoleIndex = 0;
            strikeEd.SeekFrame(0);
            var strikeBytes = strikeEd.Doc.Parts[0].Roles[0].Bin.ToArray();
            Expect(strikeEd.FrameRulesHeader.Contains("FIRST FREE") && !strikeEd.CanUnlockFirst && strikeEd.FirstFrameText.Contains("stance (A109)"), $"a standing strike: \"{strikeEd.FirstFrameText}\" ({strikeEd.FrameRulesHeader})");
            strikeEd.PoseForTest(12, new Vec3d(1, 0, 0), 30);
            // A standing strike's first frame starts free and can't be unlocked further; its text
            // names stance A109, and a turn must change its bytes.
            Expect(!strikeEd.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(strikeBytes), "its first frame can be posed (nothing locked)");
            strikeEd.PutGameStartCommand.Execute(null);
            var stance = PoseEngine.Pose(strikeEd.Skeleton, GameClip("A109"), 0);
            var startNow = PoseEngine.Pose(strikeEd.Skeleton, Clip.Read(strikeEd.Doc.Parts[0].Roles[0].Bin, strikeEd.Skeleton), 0);
            // Putting the start must pose frame 0 as A109's frame 0, within 0.01.
            Expect(FrameRules.Apart(startNow, stance) < .01, $"\"Put the original start\": the stance A109 ({FrameRules.Apart(startNow, stance):0.0000} apart)");
        }
        else Expect(false, "the strike made from the game (" + strike.Name + ") opened");
        // The temporary strike folder is removed, and any error from the delete is ignored.
        try { Directory.Delete(strike.Folder, true); } catch { }

        // The typed angles: a key's turn typed in and written to the clip, read back by the sampler.
        Console.WriteLine("posing, part 5 (typed angles):");
        ed.SelectedPart = ed.Parts[0];
        ed.Tab = "pose";
        ed.RoleIndex = 0;
        var anim = AttackerClip();
        var kf = anim.KeyFrames();
        // mid is the first non-key frame after the first key, from a range that stops two frames
        // before the last frame.
        var mid = Enumerable.Range(kf[0] + 1, Math.Max(0, anim.LastFrame - kf[0] - 2)).FirstOrDefault(f => !kf.Contains(f), -1);
        Expect(mid > 0, $"a frame between keys for typed angles: {mid}");
        if (mid > 0)
        {
            ed.SeekFrame(mid);
            // Picking joint 12 fills PoseAngles with its turn boxes, which must come in the order
            // the label string lists.
            ed.PickPart(ed.PosedIndex, 12);
            Expect(string.Join(", ", ed.PoseAngles.Select(a => a.Label)) == "Bend, Bend sideways, Twist",
                $"the left forearm's turns: {string.Join(", ", ed.PoseAngles.Select(a => a.Label + " " + a.Text))} ({ed.PoseAnglesTitle})");
            var bendSide = ed.PoseAngle("Bend sideways").Value;
            // The other two angles are read before Bend is typed, so the expected turn can be
            // built from them.
            var twist = ed.PoseAngle("Twist").Value;
            ed.PoseAngle("Bend").Text = "30";
            var stored = ClipWriter.RotationAt(AttackerClip(), ed.Skeleton, mid, 12);
            var keyedThere = AttackerClip().Rotations[12].Any(k => k.Frame == mid);
            var typedTurn = Quat.FromEuler(ToRadians(twist), ToRadians(30), ToRadians(bendSide));
            // The expected rotation is FromEuler(twist, 30, sideways) in radians; the stored
            // integers are divided by 4096, and the two turns are compared by the angle between
            // them.
            var off = GameAngles.Between(Quat.FromEuler(stored.X / 4096.0, stored.Y / 4096.0, stored.Z / 4096.0), typedTurn);
            Expect(keyedThere && off < .1, $"Bend typed 30: the forearm's key at frame {mid} is the turn typed ({off:0.0000}° off; stored {stored.X} / {stored.Y} / {stored.Z})");
            var sampled = PoseEngine.Sample(ed.Skeleton, AttackerClip(), mid)[12]!.Value.Rotation!.Value;
            var down = GameAngles.Between(sampled, Quat.FromEuler(stored.X / 4096.0, stored.Y / 4096.0, stored.Z / 4096.0));
            // The sampler's rotation at mid must equal the stored one to within 0.001.
            Expect(down < .001, $"read back by the original sampler: the forearm's turn {down:0.0000}° from the stored numbers");
            // The box keeps the text typed, while the shown values come back from the stored turn,
            // which is why the tolerances are 0.06 and 0.11.
            Expect(ed.PoseAngle("Bend").Text == "30" && Math.Abs(ed.PoseAngle("Bend").Value - 30) < .06
                && Math.Abs(ed.PoseAngle("Bend sideways").Value - bendSide) < .11 && Math.Abs(ed.PoseAngle("Twist").Value - twist) < .11,
                $"the box keeps \"{ed.PoseAngle("Bend").Text}\", the other two shown as before ({ed.PoseAngle("Bend sideways").Value:0.0} / {ed.PoseAngle("Twist").Value:0.0})");
            // The bytes after typing; both the scrub and the refused word below must end back on
            // these.
            var keyed0 = AttackerBin().ToArray();
            // a turn scrubbed by its name (half a degree a pixel), one undo step
            var bend = ed.PoseAngle("Bend sideways");
            var bendFrom = bend.Value;
            // ScrubTo receives the start value and the pixels moved so far: 10, 20, then 30. At
            // half a degree a pixel, 30 pixels is 15°, so Bend sideways must end 15° up while Bend
            // stays at 30.
            bend.ScrubTo(bendFrom, 10); bend.ScrubTo(bendFrom, 20); bend.ScrubTo(bendFrom, 30);
            Expect(Math.Abs(bend.Value - (bendFrom + 15)) < .11 && Math.Abs(ed.PoseAngle("Bend").Value - 30) < .11,
                $"Bend sideways dragged by its name 30 pixels: {bendFrom:0.0}° → {bend.Value:0.0}° (half a degree a pixel), the bend kept");
            ed.UndoCommand.Execute(null);
            // All three scrub steps together must undo as one step.
            Expect(AttackerBin().AsSpan().SequenceEqual(keyed0), "undo: the whole drag of the name back in one step");
            // a typed word is refused
            ed.PoseAngle("Twist").Text = "abc";
            // A word in Twist must set Problem and leave the bytes as they were; Revert then
            // clears the box.
            Expect(ed.PoseAngle("Twist").Problem.Length > 0 && AttackerBin().AsSpan().SequenceEqual(keyed0), "\"abc\" in Twist: refused, nothing changed");
            ed.PoseAngle("Twist").Revert();
            // the hips' own axes
            ed.PickPart(ed.PosedIndex, 1);
            // Joint 1 gets six boxes: three turns followed by three positions.
            Expect(string.Join(", ", ed.PoseAngles.Select(a => a.Label)) == "Lean, Lean sideways, Turn, Across, Height, Forward", "the hips: " + string.Join(", ", ed.PoseAngles.Select(a => a.Label)));
            var hipsStart = HipsPose();
            var height = ed.PoseAngle("Height");
            // Typed with the invariant culture and one decimal, so the text uses a dot on any
            // locale; one less must lower point 1 by 1 within 0.06 while the feet stay.
            height.Text = (height.Value - 1).ToString("0.0", CultureInfo.InvariantCulture);
            var hipsDown = HipsPose();
            Expect(Math.Abs(hipsDown.Point(1).Y - hipsStart.Point(1).Y + 1) < .06 && FeetShift(hipsDown, hipsStart) < .01, $"Height typed 1 less: the hips down {hipsStart.Point(1).Y - hipsDown.Point(1).Y:0.000}, the feet kept ({FeetShift(hipsDown, hipsStart):0.0000} off)");
            var turning = ed.PoseAngle("Turn");
            turning.Text = (turning.Value + 20).ToString("0.0", CultureInfo.InvariantCulture);
            var hipsTurned = HipsPose();
            // Typing Turn 20 more must keep the feet and move point 25 by more than 0.1.
            Expect(FeetShift(hipsTurned, hipsDown) < .01 && (hipsTurned.Point(25) - hipsDown.Point(25)).Length > .1,
                $"Turn typed 20 more: the body turned (a hip moved {(hipsTurned.Point(25) - hipsDown.Point(25)).Length:0.00}), the feet kept ({FeetShift(hipsTurned, hipsDown):0.0000} off)");
            ed.UndoCommand.Execute(null); ed.UndoCommand.Execute(null);
            // The Height and Turn changes must each undo as one step, so two undos restore the
            // bytes.
            Expect(AttackerBin().AsSpan().SequenceEqual(keyed0), "the hips' two changes undone, one step each");
        }
        ed.SeekFrame(0);
        ed.PickPart(ed.PosedIndex, 12);
        // On frame 0 while locked, typing 45 into Bend must be refused: the bytes stay, and the
        // box falls back to a value more than 0.06 away from 45.
        if (ed.FrameRulesHeader.Contains("FIRST LOCKED"))
        {
            var lockedBend = AttackerBin().ToArray();
            ed.PoseAngle("Bend").Text = "45";
            Expect(AttackerBin().AsSpan().SequenceEqual(lockedBend) && Math.Abs(ed.PoseAngle("Bend").Value - 45) > .06, "a typed Bend on the locked first frame: refused, the box back to " + ed.PoseAngle("Bend").Text);
        }
        else Console.WriteLine("  (the first frame isn't locked for this kind: " + ed.FrameRulesHeader + ")");

        // Filling in: the user's own keys kept, the frames between filled in, switched off and on, saved.
        Console.WriteLine("posing, part 6 (filling in):");
        ed.SelectedPart = ed.Parts[0];
        ed.Tab = "pose";
        ed.RoleIndex = 0;
        var roles = ed.Doc.Parts[0].Roles;
        var kept = new List<HashSet<int>>();                      // each animation's own keys, as the filling must keep them
        foreach (var doc in roles)
        {
            var clip = Clip.Read(doc.Bin, ed.Skeleton);
            var frames = clip.KeyFrames();
            // Every role's keys are thinned directly in the document, not through an editor
            // command; the first key, the last key and frames 30 and 40 are kept. Keys 0, 5, 30,
            // 33, 40, 60 become 0, 30, 40, 60.
            var keep = frames.Where((frame, i) => i == 0 || i == frames.Count - 1 || frame is 30 or 40).ToHashSet();
            doc.Bin = ClipWriter.Replace(doc.Bin, Filler.Strip(clip, frames.Where(f => !keep.Contains(f))), ed.Skeleton);
            kept.Add(keep);
        }
        ed.FillOn = false;
        var stripped = roles.Select(r => r.Bin).ToList();
        var source0 = Clip.Read(stripped[0], ed.Skeleton);
        // The thinned bytes and clip are read with filling off; turning filling on must then add
        // filled keys, keep the user's keys within 0.003, and be undoable.
        ed.FillOn = true;
        Expect(FilledCount(0) > 0 && FillApart(0, source0) < .003 && ed.Dirty && ed.CanUndo, $"filling in on ({ed.FillHeader}): {FilledCount(0)} keys filled in, the user's {kept[0].Count} keys within {FillApart(0, source0):0.0000}; unsaved, can be undone");
        // the filling must never take a sole through the mat
        var dip = 0;
        for (var frame = 0; frame <= FilledClip(0).LastFrame; frame++)
        {
            var pose = PoseEngine.Pose(ed.Skeleton, FilledClip(0), frame);
            var source = PoseEngine.Pose(ed.Skeleton, source0, frame);
            foreach (var sole in new[] { 30, 40 })
                if (pose.Point(sole).Y < -.35 && source.Point(sole).Y > -5 && kept[0].All(k => PoseEngine.Pose(ed.Skeleton, source0, k).Point(sole).Y >= -.35)) dip++;
        }
        Expect(dip == 0, $"nothing through the mat: {dip} frames with a sole more than 0.35 under it");
        var straight = FilledCount(0);
        ed.PickEasedCommand.Execute(null);
        // Eased filling must add more filled keys than straight filling; straight is then picked
        // back.
        Expect(FilledCount(0) > straight && FillApart(0, source0) < .003, $"eased: {FilledCount(0)} keys filled in (straight {straight}), the user's keys kept");
        ed.PickStraightCommand.Execute(null);
        var handHeld = 0;
        if (ed.FillHasPartner)
        {
            // With a partner, the playhead walks the frames until some fill mark isn't a foot
            // mark, and stops at the first such frame.
            for (var f = 0; f <= FilledClip(0).LastFrame && handHeld == 0; f++)
            {
                ed.SeekFrame(f);
                handHeld = ed.FillMarks?.Count(m => !m.Foot) ?? 0;
            }
        }
        Expect(!ed.FillHasPartner || handHeld > 0, "a hand kept on the opponent somewhere: " + (ed.FillHasPartner ? handHeld + " link(s) shown" : "no opponent"));
        // With ALROVIO_FILLDEBUG set to 1 and two roles, each kept key prints both fists and their
        // nearest distance to the partner's joints 1 to 40, with the partner placed by a Start at
        // (0, 0, 8.5) facing 180.
        if (Environment.GetEnvironmentVariable("ALROVIO_FILLDEBUG") == "1" && roles.Count > 1)
        {
            var partner = FilledClip(1);
            foreach (var keyFrame in kept[0].Order())
            {
                var pose = PoseEngine.Pose(ed.Skeleton, FilledClip(0), keyFrame);
                var pair = PoseEngine.Pose(ed.Skeleton, partner, Math.Min(keyFrame, partner.LastFrame));
                var other = new Start(new Vec3d(0, 0, 8.5), 180);
                // Where a fist is, and how near it comes to the opponent set in front of him.
                string Fist(int bone) => $"{pose.Point(bone).X:0.00} {pose.Point(bone).Y:0.00} {pose.Point(bone).Z:0.00}, "
                    + $"{Enumerable.Range(1, 40).Min(k => (other.ToWorld(pair.Point(k)) - pose.Point(bone)).Length):0.00} from him";
                Console.WriteLine($"    frame {keyFrame}: left fist {Fist(14)}, right fist {Fist(20)}");
            }
        }
        // a stretch between two of the user's keys set to "Don't fill in", then back to automatic
        var mine = FilledClip(0).KeyFrames().Where(f => !ed.KeyFilled(0, f)).ToList();
        // mine holds the user's own keys; gap is the first pair of neighbouring user keys with a
        // filled key between them, or (0, 0) when there is none, which the test on to skips.
        var gap = Enumerable.Range(0, mine.Count - 1).Select(i => (from: mine[i], to: mine[i + 1]))
            .FirstOrDefault(g => FilledClip(0).KeyFrames().Any(f => f > g.from && f < g.to && ed.KeyFilled(0, f)));
        if (gap.to > 0)
        {
            ed.GapChoices(0, gap.from + 1).First(c => c.Label.StartsWith("Don't fill in")).Pick();
            var held = FilledClip(0).KeyFrames().Count(f => f > gap.from && f < gap.to && ed.KeyFilled(0, f));
            // Don't fill in, chosen at the frame after gap.from, must leave no filled keys in that
            // stretch and mark it in GapsSet; Like the rest then restores it.
            Expect(held == 0 && ed.GapsSet(0).Contains(gap.from), $"frames {gap.from} to {gap.to} set to \"Don't fill in\": {held} filled keys left there, the timeline marks it");
            ed.GapChoices(0, gap.from + 1).First(c => c.Label.StartsWith("Like the rest")).Pick();
        }
        // a filled key posed by hand becomes one of the user's
        var filledKey = FilledClip(0).KeyFrames().FirstOrDefault(f => ed.KeyFilled(0, f));
        if (filledKey > 0)
        {
            var beforePose = roles[0].Bin.ToArray();
            ed.SeekFrame(filledKey);
            ed.PoseForTest(12, new Vec3d(0, 0, 1), 20);
            // The first filled key, if there is one, is turned by hand; it must become a user key,
            // stay a key, and filling must still add keys elsewhere.
            Expect(!ed.KeyFilled(0, filledKey) && FilledClip(0).KeyFrames().Contains(filledKey) && FilledCount(0) > 0,
                $"the forearm turned at frame {filledKey}, a filled key: now one of the user's, the stretches either side filled in again");
            ed.UndoCommand.Execute(null);
            // A single undo must restore both the pose and the filling around it.
            Expect(ed.KeyFilled(0, filledKey) && roles[0].Bin.AsSpan().SequenceEqual(beforePose), "undo: the pose and the filling as they were, one step");
        }
        var filledBytes = roles[0].Bin.ToArray();
        ed.FillOn = false;
        var apart = 0.0;
        for (var f = 0; f <= source0.LastFrame; f++)
        {
            var user = PoseEngine.Pose(ed.Skeleton, source0, f);
            var shownNow = PoseEngine.Pose(ed.Skeleton, FilledClip(0), f);
            for (var bone = 1; bone < ed.Skeleton.Count; bone++)
                if (bone != 41) apart = Math.Max(apart, (user.Point(bone) - shownNow.Point(bone)).Length);
        }
        // Filling off must leave no filled keys, with every joint but 41 on every frame of the
        // thinned clip within 0.003 of it.
        Expect(FilledCount(0) == 0 && apart < .003, $"switched off: no filled keys, every joint on every frame within {apart:0.0000} of the user's animation");
        ed.UndoCommand.Execute(null);
        // Switching filling off is itself one undo step, and undoing it turns filling back on with
        // the same bytes.
        Expect(ed.FillOn && roles[0].Bin.AsSpan().SequenceEqual(filledBytes), "undo: on again, the same keys");
        ed.SaveCommand.Execute(null);
        var filledKeys = FilledClip(0).KeyFrames().Where(f => ed.KeyFilled(0, f)).ToList();
        var reopening = vm.OpenEditorAsync(item);
        while (!reopening.IsCompleted) { Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(10); }
        var again = vm.Editor;
        if (again is not null)
        {
            again.Tab = "pose";
            again.RoleIndex = 0;
            var sameFilled = Clip.Read(again.Doc.Parts[0].Roles[0].Bin, again.Skeleton).KeyFrames().Where(f => again.KeyFilled(0, f)).SequenceEqual(filledKeys);
            // The editor reopened after the save must come up with filling on, nothing unsaved,
            // the same bytes and the same filled keys.
            Expect(again.FillOn && !again.Dirty && again.Doc.Parts[0].Roles[0].Bin.AsSpan().SequenceEqual(filledBytes) && sameFilled,
                $"saved and read again: filling in on, {filledKeys.Count} filled keys, the same bytes, nothing unsaved");
        }
        else Expect(false, "read again: the editor didn't open");

        // Frames added and taken out: both animations, their moments and sounds, one undo step each.
        Console.WriteLine("posing, part 7 (frames added and taken out):");
        // vm.Editor is now the reopened editor, so this last part works on that editor and not on
        // ed.
        var fe = vm.Editor;
        if (fe is not null)
        {
            fe.SelectedPart = fe.Parts[0];
            fe.Tab = "pose";
            fe.RoleIndex = 0;
            fe.FillOn = false;
            var fr = fe.Doc.Parts[0].Roles;
            // With filling off, each role's bytes and settings JSON text are kept as the undo
            // baseline, and each role's clip as the reference.
            var original = fr.Select(r => (r.Bin.ToArray(), r.Settings.ToJsonString())).ToList();
            var old = fr.Select((r, i) => Clip.Read(r.Bin, fe.Skeleton)).ToList();
            // at is a third of role 0's last frame, capped at 30: a last frame of 60 gives 20, and
            // 120 gives 30.
            var at = Math.Min(30, old[0].LastFrame / 3);
            fe.SeekFrame(at);
            fe.AddFramesText = "10";
            fe.AddFramesCommand.Execute(null);
            // Adding 10 frames at the playhead must lengthen every role by exactly 10.
            var longer = Enumerable.Range(0, fr.Count).All(i => Clip.Read(fr[i].Bin, fe.Skeleton).LastFrame == old[i].LastFrame + 10);
            var upTo = Enumerable.Range(0, fr.Count).Max(i => Enumerable.Range(0, at + 1)
                .Max(f => FrameRules.Apart(PoseEngine.Pose(fe.Skeleton, Clip.Read(fr[i].Bin, fe.Skeleton), f), PoseEngine.Pose(fe.Skeleton, old[i], f))));
            // Frames 0 to at must be unchanged, and every old key after at must turn up 10 frames
            // later, both within 0.0092.
            var laterKeys = Enumerable.Range(0, fr.Count).Max(i => old[i].KeyFrames().Where(k => k > at)
                .Select(k => FrameRules.Apart(PoseEngine.Pose(fe.Skeleton, Clip.Read(fr[i].Bin, fe.Skeleton), k + 10), PoseEngine.Pose(fe.Skeleton, old[i], k))).DefaultIfEmpty().Max());
            Expect(longer && upTo < .0092 && laterKeys < .0092,
                $"10 frames added after frame {at}, both: {string.Join(" / ", Enumerable.Range(0, fr.Count).Select(i => $"{old[i].LastFrame} → {Clip.Read(fr[i].Bin, fe.Skeleton).LastFrame}"))}; frames up to {at} within {upTo:0.0000}, every later key 10 later within {laterKeys:0.0000}");
            var firstSettings = JsonNode.Parse(original[0].Item2)!.AsObject();
            var lastSettings = JsonNode.Parse(original[^1].Item2)!.AsObject();
            // Moment 1 of the last role passes when absent or when it equals 2047; otherwise it
            // must move 10 later if it came after at. With at 20, 25 becomes 35 and 15 stays 15.
            var impactMoved = MomentFrame(1, lastSettings) is not { } impactWas || impactWas == 2047
                              || MomentFrame(1, fr[^1].Settings) == (impactWas > at ? impactWas + 10 : impactWas);
            // Role 0's sound frames after at must each move 10 later.
            var soundsMoved = SoundFrames(firstSettings).Select(f => f > at ? f + 10 : f).SequenceEqual(SoundFrames(fr[0].Settings));
            Expect(impactMoved && soundsMoved,
                $"the moments and sounds after it moved 10 later (impact {MomentFrame(1, lastSettings)} → {MomentFrame(1, fr[^1].Settings)}; sounds {string.Join(",", SoundFrames(firstSettings))} → {string.Join(",", SoundFrames(fr[0].Settings))})");
            fe.UndoCommand.Execute(null);
            // A single undo must restore every role's bytes and settings text exactly.
            Expect(Enumerable.Range(0, fr.Count).All(i => fr[i].Bin.AsSpan().SequenceEqual(original[i].Item1) && fr[i].Settings.ToJsonString() == original[i].Item2), "undo: both animations and their settings back, one step");
            fe.DeleteFromText = at.ToString();
            fe.DeleteToText = (at + 9).ToString();
            // Frames at through at + 9, ten frames in all, are deleted.
            fe.DeleteFramesCommand.Execute(null);
            var shorter = Enumerable.Range(0, fr.Count).All(i => Clip.Read(fr[i].Bin, fe.Skeleton).LastFrame == old[i].LastFrame - 10);
            var beforeCut = Enumerable.Range(0, fr.Count).Max(i => Enumerable.Range(0, at)
                .Select(f => FrameRules.Apart(PoseEngine.Pose(fe.Skeleton, Clip.Read(fr[i].Bin, fe.Skeleton), f), PoseEngine.Pose(fe.Skeleton, old[i], f))).DefaultIfEmpty().Max());
            // Frames before at must be unchanged, and every old key at at + 10 or later must turn
            // up 10 frames earlier.
            var afterCut = Enumerable.Range(0, fr.Count).Max(i => old[i].KeyFrames().Where(k => k >= at + 10)
                .Select(k => FrameRules.Apart(PoseEngine.Pose(fe.Skeleton, Clip.Read(fr[i].Bin, fe.Skeleton), k - 10), PoseEngine.Pose(fe.Skeleton, old[i], k))).DefaultIfEmpty().Max());
            Expect(shorter && beforeCut < .0092 && afterCut < .0092,
                $"frames {at} to {at + 9} taken out, both: {string.Join(" / ", Enumerable.Range(0, fr.Count).Select(i => $"{old[i].LastFrame} → {Clip.Read(fr[i].Bin, fe.Skeleton).LastFrame}"))}; before within {beforeCut:0.0000}, every later key 10 earlier within {afterCut:0.0000}");
            // Sounds from at + 10 on move 10 earlier, and those inside the cut land on at: with at
            // 20, sounds at 5, 22 and 35 become 5, 20 and 25.
            var soundsCut = SoundFrames(firstSettings).Select(f => f >= at + 10 ? f - 10 : f >= at ? at : f).SequenceEqual(SoundFrames(fr[0].Settings));
            Expect(soundsCut, $"the sounds after it 10 earlier, the ones inside on frame {at} ({string.Join(",", SoundFrames(fr[0].Settings))})");
            fe.UndoCommand.Execute(null);
            Expect(Enumerable.Range(0, fr.Count).All(i => fr[i].Bin.AsSpan().SequenceEqual(original[i].Item1) && fr[i].Settings.ToJsonString() == original[i].Item2), "undo: back as it was");
            fe.SeekFrame(0);
            fe.DeleteFromText = "0";
            fe.DeleteToText = "4";
            fe.DeleteFramesCommand.Execute(null);
            // Deleting frames 0 to 4 must be refused while the first frame is locked; when it
            // isn't locked, nothing is asserted.
            Expect(!fe.FrameRulesHeader.Contains("FIRST LOCKED") || fr[0].Bin.AsSpan().SequenceEqual(original[0].Item1),
                "frames 0 to 4 with the first frame locked: " + (fe.FrameRulesHeader.Contains("FIRST LOCKED") ? "refused, nothing changed" : "not locked here"));
        }
        Console.WriteLine(fails != 0 ? $"{fails} failed" : "all passed");
        // Exit code 0 only when no expectation failed.
        return fails != 0 ? 1 : 0;

        // Every expectation goes through Check, which receives fails by reference.
        void Expect(bool ok, string what) => Check(ok, what, ref fails);
        // The rows the page shows, with the plain boxes under a pair's Custom….
        IEnumerable<FieldRow> Rows() => ed.Sections.SelectMany(s => s.Rows).SelectMany(r => r is SetRow set ? set.CustomRows.Prepend(r) : new[] { r });
        // The first row of that type and label; throws when there is none.
        T Row<T>(string label) where T : FieldRow => Rows().OfType<T>().First(r => r.Label == label);
        // Settings of a role of part 0, whichever part is selected.
        JsonObject Ints(int r) => ed.Doc.Parts[0].Roles[r].Settings;
        byte[] RoleBin(int r) => ed.Doc.Parts[0].Roles[r].Bin;
        // Reads the clip afresh from the current bytes on each call, so the result follows the
        // latest edit.
        Clip RoleClip(int r) => Clip.Read(RoleBin(r), ed.Skeleton);
        byte[] AttackerBin() => RoleBin(0);
        Clip AttackerClip() => RoleClip(0);
        Clip FilledClip(int r) => RoleClip(r);
        // Counts the keys the editor marks as filled.
        int FilledCount(int r) => FilledClip(r).KeyFrames().Count(f => ed.KeyFilled(r, f));
        // The largest pose distance over the source's key frames, or 0 when it has none.
        double FillApart(int r, Clip source) => source.KeyFrames()
            .Select(f => FrameRules.Apart(PoseEngine.Pose(ed.Skeleton, FilledClip(r), f), PoseEngine.Pose(ed.Skeleton, source, f))).DefaultIfEmpty().Max();
        Posed PoseOf(int r, int frame) => PoseEngine.Pose(ed.Skeleton, RoleClip(r), frame);
        Posed PoseAt(int frame) => PoseOf(0, frame);
        // The pose at the playhead, rounded to the nearest whole frame.
        Posed PoseNow(int r) => PoseOf(r, (int)Math.Round(ed.Frame));
        Posed HipsPose() => PoseNow(0);
        // These wrappers only pass their arguments to the class's other helpers under the names
        // used in the checks above.
        void Settle(Task task) => UiSettles(task);
        IEnumerable<int> SoundFrames(JsonObject settings) => Sounds(settings);
        int? MomentFrame(int moment, JsonObject settings) => Slot(moment, settings);
        int LyingPictures(int hit) => HandlingFrames(hit);
        double BodyApart(Posed a, Posed b) => Influence(a, b);
        double PoseApart(Posed a, Posed b) => Clearance(a, b);
        double MirroredApart(Posed a, Posed b) => Reached(a, b);
        double MirroredAroundHips(Posed a, Posed b) => ReachGap(a, b);
        double FeetShift(Posed a, Posed b) => Travel(a, b);
        double FeetApart(Posed a, Posed b) => OverFeet(a, b);
        double HipTurn(Posed a) => FrontAngle(a);
        double ScreenAngle(double dy, double dx) => AngleDeg(dy, dx);
        double ToRadians(double deg) => Rad(deg);
        // Every joint of the posed body against the clip's first frame turned by `turn` degrees, both about their hips.
        double ApartFrom(Posed posed, Clip clip, double turn)
        {
            var them = PoseEngine.Pose(ed.Skeleton, clip, 0);
            double c = Math.Cos(Rad(turn)), n = Math.Sin(Rad(turn));
            // Both poses are measured relative to point 1, skipping joint 41, with the clip's
            // offset turned about Y by turn degrees: at 90, an offset of (1, 0, 0) becomes (0, 0,
            // -1).
            return Enumerable.Range(1, Math.Min(posed.World.Length, them.World.Length) - 1).Where(k => k != 41).Max(k =>
            {
                var d = them.Point(k) - them.Point(1);
                return (posed.Point(k) - posed.Point(1) - new Vec3d(d.X * c + d.Z * n, d.Y, d.Z * c - d.X * n)).Length;
            });
        }
        // The largest distance any joint is apart between the two clips, on the frames picked.
        double MaxMoved(Clip a, Clip b, Func<int, bool> where) =>
            Enumerable.Range(0, Math.Max(a.LastFrame, b.LastFrame) + 1).Where(where)
                .Select(f => Clearance(PoseEngine.Pose(ed.Skeleton, a, f), PoseEngine.Pose(ed.Skeleton, b, f))).DefaultIfEmpty().Max();
        // A game clip by name, the game's own or a shared one.
        Clip GameClip(string name)
        {
            var g = vm.LoadGameAsync().Result.Game;
            var own = g.ClipNames.ToList().IndexOf(name);
            // Looked up by name among the game's own clips; failing that, the index in the shared
            // list plus 10000 is passed to ClipBytes.
            return Clip.Read(g.ClipBytes(own >= 0 ? own : 10000 + g.SharedClipNames.ToList().IndexOf(name)), ed.Skeleton);
        }
        // The posed animation's ending picked by its words, on the animation tab as a person would.
        void PickEnding(string name)
        {
            // Switches to the animation tab to set the Ending row, then restores whichever tab was
            // showing.
            var tab = ed.Tab;
            ed.Tab = "animation";
            var row = Row<PickRow>("Ending");
            row.Selected = row.Items.First(i => i.Value == name);
            ed.Tab = tab;
        }
    }
}
