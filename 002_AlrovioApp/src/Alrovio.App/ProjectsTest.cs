/*
 * Drives the projects page's view model through a scripted session against a scratch copy of an
 * existing recomp project, then reads the project's files back after each step to confirm the step
 * was saved. Run copies the project and walks through these areas in turn: roster slots, stages,
 * themes, the project's mods, installing and updating, the fighter and stage order, and a new
 * project. Each step starts from the file state the previous steps left, so the steps cannot be
 * reordered freely. The local helpers re-read the project from disk on every call instead of
 * caching, so each check sees what was actually written. BuildAndProjects and CopyRenameDelete run
 * last and report through the same Check callback and failure counter. Run returns 0 when no check
 * failed and 1 otherwise.
 */
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Alrovio.App;

/// <summary>
/// Checks the projects page against a scratch copy of kit-list-legacy: roster slots, stages, themes,
/// the project's mods, installing and updating mods, the fighter and stage order, and new, copied,
/// renamed and deleted projects. The copy is left in the recomp under the name kit-roster-test so a
/// real launch can be watched.
/// </summary>
public static class ProjectsTest
{
    /// <summary>
    /// Returns a process exit code. It returns 1 at once, before anything is written, when there is
    /// no link or no kit-list-legacy to copy. Otherwise it runs every check even after failures, so
    /// one run reports all of them.
    /// </summary>
    public static int Run()
    {
        // Counts failed checks. The Check closure captures it, and BuildAndProjects and
        // CopyRenameDelete receive Check as an Action, so their failures land in the same count.
        int fails = 0;
        void Check(bool ok, string what)
        {
            // "ok    " and "FAIL  " are padded to the same width so the descriptions line up in
            // the log.
            System.Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
            // A failure only adds to the count and never stops the run. Later steps still execute
            // on whatever state a failed step left.
            if (!ok) fails++;
        }

        // One MainViewModel serves the whole run. Its Link is the recomp connection, its Projects
        // is the page under check, and its Home is the tool's own library.
        var main = new MainViewModel(ToolHome.Find());
        // The `is not { } legacy` pattern binds the found project only when it is non-null.
        // Because of the short-circuit, Find is never called with a null Link.
        if (main.Link == null || ProjectSaver.Find(main.Link, "kit-list-legacy") is not { } legacy)
        {
            System.Console.WriteLine("FAIL  not linked to the recomp, or it has no kit-list-legacy (run --selftest-projectlist first)");
            return 1;
        }

        // A scratch project named the same way, so the test names and paths are the real game's.
        string folder = System.IO.Path.Combine(ProjectSaver.RootOf(main.Link), "kit-roster-test");
        // Deletes the leftover from an earlier run recursively, so the scratch copy always starts
        // identical to kit-list-legacy.
        if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true);
        CopyFolder(legacy.Folder, folder);
        // Every occurrence of the old name anywhere in project.json is swapped by plain text
        // replacement. This makes the copy name itself kit-roster-test.
        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "project.json"),
            System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "project.json")).Replace("kit-list-legacy", "kit-roster-test"));

        // All later commands act on this one instance. Commands without an argument act on
        // whatever slot, stage or theme it currently has picked.
        ProjectsViewModel vm = main.Projects;
        // Stays null until the install window is opened. AfterOf dereferences it with `!`, so
        // AfterOf is only called once it has been set from WhereRows.
        WhereRow? where = null;

        // Looks the project up afresh on every call, so paths always come from the current disk
        // state. The `!` assumes the scratch project exists for the whole run.
        GameProject Folder() => ProjectSaver.Find(main.Link, "kit-roster-test")!;
        // Re-reads the roster list from disk each time. This keeps every check on what was saved,
        // not on the view model's memory.
        ProjectList Data() => ProjectList.Read(Folder());
        // Formats one slot's places: game attires as "own N" and mod attires as "modId#attire".
        // For example, BRIGGS with RONIN's attire in place 1 reads "ronin#1, own 2, own 3". A slot
        // with no entry in the list, which is what Reset leaves, reads "(not listed)". The
        // wrestler name is matched case-insensitively.
        string Picked(string wrestler) =>
            Data().Slots.Where(s => s.Item1.Equals(wrestler, StringComparison.OrdinalIgnoreCase))
                .Select(s => string.Join(", ", s.Item2.Select(p => p.IsGame ? $"own {p.Game}" : $"{p.Mod}#{p.Attire}")))
                .FirstOrDefault() ?? "(not listed)";
        // Lists the changed stage places as "Name=arena", then " | ", then the arenas of the new
        // places. With no changed place the string starts with " | ", and the Remove this place
        // check relies on exactly that.
        string Stages() =>
            string.Join(", ", Data().Stages.Select(x => x.Item1 + "=" + x.Item2.Arena)) + " | " + string.Join(", ", Data().NewPlaces.Select(x => x.Arena));
        // A null result means the mod's folder is no longer among the project's copies. The
        // cleanup checks for original.* and theme mods rest on this. Ids are compared
        // case-insensitively.
        InstalledCopy? OriginalIn(string id) =>
            ProjectSaver.Copies(Folder()).FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        // Uses First, so a missing row throws and aborts the run instead of being counted as a
        // failed check.
        InstalledRow Get(string name) => vm.Installed.First(r => r.Name == name);
        string AfterOf() => string.Join(" · ", where!.AfterCards.Select(c => c.Name));
        // Parses the list file as raw JSON so the checks can see whether keys such as "fighter
        // order" exist in the file at all, not just what ProjectList makes of them.
        JsonObject Options() => JsonNode.Parse(File.ReadAllText(ProjectList.FileOf(Folder())))!.AsObject();
        // Gives a key's JSON text, or "(none)" when the key is absent, for the log messages.
        string FileNow(string key) => Options()[key]?.ToJsonString() ?? "(none)";

        // Async view-model methods are blocked on with GetAwaiter().GetResult() throughout. Each
        // command therefore finishes writing before the next check reads the files.
        vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
        // !HasRoster confirms that merely opening the project wrote no roster to its list file.
        Check(vm.ProjectName == "kit-roster-test" && vm.StatusText == "Ready to play" && !Data().HasRoster,
            "the project opens ready to play, and opening it writes nothing");
        // The expected counts come from kit-list-legacy's contents: 1 changed slot, 2 new slots
        // and 45 untouched. Opening picks the first changed slot, S-WORD.
        Check(vm.Changed.Count == 1 && vm.NewSlots.Count == 2 && vm.Unchanged.Count == 45 && vm.SlotTitle == "S-WORD",
            $"the list: 1 changed, 2 new, 45 the original own, the first changed one picked ({vm.Changed.Count}, {vm.NewSlots.Count}, {vm.Unchanged.Count}, {vm.SlotTitle})");
        // Only prints the picked slot in words for reading the log. It checks nothing.
        void Shows(string what) =>
            System.Console.WriteLine($"      {what}: {vm.SlotTitle} = {vm.PickedInWords()}");
        Shows("opened");

        // One changed wrestler, by picking his slot in the list.
        Check(vm.PickSlotNamed("Briggs") && vm.Cards.Count(c => c.IsAttire) == 3 && vm.Cards[0].Story == "STORY LOOK 1",
            "BRIGGS' slot: his three attires, each his Story look");
        // Opens the picker for BRIGGS' first place. The card passed in decides which place a pick
        // replaces.
        vm.ChangeAttireCommand.Execute(vm.Cards[0]);
        // `Library: null` selects a wrestler row coming from the project's mods rather than from
        // the tool's own library.
        AttirePickRow? ronin = vm.PickRows.FirstOrDefault(r => r is { IsWrestler: true, Text: "RONIN", Library: null });
        Check(vm.PickerOpen && vm.PickRows.Any(r => r.IsHeading && r.Text == "BRIGGS' OWN") && ronin is not null
            && vm.PickRows.Count(r => r is { IsAttire: true, Place.IsGame: true }) == 3,
            "the picker: his own three, then the wrestlers");
        // Opening a wrestler is not picking one; his attires open beneath and are what gets picked.
        if (ronin is not null)
        {
            // Picking a wrestler row only expands it, as the check below expects. Its attire row
            // is what gets picked next.
            vm.PickCommand.Execute(ronin);
            Check(ronin.IsOpen && ronin.Attires.Count == 1 && ronin.Attires[0].IsShown, "a wrestler opens to its attires");
            // Picking an attire row writes it into the first place and closes the picker.
            vm.PickCommand.Execute(ronin.Attires[0]);
        }
        Shows("changed");

        // The first write to the list also leaves project.before-list.json beside it, and the
        // check expects the written list to carry themes too.
        Check(!vm.PickerOpen && Picked("Briggs") == "ronin#1, own 2, own 3"
            && File.Exists(System.IO.Path.Combine(folder, "project.before-list.json")) && Data().HasThemes,
            "the change is in the project's file (" + Picked("Briggs") + "), its file as it was kept beside it");
        // Changed rises from 1 to 2 because BRIGGS is now changed as well, and he becomes the
        // picked slot.
        Check(vm.Changed.Count == 2 && vm.SlotTitle == "BRIGGS" && vm.Cards[0].Name == "RONIN"
            && vm.Cards[0].Source == "IN THIS PROJECT",
            "the page shows it: BRIGGS' slot now a changed one");

        // Removes place 2, so "ronin#1, own 2, own 3" becomes "ronin#1, own 3".
        vm.RemoveAttireCommand.Execute(vm.Cards[1]);
        Shows("removed the second");
        // The Story lines on the cards still name BRIGGS' own looks 2 and 3, even though look 2 no
        // longer has a place.
        Check(Picked("Briggs") == "ronin#1, own 3"
            && vm.Cards[1].Story == "STORY: BRIGGS' OWN LOOK 2" && vm.Cards[2].IsAdd
            && vm.Cards[2].Story == "STORY: BRIGGS' OWN LOOK 3",
            "his second removed: the third moves up, and the cards say Story keeps his own looks 2 and 3");
        // MoveAttire takes the card and its target index. Moving card 0 to index 1 turns "ronin#1,
        // own 3" into "own 3, ronin#1".
        vm.MoveAttire(vm.Cards[0], 1);
        Check(Picked("Briggs") == "own 3, ronin#1", "the first card dragged to the second place (" + Picked("Briggs") + ")");
        // Down to one, which cannot be removed.
        vm.RemoveAttireCommand.Execute(vm.Cards[0]);
        // The first remove left "ronin#1". This second remove targets the last remaining place,
        // and the check expects it to change nothing.
        vm.RemoveAttireCommand.Execute(vm.Cards[0]);
        Check(Picked("Briggs") == "ronin#1" && !vm.Cards[0].CanRemove, "down to one attire, which can't be removed");

        // Reset: his slot is the game's own again and nothing of his is left in the project.
        vm.BackToGamesCommand.Execute(null);
        // Reset drops BRIGGS' entry from the list entirely, which is why Picked reports "(not
        // listed)" and he is back among the unchanged slots under key BRIGGS.
        Check(Picked("Briggs") == "(not listed)" && vm.Unchanged.Any(r => r.Key == "BRIGGS"), "Reset: his slot is his own again and no longer listed");

        // One whole wrestler into TANK's slot.
        vm.PickSlotNamed("Tank");
        // Opens the whole-wrestler picker for the picked slot (TANK). It offers wrestlers only,
        // with no "... OWN" heading.
        vm.PutWholeCommand.Execute(null);
        AttirePickRow? katana = vm.PickRows.FirstOrDefault(r => r is { IsWrestler: true, Text: "KATANA", Library: null });
        Check(vm.PickerOpen && katana is not null && !vm.PickRows.Any(r => r is { IsHeading: true, Text: var t } && t.EndsWith("OWN")),
            "a whole wrestler: the picker lists wrestlers only");
        if (katana is not null) vm.PickCommand.Execute(katana);
        // The preview shows KATANA's two attires followed by TANK's own third, because the slot
        // had three places and KATANA brings two.
        Check(vm.WholeOpen && vm.WholeAfter.Count == 3 && vm.WholeAfter[2].Name == "TANK" && vm.WholeConfirm == "Put KATANA here",
            "the slot as it will be: its two attires, then his own third (" + string.Join(", ", vm.WholeAfter.Select(c => c.Name)) + ")");
        // Drops TANK's third from the preview before confirming, so only KATANA's two places are
        // written. ElementAtOrDefault yields null instead of throwing if the preview is shorter.
        vm.RemoveFromWholeCommand.Execute(vm.WholeAfter.ElementAtOrDefault(2));
        vm.ConfirmWholeCommand.Execute(null);
        Shows("a whole wrestler");
        // Expects the slot to be exactly "katana#1, katana#2", with TANK's third gone.
        Check(!vm.WholeOpen && Picked("Tank") == "katana#1, katana#2", "TANK's slot is the wrestler's two attires (" + Picked("Tank") + ")");

        // A new slot, one actual wrestler put in it, then taken off again.
        int newBefore = ProjectList.Read(Folder()).NewSlots.Count;
        // Uses the same whole-wrestler picker, but confirming adds a slot instead of replacing
        // one. The confirm text shows which is which.
        vm.NewSlotCommand.Execute(null);
        AttirePickRow? roninII = vm.PickRows.FirstOrDefault(r => r is { IsWrestler: true, Text: "RONIN II", Library: null });
        if (roninII is not null) vm.PickCommand.Execute(roninII);
        Check(vm.WholeOpen && vm.WholeConfirm == "Add RONIN II as a new slot", "+ New slot: a wrestler picked, the new slot shown before it is made");
        vm.ConfirmWholeCommand.Execute(null);
        // The file and the page must each have exactly one more new slot than before, and that new
        // slot must be the picked one.
        Check(ProjectList.Read(Folder()).NewSlots.Count == newBefore + 1 && vm.SlotIsNew && vm.NewSlots.Count == newBefore + 1,
            "the new slot is made and picked (" + vm.SlotTitle + ")");
        // Dragged to the first place among the new slots, then removed.
        vm.MoveNewSlot(vm.NewSlots[^1], 0);
        // After the last new slot is moved to index 0, the file's first new slot must hold RONIN
        // II's single place (mod ronin-two).
        Check(ProjectList.Read(Folder()).NewSlots[0].Count == 1
            && ProjectList.Read(Folder()).NewSlots[0][0].Mod == "ronin-two" && vm.NewSlots[0].IsOn,
            "dragged to the first place among the new slots");
        // Removes the picked slot, which is the moved one. The first new slot must then be the
        // "ronin" slot it was before.
        vm.RemoveSlotCommand.Execute(null);
        Check(ProjectList.Read(Folder()).NewSlots.Count == newBefore && ProjectList.Read(Folder()).NewSlots[0][0].Mod == "ronin",
            "Remove this slot: the new slots are as they were");

        // --- The tool's own wrestler into DMX's slot: put into the project as a mod. ---
        vm.PickSlotNamed("DMX");
        // Adds a place after DMX's existing one, so the pick below lands in DMX's second place
        // (index 1).
        vm.AddAttireCommand.Execute(null);
        // `Library.From: null` selects a wrestler from the tool's own library that was not
        // imported from elsewhere.
        AttirePickRow? dmxOwn = vm.PickRows.FirstOrDefault(r => r is { IsWrestler: true, Library.From: null });
        // Kept so that Add to project later finds this same wrestler by name.
        string? customName = dmxOwn?.Library?.Name;
        // Without a library wrestler of its own the step is skipped with a note, and it does not
        // count as a failure.
        if (dmxOwn is null)
        {
            System.Console.WriteLine("      (the scratch folder has no wrestler of its own: the step that puts one in a slot is not run)");
        }
        else
        {
            // Recorded so the check can prove that picking added a new mod copy to the project.
            var copiesBefore = ProjectSaver.Copies(Folder()).Count;
            vm.PickCommand.Execute(dmxOwn);
            vm.PickCommand.Execute(dmxOwn.Attires[0]);
            Shows("the tool's own " + dmxOwn.Text);
            // The default tuple has a null Item2 when DMX has no entry, hence the `?.`.
            // ElementAtOrDefault(1) is DMX's second place.
            var place = Data().Slots.FirstOrDefault(s => s.Item1.Equals("DMX", StringComparison.OrdinalIgnoreCase)).Item2?.ElementAtOrDefault(1);
            var copy = place is null ? null : ProjectSaver.Copies(Folder()).FirstOrDefault(c => c.Id == place.Mod);
            // Besides the copy being on, its folder must hold wrestlers/<wrestler>/attires/1, and
            // the card must show the source CUSTOM.
            Check(place is not null && copy is not null && ProjectSaver.Copies(Folder()).Count > copiesBefore
                && ProjectPlaces.IsOn(Folder(), copy) && Directory.Exists(System.IO.Path.Combine(copy!.Folder, place.Wrestler, "attires", "1"))
                && vm.Cards[1].Source == "CUSTOM",
                dmxOwn.Text + " is put into the project as a mod (" + copy?.FolderName + ", on) and its attire 1 is DMX's second place");
        }

        // --- Stages: SANCTUARY's place changed and reset, then a new place. ---
        vm.ShowStagesCommand.Execute(null);
        // The counts come from kit-list-legacy: no changed places, 2 new places and 13 untouched.
        Check(vm.IsStages && vm.StageChanged.Count == 0 && vm.StageNew.Count == 2 && vm.StageUnchanged.Count == 13,
            $"Choose Stage: none changed, 2 new, 13 the original and the recomp's own ({vm.StageChanged.Count}, {vm.StageNew.Count}, {vm.StageUnchanged.Count})");
        Check(vm.PickStageNamed("SANCTUARY") && vm.StageSource == "ORIGINAL" && vm.StageTag == "BATTLE, SURVIVAL AND STORY",
            "SANCTUARY's place: the original own");
        vm.ChangeStageCommand.Execute(null);
        // DRAGON COPY is an arena the project already carries.
        var dragon = vm.StagePickRows.FirstOrDefault(r => r.Text == "DRAGON COPY");
        Check(vm.StagePickerOpen && vm.StagePickRows.Any(r => r.IsGame && r.IsHere) && dragon is not null,
            "the picker: the original own (here now), then the arenas");
        // The pick is async and is waited on so the list file is written before Stages() reads it.
        vm.PickStageRowCommand.ExecuteAsync(dragon).GetAwaiter().GetResult();
        System.Console.WriteLine("      " + vm.PickedStageInWords());
        // Expects Stages() to begin "Sanctuary=arenas/DRAGON COPY |", compared case-insensitively
        // because the key's case can differ from the page's.
        Check(!vm.StagePickerOpen && Stages().StartsWith("Sanctuary=arenas/DRAGON COPY |", System.StringComparison.OrdinalIgnoreCase)
            && vm.StageChanged.Count == 1 && vm.StageName == "DRAGON COPY" && vm.StageSource == "IN THIS PROJECT",
            "SANCTUARY's place has the arena, in the project's file (" + Stages() + ")");
        // Reset, then a wholly new arena into a fresh place.
        vm.BackToGamesStageCommand.Execute(null);
        // Reset removes the changed-stage entry, leaving no stage entries in the list file.
        Check(Data().Stages.Count == 0 && vm.StageChanged.Count == 0, "Reset: the place is original again");
        // A new place's picker has no game row, since a new place has no original to fall back on.
        vm.NewPlaceCommand.Execute(null);
        var grim = vm.StagePickRows.FirstOrDefault(r => r.Text == "GRIM COPY");
        Check(vm.StagePickerOpen && !vm.StagePickRows.Any(r => r.IsGame) && grim is not null, "+ New place: the picker lists arenas only");
        vm.PickStageRowCommand.ExecuteAsync(grim).GetAwaiter().GetResult();
        // Two new places existed and this makes a third. After the 13 original places it is
        // numbered 13 + 3 = STAGE 16.
        Check(Data().NewPlaces.Count == 3 && vm.StageIsNew && vm.StageTag == "BATTLE ONLY" && vm.StageTitle == "NEW STAGE" && vm.StageNumber == "STAGE 16",
            "a third new place is made and picked (" + vm.StageTitle + ")");
        // Moving the last new place to index 0 gives "GRIM COPY, DRAGON COPY, GRIM COPY".
        vm.MoveNewPlace(vm.StageNew[^1], 0);
        Check(Stages().EndsWith("| arenas/GRIM COPY, arenas/DRAGON COPY, arenas/GRIM COPY") && vm.StageNew[0].IsOn,
            "dragged to the first of the new places (" + Stages() + ")");
        // Removes the picked place, which is the moved one, leaving the two new places as they
        // were.
        vm.RemovePlaceCommand.Execute(null);
        Check(Stages() == " | arenas/DRAGON COPY, arenas/GRIM COPY", "Remove this place: the new places are as they were (" + Stages() + ")");
        // DEF JAM's place is left with an arena for the game run.
        vm.PickStageNamed("DEF JAM");
        vm.ChangeStageCommand.Execute(null);
        // Left unchecked apart from the assertion below. DEF JAM's arena stays in the project for
        // the game run.
        vm.PickStageRowCommand.ExecuteAsync(vm.StagePickRows.FirstOrDefault(r => r.Text == "GRIM COPY")).GetAwaiter().GetResult();
        Check(Stages().StartsWith("Def Jam=arenas/GRIM COPY |", System.StringComparison.OrdinalIgnoreCase),
            "DEF JAM's place given an arena (left so for the game run)");
        // Returns to the roster, because the card and slot commands below act on roster slots.
        vm.ShowRosterCommand.Execute(null);

        // --- TANK's attire 2 from the original game in BRIGGS' first place: a mod of the project's own. ---
        vm.PickSlotNamed("Briggs");
        vm.ChangeAttireCommand.Execute(vm.Cards[0]);
        // Requiring attires with a Game set picks the original game's TANK rather than any project
        // mod named TANK.
        AttirePickRow? tank = vm.PickRows.FirstOrDefault(r => r is { IsWrestler: true, Text: "TANK" } && r.Attires.Any(a => a.Game != null));
        // BRIGGS has no row in the ORIGINAL group because his own attires are offered under his
        // own heading.
        Check(vm.PickRows.Any(r => r.IsHeading && r.Text == "ORIGINAL") && tank is { Attires.Count: >= 2 }
            && !vm.PickRows.Any(r => r.Game != null && r.GameShort.Equals("Briggs", StringComparison.OrdinalIgnoreCase)),
            $"the picker's ORIGINAL group: every other game wrestler with its attires ({vm.PickRows.Count(r => r.IsWrestler && r.Attires.Any(a => a.Game != null))} wrestlers), BRIGGS left to his own");
        var tank2 = tank?.Attires.FirstOrDefault(a => a.Attire == 2);
        if (tank is not null && tank2 is not null)
        {
            // The first pick expands the wrestler and the second picks attire 2. Both are async
            // because picking an original attire creates a mod.
            vm.PickCommand.ExecuteAsync(tank).GetAwaiter().GetResult();
            Check(tank.IsOpen && tank2.IsShown, "an original wrestler opens to its attires");
            vm.PickCommand.ExecuteAsync(tank2).GetAwaiter().GetResult();
        }
        Shows("TANK's attire 2 in BRIGGS' first place");
        InstalledCopy? original = OriginalIn("original.tank-2");
        // Within the mod, the game's attire 2 is stored as attire 1. When no mod exists the path
        // is empty, File.Exists fails and both JSON values stay null.
        string tankAttire = original is not null ? System.IO.Path.Combine(original.Folder, "wrestlers", "TANK", "attires", "1") : "";
        JsonNode? gameOwn = File.Exists(System.IO.Path.Combine(tankAttire, "wrestler.json"))
            ? JsonNode.Parse(File.ReadAllText(System.IO.Path.Combine(tankAttire, "wrestler.json"))) : null;
        JsonNode? parts = File.Exists(System.IO.Path.Combine(tankAttire, "attire.json"))
            ? JsonNode.Parse(File.ReadAllText(System.IO.Path.Combine(tankAttire, "attire.json"))) : null;
        Check(Picked("Briggs") == "original.tank-2#1, own 2, own 3" && original is not null && ProjectPlaces.IsOn(Folder(), original),
            $"the project's list points at a mod of the project's own, on ({Picked("Briggs")}; {original?.FolderName})");
        // wrestler.json must be a complete game profile (height, non-empty fight values, moveset).
        // attire.json must name game attire 2 with a game wrestler for each of model, render, icon
        // and logo.
        Check(gameOwn?["profile"]?["height"] is not null && gameOwn?["fight"] is JsonObject fight && fight.Count > 0
            && gameOwn?["moveset"] is not null
            && new[]{ "model", "render", "icon", "logo" }.All(k => (int?)parts?[k]?["attire"] == 2 && parts?[k]?["game wrestler"] != null),
            $"its wrestler.json is a whole profile from the game ({gameOwn?["fight"]?.AsObject().Count} fight values) and attire.json names TANK's attire 2 for the model and pictures");
        Check(vm.Cards[0].Name == "TANK" && vm.Cards[0].Of == "TANK · Attire 2" && vm.Cards[0].Source == "ORIGINAL",
            $"the card shows it as the game's ({vm.Cards[0].Name}, {vm.Cards[0].Of}, {vm.Cards[0].Source})");
        // original.* mods are the project's own and are not listed under INSTALLED.
        Check(vm.StatusText == "Ready to play" && vm.Error == "" && !vm.Installed.Any(r => r.Copy.Id == "original.tank-2"),
            $"ready to play, and INSTALLED leaves it out ({vm.StatusText} {vm.Error})");
        // Picked again: the same mod, not another.
        int copyCount = ProjectSaver.Copies(Folder()).Count;
        // Opens the picker for the third place. TANK's attire 2 should be marked IsHere because
        // place 1 already uses it.
        vm.ChangeAttireCommand.Execute(vm.Cards[2]);
        AttirePickRow? tank2Again = vm.PickRows.FirstOrDefault(r => r.Game != null && r.GameShort.Equals("Tank", StringComparison.OrdinalIgnoreCase) && r.Attire == 2);
        Check(tank2Again is { IsHere: true }, "the picker says TANK's attire 2 is here now");
        if (tank2Again is not null) vm.PickCommand.ExecuteAsync(tank2Again).GetAwaiter().GetResult();
        // The same id appears twice and the number of copies is unchanged, so re-picking reuses
        // the mod instead of duplicating it.
        Check(Picked("Briggs") == "original.tank-2#1, own 2, original.tank-2#1" && ProjectSaver.Copies(Folder()).Count == copyCount,
            $"picked again: the same mod is used, none made ({Picked("Briggs")})");
        // Taken out: the mod goes, once used by nobody.
        vm.RemoveAttireCommand.Execute(vm.Cards[2]);
        // After the third place is removed, place 1 still uses original.tank-2, so the mod must
        // stay.
        Check(OriginalIn("original.tank-2") is not null, "one place taken out: the mod stays while the other uses it");
        vm.RemoveAttireCommand.Execute(vm.Cards[0]);
        // With place 1 also removed, nothing uses the mod, so its entry and its folder must both
        // be gone at once, leaving "own 2".
        Check(Picked("Briggs") == "own 2" && OriginalIn("original.tank-2") is null && original is not null && !Directory.Exists(original.Folder),
            "taken out: the mod is removed from the project at once (" + Picked("Briggs") + ")");

        // --- The same for a whole new slot, which can be several mods. ---
        vm.BackToGamesCommand.Execute(null);
        int newSlotsBefore = ProjectList.Read(Folder()).NewSlots.Count;
        vm.NewSlotCommand.Execute(null);
        AttirePickRow? tankOriginal = vm.PickRows.FirstOrDefault(r => r is { IsWrestler: true, Text: "TANK" } && r.Attires.Any(a => a.Game != null));
        if (tankOriginal is not null) vm.PickCommand.ExecuteAsync(tankOriginal).GetAwaiter().GetResult();
        // The preview must show as many cards as original TANK has attires, starting with TANK.
        Check(vm.WholeOpen && vm.WholeAfter.Count == tankOriginal?.Attires.Count && vm.WholeAfter[0].Name == "TANK",
            "+ New slot: an original wrestler shown whole first (" + string.Join(", ", vm.WholeAfter.Select(c => c.Of)) + ")");
        // Confirming makes one original.* mod per attire, which is why the command is awaited.
        vm.ConfirmWholeCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        // Every place in the last new slot must point at an "original.tank-" mod.
        Check(ProjectList.Read(Folder()).NewSlots.Count == newSlotsBefore + 1
            && ProjectList.Read(Folder()).NewSlots[^1].All(p => p.Mod.StartsWith("original.tank-")) && vm.StatusText == "Ready to play",
            $"made: each attire a mod of the project's own ({string.Join(", ", ProjectList.Read(Folder()).NewSlots[^1].Select(p => p.Mod))}; {vm.StatusText})");
        // Removing the slot removes all of its mods, so no original.* copy may remain in the
        // project.
        vm.RemoveSlotCommand.Execute(null);
        Check(ProjectList.Read(Folder()).NewSlots.Count == newSlotsBefore
            && !ProjectSaver.Copies(Folder()).Any(c => c.Id.StartsWith("original.")),
            "the new slot removed: its mods go too");

        // --- An original arena in SANCTUARY's place, then another in its place: one mod at a time. ---
        vm.ShowStagesCommand.Execute(null);
        vm.PickStageNamed("SANCTUARY");
        vm.ChangeStageCommand.Execute(null);
        // The check takes one original row with OriginalVenue below 100 and one at 100 or above.
        // For the second it later expects the source RECOMP.
        var arena = vm.StagePickRows.FirstOrDefault(r => r.OriginalVenue is >= 0 and < 100);
        var dojo = vm.StagePickRows.FirstOrDefault(r => r.OriginalVenue >= 100);
        // There must be exactly one game row (SANCTUARY's own) and exactly one ORIGINAL heading.
        Check(arena is not null && dojo is not null && vm.StagePickRows.Count(r => r.IsGame) == 1
            && vm.StagePickRows.Count(r => r.IsHeading && r.Text == "ORIGINAL") == 1,
            $"the arena picker's ORIGINAL group: SANCTUARY's own, then the other {vm.StagePickRows.Count(r => r.OriginalVenue >= 0)} ({arena?.Text}, {dojo?.Text})");
        vm.PickStageRowCommand.ExecuteAsync(arena).GetAwaiter().GetResult();
        // The default tuple gives a null Item2 when SANCTUARY has no entry.
        var arenaPlace = Data().Stages.FirstOrDefault(x => x.Item1.Equals("Sanctuary", StringComparison.OrdinalIgnoreCase)).Item2;
        var arenaMod = arenaPlace is null ? null : OriginalIn(arenaPlace.Mod);
        // arena.json sits under the mod's folder at the place's arena path.
        var meta = arenaMod is null ? null : JsonNode.Parse(File.ReadAllText(System.IO.Path.Combine(arenaMod.Folder, arenaPlace!.Arena, "arena.json")));
        // The mod's arena.json must name the game's model and carry fly-in and sounds data, and
        // the mod must stay out of INSTALLED like the attire mods.
        Check(arenaMod is not null && arenaPlace!.Mod.StartsWith("original.") && meta?["from the game"]?["model"] != null && meta["fly-in"] != null
            && meta["sounds"] != null && vm.StageName == arena!.Text && vm.StageSource == "ORIGINAL" && vm.StatusText == "Ready to play"
            && !vm.Installed.Any(r => r.Copy.Id == arenaPlace.Mod),
            $"{arena?.Text} in SANCTUARY's place: a mod of the project's own naming it from the game ({arenaPlace?.Mod}; {vm.StageFrom}; {vm.StatusText} {vm.Error})");
        // Another original arena in its place: the first one's mod goes.
        vm.ChangeStageCommand.Execute(null);
        // Replacing the arena leaves the first original mod unused, so the check expects it to be
        // deleted straight away.
        vm.PickStageRowCommand.ExecuteAsync(vm.StagePickRows.FirstOrDefault(r => r.OriginalVenue >= 100)).GetAwaiter().GetResult();
        var dojoPlace = Data().Stages.FirstOrDefault(x => x.Item1.Equals("Sanctuary", StringComparison.OrdinalIgnoreCase)).Item2;
        Check(dojoPlace is not null && dojoPlace.Mod.StartsWith("original.") && OriginalIn(dojoPlace.Mod) is not null && arenaMod is not null
            && OriginalIn(arenaMod.Id) is null && vm.StageSource == "RECOMP" && vm.StatusText == "Ready to play",
            $"{dojo?.Text} in its place instead: the first one's mod is gone ({dojoPlace?.Mod}; {vm.StatusText})");
        vm.BackToGamesStageCommand.Execute(null);
        // Reset frees the second mod too, so no original.* copy remains.
        Check(!ProjectSaver.Copies(Folder()).Any(c => c.Id.StartsWith("original.")) && vm.StageSource == "ORIGINAL",
            "Reset: its mod is gone too");

        // ---- the themes: the menu theme, the original videos and the music theme, each changed or reset ----
        vm.ShowThemesCommand.Execute(null);
        System.Console.WriteLine("      " + vm.ThemesInWords());
        // The three kinds come in a fixed order: menu theme, original videos, music theme.
        Check(vm.IsThemes && vm.Themes.Count == 3 && vm.Themes[0].Name == "SONG BOX TEST"
            && vm.Themes[1].IsGame && vm.Themes[2].Name == "SONG THEME TWO",
            "the three kinds: the menu theme, the original videos, the music theme the old project's last one");
        vm.ChangeThemeCommand.Execute(vm.Themes[2]);
        var theme = vm.ThemePickRows.FirstOrDefault(r => r.Text == "SONG THEME");
        // The music picker offers one game row and music themes only, never the menu theme, and
        // marks the one in use.
        Check(vm.ThemePickerOpen && vm.ThemePickRows.Count(r => r.IsGame) == 1 && theme is not null
            && vm.ThemePickRows.Any(r => r.Text == "SONG THEME TWO" && r.IsHere) && !vm.ThemePickRows.Any(r => r.Text == "SONG BOX TEST"),
            "the music picker: the original own and the music themes only, the one in use marked");
        // SONG THEME replaces SONG THEME TWO, and nothing else uses song-theme-two, so that mod
        // leaves the project.
        vm.PickThemeCommand.Execute(theme);
        Check(Data().Music == "song-theme" && vm.Themes[2].Name == "SONG THEME" && OriginalIn("song-theme-two") is null,
            "another music theme chosen: it takes the place of the one in use, and the one it replaced leaves the project (nothing uses it)");
        // Resetting the menu theme clears Menus in the file, so only the music theme is still
        // chosen.
        vm.BackToGamesThemeCommand.Execute(vm.Themes[0]);
        Check(Data().Menus is null && vm.Themes[0].IsGame && vm.ThemesCount == "1 chosen", "Reset: no menu theme");
        vm.ChangeThemeCommand.Execute(vm.Themes[0]);
        // The menu theme's mod was used only by that place, so it is deleted and the picker stops
        // offering it.
        Check(OriginalIn("song-box-test") is null && !vm.ThemePickRows.Any(r => r.Text == "SONG BOX TEST"),
            "the menu theme only this project had is gone with its place: the picker no longer offers it");
        vm.CloseThemePickerCommand.Execute(null);

        // ---- the project's mods: every one, what it is, what uses it, turning one off,
        // turning it on from its card, removing it ----
        vm.ShowInstalledCommand.Execute(null);
        foreach (InstalledRow r in vm.Installed)
            System.Console.WriteLine($"      {(r.IsOn ? "on " : "off")} {r.Name} [{r.Kind}; {r.Source}] {(r.HasWarn ? "! " + r.Warn : r.Line)}");
        // At this point no original.* copy remains, so the INSTALLED rows should match the
        // project's copies one for one, all of them on.
        Check(vm.IsInstalled && vm.Installed.Count == ProjectSaver.Copies(Folder()).Count
            && vm.Installed.All(r => r.IsOn) && Get("KATANA").Kind == "Wrestler" && Get("SONG THEME").Line == "The music theme"
            && !Get("STAGE TWO").Line.Contains("DEF JAM' place"),
            "every mod in the project is listed with what it is and where the project uses it");

        var onR = Get("RONIN TWO");
        // Turning off a mod that a slot still needs must show a warning on its row and make the
        // project's status "1 to fix".
        vm.ToggleInstalledCommand.Execute(onR);
        Check(!Get("RONIN TWO").IsOn && Get("RONIN TWO").HasWarn && Get("RONIN TWO").HasFix && vm.StatusBad && vm.StatusText == "1 to fix",
            $"a mod in use turned off: its row says who needs it, and the project has 1 to fix ({Get("RONIN TWO").Warn}; {vm.StatusText})");
        // The attire's own card names it too, with Turn on.
        vm.ShowRosterCommand.Execute(null);
        // "new:1" is a slot key rather than a wrestler name. The check expects that slot's first
        // card to use RONIN TWO.
        vm.PickSlotNamed("new:1");
        Check(vm.Cards[0].HasWarn && vm.Cards[0].Warn == "RONIN TWO is off" && vm.Cards[0].FixText == "Turn on RONIN TWO",
            "its attire's card says its mod is off, with Turn on");
        vm.TurnOnForCommand.Execute(vm.Cards[0]);
        // Turning the mod on from the card clears both the card's warning and the bad status.
        Check(!vm.Cards[0].HasWarn && !vm.StatusBad, "Turn on from the card: ready to play again");
        // Removed from the project: asked first, and the attire goes with it.
        vm.ShowInstalledCommand.Execute(null);
        int newSlotsNow = ProjectList.Read(Folder()).NewSlots.Count;
        // Remove asks first. RemoveLines lists what would lose the mod, which here is one line.
        vm.AskRemoveCommand.Execute(Get("RONIN TWO"));
        Check(vm.RemoveOpen && vm.RemoveTitle == "Remove RONIN TWO from kit-roster-test?" && vm.RemoveLines.Count == 1,
            "Remove asks, saying what loses it (" + string.Join("; ", vm.RemoveLines) + ")");
        vm.ConfirmRemoveCommand.Execute(null);
        // Confirming deletes mods/Ronin Two and the one new slot that used it.
        Check(!vm.RemoveOpen && !vm.Installed.Any(r => r.Name == "RONIN TWO") && ProjectList.Read(Folder()).NewSlots.Count == newSlotsNow - 1
            && !Directory.Exists(System.IO.Path.Combine(folder, "mods", "Ronin Two")) && !vm.StatusBad,
            "removed: its folder is gone, its new slot with it, and the project is ready to play");

        // A downloaded mod, zipped: its wrestler renamed ZIPPO, and put in place of TANK.
        string stage = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alrovio-install-test");
        // A fresh staging folder in the temp directory, so leftovers from an earlier run do not
        // end up in the zip.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        // The project's Ronin mod serves as the body of a simulated download.
        CopyFolder(System.IO.Path.Combine(folder, "mods", "Ronin"), System.IO.Path.Combine(stage, "Zip Ronin"));
        // Renaming the wrestler's folder to ZIPPO makes the package's wrestler differ from the one
        // it was copied from.
        Directory.Move(System.IO.Path.Combine(stage, "Zip Ronin", "wrestlers", "RONIN"), System.IO.Path.Combine(stage, "Zip Ronin", "wrestlers", "ZIPPO"));
        // The new mod.json gives its own id and version 1, and its replace map sends Tank to
        // wrestlers/ZIPPO, so the window proposes TANK's slot.
        File.WriteAllText(System.IO.Path.Combine(stage, "Zip Ronin", "mod.json"),
            """{ "name": "Zip Ronin", "id": "test.zip-ronin", "version": "1", "author": "test", "replace": { "wrestlers": { "Tank": "wrestlers/ZIPPO" } } }""");
        string zip = System.IO.Path.Combine(stage, "Zip Ronin 1.zip");
        // The zip is written beside the "Zip Ronin" folder, not inside it, so the archive holds
        // only the mod.
        System.IO.Compression.ZipFile.CreateFromDirectory(System.IO.Path.Combine(stage, "Zip Ronin"), zip);

        // Not a mod: a message, no window.
        vm.OpenInstall(System.IO.Path.Combine(stage, "nothing.zip"));
        Check(vm.NotAModOpen && !vm.InstallOpen, "a file that isn't a mod is said so (" + vm.NotAModText + ")");
        vm.CloseNotAModCommand.Execute(null);

        vm.OpenInstall(zip);
        where = vm.WhereRows.FirstOrDefault();
        System.Console.WriteLine($"      {vm.InstallTitle} | {vm.InstallIn} | {where?.Choice} | {where?.After} | {(where is null ? "" : AfterOf())}");
        // TANK's slot currently holds KATANA and KATANA II. The downloaded attire proposed on
        // Attire 1 replaces KATANA, so the preview reads "RONIN · KATANA II".
        Check(vm.InstallOpen && vm.InstallIn == "1 wrestler" && where is not null && where.Choice == "In place of TANK"
            && where.AttireRows.Count == 1 && where.AttireRows[0] is { Choice: "Attire 1", Warn: "KATANA is there" } && AfterOf() == "RONIN · KATANA II",
            "the window: what is in it, where it was made to go, its attire on Attire 1 replacing KATANA (" + where?.AttireRows.FirstOrDefault()?.Warn + "; " + (where is null ? "" : AfterOf()) + ")");
        if (where is not null)
        {
            // Its attire sent elsewhere: the others keep their places.
            var a1 = where.AttireRows[0];
            // Setting Choice recomputes the preview at once. On Attire 3 the attire is appended
            // after both KATANA places and replaces nothing, so there is no warning.
            a1.Choice = "Attire 3";
            Check(AfterOf() == "KATANA · KATANA II · RONIN" && !a1.HasWarn, $"sent to Attire 3: the others keep their places ({AfterOf()})");
            // None at all: the Install button has nothing to install.
            a1.Choice = "Not added";
            // With every attire Not added there is nothing to install, so confirming is disabled.
            Check(!vm.InstallCanConfirm, "every attire Not added: the button is off");
            // Into Attire 2, which holds KATANA II.
            a1.Choice = "Attire 2";
            // On Attire 2 the attire replaces KATANA II, leaving "KATANA · RONIN".
            Check(vm.InstallCanConfirm && AfterOf() == "KATANA · RONIN" && a1.Warn == "KATANA II is there", $"sent to Attire 2: KATANA II replaced ({AfterOf()}; {a1.Warn})");
            // Set back to Attire 1, so the install below replaces KATANA.
            a1.Choice = "Attire 1";

            // Installed on Attire 1: TANK's place 1 plays the downloaded attire, KATANA II stays in place 2.
            int slotsBefore = ProjectList.Read(Folder()).NewSlots.Count;
            vm.ConfirmInstallCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            System.Console.WriteLine($"      TANK after: {Picked("Tank")}");
            // TANK must read "test.zip-ronin#1, katana#2": two places, the first the download's,
            // with no new slot added.
            Check(!vm.InstallOpen && Picked("Tank").StartsWith("test.zip-ronin#1, ") && Picked("Tank").Split(", ").Length == 2
                && ProjectList.Read(Folder()).NewSlots.Count == slotsBefore
                && ProjectSaver.Copies(Folder()).Any(c => c.Id == "test.zip-ronin") && vm.Error == "",
                $"installed: the mod is in the project, its attire in TANK's place 1, KATANA II kept in place 2, no new slot ({Picked("Tank")}; {vm.Error})");
        }

        // The same zip again is an update that keeps its places.
        vm.OpenInstall(zip);
        // Opening a zip whose id is already installed is treated as an update. It shows no
        // placement rows, only three summary lines.
        Check(vm.InstallOpen && vm.WhereRows.Count == 0 && vm.InstallLines.Count == 3 && vm.InstallConfirm == "Install version 1",
            "the same zip again: an update that keeps its places (" + string.Join(" / ", vm.InstallLines) + ")");
        vm.CancelInstallCommand.Execute(null);

        // Prefers the library wrestler that was put into DMX's place earlier and falls back to any
        // wrestler of the tool's own.
        RosterWrestler? own = RosterLibrary.List(main.Home).FirstOrDefault(w => w.From == null && w.Name == customName)
            ?? RosterLibrary.List(main.Home).FirstOrDefault(w => w.From is null);
        if (own is not null)
        {
            // Opening Add to project from the library switches the main view to the projects side
            // and reuses the install window.
            vm.OpenAddAsync(own).GetAwaiter().GetResult();
            Check(main.IsProjectsSide && vm.InstallOpen && vm.InstallTitle == "Add " + own.Name.ToUpperInvariant() + " to kit-roster-test"
                && vm.WhereRows.Count == 1 && vm.WhereRows[0].Choice == "New slot",
                "Add to project from BUILD opens the same window (" + vm.InstallTitle + ")");
            Check(vm.InstallPicksProject && vm.InstallProjects.Contains("kit-list-legacy") && vm.InstallProject == "kit-roster-test",
                "Add to project has its own project picker, on the open project");
            // The INSTALLED tab filtered by kind.
            vm.ShowInstalledCommand.Execute(null);
            // Kind must contain "rena" for every row when filtered to ARENAS, which accepts
            // "Arena" in either case.
            vm.FilterInstalledCommand.Execute("ARENAS");
            bool arenas = vm.Installed.Count > 0 && vm.Installed.All(r => r.Kind.Contains("rena"));
            vm.FilterInstalledCommand.Execute("ALL");
            Check(arenas && vm.Installed.Count > 2, "the INSTALLED tab filtered by kind, and back to all");
            int before = ProjectList.Read(Folder()).NewSlots.Count;
            // Confirming Add to project with the New slot choice adds exactly one new slot.
            vm.ConfirmInstallCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            Check(ProjectList.Read(Folder()).NewSlots.Count == before + 1 && vm.Error == "",
                "added as a new slot");
        }

        // --- The tool's own wrestler changed on BUILD: UPDATE READY, updated from its card or for the
        // whole project. ---
        if (own is not null && RosterLibrary.Profile(main.Home, own.Attires[0].Profile) is { } ownSource)
        {
            vm.ShowInstalledCommand.Execute(null);
            Check(!vm.HasUpdates && !vm.Installed.Any(r => r.HasUpdate), "nothing to update while the tool's copy is the project's");
            // The profile's original text, written back later so the library wrestler ends as it
            // began.
            string jsonBeforeChanges = File.ReadAllText(ownSource.JsonPath);
            File.WriteAllText(ownSource.JsonPath, jsonBeforeChanges.Replace("\"height\"", "\"height\" ").Replace("  \"height\" ", "  \"height\""));
            // This overwrites the file with the original text plus one newline. That is enough of
            // a change for UPDATE READY, and later steps use two and three newlines so each edit
            // differs from the one before.
            File.WriteAllText(ownSource.JsonPath, jsonBeforeChanges + "\n");
            // Update state is only recomputed on reload.
            vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
            vm.ShowInstalledCommand.Execute(null);
            var changedRow = vm.Installed.FirstOrDefault(r => r.HasUpdate);
            Check(vm.HasUpdates && vm.UpdatesText == "1 UPDATE" && changedRow is { Source: "CUSTOM" },
                "its profile changed on BUILD: the project's copy is marked UPDATE READY (" + changedRow?.Name + ")");
            vm.ShowRosterCommand.Execute(null);
            vm.PickSlotNamed("DMX");
            // DMX's second place uses this wrestler, so its card carries the update mark too.
            Check(vm.Cards.Any(c => c.HasUpdate), "and so is its attire's card");

            // The project's copy keeps its own wrestler.json under wrestlers/<SafeName>/attires/1
            // and must not follow the library until it is updated.
            Check(File.ReadAllText(System.IO.Path.Combine(changedRow!.Copy.Folder, "wrestlers", ModExport.SafeName(own.Name),
                "attires", "1", "wrestler.json")) != jsonBeforeChanges + "\n", "the project's copy is still the old one: nothing changes by itself");
            vm.UpdateForCommand.ExecuteAsync(vm.Cards.First(c => c.HasUpdate)).GetAwaiter().GetResult();
            // Updating from the card replaces the copy but keeps DMX's place pointing at attire 1.
            Check(!vm.HasUpdates && vm.Error == "" && Picked("DMX").EndsWith("#1") && !vm.Cards.Any(c => c.HasUpdate),
                $"Update from the card: the copy is the new one, its places kept ({Picked("DMX")}; {vm.Error})");

            // Changed back on BUILD: updated for the whole project in one go.
            File.WriteAllText(ownSource.JsonPath, jsonBeforeChanges);
            // Restoring the original text also counts as an update, because the project's copy now
            // holds the one-newline version.
            vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
            Check(vm.HasUpdates, "changed back on BUILD: an update again");
            vm.UpdateAllCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            Check(!vm.HasUpdates && vm.Error == "", "Update all: nothing left to update");

            string ownId = RosterMod.IdFor(own, main.Author);
            // Returns "" when the copy is missing, so the comparisons fail instead of throwing.
            string ProjectCopy() => ProjectSaver.Copies(Folder()).FirstOrDefault(c => c.Id == ownId) is { } copy
                ? File.ReadAllText(System.IO.Path.Combine(copy.Folder, "wrestlers", ModExport.SafeName(own.Name), "attires", "1", "wrestler.json"))
                : "";
            // A snapshot of the list, saved back at the end of this block to undo the slot changes
            // made by the re-pick and re-add below.
            ProjectList listBefore = Data();
            File.WriteAllText(ownSource.JsonPath, jsonBeforeChanges + "\n\n");
            vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
            Check(vm.HasUpdates && ProjectCopy() != jsonBeforeChanges + "\n\n", "changed on BUILD again: UPDATE READY, the project's copy the old one");
            vm.ShowRosterCommand.Execute(null);
            vm.PickSlotNamed("DMX");
            // Picks the same library wrestler again into a new place in DMX's slot.
            vm.AddAttireCommand.Execute(null);
            // Its attire picked again in a slot takes BUILD's new copy.
            var inDialog = vm.PickRows.FirstOrDefault(r => r is { IsWrestler: true, Library: { From: null } lib } && lib.Name == own.Name);
            if (inDialog is not null)
            {
                vm.PickCommand.Execute(inDialog);
                vm.PickCommand.Execute(inDialog.Attires[0]);
            }
            vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
            // Picking the library wrestler again refreshes the project's copy to the library's
            // current text and clears UPDATE READY.
            Check(inDialog is not null && ProjectCopy() == jsonBeforeChanges + "\n\n" && !vm.HasUpdates && vm.Error == "",
                $"its attire picked again in a slot (CUSTOM): the project's copy is BUILD's new one, UPDATE READY gone ({Picked("DMX")}; {vm.Error})");

            // Added again from BUILD: the project's copy is BUILD's new one.
            File.WriteAllText(ownSource.JsonPath, jsonBeforeChanges + "\n\n\n");
            vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
            Check(vm.HasUpdates, "changed on BUILD once more: UPDATE READY");
            vm.OpenAddAsync(own).GetAwaiter().GetResult();
            // Confirming Add to project again refreshes the copy in the same way.
            vm.ConfirmInstallCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
            Check(ProjectCopy() == jsonBeforeChanges + "\n\n\n" && !vm.HasUpdates && vm.Error == "",
                "Add to project from BUILD again: the project's copy is BUILD's new one, UPDATE READY gone (" + vm.Error + ")");

            // Put back on BUILD and updated, and the project's list as it was before.
            File.WriteAllText(ownSource.JsonPath, jsonBeforeChanges);
            vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
            vm.UpdateAllCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            // After the restore and Update all, the copy must match the original profile text.
            Check(!vm.HasUpdates && ProjectCopy() == jsonBeforeChanges, "put back on BUILD and updated: as it was");
            // Restores only the roster list. The mod copies already match the library again.
            listBefore.Save(Folder());
            vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
        }

        vm.OpenInstall(zip);
        vm.CancelInstallCommand.Execute(null);

        // Version 2 of the downloaded mod, its wrestler renamed ZAPPO, imported into the kit.
        Directory.Move(System.IO.Path.Combine(stage, "Zip Ronin", "wrestlers", "ZIPPO"), System.IO.Path.Combine(stage, "Zip Ronin", "wrestlers", "ZAPPO"));
        // Version 2 keeps the same id but points Tank at wrestlers/ZAPPO, so ZIPPO's attire no
        // longer exists in the mod.
        File.WriteAllText(System.IO.Path.Combine(stage, "Zip Ronin", "mod.json"),
            """{ "name": "Zip Ronin", "id": "test.zip-ronin", "version": "2", "author": "test", "replace": { "wrestlers": { "Tank": "wrestlers/ZAPPO" } } }""");
        string zip2 = System.IO.Path.Combine(stage, "Zip Ronin 2.zip");
        System.IO.Compression.ZipFile.CreateFromDirectory(System.IO.Path.Combine(stage, "Zip Ronin"), zip2);
        // Item1 is the opened package. When it is null the whole update section is skipped without
        // a failure.
        if (DownloadLibrary.Open(main.Home, zip2).Item1 is { } pkg2)
        {
            // Imports version 2 into the tool's own kit. The last argument is true when the kit
            // already had this package.
            DownloadLibrary.Import(main.Home, pkg2, pkg2.Existing is not null);
            vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
            vm.ShowInstalledCommand.Execute(null);
            var zipRow = vm.Installed.FirstOrDefault(r => r.Copy.Id == "test.zip-ronin");
            string slotBefore = Picked("Tank");
            Check(zipRow is { HasUpdate: true }, "the kit has version 2 of a downloaded mod: the project's is marked");
            // Updating would remove the attire TANK's slot uses, so the page asks first and must
            // not touch the slot yet.
            vm.UpdateCommand.ExecuteAsync(zipRow).GetAwaiter().GetResult();
            Check(vm.UpdateAskOpen && vm.UpdateAskLines.Count == 1 && Picked("Tank") == slotBefore,
                "it would take TANK's attire away: asked first, nothing changed yet (" + string.Join(" / ", vm.UpdateAskLines) + ")");
            vm.ConfirmUpdateAskCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            // After confirming, TANK's slot no longer points at the zip mod and no update is
            // pending.
            Check(!vm.UpdateAskOpen && vm.Error == "" && !Picked("Tank").Contains("zip-ronin") && !vm.HasUpdates,
                $"Update: the attire left the slot, nothing else ({slotBefore} -> {Picked("Tank")}; {vm.Error})");
        }
        vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();

        // --- The fighter order and the starters. The project's order is the game's until changed:
        // the key is written the first time, Reset removes it. ---
        vm.ShowOrderCommand.Execute(null);
        int newSlotsNow2 = ProjectList.Read(Folder()).NewSlots.Count;
        // The game's order has 46 slots, plus the project's new slots. No order or starter keys
        // are written until something changes.
        Check(vm.IsOrder && vm.FighterOrderTiles.Count == 46 + newSlotsNow2 && vm.OrderCount == "original"
            && !Options().ContainsKey("fighter order") && !Options().ContainsKey("fighter starts"),
            $"ORDER: every slot in the game's order ({vm.FighterOrderTiles.Count}), nothing written");
        // The starters sit on tiles 6 to 9 (slots 7 to 10) and are numbered 1 to 4, starting with
        // BRIGGS.
        Check(vm.FighterOrderTiles[6].Name == "BRIGGS" && vm.FighterOrderTiles[6].Starter == 1 && vm.FighterOrderTiles[9].Starter == 4
            && vm.StarterPicks.Count == 4, "the four starters marked on slots 7 to 10 (BRIGGS 1 ... PROOF 4)");
        var starterOptions = vm.StarterPicks[0].Options.Select(o => o.Name).ToList();
        System.Console.WriteLine("      start on: " + string.Join(", ", starterOptions));
        // The starter choice offers only wrestlers unlocked from the start, so CARLA and DMX are
        // absent.
        Check(starterOptions.Contains("TANK") && starterOptions.Contains("S-WORD")
            && !starterOptions.Contains("CARLA") && !starterOptions.Contains("DMX"),
            "the starters' choice: only wrestlers unlocked from the start");
        // MoveFighter takes the source and target tile indexes. The first change writes the full
        // "fighter order" list with BRIGGS first.
        vm.MoveFighter(6, 0);
        bool ordered = vm.FighterOrderTiles[0].Name == "BRIGGS" && Options()["fighter order"]?[0]?.ToString() == "BRIGGS"
            && vm.OrderCount == "changed" && vm.FighterOrderChanged;
        // The logged text is cut to 80 characters, and Math.Min avoids a range exception when it
        // is shorter.
        Check(ordered, "BRIGGS dragged to the first place: written (" + FileNow("fighter order")[..System.Math.Min(80, FileNow("fighter order").Length)] + "...)");
        // Needs at least two new slots so that the renumbering below can be seen.
        if (newSlotsNow2 >= 2)
        {
            vm.MoveFighter(vm.FighterOrderTiles.Count - 1, 1);
            // The file refers to the slot as {"new slot": 2}, while the tile's key is "new:1".
            Check(Options()["fighter order"]?[1]?["new slot"]?.GetValue<int>() == 2 && vm.FighterOrderTiles[1].Key == "new:1",
                "the last new slot dragged to the second place (" + Options()["fighter order"]?[1]?.ToJsonString() + ")");
            vm.ShowRosterCommand.Execute(null);
            // Reordering new slots on the roster must renumber the matching "fighter order" entry,
            // here from 2 to 1.
            vm.MoveNewSlot(vm.NewSlots[1], 0);
            Check(Options()["fighter order"]?[1]?["new slot"]?.GetValue<int>() == 1, "moved first among the new slots (Roster): the order follows it, now new slot 1 (" + Options()["fighter order"]?[1]?.ToJsonString() + ")");
            vm.MoveNewSlot(vm.NewSlots[1], 0);
            Check(Options()["fighter order"]?[1]?["new slot"]?.GetValue<int>() == 2, "and back");
            vm.ShowOrderCommand.Execute(null);
        }
        // Starters were BRIGGS, SPIDER, TANK, PROOF. Putting TANK on player 1 swaps him with
        // BRIGGS, giving TANK, SPIDER, BRIGGS, PROOF.
        vm.SetStarter(1, "TANK");
        // Spaces are removed so the comparison ignores the JSON writer's spacing.
        Check(FileNow("fighter starts").Replace(" ", "") == """["TANK","SPIDER","BRIGGS","PROOF"]"""
            && vm.FighterOrderTiles.First(t => t.Name == "TANK").Starter == 1 && vm.FighterOrderTiles.First(t => t.Name == "BRIGGS").Starter == 3,
            "player 1 starts on TANK: BRIGGS takes TANK's old place (" + FileNow("fighter starts") + ")");
        // Reset deletes both keys instead of writing the game's values back.
        vm.ResetFighterOrderCommand.Execute(null);
        Check(!Options().ContainsKey("fighter order") && !Options().ContainsKey("fighter starts")
            && vm.FighterOrderTiles[6].Name == "BRIGGS" && vm.OrderCount == "original",
            "Reset: the game's order and starters, both keys gone");

        // --- The stage order, the same way. ---
        int stageTiles = vm.StageOrderTiles.Count;
        // The 13 original places plus the project's new places. SANCTUARY is second in the game's
        // order.
        Check(stageTiles == 13 + Data().NewPlaces.Count && vm.StageOrderTiles[1].Name == "SANCTUARY",
            $"Choose Stage: every place in the game's order ({stageTiles})");
        vm.MoveStagePlace(1, 0);
        // Moving SANCTUARY from index 1 to 0 writes the full order with THE FACE CLUB second.
        Check(Options()["stage order"]?[0]?.ToString() == "SANCTUARY" && Options()["stage order"]?[1]?.ToString() == "THE FACE CLUB"
            && vm.StageOrderChanged,
            $"SANCTUARY dragged first ({Options()["stage order"]?[0]})");
        if (Data().NewPlaces.Count >= 2)
        {
            vm.MoveStagePlace(stageTiles - 1, 1);
            // A new place is written as {"new place": N}. The last of two new places is 2.
            Check(Options()["stage order"]?[1]?["new place"]?.GetValue<int>() == 2,
                "the last new place dragged to the second place (" + Options()["stage order"]?[1]?.ToJsonString() + ")");
            vm.ShowStagesCommand.Execute(null);
            vm.MoveNewPlace(vm.StageNew[1], 0);
            // Reordering new places on the Stages page renumbers the matching "stage order" entry.
            Check(Options()["stage order"]?[1]?["new place"]?.GetValue<int>() == 1,
                "moved first among the new places (Stages): the order follows it (" + Options()["stage order"]?[1]?.ToJsonString() + ")");
            // Moves them back, so the new places end in their earlier order.
            vm.MoveNewPlace(vm.StageNew[1], 0);
            vm.ShowOrderCommand.Execute(null);
        }
        vm.ResetStageOrderCommand.Execute(null);
        // Reset deletes the key, and THE FACE CLUB is first again.
        Check(!Options().ContainsKey("stage order") && vm.StageOrderTiles[0].Name == "THE FACE CLUB" && vm.OrderCount == "original",
            "Reset: the game's order, the key gone");

        vm.ShowThemesCommand.Execute(null);
        System.Console.WriteLine("      " + string.Join(" | ", vm.Themes.Select(t => $"{t.Heading}: {t.Name} [{t.Line}]")));
        // Every chosen theme's card must have a line saying what it changes.
        Check(vm.Themes.Where(t => t.IsChosen).All(t => t.HasLine), "a chosen theme's card says what it changes");

        string newName = "kit-new-project-test";
        string newFolder = System.IO.Path.Combine(ProjectSaver.RootOf(main.Link), newName);
        // Removes a leftover from an earlier run, so the name is free to create.
        if (Directory.Exists(newFolder)) Directory.Delete(newFolder, true);
        vm.NewProjectCommand.Execute(null);
        vm.NewProjectName = "kit-roster-test";
        // kit-roster-test already exists, so the dialog must stay open with an error.
        vm.ConfirmNewProjectCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        Check(vm.NewProjectOpen && vm.NewProjectError.Length > 0, $"a name already used is refused ({vm.NewProjectError})");
        vm.NewProjectName = newName;
        vm.ConfirmNewProjectCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        // A new project gets a project.json and a saves/mc0 folder and is opened straight away.
        Check(!vm.NewProjectOpen && vm.ProjectName == newName && File.Exists(System.IO.Path.Combine(newFolder, "project.json"))
            && Directory.Exists(System.IO.Path.Combine(newFolder, "saves", "mc0")),
            "+ New project: made as the settings program makes one, and opened");
        // Deleted directly from disk. The reload below reopens kit-roster-test.
        Directory.Delete(newFolder, true);

        vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
        vm.ShowRosterCommand.Execute(null);
        Check(vm.StatusText == "Ready to play" && vm.Error == "", $"the project is still ready to play ({vm.StatusText} {vm.Error})");

        // Both helpers report through the same Check, so their failures count toward the exit
        // code.
        BuildAndProjects(main, Check);
        CopyRenameDelete(main, Check);
        System.Console.WriteLine(fails == 0 ? "\nall ok (kit-roster-test is left in the recomp for a game run)" : $"\n{fails} FAILED");
        return fails == 0 ? 0 : 1;
    }

    /// <summary>A wrestler of the tool's own, put into the project twice, deleted on BUILD and removed
    /// from the project: each side keeps what is its own.</summary>
    private static void BuildAndProjects(MainViewModel main, Action<bool, string> Check)
    {
        // The same view model as Run's, so it starts on kit-roster-test as Run left it.
        ProjectsViewModel bvm = main.Projects;
        ToolHome home = main.Home;
        GameProject? Target() => ProjectSaver.Find(main.Link, "kit-roster-test");
        InstalledCopy? Carrying(string id) =>
            ProjectSaver.Copies(Target()).FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        bool InNewSlot(string id) =>
            ProjectList.Read(Target()).NewSlots.Any(s => s.Any(x => x.Mod.Equals(id, StringComparison.OrdinalIgnoreCase)));

        // Removes leftover "SEPARATE TEST" wrestlers from the library. ToList fixes the list
        // first, so deleting does not disturb the enumeration.
        foreach (var t in RosterLibrary.List(home).Where(w => w.Name.StartsWith("SEPARATE TEST", StringComparison.OrdinalIgnoreCase)).ToList())
            RosterLibrary.Delete(t);
        var single = RosterLibrary.List(home).FirstOrDefault(w => w.From is null);
        var target = Target();
        if (single is null || target is null)
        {
            System.Console.WriteLine("      (the scratch folder has no wrestler of its own: BUILD and projects apart is not checked)");
            return;
        }
        // Two fresh duplicates: A is deleted from the library later, B is removed from the
        // project.
        var a = RosterLibrary.Duplicate(home, single, "SEPARATE TEST A");
        var b = RosterLibrary.Duplicate(home, single, "SEPARATE TEST B");
        var ids = new List<string>();
        foreach (var w in new[]{ a, b })
        {
            // Returns a problem text (null when none), the mod id and the wrestler's slot value
            // inside the mod.
            var (problem, id, slot) = ProjectInstall.Wrestler(home, target, w, main.Author, false);
            var list = ProjectList.Read(target);
            // Gives each copy a new slot with its attire 1. Saving after each wrestler lets the
            // next read see the earlier slot.
            list.NewSlots.Add(new(){ SlotPlace.Of(id, slot, 1) });
            list.Save(target);
            ids.Add(id);
            Check(problem == null, $"{w.Name} put into kit-roster-test as a new slot ({problem})");
        }
        bvm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
        var copyA = Carrying(ids[0]);
        // Sorted full paths of every file in A's copy, compared after the library deletion. An
        // empty string means no copy was found.
        string filesA = copyA is null ? "" : string.Join("|", Directory.GetFiles(copyA.Folder, "*", System.IO.SearchOption.AllDirectories).Order());
        // Reload selects A on the library page, so the delete commands act on it.
        main.Roster.Reload(a.Folder);
        main.Roster.AskDeleteCommand.Execute(null);
        main.Roster.ConfirmCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        var kept = Carrying(ids[0]);
        // Deleting from the library must leave the project's copy on, in its new slot, with the
        // same set of files.
        Check(!RosterLibrary.List(home).Any(w => w.Folder == a.Folder) && kept is not null
            && ProjectPlaces.IsOn(Target(), kept) && InNewSlot(ids[0])
            && string.Join("|", Directory.GetFiles(kept.Folder, "*", System.IO.SearchOption.AllDirectories).Order()) == filesA,
            "a wrestler deleted on BUILD: the project's copy and its slot are as they were");
        bvm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
        bvm.ShowInstalledCommand.Execute(null);
        var row = bvm.Installed.FirstOrDefault(r => r.Copy.Id.Equals(ids[1], StringComparison.OrdinalIgnoreCase));
        bvm.AskRemoveCommand.Execute(row);
        bvm.ConfirmRemoveCommand.Execute(null);
        // Removing B's copy and its new slot from the project must leave B in the library.
        Check(row is not null && Carrying(ids[1]) is null && !InNewSlot(ids[1])
            && RosterLibrary.List(home).Any(w => w.Folder == b.Folder),
            "a wrestler removed from the project: it stays on BUILD");
        bvm.ShowInstalledCommand.Execute(null);
        bvm.AskRemoveCommand.Execute(bvm.Installed.FirstOrDefault(r => r.Copy.Id.Equals(ids[0], StringComparison.OrdinalIgnoreCase)));
        bvm.ConfirmRemoveCommand.Execute(null);
        // Cleans up B from the library. First throws if B is already missing.
        RosterLibrary.Delete(RosterLibrary.List(home).First(w => w.Folder == b.Folder));
        Check(Carrying(ids[0]) is null && bvm.StatusText == "Ready to play" && bvm.Error == "",
            $"both taken away again, the project ready to play ({bvm.StatusText} {bvm.Error})");
    }

    /// <summary>Copy, rename and delete a project: its folder, its mods, and the settings file's [play]
    /// entry following it; kit-roster-test is left as it was.</summary>
    private static void CopyRenameDelete(MainViewModel main, Action<bool, string> Check)
    {
        // Fingerprints a folder as sorted relative paths, each with the SHA-1 of its bytes. Equal
        // strings mean the same files with the same contents.
        static string Files(string dir) => string.Join("|", Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories).Order()
            .Select(f => System.IO.Path.GetRelativePath(dir, f) + ":" + Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(f)))));
        // project.json's top-level entries other than "name", joined as "|key=json". A copy or
        // rename must match the original on everything except its name.
        string ListOf(string dir) => JsonNode.Parse(File.ReadAllText(System.IO.Path.Combine(dir, "project.json")))
            is JsonObject o ? o.Where(kv => kv.Key != "name").Select(kv => kv.Key + "=" + kv.Value?.ToJsonString()).Aggregate("", (u, v) => u + "|" + v) : "";
        string NameIn(string dir) => JsonNode.Parse(File.ReadAllText(System.IO.Path.Combine(dir, "project.json")))?["name"]?.ToString() ?? "";
        // The project the tool itself remembers in its own settings.
        string? Remembered() => main.Home.LoadSettings()["project"]?.ToString();

        ProjectsViewModel vm = main.Projects;
        RecompLink link = main.Link;
        string liveIn = ProjectSaver.RootOf(link);
        // Removes leftover copy and rename folders from an earlier run.
        foreach (string gone in new[]{ "KIT MANAGE TEST", "KIT MANAGE RENAMED" })
            if (Directory.Exists(System.IO.Path.Combine(liveIn, gone))) Directory.Delete(System.IO.Path.Combine(liveIn, gone), true);
        string kitOriginal = System.IO.Path.Combine(liveIn, "kit-roster-test");
        string settings = System.IO.Path.Combine(link.DataDir, "settings.toml");
        bool hadSettings = File.Exists(settings);
        // The settings.toml text before the run, written back at the end. It stays null when the
        // file did not exist, so the file is deleted instead.
        string? before = hadSettings ? File.ReadAllText(settings) : null;
        vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
        // Fingerprint of the scratch project, used to prove that copy, rename and delete leave it
        // untouched.
        string filesBefore = Files(kitOriginal);

        // --- Copy, in capitals, under a free name; the copy is the one opened ---
        vm.AskCopyProjectCommand.Execute(null);
        // The suggested name is the open project's name in capitals with " COPY" added.
        Check(vm.CopyingProject && vm.ManageName == "KIT-ROSTER-TEST COPY" && vm.CanManageName, "Copy…: the dialog, a free name in capitals (" + vm.ManageName + ")");
        vm.ManageName = "kit-roster-test";
        // Setting ManageName stores it in capitals, so "kit-roster-test" collides with the
        // existing project.
        Check(vm.ManageName == "KIT-ROSTER-TEST" && !vm.CanManageName && vm.HasManageNameProblem, "a name another project has is refused (" + vm.ManageNameProblem + ")");
        vm.ManageName = "BAD:NAME";
        Check(!vm.CanManageName, "a name a folder can't have is refused (" + vm.ManageNameProblem + ")");
        // Typed in lower case and stored in capitals, so the copy's folder is "KIT MANAGE TEST".
        vm.ManageName = "KIT MANAGE TEST".ToLowerInvariant();
        vm.ConfirmManageCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        string copyFolder = System.IO.Path.Combine(liveIn, "KIT MANAGE TEST");
        // The mod fingerprints of both projects, or "" when a project has no mods folder.
        string originalMods = Directory.Exists(System.IO.Path.Combine(kitOriginal, "mods")) ? Files(System.IO.Path.Combine(kitOriginal, "mods")) : "", copyMods = Directory.Exists(System.IO.Path.Combine(copyFolder, "mods")) ? Files(System.IO.Path.Combine(copyFolder, "mods")) : "";
        // kit-status.json must exist in the copy exactly when it exists in the original, and the
        // copy must have at least one mod.
        Check(!vm.CopyingProject && Directory.Exists(copyFolder) && NameIn(copyFolder) == "KIT MANAGE TEST" && ListOf(copyFolder) == ListOf(kitOriginal)
            && copyMods == originalMods && copyMods.Length > 0 && File.Exists(System.IO.Path.Combine(copyFolder, "kit-status.json")) == File.Exists(System.IO.Path.Combine(kitOriginal, "kit-status.json")),
            $"the copy: its own folder with the same list and its own copy of the mods ({ProjectSaver.Copies(ProjectSaver.Find(link, "KIT MANAGE TEST")).Count} mods)");
        Check(Files(kitOriginal) == filesBefore, "the original is as it was");
        Check(vm.ProjectName == "KIT MANAGE TEST" && vm.IsProjectShown && Remembered() == "KIT MANAGE TEST" && main.ProjectNames.Contains("KIT MANAGE TEST"),
            $"the copy is opened, and remembered ({vm.ProjectName}, {Remembered()}, {vm.StatusText})");

        // --- Rename, with the settings file's [play] project following ---
        File.WriteAllText(settings, before + "\n[play]\nproject = \"KIT MANAGE TEST\"   # the project played\n");
        // settings.toml now ends with a [play] entry naming the copy, with a trailing comment.
        // This shows whether rename rewrites only the value. If before was null, the concatenation
        // yields just the appended text.
        vm.AskRenameProjectCommand.Execute(null);
        Check(vm.RenamingProject && vm.ManageName == "KIT MANAGE TEST" && vm.CanManageName, "Rename…: the dialog, its own name in it");
        vm.ManageName = "KIT MANAGE RENAMED";
        vm.ConfirmManageCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        string renamed = System.IO.Path.Combine(liveIn, "KIT MANAGE RENAMED");
        Check(!vm.RenamingProject && !Directory.Exists(copyFolder) && Directory.Exists(renamed) && NameIn(renamed) == "KIT MANAGE RENAMED" && ListOf(renamed) == ListOf(kitOriginal),
            "renamed: the folder and project.json's name");
        Check(vm.ProjectName == "KIT MANAGE RENAMED" && vm.StatusText == "Ready to play" && Remembered() == "KIT MANAGE RENAMED" && main.ProjectNames.Contains("KIT MANAGE RENAMED") && !main.ProjectNames.Contains("KIT MANAGE TEST"),
            $"it opens under its new name ({vm.ProjectName}, {vm.StatusText}, remembered {Remembered()})");
        // The trailing comment must survive, so only the quoted value may change.
        Check(File.ReadAllText(settings).Contains("project = \"KIT MANAGE RENAMED\"   # the project played"),
            "settings.toml's [play] project follows the rename");

        // --- Delete: the project, its mods and its save pages, and the [play] entry with it ---
        vm.AskDeleteProjectCommand.Execute(null);
        Check(vm.DeletingProject && vm.ManageTitle == "Delete KIT MANAGE RENAMED, its mods and its saves?", "Delete…: the dialog (" + vm.ManageTitle + ")");
        vm.ConfirmManageCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        // After deleting, the page is back on the project list, nothing is open and no project is
        // remembered.
        Check(!vm.DeletingProject && !Directory.Exists(renamed) && vm.IsListShown && !vm.HasProject && !vm.Projects.Any(r => r.Name == "KIT MANAGE RENAMED") && Remembered() == null
            && !main.ProjectNames.Contains("KIT MANAGE RENAMED"),
            "deleted: the folder gone, back to the cards, no longer remembered (" + (Remembered() ?? "none") + ")");
        // The [play] project is set to an empty string rather than removed.
        Check(File.ReadAllText(settings).Contains("project = \"\""), "settings.toml's [play] project is the original game again");
        Check(Files(kitOriginal) == filesBefore, "kit-roster-test is still as it was");
        // Puts settings.toml back as it was found, or removes it if it did not exist before.
        if (hadSettings) File.WriteAllText(settings, before!);
        else File.Delete(settings);
        // Reopens the scratch project so the run ends with it shown.
        vm.ReloadAsync("kit-roster-test").GetAwaiter().GetResult();
    }

    /// <summary>
    /// Copies a folder tree recursively. The target is created at each level, so empty subfolders
    /// are reproduced, and existing files of the same name are overwritten.
    /// </summary>
    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, System.IO.Path.Combine(to, System.IO.Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(from)) CopyFolder(d, System.IO.Path.Combine(to, System.IO.Path.GetFileName(d)));
    }
}
