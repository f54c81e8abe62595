using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Wrestlers;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.VisualTree;

namespace Alrovio.App;

/// <summary>
/// The first argument picks a harness, and each harness sets the exit code and returns before the
/// desktop app could start. Missing arguments make a branch not match, and the next branch is
/// tried.
/// </summary>
static class Program
{
    /// <summary>
    /// On Windows the UI thread has to be a single-threaded apartment for COM-based features such
    /// as the clipboard and drag and drop.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // This runs before any branch, so every harness below already has a muted player unless
        // Silent lets it through.
        if (Silent(args)) SoundPlayer.Disabled = true;

        // Harness only: play one event through the game's own sound engine and print what is coming out.
        if (args.Length >= 2 && args[0] == "--soundplay")
        {
            Environment.ExitCode = EditTest.SoundPlay(args[1]);
            return;
        }

        if (args.Length >= 2 && args[0] == "--soundtest") { Environment.ExitCode = SoundTest(args[1]); return; }

        // Harness only: build the Blender plugin the tool would ship.
        if (args.Length >= 2 && args[0] == "--blenderplugin")
        {
            // With no linked game, link is null and the plugin is written without a game folder.
            var (link, _) = RecompLink.Check(ToolHome.Find().RecompFolder);
            BlenderPlugin.WriteZip(args[1], link?.Folder);
            Console.WriteLine($"{BlenderPlugin.Name} v{BlenderPlugin.Version}, released {BlenderPlugin.Released:yyyy-MM-dd}, {BlenderPlugin.Files.Count()} files, the game: {link?.Folder ?? "(not linked)"}");
            return;
        }

        // Screenshot harness: render a page headlessly to a PNG and exit. Never used by real runs.
        if (args.Length >= 3 && args[0] == "--shot")
        {
            // Width and height are used only when both are given. With four arguments the fourth
            // is ignored and 1280x800 is used. A value that is not a number throws.
            Shot(args[1], args[2],
                 args.Length >= 5 ? int.Parse(args[3]) : 1280,
                 args.Length >= 5 ? int.Parse(args[4]) : 800);
            return;
        }

        // Harness only: mix a stock wrestler's voice through the tool's own mixer into a WAV.
        if (args.Length >= 3 && args[0] == "--soundmix")
        {
            Environment.ExitCode = SoundMix(args[1], args[2]);
            return;
        }

        // Harness only: make one wrestler's pose sheet.
        if (args.Length >= 5 && args[0] == "--posesheet")
        {
            // The record number is parsed with the invariant culture, so it reads the same
            // whatever the machine's locale.
            Environment.ExitCode = PoseSheet.Run(args[1],
                int.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture), args[3], args[4]);
            return;
        }

        // Harness only: prove the Custom Moves swap lands in the game's slot.
        if (args.Length >= 3 && args[0] == "--pushsweep")
        {
            Environment.ExitCode = ChainDump.Sweep(args[1], args[2]);
            return;
        }

        // Harness only: print one wrestler's AttackMove_Initalize chain per slot, read from the game's own tables.
        if (args.Length >= 4 && args[0] == "--chaindump")
        {
            Environment.ExitCode = ChainDump.Run(args[1], args[2], args[3]);
            return;
        }

        // Harness only: check the joins the Moves page sees, against a scratch folder.
        if (args.Length >= 3 && args[0] == "--joins")
        {
            Environment.ExitCode = JoinsCheck.Run(args[1], args[2]);
            return;
        }

        // Harness only: add (already playable) or export a wrestler by name.
        if (args.Length >= 4 && args[0] == "--addtoproject")
        {
            // Answers the add dialog's "Out" with False, and the others True - that is all the checkbox asks.
            bool backsUp = args.Length < 5 || args[4] != "out";
            var app = new Alrovio.App.ViewModels.MainViewModel(ToolHome.Find());
            var name = args[1];
            var w = RosterLibrary.List(app.Home).FirstOrDefault(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (w == null) { Console.WriteLine("no wrestler called " + name + " in the tool"); Environment.ExitCode = 1; return; }
            // Passing "new" as the third argument means no existing project, which is sent as
            // null.
            var added = app.AddToProject.AddNowAsync(w, args[2], args[3] == "new" ? null : args[3], backsUp).GetAwaiter().GetResult();
            Console.WriteLine(added);
            // "failed: ..." carries the game's message and contains no " is in " - the exit code has to agree with what was printed.
            Environment.ExitCode = added.Contains(" is in ") ? 0 : 1;
            return;
        }

        if (args.Length >= 3 && args[0] == "--exportwrestler")
        {
            var app = new Alrovio.App.ViewModels.MainViewModel(ToolHome.Find());
            var name = args[1];
            var w = RosterLibrary.List(app.Home).FirstOrDefault(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (w == null) { Console.WriteLine("no wrestler called " + name + " in the tool"); Environment.ExitCode = 1; return; }
            // "new" becomes an empty save-as value. Without a fifth argument the panel's own
            // starting place is used, and without a fourth the version is "1.0".
            var saveAs = args.Length >= 5 ? (args[4] == "new" ? "" : args[4]) : app.Share.StartingPlace(w);
            var err = app.Share.ExportNow(w, Path.GetFullPath(args[2]), args.Length >= 4 ? args[3] : "1.0", saveAs);
            Console.WriteLine(err ?? "exported " + w.Name + " to " + Path.GetFullPath(args[2]));
            Environment.ExitCode = err == null ? 0 : 1;
            return;
        }

        // Harness only: import a shared mod into the real tool home.
        if (args.Length >= 2 && args[0] == "--import")
        {
            var app = new Alrovio.App.ViewModels.MainViewModel(ToolHome.Find());
            app.Share.OpenImport(Path.GetFullPath(args[1]));
            // A non-empty Error means the import was refused, so ImportNow is never reached.
            if (app.Share.Error.Length > 0) { Console.WriteLine(app.Share.Error); Environment.ExitCode = 1; return; }
            if (app.Share.HasExisting) Console.WriteLine(app.Share.ExistingText);
            // Only the literal "replace" as the third argument makes the import replace what is
            // there.
            var mod = app.Share.ImportNow(args.Length >= 3 && args[2] == "replace");
            Console.WriteLine($"imported {mod.Title} ({mod.Id}) into {mod.Folder}: {mod.Wrestlers.Count} wrestlers, {mod.Arenas.Count} arenas, {mod.Moves.Count} moves");
            return;
        }

        if (args.Length >= 2 && args[0] == "--selftest-fontpicker")
        {
            // Controls can only be made after the platform is set up. SetupWithoutStarting does
            // that without a lifetime or main loop, and real Skia drawing lets frames be rendered.
            AppBuilder.Configure<App>()
                .UseSkia()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                .WithInterFont()
                .SetupWithoutStarting();
            SoundPlayer.Disabled = true;
            Environment.ExitCode = FontPickerTest.Run(args[1]);
            return;
        }
        if (args.Length >= 3 && args[0] == "--selftest-themeimport")
        {
            AppBuilder.Configure<App>()
                .UseSkia()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                .WithInterFont()
                .SetupWithoutStarting();
            SoundPlayer.Disabled = true;
            Environment.ExitCode = ThemeImportTest.Run(args[1], args[2]).GetAwaiter().GetResult();
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-themeplay")
        {
            Environment.ExitCode = ThemePlayTest.Run(args[1]);
            return;
        }

        if (args.Length >= 4 && args[0] == "--selftest-music")
        {
            Environment.ExitCode = MusicTest.Run(args[1], args[2], args[3]);
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-videothemes")
        {
            Environment.ExitCode = VideoThemeTest.Run(args[1]);
            return;
        }
        if (args.Length >= 3 && args[0] == "--selftest-videomedia")
        {
            // Everything after the second argument goes through as a list, which may be empty.
            Environment.ExitCode = VideoMediaTest.Run(args[1], args[2], [.. args.Skip(3)]);
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-menus")
        {
            Environment.ExitCode = MenuThemeTest.Run(args[1]);
            return;
        }
        if (args.Length >= 2 && args[0] == "--menuscreens")
        {
            // With exactly two arguments the rest is an empty array.
            Environment.ExitCode = MenuScreenTest.Run(args[1], args[2..]);
            return;
        }
        if (args.Length >= 1 && args[0] == "--selftest-arenashare")
        {
            Environment.ExitCode = ArenaShareTest.Run();
            return;
        }
        if (args.Length >= 1 && args[0] == "--selftest-sixsided")
        {
            Environment.ExitCode = SixSidedTest.Run();
            return;
        }
        if (args.Length >= 1 && args[0] == "--selftest-standard")
        {
            Environment.ExitCode = StandardTest.Run();
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-projectlist")
        {
            Environment.ExitCode = ProjectListTest.Run(args[1]);
            return;
        }
        if (args.Length >= 1 && args[0] == "--selftest-projects")
        {
            AppBuilder.Configure<App>()
                .UseSkia()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                .WithInterFont()
                .SetupWithoutStarting();
            // Its steps wait on the page's tasks on this thread: their continuations go to the thread pool.
            SynchronizationContext.SetSynchronizationContext(new PoolContext());
            Environment.ExitCode = ProjectsTest.Run();
            return;
        }


        // Harness only: add (already playable) or export an arena by name.
        if (args.Length >= 4 && args[0] == "--addarena")
        {
            // Only "out" as the fifth argument turns backing up off.
            bool backsUp = args.Length < 5 || args[4] != "out";
            var app = new Alrovio.App.ViewModels.MainViewModel(ToolHome.Find());
            var an = ArenaLibrary.List(app.Home).FirstOrDefault(a => a.Name.Equals(args[1], StringComparison.OrdinalIgnoreCase));
            if (an == null) { Console.WriteLine("no arena called " + args[1] + " in the tool"); Environment.ExitCode = 1; return; }
            var done = app.AddArena.AddNowAsync(an, args[2], args[3] == "new" ? null : args[3], backsUp).GetAwaiter().GetResult();
            Console.WriteLine(done);
            // Success is judged from the printed text, as for wrestlers.
            Environment.ExitCode = done.Contains(" is in ") ? 0 : 1;
            return;
        }

        // Harness only: export an arena by name.
        if (args.Length >= 3 && args[0] == "--exportarena")
        {
            var app = new Alrovio.App.ViewModels.MainViewModel(ToolHome.Find());
            var an = ArenaLibrary.List(app.Home).FirstOrDefault(a => a.Name.Equals(args[1], StringComparison.OrdinalIgnoreCase));
            if (an == null) { Console.WriteLine("no arena called " + args[1] + " in the tool"); Environment.ExitCode = 1; return; }
            app.Share.OpenExport(an);
            var saveAs = args.Length >= 5 ? (args[4] == "new" ? "" : args[4]) : app.Share.MadeFor;
            var err = app.Share.ExportNowAsync(an, Path.GetFullPath(args[2]), args.Length >= 4 ? args[3] : "1.0", saveAs).GetAwaiter().GetResult();
            Console.WriteLine(err ?? "exported " + an.Name + " to " + Path.GetFullPath(args[2]));
            Environment.ExitCode = err == null ? 0 : 1;
            return; }

        // Harness only: walk the Wrestlers area end to end in a scratch tool home.
        if (args.Length >= 3 && args[0] == "--selftest-roster")
        {
            Environment.ExitCode = RosterTest.Run(args[1], args[2], args.Length >= 4 && args[3] == "clean");
            return; }
        if (args.Length >= 2 && args[0] == "--selftest-arenas")
        {
            Environment.ExitCode = ArenaTest.Run(args[1]);
            return;
        }

        // Harness only: check the sounds an arena plays.
        if (args.Length >= 1 && args[0] == "--selftest-arenasounds")
        {
            Environment.ExitCode = ArenaSoundTest.Run();
            return;
        }

        // Harness only: apply each light kind to a real arena, save it, read it back, and strip it back off.
        if (args.Length >= 2 && args[0] == "--selftest-lights")
        {
            Environment.ExitCode = LightsTest.Run(args[1]);
            return;
        }
        if (args.Length >= 1 && args[0] == "--selftest-soundsets")
        {
            Environment.ExitCode = SoundSetTest.Run();
            return;
        }
        // Harness only: open an arena's editor on the Arena view and say what it reports.
        if (args.Length >= 5 && args[0] == "--arenaview")
        {
            Environment.ExitCode = ArenaViewTest.Run(args);
            return;
        }
        if (args.Length >= 3 && args[0] == "--dumpsound")
        {
            Environment.ExitCode = ArenaSoundTest.Dump(args[1], args[2], args.Length >= 4 && args[3] == "flex");
            return;
        }
        if (args.Length >= 1 && args[0] == "--selftest-flyins")
        {
            Environment.ExitCode = FlyInTest.Run();
            return;
        }
        // Draws every picker list as a real control tree.
        if (args.Length >= 1 && args[0] == "--selftest-dialogpreviews")
        {
            Environment.ExitCode = DialogPreviewTest.Run(args.Length >= 2 ? args[1] : "");
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-camerapaste")
        {
            Environment.ExitCode = EditTest.RunCameraPaste(args[1]);
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-camera")
        {
            Environment.ExitCode = EditTest.RunCamera(args[1]);
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-edit")
        {
            Environment.ExitCode = EditTest.Run(args[1], args.Length >= 3 && args[2] == "test");
            return;
        }
        if (args.Length >= 3 && args[0] == "--selftest")
        {
            Environment.ExitCode = SelfTest(args[1], args[2]);
            return;
        }

        // Harness only: make a wrestler from a game record, edit it, and drop it into a scratch project.
        if (args.Length >= 4 && args[0] == "--selftest-wrestler")
        {
            Environment.ExitCode = WrestlerTest(args[1], int.Parse(args[2]), args[3], args.Length >= 5 ? args[4] : "");
            return;
        }

        if (args.Length >= 3 && args[0] == "--savetoproject")
        {
            // Scratch checks: put an animation straight into a project, no dialogs.
            var app = new Alrovio.App.ViewModels.MainViewModel(ToolHome.Find());
            var r = app.Animations.SaveToProjectNow(args[1], args[2], args.Length >= 4 ? args[3] : "");
            Console.WriteLine(r);
            // Only a result starting with "new " or "replaced " counts as success.
            Environment.ExitCode = r.StartsWith("new ", StringComparison.Ordinal) || r.StartsWith("replaced ", StringComparison.Ordinal) ? 0 : 1;
            return;
        }

        // Reached when no flag matched or a matched flag had too few arguments. The desktop app
        // then starts, and it is muted if the first argument began with "--".
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Returns 2 outside a scratch home. It returns 0 only when the first save is new, the second
    /// replaces it and the fight values pack. Otherwise it returns 1.
    /// </summary>
    private static int WrestlerTest(string name, int record, string project, string author)
    {
        // Refuse to run anywhere but a scratch tool home - this test CREATES profiles and animations.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ALROVIO_HOME")))
        {
            Console.WriteLine("--selftest-wrestler makes wrestlers: set ALROVIO_HOME to a scratch folder first");
            return 2;
        }
        var app = new Alrovio.App.ViewModels.MainViewModel(ToolHome.Find());
        var (game, cat, _) = app.LoadGameAsync().GetAwaiter().GetResult();
        var facts = app.Wrestlers.LoadFactsAsync().GetAwaiter().GetResult();
        // Start from a wrestler the game has - the one whose attire `record` is an attire of.
        var baseW = facts.Wrestlers.First(w => record >= w.First && record < w.First + w.Count);
        var item = WrestlerLibrary.CreateFromGame(app.Home, game, record,
            name, $"Started from {baseW.Name}, attire {record - baseW.First + 1}", name);
        Console.WriteLine($"made {item.Name} in {item.Folder} ({item.Source})");

        var page = new Alrovio.App.ViewModels.WrestlerEditorViewModel(app, item, facts);
        Console.WriteLine("checks as made: " + page.ChecksText);

        // Edit the characteristics as an author, not through the game's arrays: full name, a non-default size, changed fight stats.
        page.SetForTest("profile", "full name", Alrovio.App.ViewModels.NameRow.Clean(name + " THE TEST", 150));
        page.SetForTest("profile", "size", "tall");
        ((System.Text.Json.Nodes.JsonObject)page.Document["fight"]!["stats"]!)["speed"] = 7;
        // A voice line typed in, and a bank chosen by name: the voice made his own first (a "voice" of its own, not "sounds like").
        if (page.Document["profile"]!["voice"] is null) page.SetForTest("profile", "voice", new System.Text.Json.Nodes.JsonObject());
        ((System.Text.Json.Nodes.JsonObject)page.Document["profile"]!["voice"]!)["win line"] = "REDMAN";
        ((System.Text.Json.Nodes.JsonObject)page.Document["profile"]!["voice"]!)["grunts"] = "White Male";
        Console.WriteLine($"dirty after changes: {page.Dirty}; checks: {page.ChecksText}");

        // Pick two of his recording files the way the page does - through PickRecording, which is what the dialog returns.
        var recs = Environment.GetEnvironmentVariable("ALROVIO_TEST_RECORDINGS")?.Split(';');
        // The recordings are used only when the variable holds exactly two paths separated by ';'.
        if (recs is { Length: 2 })
        {
            foreach (var (label, file) in new[] { ("intro line", recs[0]), ("win line", recs[1]) })
            {
                // Stands in for the file dialog, which answers with this loop's file.
                page.PickRecording = () => Task.FromResult(file);
                page.ChooseRecordingForTest(label).GetAwaiter().GetResult();
                Console.WriteLine($"{label}: {page.Document["profile"]!["voice"]![label]} - {page.RecordingNoteForTest(label)} ({app.Message})");
            }
        }

        // Swap moves into slots; the last one is undone with the button.
        Console.WriteLine("slot 10 -> " + page.SetSlotForTest(10, "game move 148 6 FEET UNDER"));
        // A move this tool made, when one is named.
        var own = Environment.GetEnvironmentVariable("ALROVIO_TEST_OWN");
        if (own is { Length: > 0 })
        {
            var work = WorkLibrary.List(app.Home).First(w => w.Name == own);
            Console.WriteLine("slot 13 -> " + page.SetSlotForTest(13, WrestlerLibrary.MoveName(work)));
        }
        Console.WriteLine("slot 48 -> " + page.SetSlotForTest(48, "none") + "; checks: " + page.ChecksText);
        // Undo takes back only the most recent change, the slot 48 swap.
        page.UndoCommand.Execute(null);
        Console.WriteLine($"undone: {page.ChecksText}; slot 48 is {page.Document["moveset"]!["48"]}");

        // Copy a group of moves from another wrestler, and check that slots 9-16 now hold his.
        var spider = facts.Wrestlers.First(w => w.Name == "SPIDER");
        Console.WriteLine($"copy from {spider.Name}, attire 1: " + page.CopyForTest("SPIDER, attire 1", "Strong Front Grapples"));
        // Range(9, 8) is slots 9 through 16. Each slot is compared as JSON text against the
        // moveset of SPIDER's first record.
        var gap = System.Linq.Enumerable.Range(9, 8).All(s =>
            page.Document["moveset"]![s.ToString()]!.ToJsonString() == Alrovio.Core.Wrestlers.FightRecord.MovesetJson(game.Movesets[spider.First], game.MoveNames)[s.ToString()]!.ToJsonString());
        Console.WriteLine($"slots 9-16 now Spider's: {gap}");
        page.UndoCommand.Execute(null);

        // The combo changes are shown.
        Console.WriteLine("combos: " + page.CombosForTest());

        // "Looks like" a name the creator does not know is a problem.
        page.SetForTest("profile", "based on", "NOBODY");
        Console.WriteLine($"with \"looks like\" NOBODY: {page.ChecksText}: " + string.Join(" | ", page.Problems));
        page.UndoCommand.Execute(null);
        Console.WriteLine("undone: " + page.ChecksText);
        page.SaveCommand.Execute(null);
        Console.WriteLine($"saved: dirty {page.Dirty}");
        if (Directory.Exists(Path.Combine(item.Folder, "voice")))
            Console.WriteLine("his voice folder: " + string.Join(", ", Directory.GetFiles(Path.Combine(item.Folder, "voice")).Select(f => $"{Path.GetFileName(f)} {new FileInfo(f).Length} bytes")));

        // Reopen from disk: the values must have survived.
        var reload = WrestlerLibrary.Load(WrestlerLibrary.Read(item.Folder));
        Console.WriteLine($"in the tool: {reload["profile"]!.ToJsonString()} speed {reload["fight"]!["stats"]!["speed"]}");
        var packs = Alrovio.Core.Wrestlers.FightRecord.Pack(reload["fight"] as System.Text.Json.Nodes.JsonObject) != null;
        Console.WriteLine($"his fight values pack: {packs}");

        var r = app.Wrestlers.SaveToProjectNow(WrestlerLibrary.Read(item.Folder), project, author);
        Console.WriteLine("save to project: " + r);
        // A second save of the same wrestler is expected to replace the first copy, not add
        // another.
        var r2 = app.Wrestlers.SaveToProjectNow(WrestlerLibrary.Read(item.Folder), project, author);
        Console.WriteLine("save to project again: " + r2);

        // What the project now holds of him.
        var project2 = ProjectSaver.Find(app.Link, project);
        if (project2 != null)
        {
            var copy = ProjectSaver.Copies(project2).FirstOrDefault(c => c.Name == item.Name);
            if (copy != null) Console.WriteLine("in the project: " + string.Join(" ", File.ReadAllLines(Path.Combine(copy.Folder, "mod.json")).Select(l => l.Trim())));
        }
        return r.StartsWith("new ", StringComparison.Ordinal) && r2.StartsWith("replaced ", StringComparison.Ordinal) && packs ? 0 : 1;
    }

    /// <summary>
    /// Returns 2 outside a scratch home, 1 when a step fails or a check finds a leftover, and 0
    /// otherwise.
    /// </summary>
    private static int SelfTest(string moveName, string exportDir)
    {
        // Refuse to run anywhere but a scratch tool home: this harness CREATES and DELETES an animation.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ALROVIO_HOME")))
        {
            Console.WriteLine("--selftest makes and deletes animations: set ALROVIO_HOME to a scratch folder first");
            return 2;
        }
        var home = ToolHome.Find();
        // Wrong folders have to be refused with a reason.
        Console.WriteLine("link a folder that isn't the recomp: " + RecompLink.Check(home.Root).Problem);
        Console.WriteLine("link a folder that isn't there: " + RecompLink.Check(Path.Combine(home.Root, "nowhere")).Problem);
        var (link, linkError) = RecompLink.Check(home.RecompFolder);
        if (link == null) { Console.WriteLine("the recomp isn't linked: " + linkError); return 1; }
        Console.WriteLine($"linked: {link.Folder} | game {link.GameDir} | version {link.Version ?? "?"}");

        // The game, through the recomp folder the tool just read the location out of.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var game = link.OpenGame();
        var cat = new Catalog(game);
        var endings = Spec.Endings(game);
        Console.WriteLine($"read the game in {sw.ElapsedMilliseconds} ms: {cat.Types.Count} moves, {game.ClipNames.Count + game.SharedClipNames.Count} animations");

        // A plain move: the first of its name that is not an attire of another.
        var record = cat.Types.Keys.Where(r => !cat.Parent.ContainsKey(r))
                              .FirstOrDefault(r => game.MoveNames[r].Trim().Equals(moveName, StringComparison.OrdinalIgnoreCase), -1);
        if (record < 0) { Console.WriteLine("no game move called " + moveName); return 1; }
        Console.WriteLine($"base: record {record} {game.MoveNames[record].Trim()} ({cat.Types[record]})");

        void List(string what)
        {
            Console.WriteLine(what + ":");
            foreach (var i in WorkLibrary.List(home))
                Console.WriteLine($"  {i.Name} | {i.Kind} | {i.Source} | {string.Join(", ", i.Animations.Select(a => $"{a.Role} {a.Clip}"))} | {i.FolderName}");
        }

        List("start");
        var existing = WorkLibrary.List(home).FirstOrDefault(i => i.Name.StartsWith("TOOL TEST ", StringComparison.OrdinalIgnoreCase));
        // A run against a used scratch home would collide with these names, so it stops before
        // writing anything.
        if (existing != null) { Console.WriteLine(existing.Name + " is here from an earlier run: use a fresh scratch folder"); return 1; }

        // Naming is checked BEFORE anything is written.
        Console.WriteLine("bad names: '' -> " + WorkLibrary.CheckName(home, "") + " | 61 letters -> " + WorkLibrary.CheckName(home, new string('x', 61)));

        var first = WorkLibrary.CreateFromGame(home, game, cat, endings, record, "TOOL TEST MOVE");
        // The same name again is refused - case does not count as a different name - and a free one is offered instead.
        Console.WriteLine("the same name again: " + WorkLibrary.CheckName(home, "tool test move") + " | offered instead: " + WorkLibrary.FreeName(home, "TOOL TEST MOVE"));
        var second = WorkLibrary.CreateFromGame(home, game, cat, endings, record, WorkLibrary.FreeName(home, "TOOL TEST MOVE"));
        List("made twice from the same move (the second with a free name)");

        // A work may be renamed to its own name in other letters - the check is case-insensitive, so the name is what it already is.
        Console.WriteLine("renaming to its own name in other letters: " + (WorkLibrary.CheckName(home, "tool test move 2", second) ?? "allowed"));

        // A profile that uses the second work by name in two slots, beside a game move in a third: renaming the work has to carry
        // the new name into the profile and leave the game move as it is.
        var profile = Path.Combine(home.Profiles, "TOOL TEST PROFILE");
        Directory.CreateDirectory(profile);
        var src = WrestlerLibrary.MoveName(second);
        File.WriteAllText(Path.Combine(profile, "about.json"),
            new System.Text.Json.Nodes.JsonObject { ["format"] = 1, ["name"] = "TOOL TEST PROFILE", ["saved"] = "2026-01-01T00:00:00" }.ToJsonString());
        File.WriteAllText(Path.Combine(profile, "wrestler.json"),
            new System.Text.Json.Nodes.JsonObject { ["moveset"] = new System.Text.Json.Nodes.JsonObject {
                ["84"] = src,                       // the work, by this tool's name for it
                ["85"] = new System.Text.Json.Nodes.JsonObject { ["move"] = src },
                ["86"] = "game move 0 RAPID FIRE"   // a move already in the game
            } }.ToJsonString());
        var again = WorkLibrary.Rename(home, second, "TOOL TEST RENAMED");
        var refs = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(profile, "wrestler.json")))!["moveset"]!;
        bool followed = refs["84"]!.ToString() == "TOOL TEST RENAMED" && refs["85"]!["move"]!.ToString() == "TOOL TEST RENAMED"
                     && refs["86"]!.ToString() == "game move 0 RAPID FIRE";
        var users = Alrovio.App.ViewModels.UsedByList.OfAnimation(home, again);
        Console.WriteLine($"a profile using it follows the rename: {followed} (slots 84 {refs["84"]}, 85 {refs["85"]!["move"]}, 86 {refs["86"]}); used by: {string.Join(", ", users.Names)}");
        // The profile is removed before the result is checked, so a failed rename does not leave
        // it behind.
        Directory.Delete(profile, true);
        if (!followed) return 1;

        // Duplicate onto the renamed one, then remove that one to leave the scratch home as the next step expects it.
        var dup = WorkLibrary.Duplicate(home, again, "TOOL TEST COPY");
        List("renamed the second, duplicated it");
        // Line breaks and doubled spaces are folded so the file prints on one line, cut at 200
        // characters.
        var copyJson = File.ReadAllText(Path.Combine(dup.MoveFolder, "move.json")).ReplaceLineEndings(" ").Replace("  ", "");
        Console.WriteLine("  move.json of the copy: " + (copyJson.Length > 200 ? copyJson.Substring(0, 200) + " …" : copyJson));
        WorkLibrary.Delete(again);
        List("deleted the renamed one");

        // Export: one game's move packed into a .zip.
        Directory.CreateDirectory(exportDir);
        var zipPath = Path.Combine(exportDir, ModExport.DefaultFileName(first));
        Console.WriteLine("export: " + (Alrovio.App.Services.ModExport.Export(first, zipPath, "testauthor", "1", "step 1's self-test") ?? "done"));
        using (var z = System.IO.Compression.ZipFile.OpenRead(zipPath))
        {
            Console.WriteLine($"  zip ({new FileInfo(zipPath).Length} bytes): " + string.Join(", ", z.Entries.Select(e => e.FullName)));
            using var r = new StreamReader(z.GetEntry("mod.json")!.Open());
            Console.WriteLine("  its mod.json: " + r.ReadToEnd().ReplaceLineEndings(" ").Replace("  ", ""));
        }

        // Pack the first work back and compare it with the game's move record and clips.
        var packed = Alrovio.Core.MoveFormat.MovePack.Pack(first.MoveFolder, endings, null);
        // Fields 0-27 are compared with the base move, leaving out field 24.
        var changed = Enumerable.Range(0, 28).Where(f => f != 24 && packed.Record[f] != game.Moves[record][f]).ToList();
        Console.WriteLine($"packed back: type {packed.Type}, {packed.Roles.Count} animations; move fields that differ from the base (0-27, not the switches): {(changed.Count == 0 ? "none" : string.Join(", ", changed))}");
        for (int i = 0; i < packed.Roles.Count; i++)
            Console.WriteLine($"  {packed.Roles[i].Role}: bytes equal to the game's clip: {packed.Roles[i].Data.AsSpan().SequenceEqual(game.ClipBytes(game.Moves[record][28] + i))}");
        return 0;
    }


    static int SoundTest(string gameDir)
    {
        // One real game's voices through the real output: fire each kind of game sound and print what the player made.
        var lib = Alrovio.Core.Sound.SoundLibrary.Open(Game.Open(gameDir));
        using var player = new SoundPlayer { Master = 0.8f };
        var voice = lib.Voice(0);   // Briggs
        var banks = lib.MatchBanks([voice, lib.Voice(9)], Alrovio.Core.Sound.Floor.Mat);
        // A fixed seed makes the engine choose the same samples every run, so reports can be
        // compared.
        var rng = new Random(3);
        foreach (var (ev, args) in new[] { (0x09, new[] { 400, 1 }), (0x00, new[] { 1, 3 }),
                                     (0x0D, new[] { 2, voice.GruntSet }), (0x06, new[] { 2, 1 }) })
        {
            var plays = lib.Engine.Run(ev, args, banks, rng).ToList();
            foreach (var p in plays)
            {
                var s = p.Bank.Sample(p.Sample);
                if (s != null) player.Play(s, p.Pitch, p.Volume, p.Pan);
            }
            Console.WriteLine($"event 0x{ev:X2}: {plays.Count} voice(s)");
            // The pause lets each event sound before the next one fires.
            Thread.Sleep(600);
        }

        // The last pause lets the tail play out before the report is read.
        Thread.Sleep(800);
        Console.WriteLine(player.Report());
        return 0;
    }

    static int SoundMix(string gameDir, string outWav)
    {
        // A real wrestler's voice through the mixer and into a WAV, for an actual loudness reading.
        var lib = Alrovio.Core.Sound.SoundLibrary.Open(Game.Open(gameDir));
        // The mix is pulled by the Read calls below, one buffer at a time.
        var player = new SoundPlayer { Offline = true, Master = 0.8f };
        var voice = lib.Voice(0);
        var banks = lib.MatchBanks([voice, lib.Voice(9)], Alrovio.Core.Sound.Floor.Mat);
        var rng = new Random(3);
        // A short script of game sound events, each at its own time in seconds.
        var script = new[] { (0.0, 0x09, new[] { 400, 1 }), (0.3, 0x0B, new[] { 3 }), (0.6, 0x00, new[] { 1, 3 }),
                             (0.6, 0x0D, new[] { 2, voice.GruntSet }), (0.9, 0x06, new[] { 2, 1 }),
                             (1.4, 0x3A, new int[] { }) };
        int rate = player.WaveFormat.SampleRate;
        var all = new List<float>();
        var buf = new float[1024];
        int next = 0;
        // The buffer holds interleaved stereo, two floats per frame, so 3 s is rate * 2 * 3
        // floats. At 44100 Hz that is 264,600. The check runs before each read, so the total can
        // overshoot by up to one buffer of 1024 floats.
        while (all.Count < rate * 2 * 3)   // 3 s
        {
            // Elapsed seconds are floats so far / 2 channels / rate. For example, 88,200 floats at
            // 44100 Hz is 1.0 s.
            double t = all.Count / 2.0 / rate;
            // Events fire at the first buffer boundary at or after their time, so timing moves in
            // steps of 512 frames, about 11.6 ms at 44100 Hz. Several events with the same time,
            // such as the two at 0.6 s, start in the same read.
            while (next < script.Length && script[next].Item1 <= t)
            {
                foreach (var p in lib.Engine.Run(script[next].Item2, script[next].Item3, banks, rng))
                {
                    var s = p.Bank.Sample(p.Sample);
                    if (s != null) player.Play(s, p.Pitch, p.Volume, p.Pan);
                }
                next++;
            }
            player.Read(buf, 0, buf.Length);
            all.AddRange(buf);
        }

        using (var f = System.IO.File.Create(outWav))
        using (var w = new BinaryWriter(f))
        {
            // This is a canonical 44-byte PCM header: format 1, 2 channels, 16 bits. The RIFF size
            // is 36 plus the data bytes, and each float becomes 2 bytes, so data is all.Count * 2.
            w.Write("RIFF"u8); w.Write(36 + all.Count * 2); w.Write("WAVEfmt "u8); w.Write(16);
            // Byte rate is rate * 4 and block align is 4, because one stereo frame is 2 channels
            // of 2 bytes.
            w.Write((short)1); w.Write((short)2); w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
            w.Write("data"u8); w.Write(all.Count * 2);
            // Float samples in -1..1 are scaled to the signed 16-bit range.
            foreach (var x in all) w.Write((short)(x * 32767));
        }
        // rate floats are rate / 2 stereo frames, which is half a second. Six windows cover the 3
        // s written. Level is the RMS of the window and peak is its largest absolute sample.
        for (int b = 0; b < 6; b++)
        {
            var second = all.Skip(b * rate).Take(rate).ToList();
            Console.WriteLine($"{b * 0.5:0.0}-{b * 0.5 + 0.5:0.0} s: level {Math.Sqrt(second.Average(x => x * x)):0.000}, peak {second.Max(Math.Abs):0.00}");
        }

        Console.WriteLine($"wrote {outWav}: {all.Count / 2.0 / rate:0.0} s, Briggs's grunts {voice.GruntBank}, specials {voice.SpecialBank}, banks {string.Join(", ", banks.Select(b => b.Name))}");
        return 0;
    }

    /// <summary>The thread pool as a context that stays current in what it runs, so a continuation there can schedule
    /// the next on it (TaskScheduler.FromCurrentSynchronizationContext).</summary>
    sealed class PoolContext : SynchronizationContext
    {
        /// <summary>
        /// Each queued callback sets this context as current on its pool thread. A continuation
        /// scheduled with TaskScheduler.FromCurrentSynchronizationContext inside it then finds a
        /// context and posts back here. The finally clears it again, so the pool thread does not
        /// carry the context into unrelated work items.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => ThreadPool.QueueUserWorkItem(_ =>
        {
            SetSynchronizationContext(this);
            try { d(state); } finally { SetSynchronizationContext(null); }
        });
        /// <summary>
        /// The context has no fields, so one instance can stand in for every copy.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>
    /// Any first argument that starts with "--" mutes sound, including a flag no branch recognises.
    /// Only --soundtest, --soundplay and --project keep it. With no arguments, or a first argument
    /// without "--", the desktop app starts with sound on.
    /// </summary>
    public static bool Silent(string[] args) =>
        // A harness run is silent, bar the sound harnesses and --project.
        args.Length > 0 && args[0].StartsWith("--", StringComparison.Ordinal)
        && args[0] is not ("--soundtest" or "--soundplay" or "--project");

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    // ---- renders the real shell headlessly and writes a PNG --------------------------------------
    static void Shot(string page, string path, int width, int height)
    {
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .SetupWithoutStarting();

        var vm = new Alrovio.App.ViewModels.MainViewModel(ToolHome.Find());
        var sample = vm.ShowSampleAsync(page);      // fire the (possibly async) load before pump

        var win = new Alrovio.App.Views.MainWindow { DataContext = vm, Width = width, Height = height };
        win.Show();

        // Run the dispatcher until the loaded data has arrived (or a short budget runs out).
        for (int i = 0; i < 600 && !sample.IsCompleted; i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        // Which choosers and panels the run asked to have open.
        var choose = Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHOOSER");
        // ALROVIO_SHOT_CHOOSER drives several of the flags below. "startfrom" sets both
        // soundListOpen and startFromOpen, so the sound set picker is opened with "startfrom"
        // first and the start-from picker after it.
        bool chooserWasOpen = choose is "model" or "profile";
        bool chooserIsArena = choose is "arenamodel" or "ring" or "flyin" or "sounds";
        bool lightsFrom = Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHOOSER") == "lightsfrom";
        bool colourWasOpen = Environment.GetEnvironmentVariable("ALROVIO_SHOT_COPY") is { Length: > 0}
            || Environment.GetEnvironmentVariable("ALROVIO_SHOT_SCROLL") is { Length: > 0};
        bool startFromOpen = Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHOOSER") == "startfrom";
        bool soundListOpen = Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHOOSER") is "crowd" or "arena" or "flex"
            or "startfrom";
        // Checks are shown on the arena's editor and the fly-in editor.
        bool checksWereOpen = Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHECKS") == "1";

        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_MENU") == "project")
        {
            // The Project menu - open it the way a click does, so the shot shows the menu under the right button.
            for (int i = 0; i < 40; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win); }
            foreach (var view in win.GetVisualDescendants().OfType<Alrovio.App.Views.ProjectsView>().ToList())
                view.ShotMenu();
        }

        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_MOUSE") == "flyin")
        {
            // Drag in the fly-in editor's camera view, undo it, click its timeline at frame 100, and drag again.
            var ed = vm.FlyInEditor;
            if (ed != null)
            {
                void Settle()
                {
                    for (int i = 0; i < 20; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win); }
                }
                Settle();
                var camera = win.GetVisualDescendants().OfType<Alrovio.App.Views.ArenaView>().First(v => v.CameraEditor != null);
                var ruler = win.GetVisualDescendants().OfType<Alrovio.App.Views.FlyInTimelineView>().First();

                void ShowMouse(string what) => Console.WriteLine($"{what}: frame {ed.Frame}, keys {string.Join(" ", ed.Camera.Keys.Select(k => k.Frame))}, "
                    + $"tried {ed.HasPendingShot}, key 0 eye {ed.Camera.Keys[0].Eye}, line \"{ed.CameraLine}\"");
                Avalonia.Point Point(Avalonia.Visual v, double x, double y)
                {
                    // When the two visuals share no tree the point is used as given.
                    return v.TranslatePoint(new Avalonia.Point(x, y), win) ?? new Avalonia.Point(x, y);
                }

                void Drag(Avalonia.Visual v, Avalonia.Point from, Avalonia.Point to)
                {
                    Avalonia.Headless.HeadlessWindowExtensions.MouseMove(win, from);
                    Avalonia.Headless.HeadlessWindowExtensions.MouseDown(win, from, Avalonia.Input.MouseButton.Left);
                    // The moves in between go out with the left button held, so the view sees a
                    // drag and not a click.
                    for (int i = 1; i <= 5; i++) Avalonia.Headless.HeadlessWindowExtensions.MouseMove(win, from + (to - from) * (i / 5.0), Avalonia.Input.RawInputModifiers.LeftMouseButton);
                    Avalonia.Headless.HeadlessWindowExtensions.MouseUp(win, to, Avalonia.Input.MouseButton.Left);
                    Settle();
                }
                ShowMouse("opened");

                Drag(camera, Point(camera, 300, 300), Point(camera, 360, 300));
                ShowMouse("dragged in the view");

                ed.UndoCommand.Execute(null);   // remove the shot
                Settle();

                // A click on the timeline ruler at frame 100.
                double clickX = 80 + (ruler.Bounds.Width - 96) * 100 / ed.Camera.Frames;
                var at = Point(ruler, clickX, 37);
                Avalonia.Headless.HeadlessWindowExtensions.MouseMove(win, at);
                Avalonia.Headless.HeadlessWindowExtensions.MouseDown(win, at, Avalonia.Input.MouseButton.Left);
                Avalonia.Headless.HeadlessWindowExtensions.MouseUp(win, at, Avalonia.Input.MouseButton.Left);
                Settle();
                ShowMouse("clicked the timeline at 100");
                Drag(camera, Point(camera, 300, 300), Point(camera, 360, 300));
                ShowMouse("dragged in the view");
            }
        }

        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_MOUSE") == "colour")
        {
            // Click light 2's swatch, drag its colour wheel and brightness bar, then undo both.
            var ed = vm.ArenaEditor;
            if (ed != null)
            {
                void Settle()
                {
                    for (int i = 0; i < 20; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win); }
                }
                Avalonia.Point Point(Avalonia.Visual v, double x, double y)
                {
                    return v.TranslatePoint(new Avalonia.Point(x, y), win) ?? new Avalonia.Point(x, y);
                }

                void Drag(Avalonia.Point from, Avalonia.Point to)
                {
                    Avalonia.Headless.HeadlessWindowExtensions.MouseMove(win, from);
                    Avalonia.Headless.HeadlessWindowExtensions.MouseDown(win, from, Avalonia.Input.MouseButton.Left);
                    // Six moves in between with the left button held, so the wheel and bar follow
                    // a drag.
                    for (int i = 1; i <= 6; i++) Avalonia.Headless.HeadlessWindowExtensions.MouseMove(win, from + (to - from) * (i / 6.0), Avalonia.Input.RawInputModifiers.LeftMouseButton);
                    Avalonia.Headless.HeadlessWindowExtensions.MouseUp(win, to, Avalonia.Input.MouseButton.Left);
                    Settle();
                }
                void Click(Avalonia.Point at)
                {
                    Avalonia.Headless.HeadlessWindowExtensions.MouseMove(win, at);
                    Avalonia.Headless.HeadlessWindowExtensions.MouseDown(win, at, Avalonia.Input.MouseButton.Left);
                    Avalonia.Headless.HeadlessWindowExtensions.MouseUp(win, at, Avalonia.Input.MouseButton.Left);
                    Settle();
                }
                // Light 2 is index 1.
                Vec3 ColourNow() => ed.LightsNow.Sets[0].Slots[1].Keys[0].Colour;
                Settle();
                var swatches = win.GetVisualDescendants().OfType<Avalonia.Controls.Button>()
                    .Where(b => b.Classes.Contains("swatch")).ToList();
                Click(Point(swatches[1], swatches[1].Bounds.Width / 2, swatches[1].Bounds.Height / 2));
                Console.WriteLine($"light 2's swatch clicked: open {ed.LightRows[1].ColourOpen}, the colour {ColourNow()}");

                var wheel = win.GetVisualDescendants().OfType<Alrovio.App.Views.ColourWheel>().First();
                var scroll = win.GetVisualDescendants().OfType<Alrovio.App.Views.BrightnessBar>().First();
                var light = ed.LightRows[1].ColourEdit;
                // A hue of 2/3 of a turn is 240 degrees, which is blue.
                var onK = wheel.PointOf(2.0 / 3, 0.9);
                Drag(Point(wheel, wheel.Bounds.Width / 2, wheel.Bounds.Height / 2), Point(wheel, onK.X, onK.Y));
                Console.WriteLine($"the wheel dragged to blue: hue {light.Hue:0.000}, saturation {light.Saturation:0.000}, the colour {ColourNow()}, R G B {light.R} {light.G} {light.B}");
                Drag(Point(scroll, scroll.XOf(light.Brightness), 21), Point(scroll, scroll.XOf(129), 21));
                Console.WriteLine($"Brightness dragged to the mark: {light.Brightness} ({light.BrightnessText}), the colour {ColourNow()}");
                // The first undo takes back the brightness drag. The second takes back the wheel
                // drag, after which nothing is left to save.
                ed.UndoCommand.Execute(null);
                Settle();
                Console.WriteLine($"Undo: {ColourNow()}, the wheel still open {ed.LightRows[1].ColourOpen}");
                ed.UndoCommand.Execute(null);
                Settle();
                Console.WriteLine($"Undo: {ColourNow()}, nothing to save {!ed.Dirty}");
            }
        }

        // Open the preview pickers.
        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHOOSER") == "preview")
        {
            foreach (var a in win.GetVisualDescendants().OfType<Alrovio.App.Views.AnimationsView>().ToList()) a.ShotPreviewPicker();
            foreach (var f in win.GetVisualDescendants().OfType<Alrovio.App.Views.FlyInsView>().ToList()) f.ShotOverPicker();
            for (int i = 0; i < 60; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
        }

        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICKER") == "1" || chooserWasOpen || chooserIsArena
            || checksWereOpen || soundListOpen || colourWasOpen || lightsFrom || startFromOpen)
        {
            for (int i = 0; i < 40; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win); }
            // When the flag is off the list is empty and the loop does nothing.
            foreach (var ar in lightsFrom ? win.GetVisualDescendants().OfType<Alrovio.App.Views.ArenaEditorView>().ToList()
                              : new List<Alrovio.App.Views.ArenaEditorView>())
                ar.ShotLightsFrom();
            foreach (var ar in colourWasOpen ? win.GetVisualDescendants().OfType<Alrovio.App.Views.ArenaEditorView>().ToList()
                              : new List<Alrovio.App.Views.ArenaEditorView>())
                ar.ShotLights();
            foreach (var sv in soundListOpen ? win.GetVisualDescendants().OfType<Alrovio.App.Views.SoundSetEditorView>().ToList()
                              : new List<Alrovio.App.Views.SoundSetEditorView>())
            {
                var task = sv.ShotPicker(Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHOOSER")!);
                // Each view gets at most 200 × 10 ms = 2 s.
                for (int w = 0; w < 200 && !task.IsCompleted; w++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
            }
            if (startFromOpen)
            {
                foreach (var ed in win.GetVisualDescendants().OfType<Alrovio.App.Views.FlyInEditorView>().ToList())
                {
                    var task = ed.ShotStartFrom();
                    for (int w = 0; w < 200 && !task.IsCompleted; w++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
                }
            }
            else if (checksWereOpen) {
                foreach (var ar in win.GetVisualDescendants().OfType<Alrovio.App.Views.ArenaEditorView>().ToList()) ar.ShotChecks();
                foreach (var ed in win.GetVisualDescendants().OfType<Alrovio.App.Views.FlyInEditorView>().ToList()) ed.ShotChecks();
            }
            else if (chooserIsArena) {
                foreach (var ar in win.GetVisualDescendants().OfType<Alrovio.App.Views.ArenaEditorView>().ToList()) ar.ShotPicker(Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHOOSER")!);
                // While a new arena is being created, show its model list too.
                if (vm.Arenas.Creating)
                    foreach (var anv in win.GetVisualDescendants().OfType<Alrovio.App.Views.ArenasView>().ToList()) anv.ShotModels();
            }
            else if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHOOSER") == "model" || chooserWasOpen)
                foreach (var v in win.GetVisualDescendants().OfType<Alrovio.App.Views.RosterEditorView>().ToList())
                    v.ShotPicker(Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHOOSER") == "profile");
            else
                foreach (var v in win.GetVisualDescendants().OfType<Alrovio.App.Views.RosterView>().ToList())
                    v.ShotPicker();
            // The preview's load is asynchronous (one file, rendered); keep pumping frames until it finishes or the budget runs out.
            int waits = 0;
            // At most 300 × 20 ms = 6 s.
            while (waits++ < 300 && (vm.RosterEditor?.ProfilePicker.LoadingText.Length > 0 || vm.Roster.ProfilePicker.LoadingText.Length > 0)) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); }

            // ALROVIO_SHOT_PICKERCLICK=n clicks the n-th row of the open picker with a real pointer press.
            if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICKERCLICK"), out int clickAt))
            {
                for (int i = 0; i < 30; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win); }
                var rowsC = win.GetVisualDescendants().OfType<Avalonia.Controls.Button>()
                    .Where(b => b.Classes.Contains("pickitem") && b.IsEffectivelyVisible && b.Bounds.Height > 0).ToList();
                Console.WriteLine($"the picker lists {rowsC.Count} profiles on screen");
                // The index starts at 0. A value past the visible rows prints the count and clicks
                // nothing.
                if (clickAt < rowsC.Count)
                {
                    var row = rowsC[clickAt];
                    if (row.TranslatePoint(new Avalonia.Point(row.Bounds.Width / 2, row.Bounds.Height / 2), win) is { } c)
                    {
                        Avalonia.Headless.HeadlessWindowExtensions.MouseMove(win, c);
                        Avalonia.Headless.HeadlessWindowExtensions.MouseDown(win, c, Avalonia.Input.MouseButton.Left);
                        Avalonia.Headless.HeadlessWindowExtensions.MouseUp(win, c, Avalonia.Input.MouseButton.Left);
                        for (int i = 0; i < 30; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
                        if (vm.RosterEditor is { } ed && chooserWasOpen)
                        {
                            // Wait until the attire has been saved again.
                            for (int i = 0; i < 300 && ed.Item.Saved < DateTime.Now.AddSeconds(-5); i++)
                            {
                                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                                Thread.Sleep(20);
                            }
                            var a0 = ed.Item.Attires[0];
                            Console.WriteLine($"clicked: attire 1 is now profile {RosterLibrary.Profile(vm.Home, a0.Profile)?.Name} ({a0.Profile}), model {a0.Model ?? "none"}; {vm.Message}");
                        }
                        else
                        {
                            Console.WriteLine($"clicked: picked {vm.Roster.PickedText}, the name {vm.Roster.DialogName}, problem \"{vm.Roster.NameProblem}\", Create {(vm.Roster.CanCreate ? "on" : "off")}");
                        }
                        // ALROVIO_SHOT_CREATE=1 goes on and presses Create.
                        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_CREATE") == "1")
                        {
                            var creating = vm.Roster.ConfirmCommand.ExecuteAsync(null);
                            // Budget: 1500 × 10 ms = 15 s.
                            for (int i = 0; i < 1500 && !creating.IsCompleted; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
                            // The newest item by Saved is taken to be the one Create just made.
                            var made = RosterLibrary.List(vm.Home).OrderByDescending(x => x.Saved).First();
                            var profile = RosterLibrary.Profile(vm.Home, made.Attires[0].Profile);
                            Console.WriteLine($"created: {made.Name} in the tool, {made.GameName} in the game; attire 1's profile {profile?.Name} ({profile?.Source}); {vm.Message}");
                        }
                    }
                }
            }
        }
        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICKER") == "madefor")
        {
            // ShotMadeFor is the share panel's own method. Wait for its list to load, then open it.
            for (int i = 0; i < 300 && (i < 20 || vm.Share.MadeForPicker.LoadingText.Length > 0); i++)
            { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win); }
            foreach (var v in win.GetVisualDescendants().OfType<Alrovio.App.Views.ShareDialog>().ToList()) v.ShotMadeFor();
        }

        // ALROVIO_SHOT_PICK=n opens the editor sections that hold slot n, then shows the move picker for it.
        if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICK"), out int pick))
        {
            foreach (var e in win.GetVisualDescendants().OfType<Alrovio.App.Views.WrestlerEditorView>().ToList())
                if (e.DataContext is Alrovio.App.ViewModels.WrestlerEditorViewModel vme)
                    foreach (var sec in vme.Sections.Where(s => s.Rows.OfType<Alrovio.App.ViewModels.SlotRow>().Any(r => r.Slot == pick)))
                        sec.IsOpen = true;
            for (int i = 0; i < 40; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win); }
            foreach (var e in win.GetVisualDescendants().OfType<Alrovio.App.Views.WrestlerEditorView>().ToList()) e.ShotPick(pick);

            // ALROVIO_SHOT_PICKCLICK=n then clicks the n-th row of that picker, a press through the real button.
            if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICKCLICK"), out int clickAt))
            {
                for (int i = 0; i < 30; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win); }
                var rows = win.GetVisualDescendants().OfType<Avalonia.Controls.Button>()
                    .Where(b => b.Classes.Contains("pickitem") && b.IsEffectivelyVisible && b.Bounds.Height > 0).ToList();
                Console.WriteLine($"the picker lists {rows.Count} moves on screen; slot {pick} was {vm.WrestlerEditor?.Document["moveset"]?[pick.ToString()]}");
                if (clickAt < rows.Count)
                {
                    var row = rows[clickAt];
                    if (row.TranslatePoint(new Avalonia.Point(row.Bounds.Width / 2, row.Bounds.Height / 2), win) is { } c)
                    {
                        // The name is taken before the press, so the report names the row that was
                        // clicked.
                        string? sub = (row.DataContext as ViewModels.PickItem)?.Name;
                        Avalonia.Headless.HeadlessWindowExtensions.MouseMove(win, c);
                        Avalonia.Headless.HeadlessWindowExtensions.MouseDown(win, c, Avalonia.Input.MouseButton.Left);
                        Avalonia.Headless.HeadlessWindowExtensions.MouseUp(win, c, Avalonia.Input.MouseButton.Left);
                        for (int i = 0; i < 30; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
                        Console.WriteLine($"clicked {sub}: slot {pick} is now {vm.WrestlerEditor?.Document["moveset"]?[pick.ToString()]}");
                    }
                }
            }
        }

        // Let the window settle, then wait for the game reads and the model picker to finish before the capture.
        for (int i = 0; i < 40; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win); }
        {
            int reads = 0;
            // At most 500 × 20 ms = 10 s.
            while (reads < 500 && (vm.GameReadsPending > 0 || vm.RosterEditor?.ModelPicker.LoadingText.Length > 0))
            {
                Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(20);
                Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win);
                reads++;
            }
            for (int i = 0; i < 20; i++)
            {
                Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10);
                Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win);
            }
        }
        // Hover a point (ALROVIO_SHOT_HOVER=x,y) or press on one (ALROVIO_SHOT_PRESS=x,y) before the capture.
        var hover = Environment.GetEnvironmentVariable("ALROVIO_SHOT_HOVER");
        // Needs exactly two comma-separated numbers in window coordinates. Anything else is
        // ignored.
        if (hover is { Length: > 0 } && hover.Split(',') is [var hx, var hy] && double.TryParse(hx, out var px) && double.TryParse(hy, out var py))
        {
            Avalonia.Headless.HeadlessWindowExtensions.MouseMove(win, new Avalonia.Point(px, py));
            for (int i = 0; i < 10; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win); }
        }
        var press = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PRESS");
        if (press is { Length: > 0 } && press.Split(',') is [var qx, var qy] && double.TryParse(qx, out var rx) && double.TryParse(qy, out var ry))
        {
            var at = new Avalonia.Point(rx, ry);
            Avalonia.Headless.HeadlessWindowExtensions.MouseMove(win, at);
            // The button is pressed but never released, so the capture shows the pressed state.
            Avalonia.Headless.HeadlessWindowExtensions.MouseDown(win, at, Avalonia.Input.MouseButton.Left);
            for (int i = 0; i < 10; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(win); }
        }

        // When no frame is captured, nothing is written.
        win.CaptureRenderedFrame()?.Save(path);
        Console.WriteLine($"shot {page} -> {path}");
    }
}
