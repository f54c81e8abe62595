/*
 * Puts the main window into one page and state for a still capture, taking every choice from
 * ALROVIO_SHOT_* environment variables rather than from user input. ShowSampleAsync may first
 * reload the roster for a named wrestler, then switches on the page key. Most sections set
 * PageIndex, select a row in that page's view model by name, open editors or dialogs through their
 * commands, and set properties. Many sections let background reading finish before returning, by
 * awaiting a readiness task, by polling a Reading flag in short delays up to a fixed count, or by
 * a fixed delay. A few keys hand the rest of the work to separate routines and end their section
 * there.
 */
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Opens the page a check shot asks for and sets it up the way the shot wants it.</summary>
    public async Task ShowSampleAsync(string page)
    {
        // The wrestler is looked up before the page switch, so the roster already holds that
        // wrestler whatever page is asked for. An unset or empty value leaves the roster as it is.
        var shotWrestler = Environment.GetEnvironmentVariable("ALROVIO_SHOT_WRESTLER");
        if (shotWrestler != null && shotWrestler.Length > 0)
        {
            // Names are compared case-insensitively and the first entry from
            // RosterLibrary.List(Home) wins. A name with no match skips the reload rather than
            // failing.
            var rosterShot = RosterLibrary.List(Home).FirstOrDefault(w => w.Name.Equals(shotWrestler, StringComparison.OrdinalIgnoreCase));
            if (rosterShot != null)
            {
                Roster.Reload(rosterShot.Folder);
            }
        }
        // Page keys match exactly and case-sensitively. Any key not listed here, including a
        // misspelt one, falls to the default section, which only shows the animations page.
        // Sections that list several keys share their setup and then branch on page.
        switch (page)
        {
            case "create":
                // The page is switched before the sample call, so the animations view is the one
                // showing while its create sample is built.
                PageIndex = AnimationsPage;
                await Animations.ShowCreateSampleAsync();
                break;
            case "linked":
                PageIndex = LinkedPage;
                break;
            case "settings":
                PageIndex = SettingsPage;
                break;
            case "blenderplugin":
                PageIndex = BlenderPluginPage;
                break;
            case "export":
                PageIndex = AnimationsPage;
                // Export and save-to-project run their samples without awaiting, unlike the create
                // sample above.
                Animations.ShowExportSample();
                break;
            case "savetoproject":
                PageIndex = AnimationsPage;
                Animations.ShowSaveToProjectSample();
                break;
            case "editor":
                PageIndex = AnimationsPage;
                // The item name selects a row case-insensitively. When it is unset, empty or
                // unmatched, the earlier selection stays. If nothing was selected, the section
                // ends with only the page switched.
                var itemName = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ITEM");
                if (itemName != null && itemName.Length > 0)
                {
                    var row = Animations.Rows.FirstOrDefault(item => item.Name.Equals(itemName, StringComparison.OrdinalIgnoreCase));
                    if (row != null)
                    {
                        Animations.Selected = row;
                    }
                }
                var opened = Animations.Selected;
                if (opened != null)
                {
                    // From here on, each step reads Editor again instead of keeping a local copy,
                    // so every step acts on the editor current at that moment. A null editor skips
                    // the step without throwing.
                    await OpenEditorAsync(opened.Item);
                    // the attire, the ring and where they stand load behind the
                    // screen, so a still shot waits until they are there
                    if (Editor != null)
                    {
                        await Editor.LoadModelsAsync();
                    }
                    if (Editor != null)
                    {
                        var arenaShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ARENA");
                        if (arenaShot != null && arenaShot.Length > 0)
                        {
                            // A value of "lines" passes false and no number. "3" passes true and
                            // 3. Any other text, such as "hall", passes true and null, because the
                            // int parse fails.
                            await Editor.ChooseArena(arenaShot != "lines", int.TryParse(arenaShot, out var arenaNumber) ? arenaNumber : null);
                        }
                    }
                    // Only the exact text "1" opens the view options. Values like "true" or "yes"
                    // leave them closed.
                    if (Editor != null && Environment.GetEnvironmentVariable("ALROVIO_SHOT_VIEWOPTIONS") == "1")
                    {
                        Editor.ViewOptionsOpen = true;
                    }
                    // int.TryParse returns false for an unset variable, so the corner stays as it
                    // was unless a whole number is given.
                    if (Editor != null && int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_CORNER"), out var corner))
                    {
                        Editor.IntroCorner = corner;
                    }
                    if (Editor != null && int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_ANGLE"), out var orbits))
                    {
                        // A value of "2" runs the angle command twice, one press per turn. Zero or
                        // a negative number runs it no times.
                        for (var step = 0; step < orbits; step++)
                        {
                            Editor.AnotherAngleCommand.Execute(null);
                        }
                    }
                    if (Editor != null)
                    {
                        // ContextReady is awaited before WithContext is touched, so the choice
                        // below acts on a context that has finished loading.
                        await Editor.ContextReady;
                        // the section being looked at, picked once it is there
                        var just = Environment.GetEnvironmentVariable("ALROVIO_SHOT_JUST") ?? "";
                        // JUST "0" turns context on and "1" turns it off. With JUST unset or any
                        // other value, context is turned on only when TAB is "context"; otherwise
                        // WithContext keeps its current value.
                        if (just == "0" || (just != "1" && Environment.GetEnvironmentVariable("ALROVIO_SHOT_TAB") == "context"))
                        {
                            Editor.WithContext = true;
                        }
                        else if (just == "1")
                        {
                            Editor.WithContext = false;
                        }
                        var compare = Environment.GetEnvironmentVariable("ALROVIO_SHOT_COMPARE");
                        if (compare != null && compare.Length > 0)
                        {
                            // Any non-empty COMPARE turns comparing on. CompareFaint is true only
                            // for the exact value "faint"; every other value sets it false.
                            Editor.Comparing = true;
                            Editor.CompareFaint = compare == "faint";
                            // LINEUP is applied only inside this branch, after CompareReady
                            // completes. With COMPARE unset, LINEUP is ignored.
                            await Editor.CompareReady;
                            // the order the entrance is read in, before anything is snapped
                            var lineUp = Environment.GetEnvironmentVariable("ALROVIO_SHOT_LINEUP");
                            if (lineUp != null && lineUp.Length > 0)
                            {
                                Editor.LineUpAt = lineUp;
                            }
                        }
                        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_SCENARIO") == "every")
                        {
                            // Only the value "every" changes the scenario, and it sets this fixed
                            // label. Any other value leaves the scenario alone.
                            Editor.Scenario = "Every ending, one after another";
                        }
                        // Parsing uses the invariant culture with Float style, so "12.5" reads as
                        // 12.5 on any machine locale. "12,5" fails, because Float allows no group
                        // separators, and the seek is skipped.
                        if (double.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICTURE"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var picture))
                        {
                            Editor.SeekPicture(picture);
                        }
                    }
                    // The frame seek runs after the context block, so when both PICTURE and FRAME
                    // are set, the frame seek comes last.
                    if (Editor != null && double.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_FRAME"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var frame))
                    {
                        Editor.SeekFrame(frame);
                    }
                    if (Editor != null)
                    {
                        // The view name is assigned as given, with no check against known names
                        // here.
                        var viewName = Environment.GetEnvironmentVariable("ALROVIO_SHOT_VIEW");
                        if (viewName != null && viewName.Length > 0)
                        {
                            Editor.View = viewName;
                        }
                    }
                    if (Editor != null)
                    {
                        var partNumber = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PART");
                        if (partNumber != null && partNumber.Length > 0)
                        {
                            // int.Parse throws on text that is not a whole number, and an index
                            // outside Parts throws as well. PART must therefore be a valid
                            // zero-based index, so "0" is the first part.
                            Editor.SelectedPart = Editor.Parts[int.Parse(partNumber)];
                        }
                    }
                    if (Editor != null)
                    {
                        var roleChoice = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ROLE");
                        if (roleChoice != null && roleChoice.Length > 0)
                        {
                            // ROLE is parsed with int.Parse, so a value that is not a whole number
                            // throws here rather than being skipped.
                            Editor.RoleIndex = int.Parse(roleChoice);
                        }
                    }
                    if (Editor != null && Environment.GetEnvironmentVariable("ALROVIO_SHOT_UNUSED") == "1")
                    {
                        // Only the exact text "1" shows unused items.
                        Editor.ShowUnused = true;
                    }
                    if (Editor != null)
                    {
                        var shotTab = Environment.GetEnvironmentVariable("ALROVIO_SHOT_TAB");
                        if (shotTab != null && shotTab.Length > 0)
                        {
                            // The tab is handed to the editor's own sample method last, after
                            // every setting above, so that method sees the editor already set up.
                            await Editor.ShowSampleAsync(shotTab);
                        }
                    }
                }
                break;
            case "animations":
                PageIndex = AnimationsPage;
                // The row is chosen the same way as in the editor section, case-insensitively,
                // keeping the earlier selection when nothing matches.
                var pickName = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ITEM");
                if (pickName != null && pickName.Length > 0)
                {
                    var row = Animations.Rows.FirstOrDefault(item => item.Name.Equals(pickName, StringComparison.OrdinalIgnoreCase));
                    if (row != null)
                    {
                        Animations.Selected = row;
                    }
                }
                // PreviewReady is awaited so that Preview reflects the row chosen just above. A
                // null preview skips both the frame seek and playback.
                await Animations.PreviewReady;
                var preview = Animations.Preview;
                if (preview != null)
                {
                    // The frame is read as a double in the invariant culture, matching the other
                    // seeks in the animations and editor sections.
                    if (double.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_FRAME"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var previewFrame))
                    {
                        preview.SeekFrame(previewFrame);
                    }
                    // the animation playing for real, so a check can see what
                    // the viewer does
                    if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_PLAY") == "1")
                    {
                        // Offline is set before play is toggled, so the player is already in that
                        // mode when playback starts.
                        Player.Offline = true;
                        preview.TogglePlayCommand.Execute(null);
                    }
                }
                break;
            case "delete":
                PageIndex = AnimationsPage;
                // The delete, profile-delete and rename sections run their ask commands with a
                // null argument. Each command works from its own view model's state, so the row
                // the dialog concerns is whatever that view model holds.
                Animations.AskDeleteCommand.Execute(null);
                break;
            case "deleteprofile":
                PageIndex = WrestlersPage;
                Wrestlers.AskDeleteCommand.Execute(null);
                break;
            case "rename":
                PageIndex = AnimationsPage;
                Animations.AskRenameCommand.Execute(null);
                break;
            case "roster":
                PageIndex = RosterPage;
                break;
            case "projects":
                PageIndex = ProjectPage;
                // PROJECT is passed even when unset, so ReloadAsync receives null in that case.
                await Projects.ReloadAsync(Environment.GetEnvironmentVariable("ALROVIO_SHOT_PROJECT"));
                var roomShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SLOT");
                if (roomShot != null && roomShot.Length > 0)
                {
                    // The slot is picked by name after the reload, so the name is looked up in the
                    // freshly loaded project.
                    Projects.PickSlotNamed(roomShot);
                }
                if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_FOLD") == "1")
                {
                    Projects.UnchangedOpen = true;
                }
                var installShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_INSTALL");
                if (installShot != null && installShot.Length > 0)
                {
                    // WHERE is applied only after an install is opened, and only to the first row
                    // of WhereRows. When the list is empty, WHERE is ignored.
                    Projects.OpenInstall(installShot);
                    var whereShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_WHERE");
                    if (whereShot != null && whereShot.Length > 0 && Projects.WhereRows.Count > 0)
                    {
                        Projects.WhereRows[0].Choice = whereShot;
                    }
                }
                if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_NEWPROJECT") == "1")
                {
                    // Only the exact text "1" starts a new project.
                    Projects.NewProjectCommand.Execute(null);
                }
                // An unset DIALOG becomes an empty string, which reaches the default branch and
                // opens nothing.
                switch (Environment.GetEnvironmentVariable("ALROVIO_SHOT_DIALOG") ?? "")
                {
                    case "rename":
                        Projects.AskRenameProjectCommand.Execute(null);
                        break;
                    case "copy":
                        Projects.AskCopyProjectCommand.Execute(null);
                        break;
                    case "delete":
                        Projects.AskDeleteProjectCommand.Execute(null);
                        break;
                    default:
                        break;
                }
                // NAME is applied only when ManageNaming is true at this point, which is after the
                // new-project and dialog commands above have run.
                if (Projects.ManageNaming)
                {
                    var nameShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_NAME");
                    if (nameShot != null && nameShot.Length > 0)
                    {
                        Projects.ManageName = nameShot;
                    }
                }
                // These TAB checks are separate ifs on one value. At most one matches, so
                // "installed", "order", "themes" and "stages" each open a single tab.
                if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_TAB") == "installed")
                {
                    Projects.ShowInstalledCommand.Execute(null);
                    var removeShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_REMOVE");
                    if (removeShot != null && removeShot.Length > 0)
                    {
                        // An unmatched REMOVE name makes FirstOrDefault return null, and that null
                        // is passed to AskRemoveCommand as its argument.
                        Projects.AskRemoveCommand.Execute(
                            Projects.Installed.FirstOrDefault(r => r.Name.Equals(removeShot, StringComparison.OrdinalIgnoreCase)));
                    }
                }
                if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_TAB") == "order")
                {
                    // Switching to the order tab is followed by a fixed wait of 1.5 seconds rather
                    // than a readiness check.
                    Projects.ShowOrderCommand.Execute(null);
                    // the strip puts the text after the scene is up, behind a
                    // few redraws, so the settled row waits before the shot
                    await Task.Delay(1500);
                }
                if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_TAB") == "themes")
                {
                    Projects.ShowThemesCommand.Execute(null);
                    if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_THEMEPICK") == "1")
                    {
                        // For each of the three kinds, the loop opens the picker for the first
                        // theme of that kind, chooses another row if there is one, and closes the
                        // picker before moving to the next kind. A kind with no theme passes null
                        // to ChangeThemeCommand.
                        foreach (var kind in new[] { "menus", "videos", "music" })
                        {
                            Projects.ChangeThemeCommand.Execute(Projects.Themes.FirstOrDefault(t => t.Kind == kind));
                            // The row taken is the first one that belongs to a library and is not
                            // the current choice. When none qualifies, the picker is closed with
                            // nothing chosen.
                            var other = Projects.ThemePickRows.FirstOrDefault(r => r.Library != null && !r.IsHere);
                            if (other != null)
                            {
                                Projects.PickThemeCommand.Execute(other);
                            }
                            Projects.CloseThemePickerCommand.Execute(null);
                        }
                    }
                    if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_SEEAS") == "43")
                    {
                        // Only the value "43" changes the theme preview, through
                        // SeeTheme43Command. Any other SEEAS value leaves it as it is.
                        Projects.SeeTheme43Command.Execute(null);
                    }
                    // the picture behind the screen loads on its own, so the
                    // shot waits for it
                    await Task.Delay(6000);
                    // This picker opens after the wait. PICKER is compared here with a theme Kind
                    // such as "music". Its other values, "stage", "newplace", "attire", "add",
                    // "whole" and "new", are read further down.
                    var themeKind = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICKER");
                    if (themeKind != null && themeKind.Length > 0)
                    {
                        Projects.ChangeThemeCommand.Execute(Projects.Themes.FirstOrDefault(t => t.Kind == themeKind));
                    }
                }
                if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_TAB") == "stages")
                {
                    // The stages tab opens first, then a stage is picked by name, then at most one
                    // picker opens according to PICKER.
                    Projects.ShowStagesCommand.Execute(null);
                    var stageShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_STAGE");
                    if (stageShot != null && stageShot.Length > 0)
                    {
                        Projects.PickStageNamed(stageShot);
                    }
                    if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICKER") == "stage")
                    {
                        // "stage" and "newplace" are separate checks on one PICKER value, so only
                        // one of these two commands can run.
                        Projects.ChangeStageCommand.Execute(null);
                    }
                    if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICKER") == "newplace")
                    {
                        Projects.NewPlaceCommand.Execute(null);
                    }
                    // the stage views read behind the screen, so the shot waits
                    // until they are done
                    for (var waited = 0; waited < 600 && (Projects.StageView.Reading || Projects.StagePickView.Reading); waited++)
                    {
                        // The loop makes at most 600 passes of 100 ms, about a minute. It ends as
                        // soon as neither StageView nor StagePickView is reading.
                        await Task.Delay(100);
                    }
                }
                // This switch runs for every projects shot, whatever TAB is, so "attire", "add",
                // "whole" and "new" work on any tab. Other values fall to the default branch and
                // do nothing.
                switch (Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICKER"))
                {
                    case "attire":
                        // The first card marked IsAttire is passed. With no such card,
                        // ChangeAttireCommand receives null.
                        Projects.ChangeAttireCommand.Execute(Projects.Cards.FirstOrDefault(c => c.IsAttire));
                        break;
                    case "add":
                        Projects.AddAttireCommand.Execute(null);
                        break;
                    case "whole":
                        Projects.PutWholeCommand.Execute(null);
                        break;
                    case "new":
                        Projects.NewSlotCommand.Execute(null);
                        break;
                    default:
                        break;
                }
                var shotOpen = Environment.GetEnvironmentVariable("ALROVIO_SHOT_OPEN");
                if (shotOpen != null && shotOpen.Length > 0)
                {
                    // Only rows with a Game are candidates, and Text must match OPEN exactly,
                    // including case.
                    var row = Projects.PickRows.FirstOrDefault(r => r.Game != null && r.Text == shotOpen);
                    if (row != null)
                    {
                        Projects.PickCommand.Execute(row);
                        if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICKATTIRE"), out var nth))
                        {
                            // PICKATTIRE is matched against each attire's Attire number, not used
                            // as a list position, so "2" selects the attire numbered 2 wherever it
                            // sits in the list.
                            var attire = row.Attires.FirstOrDefault(a => a.Attire == nth);
                            if (attire != null)
                            {
                                Projects.SelectPickCommand.Execute(attire);
                                if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_USE") == "1")
                                {
                                    // UsePickCommand is awaited, so its work finishes before the
                                    // stage pick below begins.
                                    await Projects.UsePickCommand.ExecuteAsync(null);
                                }
                            }
                        }
                    }
                }
                var shotStagePick = Environment.GetEnvironmentVariable("ALROVIO_SHOT_STAGEPICK");
                if (shotStagePick != null && shotStagePick.Length > 0)
                {
                    // The stage pick row must match by exact Text. USE is read again here, so a
                    // single "1" applies both this pick and the attire pick above.
                    var row = Projects.StagePickRows.FirstOrDefault(r => r.Text == shotStagePick);
                    if (row != null)
                    {
                        Projects.SelectStagePickCommand.Execute(row);
                        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_USE") == "1")
                        {
                            await Projects.UseStagePickCommand.ExecuteAsync(null);
                        }
                        // the stage views read behind the screen, so the shot
                        // waits until they are done
                        for (var waited = 0; waited < 600 && (Projects.StageView.Reading || Projects.StagePickView.Reading); waited++)
                        {
                            // The same one-minute bound applies while the stage views read after
                            // the stage pick.
                            await Task.Delay(100);
                        }
                    }
                }
                // the scene comes up behind a few redraws, so the settled
                // screen waits for it
                await Task.Delay(400);
                break;
            case "duplicatewrestler":
                PageIndex = RosterPage;
                // The duplicate dialog opens for the roster's current selection; no row is chosen
                // first in this section.
                Roster.AskDuplicateCommand.Execute(null);
                break;
            case "createroster":
                PageIndex = RosterPage;
                // Creation is awaited before the profile is chosen, so the picker's Items are
                // filled when the name is looked up.
                await Roster.CreateNewCommand.ExecuteAsync(null);
                var profileShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PROFILE");
                if (profileShot != null && profileShot.Length > 0)
                {
                    var choice = Roster.ProfilePicker.Items.FirstOrDefault(c => c.Name.Equals(profileShot, StringComparison.OrdinalIgnoreCase));
                    if (choice != null)
                    {
                        // A profile is picked only when one matches case-insensitively by name.
                        // Otherwise the picker keeps its default.
                        Roster.PickProfile(choice);
                    }
                }
                break;
            case "models":
                PageIndex = ModelsPage;
                break;
            case "flyin":
            case "flyins":
            case "createflyin":
                PageIndex = FlyInsPage;
                try
                {
                    // Any exception from loading the game's fly-ins is caught and dropped, so the
                    // page still shows.
                    await LoadGameFlyInsAsync();
                }
                catch
                {
                    // the shot goes on without the game's fly-ins
                }
                var shotFlyIn = Environment.GetEnvironmentVariable("ALROVIO_SHOT_FLYIN");
                if (shotFlyIn != null && shotFlyIn.Length > 0)
                {
                    // The fly-in row is matched case-insensitively by name. An unmatched name
                    // keeps the earlier selection.
                    var row = FlyIns.Rows.FirstOrDefault(r => r.Name.Equals(shotFlyIn, StringComparison.OrdinalIgnoreCase));
                    if (row != null)
                    {
                        FlyIns.Selected = row;
                    }
                }
                if (page == "flyins")
                {
                    // The loop waits in 50 ms steps, at most 500 of them, about 25 seconds, while
                    // the fly-in view reads.
                    for (var waited = 0; waited < 500 && FlyIns.Fly.View.Reading; waited++)
                    {
                        await Task.Delay(50);
                    }
                    // FRAME is parsed as a whole number here. A value like "12.5", which the
                    // animation sections accept, is ignored on this page.
                    if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_FRAME"), out var flyFrame))
                    {
                        FlyIns.Fly.Frame = flyFrame;
                    }
                }
                if (page == "flyin" && Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDITTEST") == "1")
                {
                    // With EDITTEST "1", control passes to FlyInTest.RunEditor and the section
                    // ends before any editor is opened here.
                    FlyInTest.RunEditor(this);
                    break;
                }
                if (page == "flyin")
                {
                    var row = FlyIns.Selected;
                    if (row != null)
                    {
                        // The editor is opened only for a selected row, and the wait that follows
                        // bounds the editor view's reading to about 25 seconds.
                        OpenFlyIn(row.Item);
                        for (var waited = 0; waited < 500 && FlyInEditor.Fly.View.Reading; waited++)
                        {
                            await Task.Delay(50);
                        }
                        if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_FRAME"), out var editorFrame))
                        {
                            // SeekTo takes the whole-number frame after the editor view has read.
                            FlyInEditor.SeekTo(editorFrame);
                        }
                        if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_NUMBERS"), out var numbersKey))
                        {
                            // NUMBERS counts from 1, so "1" is the first key. Zero, a negative
                            // number or a number past the end gives null from ElementAtOrDefault
                            // and nothing is toggled.
                            var key = FlyInEditor.Keys.ElementAtOrDefault(numbersKey - 1);
                            if (key != null)
                            {
                                key.ToggleNumbersCommand.Execute(null);
                            }
                        }
                        // "outside" switches to the outside view. "tried" runs SwingRightCommand
                        // twice. Any other value, or none, leaves the camera alone.
                        switch (Environment.GetEnvironmentVariable("ALROVIO_SHOT_CAMERA"))
                        {
                            case "outside":
                                FlyInEditor.SeeOutsideCommand.Execute(null);
                                break;
                            case "tried":
                                FlyInEditor.SwingRightCommand.Execute(null);
                                FlyInEditor.SwingRightCommand.Execute(null);
                                break;
                            default:
                                break;
                        }
                    }
                }
                if (page == "createflyin")
                {
                    // Creation is awaited before the start is chosen, so Starts is filled when the
                    // name is looked up.
                    await FlyIns.CreateNewCommand.ExecuteAsync(null);
                    var startShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_START");
                    if (startShot != null && startShot.Length > 0)
                    {
                        // The start is matched case-insensitively by name. When nothing matches,
                        // the dialog keeps its default start.
                        var start = FlyIns.Starts.FirstOrDefault(s => s.Name.Equals(startShot, StringComparison.OrdinalIgnoreCase));
                        if (start != null)
                        {
                            FlyIns.Start = start;
                        }
                    }
                    // After a start is set, the loop waits up to about 25 seconds for the start
                    // view to finish reading, so the dialog shows the chosen start.
                    for (var waited = 0; waited < 500 && FlyIns.StartFly.View.Reading; waited++)
                    {
                        await Task.Delay(50);
                    }
                    var flyInName = Environment.GetEnvironmentVariable("ALROVIO_SHOT_NAME");
                    if (flyInName != null && flyInName.Length > 0)
                    {
                        // The name is typed into the dialog, and the dialog is confirmed only when
                        // CONFIRM is exactly "1".
                        FlyIns.DialogName = flyInName;
                    }
                    if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_CONFIRM") == "1")
                    {
                        FlyIns.ConfirmCreateCommand.Execute(null);
                    }
                }
                break;
            case "soundset":
            case "sounds":
            case "createsounds":
                PageIndex = SoundsPage;
                var shotSounds = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SOUNDS");
                if (shotSounds != null && shotSounds.Length > 0)
                {
                    // The sound set row is matched case-insensitively by name. An unmatched name
                    // keeps the earlier selection.
                    var row = Sounds.Rows.FirstOrDefault(r => r.Name.Equals(shotSounds, StringComparison.OrdinalIgnoreCase));
                    if (row != null)
                    {
                        Sounds.Selected = row;
                    }
                }
                if (page == "soundset" && Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDITTEST") == "1")
                {
                    // With EDITTEST "1" on the soundset page, SoundSetTest takes over and the
                    // section ends.
                    await SoundSetTest.RunEditorAsync(this);
                    break;
                }
                if (page == "soundset")
                {
                    var row = Sounds.Selected;
                    if (row != null)
                    {
                        OpenSoundSet(row.Item);
                        // The null-forgiving operator assumes OpenSoundSet has filled
                        // SoundSetEditor; the code does not check it.
                        var soundSet = SoundSetEditor!;
                        var momentShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_MOMENT");
                        if (momentShot != null && momentShot.Length > 0)
                        {
                            // The name is lower-cased first, so "Loud" gives 2 and "Heating Up"
                            // gives 1. Any unlisted name, such as "final", falls to 3.
                            soundSet.MomentIndex = momentShot.ToLowerInvariant() switch
                            {
                                "calm" => 0,
                                "heating" or "heating up" => 1,
                                "loud" => 2,
                                _ => 3,
                            };
                        }
                        // In this section OPEN names a sound piece ("crowd", "arena" or "flex",
                        // matched exactly). The projects section reads the same variable as a
                        // row's text.
                        SoundPieceRow? piece = Environment.GetEnvironmentVariable("ALROVIO_SHOT_OPEN") switch
                        {
                            "crowd" => soundSet.Crowd,
                            "arena" => soundSet.Arena,
                            "flex" => soundSet.Flex,
                            _ => null,
                        };
                        if (piece != null)
                        {
                            piece.IsOpen = true;
                            // The piece is marked open before FillAsync is awaited, so its groups
                            // are loaded by the time the noise group is searched.
                            await soundSet.FillAsync(piece);
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_PLAYNOISE") == "1")
                            {
                                var noise = piece.Groups.FirstOrDefault(g => g.IsNoise);
                                // The bed is reached through null-conditional steps, so a noise
                                // group without a group or a bed skips playback.
                                var bed = noise?.Group?.Bed;
                                if (noise != null && bed != null)
                                {
                                    Player.Offline = true;
                                    // Offline is set before playback, as in the animations
                                    // section, and the bed plays for the set's current moment.
                                    await SoundPlayback.PlayBedAsync(bed, soundSet.Moment, noise);
                                }
                            }
                        }
                    }
                }
                if (page == "createsounds")
                {
                    // Unlike the fly-in section, CreateNewCommand is run here without awaiting,
                    // and the start is chosen right after.
                    Sounds.CreateNewCommand.Execute(null);
                    var soundStart = Environment.GetEnvironmentVariable("ALROVIO_SHOT_START");
                    if (soundStart != null && soundStart.Length > 0)
                    {
                        // A start's name is split on ", " and matches when any part equals START,
                        // ignoring case. "Crowd, Arena" matches "arena" but not "crowd, arena",
                        // because the split removes the separator.
                        var start = Sounds.Starts.FirstOrDefault(st => st.Name.Split(", ").Contains(soundStart, StringComparer.OrdinalIgnoreCase));
                        if (start != null)
                        {
                            Sounds.Start = start;
                        }
                    }
                    var soundsName = Environment.GetEnvironmentVariable("ALROVIO_SHOT_NAME");
                    if (soundsName != null && soundsName.Length > 0)
                    {
                        Sounds.DialogName = soundsName;
                    }
                    if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_CONFIRM") == "1")
                    {
                        // The create dialog is confirmed only when CONFIRM is exactly "1".
                        Sounds.ConfirmCreateCommand.Execute(null);
                    }
                }
                break;
            case "stagepictures":
                // ShotPick and ShotSave are set before the page is switched, so they are in place
                // when the page is shown.
                StagePictures.ShotPick = Environment.GetEnvironmentVariable("ALROVIO_SHOT_GAME");
                StagePictures.ShotSave = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SAVE");
                PageIndex = StagePicturesPage;
                // TAB is read as a number here and becomes the kind index. A non-numeric TAB
                // leaves the kind unchanged.
                if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_TAB"), out var stageKind))
                {
                    StagePictures.KindIndex = stageKind;
                }
                var stageAdd = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ADD");
                if (stageAdd != null && stageAdd.Length > 0)
                {
                    // ADD is passed as one file path in a single-item collection. Unlike the video
                    // files page, it is not split.
                    StagePictures.AddFiles([stageAdd]);
                }
                var stageSearch = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SEARCH");
                if (stageSearch != null && stageSearch.Length > 0)
                {
                    StagePictures.Search = stageSearch;
                }
                // CLOSED "custom" folds the custom group and "game" folds the game group. "both"
                // folds both. Unset or any other value leaves both groups open.
                var stageClosed = Environment.GetEnvironmentVariable("ALROVIO_SHOT_CLOSED") ?? "";
                StagePictures.CustomOpen = !(stageClosed is "custom" or "both");
                StagePictures.GameOpen = !(stageClosed is "game" or "both");
                break;
            case "pictures":
                // The pictures page follows the same steps as the stage pictures page, with the
                // same variables and the same order.
                Pictures.ShotPick = Environment.GetEnvironmentVariable("ALROVIO_SHOT_GAME");
                Pictures.ShotSave = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SAVE");
                PageIndex = PicturesPage;
                if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_TAB"), out var pictureKind))
                {
                    Pictures.KindIndex = pictureKind;
                }
                var pictureAdd = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ADD");
                if (pictureAdd != null && pictureAdd.Length > 0)
                {
                    Pictures.AddFiles([pictureAdd]);
                }
                var pictureSearch = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SEARCH");
                if (pictureSearch != null && pictureSearch.Length > 0)
                {
                    Pictures.Search = pictureSearch;
                }
                var pictureClosed = Environment.GetEnvironmentVariable("ALROVIO_SHOT_CLOSED") ?? "";
                Pictures.CustomOpen = !(pictureClosed is "custom" or "both");
                Pictures.GameOpen = !(pictureClosed is "game" or "both");
                break;
            case "exportwrestler2":
                PageIndex = RosterPage;
                var exportWrestler = Roster.Selected;
                if (exportWrestler != null)
                {
                    // Export opens only when a roster row is already selected. Otherwise only the
                    // page switches.
                    Share.OpenExport(exportWrestler.Item);
                }
                break;
            case "import":
                PageIndex = RosterPage;
                var importZip = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ZIP");
                if (importZip != null && importZip.Length > 0)
                {
                    // The zip path from ZIP is handed to the import view as given; unset or empty
                    // opens nothing.
                    Share.OpenImport(importZip);
                }
                break;
            case "addtoproject":
                PageIndex = RosterPage;
                var addWrestler = Roster.Selected;
                if (addWrestler != null)
                {
                    await AddToProject.OpenAsync(addWrestler.Item);
                    // PickForShot runs only after the add-to-project view has finished opening.
                    PickForShot();
                }
                break;
            case "rosterwrestler":
                PageIndex = RosterPage;
                var openRow = Roster.Selected;
                if (openRow == null)
                {
                    // Without a selected roster row, the section ends with only the roster page
                    // shown.
                    break;
                }
                OpenRosterWrestler(openRow.Item);
                // ATTIRE counts from 1, so "3" gives index 2. Unset or non-numeric gives 0, the
                // first card. "0" gives -1.
                var attireIndex = int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_ATTIRE"), out var attireNumber) ? attireNumber - 1 : 0;
                var rosterEditor = RosterEditor;
                if (rosterEditor != null)
                {
                    var chooser = Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHOOSER");
                    // A chooser opens only when the card at the attire index exists. With index -1
                    // the count test still passes, so ATTIRE must be 1 or more.
                    if (chooser != null && chooser.Length > 0 && rosterEditor.Cards.Count > attireIndex)
                    {
                        var card = rosterEditor.Cards[attireIndex];
                        // "model", "profile", "render" and "icon" pick their commands. Any other
                        // non-empty value opens the logo chooser.
                        IRelayCommand<AttireCard> choose = chooser switch
                        {
                            "model" => rosterEditor.ChooseModelCommand,
                            "profile" => rosterEditor.ChooseProfileCommand,
                            "render" => rosterEditor.ChooseRenderCommand,
                            "icon" => rosterEditor.ChooseIconCommand,
                            _ => rosterEditor.ChooseLogoCommand,
                        };
                        choose.Execute(card);
                        var chooserSearch = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SEARCH");
                        if (chooserSearch != null && chooserSearch.Length > 0)
                        {
                            rosterEditor.ChooserSearch = chooserSearch;
                        }
                        // Opening a chooser ends the section, so the attire-showing step below
                        // does not run in that case.
                        break;
                    }
                }
                var shownEditor = RosterEditor;
                // Only attire 2 or later is shown explicitly. Attire 1, or an unset ATTIRE, leaves
                // the editor as it opened.
                if (shownEditor != null && shownEditor.Cards.Count > attireIndex && attireIndex > 0)
                {
                    shownEditor.ShowAttireCommand.Execute(shownEditor.Cards[attireIndex]);
                }
                break;
            case "wrestlers":
                PageIndex = WrestlersPage;
                // Facts are loaded and awaited, so the wrestlers page shows them when the section
                // returns.
                await Wrestlers.LoadFactsAsync();
                break;
            case "createwrestler":
                PageIndex = WrestlersPage;
                await Wrestlers.ShowCreateSampleAsync();
                var startProfile = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PROFILE");
                if (startProfile != null && startProfile.Length > 0)
                {
                    // The starting profile is set by name after the create sample is up.
                    // PickStartFor receives the name as given.
                    Wrestlers.PickStartFor(startProfile);
                }
                break;
            case "savewrestler":
                PageIndex = WrestlersPage;
                await Wrestlers.LoadFactsAsync();
                await Wrestlers.ShowAddToProjectSampleAsync();
                // Facts are loaded before the add-to-project sample, and PickForShot runs after
                // it, the same order the roster add-to-project section uses.
                PickForShot();
                break;
            case "exportwrestler":
                PageIndex = WrestlersPage;
                await Wrestlers.LoadFactsAsync();
                Wrestlers.ShowExportSample();
                break;
            case "wrestler":
                PageIndex = WrestlersPage;
                var wrestler = Wrestlers.Selected;
                if (wrestler == null)
                {
                    break;
                }
                // With FROMATTIRE "1", the first roster entry with an attire whose Profile equals
                // the wrestler's name, compared exactly, becomes the source. Any other value, or
                // no such entry, opens the wrestler on its own.
                var fromAttire = Environment.GetEnvironmentVariable("ALROVIO_SHOT_FROMATTIRE") == "1"
                    ? RosterLibrary.List(Home).FirstOrDefault(r => r.Attires.Any(a => a.Profile == wrestler.Name))
                    : null;
                if (fromAttire != null)
                {
                    OpenRosterWrestler(fromAttire);
                    // The roster wrestler is opened first, then the wrestler editor receives true
                    // and the model of that entry's first matching attire.
                    await OpenWrestlerAsync(wrestler.Item, true, fromAttire.Attires.First(a => a.Profile == wrestler.Name).Model);
                }
                else
                {
                    await OpenWrestlerAsync(wrestler.Item, false, null);
                }
                // TAB is read as a number here, the editor's tab index. Other pages read the same
                // variable as a word.
                if (WrestlerEditor != null && int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_TAB"), out var wrestlerTab))
                {
                    WrestlerEditor.Tab = wrestlerTab;
                }
                if (WrestlerEditor != null && Environment.GetEnvironmentVariable("ALROVIO_SHOT_UNUSED") == "1")
                {
                    WrestlerEditor.ShowUnused = true;
                }
                if (WrestlerEditor != null && Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHECKS") == "1")
                {
                    WrestlerEditor.ShowChecks = true;
                }
                if (WrestlerEditor != null)
                {
                    var playShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PLAY");
                    if (playShot != null && playShot.Length > 0)
                    {
                        // The parse results are not checked, so an unset or unreadable NEXT gives
                        // 0 and PICTURE gives 0.0 before ShotPlayAsync runs.
                        int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_NEXT"), out var nextCount);
                        double.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICTURE"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var playAt);
                        await WrestlerEditor.ShotPlayAsync(playShot, nextCount, playAt);
                    }
                }
                break;
            case "addarena":
            case "exportarena":
            case "importarena":
                PageIndex = ArenasPage;
                // Here ARENA names an arena row, matched case-insensitively. In the editor section
                // the same variable chooses the arena display.
                var sharedArena = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ARENA");
                if (sharedArena != null && sharedArena.Length > 0)
                {
                    var row = Arenas.Rows.FirstOrDefault(r => r.Name.Equals(sharedArena, StringComparison.OrdinalIgnoreCase));
                    if (row != null)
                    {
                        Arenas.Selected = row;
                    }
                }
                if (page == "importarena")
                {
                    var zip = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ZIP");
                    if (zip != null && zip.Length > 0)
                    {
                        // Import does not depend on a selected arena. The zip path is opened
                        // whenever ZIP is given.
                        Share.OpenImport(zip);
                    }
                }
                else
                {
                    var arenaRow = Arenas.Selected;
                    if (arenaRow != null && page == "exportarena")
                    {
                        Share.OpenExport(arenaRow.Item);
                    }
                    else
                    if (arenaRow != null)
                    {
                        var project = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PROJECT");
                        if (project != null && project.Length > 0)
                        {
                            // The project is set on this view model before AddArena opens, so the
                            // add view starts with that project.
                            this.Project = project;
                        }
                        await AddArena.OpenAsync(arenaRow.Item);
                        var where = Environment.GetEnvironmentVariable("ALROVIO_SHOT_REPLACE");
                        if (where != null && where.Length > 0)
                        {
                            // REPLACE "new" turns replacing off. Any other value picks the tile
                            // with exactly that name. An unmatched name leaves the add view as it
                            // opened.
                            if (where == "new")
                            {
                                AddArena.IsReplace = false;
                            }
                            else
                            {
                                var tile = AddArena.Tiles.FirstOrDefault(t => t.Name == where);
                                if (tile != null)
                                {
                                    tile.Pick.Execute(null);
                                }
                            }
                        }
                    }
                }
                break;
            case "videos":
            case "videotheme":
            case "videochooser":
            case "createvideos":
            case "exportvideos":
            case "addvideos":
                // All six video keys share the row pick and the dialog switch below before
                // branching on page.
                PageIndex = VideosPage;
                var videosChange = Environment.GetEnvironmentVariable("ALROVIO_SHOT_VIDEOS");
                if (videosChange != null && videosChange.Length > 0)
                {
                    var row = Videos.Rows.FirstOrDefault(r => r.Name.Equals(videosChange, StringComparison.OrdinalIgnoreCase));
                    if (row != null)
                    {
                        Videos.Selected = row;
                    }
                }
                // As in the projects section, an unset DIALOG becomes an empty string and opens
                // nothing.
                switch (Environment.GetEnvironmentVariable("ALROVIO_SHOT_DIALOG") ?? "")
                {
                    case "rename":
                        Videos.AskRenameCommand.Execute(null);
                        break;
                    case "duplicate":
                        Videos.AskDuplicateCommand.Execute(null);
                        break;
                    case "delete":
                        Videos.AskDeleteCommand.Execute(null);
                        break;
                    default:
                        break;
                }
                // ownPreview is set only by the theme and chooser branches below. For the other
                // video keys it stays null, so the timed playback after the wait is skipped.
                VideoPlayback? ownPreview = null;
                if (page == "createvideos")
                {
                    // A new video theme is created through the command without awaiting, and
                    // nothing else is set for it here.
                    Videos.CreateNewCommand.Execute(null);
                }
                else if (page is "videotheme" or "videochooser")
                {
                    var row = Videos.Selected;
                    if (row != null)
                    {
                        OpenVideoTheme(row.Item);
                        // The null-forgiving operator assumes OpenVideoTheme has filled
                        // VideoTheme; the code does not check it.
                        var videoContext = VideoTheme!;
                        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_FILTER") == "changed")
                        {
                            videoContext.OnlyChanged = true;
                        }
                        var fold = Environment.GetEnvironmentVariable("ALROVIO_SHOT_FOLD");
                        if (fold != null && fold.Length > 0)
                        {
                            foreach (var item in fold.Split(','))
                            {
                                // Each comma-separated entry is trimmed. "tutorial" in any case is
                                // passed as "tutorial", and every other entry is upper-cased, so
                                // "intro, Tutorial" calls ToggleFold("INTRO") and then
                                // ToggleFold("tutorial").
                                videoContext.ToggleFold(item.Trim().Equals("TUTORIAL", StringComparison.OrdinalIgnoreCase) ? "tutorial" : item.Trim().ToUpperInvariant());
                            }
                        }
                        var movie = Environment.GetEnvironmentVariable("ALROVIO_SHOT_MOVIE");
                        if (movie != null && movie.Length > 0)
                        {
                            // The movie is looked up in VideoCatalogue by the given text and
                            // picked only when Find returns one.
                            var shotMovie = VideoCatalogue.Find(movie);
                            if (shotMovie != null)
                            {
                                videoContext.Pick(shotMovie);
                            }
                        }
                        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_SEEAS") == "43")
                        {
                            // SEEAS "43" turns the wide view off for this theme only. Any other
                            // value leaves SeeWide as it is.
                            videoContext.SeeWide = false;
                        }
                        if (page == "videochooser")
                        {
                            videoContext.ChooseCommand.Execute(null);
                        }
                        // The preview is captured after any chooser has opened, so the timed
                        // playback below uses this theme's preview.
                        ownPreview = videoContext.Preview;
                    }
                }
                else if (page == "addvideos")
                {
                    var row = Videos.Selected;
                    if (row != null)
                    {
                        var project = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PROJECT");
                        if (project != null && project.Length > 0)
                        {
                            this.Project = project;
                        }
                        // The video theme is opened through AddMenuTheme, after the project from
                        // PROJECT has been set.
                        AddMenuTheme.Open(row.Item);
                    }
                }
                else if (page == "exportvideos")
                {
                    var row = Videos.Selected;
                    if (row != null)
                    {
                        Share.OpenExport(row.Item);
                    }
                }
                // the clips load once a theme is read, behind a few redraws,
                // so the preview waits with them
                await Task.Delay(1500);
                var playForSeconds = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PLAYFOR");
                // PLAYFOR is parsed without an explicit culture, so the decimal separator follows
                // the machine's culture, unlike the invariant parses elsewhere. Playback runs only
                // when ownPreview was set above.
                if (playForSeconds != null && playForSeconds.Length > 0 && double.TryParse(playForSeconds, out var playSeconds) && ownPreview != null)
                {
                    ownPreview.Play();
                    await Task.Delay(TimeSpan.FromSeconds(playSeconds));
                    ownPreview.Pause();
                    // Position and duration are printed with two decimals, for example "played to
                    // 3.02 s of 45.00 s", so the run's console output records how far playback
                    // got.
                    Console.WriteLine($"played to {ownPreview.Position:0.00} s of {ownPreview.Duration:0.00} s");
                }
                break;
            case "videofiles":
                PageIndex = VideoFilesPage;
                var shotFile = Environment.GetEnvironmentVariable("ALROVIO_SHOT_VIDEOFILE");
                if (shotFile != null && shotFile.Length > 0)
                {
                    var row = VideoFiles.Rows.FirstOrDefault(r => r.Name.Equals(shotFile, StringComparison.OrdinalIgnoreCase));
                    if (row != null)
                    {
                        VideoFiles.Selected = row;
                    }
                }
                switch (Environment.GetEnvironmentVariable("ALROVIO_SHOT_DIALOG") ?? "")
                {
                    case "rename":
                        VideoFiles.AskRenameCommand.Execute(null);
                        break;
                    case "duplicate":
                        VideoFiles.AskDuplicateCommand.Execute(null);
                        break;
                    case "delete":
                        VideoFiles.AskDeleteCommand.Execute(null);
                        break;
                    default:
                        break;
                }
                var fileAdd = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ADD");
                if (fileAdd != null && fileAdd.Length > 0)
                {
                    // ADD here may hold several paths separated by ';', each added as its own
                    // file.
                    VideoFiles.AddFiles(fileAdd.Split(';'));
                }
                // A fixed 1.5-second wait comes before playback, the same length as the video
                // themes wait.
                await Task.Delay(1500);
                var filePlayFor = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PLAYFOR");
                if (filePlayFor != null && filePlayFor.Length > 0 && double.TryParse(filePlayFor, out var fileSeconds))
                {
                    // ownPreview, declared in the videos section, is in scope here because all
                    // switch sections share one scope. It is assigned here before it is read.
                    ownPreview = VideoFiles.Preview;
                    if (ownPreview != null)
                    {
                        ownPreview.Play();
                        await Task.Delay(TimeSpan.FromSeconds(fileSeconds));
                        ownPreview.Pause();
                        Console.WriteLine($"played to {ownPreview.Position:0.00} s of {ownPreview.Duration:0.00} s");
                    }
                }
                break;
            case "music":
            case "musictheme":
            case "musicfiles":
            case "musicsong":
            case "createmusic":
            case "exportmusic":
            case "exportsong":
            case "addmusic":
                // The music keys are handled entirely by ShowMusicSampleAsync, which receives the
                // page key unchanged.
                await ShowMusicSampleAsync(page);
                break;
            case "menus":
            case "menutheme":
            case "menuscreen":
            case "createmenus":
            case "exportmenus":
            case "addmenus":
                PageIndex = MenusPage;
                // This sets a static flag on MenuScreenDraw, true unless SEEAS is "43". It is set
                // on every menus-family shot, and the value stays after the shot.
                Alrovio.App.Services.MenuScreenDraw.SeeWide = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SEEAS") != "43";
                var multi = Environment.GetEnvironmentVariable("ALROVIO_SHOT_MENUS");
                if (multi != null && multi.Length > 0)
                {
                    var pickRow = Menus.Rows.FirstOrDefault(r => r.Name.Equals(multi, StringComparison.OrdinalIgnoreCase));
                    if (pickRow != null)
                    {
                        // The menu theme row is matched case-insensitively by name. An unmatched
                        // name keeps the earlier selection.
                        Menus.Selected = pickRow;
                    }
                }
                switch (Environment.GetEnvironmentVariable("ALROVIO_SHOT_DIALOG") ?? "")
                {
                    case "rename":
                        Menus.AskRenameCommand.Execute(null);
                        break;
                    case "duplicate":
                        Menus.AskDuplicateCommand.Execute(null);
                        break;
                    case "delete":
                        Menus.AskDeleteCommand.Execute(null);
                        break;
                    default:
                        break;
                }
                if (page == "createmenus")
                {
                    // A new menu theme is created without awaiting, and the section ends.
                    Menus.CreateNewCommand.Execute(null);
                }
                else if (page is "menutheme" or "menuscreen")
                {
                    var row = Menus.Selected;
                    if (row != null)
                    {
                        OpenMenuTheme(row.Item);
                        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_FILTER") == "changed")
                        {
                            // The null-forgiving operator assumes OpenMenuTheme has filled
                            // MenuTheme.
                            MenuTheme!.OnlyChanged = true;
                        }
                        // the own pictures of the screens, all at once
                        var sheet = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SHEET");
                        var sheetOut = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SHEETOUT");
                        // The sheet is made only when both the comma-separated screen list and the
                        // output path are given. Either one alone does nothing.
                        if (sheet != null && sheet.Length > 0 && sheetOut != null && sheetOut.Length > 0)
                        {
                            await PieceSheet(sheet.Split(','), sheetOut);
                        }
                        // one screen, by its key
                        if (page == "menuscreen")
                        {
                            // An unset or empty SCREEN falls back to "main-menu". A key
                            // MenuCatalogue does not know ends the section with just the theme
                            // open.
                            var screenKey = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SCREEN") is { Length: > 0 } named ? named : "main-menu";
                            var screen = MenuCatalogue.Screen(screenKey);
                            if (screen == null)
                            {
                                break;
                            }
                            var shotPage = MenuTheme!;
                            // The screen is opened on the theme page before any of the checks
                            // below, so every branch starts from an open screen.
                            shotPage.OpenScreen(screen);
                            // a screen in its gallery is one picture the tiles share,
                            // not a row of its own, so that is the screen the shot reads
                            if (screen.Key == "galleries")
                            {
                                if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDITTEST") == "galleries")
                                {
                                    await MenuGalleriesTest.Run(shotPage);
                                }
                                // The galleries screen waits a fixed 1.5 seconds and ends the
                                // section, so none of the screen settings below apply to it.
                                await Task.Delay(1500);
                                break;
                            }
                            // the test goes through the shot host, so it reads
                            // the page's hosted screen instead of a private one
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDITTEST") == "menuscreen")
                            {
                                // The screen opened above is closed before the run starts, leaving
                                // the run to open screens through the page itself.
                                shotPage.CloseScreen();
                                await MenuPageTest.Run(this);
                                break;
                            }
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDITTEST") == "menuaudit")
                            {
                                shotPage.CloseScreen();
                                // The audit follows the same pattern: the screen is closed first,
                                // then the run takes over and the section ends.
                                await MenuPagesAudit.Run(this);
                                break;
                            }
                            // the hosted screen's own controls
                            var screenPage = shotPage.ScreenPage!;
                            // The piece is searched in ThisOnly first and then in OnOthers,
                            // matched by exact name.
                            var pieceShot = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PIECE");
                            if (pieceShot != null && pieceShot.Length > 0)
                            {
                                var pieceRow = screenPage.ThisOnly.Concat(screenPage.OnOthers).FirstOrDefault(r => r.Name == pieceShot);
                                if (pieceRow != null)
                                {
                                    screenPage.PickRow(pieceRow);
                                    // The first tile with a picture or some words is picked. When
                                    // no tile qualifies, PickTile receives null.
                                    screenPage.PickTile(screenPage.Tiles.FirstOrDefault(t => t.Picture != null || t.Words.Length > 0));
                                    var saveFile = Environment.GetEnvironmentVariable("ALROVIO_SHOT_SAVE");
                                    if (saveFile != null && saveFile.Length > 0)
                                    {
                                        // Any non-empty SAVE is used here as a file name for the
                                        // game picture. SAVE is read again further down, where the
                                        // exact value "1" runs SaveCommand.
                                        await screenPage.SaveGamePictureAsync(saveFile);
                                        Console.WriteLine("save as png (" + screenPage.SavePngName + "): " + Message);
                                    }
                                }
                            }
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_VIEW") is { Length: > 0 } viewPick)
                            {
                                // The view is matched case-insensitively by name. An unmatched
                                // name leaves the current view.
                                var shotView = screenPage.Views.FirstOrDefault(v => v.Name.Equals(viewPick, StringComparison.OrdinalIgnoreCase));
                                if (shotView != null)
                                {
                                    screenPage.View = shotView;
                                }
                            }
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_WORDS_SHOWN")
                                is { Length: > 0 } shownWords)
                            {
                                // "highlighted" gives 2 and "normal" gives 1. Any other non-empty
                                // value gives 0.
                                screenPage.WordsShown = shownWords == "highlighted" ? 2
                                    : shownWords == "normal" ? 1 : 0;
                            }
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_FIGHTER") is { Length: > 0 } fighterPick
                                && int.TryParse(fighterPick, out var fighterNumber))
                            {
                                // The fighter number is clamped to 1 through 4, so "7" becomes 4
                                // and "0" becomes 1. A non-numeric value is skipped.
                                screenPage.Fighter = Math.Clamp(fighterNumber, 1, 4);
                            }
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_MOMENT") is { Length: > 0 } momentName)
                            {
                                // "intro" sets MatchShow to 1 instead of looking up a moment. Any
                                // other name must match a moment's name exactly.
                                if (momentName == "intro")
                                {
                                    screenPage.MatchShow = 1;
                                }
                                else
                                {
                                    var moment = screenPage.Moments.FirstOrDefault(m => m.Name == momentName);
                                    if (moment != null)
                                    {
                                        screenPage.PickMoment(moment);
                                    }
                                }
                            }
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_SEENON") is { Length: > 0 } seenPick)
                            {
                                // The screen where the piece is seen may be given either by its
                                // key or by its name.
                                var seenScreen = screenPage.SeenOnScreens.FirstOrDefault(s => s.Key == seenPick || s.Name == seenPick);
                                if (seenScreen != null)
                                {
                                    screenPage.SeenOn = seenScreen;
                                }
                            }
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_HELP") == "1")
                            {
                                screenPage.ShowHelp = true;
                            }
                            // a click on the screen, once the frame has laid the pieces out
                            var clickAt = Environment.GetEnvironmentVariable("ALROVIO_SHOT_CLICK")?.Split(',');
                            // CLICK must split into exactly two parts, such as "120.5,80". A value
                            // with a comma as its decimal separator, like "12,5,80", gives three
                            // parts and is skipped.
                            if (clickAt != null && clickAt.Length == 2)
                            {
                                for (var waited = 0; waited < 400 && screenPage.ScreenPicture == null; waited++)
                                {
                                    await Task.Delay(50);
                                }
                                // The wait just above allows up to 400 steps of 50 ms, about 20
                                // seconds, for ScreenPicture. The coordinates are then parsed with
                                // double.Parse, which throws on text that is not a number.
                                screenPage.ClickAt(
                                    double.Parse(clickAt[0], System.Globalization.CultureInfo.InvariantCulture),
                                    double.Parse(clickAt[1], System.Globalization.CultureInfo.InvariantCulture));
                            }
                            // one row of the lists, by the name it is shown with
                            var rowPick = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ROW");
                            if (rowPick != null && rowPick.Length > 0)
                            {
                                // The row is looked up the same way as a piece, in ThisOnly then
                                // OnOthers, by exact name.
                                var listRow = screenPage.ThisOnly.Concat(screenPage.OnOthers).FirstOrDefault(r => r.Name == rowPick);
                                if (listRow != null)
                                {
                                    screenPage.PickRow(listRow);
                                }
                            }
                            var stepped = Environment.GetEnvironmentVariable("ALROVIO_SHOT_STEP");
                            // STEP runs StepNextCommand that many times. Zero or a negative number
                            // runs it no times.
                            if (stepped != null && stepped.Length > 0 && int.TryParse(stepped, out var stepCount))
                            {
                                for (var step = 0; step < stepCount; step++)
                                {
                                    screenPage.StepNextCommand.Execute(null);
                                }
                            }
                            // the wording is set once the words tile has its text
                            var words = Environment.GetEnvironmentVariable("ALROVIO_SHOT_WORDS");
                            // An empty but set WORDS still applies and clears the text. The words
                            // are set only when the current tile is a words tile, after waiting up
                            // to about 20 seconds for it to have text.
                            if (words != null && screenPage.Tile is { IsWords: true } wordsTile)
                            {
                                for (var waited = 0; waited < 400 && wordsTile.Words.Length == 0; waited++)
                                {
                                    await Task.Delay(50);
                                }
                                screenPage.WordsText = words;
                            }
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_DIALOG") == "colour")
                            {
                                // A words tile opens the normal-colour dialog, and any other tile
                                // opens the highlight dialog. HEX and CONFIRM then apply to
                                // whichever one opened.
                                if (screenPage.TileIsWords)
                                {
                                    screenPage.WordsNormalAsOwnCommand.Execute(null);
                                }
                                else
                                {
                                    screenPage.ChangeHighlightCommand.Execute(null);
                                }
                                var hex = Environment.GetEnvironmentVariable("ALROVIO_SHOT_HEX");
                                if (hex != null && hex.Length > 0)
                                {
                                    screenPage.ColourHex = hex;
                                }
                                if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_CONFIRM") == "1")
                                {
                                    screenPage.UseColourCommand.Execute(null);
                                }
                            }
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_DIALOG") == "font")
                            {
                                screenPage.ChooseFontCommand.Execute(null);
                                var fontFile = Environment.GetEnvironmentVariable("ALROVIO_SHOT_FONTFILE");
                                if (fontFile != null && fontFile.Length > 0)
                                {
                                    // The font file is added after the font chooser opens, so the
                                    // new font shows up in that chooser.
                                    screenPage.AddFont(fontFile);
                                }
                            }
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_SAVE") == "1")
                            {
                                // Before saving, the loop waits up to 200 steps of 50 ms, about 10
                                // seconds, for ScreenPicture.
                                for (var waited = 0; waited < 200 && screenPage.ScreenPicture == null; waited++)
                                {
                                    await Task.Delay(50);
                                }
                                screenPage.SaveCommand.Execute(null);
                            }
                            if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_DIALOG") == "replace")
                            {
                                // The replace dialog is awaited before a file is chosen. The fit
                                // and the confirmation are then applied in that order.
                                await screenPage.AskReplaceCommand.ExecuteAsync(null);
                                var addFile = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ADD");
                                if (addFile != null && addFile.Length > 0)
                                {
                                    screenPage.ChooseFile(addFile);
                                }
                                // how a chosen picture is given its place before it goes in
                                var fitWay = Environment.GetEnvironmentVariable("ALROVIO_SHOT_FIT");
                                if (fitWay != null && fitWay.Length > 0)
                                {
                                    screenPage.Fit = fitWay;
                                }
                                if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_CONFIRM") == "1")
                                {
                                    screenPage.UseThisCommand.Execute(null);
                                }
                            }
                            // The menuscreen branch ends here, so the later branches for export
                            // and add are never reached from it.
                            break;
                        }
                    }
                }
                else if (page == "exportmenus")
                {
                    var row = Menus.Selected;
                    if (row != null)
                    {
                        Share.OpenExport(row.Item);
                    }
                }
                else if (page == "addmenus")
                {
                    var row = Menus.Selected;
                    if (row != null)
                    {
                        var project = Environment.GetEnvironmentVariable("ALROVIO_SHOT_PROJECT");
                        if (project != null && project.Length > 0)
                        {
                            this.Project = project;
                        }
                        // As with videos, PROJECT is set before the add view opens with the
                        // selected menu theme.
                        AddMenuTheme.Open(row.Item);
                    }
                }
                break;
            case "arenamodels":
                PageIndex = ArenaModelsPage;
                var arenaModelChange = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ARENAMODEL");
                if (arenaModelChange != null && arenaModelChange.Length > 0)
                {
                    // The arena model row is matched case-insensitively by name. An unmatched name
                    // keeps the earlier selection.
                    var row = ArenaModels.Rows.FirstOrDefault(r => r.Name.Equals(arenaModelChange, StringComparison.OrdinalIgnoreCase));
                    if (row != null)
                    {
                        ArenaModels.Selected = row;
                    }
                }
                // the preview lays its drawing out behind a frame or two
                for (var waited = 0; waited < 500 && ArenaModels.View.Reading; waited++)
                {
                    await Task.Delay(50);
                }
                // The dialog opens only after the preview has finished reading, or after about 25
                // seconds have passed.
                switch (Environment.GetEnvironmentVariable("ALROVIO_SHOT_DIALOG") ?? "")
                {
                    case "rename":
                        ArenaModels.AskRenameCommand.Execute(null);
                        break;
                    case "duplicate":
                        ArenaModels.AskDuplicateCommand.Execute(null);
                        break;
                    case "delete":
                        ArenaModels.AskDeleteCommand.Execute(null);
                        break;
                    default:
                        break;
                }
                break;
            case "arena":
            case "arenas":
            case "createarena":
                PageIndex = ArenasPage;
                try
                {
                    // As on the fly-ins page, a failure to load the game's fly-ins is caught and
                    // dropped, so the arenas page still shows.
                    await LoadGameFlyInsAsync();
                }
                catch
                {
                    // the shot goes on without the game's fly-ins
                }
                var arenaChange = Environment.GetEnvironmentVariable("ALROVIO_SHOT_ARENA");
                if (arenaChange != null && arenaChange.Length > 0)
                {
                    // The arena row is matched case-insensitively by name, and the wait that
                    // follows bounds the layout's reading to about 25 seconds.
                    var row = Arenas.Rows.FirstOrDefault(r => r.Name.Equals(arenaChange, StringComparison.OrdinalIgnoreCase));
                    if (row != null)
                    {
                        Arenas.Selected = row;
                    }
                }
                // the layout is read behind a frame or two
                for (var waited = 0; waited < 500 && Arenas.View.Reading; waited++)
                {
                    await Task.Delay(50);
                }
                // These three runs happen before any arena editor is opened here. Each takes over
                // and ends the section.
                if (page == "arena" && Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDITTEST") == "crowdsets")
                {
                    await LightsTest.RunCrowdSetsAsync(this);
                    break;
                }
                if (page == "arena" && Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDITTEST") == "lights")
                {
                    await LightsTest.RunEditorAsync(this);
                    break;
                }
                if (page == "arena" && Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDITTEST") == "models")
                {
                    await ArenaModelsTest.RunAsync(this);
                    break;
                }
                if (page == "arena")
                {
                    var arenaRow = Arenas.Selected;
                    if (arenaRow != null)
                    {
                        // When ArenaEditor is null, the pattern in the wait below is false, so the
                        // loop ends at once instead of waiting.
                        OpenArena(arenaRow.Item);
                        // the editor reads behind a frame or two, so the shot
                        // waits until its screen is there
                        for (var waited = 0; waited < 500 && ArenaEditor?.View is { Reading: true }; waited++)
                        {
                            await Task.Delay(50);
                        }
                        // These three runs start after the editor has read, and each one ends the
                        // section.
                        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDITTEST") == "colour")
                        {
                            LightColourTest.Run(this);
                            break;
                        }
                        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDITTEST") == "lightplay")
                        {
                            LightPlayTest.Run(this);
                            break;
                        }
                        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDITTEST") == "lightedit")
                        {
                            LightEditTest.Run(this);
                            break;
                        }
                        // the scene starts at the given moment of the fly-in
                        if (double.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_PLAYFLYIN"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var meetTime)
                            && ArenaEditor != null)
                        {
                            // The time is read in the invariant culture, and it is used only when
                            // an editor is open.
                            await ArenaEditor.FlyInAtAsync(meetTime);
                        }
                        // the light sets, a set and a light open and one light's times picked
                        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_LIGHTS") == "1")
                        {
                            var lights = ArenaEditor;
                            if (lights != null)
                            {
                                // Everything from here to the copy ticks runs only for LIGHTS "1"
                                // and an open editor. The lights tab is switched on first.
                                lights.IsLightsTab = true;
                                if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_SET"), out var lightSet))
                                {
                                    // SET is passed to SelectLightSet unchanged. Unlike NUMBERS
                                    // and EDIT, it is not shifted by one here.
                                    lights.SelectLightSet(lightSet);
                                }
                                if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_NUMBERS"), out var openedKey))
                                {
                                    // NUMBERS counts from 1. An out-of-range number gives null and
                                    // opens nothing.
                                    var row = lights.LightRows.ElementAtOrDefault(openedKey - 1);
                                    if (row != null)
                                    {
                                        row.NumbersOpen = true;
                                    }
                                }
                                var colourPick = Environment.GetEnvironmentVariable("ALROVIO_SHOT_COLOUR")?.Split(':');
                                if (colourPick != null && colourPick.Length >= 1 && int.TryParse(colourPick[0], out var colourLight))
                                {
                                    // COLOUR "2:3" opens light 2's row and calls ToggleColour(1,
                                    // 2). "2" alone calls ToggleColour(1, null) without opening
                                    // the row. A non-numeric key part also gives null.
                                    int? colourKey = colourPick.Length > 1 && int.TryParse(colourPick[1], out var colourStep) ? colourStep - 1 : null;
                                    if (colourKey != null)
                                    {
                                        // a key's colour shows in its own pickers, so that light opens
                                        var row = lights.LightRows.ElementAtOrDefault(colourLight - 1);
                                        if (row != null)
                                        {
                                            row.NumbersOpen = true;
                                        }
                                    }
                                    // The light part of COLOUR is not range-checked here;
                                    // ToggleColour receives the zero-based value as computed.
                                    lights.ToggleColour(colourLight - 1, colourKey);
                                }
                                if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_EDIT"), out var editedLight))
                                {
                                    var row = lights.LightRows.ElementAtOrDefault(editedLight - 1);
                                    if (row != null)
                                    {
                                        // The edit toggle, and the change when MAKECHANGE is "1",
                                        // run on the row found by its one-based EDIT number.
                                        lights.ToggleEdit(row);
                                        if (Environment.GetEnvironmentVariable("ALROVIO_SHOT_MAKECHANGE") == "1")
                                        {
                                            lights.MakeChange(row);
                                        }
                                        // The row is read again by index after the edit calls, so
                                        // PickMoment gets the row now at that position. The
                                        // indexer throws if that position no longer exists.
                                        row = lights.LightRows[editedLight - 1];
                                        // PICKKEY counts from 1 and is checked against the light's
                                        // key count. The chosen key's T is passed as the moment.
                                        if (int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_PICKKEY"), out var pickedKey)
                                            && row.Light is { } pickedLight && pickedKey >= 1 && pickedKey <= pickedLight.Keys.Count)
                                        {
                                            lights.PickMoment(row, pickedLight.Keys[pickedKey - 1].T);
                                        }
                                    }
                                }
                                var copyMove = Environment.GetEnvironmentVariable("ALROVIO_SHOT_COPY");
                                if (copyMove != null && copyMove.Length > 0)
                                {
                                    // "set" opens the copy view for the whole set. A number opens
                                    // the copy view for that light, counted from 1. Other text
                                    // opens nothing.
                                    if (copyMove == "set")
                                    {
                                        lights.ShowCopySetCommand.Execute(null);
                                    }
                                    else if (int.TryParse(copyMove, out var copiedLight))
                                    {
                                        var row = lights.LightRows.ElementAtOrDefault(copiedLight - 1);
                                        if (row != null)
                                        {
                                            lights.ShowCopyLight(row);
                                        }
                                    }
                                    // COPYTICK is a comma list of set numbers with empty entries
                                    // dropped, so "1,,3" ticks sets 1 and 3. Non-numbers and
                                    // disabled rows are skipped.
                                    foreach (var tick in (Environment.GetEnvironmentVariable("ALROVIO_SHOT_COPYTICK") ?? "")
                                        .Split(',', StringSplitOptions.RemoveEmptyEntries))
                                    {
                                        if (int.TryParse(tick, out var ticked))
                                        {
                                            var choice = lights.LightCopy.Rows.FirstOrDefault(r => r.Set == ticked);
                                            if (choice != null && choice.Enabled)
                                            {
                                                choice.IsTicked = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        var chooser = Environment.GetEnvironmentVariable("ALROVIO_SHOT_CHOOSER");
                        // CHOOSER here takes "big", "thumbnail" or "name". Any other value gives
                        // null and no chooser opens. The roster wrestler section reads the same
                        // variable with different values.
                        PictureKind? kind = chooser switch
                        {
                            "big" => PictureKind.StagePicture,
                            "thumbnail" => PictureKind.StageThumbnail,
                            "name" => PictureKind.StageName,
                            _ => null,
                        };
                        if (kind != null)
                        {
                            var editor = ArenaEditor;
                            if (editor != null)
                            {
                                // The chooser opens first. STAGEPICK then either opens the stage
                                // pictures view with "open" or picks a choice by number.
                                editor.OpenStageChooser(kind.Value);
                                var pick = Environment.GetEnvironmentVariable("ALROVIO_SHOT_STAGEPICK");
                                if (pick == "open")
                                {
                                    editor.OpenStagePicturesCommand.Execute(null);
                                }
                                else if (int.TryParse(pick, out var picked))
                                {
                                    // The number counts from 1 across all groups in turn. With
                                    // groups of 3 and 2 rows, "4" is the first row of the second
                                    // group.
                                    var choice = editor.StageChoices.SelectMany(g => g.Rows).ElementAtOrDefault(picked - 1);
                                    if (choice != null)
                                    {
                                        editor.UseStageChoice(choice);
                                    }
                                }
                            }
                        }
                    }
                    // The arena section ends here, so the create step below runs only for the
                    // "createarena" key.
                    break;
                }
                if (page == "createarena")
                {
                    // A new arena is created without awaiting, and the model is set right after.
                    Arenas.CreateNewCommand.Execute(null);
                    // the model the new arena is built on, by game venue, standard arena or own model
                    var asModel = Environment.GetEnvironmentVariable("ALROVIO_SHOT_MODEL");
                    if (asModel != null && asModel.Length > 0)
                    {
                        // The model name is tried first as a game venue, where a negative result
                        // means no match, then as a standard arena, then as an own model by
                        // case-insensitive name. If none matches, PickedModel becomes null.
                        Arenas.PickedModel = Alrovio.App.Services.GameArenas.Venue(asModel) is var got && got >= 0
                            ? Alrovio.App.Services.ArenaParts.GameKey(got)
                            : Alrovio.App.Services.StandardArenas.Named(asModel) is { } standard
                                ? Alrovio.App.Services.StandardArenas.Key(standard)
                                : Alrovio.App.Services.ArenaModelLibrary.List(Home)
                                    .FirstOrDefault(m => m.Name.Equals(asModel, StringComparison.OrdinalIgnoreCase))?.FolderName;
                    }
                }
                break;
            default:
                // Any unlisted key only shows the animations page; no row or dialog is set.
                PageIndex = AnimationsPage;
                break;
        }
    }
}
