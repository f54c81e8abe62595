/*
 * Round-trips a project through a shared zip with ProjectShare. PlanExport and Export write the
 * zip; OpenImport stages its contents and returns a plan or a fault message; Import or Discard
 * then finishes with that plan. Export and Import give null on success and a message otherwise.
 */
using System.IO.Compression;
using VendettaSettings.Services;

namespace VendettaSettings.Tests;

public class ShareTests
{
    [Fact]
    public void An_exported_project_imports_under_a_free_name_with_its_own_mods_and_saves()
    {
        var folder = Stand.Folder(built: true);
        var sample = Projects.List(folder).Single(p => p.Name == "Sample");
        // A save in the project's saves folder, so the export with saves carries it along.
        Directory.CreateDirectory(Path.Combine(sample.SavesPath, "BASLUS-20639GAMEDATA"));
        File.WriteAllText(Path.Combine(sample.SavesPath, "BASLUS-20639GAMEDATA", "save.bin"), "a save");
        var zip = Path.Combine(Stand.Temp(), "Sample.zip");
        Assert.Null(ProjectShare.Export(ProjectShare.PlanExport(folder, sample), saves: true, zip));

        var (plan, fault) = ProjectShare.OpenImport(folder, zip);
        Assert.Null(fault);
        Assert.True(plan!.HasSaves);
        Assert.Equal("sample-mod", plan.Mods.Single().Mod.FolderName);
        // The original name is taken, so Import is refused until it is given a free name.
        Assert.Equal("A project has that name already.", ProjectShare.Import(folder, plan, "Sample", useSaves: true));
        Assert.Null(ProjectShare.Import(folder, plan, "Sample 2", useSaves: true));

        var copy = Projects.List(folder).Single(p => p.Name == "Sample 2");
        Assert.Equal(["sample-mod"], copy.Mods);
        Assert.True(copy.HasSave);
        Assert.Equal("1.0", ProjectMods.List(folder, "Sample 2").Single().Version);
        // A finished import removes the folder it staged the zip in.
        Assert.False(Directory.Exists(plan.Staged));
    }

    [Fact]
    public void A_zip_that_climbs_out_stays_in_its_folder_and_a_mods_zip_is_refused()
    {
        var folder = Stand.Folder(built: false);
        var dir = Stand.Temp();
        var climbed = $"climbed-{Guid.NewGuid():N}.txt";
        var odd = Path.Combine(dir, "odd.zip");
        using (var z = ZipFile.Open(odd, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("project.json").Open())) w.Write("{\"name\":\"Bad/Name:\",\"mods\":[\"Gone\"]}");
            // Extracted as named, an entry starting with ../ would land beside the staging folder;
            // the assert checks that spot stays empty.
            using (var w = new StreamWriter(z.CreateEntry("../" + climbed).Open())) w.Write("never written");
        }
        var (plan, _) = ProjectShare.OpenImport(folder, odd);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(plan!.Staged)!, climbed)));
        // Characters a name can't hold are dropped, so Bad/Name: becomes Bad Name, and mods the
        // game lacks are listed as missing.
        Assert.Equal("Bad Name", plan.Name);
        Assert.Equal(["Gone"], plan.Missing);
        // Discard ends an import that is never carried out.
        ProjectShare.Discard(plan);

        var mod = Path.Combine(dir, "mod.zip");
        using (var z = ZipFile.Open(mod, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("a mod/mod.json").Open())) w.Write("{\"name\":\"A mod\"}");
        // A zip holding a mod's folder with mod.json is refused, and the message points to the mod
        // kit.
        Assert.Equal((null, "That's a mod, not a shared project: add it to a project with the mod kit."), ProjectShare.OpenImport(folder, mod));
    }
}
