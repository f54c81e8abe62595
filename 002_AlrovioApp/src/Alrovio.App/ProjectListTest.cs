/*
 * Exercises the slot rules of a project's list, then builds real projects in the recomp's project
 * root and checks that a list is made, saved, read back and checked correctly. Run first tests
 * SlotRules on plain lists, and only then needs a linked recomp, the game's wrestler facts and the
 * eight test mods. Projects are made by newProject, converted with ProjectConvert.FromMods and
 * checked with ProjectConvert.Problems. The asGame lookup ties each check to the game's own
 * wrestlers. Describe turns a list into text, so two lists can be compared as strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

/// <summary>
/// Checks the project's slot list. It tests the slot rules on their own. It makes a list from
/// the mods of a project made before lists and saves it. It reads the list back and checks
/// that each thing wrong with a list is reported.
/// <para>
/// The mods folder given has to hold the eight test mods. The projects made here are left in
/// the recomp for a game run.
/// </para>
/// </summary>
public static class ProjectListTest
{
    // the eight test mods a project is made of
    static readonly string[] Mods = { "Katana", "Ronin", "Ronin Two", "Stage Test",
                                      "Stage Two", "Song Theme", "Song Theme Two",
                                      "Song Box Test" };

    /// <summary>
    /// Returns 0 when every check passes and 1 otherwise, including the early stops when setup
    /// fails.
    /// </summary>
    public static int Run(string modsFolder)
    {
        // Counted by the local ok function, which captures it, so each failed check adds one and
        // the run goes on.
        int fails = 0;

        void ok(bool good, string what)
        {
            Console.WriteLine((good ? "ok    " : "FAIL  ") + what);
            if (!good) fails++;
        }

        // the slot rules, played over a slot of the game's own three attires

        List<SlotPlace> own = SlotRules.GamesOwn(3);
        // booker1 is given a mixed-case id and a backslash on purpose, so the next check can see
        // both normalized to match booker2's form.
        var booker1 = SlotPlace.Of("Booker", "wrestlers\\BOOKER T", 1);
        var booker2 = SlotPlace.Of("booker", "wrestlers/BOOKER T", 2);
        var carlito = SlotPlace.Of("pack", "wrestlers/JERICHO", 3);
        ok(booker1.Mod == "booker" && booker1.Wrestler == "wrestlers/BOOKER T",
            "a place keeps its mod's id in lower case and its folder with forward slashes");
        // Removing place 1 or asking about a slot size of 2 must both break the match with the
        // game's own three.
        ok(SlotRules.IsGamesOwn(own, 3) && !SlotRules.IsGamesOwn(SlotRules.Remove(own, 1), 3)
               && !SlotRules.IsGamesOwn(own, 2),
            "a slot is the original own only with all his attires in their own places");

        // Traced: own is [Own1, Own2, Own3]; the two-attire wrestler fills places 0 and 1 and the
        // game's third stays last.
        var two = SlotRules.PutWhole(own, new[] { booker1, booker2 });
        ok(two.SequenceEqual(new[] { booker1, booker2, SlotPlace.Own(3) }),
            "a whole wrestler of 2 attires in a slot of 3: its two, then the original third");
        // Removing index 1 from [booker1, booker2, Own3] leaves [booker1, Own3], not a gap.
        var backToOne = SlotRules.Remove(two, 1);
        ok(backToOne.SequenceEqual(new[] { booker1, SlotPlace.Own(3) }),
            "its second removed: the original third moves up");

        // the Story tags of a slot's places
        ok(SlotRules.StoryTag("Briggs", 3, two, 1) == "STORY LOOK 1"
               && SlotRules.StoryTag("Briggs", 3, two, 3) == "STORY LOOK 3"
               && SlotRules.StoryTag("BRIGGS", 3, backToOne, 2) == "STORY: BRIGGS' OWN LOOK 2"
               && SlotRules.StoryTag("Briggs", 3, backToOne, 3) == "STORY: BRIGGS' OWN LOOK 3"
               && SlotRules.StoryTag("Tank", 3, new[] { booker1 }, 2) == "STORY: TANK'S OWN LOOK 2"
               && SlotRules.StoryTag("DMX", 1, new[] { booker1 }, 1) == "",
            "the Story tags: a mod's attire is the hero's look of its place, a free or moved place leaves his own; no tag off the four heroes");

        // a slot's size limits
        ok(SlotRules.WhyNotRemove([booker1]) != null
               && SlotRules.Remove([booker1], 0).Count == 1
               && SlotRules.WhyNotAdd(two) != null
               && SlotRules.Add(two, carlito).Count == 3
               && SlotRules.Add(backToOne, carlito).SequenceEqual(new[]
                   { booker1, SlotPlace.Own(3), carlito }),
            "a slot keeps at least one attire and holds three at most");

        // a place moved and a place changed within its slot
        ok(SlotRules.Move(two, 2, 0).SequenceEqual(new[] { SlotPlace.Own(3), booker1, booker2 })
               && SlotRules.Change(two, 1, carlito).SequenceEqual(new[] { booker1, carlito, SlotPlace.Own(3) }),
            "a place moved, a place changed");

        // a whole wrestler of one attire, and the other mods' attires in a slot
        ok(SlotRules.PutWhole(new[] { booker2, carlito, SlotPlace.Own(3) }, [booker1])
                   .SequenceEqual(new[] { booker1, carlito, SlotPlace.Own(3) })
               && SlotRules.Others(new[] { booker2, carlito, SlotPlace.Own(3) }, "booker")
                      .SequenceEqual(new[] { carlito }),
            "a whole wrestler of 1 attire takes the first place only; the others in a slot are the other mods' attires");

        // a project's list holds only the slots that differ from the game's own
        var kit = new ProjectList();
        // Names are matched without regard to case: it is set as "Briggs" and read back as
        // "BRIGGS", while Tank, never set, reads as the game's own.
        SlotRules.Set(kit, "Briggs", two, 3);
        bool changed = kit.HasRoster && kit.Slots.Count == 1
                       && SlotRules.Of(kit, "BRIGGS", 3).SequenceEqual(two)
                       && SlotRules.Of(kit, "Tank", 3).SequenceEqual(own);
        // Setting the slot back to the game's own drops it from Slots, but HasRoster stays true,
        // so an empty list is still a list.
        SlotRules.Set(kit, "BRIGGS", own, 3);
        ok(changed && kit.Slots.Count == 0 && kit.HasRoster,
            "a changed slot is listed, one put back to the original own is not");

        var main = new MainViewModel(ToolHome.Find());
        // Without a link there is no project root, so nothing after this point can run.
        if (main.Link == null) { Console.WriteLine("FAIL  not linked to the recomp"); return 1; }

        // the game's original wrestlers, and a name looked up among them
        WrestlerFacts facts = main.Wrestlers.LoadFactsAsync().GetAwaiter().GetResult();
        if (facts == null) { Console.WriteLine("FAIL  the original wrestlers can't be read"); return 1; }
        // Matches a name, ignoring case, against either of the first two fields of each fact
        // place, and returns the first match's first and fourth fields. It returns null when
        // nothing matches.
        ProjectConvert.GameWrestler asGame = name =>
        {
            foreach (var place in facts.Places)
                if (place.Item1.Equals(name, StringComparison.OrdinalIgnoreCase)
                    || place.Item2.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return (place.Item1, place.Item4);
            return null;
        };

        // Finds the first test mod whose folder has no mod.json; any such mod stops the run before
        // projects are made.
        string? mod1 = Mods.FirstOrDefault(m => !File.Exists(Path.Combine(modsFolder, m, "mod.json")));
        if (mod1 != null) { Console.WriteLine($"FAIL  the test mods folder has no {mod1}"); return 1; }
        string root = ProjectSaver.RootOf(main.Link);

        // Makes a project from scratch each time: an old folder of the same name is deleted first,
        // so results from earlier runs cannot leak in.
        GameProject newProject(string name, string? from)
        {
            string folder = Path.Combine(root, name);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(Path.Combine(folder, "saves", "mc0"));
            Directory.CreateDirectory(Path.Combine(folder, "saves", "mc1"));
            // With a from project, its mods folder is copied whole; otherwise each test mod is
            // copied from the mods folder given.
            if (from != null) CopyFolder(Path.Combine(root, from, "mods"), Path.Combine(folder, "mods"));
            else foreach (string m in Mods) CopyFolder(Path.Combine(modsFolder, m), Path.Combine(folder, "mods", m));
            // The picture key is written here so the save checks below can prove that keys other
            // than the list survive.
            File.WriteAllText(Path.Combine(folder, "project.json"),
                "{ \"format\": 1, \"name\": \"" + name + "\", \"picture\": \"cover.png\", \"mods\": [ "
                + string.Join(", ", Mods.Select(m => "\"" + m + "\"")) + " ] }");
            // The project must be findable by name right after project.json is written; the !
            // assumes it is.
            return ProjectSaver.Find(main.Link, name)!;
        }

        // --- a project made before it had a slot list ------------------------------------
        GameProject legacy = newProject("kit-list-legacy", null);
        ok(ProjectConvert.NeedsList(legacy) && !ProjectList.Read(legacy).HasRoster, "a project made before lists has none");

        // --- the list made from the mods: slots, new slots, new places and themes --------
        ProjectConvert.Result result1 = ProjectConvert.FromMods(legacy, asGame);
        // Indents every line of the multi-line description so it sits under the check output.
        Console.WriteLine("      " + Describe(result1.List).Replace("\n", "\n      "));
        foreach (string n in result1.Notes) Console.WriteLine("      note: " + n);
        ProjectList made = result1.List;

        // The Katana mod gives S-WORD a slot of two places: the mod's attire 1 in his one place,
        // then its attire 2.
        ok(made.Slots.Count == 1 && made.Slots[0].Wrestler == "S-WORD"
               && made.Slots[0].Places.SequenceEqual([
                      SlotPlace.Of("katana", "wrestlers/KATANA", 1),
                      SlotPlace.Of("katana", "wrestlers/KATANA", 2)]),
            "S-WORD's slot: the mod's attire in his one place, and the attire it adds");
        ok(made.NewSlots.Count == 2
               && made.NewSlots[0].SequenceEqual([SlotPlace.Of("ronin", "wrestlers/RONIN", 1)])
               && made.NewSlots[1].SequenceEqual([SlotPlace.Of("ronin-two", "wrestlers/RONIN II", 1)]),
            "the two new wrestlers are new slots, in the load order");
        ok(made.Stages.Count == 0
               && made.NewPlaces.SequenceEqual([
                      StagePlace.Of("stage-test", "arenas/DRAGON COPY"),
                      StagePlace.Of("stage-two", "arenas/GRIM COPY")]),
            "the two new arenas are new places, in the load order");
        // Both music themes are in the mods; the later one in the Mods order wins and the earlier
        // one gets the only note. No mod gives a video theme, so it stays null.
        ok(made.Menus == "song-box-test" && made.Videos == null && made.Music == "song-theme-two"
               && result1.Notes.Count == 1 && result1.Notes[0].StartsWith("Song Theme is no longer the music theme"),
            "one theme of each kind: the last music theme in the load order, the other one noted");
        ok(ProjectConvert.Problems(legacy, made, asGame).Count == 0, "the list made from the mods has no problems");

        // --- saving the list, and the project's own file: the list under its own key, and
        //     every other key in project.json kept ---------------------------------------
        GameProject saved = newProject("kit-list-converted", "kit-list-legacy");
        made.Save(saved);
        string written = File.ReadAllText(ProjectList.FileOf(saved));
        // The first save is expected to leave the previous project.json here, before any roster
        // key was added.
        string beforeList = Path.Combine(saved.Folder, "project.before-list.json");
        ok(File.Exists(beforeList) && !File.ReadAllText(beforeList).Contains("roster")
               && written.Contains("\"picture\": \"cover.png\"") && written.Contains("\"Song Box Test\""),
            "saving keeps the file as it was beside it, and every other key in it");

        ProjectList back = ProjectList.Read(saved);
        // The Describe text is used as the test of equality, covering slots, new slots, stages,
        // new places and themes.
        ok(Describe(back) == Describe(made) && back.HasRoster && back.HasStages && back.HasThemes
               && !ProjectConvert.NeedsList(saved),
            "the list read back is the one saved");

        // saving again leaves the first copy of the file alone
        File.WriteAllText(beforeList, "kept");
        back.Save(saved);
        ok(File.ReadAllText(beforeList) == "kept", "a later save leaves that first copy alone");

        // --- a list with ten things wrong, each one told of ------------------------------
        ProjectList bad = ProjectList.Read(saved);
        // Nobody is not a game wrestler, which gives the first expected problem.
        bad.Slots.Add(("Nobody", [booker1]));
        // One slot that holds four faults: four places, a booker mod that the project lacks, an
        // own attire 4, and a Ronin wrestler and an attire that Ronin lacks.
        bad.Slots.Add(("Tank", [
            SlotPlace.Of("booker", "wrestlers/BOOKER T", 1), SlotPlace.Own(4),
            SlotPlace.Of("ronin", "wrestlers/NONE", 1),
            SlotPlace.Of("ronin", "wrestlers/RONIN", 2)]));
        // Added after the two converted places, so it is reported as new place 3.
        bad.NewPlaces.Add(StagePlace.Of("stage-test", "arenas/NONE"));
        bad.Stages.Add(("Nowhere", StagePlace.Of("stage-test", "arenas/DRAGON COPY")));
        // Ronin is in the project but is not a menu theme, and nobody is not in it at all, so each
        // gives a different message.
        bad.Menus = "ronin";
        bad.Videos = "nobody";
        List<string> problems = ProjectConvert.Problems(saved, bad, asGame);
        foreach (string p in problems) Console.WriteLine("      problem: " + p);
        // The count must be exactly ten, so an extra or a doubled report fails the check as well
        // as a missing one.
        ok(problems.Count == 10
               && problems.Contains("kit-list-converted has a slot for Nobody, who isn't in the game.")
               && problems.Contains("Tank's slot has more than 3 attires.")
               && problems.Contains("Tank's slot uses booker, which is off or isn't in the project.")
               && problems.Contains("Tank's slot names an attire the game doesn't have.")
               && problems.Contains("Tank's slot uses a wrestler Ronin doesn't have.")
               && problems.Contains("Tank's slot uses an attire Ronin doesn't have.")
               && problems.Contains("New place 3 uses an arena Stage Test doesn't have.")
               && problems.Contains("kit-list-converted has a place for \"Nowhere\", which isn't in the game.")
               && problems.Contains("Its menu theme is Ronin, which isn't a menu theme.")
               && problems.Contains("Its video theme is nobody, which is off or isn't in the project."),
            "ten things wrong with a list are each said");

        // --- a list changed slot by slot, saved and checked -------------------------------
        GameProject edited = newProject("kit-list-edited", "kit-list-legacy");
        ProjectList draft = ProjectConvert.FromMods(edited, asGame).List;
        var stock = SlotPlace.Of("ronin", "wrestlers/RONIN", 1);
        var newOne = SlotPlace.Of("ronin-two", "wrestlers/RONIN II", 1);
        var menu = SlotPlace.Of("katana", "wrestlers/KATANA", 2);
        // By the rules above, Briggs's own three become [katana 2, ronin 1, Own3], and removing
        // index 1 leaves [katana 2, Own3].
        SlotRules.Set(draft, "Briggs", SlotRules.Remove(SlotRules.PutWhole(
            SlotRules.Of(draft, "Briggs", 3), new[] { menu, stock }), 1), 3);
        // Tank's own three get place 0 changed to ronin-two, then index 2 and then index 1
        // removed. Going from the back keeps index 1 pointing at the same place.
        SlotRules.Set(draft, "Tank", SlotRules.Remove(SlotRules.Remove(
            SlotRules.Change(SlotRules.Of(draft, "Tank", 3), 0, newOne), 2), 1), 3);
        // The game's own single attire for S-WORD, so the save drops his slot, as the check below
        // expects.
        SlotRules.Set(draft, "S-WORD", SlotRules.GamesOwn(1), 1);
        draft.NewSlots.Clear();
        draft.NewSlots.Add([stock, newOne]);
        // Reads NewPlaces[0], the Stage Test arena, before it is removed, moving it from a new
        // place into Sanctuary's place.
        draft.Stages.Add(("Sanctuary", draft.NewPlaces[0]));
        draft.NewPlaces.RemoveAt(0);
        // Picks the music theme that the conversion passed over.
        draft.Music = "song-theme";
        draft.Save(edited);
        ok(ProjectConvert.Problems(edited, draft, asGame).Count == 0
               && ProjectList.Read(edited).Slots.Select(s => s.Wrestler).SequenceEqual(["Briggs", "Tank"]),
            "the changed list has no problems; S-WORD's slot, the original own again, is no longer listed");
        Console.WriteLine("      " + Describe(ProjectList.Read(edited)).Replace("\n", "\n      "));

        // The projects are not deleted, so they stay in the recomp after the run.
        Console.WriteLine(fails == 0
            ? "\nall ok (kit-list-legacy, kit-list-converted and kit-list-edited are left in the recomp for a game run)"
            : $"\n{fails} FAILED");
        return fails != 0 ? 1 : 0;
    }

    // A list as lines of text: its slots, new slots, stages, new places and themes.
    static string Describe(ProjectList list)
    {
        // Example: booker1 prints as "booker:wrestlers/BOOKER T#1"; a game place prints as "his
        // own" and its number.
        static string Place(SlotPlace place) =>
            place.IsGame ? $"his own {place.Game}" : $"{place.Mod}:{place.Wrestler}#{place.Attire}";

        var lines = new List<string>();
        foreach (var (wrestler, attires) in list.Slots)
            lines.Add(wrestler + ": " + string.Join(", ", attires.Select(Place)));
        for (int i = 0; i < list.NewSlots.Count; i++)
            lines.Add($"new slot {i + 1}: {string.Join(", ", list.NewSlots[i].Select(Place))}");
        foreach (var (name, stage) in list.Stages)
            lines.Add($"{name}: {stage.Mod}:{stage.Arena}");
        for (int i = 0; i < list.NewPlaces.Count; i++)
            lines.Add($"new place {i + 1}: {list.NewPlaces[i].Mod}:{list.NewPlaces[i].Arena}");
        // A null theme prints as "the game's", so an unset theme and a set one always differ in
        // the text.
        lines.Add($"themes: menus {list.Menus ?? "the game's"}, videos {list.Videos ?? "the game's"}, music {list.Music ?? "the game's"}");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Copies a folder tree, overwriting files of the same name in the target; an empty source
    /// still creates the target folder.
    /// </summary>
    static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        // Recurses once per subfolder, rebuilding the same layout under the target.
        foreach (string d in Directory.GetDirectories(from)) CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
