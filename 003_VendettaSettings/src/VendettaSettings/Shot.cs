using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using VendettaSettings.Services;
using VendettaSettings.ViewModels;
using VendettaSettings.Views;

namespace VendettaSettings;

/// <summary>
/// Headless commands: a picture of one page, and self-tests that print what the program does.
/// </summary>
internal static class Shot
{
    /// <summary>
    /// Draws one page of the main window without a display, to a png.
    /// </summary>
    public static void Render(string page, string path, int width, int height)
    {
        // UseHeadlessDrawing is off so Skia really draws, and the captured frame has the page's
        // pixels in it.
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .SetupWithoutStarting();

        var folder = GameFolder.Find();
        // The model is read-only, so taking a picture leaves the folder's files as they were.
        var vm = new MainViewModel(folder, readOnly: true);
        vm.ShowPage(page);

        var window = new MainWindow { DataContext = vm, Width = width, Height = height };
        window.Show();

        // A few frames, so the layout settles and the page is on screen when drawn.
        for (int i = 0; i < 6; i++)
        {
            // RunJobs runs the queued bindings and layout, and each capture renders a frame with
            // what they changed.
            Dispatcher.UIThread.RunJobs();
            window.CaptureRenderedFrame();
        }
        var bitmap = window.CaptureRenderedFrame();
        // When no frame comes back, no file is written, yet the line below still reports the shot.
        bitmap?.Save(path);
        Console.WriteLine($"shot {page} -> {path}");
    }

    /// <summary>
    /// Goes through the projects page's actions on the folder's real file and prints what
    /// it does: what the page shows, what it leaves, and what Play will be handed. It
    /// reads, writes and deletes folders, so it only goes on a scratch copy of the folder
    /// (VENDETTA_ROOT); the game itself is not started, and nothing opens a window.
    /// </summary>
    public static void SelfTestProjects()
    {
        // This only checks that the variable is set, not that it names a copy.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VENDETTA_ROOT")))
        {
            Console.WriteLine("--selftest-projects makes and deletes projects: set VENDETTA_ROOT to a scratch copy of the folder first");
            return;
        }

        var folder = GameFolder.Find();
        var projects = new ProjectsViewModel(folder, readOnly: false, () => false, text => Console.WriteLine($"  says: {text}"));

        void Show(string what)
        {
            Console.WriteLine(
                $"{what}: " +
                $"picked '{projects.Key}', settings [play] project = '{GameSettings.LoadProject(folder.SettingsPath)}'");
            foreach (var c in projects.Choices)
                Console.WriteLine($"  {(c == projects.Selected ? ">" : " ")} {c.Name} | {c.Line} | {c.SaveLine} | mods: {string.Join(", ", c.Mods)}");
        }

        void Try(string name)
        {
            projects.DialogName = name;
            projects.ConfirmCommand.Execute(null);
            Console.WriteLine($"  '{name}': {(projects.DialogError.Length > 0 ? $"refused: {projects.DialogError}" : "done")}");
        }

        Show("start");

        projects.NewCommand.Execute(null);
        Console.WriteLine($"new project, the name offered: '{projects.DialogName}'");
        // These names run against the one New dialog, and each should be refused. They are an
        // empty name, a leading space, a slash, a trailing dot, the original game's name, a device
        // name, and 61 characters.
        foreach (var bad in new[] { "", " lead", "a/b", "dot.", "Original game", "con", new string('x', 61) })
            Try(bad);
        Try("Test A");
        Show("after New (empty card)");

        projects.NewCommand.Execute(null);
        projects.CopySave = true;
        // The key "" is the original game, as with PlayArguments("") below.
        projects.SaveSource = projects.SaveSources.First(s => s.Key == "");
        // This name differs from Test A only in case.
        Try("test a");
        Try("Test B");
        Show("after New (the original game's save copied)");
        // This lists what was copied onto Test B's card mc0.
        Console.WriteLine($"  Test B's card: {string.Join(", ", Directory.GetFileSystemEntries(Path.Combine(Projects.FolderOf(folder, "Test B"), "saves", "mc0")).Select(Path.GetFileName))}");

        projects.CopyCommand.Execute(null);
        Console.WriteLine($"copy, the name offered: '{projects.DialogName}'");
        // The offered name is accepted as it stands.
        Try(projects.DialogName);
        Show("after Copy");

        projects.RenameCommand.Execute(null);
        // Test A is taken, so the first rename should be refused before Test C is tried.
        Try("Test A");
        Try("Test C");
        projects.RenameCommand.Execute(null);
        // This rename changes only the letters' case.
        Try("test c");
        Show("after Rename (and a rename of the case alone)");
        Console.WriteLine($"  project.json: {File.ReadAllText(Path.Combine(Projects.FolderOf(folder, "test c"), "project.json")).Replace("\n", " ")}");

        projects.Selected = projects.Choices.First(c => c.Key == "Test A");
        // Delete goes through the dialog, so it needs the confirm as well.
        projects.DeleteCommand.Execute(null);
        projects.ConfirmCommand.Execute(null);
        Show("after Delete of Test A");

        Console.WriteLine($"play arguments for test c: {folder.PlayArguments("test c")}");
        Console.WriteLine($"play arguments for the original game: {folder.PlayArguments("")}");
    }

    /// <summary>
    /// Checks which mod kit the mods page finds: the kit beside the game first, over a note
    /// naming another; without one, the note's kit while it exists; otherwise none. It works
    /// in a temporary folder, which it deletes afterwards.
    /// </summary>
    public static void SelfTestModKit()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // The process id keeps two runs from sharing, and deleting, one folder.
        string top = Path.Combine(Path.GetTempPath(), $"vendetta-selftest-modkit-{Environment.ProcessId}");
        int failed = 0;
        try
        {
            Directory.CreateDirectory(top);
            string other = Path.Combine(top, "another kit", "alrovio.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(other)!);
            // The file is empty; the checks compare only paths.
            File.WriteAllText(other, "");

            string stray = Make("install with a stray note", shipped: true, note: other);
            Check("the kit beside the game, over a note naming another kit", stray, Path.Combine(stray, "Mod kit\\alrovio.exe"));
            string install = Make("install without a note", shipped: true, note: null);
            Check("the kit beside the game, no note", install, Path.Combine(install, "Mod kit\\alrovio.exe"));
            string noted = Make("repository with a note", shipped: false, note: other);
            Check("no kit beside the game: the note's kit", noted, other);
            string oldNote = Make("repository with an old note", shipped: false, note: Path.Combine(top, "gone", "alrovio.exe"));
            Check("no kit beside the game, the note's kit gone: none", oldNote, null);
            string neither = Make("neither", shipped: false, note: null);
            Check("neither: none", neither, null);
        }
        finally
        {
            // The variable is cleared so the rest of the process cannot find a deleted folder. A
            // failed delete is ignored so the count still prints.
            Environment.SetEnvironmentVariable("VENDETTA_ROOT", null);
            try { Directory.Delete(top, recursive: true); } catch { }
        }
        Console.WriteLine(failed == 0 ? "all passed" : $"{failed} failed");

        // A folder laid out like the game's, with the kit beside it or not, and a note or not.
        string Make(string name, bool shipped, string? note)
        {
            string root = Path.Combine(top, name);
            Directory.CreateDirectory(Path.Combine(root, "files", "projects"));
            if (shipped)
            {
                Directory.CreateDirectory(Path.Combine(root, "Mod kit"));
                File.WriteAllText(Path.Combine(root, "Mod kit\\alrovio.exe"), "");
            }
            if (note != null)
                File.WriteAllText(Path.Combine(root, "files", "mod-kit.txt"), note + "\n");
            return root;
        }

        void Check(string what, string root, string? expected)
        {
            // Find is called after the variable is set, so each check sees only its own folder.
            Environment.SetEnvironmentVariable("VENDETTA_ROOT", root);
            var mods = new ModsViewModel(GameFolder.Find(), _ => { });
            string? got = mods.ModKit;
            // Paths are compared without regard to case.
            bool ok = string.Equals(got, expected, StringComparison.OrdinalIgnoreCase);
            failed += ok ? 0 : 1;
            Console.WriteLine($"  {(ok ? "ok  " : "FAIL")} {what}: {got ?? "none"}{(ok ? "" : $" (expected {expected ?? "none"})")}");
        }
    }

    /// <summary>
    /// Goes through the share dialogs on the folder's projects: exporting, importing under
    /// the folder's own names, and the way a shared project's copy of a mod keeps its
    /// version apart from the one already in the folder. It reads and writes the folder and
    /// the temporary folder, so it only goes on a scratch copy (VENDETTA_ROOT); nothing opens
    /// a window, and the zips it writes are left in the scratch copy's shared folder for
    /// inspecting.
    /// </summary>
    public static void SelfTestShare(string name)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VENDETTA_ROOT")))
        {
            Console.WriteLine("--selftest-share exports and imports projects: set VENDETTA_ROOT to a scratch copy of the folder first");
            return;
        }

        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var folder = GameFolder.Find();
        var projects = new ProjectsViewModel(folder, readOnly: false, () => false, text => Console.WriteLine($"  says: {text}"));
        string outDir = Path.Combine(folder.Data, "shared");
        Directory.CreateDirectory(outDir);

        void Pick(string key) => projects.Selected = projects.Choices.First(o => o.Key == key);
        void ShowProject(string key)
        {
            string dir = Projects.FolderOf(folder, key);
            // The file is printed on one line, with its indents dropped.
            Console.WriteLine($"  {key}\\project.json: {File.ReadAllText(Path.Combine(dir, "project.json")).ReplaceLineEndings(" ").Replace("  ", "")}");
            Console.WriteLine($"  {key}\\mods: {string.Join(", ", ProjectMods.List(folder, key).Select(s => $"{s.FolderName} (v{(s.Version.Length > 0 ? s.Version : "-")}{(s.Wrestlers.Count > 0 ? $", {s.PlacesSummary}" : "")})"))}");
            Console.WriteLine($"  {key}\\saves: {string.Join(", ", Directory.EnumerateFiles(Path.Combine(dir, "saves"), "*", SearchOption.AllDirectories).Select(u => Path.GetRelativePath(dir, u)))}");
            var row = projects.Choices.FirstOrDefault(by => by.Key == key);
            Console.WriteLine($"  on the Play page: {row?.Line}{row?.ProblemsText}");
        }
        void ShowImport()
        {
            Console.WriteLine($"import dialog: {projects.DialogTitle} | from {Path.GetFileName(projects.ImportFrom)} | name '{projects.DialogName}' | {projects.ImportNameHint}");
            Console.WriteLine($"  {projects.ImportModsHeading}: {string.Join(", ", projects.ImportMods.Select(r => $"{r.Name} {r.Version} ({r.Line})"))}");
            if (projects.ImportHasMissing)
                Console.WriteLine($"  missing: {projects.ImportMissingText}");
            Console.WriteLine($"  saves came with it: {projects.ImportHasSaves}, use them: {projects.ImportUseSaves}");
        }

        string Export(string key, bool saves)
        {
            Pick(key);
            projects.ExportCommand.Execute(null);
            Console.WriteLine($"export dialog: {projects.DialogTitle} | {projects.ExportModsTitle}{projects.ExportModsSize} | {projects.ExportModsList} | saves possible {projects.ExportCanSaves}{(projects.ExportHasMissing ? $" | warning: {projects.ExportMissingText}" : "")} | default {Path.GetFileName(projects.ExportPath)}");
            projects.SetExportPath(Path.Combine(outDir, ProjectShare.DefaultFileName(key)));
            projects.ExportSaves = saves;
            projects.ConfirmCommand.Execute(null);
            using var zip = System.IO.Compression.ZipFile.OpenRead(projects.ExportPath);
            // Move and wrestler files are only counted, to keep the line short.
            Console.WriteLine($"  zip ({new FileInfo(projects.ExportPath).Length} bytes): {string.Join(", ", zip.Entries.Select(kv => kv.FullName).Where(or => !or.Contains("/moves/") && !or.Contains("/wrestlers/")))} + {zip.Entries.Count(sc => sc.FullName.Contains("/moves/") || sc.FullName.Contains("/wrestlers/"))} move / wrestler files");
            return projects.ExportPath;
        }

        // A save to export and bring back.
        string saveDir = Path.Combine(Projects.FolderOf(folder, name), "saves", "mc0", "BASLUS-20639GAMEDATA");
        Directory.CreateDirectory(saveDir);
        File.WriteAllText(Path.Combine(saveDir, "test save.bin"), "a pretend save");
        // The page is reloaded so it sees the save just written.
        projects.Reload(name);
        ShowProject(name);

        Console.WriteLine("\n1. export with its saves");
        string zip = Export(name, true);

        Console.WriteLine("\n2. import it back: the name is taken, so it gets a new one; its own copies of the mods");
        projects.PickImport(zip);
        ShowImport();
        // The newest "Vendetta import *" folder in the temporary folder is taken to be the one
        // PickImport just made. It is found before Confirm, so its removal can be checked
        // afterwards.
        string staged = Directory.GetDirectories(Path.GetTempPath(), "Vendetta import *").OrderByDescending(Directory.GetCreationTimeUtc).First();
        projects.ConfirmCommand.Execute(null);
        Console.WriteLine($"  picked now: '{projects.Key}'; temporary folder gone: {!Directory.Exists(staged)}");
        ShowProject(projects.Key);
        // The imported copy is kept under this key for step 3.
        string lead = projects.Key;

        Console.WriteLine("\n3. the copy changed (a mod's version): the first project keeps its own");
        var mods = ProjectMods.List(folder, lead);
        var first = mods.FirstOrDefault();
        if (first != null)
        {
            // Rewrites the copy's mod.json directly.
            string jsonFile = Path.Combine(first.Folder, "mod.json");
            var json = JsonNode.Parse(File.ReadAllText(jsonFile))!.AsObject();
            json["version"] = "3";
            File.WriteAllText(jsonFile, json.ToJsonString());
            projects.Reload(lead);
            ShowProject(lead);
            ShowProject(name);
        }

        Console.WriteLine("\n4. import without the saves, under another name");
        projects.PickImport(zip);
        // This is set after PickImport has filled the dialog.
        projects.ImportUseSaves = false;
        projects.DialogName = $"Shared {name}";
        projects.ConfirmCommand.Execute(null);
        ShowProject(projects.Key);

        Console.WriteLine("\n5. cancelled: the temporary folder goes");
        projects.PickImport(zip);
        staged = Directory.GetDirectories(Path.GetTempPath(), "Vendetta import *").OrderByDescending(Directory.GetCreationTimeUtc).First();
        projects.CancelCommand.Execute(null);
        Console.WriteLine($"  temporary folder gone: {!Directory.Exists(staged)}");

        Console.WriteLine("\n6. zips that are refused or mistaken");
        string modZip = Path.Combine(outDir, "a mod.zip");
        // CreateFromDirectory throws when the zip already exists, so an earlier run's zip is
        // deleted first.
        if (File.Exists(modZip))
            File.Delete(modZip);
        System.IO.Compression.ZipFile.CreateFromDirectory(ProjectMods.List(folder, name).First().Folder, modZip);
        // Write leaves the line open, so what the page says about the zip follows on it.
        Console.Write("  a mod's zip on Import:");
        projects.PickImport(modZip);
        // Opening the project's zip as a mod should give an error.
        Console.WriteLine($"  the shared project's zip on Install a mod: {ProjectMods.Open(folder, name, zip).Error}");
        string bare = Path.Combine(outDir, "not a project.zip");
        using (var plain = System.IO.Compression.ZipFile.Open(bare, System.IO.Compression.ZipArchiveMode.Create))
            plain.CreateEntry("readme.txt");
        Console.Write("  a zip with neither:");
        projects.PickImport(bare);

        string odd = Path.Combine(outDir, "climbs out.zip");
        using (var made = System.IO.Compression.ZipFile.Open(odd, System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(made.CreateEntry("project.json").Open()))
                w.Write("{\"format\":1,\"name\":\"Bad/Name:\",\"mods\":[\"Nobody's mod\"]}");
            // This entry's path climbs two folders up. The lines below look for its file in the
            // temporary folder and in the folder above it.
            using var slip = new StreamWriter(made.CreateEntry("../../climbed out.txt").Open());
            slip.Write("never written");
        }
        projects.PickImport(odd);
        ShowImport();
        // GetTempPath ends in a separator, so it is trimmed first, or GetDirectoryName would give
        // the temporary folder itself. For example, "C:\Temp\" gives "C:\Temp", while "C:\Temp"
        // gives "C:\".
        int kept = Directory.GetFiles(Path.GetTempPath(), "climbed out.txt").Length
            + Directory.GetFiles(Path.GetDirectoryName(Path.GetTempPath().TrimEnd('\\'))!, "climbed out.txt").Length;
        Console.WriteLine($"  'climbed out.txt' written outside its folder: {kept > 0}");
        projects.ConfirmCommand.Execute(null);
        ShowProject(projects.Key);
    }

    /// <summary>
    /// Goes through the settings page's values against the folder's real file and prints
    /// what the page shows and the file holds. With play, it only starts the game with the
    /// folder's own settings, like the launcher will. It changes and saves the file, so it
    /// only goes on a scratch copy of the folder (VENDETTA_ROOT).
    /// </summary>
    public static void SelfTest(bool play)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VENDETTA_ROOT")))
        {
            Console.WriteLine("--selftest changes and saves settings: set VENDETTA_ROOT to a scratch copy of the folder first");
            return;
        }

        var folder = GameFolder.Find();
        Console.WriteLine(
            $"folder {folder.Root}; game {folder.HasGame}; exe {folder.GameExe ?? "none"}");

        if (play)
        {
            // Play gives null when the game started and a message otherwise; process may still be
            // null.
            Console.WriteLine($"play: {folder.Play(GameSettings.LoadProject(folder.SettingsPath), out var process) ?? $"started (pid {process?.Id})"}");
            return;
        }

        // The file is read before the view model opens it, so WasFullscreen is what the file said
        // beforehand. The mode line printed below is what it says after opening.
        var settings = File.Exists(folder.SettingsPath) ? GameSettings.Load(folder.SettingsPath) : null;
        var vm = new MainViewModel(folder, readOnly: false);
        var page = vm.Settings;
        Console.WriteLine($"loaded: mode {page.ModeIndex}, screen {page.Screen?.Label}, refresh {page.Refresh?.Label}, scale {page.ScaleIndex}");

        // The mode line is shown only when the file said fullscreen before opening.
        if (settings?.WasFullscreen == true)
            Console.WriteLine("the file said fullscreen; on opening it now says: " +
                              (File.ReadLines(folder.SettingsPath).FirstOrDefault(l => l.TrimStart().StartsWith("mode")) ?? "no mode line"));

        // The camera line, in the file.
        string CameraLine() => File.ReadLines(folder.SettingsPath).FirstOrDefault(l => l.TrimStart().StartsWith("camera")) ?? "no camera line";

        page.ModeIndex = 0;
        page.ScaleIndex = 2;
        page.FilterIndex = 2;
        page.Volume = 55;
        page.Reverb = false;
        page.ShapeIndex = 1;
        page.Multitap = false;
        page.Vibration3 = false;
        page.UnlockAll = true;
        page.MatchSpeedIndex = 1;
        page.CustomSpeed = true;
        // This shows the value custom starts from, with the preset at index 1.
        Console.WriteLine($"custom from WWF No Mercy: {page.CustomMatchSpeed} '{page.CustomSpeedText}'");

        // The box: a typed number, then tidied as when the box is left.
        page.CustomSpeedText = "1.1";
        Console.WriteLine($"typed 1.1: {page.CustomMatchSpeed} '{page.CustomSpeedText}'");
        // TidySpeedText does what leaving the box does; before it, the typed text stands as typed.
        page.TidySpeedText();
        Console.WriteLine($"box left: {page.CustomMatchSpeed} '{page.CustomSpeedText}'");
        page.CustomSpeedText = "3";
        page.TidySpeedText();
        Console.WriteLine($"typed 3: {page.CustomMatchSpeed} '{page.CustomSpeedText}'");

        // The slider.
        page.CustomMatchSpeed = 0.86249;
        Console.WriteLine($"slider at 0.86249: {page.CustomMatchSpeed} '{page.CustomSpeedText}'");

        // Custom off and on again.
        page.CustomSpeed = false;
        page.CustomSpeed = true;
        Console.WriteLine($"custom off and on again: {page.CustomMatchSpeed} '{page.CustomSpeedText}'");
        Console.WriteLine($"status: {page.Status}");
        Console.WriteLine($"summary: {page.SummaryWindow} | {page.SummaryPicture} | {page.SummaryPlayers}");

        // A camera picked here; then the camera changed in the file, as the game would, while
        // the page is open, and other values changed here after that.
        page.CameraIndex = 1;
        Console.WriteLine($"camera NO MERCY here: {CameraLine()} | status: {page.Status}");
        // The replace only matches the exact text camera = "nomercy". If the file writes it
        // another way, nothing changes and the lines below show the old camera.
        var staged = File.ReadAllText(folder.SettingsPath).Replace("camera = \"nomercy\"", "camera = \"wk2\"");
        File.WriteAllText(folder.SettingsPath, staged);
        // The page rereads the file, as when the game has written to it.
        page.RereadFile();
        Console.WriteLine($"the game wrote wk2: the page shows camera {page.CameraIndex} | status: {page.Status}");
        page.Volume = 60;
        // The volume is saved after the file was reread. The camera line should still hold the
        // game's wk2, not the page's earlier pick.
        Console.WriteLine($"volume changed here: {CameraLine()} (wk2 kept: {CameraLine().Contains("\"wk2\"")})");
        // This time the file changes without RereadFile, so the next save shows whether the game's
        // value survives a page that has not seen it.
        File.WriteAllText(folder.SettingsPath, File.ReadAllText(folder.SettingsPath).Replace("camera = \"wk2\"", "camera = \"vendetta\""));
        page.Volume = 65;
        Console.WriteLine($"changed in the game, not seen yet, volume changed here: {CameraLine()} (vendetta kept: {CameraLine().Contains("\"vendetta\"")})");

        Console.WriteLine("--- settings.toml now:");
        Console.Write(File.ReadAllText(folder.SettingsPath));
    }

    /// <summary>
    /// Asks for the latest release and, when it is newer than this one, downloads it, puts
    /// it in place and runs the setup to rebuild; a failed rebuild is undone. It fetches a
    /// real release, so it needs the internet, and it changes the folder.
    /// </summary>
    public static async Task<int> SelfTestUpdate()
    {
        var folder = GameFolder.Find();
        Console.WriteLine($"folder {folder.Root}; can update {Updater.CanUpdate(folder)}; this version {Updater.CurrentText}");
        try
        {
            var release = await Updater.CheckAsync();
            Console.WriteLine(release is null ? "no release" : $"latest {release.Version} ({release.ZipSize} bytes, sha256 {release.Sha256 ?? "none"})");
            // The update goes ahead only for a release newer than this one.
            if (release is not null && release.Version > Updater.Current)
            {
                string zip = Updater.ZipPath(folder);
                // Progress is ignored and nothing can cancel the download.
                await Updater.DownloadAsync(release, zip, (_, _) => { }, CancellationToken.None);
                Console.WriteLine("downloaded and checked");

                bool replaced = Updater.Apply(folder, zip, release, _ => { });
                var journal = Updater.LoadJournal(folder);
                // Apply is taken to have left a journal.
                foreach (var entry in journal!.Entries) Console.WriteLine($"  {entry.Kind} {entry.Path}");
                Console.WriteLine($"in place (journal: {journal.State}); this program replaced: {replaced}");

                // The setup's start info has to redirect standard output, or reading
                // StandardOutput throws. The output is read to the end before waiting, so a full
                // pipe cannot hold the setup up.
                using var rebuild = Process.Start(folder.SetupStart()!)!;
                string output = await rebuild.StandardOutput.ReadToEndAsync();
                await rebuild.WaitForExitAsync();
                Console.Write(output);
                // On a failed rebuild the change is rolled back first; the journal is deleted
                // after that.
                if (rebuild.ExitCode == 0) { Updater.Finish(folder); Console.WriteLine("rebuilt: the update is finished"); }
                else { bool restored = Updater.RollBack(folder, journal); Updater.DeleteJournal(folder); Console.WriteLine($"the rebuild failed: undone (this program put back: {restored})"); }
            }
            // This is 0 also when nothing newer was found or the rebuild was undone. Only an
            // UpdateException gives 1, and other exceptions are not caught.
            return 0;
        }
        catch (UpdateException e)
        {
            Console.WriteLine($"stopped ({e.Kind}): {e.Message}");
            return 1;
        }
    }
}
