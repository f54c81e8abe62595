/*
 * Runs a console scenario that checks the arena model slot and the model library through the live
 * view models, printing "ok" or "FAIL" for each check and a final count. It copies the RING arena
 * and its model, opens the copy in the editor, then picks, undoes and saves a model. It then
 * deletes the scratch model from the Models page, reopens the arena to see the fix line, and
 * creates a new arena through the Pick flow. Each check reads the state the previous command left,
 * so the steps must stay in this order; the finally block removes whatever scratch items remain.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

/// <summary>
/// The arena page's model slot and project-wide model library (ARENA_MODELS.md), through the real view models
/// against a throwaway copy of the real install. It covers the picker with its Undo and the save, the Models page
/// with its used-by and delete with the double check, the checks' fix line once no model is left, and Create new
/// with the Pick account behind it.
/// </summary>
public static class ArenaModelsTest
{
    public static async Task RunAsync(MainViewModel main)
    {
        int fails = 0;
        // Records one check and counts failures in the captured fails counter, so a failed check
        // does not stop the later ones.
        void Step(bool ok, string what)
        {
            Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
            if (!ok)
            {
                fails++;
            }
        }

        ArenaItem ring = ArenaLibrary.List(main.Home).FirstOrDefault(a => a.Name == "RING");
        // Without RING or its model the run prints a single failure and returns before any scratch
        // copy exists, so nothing needs cleaning up and no final count is printed.
        if (ring is null || ring.ModelItem is null)
        {
            Console.WriteLine("FAIL  the scratch folder needs RING on a model");
            return;
        }

        ArenaModelItem ringModel = ring.ModelItem;
        // The test edits only these copies, so the RING arena and its model are left as they were.
        ArenaItem arena = ArenaLibrary.Duplicate(main.Home, ring, ArenaLibrary.FreeName(main.Home, "MODEL TEST"));
        ArenaModelItem other = ArenaModelLibrary.Duplicate(main.Home, ringModel, "Model test");
        // Stays null unless Create new produces an arena; the cleanup skips null entries.
        ArenaItem extra = null;
        try
        {
            main.OpenArena(arena);
            ArenaEditorViewModel page = main.ArenaEditor;
            Step(page.ModelName == ringModel.Name && page.ModelLine.Contains("also used by")
                 && page.ModelLine.Contains("RING") && page.MadeFromTag == "made from DEF JAM" && !page.Dirty,
                $"opened: {page.ModelName} · {page.ModelLine} ({page.MadeFromTag})");

            page.ShowModelsCommand.Execute(null);
            var choices = page.ModelPicker.Items.Where(c => c.IsChoice).ToList();
            // The current model is expected to carry "now" on the right, and the add row is
            // checked through HasAdd and AddText rather than among the choices.
            Step(choices.Any(c => c.Name == ringModel.Name && c.Right == "now")
                 && choices.Any(c => c.Name == other.Name)
                 && page.ModelPicker.HasAdd && page.ModelPicker.AddText == "Add a model file…",
                $"the picker: {string.Join(", ", choices.Select(c => c.Name + (c.Right.Length > 0 ? " (" + c.Right + ")" : "")))}, " +
                $"then {page.ModelPicker.AddText}");
            page.ModelPicker.Choose(choices.First(c => c.Name == other.Name));
            Step(page.ModelName == other.Name && page.Parts.Model == other.FolderName
                 && page.Dirty && page.ChecksOk, $"picked {page.ModelName}: unsaved, the checks OK");
            // The change comes back too, with no save needed (ARENA_MODELS.md).
            page.UndoCommand.Execute(null);
            Step(page.ModelName == ringModel.Name && !page.Dirty, "Undo: Ring.arena again, nothing to save");
            // Picks the other model again after Undo so that the save below writes it.
            page.ModelPicker.Choose(page.ModelPicker.Items.First(c => c.IsChoice && c.Name == other.Name));

            page.SaveCommand.Execute(null);
            // Reads the arena back from its folder, so the check sees what Save wrote to disk and
            // not just the page state.
            Step(ArenaLibrary.Read(page.Item.Folder).Parts.Model == other.FolderName && !page.Dirty,
                "saved on the other model");
            page.BackCommand.Execute(null);

            // The Models page: the used-by, then a delete.
            main.ShowArenaModelsCommand.Execute(null);
            ArenaModelsViewModel models = main.ArenaModels;
            models.Selected = models.Rows.First(r => r.Item.FolderName == other.FolderName);
            // Exactly one used-by group is expected, naming only the scratch arena, because it is
            // the only arena moved onto this model.
            Step(models.UsedBy.Count == 1 && models.UsedBy[0].Names.SequenceEqual(new[] { arena.Name })
                 && models.Selected.Line.StartsWith("game format · made from DEF JAM"),
                $"the Models page: {models.Selected.Name} · {models.Selected.Line}, " +
                $"used by {string.Join(", ", models.UsedBy[0].Names)}");
            models.AskDeleteCommand.Execute(null);
            Step(models.DeleteAsked && models.DeleteText == arena.Name + " uses it: it is left with no model.",
                $"Delete asked: {models.DeleteText}");
            models.ConfirmDeleteCommand.Execute(null);
            // After the confirm, the arena on disk must report no model, the library must no
            // longer find the model, and its row must be gone from the page.
            ArenaItem afterDelete = ArenaLibrary.Read(arena.Folder);
            Step(!afterDelete.HasModel && ArenaModelLibrary.Find(main.Home, other.FolderName) is null
                 && !models.Rows.Any(r => r.Item.FolderName == other.FolderName),
                $"deleted: {arena.Name} has no model");
            // Reopens from the freshly read item so that the editor starts with the missing model.
            main.OpenArena(afterDelete);
            page = main.ArenaEditor;
            Step(page.ModelName == "No model" && page.MadeFromTag == "no model" && !page.HasModel
                 && page.ChecksFix && page.FixChecks.Any(c => c.Text == "Model: " + arena.Name
                     + " has none, so the game would leave it out: pick one."),
                $"opened again: {page.ModelName}, {page.MadeFromTag}; {page.ChecksText}: " +
                $"{page.FixChecks.FirstOrDefault()?.Text}");
            page.BackCommand.Execute(null);

            // Create new with the Pick account behind it (UX_RULES.md, the new-file dialogs).
            main.Arenas.CreateNewCommand.Execute(null);
            // Nothing is picked yet, so Create is expected to stay unavailable; picking RING's
            // model should then suggest a name starting with RING.
            Step(!main.Arenas.CanCreate && main.Arenas.PickedModelName == "Pick a model",
                 "Create new opened: nothing picked, Create waits");
            main.Arenas.ShowModelsCommand.Execute(null);
            main.Arenas.ModelPicker.Choose(
                main.Arenas.ModelPicker.Items.First(c => c.IsChoice && c.Name == ringModel.Name));
            Step(main.Arenas.PickedModelName == ringModel.Name
                 && main.Arenas.DialogName.StartsWith("RING") && main.Arenas.CanCreate,
                $"picked {main.Arenas.PickedModelName}: named {main.Arenas.DialogName}");
            // Replaces the suggested name so the created arena can be found by its prefix below
            // and cleaned up.
            main.Arenas.DialogName = ArenaLibrary.FreeName(main.Home, "MODEL TEST NEW");
            main.Arenas.ConfirmCommand.Execute(null);
            extra = ArenaLibrary.List(main.Home).FirstOrDefault(a => a.Name.StartsWith("MODEL TEST NEW"));
            Step(extra is not null && extra.Parts.Model == ringModel.FolderName
                 && main.ArenaEditor?.Item.Folder == extra.Folder,
                $"created {extra?.Name} on {extra?.ModelFile}, opened");
            // The null check covers the case where creating did not open an editor.
            main.ArenaEditor?.BackCommand.Execute(null);
        }
        catch (Exception e)
        {
            // An exception ends the remaining steps and counts as a single failure.
            Console.WriteLine($"FAIL  {e}");
            fails++;
        }
        finally
        {
            // The scratch arena is read afresh because its model changed during the run; each item
            // is deleted only if its folder still exists.
            foreach (ArenaItem item in new[] { ArenaLibrary.Read(arena.Folder), extra })
            {
                if (item is not null && Directory.Exists(item.Folder))
                {
                    ArenaLibrary.Delete(item);
                }
            }
            // The delete may already have taken the scratch model with it.
            ArenaModelItem kept = ArenaModelLibrary.Find(main.Home, other.FolderName);
            if (kept is not null)
            {
                ArenaModelLibrary.Delete(main.Home, kept);
            }
        }

        // Nothing above is awaited; this keeps the method async without any delay.
        await Task.CompletedTask;
        Console.WriteLine(fails == 0 ? "arena models: all ok" : $"arena models: {fails} failed");
    }
}
