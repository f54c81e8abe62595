using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Alrovio.Core;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class ProjectsViewModel
{
    // A wrestler lands in a slot. Its own old one is offered first:
    // modelled on it is the honest default. A wrestler with nothing
    // behind it goes to a new one, and a new one is a clean canvas.
    List<WhereChoice> WrestlerChoices(string? madeFor, out string start)
    {
        var list = new List<WhereChoice>();

        // NEW SLOTS first: a second project's wrestler drops into a new
        // slot of its own, and a real slot the project already has can
        // still take one more of them. Up to three to a slot.
        var open = _slots.Where(s => s.IsNew && s.Places.Count < 3).ToList();
        // NEW SLOT is always the first choice, even when no new slot has room.
        list.Add(new WhereChoice { Key = NewSlotChoice, Label = "NEW SLOT" });
        // The heading only appears when some new slot still holds fewer than three places.
        if (open.Count > 0)
        {
            list.Add(new WhereChoice { Key = "", Label = "NEW SLOTS", IsHeading = true });
            // TargetSlot reads the number back from the text after "Added to new slot ", so this
            // key and that prefix must stay the same.
            list.AddRange(open.Select(s => new WhereChoice
            {
                Key = $"Added to new slot {s.Number}",
                Label = s.Places.Count > 0 ? Describe(s, s.Places[0]).Item1.ToUpperInvariant() : $"NEW SLOT {s.Number}",
            }));
        }

        list.Add(new WhereChoice { Key = "", Label = "ORIGINAL", IsHeading = true });
        list.AddRange(_slots.Where(s => !s.IsNew).Select(s => new WhereChoice
        {
            Key = "In place of " + s.Short.ToUpperInvariant(),
            Label = s.Short.ToUpperInvariant(),
        }));

        // The keys upper-case the short name. TargetSlot matches it without regard to case, so
        // either casing finds the slot.
        start = madeFor != null && GameWrestler(madeFor) is { } own ? "In place of " + own.Item1.ToUpperInvariant()
              : NewSlotChoice;
        return list;
    }

    List<WhereChoice> ArenaChoices(string? madeFor, out string start)
    {
        var list = new List<WhereChoice>
        {
            new() { Key = NewPlaceChoice, Label = "NEW STAGE" },
            new() { Key = "", Label = "ORIGINAL", IsHeading = true },
        };
        // Keyed by the name on the button, because that is what tells two
        // apart: HELSINKI 3 is a game venue and its own arena is a build.
        list.AddRange(_stages.Where(s => !s.IsNew).Select(s => new WhereChoice
        {
            Key = "In place of " + s.Name,
            Label = s.Name.ToUpperInvariant(),
        }));

        // An arena's own stage is found by venue, and only among the game's stages.
        var own = madeFor == null ? null : _stages.FirstOrDefault(
            s => !s.IsNew && s.Venue == ArenaMod.PlaceOf(madeFor));
        start = own != null ? "In place of " + own.Name : NewPlaceChoice;
        return list;
    }

    /// <summary>
    /// Plural(1, "attire") gives "1 attire". Plural(3, "attire") and Plural(0, "attire") give "3
    /// attires" and "0 attires".
    /// </summary>
    static string Plural(int n, string one) => n == 1 ? "1 " + one : $"{n} {one}s";

    // A mod package handed to a project. When the project already has
    // the same mod the install becomes an UPDATE: the same places, and
    // the cast left as it is.
    public void OpenInstall(string zip)
    {
        var project = _project;
        if (project == null) return;

        // A package that can't be read opens the NotAMod message and leaves the form as it was.
        var (package, message) = DownloadLibrary.Open(_main.Home, zip);
        if (package == null) { NotAModText = message ?? "It can't be read."; NotAModOpen = true; return; }
        _package = package;
        // A null _adding marks this as a package install, not an ADD.
        _adding = null;
        var mod = package.Mod;
        // A copy with the same Id, in any case, makes this an update.
        var installed = ProjectSaver.Copies(project)
            .FirstOrDefault(c => c.Id.Equals(mod.Id, StringComparison.OrdinalIgnoreCase));
        _updating = installed != null;

        InstallTitle = "Install " + mod.Name.ToUpperInvariant() + " into " + project.Name;
        InstallPicksProject = false;

        var made = new List<string>();
        if (mod.Wrestlers.Count > 0) made.Add(Plural(mod.Wrestlers.Count, "wrestler"));
        if (mod.Arenas.Count > 0) made.Add(Plural(mod.Arenas.Count, "arena"));
        if (mod.HasMenus) made.Add("a menu theme");
        if (mod.HasVideos) made.Add("a video theme");
        if (mod.HasMusic) made.Add("a music theme");
        if (mod.Moves.Count > 0) made.Add(Plural(mod.Moves.Count, "move"));
        // For example "2 wrestlers · 1 arena". A mod with none of these reads "a mod".
        InstallIn = made.Count == 0 ? "a mod" : string.Join(" · ", made);
        WhereRows.Clear();
        InstallLines.Clear();
        InstallWarn = "";

        if (_updating)
        {
            InstallLines.Add("IN " + project.Name.ToUpperInvariant() + ": version "
                + (installed!.Version.Length > 0 ? installed.Version : "?"));
            InstallLines.Add("THIS ONE: version " + (mod.Version.Length > 0 ? mod.Version : "?"));
            InstallLines.Add("It keeps its places.");
            InstallConfirm = mod.Version.Length > 0 ? "Install version " + mod.Version : "Install";
            // The versions are compared only when both parse as integers. Any other version never
            // warns.
            if (int.TryParse(installed!.Version, out var ours) && int.TryParse(mod.Version, out var theirs)
                && theirs < ours)
            {
                InstallWarn = project.Name + " has the newer one.";
                InstallConfirm = "Install version " + mod.Version + " anyway";
            }
        }
        else
        {
            InstallConfirm = "Install";
            foreach (var folder in mod.Wrestlers)
            {
                var attires = AttiresIn(mod.Folder, folder);
                var whereBy = WrestlerChoices(
                    mod.Places.GetValueOrDefault(folder), out var whereStart);
                WhereRows.Add(new WhereRow
                {
                    Name = NameIn(mod.Folder, folder, attires[0]),
                    Line = Plural(attires.Count, "attire"),
                    Choices = whereBy,
                    Choice = whereStart,
                    Folder = folder,
                    Attires = attires,
                    Names = attires.Select(n => NameIn(mod.Folder, folder, n)).ToList(),
                });
            }
            foreach (var folder in mod.Arenas)
            {
                var whereBy = ArenaChoices(mod.ArenaPlaces.GetValueOrDefault(folder), out var whereStart);
                WhereRows.Add(new WhereRow
                {
                    IsArena = true,
                    Name = ArenaMod.NameIn(mod.Folder, folder).ToUpperInvariant(),
                    Line = "arena",
                    Choices = whereBy,
                    Choice = whereStart,
                    Folder = folder,
                });
            }

            ThemeLines(mod.HasMenus, mod.HasVideos, mod.HasMusic, mod.Name);

            // What the mod could not be run without. Installing this here
            // does not put that here: every project is its own game with
            // nothing in it until it is added.
            var modJson = ModJson(new InstalledCopy("", mod.Folder, mod.Name, mod.Id, mod.Version, DateTime.Now));
            // Entries that aren't strings, and empty strings, are dropped. No "needs" array means
            // no needs.
            var needs = (modJson?["needs"] as JsonArray)?
                .Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "")
                .Where(s => s.Length > 0) ?? [];
            // Each missing need overwrites InstallWarn, so only the last one is shown.
            foreach (var need in needs)
                if (!ProjectSaver.Copies(project).Any(c => Provides(c, need)))
                    InstallWarn = $"{mod.Name.ToUpperInvariant()} needs {need}, which isn't in {project.Name}. "
                        + $"{project.Name} can't be played until it is.";
        }

        FinishOpen();
    }

    // A downloaded piece through ADD: the same install, but the project is
    // the question, the title says what this is, and the changes are shown
    // one at a time as they are chosen.
    public async Task OpenAddAsync(object item)
    {
        // The add form is on the projects side, so the view switches there before the current
        // project is read.
        if (!_main.IsProjectsSide) await _main.ShowProjectsSideCommand.ExecuteAsync(null);
        var project = _project;
        if (project == null) { _main.Message = "Make a project first: + New project, on the PROJECTS side."; return; }

        _package = null;
        _adding = item;
        _updating = false;
        WhereRows.Clear();
        InstallLines.Clear();
        InstallWarn = "";

        string name;
        if (item is RosterWrestler w)
        {
            name = w.Name;
            InstallIn = $"1 wrestler · " + Plural(w.Attires.Count, "attire");
            // An empty MadeFor counts as none, so the row starts on NEW SLOT.
            var where = WrestlerChoices(string.IsNullOrEmpty(w.MadeFor) ? null : w.MadeFor, out var start);
            WhereRows.Add(new WhereRow
            {
                Name = w.Name.ToUpperInvariant(),
                Line = Plural(w.Attires.Count, "attire"),
                Choices = where, Choice = start,
                Attires = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(1, w.Attires.Count)),
                Names = w.Attires.Select(a => ModelLibrary.Find(_main.Home, a.Model)?.Name ?? GamePick.Parse(a.Model)?.Text(_main.GameAttiresNow) ?? "No model").ToList(),
            });
        }
        else if (item is ArenaItem a)
        {
            name = a.Name;
            InstallIn = "1 arena";
            var where = ArenaChoices(string.IsNullOrEmpty(a.MadeFor) ? null : a.MadeFor, out var start);
            WhereRows.Add(new WhereRow { IsArena = true, Name = a.Name.ToUpperInvariant(), Line = "arena", Choices = where, Choice = start });
        }
        else if (item is MenuThemeItem m) { name = m.Name; InstallIn = "a menu theme"; ThemeLines(true, false, false, name); }
        else if (item is VideoThemeItem v) { name = v.Name; InstallIn = "a video theme"; ThemeLines(false, true, false, name); }
        else if (item is MusicThemeItem u) { name = u.Name; InstallIn = "a music theme"; ThemeLines(false, false, true, name); }
        else return;

        InstallTitle = "Add " + name.ToUpperInvariant() + " to " + project.Name;
        // _openingAdd is true only while the project list is filled and the current project is
        // picked.
        _openingAdd = true;
        InstallProjects.Clear();
        foreach (var p in Projects) InstallProjects.Add(p.Name);
        InstallProject = project.Name;
        InstallPicksProject = true;
        _openingAdd = false;
        InstallConfirm = "Add to " + project.Name;
        FinishOpen();
    }

    void ThemeLines(bool menus, bool videos, bool music, string name)
    {
        // Two lines for each kind the item brings: what is chosen now, and what comes after.
        foreach (var (has, kind) in new[] { (menus, "menus"), (videos, "videos"), (music, "music") })
        {
            if (!has) continue;
            var now = Themes.FirstOrDefault(t => t.Kind == kind);
            // When no theme of this kind is chosen, the line says "original".
            InstallLines.Add(ProjectConvert.Words(kind).ToUpperInvariant() + " NOW: "
                + (now != null && now.IsChosen ? now.Name : "original"));
            InstallLines.Add("AFTER: " + name.ToUpperInvariant());
        }
    }

    void FinishOpen()
    {
        foreach (var row in WhereRows)
        {
            // Each row redraws itself on change. The first call draws its starting preview.
            row.Changed = () => ShowAfter(row);
            ShowAfter(row);
        }
        InstallHasRows = WhereRows.Count > 0;
        Error = "";
        InstallOpen = true;
    }

    // Where a row's choice lands. "In place of X" is that slot; a
    // "Added to new slot N" is one of this project's new slots, and it
    // keeps filling until it holds three.
    Slot? TargetSlot(WhereRow row)
    {
        // [12..] drops "In place of ". Only game slots match this choice.
        if (row.Choice.StartsWith("In place of "))
            return _slots.FirstOrDefault(s => !s.IsNew && s.Short.Equals(
                row.Choice[12..], StringComparison.OrdinalIgnoreCase));
        // [18..] drops "Added to new slot ". A number that doesn't parse gives no slot.
        if (row.Choice.StartsWith("Added to new slot ") && int.TryParse(row.Choice[18..], out var number))
            return _slots.FirstOrDefault(s => s.IsNew && s.Number == number);
        return null;
    }

    void ShowAfter(WhereRow row)
    {
        if (row.IsArena)
        {
            // Arena keys keep the stage name as it is written, so the match is exact.
            var replacing = row.Choice.StartsWith("In place of ")
                ? _stages.FirstOrDefault(s => !s.IsNew && s.Name == row.Choice[12..]) : null;
            row.IsTaken = row.HasCards = false;
            row.StageWarn = replacing?.Arena != null ? DescribeStage(replacing).Item1 + " is there" : "";
            row.HasAfter = true;
            row.After = replacing != null
                ? $"{replacing.Name.ToUpperInvariant()}, AFTER: {row.Name}"
                : $"NEW STAGE, AFTER: {row.Name}";
            return;
        }
        var slot = TargetSlot(row);
        var newSlot = row.Choice == NewSlotChoice;
        // A heading, whose key is empty, or an unknown slot gives no target. The whole preview is
        // cleared and confirm is rechecked.
        if (slot == null && !newSlot) { row.IsTaken = row.HasCards = row.HasAttireRows = row.HasAfter = false; row.AttireRows.Clear(); row.Result = null; UpdateCanConfirm(); return; }

        // The boxes carry the places, so they are drawn once for this
        // row and worded from then on. Re-drawing them on every chosen-
        // event would tear down the very combo being used to pick.
        if (row.AttireRowsFor != row.Choice) MakeAttireRows(row, newSlot);
        // A box warns only when its place exists in the slot and holds something that isn't the
        // game's own.
        foreach (var att in row.AttireRows)
        {
            var number = AttirePlaceRow.NumberOf(att.Choice);
            att.Warn = slot != null && number > 0 && number <= slot.Places.Count && !slot.Places[number - 1].IsGame
                ? Describe(slot, slot.Places[number - 1]).Item1 + " is there" : "";
        }

        // TAKEN is not shown here: when attires go in it is the boxes
        // that say where they land.
        row.IsTaken = false;

        // The preview is recalculated only when something that changes
        // it actually changed, so a card changed or removed by hand is
        // not undone by the next redraw.
        var inputs = row.Choice + "|" + string.Join(",", System.Linq.Enumerable.Select(row.AttireRows, r => r.Choice));
        // The key is the row choice plus every box's choice. A hand edit to Result survives until
        // one of these changes.
        if (row.Result == null || row.ResultFor != inputs)
        {
            row.Result = Placed(row, slot);
            row.ResultFor = inputs;
        }
        // Incoming places are named by their attire's position in row.Attires.
        var names = row.Result.Select(p =>
            p.Mod == "?incoming" ? row.Names[row.Attires.IndexOf(p.Attire)]
            : Describe(slot, p).Item1).ToList();
        row.AfterCards.Clear();
        // A card can be removed only while more than one remains, the same rule RemoveAfter keeps.
        for (var i = 0; i < row.Result.Count; i++)
        {
            var place = row.Result[i];
            AttireCardRow card;
            if (place.Mod == "?incoming")
            {
                // Nothing here yet: no picture to look for. THIS is what
                // lands here.
                card = new AttireCardRow { Index = i, IsAttire = true, Name = names[i], CanRemove = row.Result.Count > 1, Of = "NEW" };
            }
            else
            {
                // Missing is an empty card, not no card. A slot whose
                // wrestler is gone still has its place in it, and the
                // list says so rather than quietly holding fewer cards.
                card = new AttireCardRow { Index = i, IsAttire = true, Name = names[i], CanRemove = row.Result.Count > 1, Of = Describe(slot, place).Item2 };
                // The picture arrives later and is set on the card captured in this pass.
                LoadPictureAsync(slot, place, false, bitmap => card.Picture = bitmap, i);
            }
            row.AfterCards.Add(card);
        }
        row.HasCards = row.Result.Count > 0;
        // The three headings are the new slot, a numbered new slot, and a game slot's possessive.
        row.After = (newSlot ? "NEW SLOT"
            : slot!.IsNew ? "NEW SLOT " + slot.Number
            : Alrovio.App.Services.SlotRules.Possessive(slot.Short.ToUpperInvariant()) + " SLOT") + ", AFTER";
        // Wrestler rows show their preview through the cards, not the After line.
        row.HasAfter = false;
        UpdateCanConfirm();
    }

    // Each attire's own box, with the places it could go. A name is
    // taken once, so choosing a place already chosen moves the other
    // attire off it: there is no way to leave two attires on the same one.
    void MakeAttireRows(WhereRow row, bool newSlot)
    {
        row.AttireRows.Clear();
        row.AttireRowsFor = row.Choice;
        // Places 1 to 3, then "Not added": four choices.
        var all = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Append(
            System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(1, 3), AttirePlaceRow.Place), "Not added"));
        // At most three boxes, one for each place. Attires past the third get none.
        for (var i = 0; i < row.Attires.Count && i < 3; i++)
        {
            // A new slot opens with one attire in it, and the rest are
            // added from there. A slot that is taken is no different:
            // each attire picks where it goes. Two going to the same
            // place cannot be chosen, because a name is taken once.
            var choices = newSlot
                ? (i == 0 ? new List<string> { AttirePlaceRow.Place(1) } : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Skip(all, 1)))
                : all;
            // Box i starts on place i+1, so the boxes open on different places.
            var attireRow = new AttirePlaceRow { Attire = row.Attires[i], Name = row.Names[i], Choices = choices, Choice = AttirePlaceRow.Place(i + 1) };
            attireRow.Changed = (changed, was) => SwapPlaces(row, changed, was);
            row.AttireRows.Add(attireRow);
        }
        row.HasAttireRows = row.AttireRows.Count > 0;
    }

    void SwapPlaces(WhereRow row, AttirePlaceRow changed, string was)
    {
        // "Not added" may be shared, so it moves nobody.
        if (changed.Choice != "Not added")
            foreach (var other in row.AttireRows)
                if (other != changed && other.Choice == changed.Choice)
                    other.Choice = other.Choices.Contains(was) ? was : "Not added";
        ShowAfter(row);
    }

    // What a slot holds once the new bunch is part of it, by
    // placement: an attire goes to its place, whether that place is
    // taken already or not. "Not added" goes nowhere, and each
    // attire takes a different place by construction.
    static List<SlotPlace> Placed(WhereRow row, Slot? slot)
    {
        // A slot has three places. Its current ones are copied in order, then each box overwrites
        // its place.
        var by = new SlotPlace?[3];
        for (var p = 0; slot != null && p < slot.Places.Count && p < by.Length; p++) by[p] = slot.Places[p];
        foreach (var att in row.AttireRows)
        {
            var number = AttirePlaceRow.NumberOf(att.Choice);
            if (number > 0)
                by[number - 1] = SlotPlace.Of("?incoming",
                    row.Folder.Length > 0 ? row.Folder : "?", att.Attire);
        }
        // Empty places are dropped, so gaps close up. A slot with one place and a box on place 3
        // gives two entries.
        return by.OfType<SlotPlace>().ToList();
    }

    /// <summary>
    /// Confirm needs every wrestler row with boxes to add at least one attire. Arena rows never
    /// block it.
    /// </summary>
    void UpdateCanConfirm() => InstallCanConfirm = WhereRows.Where(r => !r.IsArena).All(
        r => r.AttireRows.Count == 0 || r.AttireRows.Any(
            a => a.Choice != "Not added"));

    // One card of the preview changed for another place of the slot.
    [RelayCommand]
    private void ChangeAfter(AttireCardRow card)
    {
        var row = WhereRows.FirstOrDefault(r => r.AfterCards.Contains(card));
        // A card left over from an earlier redraw may point past the current list.
        if (row?.Result == null || card.Index >= row.Result.Count) return;
        if (TargetSlot(row) is not { } slot) return;
        var at = card.Index;
        OpenPicker(at, false, false, slot, place =>
        {
            // Result may have been rebuilt while the picker was open, so the index is checked
            // again.
            if (row.Result != null && at < row.Result.Count) row.Result[at] = place;
            ShowAfter(row);
        });
    }

    [RelayCommand]
    private void RemoveAfter(AttireCardRow card)
    {
        var row = WhereRows.FirstOrDefault(r => r.AfterCards.Contains(card));
        // The last card can't be removed.
        if (row?.Result == null || row.Result.Count <= 1 || card.Index >= row.Result.Count) return;
        // ResultFor is left as it is, so ShowAfter keeps this hand edit.
        row.Result.RemoveAt(card.Index);
        ShowAfter(row);
    }

    // Close the install form. A package that never went in is taken out
    // again, so nothing half-installed is left under HOME.
    [RelayCommand]
    private void CancelInstall()
    {
        InstallOpen = false;
        DownloadLibrary.Discard(_package);
        _package = null;
    }

    [RelayCommand]
    private void CloseNotAMod() => NotAModOpen = false;
}
