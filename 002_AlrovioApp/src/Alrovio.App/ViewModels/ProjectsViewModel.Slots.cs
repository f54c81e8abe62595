/*
 * Edits the open project's slots and saves each change at once, and also launches the linked game.
 * Small edits (move, back to the game's own attires, remove or reorder a new slot) go straight to
 * Apply or to Save/ReadProject/ShowSlots. OpenPicker fills PickRows and stores the pick state
 * (_pickTarget, _pickWhole, _pickNewSlot, _pickInto). Pick, and through it ResolveAsync, later
 * reads that state. Picking a whole wrestler leads instead through ShowWhole and ShowWholeAfter to
 * a preview that RemoveFromWhole trims, and ConfirmWhole installs what it needs and saves.
 */
using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>The slots of the open project, the right panel (a slot, or the new-slot card), and the changes that
/// are saved at once: reorder, remove, nudge an own attire, change one or add one from the picker.</summary>
public partial class ProjectsViewModel
{
    /// <summary>Move an own attire one step, save, and show the rebuilt slot with its old attire picked.</summary>
    public void MoveAttire(AttireCardRow card, int to)
    {
        var slot = Picked;
        // Nothing happens without a picked slot, for a card that is not an attire, for a target
        // outside the slot's places, or for a move onto itself; with three places, moving card 0
        // to 2 passes SlotRules.Move(places, 0, 2).
        if (slot == null || !card.IsAttire || to < 0 || to >= slot.Places.Count || to == card.Index) return;
        Apply(slot, SlotRules.Move(slot.Places, card.Index, to));
    }

    [RelayCommand] private void BackToGames()
    {
        var slot = Picked;
        // New slots are skipped; a game slot gets SlotRules.GamesOwn of its attire count in place
        // of its current places.
        if (slot != null && !slot.IsNew) Apply(slot, SlotRules.GamesOwn(slot.Count));
    }

    [RelayCommand] private void RemoveSlot()
    {
        var slot = Picked;
        // _picked is cleared before Apply runs with an empty list, so afterwards the panel no
        // longer points at this slot's key; game slots are never touched here.
        if (slot != null && slot.IsNew) { _picked = ""; Apply(slot, []); }
    }

    public void MoveNewSlot(SlotListRow row, int to)
    {
        if (!row.IsNew || !int.TryParse(row.Key[4..], out var from) || to < 0 || to >= _list.NewSlots.Count || to == from) return;
        var moved = _list.NewSlots[from];
        _list.NewSlots.RemoveAt(from);
        _list.NewSlots.Insert(to, moved);
        // The key is renumbered so the moved slot stays picked after Save writes the list and
        // ReadProject and ShowSlots rebuild the panel.
        _picked = $"new:{to}";
        Save();
        ReadProject();
        ShowSlots();
    }

    [RelayCommand] private void ChangeAttire(AttireCardRow? card) { if (card != null) OpenPicker(card.Index); }
    /// <summary>
    /// Target -1 never falls within a slot's places, so Pick takes the Add branch instead of
    /// Change.
    /// </summary>
    [RelayCommand] private void AddAttire() => OpenPicker(-1);
    [RelayCommand] private void PutWhole() => OpenPicker(-1, whole: true);
    [RelayCommand] private void NewSlot() => OpenPicker(-1, whole: true, newSlot: true);
    [RelayCommand] private void ClosePicker() => PickerOpen = false;

    private void OpenPicker(int target, bool whole = false, bool newSlot = false, Slot? forSlot = null, Action<SlotPlace>? into = null)
    {
        if (_project == null) return;
        // _pickInto, when given, makes Pick hand the resolved place to that callback instead of
        // changing the slot.
        _pickInto = into;
        // A given forSlot wins over the picked slot; a new slot has no slot at all.
        var slot = newSlot ? null : forSlot ?? Picked;
        if (slot == null && !newSlot) return;
        _pickTarget = target;
        _pickWhole = whole;
        _pickNewSlot = newSlot;
        PickRows.Clear();
        PickSearch = "";
        // Places already in the slot, used to mark rows "here now" and to keep them out of the
        // first preview.
        var here = slot?.Places ?? [];
        // The game's own attires are offered only when one attire is being picked for an existing
        // game slot.
        if (!whole && slot != null && !slot.IsNew)
        {
            // The project's own attires of this game, numbered the way its wrestler.json numbers them.
            PickRows.Add(new AttirePickRow { IsHeading = true, Text = $"{SlotRules.Possessive(slot.Short.ToUpperInvariant())} OWN" });
            for (var n = 1; n <= slot.Count; n++)
            {
                var place = SlotPlace.Own(n);
                var row = new AttirePickRow { IsAttire = true, Text = slot.Short.ToUpperInvariant(), Line = $"attire {n} of {slot.Short.ToUpperInvariant()}",
                    Place = place, IsHere = here.Contains(place), Right = here.Contains(place) ? "here now" : "" };
                LoadPictureAsync(slot, place, icon: false, bitmap => row.Thumb = bitmap);
                PickRows.Add(row);
            }
        }
        var library = RosterLibrary.List(_main.Home);
        AddGroup("CUSTOM", library.Where(i => i.From == null));
        AddGroup("DOWNLOADED", library.Where(i => i.From != null));
        // Ids of library wrestlers, compared without case, so a project copy of a library wrestler
        // is left out of "IN THIS PROJECT" and not listed twice.
        var known = library.Select(RosterMod.IdOf).Where(id => id != null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var installed = new List<AttirePickRow>();
        foreach (var copy in ProjectPlaces.OnInOrder(_project).Where(c => !known.Contains(c.Id)))
        {
            foreach (var placed in ProjectPlaces.Of(copy))
            {
                // What a wrestler has, counted from the built mod's own folders, so that no attire is offered that is not there.
                var attires = Enumerable.Range(1, 3).Where(n => Directory.Exists(Path.Combine(copy.Folder, placed.Folder, "attires", $"{n}"))).ToList();
                // With no attire folder at all the wrestler still counts as having attire 1, the
                // same rule as AttiresIn.
                if (attires.Count == 0) attires.Add(1);
                // Trailing separators are trimmed first, or GetFileName of "x/y/" would return an
                // empty name.
                var whose = Path.GetFileName(placed.Folder.TrimEnd('/', '\\')).ToUpperInvariant();
                var group = new AttirePickRow { IsWrestler = true, Text = whose, Line = $"{copy.Name} · {(attires.Count == 1 ? "1 attire" : $"{attires.Count} attires")}" };
                installed.Add(group);
                foreach (var attire in attires)
                {
                    var place = SlotPlace.Of(copy.Id, placed.Folder, attire);
                    // Attire rows start hidden; Pick shows them when their wrestler row is opened.
                    var row = new AttirePickRow { IsAttire = true, Parent = group, Place = place, IsShown = false,
                        Text = ProfileName(copy, place) ?? whose, Line = $"attire {attire} of {whose}",
                        IsHere = here.Contains(place), Right = here.Contains(place) ? "here now" : "" };
                    // For a new slot there is no slot, so an empty Slot is passed to
                    // LoadPictureAsync.
                    LoadPictureAsync(slot ?? new Slot { Key = "" }, place, icon: false, bitmap => row.Thumb = bitmap);
                    group.Attires.Add(row);
                    installed.Add(row);
                }
            }
        }
        // The heading is only added when at least one installed wrestler was found.
        if (installed.Count > 0)
        {
            PickRows.Add(new AttirePickRow { IsHeading = true, Text = "IN THIS PROJECT" });
            foreach (var row in installed) PickRows.Add(row);
        }
        AddOriginalGroup(slot, here);

        PickSelected = null;
        // The first preview is the first attire row not already in the slot, even if it is still
        // hidden under a closed wrestler; failing that, the first visible attire row; failing
        // that, the table shows a hint.
        if (PickRows.FirstOrDefault(r => r.IsAttire && !here.Contains(r.Place!)) is { } preview)
            SelectPick(preview);
        else if (PickRows.FirstOrDefault(r => r.IsAttire && r.IsShown) is { } first)
            SelectPick(first);
        else PickTable.ShowAsync(null, "Pick an attire to see its model.");
        PickerOpen = true;
        // Scrolling happens after the picker is open so the selected row can be brought into view.
        if (PickSelected != null) ScrollPickTo?.Invoke(PickSelected, null!);
    }

    [RelayCommand] private async Task Pick(AttirePickRow? row)
    {
        if (row == null || row.IsHeading || _project is not { } project) return;
        // Outside whole mode a wrestler row only opens or closes its attires, and scrolls to the
        // last one so the group can be seen.
        if (row is { IsWrestler: true } && !_pickWhole)
        {
            row.IsOpen = !row.IsOpen;
            foreach (var attire in row.Attires) attire.IsShown = row.IsOpen;
            if (row.IsOpen) ScrollPickTo?.Invoke(row, row.Attires.LastOrDefault()!);
            return;
        }
        if (row.IsWrestler)
        {
            // The three lists have one entry per attire of the wrestler, in the same order: its
            // library pair, its game original pair, and its place. _wholeFrom indexes all three.
            _wholeLibrary = row.Attires.Select(a => a.Library == null ? null : ((RosterWrestler, int)?)(a.Library, a.Attire)).ToList();
            _wholeOriginal = row.Attires.Select(a => a.Game != null ? ((string, int)?)(a.GameShort, a.Attire) : null).ToList();
            // A row without a place falls back to OriginalPlace for a game attire, or to a place
            // with "?" id and folder otherwise.
            _wholePlaces = row.Attires.Select(a => a.Place ?? (a.Game == null ? SlotPlace.Of("?", "?", a.Attire) : OriginalPlace(a.GameShort!, a.Attire))).ToList();
            WholeName = row.Text;
            PickerOpen = false;
            ShowWhole();
            return;
        }
        var place = await ResolveAsync(project, row);
        // When nothing resolves, the picker stays open; ResolveAsync may have set Error.
        if (place == null) return;
        PickerOpen = false;
        // The callback is cleared before it runs, and the project is reread first because
        // ResolveAsync may have installed a mod.
        if (_pickInto != null) { var into = _pickInto; _pickInto = null; ReadProject(); into(place); return; }
        ReadProject();
        var slot = Picked;
        if (slot == null) return;
        // A target inside the slot's places changes that place; -1 or a stale index adds one.
        Apply(slot, _pickTarget >= 0 && _pickTarget < slot.Places.Count
            ? SlotRules.Change(slot.Places, _pickTarget, place) : SlotRules.Add(slot.Places, place));
    }

    private async Task<SlotPlace?> ResolveAsync(GameProject project, AttirePickRow row)
    {
        // A row with a place (own or installed) is used as is; a game original goes through
        // OriginalAttireAsync; a library wrestler is installed into the project first; any other
        // row gives null.
        if (row.Place != null) return row.Place;
        if (row.Game != null)
        {
            var (error, place) = await OriginalAttireAsync(project, row.GameShort!, row.Attire);
            if (error != null) Error = error;
            return place;
        }
        if (row.Library == null) return null;
        var (message, id, folder) = ProjectInstall.Wrestler(_main.Home, project, row.Library, _main.Author);
        if (message != null) { Error = message; return null; }
        return SlotPlace.Of(id!, folder!, row.Attire);
    }

    private void ShowWhole()
    {
        var slot = _pickNewSlot ? null : Picked;
        var from = slot?.Places ?? [];
        _wholeResult = SlotRules.PutWhole(from, _wholePlaces!);
        // Where each card came from: its spot among the incoming attires, or -1 for one the slot kept.
        _wholeFrom = _wholeResult.Select((_, i) => i < Math.Min(_wholePlaces!.Count, 3) ? i : -1).ToList();
        WholeTitle = slot == null ? "A new slot" : slot.IsNew ? $"Put a whole wrestler in new slot {slot.Number}" : "Put a whole wrestler in " + SlotRules.Possessive(slot.Short.ToUpperInvariant()) + " slot";
        // A new slot is titled with the number it will get, one past the current slot count.
        WholeAfterTitle = slot == null ? $"NEW SLOT {_slots.Count + 1}, AFTER" : Title(slot) + ", AFTER";
        WholeConfirm = slot == null ? "Add " + WholeName + " as a new slot" : "Put " + WholeName + " here";
        ShowWholeAfter();
        WholeOpen = true;
    }

    private void ShowWholeAfter()
    {
        var slot = _pickNewSlot ? null : Picked;
        WholeAfter.Clear();
        // A copy of the slot's key, short name, count and own flag (blank for a new slot), used to
        // describe and draw the kept places.
        var shown = new Slot { Key = slot?.Key ?? "", Short = slot?.Short ?? "", Count = slot?.Count ?? 0, IsOwn = slot?.IsOwn ?? false };
        for (var i = 0; i < _wholeResult!.Count; i++)
        {
            var from = _wholeFrom[i];
            var incoming = from >= 0 ? _wholeLibrary![from] : null;
            // Only _wholeOriginal is bounds-checked; both lists come from the same attires, so
            // their lengths match.
            var incomingOriginal = from >= 0 && from < _wholeOriginal!.Count ? _wholeOriginal[from] : null;
            AttireCardRow card;
            if (incomingOriginal is { } original)
            {
                var name = original.Short.ToUpperInvariant();
                // CanRemove matches RemoveFromWhole's guard: the last remaining card cannot be
                // removed.
                card = new AttireCardRow { Index = i, IsAttire = true, Name = name, Of = $"attire {original.Attire} of {name}", CanRemove = _wholeResult.Count > 1 };
                if (GameAttireOf(original.Short, original.Attire) is { } game) SetCardIconAsync(card, game);
            }
            else if (incoming is { } library)
            {
                // One attire of one wrestler of the library, by his profile, the way a wrestler card reads.
                var parts = library.Library.Attires[library.Attire - 1];
                var profile = RosterLibrary.Profile(_main.Home, parts.Profile);
                card = new AttireCardRow { Index = i, IsAttire = true, Name = (profile?.ShortName is { Length: > 0 } s ? s : library.Library.Name).ToUpperInvariant(),
                    Of = $"attire {library.Attire} of {library.Library.Name.ToUpperInvariant()}", CanRemove = _wholeResult.Count > 1,
                    Picture = AttirePictures.Now(_main, parts.Render, PictureKind.Render, 200) };
            }
            else
            {
                var place = _wholeResult[i];
                var (name, of, _, _) = Describe(shown, place);
                var row = new AttireCardRow { Index = i, IsAttire = true, Name = name, Of = of, CanRemove = _wholeResult.Count > 1 };
                LoadPictureAsync(shown, place, false, bitmap => row.Picture = bitmap, i);
                card = row;
            }
            WholeAfter.Add(card);
        }
    }

    [RelayCommand] private void RemoveFromWhole(AttireCardRow? card)
    {
        // A card's Index is its position at the last redraw; the same index is removed from both
        // lists so they stay aligned, and the rebuild renumbers the cards.
        if (card == null || _wholeResult!.Count <= 1 || card.Index >= _wholeResult.Count) return;
        _wholeResult.RemoveAt(card.Index);
        _wholeFrom.RemoveAt(card.Index);
        ShowWholeAfter();
    }

    [RelayCommand] private void CancelWhole() => WholeOpen = false;

    [RelayCommand] private async Task ConfirmWhole()
    {
        if (_project is not { } project) return;
        // Library and game originals are installed as real mods, so the project saves their own place (a copy's folder
        // and attire); one mod is reused for cards that came from the same wrestler.
        var places = new List<SlotPlace>();
        (string Id, string Folder)? installed = null;
        for (var i = 0; i < _wholeResult!.Count; i++)
        {
            var from = _wholeFrom[i];
            // Each game original is resolved on its own; any failure stops here, leaving the
            // preview open and nothing saved.
            if (from >= 0 && from < _wholeOriginal!.Count && _wholeOriginal[from] is { } original)
            {
                var (error, place) = await OriginalAttireAsync(project, original.Short, original.Attire);
                // A null place without an error still stops, with Error set to an empty string.
                if (error != null || place == null) { Error = error ?? ""; return; }
                places.Add(place);
                continue;
            }
            if (from >= 0 && _wholeLibrary![from] is { } chosen)
            {
                // The library wrestler is installed once, at its first card; later cards reuse its
                // id and folder with their own attire numbers.
                if (installed == null)
                {
                    var (error, id, folder) = ProjectInstall.Wrestler(_main.Home, project, chosen.Library, _main.Author);
                    if (error != null) { Error = error; return; }
                    installed = (id!, folder!);
                }
                places.Add(SlotPlace.Of(installed.Value.Id, installed.Value.Folder, chosen.Attire));
            }
            else places.Add(_wholeResult[i]);
        }
        WholeOpen = false;
        // The project is reread so the mods just installed are known before the slot is saved.
        ReadProject();
        if (_pickNewSlot)
        {
            // A new slot is appended and picked by its key, then saved and redrawn the same way
            // MoveNewSlot does.
            _list.NewSlots.Add(places);
            _picked = $"new:{_list.NewSlots.Count - 1}";
            Save();
            ReadProject();
            ShowSlots();
            return;
        }
        if (Picked is { } slot) Apply(slot, places);
    }
    /// <summary>Start the linked game on this project.</summary>
    [RelayCommand] private void Play()
    {
        // Play needs an open project and a linked build; a bad status, a missing game program or
        // an already running game each stop it with a message.
        if (_project is not { } project || _main.Link is not { } link) return;
        if (StatusBad) { _main.Message = $"{project.Name} has something to fix first."; return; }
        var exe = GameTest.GameExe(link);
        if (exe == null) { _main.Message = "The linked recomp has no game program built yet: run its setup or build first."; return; }
        if (GameTest.RunningGame() != null) { _main.Message = "The game is already open. Close it first."; return; }
        try
        {
            // The game runs from the link's data folder and gets a file in the game folder plus
            // "--project" and the project name.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                WorkingDirectory = link.DataDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { Path.Combine(link.GameDir, "SLUS_206.39"), "--project", project.Name },
            });
            // The CPU renderer is checked after the start so the message can warn about what will
            // not be drawn.
            _main.Message = DrawnByCpu(link)
                ? $"{project.Name} is starting. Drawn by is set to CPU in the settings program: mods' models and pictures, S-WORD, DABO, the cage and the six-sided ring won't show."
                : $"{project.Name} is starting.";
        }
        catch (Exception e) { _main.Message = $"The game couldn't be started: {e.Message}"; }
    }

    /// <summary>Whether the linked build's settings.toml sets the graphics renderer to CPU.</summary>
    private static bool DrawnByCpu(RecompLink link)
    {
        try
        {
            // A small scan of settings.toml: text after # is dropped (inside quotes as well),
            // [section] lines set the section, and the first renderer key under [graphics]
            // decides. For renderer = "CPU" # note, the value becomes CPU, so the result is true.
            var path = Path.Combine(link.DataDir, "settings.toml");
            if (!File.Exists(path)) return false;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var text = raw.Split('#')[0].Trim();
                if (text.StartsWith('[') && text.Contains(']')) { section = text[1..text.IndexOf(']')].Trim().ToLowerInvariant(); continue; }
                var equals = text.IndexOf('=');
                if (section == "graphics" && equals > 0 && text[..equals].Trim().Equals("renderer", StringComparison.OrdinalIgnoreCase))
                    return text[(equals + 1)..].Trim().Trim('"').Equals("cpu", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return false;
    }
    /// <summary>Open the slot a string names, by key or by title; false when there is none.</summary>
    public bool PickSlotNamed(string name)
    {
        // The first slot whose key or title matches without case is opened.
        var slot = _slots.FirstOrDefault(s => s.Key.Equals(name, StringComparison.OrdinalIgnoreCase)
            || Title(s).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (slot != null) ShowSlot(slot);
        return slot != null;
    }

    /// <summary>What the right panel would list now, in the panel's own words, for the check.</summary>
    public string PickedInWords() => Picked is { } slot ? string.Join(", ", slot.Places.Select(p =>
        { var (name, of, from, _) = Describe(slot, p); return $"{name} ({of}; {from})"; })) : "";

    /// <summary>Reload the project and open again whatever was being added to.</summary>
    private async Task ReopenAddAsync(string project) { var adding = _adding; await ReloadAsync(project); await OpenAddAsync(adding); }

    /// <summary>The numbers of an installed wrestler's attires, by the attire folders on disk: one who has lost his
    /// attire 1 starts at 2, and one with none counts as 1.</summary>
    private static List<int> AttiresIn(string root, string folder)
    {
        // Only folders 1 to 3 are checked; with folders 2 and 3 present the result is [2, 3].
        var present = Enumerable.Range(1, 3).Where(n => Directory.Exists(Path.Combine(root, folder, "attires", $"{n}"))).ToList();
        return present.Count == 0 ? [1] : present;
    }

    /// <summary>The public name of an installed attire, read from its wrestler.json.</summary>
    private static string NameIn(string root, string folder, int attire)
    {
        // The attire's own wrestler.json is tried before the wrestler's. The first non-empty
        // profile name wins, uppercased; a file that fails to read or parse is skipped.
        foreach (var json in new[] { Path.Combine(root, folder, "attires", $"{attire}", "wrestler.json"), Path.Combine(root, folder, "wrestler.json") })
        {
            try
            {
                if (!File.Exists(json)) continue;
                if (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(json))?["profile"]?["name"] is System.Text.Json.Nodes.JsonValue value
                    && value.TryGetValue<string>(out var name) && name.Length > 0) return name.ToUpperInvariant();
            }
            catch { }
        }
        // With no name in either file, the wrestler's folder name is used, uppercased.
        return Path.GetFileName(folder.TrimEnd('/', '\\')).ToUpperInvariant();
    }
}
