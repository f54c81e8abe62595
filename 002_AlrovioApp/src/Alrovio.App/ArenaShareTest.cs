/*
 * Runs a console self-test of arena sharing from start to end, driving MainViewModel's AddArena
 * and Share steps against a scratch project and the tool's home, and prints one "ok" or "FAIL"
 * line per check. It first makes sure RING and THE PIT exist, then works on duplicates of them: it
 * edits the lights, adds the arenas to the project and reads back the written files, and checks
 * how places on Choose Stage move when a replacement is answered. It then exports to a zip,
 * imports the zip back, and removes the import. Each step relies on the state the steps before it
 * left, so the checks must run in this order. Every folder the test makes is deleted in the
 * finally block, even after a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

// --- arena sharing: self-test ----------------------------------------------
// An arena with its own lights, fly-in, sound set and big picture, added to a scratch
// project in place of DEF JAM and, for another, as a new place on Choose Stage, exported,
// imported back under a new name with its parts marked as from the mod; one made from the
// game's fly-in and sound set exported and imported as originals; the import taken out again.
public static class ArenaShareTest
{
    /// <summary>
    /// The project folder's name under the link's project root; it is repeated in the project.json
    /// text and, upper-cased, in the headings the checks expect.
    /// </summary>
    const string ProjectName = "arena-share-selftest";

    /// <summary>
    /// Returns 0 only when every check passes. It returns 1 when any check fails, when the tool is
    /// not linked, or when no model with textures exists to build the test arenas from.
    /// </summary>
    public static int Run()
    {
        // A failed check does not stop the run, so one run reports every check that fails, and
        // this count decides the exit code.
        int fails = 0;
        void OK(bool ok, string what)
        {
            Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
            if (!ok) fails++;
        }

        var main = new MainViewModel(ToolHome.Find());
        // Nothing has been made yet at this point, so returning before the try block leaves
        // nothing to clean up.
        if (main.Link is not { } link) { Console.WriteLine("FAIL  not linked to the recomp"); return 1; }
        var home = main.Home;
        var projectPath = Path.Combine(ProjectSaver.RootOf(link), ProjectName);
        // Each run gets its own folder under the temp path for the picture and the zips. It uses
        // the first 8 hex digits of a new GUID, since the "N" format has no hyphens.
        var stage = Path.Combine(Path.GetTempPath(), "alrovio-arenashare-" + Guid.NewGuid().ToString("N")[..8]);
        // Holds the folder of every duplicated arena, so the finally block can delete them even
        // when a check throws part-way through.
        var made = new List<string>();
        // These hold the imported mods until they are removed. The first one is reset to null
        // after its removal step so that the finally block does not remove it a second time.
        DownloadedMod? first = null, second = null;

        // A copy of an arena under a free name, taken out again at the end.
        ArenaItem Make(ArenaItem from, string name)
        {
            // FreeName is given the wanted name and picks one that is not yet used in the home.
            var made1 = ArenaLibrary.Duplicate(home, from, ArenaLibrary.FreeName(home, name));
            made.Add(made1.Folder);
            return made1;
        }

        // The project's copy of an arena, and how the project reads it.
        InstalledCopy? CopyOf(string id) =>
            ProjectSaver.Copies(ProjectSaver.Find(link, ProjectName)).FirstOrDefault(c => c.Id == id);
        // When the project holds no copy of the arena, this returns "not in the project", so a
        // failed check still prints something readable.
        string WordsOf(string id) =>
            CopyOf(id) is { } copy ? ArenaMod.Words(ProjectSaver.Find(link, ProjectName), copy) : "not in the project";

        try
        {
            // A fresh project to add to, and a folder for the picture and the zips.
            if (Directory.Exists(projectPath)) Directory.Delete(projectPath, true);
            // The minimal project.json starts with format 1, the same name as the folder, and no
            // mods.
            Directory.CreateDirectory(projectPath);
            File.WriteAllText(Path.Combine(projectPath, "project.json"),
                "{\n  \"format\": 1,\n  \"name\": \"arena-share-selftest\",\n  \"mods\": []\n}\n");
            Directory.CreateDirectory(stage);

            // RING and THE PIT, made from a model with textures where the home lacks them.
            if (ArenaLibrary.List(home).All(x => x.Name != "RING")
                || ArenaLibrary.List(home).All(x => x.Name != "THE PIT"))
            {
                // Only a model with read facts and at least one picture is used, because the test
                // arenas need their textures.
                var model = ArenaModelLibrary.List(home).FirstOrDefault(m => m.Facts is not null && m.Pictures > 0);
                // This return is inside the try block, so the finally block still clears the
                // project and the temp folder.
                if (model is null) { Console.WriteLine("FAIL  the scratch home needs RING and THE PIT, or a model with textures to make them from"); return 1; }
                if (ArenaLibrary.List(home).All(x => x.Name != "RING"))
                {
                    var arenaItem = ArenaLibrary.Create(home, model, "RING");
                    // GetAwaiter().GetResult() waits on the async load because Run is synchronous.
                    // The venue 1 camera read here is read again later to check the game fly-in
                    // that was exported.
                    var camera = main.LoadGameFlyInsAsync().GetAwaiter().GetResult().First(x => x.Venue == 1).Camera;
                    var fly = FlyInLibrary.Create(home, FlyInLibrary.FreeName(home, "RING FLY-IN"), camera, "THE JUNKYARD");
                    var sound = SoundSetLibrary.Create(home, SoundSetLibrary.FreeName(home, "RING SOUNDS"), GameSoundSets.Pieces(2), "THE WAREHOUSE");
                    var bigPng = Path.Combine(stage, "ring big.png");
                    // Builds a 256×128 image where bits 8–15 hold the column and the low byte
                    // holds twice the row. For example, i = 300 is column 44 and row 1, which
                    // gives 0xFF002C02. The unchecked cast is needed because 0xFF000000 is larger
                    // than int.MaxValue.
                    PngFile.Write(bigPng, Enumerable.Range(0, 256 * 128)
                        .Select(i => unchecked((int)0xFF000000) | ((i % 256) << 8) | ((i / 256) * 2)).ToArray(), 256, 128);
                    var big = PictureLibrary.Add(home, PictureKind.StagePicture, bigPng, "RING big picture");
                    // Links RING to the new fly-in and sound set by their folder names, and to the
                    // picture by its key.
                    ArenaLibrary.Save(arenaItem, arenaItem.Parts with { FlyIn = fly.FolderName, Sounds = sound.FolderName, Picture = big.Key }, "RING");
                }
                if (ArenaLibrary.List(home).All(x => x.Name != "THE PIT")) ArenaLibrary.Create(home, model, "THE PIT");
            }

            var arena = ArenaLibrary.List(home).First(x => x.Name == "RING");
            var other = ArenaLibrary.List(home).First(x => x.Name == "THE PIT");
            var full = Make(arena, "SHARE TEST");

            // Its own lights: set 0's slot 3 with its first key in another colour.
            var lights = ArenaLightsFile.ReadModel(File.ReadAllBytes(full.ModelPath));
            // Slot 3 of set 0 is rewritten so that its key list holds only the first key, with the
            // colour changed. The saved model must then match this edit exactly.
            var set = lights.Sets[0].Slots[3];
            var edited = lights.WithSet(0, lights.Sets[0].With(3, set with
            {
                Keys = [set.Keys[0] with { Colour = new Alrovio.Core.MoveFormat.Vec3(11f, 22f, 33f) }],
            }));
            ArenaLibrary.SaveLights(full, edited, "");
            var aSet = SoundSetLibrary.Find(home, full.Parts.Sounds);
            var aFly = FlyInLibrary.Find(home, full.Parts.FlyIn);
            // All three parts must be present on the copy, or the export and import checks further
            // on have nothing to compare against.
            OK(aSet?.Pieces is not null && aFly?.Camera is not null && full.Parts.Picture is not null,
                $"SHARE TEST: the fly-in {aFly?.Name}, the sound set {aSet?.Name}, the big picture {full.Parts.Picture}");

            // --- as a replacement, named and with the rest -------------------
            var said = main.AddArena.AddNowAsync(full, ProjectName, "DEF JAM", true).GetAwaiter().GetResult();
            OK(said.Contains(" is in "),
                $"Add to project, in place of DEF JAM: {said}");
            ProjectSaver.Find(link, ProjectName);
            var fullId = ArenaMod.IdOf(full);
            var fullCopy = CopyOf(fullId);
            OK(fullCopy is not null && WordsOf(fullId) == "in place of DEF JAM",
                $"its copy {fullCopy?.FolderName} ({fullId}): {WordsOf(fullId)}");
            // If the copy is missing, the null-forgiving dereference throws, and the catch block
            // counts that as one failure.
            var dir = Path.Combine(fullCopy!.Folder, "arenas", "SHARE TEST");
            var written = ArenaLightsFile.ReadModel(File.ReadAllBytes(Path.Combine(dir, "model.arena")));
            OK(written is not null && written.Same(edited),
                "its model.arena carries the tool's lights (set 0's ambient 11, 22, 33)");
            var facts = ArenaModelFacts.Read(Path.Combine(dir, "model.arena"), out var factsError);
            // Beyond the lights, the written model must keep the source's venue, part count and
            // people count.
            OK(facts is not null && facts.Venue == full.Model.Venue && facts.Parts == full.Model.Parts
                && facts.People == full.Model.People, $"the model reads the same otherwise: {facts?.Line ?? factsError}");
            // This texture count is used again to check the number of texture entries in the
            // exported zip.
            var textureFiles = Directory.GetFiles(full.TexturesPath, "*", SearchOption.AllDirectories).Length;
            OK(Directory.GetFiles(Path.Combine(dir, "textures"), "*", SearchOption.AllDirectories).Length
                == textureFiles, $"its textures folder: {textureFiles} files");
            var aj = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "arena.json")))!;
            // The sound pieces are compared with ==, so the pieces read back from the JSON must
            // equal the set's own pieces.
            OK(aj["name"]?.ToString() == "SHARE TEST" && aj["sounds"]?["name"]?.ToString() == aSet!.Name
                && SoundPieces.FromJson(aj["sounds"], out _) == aSet.Pieces,
                $"arena.json's sounds: {aj["sounds"]?.ToJsonString()}");
            OK(aj["fly-in"]?["name"]?.ToString() == aFly!.Name
                && FlyInPath.FromJson(aj["fly-in"], out _) is { } flyBack && flyBack.Same(aFly.Camera),
                $"arena.json's fly-in: {aFly!.Name} ({aFly.Camera.Counts})");
            var pictures = new[] { ("picture.png", full.Parts.Picture), ("thumbnail.png", full.Parts.Thumbnail),
                ("name.png", full.Parts.NameStrip) };
            // Each picture file must exist exactly when the home holds the matching picture, so a
            // part with no picture must leave no file.
            OK(pictures.All(s => File.Exists(Path.Combine(dir, s.Item1)) == (PictureLibrary.Find(home, s.Item2) is not null)),
                $"Choose Stage's pictures: {string.Join(", ", pictures.Where(s => File.Exists(Path.Combine(dir, s.Item1))).Select(s => s.Item1))}");

            var modJson = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(fullCopy.Folder, "mod.json")))!;
            // The mod must map DEF JAM to the arena folder under "replace" and have no "new"
            // entry.
            OK(modJson["replace"]?["arenas"]?["DEF JAM"]?.ToString() == "arenas/SHARE TEST" && modJson["category"]?.ToString() == "Arenas"
                && modJson["new"] is null, $"mod.json: {modJson["replace"]?.ToJsonString()}");
            var lines = ArenaMod.Lines(link, fullId);
            OK(lines.SequenceEqual(new[] { "arena-share-selftest · in place of DEF JAM" }),
                $"the Arenas page's line: {string.Join(" / ", lines)}");

            // --- the short side: a place it does not have --------------------
            said = main.AddArena.AddNowAsync(other, ProjectName, null, true).GetAwaiter().GetResult();
            var otherId = ArenaMod.IdOf(other);
            OK(said.Contains(" is in ")
                && WordsOf(otherId) == $"new place {ArenaMod.FirstNewPlace} on Choose Stage",
                $"THE PIT as a new place: {WordsOf(otherId)}");

            // --- opened again, where there is a replacement to answer --------
            var third = Make(full, "SHARE TEST TWO");
            main.AddArena.OpenAsync(third).GetAwaiter().GetResult();
            // The view is switched to replace mode before the tile for venue 10 is picked. The
            // checks that follow expect that tile to be DEF JAM's.
            main.AddArena.IsReplace = true;
            main.AddArena.Tiles.First(t => t.Venue == 10).Pick.Execute(null);
            OK(main.AddArena.HasTaken && main.AddArena.TakenText == "SHARE TEST is in DEF JAM's place now."
                && main.AddArena.MoveText.StartsWith("Move SHARE TEST to a new place"),
                $"DEF JAM picked: {main.AddArena.TakenText}");
            OK(main.AddArena.Tiles.First(t => t.Venue == 10).Who == "SHARE TEST"
                && main.AddArena.AfterHeading == $"DEF JAM IN {ProjectName.ToUpperInvariant()}, AFTER"
                && main.AddArena.AfterLines.Count == 2 && main.AddArena.AfterLines[1].EndsWith("the four Def Jam boss fights too"),
                $"the tile names SHARE TEST; after: {string.Join(" | ", main.AddArena.AfterLines)}");
            // Cancelling drops the picked state, so that the add call below starts from a fresh
            // view.
            main.AddArena.CancelCommand.Execute(null);

            main.AddArena.AddNowAsync(third, ProjectName, "DEF JAM", true).GetAwaiter().GetResult();
            var thirdId = ArenaMod.IdOf(third);
            // After SHARE TEST TWO takes DEF JAM's place with true, SHARE TEST moves to the first
            // new place and THE PIT moves up by one. Venue 10 must still be taken only once.
            OK(WordsOf(thirdId) == "in place of DEF JAM"
                && WordsOf(fullId) == $"new place {ArenaMod.FirstNewPlace} on Choose Stage"
                && WordsOf(otherId) == $"new place {ArenaMod.FirstNewPlace + 1} on Choose Stage"
                && ArenaMod.Taken(ProjectSaver.Find(link, ProjectName), null).Count(t => t.Venue == 10) == 1,
                $"SHARE TEST TWO in DEF JAM's place, SHARE TEST moved: {WordsOf(fullId)}, THE PIT: {WordsOf(otherId)}");

            // Opening SHARE TEST again must show that it now sits at a new place, and the view
            // must offer to replace it there.
            main.AddArena.OpenAsync(full).GetAwaiter().GetResult();
            OK(main.AddArena.IsNew
                && main.AddArena.NewPlaces.Any(r => r.IsThis && r.Number == ArenaMod.FirstNewPlace && r.Note == "here now")
                && main.AddArena.NewPlaces.Count == 2
                && main.AddArena.NewPlacesHeading == $"NEW ARENAS IN {ProjectName.ToUpperInvariant()} · 1"
                && main.AddArena.Before == $"SHARE TEST is in {ProjectName} already (new place {ArenaMod.FirstNewPlace} on Choose Stage): this replaces it.",
                $"opened again: {main.AddArena.NewText} / {main.AddArena.Before}");
            main.AddArena.CancelCommand.Execute(null);

            // --- export, with the arena and its fly-in and sound set ---------
            var fourth = Make(full, "SHARE TEST THREE");
            // Added with false, so SHARE TEST TWO, which is displaced, must end up off Choose
            // Stage instead of at a new place.
            main.AddArena.AddNowAsync(fourth, ProjectName, "DEF JAM", false).GetAwaiter().GetResult();
            var fourthId = ArenaMod.IdOf(fourth);
            OK(WordsOf(fourthId) == "in place of DEF JAM"
                && WordsOf(thirdId) == "not on Choose Stage",
                $"SHARE TEST THREE in DEF JAM's place, SHARE TEST TWO: {WordsOf(thirdId)}");

            var zip = Path.Combine(stage, "SHARE TEST 1.0.zip");
            main.Share.OpenExport(full);
            // Index 2 is the Lights line, which shows the edited model's set count. The made-for
            // text is "New on Choose Stage" because SHARE TEST now sits at a new place.
            OK(main.Share.Contents.Select(d => d.Key).SequenceEqual(new[] { "Model", "Pictures", "Lights", "Choose Stage", "Fly-in", "Sound set" })
                && main.Share.Contents[2].Value == $"{edited.Sets.Count} sets" && main.Share.MadeForText == "New on Choose Stage",
                $"Export's lines: {string.Join(" | ", main.Share.Contents.Select(d => d.Key + ": " + d.Value))}; made for {main.Share.MadeForText}");
            // Null means the export succeeded; otherwise the result is a message, which the
            // check's text prints.
            var failed = main.Share.ExportNowAsync(full, zip, "1.0", "DEF JAM").GetAwaiter().GetResult();
            List<string> entries;
            // The archive is read inside a using block, so the zip is closed before the import
            // opens it.
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
                entries = archive.Entries.Select(e => e.FullName).ToList();
            OK(failed is null && entries.Contains("mod.json") && entries.Contains("arenas/SHARE TEST/model.arena")
                && entries.Contains("arenas/SHARE TEST/arena.json")
                && entries.Count(e => e.StartsWith("arenas/SHARE TEST/textures/")) == textureFiles,
                $"exported: {failed ?? $"{entries.Count} files"}");

            // --- import: no arena of its name, one with its fly-in, the picture -
            main.Share.OpenImport(zip);
            // ToDictionary throws on a duplicate key, and the catch block would then count the
            // whole run as one failure.
            var preview = main.Share.Contents.ToDictionary(d => d.Key, d => d.Value);
            OK(main.Share.Error.Length == 0 && preview.GetValueOrDefault("Arenas") == "SHARE TEST · made to replace DEF JAM · made from DEF JAM"
                && preview.GetValueOrDefault("Fly-ins") == aFly.Name && preview.GetValueOrDefault("Sound sets") == aSet.Name
                && preview.GetValueOrDefault("Wrestlers") == "none",
                $"Import's lines: {string.Join(" | ", main.Share.Contents.Select(d => d.Key + ": " + d.Value))}");
            // The home already holds SHARE TEST, so the check expects the import to come in as
            // "SHARE TEST 2", marked as coming from the zip's mod.
            first = main.Share.ImportNow(false);
            var imported = ArenaLibrary.List(home).FirstOrDefault(x => x.FromId == first.Id);
            OK(imported is not null && imported.Name == "SHARE TEST 2" && imported.MadeFor == "DEF JAM" && imported.From == "SHARE TEST 1.0",
                $"imported: {imported?.Name}, made for {imported?.MadeFor}, from {imported?.From}");
            // Its own fly-in and sound set, not the names it asked for: those may be taken.
            var importedFly = FlyInLibrary.Find(home, imported?.Parts.FlyIn);
            var importedSet = SoundSetLibrary.Find(home, imported?.Parts.Sounds);
            OK(importedFly is not null && importedFly.From == "SHARE TEST 1.0" && importedFly.Camera.Same(aFly.Camera)
                && importedSet is not null && importedSet.From == "SHARE TEST 1.0" && importedSet.Pieces == aSet.Pieces,
                $"its fly-in {importedFly?.Name} and sound set {importedSet?.Name}, marked as from the mod");
            OK(imported is not null && PictureLibrary.Find(home, imported.Parts.Picture) is not null
                && (full.Parts.Thumbnail is null) == (imported.Parts.Thumbnail is null)
                && (full.Parts.NameStrip is null) == (imported.Parts.NameStrip is null),
                $"its Choose Stage pictures in Stage pictures: {imported?.Parts.Picture}");
            // The import carries no separate lights file: the lights must be read from inside the
            // model itself.
            OK(imported is not null && !File.Exists(imported.LightsPath)
                && ArenaLightsFile.ReadModel(File.ReadAllBytes(imported.ModelPath)).Same(edited),
                "its model has the lights in it (no lights.json)");

            // Its model in the arena model picker's one list, tagged with the mod.
            var importedModel = imported?.ModelItem;
            // The imported model must appear in the first group of the picker, with its tag naming
            // the mod.
            OK(importedModel is not null && importedModel.Name == "SHARE TEST.arena" && importedModel.Pictures == full.ModelItem.Pictures
                && ArenaModelChoices.Groups(home, null)[0].Item2.Any(c => Equals(c.Value, importedModel.FolderName)
                    && (c.Tag ?? "").Contains("SHARE TEST 1.0")),
                $"its model in the model picker's one list, tagged with its mod: {importedModel?.Name} ({importedModel?.Pictures} pictures)");

            // --- the game's fly-in and sound set, as a new place -------------
            // The game's fly-in and sound set are not kept as copies: the import puts them back as originals.
            var fifth = Make(full, "SHARE TEST GAME");
            // Points the arena at the game's own fly-in and sound set by their game keys instead
            // of at copies in the home.
            fifth = ArenaLibrary.Save(fifth, fifth.Parts with { FlyIn = ArenaParts.GameKey(1), Sounds = ArenaParts.GameKey(2) }, fifth.Name);
            var zip2 = Path.Combine(stage, "SHARE TEST GAME 1.0.zip");
            // An empty made-for exports the arena as a new place, which the import preview is
            // expected to show.
            var failed2 = main.Share.ExportNowAsync(fifth, zip2, "1.0", "").GetAwaiter().GetResult();
            System.Text.Json.Nodes.JsonNode? aj5 = null;
            // arena.json is read straight from the zip entry, with no extraction.
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zip2))
            using (var reader = new StreamReader(archive.GetEntry("arenas/SHARE TEST GAME/arena.json")!.Open()))
                aj5 = System.Text.Json.Nodes.JsonNode.Parse(reader.ReadToEnd());
            var junkyard = main.LoadGameFlyInsAsync().GetAwaiter().GetResult().First(x => x.Venue == 1).Camera;
            // A game fly-in is written with a "game" name and the full path, while game sounds are
            // written only as a name string.
            OK(failed2 is null && aj5?["fly-in"]?["game"]?.ToString() == "THE JUNKYARD"
                && FlyInPath.FromJson(aj5!["fly-in"], out _) is { } back && back.Same(junkyard)
                && aj5["sounds"]?.ToString() == "THE WAREHOUSE",
                $"THE JUNKYARD's fly-in and THE WAREHOUSE's sounds written out: {failed2 ?? junkyard.Counts}");

            main.Share.OpenImport(zip2);
            OK(main.Share.Contents.FirstOrDefault(d => d.Key == "Arenas")?.Value
                    == "SHARE TEST GAME · made as a new place on Choose Stage · made from DEF JAM"
                && main.Share.Contents.FirstOrDefault(d => d.Key == "Fly-ins")?.Value == "none",
                $"its Import lines: {string.Join(" | ", main.Share.Contents.Select(d => d.Key + ": " + d.Value))}");
            // The import must keep the "game:" keys and must not show a fly-in among its contents.
            second = main.Share.ImportNow(false);
            var importedGame = ArenaLibrary.List(home).FirstOrDefault(x => x.FromId == second.Id);
            OK(importedGame is not null && importedGame.Parts.FlyIn == "game:THE JUNKYARD"
                && importedGame.Parts.Sounds == "game:THE WAREHOUSE" && importedGame.MadeFor == "",
                $"imported as original: fly-in {importedGame?.Parts.FlyIn}, sounds {importedGame?.Parts.Sounds}");

            // --- takes it all out ----------------------------------------
            var importedPicture = imported!.Parts.Picture;
            // Removing the first mod must take out its arena, model, fly-in, sound set, picture
            // and folder together.
            DownloadLibrary.Remove(home, first);
            OK(ArenaLibrary.List(home).All(x => x.FromId != first.Id)
                && FlyInLibrary.Find(home, importedFly!.FolderName) is null
                && SoundSetLibrary.Find(home, importedSet!.FolderName) is null
                && PictureLibrary.Find(home, importedPicture) is null
                && !Directory.Exists(first.Folder)
                && ArenaModelLibrary.Find(home, importedModel!.FolderName) is null,
                "the import taken out with its arena, model, fly-in, sound set and pictures");
            first = null;
        }
        catch (Exception e) { Console.WriteLine($"FAIL  {e}"); fails++; }
        finally
        {
            // The second import is always removed here. The first one is removed here only when
            // the run stopped before its own removal step.
            foreach (var mod in new[] { first, second })
                if (mod is not null && Directory.Exists(mod.Folder)) DownloadLibrary.Remove(home, mod);
            // Deletes the duplicated arenas, the scratch project and the temp folder, each only if
            // it still exists.
            foreach (var folder in made) if (Directory.Exists(folder)) Directory.Delete(folder, true);
            if (Directory.Exists(projectPath)) Directory.Delete(projectPath, true);
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }

        // Prints a summary line, and the return value gives a caller the same pass or fail result.
        Console.WriteLine(fails == 0 ? "arena sharing: all ok" : $"arena sharing: {fails} failed");
        return fails == 0 ? 0 : 1;
    }
}
