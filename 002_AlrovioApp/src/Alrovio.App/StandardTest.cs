/*
 * Runs a console self-check of the two wrestlers and eighteen moves the recomp ships, printing one
 * "ok" or "FAIL" line per check and returning 0 only when none failed. It works through one
 * MainViewModel: it first checks the static listings, then starts a profile from S-WORD, then
 * reads the attires, sounds, lines, an animation made from DEVIL MAY KRY and the songs, and, when
 * asked, starts a real game match. Each stage sits in its own try block, so an exception there
 * counts as one failed check and the later stages still run. The profile folder is removed in a
 * finally block unless ALROVIO_TEST_KEEP is 1, and each animation folder is deleted once its
 * checks have run.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Sound;
using Alrovio.Core.Wrestlers;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

/// <summary>
/// Drives the standard wrestlers and standard moves the way their pages do:
/// the listings, the pictures of each wrestler, a profile started from one of them,
/// an animation started from one of their moves, the songs, and —
/// ALROVIO_TEST_MATCH=1 — a match in the game between the two.
/// </summary>
public static class StandardTest
{
    /// <summary>
    /// Failure count shared by Run and Check; Run resets it so each call reports only its own
    /// failures.
    /// </summary>
    private static int fails;

    /// <summary>the checks</summary>
    public static int Run()
    {
        fails = 0;
        var main = new MainViewModel(ToolHome.Find());
        // Without a link to the recomp none of the later reads can work, so it stops here with
        // exit code 1 and prints no summary.
        if (main.Link is null) { Console.WriteLine("FAIL  not linked to the recomp"); return 1; }

        var own = StandardWrestlers.All();
        var moves = StandardMoves.All();
        Console.WriteLine($"      the recomp's own: {own.Count} wrestlers ({string.Join(", ", own.Select(w => w.Name))}), {moves.Count} moves");
        // Order matters: later checks take own[0] as S-WORD and own[1] as DABO.
        Check(own.Count == 2 && own[0].Name == "S-WORD" && own[1].Name == "DABO", "S-WORD then DABO are listed");
        Check(moves.Count == 18, "their 18 moves are listed");
        foreach (var w in own)
            Check(w.Model is not null && w.Render is not null && w.Icon is not null
                  && w.Logo is not null && StandardWrestlers.LineFile(w, true) is not null
                  && StandardWrestlers.LineFile(w, false) is not null,
                $"{w.Name}: its model, three pictures and two lines are found in its folder");
        // The key form and the lowercase plain name must both resolve, while a longer name that
        // merely starts with the plain name must not.
        Check(StandardMoves.Find("standard/BIG BANG")?.Type == "Blazin' from behind"
              && StandardMoves.Find("big bang") is not null
              && StandardMoves.Find("BIG BANG 2") is null,
            "a move is found by its key or its plain name, not by another name");

        // Later stages read Names, WithLine, GruntUsers and Voices from this result.
        var facts = main.Wrestlers.LoadFactsAsync().GetAwaiter().GetResult();
        Check(facts is not null, "the original wrestlers are read");
        var facts2 = main.Wrestlers.StartChoices;
        Console.WriteLine($"      Start from: {facts2.Count} choices, the last two: {string.Join(" | ", facts2.TakeLast(2).Select(c => c.Label))}");
        // The two must be the last Start from choices, and the choice just before them must have a
        // record below 63, one of the game's own.
        Check(facts2.Count >= 2 && facts2[^2].Name == "S-WORD" && facts2[^1].Name == "DABO"
              && facts2[^3].Record < 63, "Start from lists the two after the original own");

        // Folders made by this stage, collected so the finally block can remove them.
        var made = new List<string>();
        try
        {
            var game = main.LoadGameAsync().GetAwaiter().GetResult().Item1;
            // facts2[^2] is S-WORD's choice, so its record is the one the new profile KATANA
            // starts from.
            var item = WrestlerLibrary.CreateFromGame(main.Home, game, facts2[^2].Record, "KATANA", "Started from S-WORD, attire 1");
            made.Add(item.Folder);
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "wrestler.json")))!.AsObject();
            var profile = json["profile"]!.AsObject();
            var voice = profile["voice"]!.AsObject();
            // Reads slot n of the moveset as a string; a missing slot or a non-string value gives
            // "", so the checks below compare instead of throwing.
            string Mv(int n) => json["moveset"]![n.ToString()] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
            Console.WriteLine($"      {item.Name}: {profile["name"]} / {profile["full name"]}, {profile["height"]}, {profile["weight"]}; " +
                $"lines {voice["intro line"]} / {voice["win line"]}; slots 17 {Mv(17)}, 47 {Mv(47)}, 84 {Mv(84)}, 0 {Mv(0)}");
            // The profile keeps S-WORD's height but names BRIGGS under "based on".
            Check((string)profile["name"]! == "KATANA" && (string)profile["height"]! == "5'8\""
                  && (string)profile["based on"]! == "BRIGGS",
                "the profile has the new name, S-WORD's height, and Briggs as its stand-in");
            Check((string)voice["intro line"]! == "S-WORD" && (string)voice["win line"]! == "S-WORD"
                  && (string)voice["grunts"]! == "Asian Male",
                "its two lines are named as S-WORD's, never a path into the recomp's folder");
            // Slots 17, 47 and 84 must carry the recomp's moves under a "standard/" key, while
            // slot 0 must fall back to a name starting "game move ".
            Check(Mv(17) == "standard/KROSS' OVA ZAN" && Mv(47) == "standard/DEVIL MAY KRY"
                  && Mv(84) == "standard/S-WORD INTRO" && Mv(0).StartsWith("game move ", StringComparison.Ordinal),
                "its own moves are named as the recomp's, the others as game moves");
            Check(json["fight"]?["stats"] is JsonObject, "its fight values are copied in");
            // Only the first five problems are printed, but the check below counts all of them.
            var problems = WrestlerFile.Problems(json, facts.Names);
            foreach (var p in problems.Take(5)) Console.WriteLine("      problem: " + p);
            Check(problems.Count == 0, "the profile has no problems (S-WORD counted among the original wrestlers)");
            Check(WrestlerLibrary.MovesetNames(item).Count == 0,
                "none of its moves counts as a custom one to pack (the recomp's own are original)");
            // With ALROVIO_TEST_KEEP=1 a whole roster wrestler is also made from the profile, and
            // the finally block leaves both in place.
            if (Environment.GetEnvironmentVariable("ALROVIO_TEST_KEEP") == "1")
            {
                var wrestler = RosterLibrary.Create(main.Home, item, "Started with the profile " + item.Name, "KATANA");
                Console.WriteLine("      kept: the profile " + item.Name + " and the whole wrestler " + wrestler.Name);
            }
        }
        catch (Exception e) { Check(false, "a profile started from S-WORD: " + e.Message); }
        finally
        {
            // Runs even when a check above threw; the Exists test skips a folder that is already
            // gone.
            if (Environment.GetEnvironmentVariable("ALROVIO_TEST_KEEP") != "1")
                foreach (var folder in made)
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        try
        {
            var attires = main.GameAttiresAsync().GetAwaiter().GetResult();
            // S-WORD's attire must use S-WORD's own number as its model chunk, tying the attire to
            // its model file.
            Check(attires.Count >= 2 && attires[^2].Name == "S-WORD" && attires[^1].Name == "DABO"
                  && attires[^2].ModelChunk == own[0].Number,
                "the original attires (the model picker, the picture choosers, the Pictures page) end with the two");
            // StandardFile turns an attire's picture entry into a file path, which must equal the
            // path the listing found.
            Check(MainViewModel.StandardFile(SelectPictureKind.Render, attires[^2].Render) == own[0].Render
                  && MainViewModel.StandardFile(SelectPictureKind.Logo, attires[^1].Logo) == own[1].Logo,
                "their pictures are read from their files");
            var choices = main.AttiresAsync().GetAwaiter().GetResult();
            Check(choices[^2].Name == "S-WORD" && choices[^1].Name == "DABO",
                "the preview's wrestlers end with the two");
            Check(main.ModelAsync(choices[^1].Chunk).GetAwaiter().GetResult() is not null,
                "DABO's model is read from its file");
            // where only the original tables answer: the stance of the game wrestler the
            // moveset is closest to, and the grunts the preview plays
            var gameLink = main.LoadGameAsync().GetAwaiter().GetResult().Item1;
            // Maps the wrestler number to its game row and returns the name in that row's original
            // record; the lock keeps this read from overlapping other code that locks the same
            // link.
            string Original(int number)
            {
                lock (gameLink) return gameLink.CharacterRecord(StandardWrestlers.GameRow(number)).Item1;
            }
            Console.WriteLine("      where only the original tables answer (the stance, the preview's grunts): S-WORD as "
                              + Original(own[0].Number) + ", DABO as " + Original(own[1].Number));
            Check(Original(own[0].Number) == "GHOSTFACE KILLAH" && Original(own[1].Number) == "CAPONE",
                "each stands in the stance of the game wrestler its moveset is closest to");
            // S-WORD's voice in the preview: his own grunt set (Asian Male) and special-move sound
            var voices = main.SoundsAsync().GetAwaiter().GetResult();
            // VoiceOf may return null, hence the ?. in the printout below.
            var swords = StandardWrestlers.VoiceOf(voices, own[0].Number);
            Console.WriteLine($"      S-WORD's voice in the preview: grunt set {swords?.GruntSet} " +
                              $"({swords?.GruntBank}), special-move sound bank {swords?.SpecialBank}, " +
                              $"shout type {swords?.VoiceType}, {(swords?.Male == true ? "man" : "woman")}");
            // Grunt set 1 is the set the message calls Asian Male; the grunt bank and special bank
            // must both have been found.
            Check(swords is not null && swords.GruntSet == 1 && swords.Male && swords.VoiceType == 2
                  && swords.GruntBank is not null && swords.SpecialBank is not null,
                "the preview plays S-WORD's own grunt set (Asian Male) and special-move sound, as its profile says");
            // the test match names the two fighters by the records the game gives them (63 and 64)
            Check(StandardWrestlers.GameRecord(own[0].Number) == 63 && StandardWrestlers.GameRecord(own[1].Number) == 64
                  && StandardWrestlers.GameRecord(9) == 9,
                "a test match names them by the records the game gives them (63, 64)");
            // WithLine(true) must include S-WORD and WithLine(false) DABO, and grunt set 1's users
            // must include S-WORD.
            Check(facts.WithLine(true).Contains("S-WORD") && facts.WithLine(false).Contains("DABO")
                  && facts.GruntUsers(1).Contains("S-WORD"),
                "the line pickers and the grunts' \"used by\" list the two");
            voices = main.SoundsAsync().GetAwaiter().GetResult();
            // The third item of DABO's voice entry is taken as his win line.
            var line = WrestlerFacts.LineSample(voices, facts.Voices["DABO"].Item3);
            Console.WriteLine($"      DABO's win line: {(line is null ? 0d : (double)line.Pcm.Length / line.Rate):0.00} s");
            // Length in seconds is samples over rate, e.g. 73,680 samples at 24,000 per second
            // give 3.07 s; it must land within 0.1 s of 3.07.
            Check(line is not null && Math.Abs((double)line.Pcm.Length / line.Rate - 3.07) < 0.1,
                "DABO's win line plays from its recording (3.07 s)");
            // A non-null result means the name is refused, so "BIG BANG" must be refused and
            // "BIGGER BANG" accepted.
            Check(WorkLibrary.CheckName(main.Home, "BIG BANG", null) is not null
                  && WorkLibrary.CheckName(main.Home, "BIGGER BANG", null) is null,
                "a new animation can't take one of their moves' names");
            var stdMove = StandardMoves.Find("DEVIL MAY KRY")!;
            // Copies the standard move into a new animation named KRY TEST.
            var work = WorkLibrary.CreateFromStandard(main.Home, stdMove.Folder, stdMove.Name, "KRY TEST");
            var doc = MoveDocument.Load(work.MoveFolder);
            Console.WriteLine($"      {work.Name}: {work.Source}; {doc.Parts.Count} parts, the first a " +
                              $"{doc.Parts[0].Type} named {doc.Parts[0].Move["name"]}");
            // Besides three parts and the new name, no file starting with "_" may be left anywhere
            // in the work folder.
            Check(doc.Parts.Count == 3 && doc.Parts[0].Type == "standing strike"
                  && (string)doc.Parts[0].Move["name"]! == "KRY TEST"
                  && Directory.GetFiles(work.Folder, "_*.json", SearchOption.AllDirectories).Length == 0,
                "an animation made from DEVIL MAY KRY has its three parts and the new name");
            Directory.Delete(work.Folder, true);

            // the Music pages: the game's eighteen songs and the two the recomp adds,
            // and their sounds play whole
            var songs = MusicCatalogue.Songs;
            // songs[18] and songs[19] are the two the recomp adds after the game's eighteen.
            Console.WriteLine($"      songs: {songs.Count}; the last two: {string.Join(" | ", songs.TakeLast(2).Select(x => $"{x.Number} {x.Key} ({x.Artist}, {x.Title}, {x.Seconds} s)"))}");
            Check(songs.Count == 20 && songs[18].Key == "its-my-turn-fight" && songs[19].Key == "kross-ova-zan"
                  && MusicCatalogue.GameSongs.Count == 18,
                "the Music pages list 20 songs, the two after original 18");
            // Index 19 is Kross Ova (ZAN); the length is worked out as two interleaved channels at
            // 48000 samples per second, so 19,200,000 samples read as 200.0 s.
            short[]? pcm = GameMusic.Decode(main.Link!, 19);
            Console.WriteLine($"      Kross Ova (ZAN) decoded: {(pcm?.Length ?? 0) / 2 / 48000.0:0.0} s");
            // The decoded length must be within 1 s of the catalogue's, and at least one sample
            // must exceed 1000 in size, so silent output fails.
            Check(pcm is not null && Math.Abs(pcm.Length / 2 / 48000.0 - songs[19].Seconds) < 1
                  && pcm.Any(x => Math.Abs((int)x) > 1000),
                "Kross Ova (ZAN) is heard whole from its menu version");
        }
        catch (Exception e) { Check(false, "the other lists: " + e.Message); }

        // Opt-in only, since this stage starts the game itself and waits on it for minutes.
        if (Environment.GetEnvironmentVariable("ALROVIO_TEST_MATCH") == "1")
        {
            try
            {
                var moved = StandardMoves.Find("BIG HOMER")!;
                var work = WorkLibrary.CreateFromStandard(main.Home, moved.Folder, moved.Name, "HOMER TEST");
                var doc = MoveDocument.Load(work.MoveFolder);
                // The first slot that can hold the first part's move; it is named again in the
                // final message.
                var slot = GameTest.SlotsFor(doc.Parts[0].Move).First();
                // S-WORD (own[0]) against DABO (own[1]) on the first listed stage.
                var match = new TestMatchSetup(true, slot, own[0].Number, own[1].Number,
                    false, GameTest.Stages[0].Stage, true, true);
                Process? p = null; string? started = null;
                // Up to 100 tries: when the game is reported "already open" it waits 3 s and
                // retries, about five minutes at most, and any other failure stops at once with
                // started holding the reason.
                for (int i = 0; i < 100 && p is null; i++)
                {
                    (p, started) = GameTest.Start(main.Link!, doc, work.Name, slot, match);
                    if (p is null && started?.Contains("already open") == true) Thread.Sleep(3000);
                    else if (p is null) break;
                }
                Check(p is not null, "Test in a match started the game" + (started is not null ? " (" + started + ")" : ""));
                int throws = 0;
                // Polls once a second for up to 110 s, stopping early when the game exits or three
                // throws are counted; throws holds the latest count, 0 when no status could be
                // read.
                for (int i = 0; i < 110 && p is not null && !p.HasExited && throws < 3; i++)
                {
                    Thread.Sleep(1000);
                    throws = GameTest.ReadStatus(main.Link!)?.Item1 ?? 0;
                }
                // Prints the match file on one line for the log.
                Console.WriteLine("      the test match's file: " + File.ReadAllText(GameTest.MatchFile(main.Link!)).ReplaceLineEndings(" "));
                Check(throws >= 1, $"S-WORD (record 63) threw HOMER TEST in slot {slot.Slot} " +
                                   $"against DABO (record 64): {throws} throws counted");
                // Closes the game it started before removing the animation folder.
                if (p is not null) GameTest.CloseAsync(p).GetAwaiter().GetResult();
                Directory.Delete(work.Folder, true);
            }
            catch (Exception e) { Check(false, "Test in a match: " + e.Message); }
        }

        Console.WriteLine(fails == 0 ? "all ok" : $"{fails} FAILED");
        return fails == 0 ? 0 : 1;
    }

    /// <summary>
    /// One line per check; a failure only adds to fails and never stops the run.
    /// </summary>
    private static void Check(bool ok, string what)
    {
        Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
        if (!ok) fails++;
    }
}
