using System.IO.Compression;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

/// <summary>
/// `alrovio --menu-theme DIR` -- what the shell does to the menu themes: the Create row's new-template dialog's result
/// (the game's own menus, readable, named, copied on), Duplicate and Rename, and a theme folder's mod.json from Export
/// (a picture mod of category Menus with the menus object, the screens laid out and the stock tags over the game's), and
/// Add from the project's detail view (onOrder gained the theme's id, project.json's order saved in it, the id and
/// name on the copy; `Project`, the window's active project, is pointed at the selftest project so the copy lands, then
/// pointed back). DIR's menus folder (the .alrovio's) copied under a name that cannot collide.
/// Needs a recomp folder found; removes the themes it makes, the project at the fixed project name is made anew
/// and left for a game run.
/// </summary>
public static class MenuThemeTest
{
    public const string ProjectName = "menus-kit-selftest";

    public static int Run(string themeFolder)
    {
        var fails = 0;

        // A failed check is counted and printed, and the run goes on, so one failure never hides
        // the ones after it.
        void Check(bool ok, string what) { Console.WriteLine((ok ? "ok    " : "FAIL  ") + what); if (!ok) fails++; }

        var vm = new MainViewModel(ToolHome.Find());
        if (vm.Link is null) { Console.WriteLine("FAIL  not linked to the recomp"); return 1; }
        var home = vm.Home!;
        var projectFolder = Path.Combine(ProjectSaver.RootOf(vm.Link), ProjectName);
        var made = new List<MenuThemeItem>();
        try
        {
            // The project is deleted and made anew each run, so the Add checks start from a
            // project holding no mods.
            if (Directory.Exists(projectFolder)) Directory.Delete(projectFolder, true);
            Directory.CreateDirectory(Path.Combine(projectFolder, "saves", "mc0"));
            Directory.CreateDirectory(Path.Combine(projectFolder, "saves", "mc1"));
            // An empty mods list means after both Adds the order must hold exactly the two themes.
            File.WriteAllText(Path.Combine(projectFolder, "project.json"),
                "{\n  \"format\": 1,\n  \"name\": \"" + ProjectName + "\",\n  \"mods\": []\n}\n");
            // Create new, then filled in with DIR's theme's files so what its screens say is what the game reads.
            var created = MenuThemeLibrary.Create(home, MenuThemeLibrary.FreeName(home, "SELFTEST"), null);
            made.Add(created);
            // A theme that was just created changes no screen and keeps the game's layout.
            Check(created.ScreensChanged == 0 && !created.WideBackdrop && created.Layout == "game",
                $"Create new: {created.Name}, {created.ScreensChanged} screens changed, layout {created.Layout}");
            foreach (var file in Directory.EnumerateFiles(Path.Combine(themeFolder, "menus"), "*", SearchOption.AllDirectories))
            {
                // Paths stay relative to DIR's menus folder, so screen subfolders land at the same
                // place in the theme.
                var to = Path.Combine(created.MenusFolder, Path.GetRelativePath(Path.Combine(themeFolder, "menus"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(file, to, true);
            }
            // Re-read after the copy; made[0] is replaced too so the list holds the item as it now
            // reads.
            created = MenuThemeLibrary.Touch(created);
            made[0] = created;
            var changes = string.Join(", ", created.ChangesByScreen.OrderBy(c => c.Key).Select(c => $"{c.Key} {c.Value}"));
            Check(created.ScreensChanged > 0 && created.WideBackdrop && created.Problem.Length == 0,
                $"its changes read back: 16:9 {created.WideBackdrop}, {created.ScreensChanged} screens ({changes})");
            var copy = MenuThemeLibrary.Duplicate(home, created, MenuThemeLibrary.FreeName(home, created.Name));
            made.Add(copy);
            int CountFiles(string d) => Directory.Exists(d) ? Directory.GetFiles(d, "*", SearchOption.AllDirectories).Length : 0;
            Check(CountFiles(copy.MenusFolder) == CountFiles(created.MenusFolder) && copy.ScreensChanged == created.ScreensChanged,
                $"Duplicate: {copy.Name}, {CountFiles(copy.MenusFolder)} files like {created.Name}'s");
            // CheckName gives a message back when the name is taken; null would mean it was free.
            Check(MenuThemeLibrary.CheckName(home, created.Name, null) is not null, $"a second {created.Name} refused: {MenuThemeLibrary.CheckName(home, created.Name, null)}");
            copy = MenuThemeLibrary.Rename(copy, MenuThemeLibrary.FreeName(home, "SELFTEST COPY"));
            // Rename moves the folder, so the entry is swapped and the cleanup deletes the folder
            // that now exists.
            made[1] = copy;
            Check(Path.GetFileName(copy.Folder) == ModExport.SafeName(copy.Name) && copy.ScreensChanged == created.ScreensChanged,
                $"Rename: {copy.Name} in the folder {Path.GetFileName(copy.Folder)}");

            // A fresh Guid keeps runs from colliding on the temp zip, which is deleted once read.
            var at = Path.Combine(Path.GetTempPath(), $"menus-selftest-{Guid.NewGuid():N}.zip");
            var error = vm.Share.ExportNow(created, at, "1.0");
            Check(error is null && File.Exists(at), $"Export: {at} {error}");
            if (error is null)
            {
                using (var z = ZipFile.OpenRead(at))
                {
                    var json = JsonNode.Parse(new StreamReader(z.GetEntry("mod.json")!.Open()).ReadToEnd())!.AsObject();
                    var block = json["menus"]?.AsObject();
                    var screens = block?["screens"]?.AsObject().Select(s => s.Key).ToList() ?? new List<string>();
                    Check(json["category"]?.GetValue<string>() == "Menus" && block is not null && block["format"]?.GetValue<int>() == 1
                          && block["shared"]?.GetValue<string>() == "menus/shared.json",
                        $"the zip's mod.json: {json["name"]}, id {json["id"]}, format {block?["format"]}, screens {string.Join(" ", screens)}");
                    // The extra entry is mod.json; anything more or fewer means the export added
                    // or lost a file.
                    Check(z.Entries.Count == CountFiles(created.MenusFolder) + 1,
                        $"the zip holds {z.Entries.Count} files (mod.json and the theme's {CountFiles(created.MenusFolder)})");
                    Check(screens.All(s => z.GetEntry($"menus/{s}/screen.json") is not null), "every screen it names is in it");
                }
                File.Delete(at);
            }

            // Add from the project's detail view: pointed at the selftest project the way the window points Project at
            // what you opened, the dialog's reading, the drop (onOrder, then the order), and the copy now in it.
            vm.Project = ProjectName;
            vm.AddMenuTheme.Open(created);
            vm.AddMenuTheme.ConfirmCommand.Execute(null);
            Check(vm.AddMenuTheme.Error.Length == 0, $"Add {created.Name}: {vm.Message} {vm.AddMenuTheme.Error}");
            vm.AddMenuTheme.Open(copy);
            var listed = string.Join(" / ", vm.AddMenuTheme.Themes.Select(t => t.Name + (t.HasTag ? $" ({t.Tag})" : "")));
            // The copy is not in the project yet, so it is listed after the theme already added,
            // at index 1.
            Check(vm.AddMenuTheme.Themes.Count == 2 && vm.AddMenuTheme.Themes[1].IsThis, $"Add {copy.Name}: the list before {listed}");
            // Dragging it to index 0 puts it first, and the order check below expects the later
            // entry to win.
            vm.AddMenuTheme.Move(vm.AddMenuTheme.Themes[1], 0);
            vm.AddMenuTheme.ConfirmCommand.Execute(null);
            Check(vm.AddMenuTheme.Error.Length == 0, $"Add {copy.Name} dragged first: {vm.Message} {vm.AddMenuTheme.Error}");
            var project = ProjectSaver.Find(vm.Link, ProjectName)!;
            var order = ProjectPlaces.OnInOrder(project).Select(c => c.Name).ToList();
            Check(order.SequenceEqual(new[] { copy.Name, created.Name }), $"project.json's order: {string.Join(" / ", order)} ({copy.Name} first, so {created.Name} wins)");
            vm.AddMenuTheme.Open(created);
            // A theme already in the project is tagged "here now"; Cancel then leaves the project
            // as it was.
            Check(vm.AddMenuTheme.Themes.FirstOrDefault(t => t.IsThis)?.Tag == "here now", $"Add {created.Name} again: " + string.Join(" / ", vm.AddMenuTheme.Themes.Select(t => t.Name + (t.HasTag ? $" ({t.Tag})" : ""))));
            vm.AddMenuTheme.CancelCommand.Execute(null);
            var got = MenuThemeLibrary.Lines(vm.Link, MenuThemeLibrary.IdOf(created));
            // Only the selftest project should list this theme's id.
            Check(got.SequenceEqual(new[] { ProjectName }), $"{created.Name} in: {string.Join(", ", got)}");

            // The copy the game carries: mod.json's version and menus block, shared.json the tables.
            var installed = ProjectSaver.Copies(project).First(c => c.Id == MenuThemeLibrary.IdOf(created));
            var carried = JsonNode.Parse(File.ReadAllText(Path.Combine(installed.Folder, "mod.json")))!.AsObject();
            Check(carried["menus"] is JsonObject && File.Exists(Path.Combine(installed.Folder, "menus", "shared.json")),
                $"the project's copy: {installed.FolderName}, version {carried["version"]}");
        }
        catch (Exception ex) { Console.WriteLine($"FAIL  {ex}"); fails++; }
        finally
        {
            // Only the themes made here are removed; the project stays. Rename or a failed step
            // can leave an entry whose folder is gone.
            foreach (var theme in made)
                if (Directory.Exists(theme.Folder)) MenuThemeLibrary.Delete(theme);
        }
        Console.WriteLine(fails == 0 ? "all ok; the project menus-kit-selftest is left for a game run" : $"{fails} failed");
        return fails == 0 ? 0 : 1;
    }
}
