/*
 * Self-tests for sound sets that print one "ok" or "FAIL" line per check. Run first compares the
 * game's own per-arena sound facts against GameSoundSets. It then takes one sound set through
 * create, save, use by an arena, rename, duplicate and delete in the tool's home folder.
 * RunEditorAsync drives the sound set editor's view model on a throwaway duplicate of the selected
 * set: its pickers, undo and redo, group counts, crowd moments, offline playback, save and
 * leaving. Both methods share the static failure counter through Check and reset it when they
 * start.
 */
namespace Alrovio.App;

using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core.Sound;
using System.Windows.Input;

internal static class SoundSetTest
{
    /// <summary>
    /// Failure count shared by Run and RunEditorAsync; each resets it once its own preconditions
    /// pass, and Check increments it.
    /// </summary>
    static int _fails;

    /// <summary>
    /// Records a failure instead of throwing, so every later check still runs and the final line
    /// reports the total.
    /// </summary>
    static void Check(bool ok, string what)
    {
        Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
        if (!ok)
            _fails++;
    }

    /// <summary>
    /// Returns 2 when the environment is not ready (no checks run), 0 when every check passed and 1
    /// when any failed.
    /// </summary>
    public static int Run()
    {
        // The pattern rejects both an unset and an empty ALROVIO_HOME, because the steps below
        // create and delete folders under the home it points to.
        if (Environment.GetEnvironmentVariable("ALROVIO_HOME") is not { Length: > 0 })
        {
            Console.WriteLine("--selftest-soundsets writes into the tool's folder: set ALROVIO_HOME to a scratch folder first");
            return 2;
        }
        var home = ToolHome.Find();
        // Check yields either a link or an error text; only the link case goes on, since the arena
        // facts are read from the linked game's sound files.
        var (link, error) = RecompLink.Check(home.RecompFolder);
        if (link is null)
        {
            Console.WriteLine("--selftest-soundsets reads the original sounds: link the recomp first (" + error + ")");
            return 2;
        }
        // Reset only after both preconditions, so an early return leaves the counter as it was.
        _fails = 0;

        // --- the original's sounds, per arena ---

        var game = link.OpenGame();
        // One ArenaSoundFiles over the game's sound library serves the sets, the groups and the
        // Flex take counts used below.
        var files = new ArenaSoundFiles(SoundLibrary.Open(game), game);

        Check(GameSoundSets.Venues.Count == 11
                 && GameSoundSets.Venues.Select(GameArenas.Name).SequenceEqual(["THE FACE CLUB", "SANCTUARY",
                     "DA BRIDGE", "THE WAREHOUSE", "GRIMEYVILLE", "CLUB LUDA", "THE DRAGON HOUSE",
                     "THE JUNKYARD", "AFTER HOURS", "DEF JAM", "THE BOUNTY CLUB"]),
            "original 11 sets in Choose Stage's order (Def Jam Vendetta's is Def Jam's)");

        // Mismatches are gathered so that a single Check reports every arena's problem at once.
        var bad = new List<string>();
        // Range(0, 12) gives arenas 0 through 11, each looked up through GameSoundSets.Set to its
        // sound set.
        foreach (var arena in Enumerable.Range(0, 12))
        {
            var set = files.Sets[GameSoundSets.Set(arena)];
            var groups = SoundGroups.Arena(files, arena);
            // The number of recordings in the group named "Background", or 0 when there is no such
            // group; 5 means the line must start "5 background", 0 means "no background".
            var background = groups
                .FirstOrDefault(g => g.Name == "Background")?.Recordings.Count ?? 0;
            var bgLine = GameSoundSets.ArenaSoundsLine(arena, false);
            if (!bgLine.StartsWith(background > 0 ? $"{background} background" : "no background"))
                bad.Add($"{GameArenas.Name(arena)} background {background} v \"{bgLine}\"");
            var hasLoop = groups.Any(g => g.Name == "Loop");
            // A "Loop" group must exist exactly when GameSoundSets.Loop gives a non-null value for
            // the arena.
            if (hasLoop != (GameSoundSets.Loop(arena) is not null))
                bad.Add(GameArenas.Name(arena) + " loop");
            if ((set.Floor == Floor.Dirt) != GameSoundSets.Dirt(arena))
                bad.Add(GameArenas.Name(arena) + " floor");
            var takes = GameSoundSets.FlexTakes(arena);
            // A take count of 0 skips the Flex comparison for that arena.
            if (takes > 0 && files.FlexTakeCount(set.FlexSelector) != takes)
                bad.Add($"{GameArenas.Name(arena)} Flex takes {files.FlexTakeCount(set.FlexSelector)} v {takes}");
            // The set's crowd bank must equal the bank that SoundGroups derives from the arena's
            // crowd piece.
            if (set.CrowdBank != SoundGroups.CrowdBank(GameSoundSets.Pieces(arena).Crowd))
                bad.Add(GameArenas.Name(arena) + " crowd " + set.CrowdBank);
        }
        Check(bad.Count == 0, bad.Count == 0
                 ? "each arena's crowd, background recordings, loop, floor and Flex's takes as the game has them (12 arenas)"
                 : "the facts against the game: " + string.Join("; ", bad));

        // Distinct counts a recording once even when several of a crowd's groups share it; the
        // list follows SoundPieces.Crowds' order, so it can be compared with SequenceEqual.
        var crowdRecordings = SoundPieces.Crowds
            .Select(c => SoundGroups.Crowd(files, c).SelectMany(g => g.Recordings).Distinct().Count()).ToList();
        Check(crowdRecordings.SequenceEqual(SoundPieces.Crowds.Select(GameSoundSets.Recordings)),
            "the crowds' recordings: " + string.Join(", ", crowdRecordings) + " (big, indoors, outdoors, none)");
        // Arena 8's pieces must be crowd "none", arena sounds 8 and Flex "silent", and its summary
        // line must match word for word.
        Check(GameSoundSets.Pieces(8) == new SoundPieces("none", 8, "silent")
                 && GameSoundSets.SetLine(8) == "no crowd · 5 background recordings · concrete outside · Flex silent",
            "After Hours' own: " + GameSoundSets.SetLine(8));

        // --- made, mixed, saved, picked, deleted ---

        var name = SoundSetLibrary.FreeName(home, "SELF TEST SOUNDS");
        // The new set is built from arena 2's pieces, and its sounds.json is read back raw to
        // check the keys written on disk.
        var made = SoundSetLibrary.Create(home, name, GameSoundSets.Pieces(2), "THE WAREHOUSE");
        var written = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(made.Folder, "sounds.json")))!.AsObject();
        Check(written["crowd"]?.ToString() == "small indoors" && written["arena sounds"]?.ToString() == "THE WAREHOUSE"
                 && written["flex"]?.ToString() == "THE WAREHOUSE" && made.Pieces == GameSoundSets.Pieces(2),
            "made " + made.Name + " from THE WAREHOUSE's: " + written.ToJsonString());

        // Saving with new pieces keeps StartedFrom and the name: a big crowd, arena 2's sounds,
        // and Flex set to "no welcome line".
        var mixed = SoundSetLibrary.Save(home, made, new SoundPieces("big", 2, "no welcome line"),
            made.StartedFrom, made.Name);
        Check(mixed.Pieces == new SoundPieces("big", 2, "no welcome line")
                 && GameSoundSets.ShortLine(mixed.Pieces) == "a big crowd · The Warehouse's sounds",
            "mixed and saved: " + GameSoundSets.ShortLine(mixed.Pieces) + ", Flex " + mixed.Pieces.Flex);

        // A minimal arena is written by hand, and its parts.json "sounds" key names the set's
        // folder, so ArenasUsingSounds should return exactly this arena.
        var arenaFolder = Path.Combine(home.Arenas, "SELF TEST SOUNDS ARENA");
        Directory.CreateDirectory(arenaFolder);
        File.WriteAllText(Path.Combine(arenaFolder, "about.json"), "{ \"format\": 1, \"name\": \"SELF TEST SOUNDS ARENA\" }");
        File.WriteAllText(Path.Combine(arenaFolder, "parts.json"),
            new System.Text.Json.Nodes.JsonObject { ["format"] = 1, ["sounds"] = mixed.FolderName }.ToJsonString());
        var used = ArenaLibrary.ArenasUsingSounds(ArenaLibrary.List(home), mixed.FolderName);
        Check(used.SequenceEqual(["SELF TEST SOUNDS ARENA"]), "an arena picks it");

        // Renaming must rewrite the arena's parts.json to the new folder name; the check reads the
        // arena back from disk.
        var renamed = SoundSetLibrary.Rename(home, mixed, name + " RENAMED");
        Check(ArenaLibrary.Read(arenaFolder)?.Parts.Sounds == renamed.FolderName, "renamed " + renamed.Name + ": the arena follows");

        // FreeName starts from the renamed set's name; the copy must keep both the pieces and
        // StartedFrom.
        var copy = SoundSetLibrary.Duplicate(home, renamed, SoundSetLibrary.FreeName(home, renamed.Name));
        Check(copy.Pieces == renamed.Pieces && copy.StartedFrom == "THE WAREHOUSE",
            "duplicated: " + copy.Name + ", the same pieces");

        // Deleting a set that an arena uses must clear that arena's sounds reference (null), not
        // leave it pointing at a missing folder.
        SoundSetLibrary.Delete(home, renamed);
        Check(ArenaLibrary.Read(arenaFolder)?.Parts.Sounds is null,
            "deleted: the arena goes back to the sounds of the arena it was made from");
        SoundSetLibrary.Delete(home, copy);
        Directory.Delete(arenaFolder, true);
        // Checks by name prefix that no set made by this test is left in the home.
        Check(!SoundSetLibrary.List(home).Any(s => s.Name.StartsWith(name)), "the test's sound sets and arena deleted");

        Console.WriteLine(_fails == 0 ? "all ok" : $"{_fails} failed");
        return _fails == 0 ? 0 : 1;
    }

    // The editor, through its own view model: the pickers, undo and redo, the counts,
    // the crowd's moments, playback, save, and leaving. Offline, so nothing is heard,
    // but the sounds are still mixed.
    public static async Task RunEditorAsync(MainViewModel main)
    {
        // Unlike Run, this method returns no exit code; the result is only printed.
        _fails = 0;
        var picked = main.Sounds.Selected?.Item;
        if (picked?.Pieces is null)
        {
            Console.WriteLine("FAIL  no sound set picked to test on");
            return;
        }
        // A copy, so nothing the test leaves behind is a real sound set.
        var copy = SoundSetLibrary.Duplicate(main.Home, picked, SoundSetLibrary.FreeName(main.Home, "EDIT TEST SOUNDS"));
        main.OpenSoundSet(copy);
        var ed = main.SoundSetEditor;
        // A snapshot for Undo to be compared with; Dirty must be false straight after opening.
        var start = ed.Current;
        Check(!ed.Dirty && ed.Crowd.Name.Length > 0, $"opened a copy of {picked.Name}: {ed.Crowd.Name} / {ed.Arena.Name} / {ed.Flex.Name}");

        // The picker is shown before Choose is called on its items.
        await ed.Crowd.ShowPickerCommand.ExecuteAsync(null);
        ed.Crowd.Picker.Choose(ed.Crowd.Picker.Items.First(c => c.IsChoice && Equals(c.Value, "small outdoors")));
        Check(ed.Current.Crowd == "small outdoors" && ed.Dirty && ed.Crowd.Name == "A small crowd, outdoors",
            $"the crowd picked: {ed.Crowd.Name} ({ed.Crowd.Line})");
        // Undo must restore the opening pieces and clear Dirty; Redo then brings back "small
        // outdoors", so the later counts are that crowd's.
        ed.UndoCommand.Execute(null);
        Check(ed.Current == start && !ed.Dirty, "Undo: as it was");
        ed.RedoCommand.Execute(null);

        await ed.Arena.ShowPickerCommand.ExecuteAsync(null);
        // Arena sounds value 1 is expected to name The Junkyard, with 11 background recordings on
        // dirt outside.
        ed.Arena.Picker.Choose(ed.Arena.Picker.Items.First(c => c.IsChoice && Equals(c.Value, 1)));
        Check(ed.Current.ArenaSounds == 1 && ed.Arena.Name == "THE JUNKYARD'S" && ed.Arena.Line == "11 background recordings · dirt outside",
            $"the arena sounds picked: {ed.Arena.Name} ({ed.Arena.Line})");

        await ed.Flex.ShowPickerCommand.ExecuteAsync(null);
        var fTakes = ed.Flex.Picker.Items.Where(c => c.IsChoice).ToList();
        // 15 choices, of which 13 have a play button; only "no welcome line" and "silent" lack
        // one.
        Check(fTakes.Count == 15 && fTakes.Count(c => c.HasPlay) == 13
                 && !fTakes.Where(c => c.Value is "no welcome line" or "silent").Any(c => c.HasPlay),
            "Flex's picker: no welcome line and silent (nothing to hear), 10 arenas' lines and 3 unused lines each with ▶");
        ed.Flex.Picker.Choose(ed.Flex.Picker.Items.First(c => c.IsChoice && Equals(c.Value, "unused line 2")));
        Check(ed.Current.Flex == "unused line 2" && ed.Flex.HasRecordings && ed.Flex.Name == "Unused line 2"
                 && ed.Current.ToJson()["flex"]!.ToString() == "unused line 2",
            $"an unused line picked: {ed.Flex.Name} ({ed.Flex.Line}), written as \"{ed.Current.ToJson()["flex"]}\"");
        ed.Flex.Picker.Choose(ed.Flex.Picker.Items.First(c => c.IsChoice && Equals(c.Value, "silent")));
        Check(ed.Current.Flex == "silent" && !ed.Flex.HasRecordings && ed.Flex.Name == "Silent",
            "Flex silent: nothing of his to list or play");

        var afterPickers = ed.Current;
        // Starting from arena 10 replaces every piece with arena 10's own; Undo must return to the
        // mix made by the pickers.
        ed.StartFromPicker.Choose(new PickChoice { Name = "DEF JAM", Value = 10 });
        Check(ed.Current == GameSoundSets.Pieces(10),
            $"started again from DEF JAM's: {ed.Crowd.Name} / {ed.Arena.Name} / {ed.Flex.Name}");
        ed.UndoCommand.Execute(null);
        Check(ed.Current == afterPickers, "Undo puts the mixed one back");

        // The crowd, opened: every group, with its count.
        ed.TogglePiece(ed.Crowd);
        // The crowd piece is opened, then its groups are filled; the expected titles and counts
        // are those of the small outdoors crowd chosen above.
        await ed.FillAsync(ed.Crowd);
        var names = ed.Crowd.Groups.Select(g => g.Title).ToList();
        Check(names.SequenceEqual(["The crowd's noise · 67", "Background loops · 2", "Calm shouts · 32",
            "Tense shouts · 30", "Extra loops · 3", "A sound some moves start · 4", "Reactions · 3",
            "Knockdown cheers · 3", "Boos · 8", "Pin count · 3"]), "the crowd opened: " + string.Join(", ", names));
        var noise = ed.Crowd.Groups[0];

        // The bars: the crowd's recordings as its line gives them, the arena's and Flex's counted.
        await ed.Counting;
        Check(ed.Crowd.CountText == $"{GameSoundSets.Recordings(ed.Current.Crowd)} recordings"
                 && ed.Arena.CountText.EndsWith(" recordings") && ed.Flex.CountText.EndsWith("takes"),
            $"the bars: {ed.Crowd.CountText}, {ed.Arena.CountText}, {ed.Flex.CountText}");

        // Each crowd's distinct recordings, counted over all of its groups, must equal the number
        // that GameSoundSets gives for it.
        var soundFiles = await main.ArenaSoundsAsync();
        var crowds = SoundPieces.Crowds.Select(c => (c,
            SoundGroups.Crowd(soundFiles, c).SelectMany(g => g.Recordings).Distinct().Count(),
            GameSoundSets.Recordings(c))).ToList();
        Check(crowds.All(x => x.Item2 == x.Item3),
            "each crowd's count: " + string.Join(", ", crowds.Select(x => $"{x.c} {x.Item2} (the line says {x.Item3})")));

        // The noise's heading has no buttons; the loops and the extra loops are each crowd's own recordings.
        var rows = ed.Crowd.Groups.Where(g => g.InNoise).ToList();
        var tracks = rows[3].Tiles.Select(t => t.Label).ToList();
        // Ref & 0xFFF keeps the low 12 bits of each reference; the first tile's bank picks the
        // expected triple, for example CRBIG expects 12, 8, 13.
        Check(noise.Tiles.Count == 0 && rows[0].Tiles.Select(t => t.Label).SequenceEqual(["Calm", "Excited"])
                 && tracks.SequenceEqual(["Always", "With tension", "When loud"])
                 && rows[3].Tiles.Select(t => t.Recording.Ref & 0xFFF).SequenceEqual(
                     rows[3].Tiles[0].Recording.Bank switch { "CRBIG" => [12, 8, 13], "CRSMINT" => [4, 8, 5], _ => [9, 5, 10] }),
            $"the noise's heading has no buttons; the loops named {string.Join(", ", rows[0].Tiles.Select(t => t.Label))}; " +
                $"the extra loops {string.Join(", ", tracks)} (each crowd's own samples, a big crowd 12, 8, 13: " +
                $"{string.Join(" ", rows[3].Tiles.Select(t => t.Recording.Bank + "/" + t.Recording.Ref.ToString("X")))}; " +
                $"the heading {noise.Tiles.Count} buttons)");

        // Builds the failure text: each row's lit tile labels, with dimmed rows marked.
        string LitTiles() => string.Join("; ", rows.Select(g => g.Group.Name + (g.IsDim ? " (dimmed)" : "") + ": "
            + string.Join(" ", g.Tiles.Where(t => t.IsLit).Select(t => t.Label))));

        // The moment decides which loops are lit, which shouts, and which rows are dimmed.
        var limited = new Dictionary<CrowdMoment, (int loops, string shouts, int extras)>
        {
            [CrowdMoment.Calm] = (1, "calm", 1), [CrowdMoment.HeatingUp] = (1, "tense", 2),
            [CrowdMoment.Loud] = (2, "none", 3), [CrowdMoment.Wild] = (1, "tense", 3)
        };
        foreach (var m in CrowdMoments.All)
        {
            // The enum value is used directly as the editor's moment index.
            ed.MomentIndex = (int)m;
            var (loops, shouts, extras) = limited[m];
            var calmLit = rows[1].Tiles.Count(t => t.IsLit);
            var tenseLit = rows[2].Tiles.Count(t => t.IsLit);
            Check(rows[0].Tiles.Count(t => t.IsLit) == loops && rows[3].Tiles.Count(t => t.IsLit) == extras
                     && shouts switch
                     {
                         "calm" => calmLit == 32 && tenseLit == 0 && !rows[1].IsDim && rows[2].IsDim,
                         "tense" => calmLit == 0 && tenseLit == 30 && rows[1].IsDim && !rows[2].IsDim,
                         _ => calmLit == 0 && tenseLit == 0 && rows[1].IsDim && rows[2].IsDim
                     },
                $"{CrowdMoments.Name(m)}: " + LitTiles());
        }

        // A Boos recording really sounds, and its tile is lit while it plays.
        main.Player.Offline = true;
        var boo = ed.Crowd.Groups.First(g => g.Group.Name == "Boos").Tiles[0];
        await main.SoundPlayback.PlayAsync([boo.Recording], boo);
        // 48000 samples are pulled, and the loudest absolute sample must exceed 0.01 to count as
        // sounding.
        var mix = new float[48000];
        main.Player.Read(mix, 0, mix.Length);
        var level = mix.Max(System.Math.Abs);
        Check(boo.IsPlaying && main.SoundPlayback.Owner == boo && level > 0.01,
            $"boo 1 played: lit while it sounds, the mix's loudest sample {level:0.000}");
        main.SoundPlayback.Stop();
        Check(!boo.IsPlaying, "stopped: no longer lit");

        // Loud: both loops and the three extra loops sound and are lit.
        ed.MomentIndex = 2;
        // If the group has no bed, nothing is played and the checks below fail.
        if (noise.Group.Bed is { } loud)
            await main.SoundPlayback.PlayBedAsync(loud, ed.Moment, noise);
        main.Player.Read(mix, 0, mix.Length);
        var loudLevel = mix.Max(System.Math.Abs);
        var lit = rows.SelectMany(g => g.Tiles.Where(t => t.IsPlaying).Select(t => t.Label)).ToList();
        // At Loud, five sounds are expected: both loops and all three extra loops.
        Check(main.SoundPlayback.Sounding.Count == 5
                 && lit.SequenceEqual(["Calm", "Excited", "Always", "With tension", "When loud"])
                 && loudLevel > 0.01,
            $"the crowd's noise at Loud: {string.Join(", ", lit)} sounding and lit, the mix's loudest sample {loudLevel:0.000}");
        main.SoundPlayback.Stop();

        // Wild: the calm loop is left out; the excited one and the extra loops sound.
        ed.MomentIndex = 3;
        if (noise.Group.Bed is { } wild)
            await main.SoundPlayback.PlayBedAsync(wild, ed.Moment, noise);
        lit = rows.SelectMany(g => g.Tiles.Where(t => t.IsPlaying).Select(t => t.Label)).ToList();
        Check(lit.SequenceEqual(["Excited", "Always", "With tension", "When loud"]), "the crowd's noise at Wild: " + string.Join(", ", lit));
        main.SoundPlayback.Stop();

        // Save, and read it back.
        ((ICommand)ed.SaveCommand).Execute(null);
        var back = SoundSetLibrary.Read(ed.Item.Folder);
        Check(back?.Pieces == ed.Current && !ed.Dirty, $"saved and read back: {GameSoundSets.ShortLine(back!.Pieces)}, Flex {back.Pieces.Flex}");

        ((ICommand)ed.BackCommand).Execute(null);
        SoundSetLibrary.Delete(main.Home, back!);
        Check(main.PageIndex == MainViewModel.SoundsPage && main.SoundSetEditor is null, "back to Sounds, the copy deleted");

        // Only prints a summary; the count stays in _fails.
        Console.WriteLine(_fails == 0 ? "editor: all ok" : $"editor: {_fails} failed");
    }
}
