/*
 * Runs an end-to-end self-test of a six-sided ring arena against the linked game, printing an "ok"
 * or "FAIL" line for each check and returning 1 if any check fails. It builds a scratch project
 * and temp folder, then starts an arena on the game's standard six-sided model. That arena is
 * written as mod files with and without its own lights and without a ring, exported to a zip,
 * imported back and added to the project twice. It ends by reading the model's ring geometry as
 * six-sided and as square. Each step reuses the arena, view model and link set up at the start, so
 * the steps must run in order.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.Core.Model;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

/// <summary>A ring with six sides, end to end: THE FACE CLUB SIX SIDES begun as an arena,
/// packed as a mod, taken back, added to a project, and its ring read against the game.</summary>
public static class SixSidedTest
{
    /// <summary>
    /// Name of the scratch project folder under the link's project root; it is deleted and
    /// rewritten on every run.
    /// </summary>
    const string ProjectName = "six-sided-selftest";
    const string Six = "THE FACE CLUB SIX SIDES";

    public static int Run()
    {
        var fails = 0;
        // Prints one result line and counts failures; checks never throw, so later steps still run
        // after a failed one.
        void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
            if (!ok) fails++;
        }

        var vm = new MainViewModel(ToolHome.Find());
        var link = vm.Link;
        // Without a link there is no project root or game to test against, so the run stops before
        // creating anything.
        if (link is null)
        {
            Console.WriteLine("FAIL  not linked to the recomp");
            return 1;
        }
        var project = Path.Combine(ProjectSaver.RootOf(link), ProjectName);
        // Eight hex characters of a fresh GUID keep each run's temp folder apart.
        var folder = Path.Combine(Path.GetTempPath(), "alrovio-sixsided-" + Guid.NewGuid().ToString("N")[..8]);
        var made = new List<string>();
        DownloadedMod? imported = null;
        try
        {
            Directory.CreateDirectory(folder);
            // Clears arenas left by earlier runs under the "SIX SIDED " prefix, compared
            // ordinally, so new names start from a clean library.
            foreach (var old in ArenaLibrary.List(vm.Home).Where(x => x.Name.StartsWith("SIX SIDED ", StringComparison.Ordinal))) ArenaLibrary.Delete(old);
            if (Directory.Exists(project)) Directory.Delete(project, true);
            Directory.CreateDirectory(project);
            // An empty mods list gives the later Add steps a known starting point.
            File.WriteAllText(Path.Combine(project, "project.json"),
                /*lang=json*/
                """
                {
                  "format": 1,
                  "name": "six-sided-selftest",
                  "mods": []
                }

                """);

            // The linked game's own six-sided arena.
            Check(StandardArenas.Names().Contains(Six), "the linked game's standard arenas: " + string.Join(", ", StandardArenas.Names()));
            var model = StandardArenas.Model(Six);
            Check(model is { Standard: true, Sides: 6 } && model.Facts?.Venue == GameArenas.Venue("THE FACE CLUB") && model.Key == "standard:" + Six && model.Name == Six,
                $"its model: {model?.Name}, {model?.Sides} sides, made from {(model?.Facts is { } mf ? GameArenas.Name(mf.Venue) : "?")}: {model?.Line}");
            // Takes the second picker group and expects 13 entries, with the six-sided model last
            // by its "standard:" key.
            var picks = ArenaModelChoices.Groups(vm.Home, null)[1].Item2.ToList();
            Check(picks.Count == 13 && picks[^1].Value is "standard:" + Six, $"the model picker's ORIGINAL: {picks.Count}, the last {picks[^1].Name}");

            // An arena begun on it.
            var a = ArenaLibrary.Create(vm.Home, model, ArenaLibrary.FreeName(vm.Home, "SIX SIDED TEST"));
            // Records created folders for the cleanup in the finally block.
            made.Add(a.Folder);
            Check(a.Parts.Model == "standard:" + Six && a.Parts.Ring == 6 && a.StandardModel == Six && a.Venue == GameArenas.Venue("THE FACE CLUB") && a.MadeFrom == "THE FACE CLUB",
                $"made on it: model {a.Parts.Model}, ring {a.Parts.Ring}, made from {a.MadeFrom}");
            Check(ArenaLibrary.Read(a.Folder) is { Parts.Ring: 6 }, "its ring kept in parts.json");

            // The mod written from it: the model's name, THE FACE CLUB's sounds and fly-in,
            // no model and no textures, and the six-sided ring.
            var flyIns = vm.LoadGameFlyInsAsync().GetAwaiter().GetResult();
            using (var files = ArenaMod.Mod(vm.Home, flyIns, a, "test.six-arena", "test", "1.0", "DEF JAM"))
            {
                var body = JsonNode.Parse(File.ReadAllText(files.Files.First(f => f.Item1.EndsWith("/arena.json")).Item2));
                Check(body?["from the game"]?["model"]?.ToString() == Six
                    && !files.Files.Any(f => f.Item1.EndsWith("/model.arena") || f.Item1.Contains("/textures/")),
                    "the mod names its model (no model.arena, no textures): " + string.Join(", ", files.Files.Select(f => f.Item1)));
                // Expects arena.json's ring to carry 6 sides and a rope distance of 35.
                Check(body?["ring"]?["sides"]?.GetValue<int>() == 6 && body?["ring"]?["rope distance"]?.GetValue<int>() == 35,
                    "arena.json's ring: " + body?["ring"]?.ToJsonString());
                Check(body?["sounds"]?.ToString() == "THE FACE CLUB" && body?["fly-in"]?["game"]?.ToString() == "THE FACE CLUB",
                    $"its fly-in and sounds The Face Club's: {body?["fly-in"]?["game"]}, {body?["sounds"]}");
            }
            Check(ArenaMod.Problems(vm.Home, a, false).Count == 0, "the game takes it as it is: " + string.Join(" | ", ArenaMod.Problems(vm.Home, a, false)));

            // With its own lights, the mod ships the model and its textures, and writes the ring.
            var lit = ArenaLibrary.Duplicate(vm.Home, a, ArenaLibrary.FreeName(vm.Home, "SIX SIDED LIT"));
            made.Add(lit.Folder);
            // Reads lights from the standard model file and saves them onto the duplicate, which
            // then counts as having its own lights.
            var locals = ArenaLightsFile.ReadModel(File.ReadAllBytes(model.File));
            ArenaLibrary.SaveLights(lit, locals, "test");
            using (var files = ArenaMod.Mod(vm.Home, flyIns, lit, "test.six-lit-arena", "test", "1.0", null))
            {
                var body = JsonNode.Parse(File.ReadAllText(files.Files.First(f => f.Item1.EndsWith("/arena.json")).Item2));
                // With its own lights the mod must ship model.arena and exactly as many texture
                // files as the model's textures folder has pictures, and must drop the "from the
                // game" model reference.
                Check(files.Files.Any(f => f.Item1.EndsWith("/model.arena"))
                    && files.Files.Count(f => f.Item1.Contains("/textures/")) == ArenaLibrary.PictureCount(model.TexturesFolder)
                    && body?["from the game"]?["model"] is null && body?["ring"]?["sides"]?.GetValue<int>() == 6,
                    $"with its own lights: the model copied ({files.Files.Count(f => f.Item1.Contains("/textures/"))} textures), the ring written");
            }

            // And with no ring, none is written.
            var rest = a.Parts with { Ring = null };
            var plain = ArenaLibrary.Save(a, rest, a.Name);
            using (var files = ArenaMod.Mod(vm.Home, flyIns, plain, "test.six-arena", "test", "1.0", "DEF JAM"))
            {
                Check(JsonNode.Parse(File.ReadAllText(files.Files.First(f => f.Item1.EndsWith("/arena.json")).Item2))?["ring"] is null, "4 SIDES writes no ring");
            }
            // Restores the six-sided ring and reassigns the arena, because the export, import and
            // Add steps below rely on Ring being 6.
            a = ArenaLibrary.Save(plain, plain.Parts with { Ring = 6 }, plain.Name);

            // Packed as a mod, and that mod taken back.
            var zip = Path.Combine(folder, "SIX SIDED TEST 1.0.zip");
            // A null result means the export succeeded; otherwise it carries the reason, which is
            // shown in the check's message.
            var why = vm.Share.ExportNowAsync(a, zip, "1.0", Six).GetAwaiter().GetResult();
            string[] entries;
            using (var read = ZipFile.OpenRead(zip)) entries = read.Entries.Select(e => e.FullName).ToArray();
            JsonNode? mod;
            using (var read = ZipFile.OpenRead(zip))
            using (var s = new StreamReader(read.GetEntry("mod.json")!.Open())) mod = JsonNode.Parse(s.ReadToEnd());
            Check(why is null && !entries.Any(e => e.EndsWith("model.arena")) && mod?["replace"]?["arenas"]?[Six] is not null,
                "exported, made for " + Six + ": " + (why ?? string.Join(", ", entries)));

            vm.Share.OpenImport(zip);
            var namedIs = vm.Share.Contents.FirstOrDefault(d => d.Key == "Arenas")?.Value;
            // The import preview's Arenas line must name the arena, the replaced standard arena
            // and the venue it was made from.
            var namedIsWant = $"{a.Name} · made to replace {Six} · made from THE FACE CLUB";
            Check(namedIs == namedIsWant, "Import's lines: " + string.Join(" | ", vm.Share.Contents.Select(d => d.Key + ": " + d.Value)));
            imported = vm.Share.ImportNow(false);
            // The imported arena is found by matching its FromId to the imported download's Id.
            var back = ArenaLibrary.List(vm.Home).FirstOrDefault(x => x.FromId == imported.Id);
            Check(back is { Parts.Ring: 6, Parts.Model: "standard:" + Six, MadeFor: Six, ModelItem.Standard: true },
                $"imported: model {back?.Parts.Model}, ring {back?.Parts.Ring}, made for {back?.MadeFor}");

            // And the mod Add an arena offers: in place of Six, then in DEF JAM's place.
            var add = vm.AddArena.AddNowAsync(a, ProjectName, Six, true).GetAwaiter().GetResult();
            // The project copy is looked up by the arena's mod id, so the second Add is expected
            // to retarget the same copy rather than add another.
            var copy = ProjectSaver.Copies(ProjectSaver.Find(link, ProjectName)!).FirstOrDefault(c => c.Id == ArenaMod.IdOf(a));
            Check(copy is not null && ArenaMod.Words(ProjectSaver.Find(link, ProjectName)!, copy) == "in place of " + Six, "added in its place: " + add);
            // New places start at 14, while the six-sided arena maps to place 100 and back.
            Check(ArenaMod.FirstNewPlace == 14 && ArenaMod.PlaceOf(Six) == 100 && ArenaMod.PlaceName(100) == Six,
                $"the mods' new places from {ArenaMod.FirstNewPlace}, {Six} place {ArenaMod.PlaceOf(Six)}");
            add = vm.AddArena.AddNowAsync(a, ProjectName, "DEF JAM", true).GetAwaiter().GetResult();
            copy = ProjectSaver.Copies(ProjectSaver.Find(link, ProjectName)!).FirstOrDefault(c => c.Id == ArenaMod.IdOf(a));
            Check(copy is not null && ArenaMod.Words(ProjectSaver.Find(link, ProjectName)!, copy) == "in place of DEF JAM", "then in DEF JAM's place: " + add);

            // The model read against the game: as a six-sided ring, and as a square one.
            var top = File.ReadAllBytes(model.File);
            var theirs = vm.LoadGameAsync().GetAwaiter().GetResult();
            // Read as a six-sided ring with the model's textures, the view should give 18 rope
            // places, the first with a share of tan(π/6) ≈ 0.577.
            var asTheirs = ArenaRing.ReadModel(top, theirs.Item1.Elf.Span, ArenaModelLibrary.PictureSource(model.TexturesFolder), 6);
            var asOurs = File.ReadAllBytes(model.File);
            var game = vm.LoadGameAsync().GetAwaiter().GetResult();
            // The same bytes read as a four-sided ring with no picture source should give 12 rope
            // places.
            var same = ArenaRing.ReadModel(asOurs, game.Item1.Elf.Span, null, 4);
            Check(asTheirs.RopePlaces.Count == 18 && Math.Abs(asTheirs.RopePlaces[0].Share - Math.Tan(Math.PI / 6)) < 1e-6
                && same.RopePlaces.Count == 12,
                $"the view's ropes: {asTheirs.RopePlaces.Count} (share {asTheirs.RopePlaces[0].Share:0.000}), square {same.RopePlaces.Count}");
        }
        catch (Exception e)
        {
            Console.WriteLine($"FAIL  {e}");
            fails++;
        }
        finally
        {
            // Removes the imported download if its folder still exists, then checks that the
            // standard arena still resolves with facts from the game afterwards.
            if (imported is not null && Directory.Exists(imported.Folder)) DownloadLibrary.Remove(vm.Home, imported);
            Check(StandardArenas.Model(Six) is { Facts: not null }, "the standard arena still in the linked game after the import was taken out");
            // Skip(1) leaves the first recorded folder, the arena started on the model, and
            // removes the later ones.
            foreach (var p in made.Skip(1)) if (Directory.Exists(p)) Directory.Delete(p, true);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        Console.WriteLine(fails == 0 ? "six-sided ring: all ok" : $"six-sided ring: {fails} failed");
        // Exit code 0 means every check passed.
        return fails != 0 ? 1 : 0;
    }
}
