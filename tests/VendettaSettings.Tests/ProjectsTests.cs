/*
 * Drives the projects page through its commands and checks the results on disk. Each command opens
 * a dialog, its fields are then set, and ConfirmCommand carries it out, so the order is command,
 * fields, confirm. The settings file records the current project, which follows each new, rename
 * and delete. Name checks and a project's problem list are tested straight on the Projects and
 * ProjectCheck services, against a game folder made by Stand.Folder.
 */
using VendettaSettings.Services;
using VendettaSettings.ViewModels;

namespace VendettaSettings.Tests;

public class ProjectsTests
{
    [Fact]
    public void New_with_a_copied_save_then_copy_rename_delete_and_open_in_the_mod_kit()
    {
        var folder = Stand.Folder(built: true);
        var projects = new ProjectsViewModel(folder, readOnly: false, () => false, _ => { });

        projects.NewCommand.Execute(null);
        projects.DialogName = "Mine";
        projects.CopySave = true;
        projects.SaveSource = projects.SaveSources.First(s => s.Key == "");
        projects.NewPicturePath = Path.Combine(Stand.Repo, "003_VendettaSettings", "Assets", "icon.png");   // as the picker leaves it
        projects.ConfirmCommand.Execute(null);
        Assert.Equal("Mine", GameSettings.LoadProject(folder.SettingsPath));
        var mine = Projects.List(folder).Single(p => p.Name == "Mine");
        Assert.True(mine.HasSave);
        // The picked picture is copied into the project's own folder as picture.png, not kept at
        // the picker's path.
        Assert.Equal(Path.Combine(mine.Folder, "picture.png"), mine.Picture);

        // Confirming a copy without typing a name gives the old name plus " copy", and the copy
        // becomes the selected Key.
        projects.CopyCommand.Execute(null);
        projects.ConfirmCommand.Execute(null);
        Assert.Equal("Mine copy", projects.Key);
        projects.RenameCommand.Execute(null);
        // The new name differs only in case, which CheckName lets through when it is the same
        // project being renamed; project.json's name follows too.
        projects.DialogName = "MINE COPY";
        projects.ConfirmCommand.Execute(null);
        Assert.Equal("MINE COPY", GameSettings.LoadProject(folder.SettingsPath));
        Assert.Contains("\"name\": \"MINE COPY\"", File.ReadAllText(Path.Combine(Projects.FolderOf(folder, "MINE COPY"), "project.json")));

        // Deleting the current project removes its folder and clears the project recorded in the
        // settings.
        projects.DeleteCommand.Execute(null);
        projects.ConfirmCommand.Execute(null);
        Assert.False(Directory.Exists(Projects.FolderOf(folder, "MINE COPY")));
        Assert.Equal("", GameSettings.LoadProject(folder.SettingsPath));

        // TMPDIR is pointed at a scratch folder so that the mod kit named in mod-kit.txt writes
        // its log where the test can find it.
        var log = Path.Combine(Stand.Temp(), "mod-kit-stub.log");
        Environment.SetEnvironmentVariable("TMPDIR", Path.GetDirectoryName(log));
        File.WriteAllText(Path.Combine(folder.Data, "mod-kit.txt"), Path.Combine(Stand.Repo, "stubs", "game-exe", "mod-kit"));
        new ModsViewModel(folder, _ => { }).OpenModKitOn("Mine");
        Environment.SetEnvironmentVariable("TMPDIR", null);
        // The kit runs as its own process, so the test waits up to 100 × 50 ms, about 5 s, for its
        // log.
        for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(50);
        Assert.EndsWith("mod kit opened: --project Mine", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void A_name_Windows_refuses_or_another_project_holds_in_any_case_is_refused()
    {
        var folder = Stand.Folder(built: true);
        Assert.Equal("A name can't hold any of \\ / : * ? \" < > |", Projects.CheckName(folder, "a:b", null));
        Assert.Equal("Windows keeps that name for itself.", Projects.CheckName(folder, "COM1", null));
        Assert.Equal("A project has that name already.", Projects.CheckName(folder, "sample", null));
        // A clash that differs only in case is ignored when the clashing project is the one being
        // renamed.
        Assert.Null(Projects.CheckName(folder, "sample", renaming: "Sample"));
    }

    [Fact]
    public void A_projects_problems_name_what_is_missing_or_not_in_the_game()
    {
        // The built folder's "Needs fixing" project is expected to give exactly these three kinds,
        // in this order.
        var problems = ProjectCheck.Problems(Stand.Folder(built: true), "Needs fixing").Select(p => p.Kind);
        Assert.Equal([ProblemKind.NotInstalled, ProblemKind.NoSuchWrestler, ProblemKind.NoSuchArena], problems);
    }
}
