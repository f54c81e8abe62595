using System.IO.Compression;
using System.Runtime.CompilerServices;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.StandIn;

namespace Alrovio.App.Tests;

/// <summary>The BUILD › Wrestlers area on the stand-in game, through the view models as the window makes them:
/// the roster and its editor, the profiles and their editor, the models and the pictures.</summary>
[Collection("ToolHome")]
public class WrestlersTests
{
    /// <summary>The UI thread the view models live on, as in the window.</summary>
    private static void Ui(Func<Task> body) =>
        Headless.Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>The window's view models over a fresh stand-in recomp and a scratch tool home.</summary>
    private static MainViewModel Window(out string root)
    {
        // The GUID in N form gives each test its own folder, so libraries made by one test never
        // show in another.
        root = Path.Combine(Path.GetTempPath(), "alrovio-wrestlers-" + Guid.NewGuid().ToString("N"));
        StandInGame.Write(Path.Combine(root, "recomp"));
        Environment.SetEnvironmentVariable("ALROVIO_RECOMP", Path.Combine(root, "recomp"));
        Environment.SetEnvironmentVariable("ALROVIO_HOME", Path.Combine(root, "home"));
        return new MainViewModel(ToolHome.Find());
    }

    /// <summary>A profile made from a game record through the Profiles page's dialog; its editor is left open.</summary>
    private static async Task<WrestlerItem> NewProfile(MainViewModel main, string start = "BRIGGS · Attire 1")
    {
        await main.Wrestlers.CreateNewCommand.ExecuteAsync(null);
        main.Wrestlers.PickStartFor(start);
        await main.Wrestlers.ConfirmCommand.ExecuteAsync(null);
        // Confirming opens the new profile's editor and leaves it selected on the Profiles page.
        // The default start gives the name BRIGGS 1 that the tests expect.
        return main.Wrestlers.Selected!.Item;
    }

    /// <summary>A roster wrestler made from one of the profiles through the roster page's dialog; its editor is open.</summary>
    private static async Task<RosterEditorViewModel> NewWrestler(MainViewModel main, string name)
    {
        // In a fresh home the profile made here is the only one, so the first picker item whose
        // value is a WrestlerItem is that profile.
        await NewProfile(main);
        var roster = main.Roster;
        await roster.CreateNewCommand.ExecuteAsync(null);
        roster.PickProfile(roster.ProfilePicker.Items.First(c => c.Value is WrestlerItem));
        roster.DialogName = name;
        await roster.ConfirmCommand.ExecuteAsync(null);
        return main.RosterEditor!;
    }

    private static string ModelFile(string root, MainViewModel main)
    {
        var file = Path.Combine(root, "ring man.wrs");
        File.WriteAllBytes(file, main.Link!.OpenGame().Chunk(0));
        return file;
    }

    private static string PngFile(string root, string name, PictureKind kind)
    {
        // The PNG has the size the game uses for that kind, and every pixel holds the same value.
        var (w, h) = PictureLibrary.GameSize(kind);
        var file = Path.Combine(root, name + ".png");
        // unchecked is needed because the constant is larger than int.MaxValue, and the cast keeps
        // its bits.
        Services.PngFile.Write(file, Enumerable.Repeat(unchecked((int)0xFF336699), w * h).ToArray(), w, h);
        return file;
    }

    // ---- profiles -------------------------------------------------------------------------------

    [Fact]
    public void A_profile_is_made_from_a_game_record_and_opened() => Ui(async () =>
    {
        var main = Window(out _);
        var item = await NewProfile(main);
        Assert.Equal("BRIGGS 1", item.Name);
        Assert.True(File.Exists(item.JsonPath));
        // The height comes from the game record and is written into the saved profile JSON.
        Assert.Equal("6'0\"", (string?)WrestlerLibrary.Load(item)["profile"]!["height"]);
        Assert.Equal(MainViewModel.WrestlerEditorPage, main.PageIndex);
        Assert.Equal(item.Folder, main.WrestlerEditor!.Item.Folder);
    });

    [Fact]
    public void A_profile_is_duplicated_renamed_and_deleted() => Ui(async () =>
    {
        var main = Window(out _);
        await NewProfile(main);
        var page = main.Wrestlers;
        page.AskDuplicateCommand.Execute(null);
        // The duplicate dialog proposes the next free number, BRIGGS 2.
        Assert.Equal("BRIGGS 2", page.DialogName);
        await page.ConfirmCommand.ExecuteAsync(null);
        page.AskRenameCommand.Execute(null);
        page.DialogName = "ROOKIE";
        await page.ConfirmCommand.ExecuteAsync(null);
        // The rename acted on the copy, so the copy is what is selected after the duplicate; the
        // delete that follows then removes ROOKIE.
        Assert.Equal(["BRIGGS 1", "ROOKIE"], page.Rows.Select(r => r.Name).Order());
        page.AskDeleteCommand.Execute(null);
        await page.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(["BRIGGS 1"], WrestlerLibrary.List(main.Home).Select(w => w.Name));
    });

    [Fact]
    public void A_profile_a_wrestler_uses_is_not_deleted() => Ui(async () =>
    {
        var main = Window(out _);
        var editor = await NewWrestler(main, "THE USER");
        var page = main.Wrestlers;
        // The profile is found by the folder name that the wrestler's first attire points at.
        page.Selected = page.Rows.Single(r => r.Item.FolderName == editor.Item.Attires[0].Profile);
        page.AskDeleteCommand.Execute(null);
        // Deletion is blocked: the dialog names the user, Confirm stays disabled, and one using
        // wrestler is listed.
        Assert.Contains("THE USER", page.DeleteUsers);
        Assert.False(page.CanConfirm);
        Assert.Single(page.UsedBy);
    });

    [Fact]
    public void A_profile_is_exported_as_a_mod_zip() => Ui(async () =>
    {
        var main = Window(out var root);
        await NewProfile(main);
        main.Wrestlers.ExportCommand.Execute(null);
        // Export opens the shared dialog in export mode; the zip it writes must hold a mod.json
        // and the profile's wrestler.json.
        Assert.True(main.Share.IsExport);
        main.Share.ExportPath = Path.Combine(root, "briggs.zip");
        await main.Share.ConfirmCommand.ExecuteAsync(null);
        using var zip = ZipFile.OpenRead(Path.Combine(root, "briggs.zip"));
        Assert.Contains(zip.Entries, e => e.Name == "mod.json");
        Assert.Contains(zip.Entries, e => e.Name == "wrestler.json");
    });

    [Fact]
    public void A_profile_is_added_to_a_project() => Ui(async () =>
    {
        var main = Window(out _);
        await NewProfile(main);
        main.Projects.NewProjectCommand.Execute(null);
        main.Projects.NewProjectName = "ONE";
        await main.Projects.ConfirmNewProjectCommand.ExecuteAsync(null);
        await main.Wrestlers.AddToProjectCommand.ExecuteAsync(null);
        Assert.True(main.Projects.InstallOpen);
        Assert.Equal("Add BRIGGS 1 to ONE", main.Projects.InstallTitle);
    });

    // ---- the profile editor ---------------------------------------------------------------------

    [Fact]
    public void The_editor_builds_each_tab() => Ui(async () =>
    {
        var main = Window(out _);
        await NewProfile(main);
        var editor = main.WrestlerEditor!;
        var titles = new List<string>();
        // Tabs 0 to 3 are shown in turn, and each tab's section titles are joined, so the checks
        // below compare the whole layout of each tab.
        foreach (var tab in new[] { 0, 1, 2, 3 })
        {
            editor.Tab = tab;
            titles.Add(string.Join(",", editor.Sections.Select(s => s.Title)));
        }
        Assert.Equal("Names,Height & Weight,Voice", titles[0]);
        Assert.StartsWith("Stats,Attack,Defence,Movement,CPU Control", titles[1]);
        Assert.EndsWith("Running Grabs,Corner Attack", titles[2]);
        Assert.Equal("Combo 1,Combo 2,Combo 3,Combo 4,Combo 5", titles[3]);
    });

    [Fact]
    public void The_checks_name_the_empty_slots_the_game_plays_and_go_once_filled() => Ui(async () =>
    {
        var main = Window(out _);
        await NewProfile(main);
        var editor = main.WrestlerEditor!;
        // A profile made straight from BRIGGS leaves two slots that the game plays empty; filling
        // slots 85 and 96 clears both problems.
        Assert.Equal("Checks: 2 to fix", editor.ChecksText);
        Assert.All(editor.Problems, p => Assert.Contains("has no move", p));
        editor.SetSlotForTest(85, "game move 5 STEP THROUGH THE ROPES");
        editor.SetSlotForTest(96, "game move 6 ARMS UP");
        Assert.True(editor.ChecksOk);
    });

    [Fact]
    public void Looks_like_a_name_the_game_does_not_know_is_a_problem() => Ui(async () =>
    {
        var main = Window(out _);
        await NewProfile(main);
        var editor = main.WrestlerEditor!;
        editor.SetForTest("profile", "based on", "NOBODY");
        Assert.Contains("It looks like NOBODY, who isn't in the game.", editor.Problems);
    });

    [Fact]
    public void A_move_that_does_not_fit_its_slot_is_a_problem() => Ui(async () =>
    {
        var main = Window(out _);
        await NewProfile(main);
        var editor = main.WrestlerEditor!;
        // Waits until the editor's preview has produced a note or a title before the slot is
        // changed.
        await Until(() => editor.PreviewNote.Length > 0 || editor.PreviewTitle.Length > 0);
        // Slot 9 is given a move that doesn't fit it. The returned text reports a change, and the
        // problems say the move doesn't fit.
        var said = editor.SetSlotForTest(9, "game move 6 ARMS UP");
        Assert.Contains("doesn't fit here", string.Join(" | ", editor.Problems));
        Assert.Contains("changed", said);
    });

    [Fact]
    public void A_slots_picker_offers_the_moves_that_fit_it_and_puts_the_one_clicked() => Ui(async () =>
    {
        var main = Window(out _);
        var game = main.Link!.OpenGame();
        // A library move made from game move 0 is the item whose presence is checked in the two
        // pickers.
        var strike = WorkLibrary.CreateFromGame(main.Home, game, new Alrovio.Core.MoveFormat.Catalog(game),
            Alrovio.Core.MoveFormat.Spec.Endings(game), 0, "MY STRIKE");
        await NewProfile(main);
        var editor = main.WrestlerEditor!;
        editor.Tab = 2;
        // Row finds a slot row by its number among the current tab's sections (tab 2).
        SlotRow Row(int slot) => editor.Sections.SelectMany(s => s.Rows).OfType<SlotRow>().Single(r => r.Slot == slot);
        Row(9).OpenPickerCommand.Execute(null);
        // The move is left out of slot 9's picker but offered in slot 46's; picking it there marks
        // the row as yours and changed.
        Assert.DoesNotContain(Row(9).Picker!.Items, i => i.Name == WrestlerLibrary.MoveName(strike));
        Row(46).OpenPickerCommand.Execute(null);
        Row(46).Picker!.Items.Single(i => i.Name == WrestlerLibrary.MoveName(strike)).PickCommand.Execute(null);
        Assert.Equal("yours", Row(46).SourceKind);
        Assert.True(Row(46).Changed);
    });

    [Fact]
    public void Undo_redo_and_save() => Ui(async () =>
    {
        var main = Window(out _);
        var item = await NewProfile(main);
        var editor = main.WrestlerEditor!;
        editor.SetForTest("profile", "full name", "THE NEW NAME");
        Assert.True(editor.Dirty);
        editor.UndoCommand.Execute(null);
        // One undo takes the single edit back, so the editor is clean again; redo and save then
        // write the new name to disk.
        Assert.False(editor.Dirty);
        editor.RedoCommand.Execute(null);
        editor.SaveCommand.Execute(null);
        Assert.False(editor.Dirty);
        Assert.Equal("THE NEW NAME", WrestlerLibrary.Load(item)["profile"]!["full name"]!.GetValue<string>());

        // A letter typed into the feet is taken out, and the height kept is the digits'.
        var height = editor.Sections.SelectMany(s => s.Rows).OfType<HeightRow>().Single();
        height.Feet.Text = "5x";
        // RunJobs lets the text change be handled before the stored height is read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal("5'0\"", editor.Document["profile"]!["height"]!.GetValue<string>());
    });

    [Fact]
    public void Slots_are_copied_from_another_wrestler_and_undone() => Ui(async () =>
    {
        var main = Window(out _);
        await NewProfile(main);
        var editor = main.WrestlerEditor!;
        // Slot 9 is cleared first so that copying SPIDER's moves changes it; the copy covers the
        // whole group that slot 9 belongs to.
        editor.SetSlotForTest(9, "none");
        var said = editor.CopyForTest("SPIDER, attire 1", Alrovio.Core.Wrestlers.MoveSlots.GroupOf(9)!.Title);
        Assert.Contains("will change", said);
        Assert.Equal("game move 148 6 FEET UNDER", editor.Document["moveset"]!["9"]!.GetValue<string>());
        editor.UndoCommand.Execute(null);
        // A single undo takes the whole copy back, leaving slot 9 as none.
        Assert.Equal("none", editor.Document["moveset"]!["9"]!.GetValue<string>());
    });

    [Fact]
    public void A_fight_style_picked_is_stored_as_its_number() => Ui(async () =>
    {
        var main = Window(out _);
        var item = await NewProfile(main);
        var editor = main.WrestlerEditor!;
        editor.Tab = 1;
        var run = editor.Sections.Single(s => s.Title == "Movement").Rows.OfType<ChoiceRow>().Single(r => r.Label == "Run");
        // Choices[3] is stored as the number 3, its index, not its label.
        run.Value = run.Choices[3];
        editor.SaveCommand.Execute(null);
        Assert.Equal(3, WrestlerLibrary.Load(item)["fight"]!["styles"]!["run"]!.GetValue<long>());
        // Changing a style must not add any problem other than the empty-slot ones a fresh profile
        // already has.
        Assert.True(editor.ChecksOk || editor.Problems.All(p => p.Contains("has no move")));
    });

    [Fact]
    public void A_combo_is_made_a_step_picked_and_the_one_step_check_shown() => Ui(async () =>
    {
        var main = Window(out _);
        await NewProfile(main);
        var editor = main.WrestlerEditor!;
        editor.Tab = 1;
        var rows = editor.Sections.Single(s => s.Title == "Movement").Rows.OfType<ChoiceRow>().ToList();
        rows[0].Value = rows[0].Choices[4];
        rows[1].Value = rows[1].Choices[2];
        // After CombosForTest, section 0 is combo 1, the combo the check text below names.
        editor.CombosForTest();
        editor.Sections[0].Add!.Execute(null);
        var step = editor.Sections[0].Rows.OfType<ComboStepRow>().First();
        step.OpenPickerCommand.Execute(null);
        // The move item whose Value is "46" is stored as the integer 46 in the first step of the
        // first combo.
        step.Picker!.Items.First(i => i.IsMove && i.Value == "46").PickCommand.Execute(null);
        Assert.Equal(46, editor.Document["fight"]!["combos"]![0]!["steps"]![0]!.GetValue<int>());
        // Removing the last step leaves a single step, which is a problem; undo brings the step
        // back and the problem goes.
        editor.Sections[0].Rows.OfType<ComboStepRow>().Last().Remove.Execute(null);
        Assert.Contains("Combos: combo 1 has one step: add a step, or clear it", editor.Problems);
        editor.UndoCommand.Execute(null);
        Assert.DoesNotContain(editor.Problems, p => p.StartsWith("Combos"));
    });

    [Fact]
    public void The_preview_plays_the_slot_picked() => Ui(async () =>
    {
        var main = Window(out _);
        await NewProfile(main);
        var editor = main.WrestlerEditor!;
        // The result must be drawn, longer than one picture, and PreviewPicture must end equal to
        // the last argument, 3.
        await editor.ShotPlayAsync("slot:46", 0, 3);
        Assert.Equal("", editor.PreviewNote);
        Assert.NotEmpty(editor.PreviewDrawn!);
        Assert.True(editor.PreviewLength > 1);
        Assert.Equal(3, editor.PreviewPicture);
    });

    // ---- the roster -----------------------------------------------------------------------------

    [Fact]
    public void A_wrestler_is_made_from_a_profile_listed_and_opened() => Ui(async () =>
    {
        var main = Window(out _);
        var editor = await NewWrestler(main, "RING MAN");
        Assert.Equal(MainViewModel.RosterEditorPage, main.PageIndex);
        Assert.Equal("RING MAN", editor.Name);
        // Back returns to the roster page, which now lists the wrestler, and Open with it selected
        // opens the editor again.
        editor.BackCommand.Execute(null);
        Assert.Equal("RING MAN", Assert.Single(main.Roster.Yours).Name);
        main.Roster.OpenCommand.Execute(null);
        Assert.Equal("RING MAN", main.RosterEditor!.Name);
    });

    [Fact]
    public void A_wrestler_is_duplicated_renamed_and_deleted() => Ui(async () =>
    {
        var main = Window(out _);
        (await NewWrestler(main, "RING MAN")).BackCommand.Execute(null);
        var roster = main.Roster;
        // The duplicate keeps its proposed name, and the rename then acts on the copy, so the list
        // ends as RING MAN and TAG MAN.
        roster.AskDuplicateCommand.Execute(null);
        await roster.ConfirmCommand.ExecuteAsync(null);
        roster.AskRenameCommand.Execute(null);
        roster.DialogName = "TAG MAN";
        await roster.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(["RING MAN", "TAG MAN"], roster.Yours.Select(r => r.Name).Order());
        roster.AskDeleteCommand.Execute(null);
        await roster.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(["RING MAN"], RosterLibrary.List(main.Home).Select(w => w.Name));
    });

    [Fact]
    public void A_wrestler_is_exported_and_added_to_a_project() => Ui(async () =>
    {
        var main = Window(out var root);
        (await NewWrestler(main, "RING MAN")).BackCommand.Execute(null);
        main.Roster.ExportCommand.Execute(null);
        main.Share.ExportPath = Path.Combine(root, "ring man.zip");
        await main.Share.ConfirmCommand.ExecuteAsync(null);
        Assert.True(File.Exists(Path.Combine(root, "ring man.zip")));

        main.Projects.NewProjectCommand.Execute(null);
        main.Projects.NewProjectName = "ONE";
        await main.Projects.ConfirmNewProjectCommand.ExecuteAsync(null);
        await main.Roster.AddToProjectCommand.ExecuteAsync(null);
        Assert.Equal("Add RING MAN to ONE", main.Projects.InstallTitle);
    });

    [Fact]
    public void Its_folder_opens_with_the_desktop() => Ui(async () =>
    {
        var main = Window(out var root);
        (await NewWrestler(main, "RING MAN")).BackCommand.Execute(null);
        // The stub folder goes first on PATH so the desktop opener that OpenFolder starts is the
        // stub, which leaves its log under TMPDIR, here the scratch folder.
        var log = Path.Combine(root, "xdg-open-stub.log");
        // The stubs are found from this source file's path through Here, two folders up.
        var stub = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Here())!, "../../stubs/game-exe"));
        var (path, tmp) = (Environment.GetEnvironmentVariable("PATH"), Environment.GetEnvironmentVariable("TMPDIR"));
        Environment.SetEnvironmentVariable("PATH", stub + ":" + path);
        Environment.SetEnvironmentVariable("TMPDIR", root);
        try
        {
            main.Roster.OpenFolderCommand.Execute(null);
            await Until(() => File.Exists(log));
        }
        finally
        {
            // PATH and TMPDIR are process-wide, so they are restored even if the wait fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("TMPDIR", tmp);
        }
        // The log must contain the selected wrestler's folder.
        Assert.Contains(main.Roster.Selected!.Item.Folder, File.ReadAllText(log));
    });

    [Fact]
    public void The_turntable_turns_the_attires_model() => Ui(async () =>
    {
        var main = Window(out var root);
        var model = ModelLibrary.Add(main.Home, ModelFile(root, main));
        var editor = await NewWrestler(main, "RING MAN");
        // A hand-made PickChoice carrying the model's folder name chooses the model for the open
        // attire.
        editor.ModelPicker.Choose(new PickChoice { Name = model.Name, Value = model.FolderName });
        editor.BackCommand.Execute(null);
        var turntable = main.Roster.Turntable;
        // The turntable draws in the background, so the test waits for its first picture before
        // turning it.
        await Until(() => turntable.Picture != null);
        var angle = turntable.Angle;
        turntable.Turn(50);
        Assert.NotEqual(angle, turntable.Angle);
        Assert.StartsWith(model.Name, turntable.Caption);
    });

    // ---- the roster editor ----------------------------------------------------------------------

    [Fact]
    public void Attires_are_added_and_removed() => Ui(async () =>
    {
        var main = Window(out _);
        var editor = await NewWrestler(main, "RING MAN");
        // A wrestler starts with one attire; after two more there are three cards and no more can
        // be added.
        editor.AddAttireCommand.Execute(null);
        editor.AddAttireCommand.Execute(null);
        Assert.Equal(3, editor.Cards.Count);
        Assert.False(editor.CanAddAttire);
        editor.RemoveAttireCommand.Execute(editor.Cards[1]);
        // Removing the middle card is written to disk at once, so reading the folder back gives
        // two attires.
        Assert.Equal(2, RosterLibrary.Read(main.Home, editor.Item.Folder)!.Attires.Count);
    });

    [Fact]
    public void An_attires_model_and_profile_are_chosen() => Ui(async () =>
    {
        var main = Window(out var root);
        var model = ModelLibrary.Add(main.Home, ModelFile(root, main));
        var editor = await NewWrestler(main, "RING MAN");
        // Each Choose…Command opens a picker for the given card, and choosing from that picker
        // writes to the card's attire.
        await editor.ChooseModelCommand.ExecuteAsync(editor.Cards[0]);
        editor.ModelPicker.Choose(editor.ModelPicker.Items.First(c => c.Name == model.Name));
        await editor.ChooseProfileCommand.ExecuteAsync(editor.Cards[0]);
        editor.ProfilePicker.Choose(editor.ProfilePicker.Items.First(c => c.Value is StartChoice { Name: "SPIDER" }));
        // The profile change lands asynchronously, so the wait is until the attire no longer
        // points at BRIGGS 1.
        await Until(() => editor.Item.Attires[0].Profile != "BRIGGS 1");
        var attire = editor.Item.Attires[0];
        Assert.Equal(model.FolderName, attire.Model);
        // Picking the SPIDER game start gives the attire a profile whose GameName is SPIDER.
        Assert.Equal("SPIDER", RosterLibrary.Profile(main.Home, attire.Profile!)!.GameName);
    });

    [Fact]
    public void An_attires_render_icon_and_logo_are_chosen() => Ui(async () =>
    {
        var main = Window(out var root);
        var render = PictureLibrary.Add(main.Home, PictureKind.Render, PngFile(root, "MINE", PictureKind.Render));
        var editor = await NewWrestler(main, "RING MAN");
        // Picture 0 is the render; its chooser lists the one added render in group 0.
        editor.Cards[0].Pictures[0].Choose.Execute(null);
        Assert.Equal("Attire 1 render", editor.ChooserTitle);
        editor.PickChooserRowCommand.Execute(editor.ChooserGroups[0].Rows.Single());
        editor.ConfirmChooserCommand.Execute(null);
        Assert.Equal(render.Key, editor.Item.Attires[0].Render);
        // Pictures 1 and 2 are picked from group 1, SPIDER's game pictures, which load in the
        // background and are waited for.
        foreach (var slot in new[] { 1, 2 })
        {
            editor.Cards[0].Pictures[slot].Choose.Execute(null);
            await Until(() => editor.ChooserGroups[1].Rows.Count > 0);
            editor.PickChooserRowCommand.Execute(editor.ChooserGroups[1].Rows.First(r => r.Name == "SPIDER"));
            editor.ConfirmChooserCommand.Execute(null);
        }
        Assert.Equal("game:SPIDER/1", editor.Item.Attires[0].Icon);
        Assert.Equal("game:SPIDER/1", editor.Item.Attires[0].Logo);
    });

    [Fact]
    public void The_chooser_opens_the_pictures_of_its_kind() => Ui(async () =>
    {
        var main = Window(out _);
        var editor = await NewWrestler(main, "RING MAN");
        editor.Cards[0].Pictures[1].Choose.Execute(null);
        // OpenPictures closes the chooser and moves to the Pictures page, set to the chooser's
        // kind, Icon for picture 1.
        editor.OpenPicturesCommand.Execute(null);
        Assert.False(editor.ChooserOpen);
        Assert.Equal(MainViewModel.PicturesPage, main.PageIndex);
        Assert.Equal(PictureKind.Icon, main.Pictures.Kind);
    });

    // ---- models ---------------------------------------------------------------------------------

    [Fact]
    public void A_model_is_added_replaced_duplicated_renamed_and_deleted() => Ui(async () =>
    {
        var main = Window(out var root);
        var file = ModelFile(root, main);
        var models = main.Models;
        models.AddFiles([file]);
        Assert.Equal("ring man.wrs", models.Selected!.Name);
        // Replacing with the same file still reports the replacement in main.Message.
        models.ReplaceFile(file);
        Assert.Equal("ring man.wrs is replaced by ring man.wrs.", main.Message);
        models.AskDuplicateCommand.Execute(null);
        // The duplicate keeps its proposed name, and the rename then acts on the copy, giving big
        // man.wrs.
        models.ConfirmNameCommand.Execute(null);
        models.AskRenameCommand.Execute(null);
        models.DialogName = "big man";
        models.ConfirmNameCommand.Execute(null);
        Assert.Equal(["big man.wrs", "ring man.wrs"], models.Yours.Select(r => r.Name).Order());
        models.AskDeleteCommand.Execute(null);
        models.ConfirmDeleteCommand.Execute(null);
        Assert.Equal(["ring man.wrs"], ModelLibrary.List(main.Home).Select(m => m.Name));
    });

    [Fact]
    public void A_model_names_the_wrestlers_that_use_it() => Ui(async () =>
    {
        var main = Window(out var root);
        var model = ModelLibrary.Add(main.Home, ModelFile(root, main));
        var editor = await NewWrestler(main, "RING MAN");
        editor.ModelPicker.Choose(new PickChoice { Name = model.Name, Value = model.FolderName });
        // Reloading on the model's folder makes it the one the delete dialog asks about, and that
        // dialog names RING MAN as its user.
        main.Models.Reload(model.Folder);
        main.Models.AskDeleteCommand.Execute(null);
        Assert.StartsWith("RING MAN", main.Models.DeleteText);
        Assert.Contains("RING MAN", Assert.Single(main.Models.UsedBy).Names.Single());
    });

    // ---- pictures -------------------------------------------------------------------------------

    [Fact]
    public void Own_pictures_stand_beside_the_games() => Ui(async () =>
    {
        var main = Window(out var root);
        var pictures = main.Pictures;
        pictures.AddFiles([PngFile(root, "MINE", PictureKind.Render)]);
        // The game's own pictures load in the background, so the wait comes before the rows are
        // checked.
        await Until(() => pictures.GameRows.Count > 0);
        Assert.Equal("MINE.png", Assert.Single(pictures.Rows).Name);
        Assert.Contains(pictures.GameRows, r => r.Name == "BRIGGS");
        // The CUSTOM heading counts the one added picture.
        Assert.Equal("CUSTOM · 1", pictures.CustomHeading);
    });

    [Fact]
    public void A_picture_is_added_replaced_renamed_and_deleted() => Ui(async () =>
    {
        var main = Window(out var root);
        var pictures = main.Pictures;
        // Index 1 is the kind the added Icon-sized files go to, as the final check against the
        // Icon list shows.
        pictures.KindIndex = 1;
        await Until(() => pictures.GameRows.Count > 0);
        pictures.AddFiles([PngFile(root, "MINE", PictureKind.Icon)]);
        pictures.ReplaceFile(PngFile(root, "OTHER", PictureKind.Icon));
        // The message names the old file and the new one.
        Assert.Equal("MINE.png is replaced by OTHER.png.", main.Message);
        pictures.AskRenameCommand.Execute(null);
        pictures.DialogName = "RENAMED";
        pictures.ConfirmNameCommand.Execute(null);
        Assert.Equal("RENAMED.png", pictures.Selected!.Name);
        pictures.AskDeleteCommand.Execute(null);
        pictures.ConfirmDeleteCommand.Execute(null);
        Assert.Empty(PictureLibrary.List(main.Home, PictureKind.Icon));
    });

    [Fact]
    public void A_game_picture_is_saved_as_png() => Ui(async () =>
    {
        var main = Window(out var root);
        var pictures = main.Pictures;
        pictures.Reload();
        await Until(() => pictures.GameRows.Count > 0);
        pictures.SelectedGame = pictures.GameRows.First(r => r.Name == "BRIGGS");
        var png = Path.Combine(root, "briggs render.png");
        await pictures.SaveGameAsync(png);
        // Saved must name the written file, and Size must read it back as a picture.
        Assert.Equal(png, pictures.Saved);
        Assert.NotNull(PictureLibrary.Size(png));
    });

    [Fact]
    public void Stage_pictures_list_the_games_stages() => Ui(async () =>
    {
        var main = Window(out _);
        main.StagePictures.Reload();
        await Until(() => main.StagePictures.GameRows.Count > 0);
        Assert.Equal("Big pictures · 0", main.StagePictures.Tabs[0].Label);
        var stages = main.StagePictures.GameRows.Where(r => r.Stage >= 0).ToList();
        Assert.Equal(Enumerable.Range(0, 12), stages.Select(r => r.Stage).Order());
        Assert.Equal(["THE FACE CLUB", "SANCTUARY", "DA BRIDGE"], stages.Take(3).Select(r => r.Name));
    });

    /// <summary>
    /// CallerFilePath gives the path of this source file at compile time, used to find the stubs
    /// folder.
    /// </summary>
    private static string Here([CallerFilePath] string file = "") => file;

    /// <summary>
    /// Polls every 50 ms up to 200 times, about 10 s, then checks once more so a timeout fails with
    /// its message.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
            await Task.Delay(50);
        Assert.True(done(), "still waiting after 10 s");
    }
}
