/*
 * Runs a console self-test of the roster against the tool folder, printing an "ok" or "FAIL" line
 * for each check and turning the failure count into an exit code. It adds a model and a render
 * from the given files, makes a wrestler from the first profile and points its attires at them,
 * then duplicates, renames and deletes wrestlers, profiles, models and pictures. After each rename
 * it reads the wrestler back to see that its attires follow the new folder or key, then renames
 * back. Later steps lean on the names and the wrestler left by earlier ones, so the order matters.
 */
using System;
using System.IO;
using System.Linq;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core.Model;

namespace Alrovio.App;

/// <summary>
/// A check of the roster: a wrestler made with a model and a render, each added
/// from a file; the rename and duplicate of the wrestler, and the deletes of his
/// parts; and the rename and duplicate of the profile, the model and the picture
/// themselves, each rename reaching back over the wrestlers' attires.
///
/// It writes into the tool's folder, so point ALROVIO_HOME at a scratch one first.
/// </summary>
internal static class RosterTest
{
    /// <summary>
    /// Returns 2 when ALROVIO_HOME is unset, 1 when there is no profile or any check failed, and 0
    /// when all pass; with clean set, the wrestler, model and render it added are deleted at the
    /// end.
    /// </summary>
    public static int Run(string modelFile, string pngFile, bool clean)
    {
        var env = Environment.GetEnvironmentVariable("ALROVIO_HOME");
        if (string.IsNullOrEmpty(env))
        {
            Console.WriteLine("--selftest-roster writes into the tool's folder: set ALROVIO_HOME to a scratch folder first");
            return 2;
        }

        var home = ToolHome.Find();
        var fails = 0;
        // Check never stops the run: a failure is counted and the later steps still go ahead.
        void Check(bool ok, string what) { Console.WriteLine((ok ? "ok    " : "FAIL  ") + what); if (!ok) fails++; }

        var profiles = WrestlerLibrary.List(home);
        Console.WriteLine("profiles (" + home.Profiles + "): " + string.Join(", ", profiles.Select(p => p.Name)));
        Console.WriteLine("wrestlers (" + home.Roster + "): " +
            string.Join(", ", RosterLibrary.List(home).Select(w => $"{w.Name} [{w.Attires.Count}]")));
        Check(profiles.Count > 0, "there is a profile to start from (copy a tool folder with a wrestler in it)");
        // The FAIL line has already been counted; without a profile nothing else can be built, so
        // the run stops here.
        if (profiles.Count == 0) return 1;
        // The check passes when wrestlers\ does not exist yet; otherwise each folder in it must
        // hold an attires.json.
        Check(!Directory.Exists(home.Roster)
            || Directory.GetDirectories(home.Roster).All(d => File.Exists(Path.Combine(d, "attires.json"))),
            "every folder in wrestlers\\ is a whole wrestler (the old profiles moved out)");

        // Two files: a model, with a skin in a textures folder beside it, and a render.
        ModelItem model = ModelLibrary.Add(home, modelFile);
        Check(Path.GetFileName(ModelLibrary.Find(home, model.FolderName)?.File)
            == Path.GetFileName(modelFile),
            $"model added: models\\{model.FolderName}\\{Path.GetFileName(model.File)}");

        // For a file Bob.xyz this is the folder "Bob textures" beside it; the skin check only runs
        // when that folder is there.
        var beside = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(modelFile))!,
            Path.GetFileNameWithoutExtension(modelFile) + " textures");
        if (Directory.Exists(beside))
            Check(File.Exists(Path.Combine(model.TexturesFolder, "skin.png"))
                && model.BareName == Path.GetFileNameWithoutExtension(modelFile),
                $"named {model.BareName}, its skin from \"{Path.GetFileName(beside)}\" beside the file in its textures folder");

        PictureItem render = PictureLibrary.Add(home, PictureKind.Render, pngFile);
        Check(PictureLibrary.Find(home, render.Key)?.File == render.File,
            $"render added: {render.Key} ({PictureLibrary.Size(render.File)})");

        // Making one: named after the profile, with one attire.
        RosterWrestler w = RosterLibrary.Create(home, profiles[0], "self-test");
        Check(w.GameName == profiles[0].GameName && w.Name.StartsWith(profiles[0].Name) && w.Attires.Count == 1,
            $"made {w.Name} (in the game {w.GameName}) with one attire");

        var parts = w.Attires.ToList();
        // A with expression makes a changed copy, which replaces the first attire rather than
        // altering the list in place.
        parts[0] = parts[0] with { Model = model.FolderName, Render = render.Key };
        // The same value goes in twice, so the read-back check can compare attire 2 with attire 1
        // by equality.
        parts.Add(parts[0]); // a copy: two attires
        // Save's result replaces w so the later steps use what was saved.
        w = RosterLibrary.Save(home, w, parts);

        RosterWrestler back = RosterLibrary.Read(home, w.Folder)!;
        Check(back.Attires.Count == 2 && back.Attires[1] == parts[0]
            && back.Attires[0].Model == model.FolderName && back.Attires[0].Render == render.Key,
            "saved and read back: 2 attires, attire 1's model and render, attire 2 a copy");

        var user = RosterLibrary.WrestlersUsing(home, a => a.Model == model.FolderName);
        // One wrestler uses the model in both attires, so its single entry is expected to end with
        // both attire numbers.
        Check(user.Count == 1 && user[0].EndsWith("· Attires 1, 2"),
            "the model is used by " + string.Join(", ", user));

        // The original's id is asked for before the duplicate, whose own IdOf is then expected to
        // be null.
        RosterMod.IdFor(back, "self-test");
        string free = RosterLibrary.FreeName(home, back.Name);
        // The free name must differ from the original's, and CheckName must give a complaint
        // (non-null) for the name already in use.
        Check(free != back.Name && RosterLibrary.CheckName(home, back.Name) != null,
            $"a free name for the copy: {free} ({back.Name} is taken)");

        RosterWrestler copy = RosterLibrary.Duplicate(home, back, free);
        Check(copy.Folder != back.Folder && copy.Attires.SequenceEqual(back.Attires)
            && RosterMod.IdOf(copy) == null && copy.Name == free && copy.GameName == back.GameName,
            $"duplicated: {copy.Name} in the tool, {copy.GameName} in the game, the same attires, no mod id of its own yet");

        RosterWrestler renamed = RosterLibrary.Rename(home, copy, free + " X");
        Check(renamed.Name == free + " X" && renamed.FolderName == free + " X"
            && !Directory.Exists(copy.Folder) && renamed.Attires.SequenceEqual(copy.Attires),
            $"renamed: {renamed.Name}, its folder follows (wrestlers\\{renamed.FolderName})");
        // The copy's old folder is gone after the rename, so the renamed one is what gets deleted
        // below.
        copy = renamed;

        var used = RosterLibrary.WrestlersUsing(home, a => a.Model == model.FolderName);
        // Two wrestlers now: the original and the renamed copy, both with the model in their
        // attires.
        Check(used.Count == 2, "the model is used by 2 wrestlers now: " + string.Join(" | ", used));

        // A profile on its own: no complaint about a missing profile, and its id
        // ends in "-profile".
        RosterWrestler profileOnly = RosterMod.ForProfile(profiles[0]);
        Check(RosterMod.Problems(home, profileOnly, Array.Empty<string>()).All(p => !p.Contains("no profile"))
            && RosterMod.IdFor(profileOnly, "self-test").EndsWith("-profile"),
            "a profile on its own: id " + RosterMod.IdOf(profileOnly));

        // The copy goes before the profile rename, so only the original wrestler's attires are
        // checked after it.
        RosterLibrary.Delete(copy);

        // Renaming the profile the wrestler came from: the folder under profiles\
        // follows its name, and the wrestler's attires follow the folder.
        string oldFolder = profiles[0].FolderName;
        WrestlerItem renamedProfile = WrestlerLibrary.Rename(home, profiles[0], profiles[0].Name + " R");
        // The new folder is expected to be the SafeName of the new name, and the old folder must
        // be gone.
        Check(renamedProfile.FolderName == ModExport.SafeName(profiles[0].Name + " R")
            && !Directory.Exists(Path.Combine(home.Profiles, oldFolder))
            && RosterLibrary.Read(home, back.Folder)!.Attires.All(a => a.Profile == renamedProfile.FolderName),
            $"a profile renamed: profiles\\{renamedProfile.FolderName}, the wrestler's attires follow it");
        WrestlerItem restored = WrestlerLibrary.Rename(home, renamedProfile, profiles[0].Name);
        Check(restored.FolderName == oldFolder
            && RosterLibrary.Read(home, back.Folder)!.Attires.All(a => a.Profile == oldFolder),
            $"and back: profiles\\{restored.FolderName}");

        // The model.
        string ext = Path.GetExtension(model.File);
        // A free name for the copy; Name carries the extension, so the check adds ext to it.
        string modelFree = ModelLibrary.FreeName(home, model);
        ModelItem modelCopy = ModelLibrary.Duplicate(home, model, modelFree);
        Check(modelCopy.Name == modelFree + ext && modelCopy.Folder != model.Folder
            && File.Exists(model.File) && RosterLibrary.WrestlersUsing(home, a => a.Model == modelCopy.FolderName).Count == 0
            && ModelLibrary.CheckName(home, modelFree, ext) != null,
            $"a model duplicated: models\\{modelCopy.FolderName}\\{Path.GetFileName(modelCopy.File)}, used by nothing, its name taken");
        // The copy is used by nothing, so deleting it leaves the wrestler as it was.
        ModelLibrary.Delete(modelCopy);

        string oldModel = model.FolderName;
        ModelItem renamedModel = ModelLibrary.Rename(home, model, model.BareName + " R");
        Check(renamedModel.Name == model.BareName + " R" + ext && !Directory.Exists(model.Folder)
            && RosterLibrary.Read(home, back.Folder)!.Attires.All(a => a.Model == renamedModel.FolderName),
            $"a model renamed: models\\{renamedModel.FolderName}\\{Path.GetFileName(renamedModel.File)}, the wrestler's attires follow it");
        // The argument still reads the original model's BareName before model is replaced by the
        // renamed-back item.
        model = ModelLibrary.Rename(home, renamedModel, model.BareName);
        Check(model.FolderName == oldModel
            && RosterLibrary.Read(home, back.Folder)!.Attires.All(a => a.Model == oldModel),
            $"and back: models\\{model.FolderName}");

        // The picture.
        PictureItem pictureCopy = PictureLibrary.Duplicate(home, render, PictureLibrary.FreeName(home, render));
        Check(File.Exists(pictureCopy.File) && File.Exists(render.File)
            && RosterLibrary.WrestlersUsing(home, a => a.Render == pictureCopy.Key).Count == 0
            && PictureLibrary.CheckName(home, PictureKind.Render, pictureCopy.BareName) != null,
            $"a picture duplicated: {pictureCopy.Key}, used by nothing, its name taken");
        // As with the model, the picture copy is removed at once and only the rename is kept until
        // it is undone.
        PictureLibrary.Delete(pictureCopy);

        string oldRender = render.Key;
        PictureItem renamedRender = PictureLibrary.Rename(home, render, render.BareName + " R");
        Check(!File.Exists(render.File)
            && RosterLibrary.Read(home, back.Folder)!.Attires.All(a => a.Render == renamedRender.Key),
            $"a picture renamed: {renamedRender.Key}, the wrestler's attires follow it");
        // render is replaced because the file behind the old item moved twice; its key should be
        // the same again.
        render = PictureLibrary.Rename(home, renamedRender, render.BareName);
        Check(render.Key == oldRender
            && RosterLibrary.Read(home, back.Folder)!.Attires.All(a => a.Render == oldRender),
            $"and back: {render.Key}");

        // An unreadable size becomes 0 × 0, which fails the width test below and so expects a
        // warning.
        var (pw, ph) = PictureLibrary.Size(render.File) ?? (0, 0);
        var problem = PictureLibrary.Problem(render);
        // No warning is expected only when the height is twice the width and the width is at least
        // 128: 128 × 256 gives 32768 on both sides and passes; 200 × 300 gives 51200 against 38400
        // and expects a warning.
        Check(pw * 256 == ph * 128 && pw >= 128 ? problem == null : problem != null,
            $"the picture's warning ({pw} × {ph}): {problem ?? "none"}");

        // The model goes through the same loader the viewport uses.
        try
        {
            // A throw from the loader counts as a pass only for a glTF model; for any other format
            // it is a failure.
            WrsModel loaded = ModelTurntable.Load(model.File);
            Check(loaded.Pieces.Count > 0, $"the model reads: {loaded.Pieces.Count} parts");
        }
        catch (Exception ex) { Check(model.IsGltf, "the model reads (glTF waits for a later step): " + ex.Message); }

        // Without clean, the wrestler, model and render stay in the folder for a look by hand.
        if (clean)
        {
            RosterLibrary.Delete(back);
            ModelLibrary.Delete(model);
            PictureLibrary.Delete(render);
            // The items still hold their folder and key after the deletes, so each lookup must now
            // come back null.
            Check(RosterLibrary.Read(home, back.Folder) == null
                && ModelLibrary.Find(home, model.FolderName) == null
                && PictureLibrary.Find(home, render.Key) == null,
                "deleted again");
        }

        // The exit code follows the same count: 0 for none failed, 1 otherwise.
        Console.WriteLine(fails == 0 ? "all ok" : $"{fails} failed");
        return fails == 0 ? 0 : 1;
    }
}
