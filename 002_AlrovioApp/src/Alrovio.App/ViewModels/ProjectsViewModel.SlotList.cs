using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// Modding/Projects: one slot at a time, everything a player or a mod author
/// needs to know about it.
public partial class ProjectsViewModel : ObservableObject
{
    /// What's in the project: in its own .list.json when it has one, in what
    /// the mods set up otherwise. Either way it's read, never restyled into a list.
    private void ReadProject()
    {
        if (_project is null) return;
        _project = ProjectSaver.Find(_main.Link, _project.Name) ?? _project;
        var project = _project;
        var all = ProjectSaver.List(_main.Link);
        FillCards(all, all.FirstOrDefault(p => p.Name == project.Name));
        _copies = ProjectSaver.Copies(project)
            .GroupBy(c => c.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        _library = new Dictionary<string, RosterWrestler>(StringComparer.OrdinalIgnoreCase);
        foreach (var w in RosterLibrary.List(_main.Home))
        {
            var id = RosterMod.IdOf(w);
            if (id is { Length: > 0 }) _library[id] = w;
        }

        _list = ProjectList.Read(project);
        // Each part the list already has is kept, the ones it lacks are made from the mods.
        _ownList = _list is { HasRoster: true, HasStages: true, HasThemes: true };
        if (!_ownList)
        {
            var fromMods = ProjectConvert.FromMods(project, GameWrestler);
            if (!_list.HasRoster) { _list.Slots.AddRange(fromMods.List.Slots); _list.NewSlots.AddRange(fromMods.List.NewSlots); }
            if (!_list.HasStages) { _list.Stages.AddRange(fromMods.List.Stages); _list.NewPlaces.AddRange(fromMods.List.NewPlaces); }
            if (!_list.HasThemes) { _list.Menus = fromMods.List.Menus; _list.Videos = fromMods.List.Videos; _list.Music = fromMods.List.Music; }
        }
        _usedAtRead = UsedIds(_list);
        NoteNewAsRead();
        ReadInstalled();

        _slots.Clear();
        for (var i = 0; i < _game.Count; i++)
        {
            var (name, full, record, count, isOwn) = _game[i];
            _slots.Add(new Slot
            {
                Key = name, Short = name, Count = count, Number = i + 1, IsOwn = isOwn,
                Places = SlotRules.Of(_list, name, count),
            });
        }
        for (var i = 0; i < _list.NewSlots.Count; i++)
        {
            _slots.Add(new Slot
            {
                Key = $"new:{i}", Number = _game.Count + i + 1,
                Places = [.. _list.NewSlots[i]]
            });
        }

        ReadStages();
        FillOrder();
        ReadThemes();
        ReadInstalled();
        var problems = ProjectConvert.Problems(project, Effective(), GameWrestler)
            .Concat(_needProblems).ToList();
        StatusBad = problems.Count > 0;
        WriteStatus(project, problems);
        StatusText = problems.Count == 0 ? "Ready to play" : $"{problems.Count} to fix";
    }

    private void WriteStatus(GameProject project, List<string> problems)
    {
        if (_ownList) ProjectRemoval.WriteStatus(project, problems);
    }

    /// What the lists say now, as one list with all its parts, for checking.
    private ProjectList Effective()
    {
        var all = new ProjectList { HasRoster = true, HasStages = true, HasThemes = true,
            Menus = _list.Menus, Videos = _list.Videos, Music = _list.Music };
        all.Slots.AddRange(_list.Slots); all.NewSlots.AddRange(_list.NewSlots);
        all.Stages.AddRange(_list.Stages); all.NewPlaces.AddRange(_list.NewPlaces);
        return all;
    }

    [RelayCommand]
    private void ToggleUnchanged() => UnchangedOpen = !UnchangedOpen;

    /// One slot is Changed when it's a new slot or takes something off the
    /// game's own attires; the rest are the original roster.
    private bool IsChanged(Slot slot)
        => slot.IsNew || !SlotRules.IsGamesOwn(slot.Places, slot.Count);

    private void ShowSlots()
    {
        var find = Search.Trim();
        Changed.Clear(); NewSlots.Clear(); Unchanged.Clear();
        // The roster itself first; the new slots come after it, and they are always changed.
        var original = _slots.Where(s => !s.IsNew).ToList();
        foreach (var s in original.Where(IsChanged).Where(s => s.Matches(find)))
            Changed.Add(Row(s));
        foreach (var s in _slots.Where(s => s.IsNew).Where(s => s.Matches(find)))
            NewSlots.Add(Row(s));
        foreach (var s in original.Where(s => !IsChanged(s)).Where(s => s.Matches(find)))
            Unchanged.Add(Row(s));
        Tiles.Clear();
        foreach (var s in _slots.Where(s => s.Matches(find)))
            Tiles.Add(Row(s));
        Tiles.Add(new SlotListRow { Key = "", Title = "", Line = "", Right = "", IsAdd = true });

        ChangedHeading = $"CHANGED · {original.Count(IsChanged)}";
        NewHeading = $"NEW SLOTS · {_slots.Count(s => s.IsNew)}";
        UnchangedHeading = $"ORIGINAL, UNCHANGED · {original.Count(s => !IsChanged(s))}";
        RosterCount = $"{original.Count(IsChanged)} changed · {_slots.Count(s => s.IsNew)} new";
        if (find.Length > 0) UnchangedOpen = true;
        // What was selected stays selected while the list is filtered under it;
        // otherwise: the first changed slot, the first slot.
        var pick = _slots.FirstOrDefault(s => s.Key == _picked)
            ?? _slots.FirstOrDefault(IsChanged) ?? _slots.FirstOrDefault();
        ShowSlot(pick);
    }

    private string Title(Slot s) => s.IsNew ? "NEW SLOT" : s.Short.ToUpperInvariant();

    /// The row for a slot: its first attire as the icon and the name the slot plays
    /// as, then all of its places when it's changed.
    private SlotListRow Row(Slot s)
    {
        var row = new SlotListRow
        {
            Key = s.Key, Title = Title(s), IsNew = s.IsNew,
            Right = s.IsNew ? "" : $"SLOT {s.Number}",
            Number = $"Slot {s.Number}", IsChanged = !s.IsNew && IsChanged(s),
            Name = s.Places.Count > 0 ? Describe(s, s.Places[0]).Name : Title(s),
            Line = IsChanged(s) ? string.Join(" · ", s.Places.Select(p => Describe(s, p).Name))
                 : s.Count == 1 ? "1 attire" : $"{s.Count} attires"
        };
        if (s.Places.Count > 0)
            LoadPictureAsync(s, s.Places[0], icon: true, b => row.Icon = b, 0);
        return row;
    }

    [RelayCommand]
    private void PickSlot(SlotListRow? row)
    {
        if (row?.IsAdd == true) { NewSlotCommand.Execute(null); return; }
        var slot = row is null ? null : _slots.FirstOrDefault(s => s.Key == row.Key);
        if (slot is not null) ShowSlot(slot);
    }

    private Slot? Picked => _slots.FirstOrDefault(s => s.Key == _picked);

    private void ShowSlot(Slot? slot)
    {
        _picked = slot?.Key ?? "";
        foreach (var row in Changed.Concat(NewSlots).Concat(Unchanged).Concat(Tiles))
            row.IsOn = row.IsAdd == false && row.Key == _picked;
        Cards.Clear();
        if (slot is null) { SlotTitle = ""; return; }
        if (!IsChanged(slot) && !slot.IsNew && Unchanged.Any(r => r.Key == slot.Key))
            UnchangedOpen = true;  // picked from the search, it sits in the drawer
        SlotTitle = Title(slot);
        SlotTag = $"SLOT {slot.Number}";
        SlotName = Title(slot);
        AttiresTag = slot.Places.Count == 1 ? "1 ATTIRE" : $"{slot.Places.Count} ATTIRES";
        SlotIsNew = slot.IsNew;
        SlotIsChanged = !slot.IsNew && IsChanged(slot);
        SlotStatus = slot.IsNew ? "NEW SLOT" : SlotIsChanged ? "CHANGED" : slot.IsOwn ? "RECOMP" : "ORIGINAL";
        SlotIsChangedOrNew = slot.IsNew || SlotIsChanged;
        foreach (var card in CardsOf(slot, slot.Places, add: true)) Cards.Add(card);
    }

    /// The cards for a lineup: one per place in it, and an add card after them
    /// when asked to (only on the open slot's page).
    private List<AttireCardRow> CardsOf(Slot slot, IReadOnlyList<SlotPlace> places, bool add)
    {
        var cards = new List<AttireCardRow>();
        for (var p = 0; p < 3; p++)
        {
            var story = slot.IsNew ? "" : SlotRules.StoryTag(slot.Short, slot.Count, places, p + 1);
            if (p < places.Count)
            {
                var (name, of, source, isCustom) = Describe(slot, places[p]);
                var card = new AttireCardRow
                {
                    Index = p, IsAttire = true, Name = name, Of = of,
                    Source = source, IsCustom = isCustom, Story = story,
                    CanRemove = places.Count > 1,
                    UpdateFolder = !places[p].IsGame && _copies.TryGetValue(places[p].Mod, out var c)
                        && _updates.ContainsKey(c.FolderName) ? c.FolderName : null
                };
                var off = OffCopy(places[p]);
                card.Warn = off is null ? "" : off.Name.ToUpperInvariant() + " is off";
                card.FixCopy = OffCopy(places[p]);
                var card1 = card;
                var place = places[p];
                LoadPictureAsync(slot, place, icon: false, b => card1.Picture = b, p);
                LoadKindAsync(slot, place, SelectPictureKind.Icon, b => card1.Icon = b, p);
                LoadKindAsync(slot, place, SelectPictureKind.Logo, b => card1.Logo = b, p);
                card.Turntable = CardTable(p);
                ShowModelAsync(card.Turntable, slot, place, p, "");
                cards.Add(card);
            }
            else if (add && p == places.Count)
            {
                cards.Add(new AttireCardRow { Index = p, IsAdd = true, Story = story });
            }
            else
            {
                cards.Add(new AttireCardRow { Index = p, Story = add ? story : "" });
            }
        }
        return cards;
    }

    /// The name of a place by its mod's own profile: a wrestler's name when the
    /// copy is one, the mod's name and which attire otherwise; and whether the
    /// profile says it's a custom one.
    private (string Name, string Of, string Source, bool IsCustom) Describe(Slot slot, SlotPlace place)
    {
        if (place.IsGame)
        {
            // A game's attire of the slot's own character: its name and which attire.
            var gameName = slot.Short.ToUpperInvariant();
            return (gameName, $"{gameName} · Attire {place.Game}",
                slot.IsOwn ? "RECOMP" : "ORIGINAL", false);
        }
        var dir = Path.GetFileName(place.Wrestler.TrimEnd('/')).ToUpperInvariant();
        // The original attires are named by the game's roster, or by their copy's
        // own profile when it has one.
        if (OriginalOf(place) is { } original)
        {
            var wrestler = original.Wrestler.ToUpperInvariant();
            var copy = _copies.TryGetValue(place.Mod, out var mod) ? mod : null;
            var name = copy is null ? wrestler : ProfileName(copy, place) ?? wrestler;
            return (name, $"{wrestler} · Attire {original.Attire}", "ORIGINAL", false);
        }
        if (!_copies.TryGetValue(place.Mod, out var found))
            return (dir, $"{dir} · Attire {place.Attire}", "NOT IN THE PROJECT", false);
        var profileName = _library.TryGetValue(found.Id, out var w) ? w.Name.ToUpperInvariant() : dir;
        var source = w is not null ? (w.From is null ? "CUSTOM" : "DOWNLOADED")
            : DownloadLibrary.List(_main.Home).Any(m => m.Id.Equals(found.Id, StringComparison.OrdinalIgnoreCase))
                ? "DOWNLOADED" : "IN THIS PROJECT";
        return (ProfileName(found, place) ?? dir, $"{profileName} · Attire {place.Attire}", source, source == "CUSTOM");
    }

    /// The copy a place comes from, when it's off.
    private InstalledCopy? OffCopy(SlotPlace place)
        => !place.IsGame && _copies.TryGetValue(place.Mod, out var c) && !_on.Contains(c.FolderName) ? c : null;

    /// Where a place keeps its own profile: its attire's folder first, then its
    /// wrestler's.
    private static IEnumerable<string> FoldersOf(InstalledCopy copy, SlotPlace place)
    {
        yield return Path.Combine(copy.Folder, place.Wrestler, "attires", place.Attire.ToString());
        yield return Path.Combine(copy.Folder, place.Wrestler);
    }

    private static string? ProfileName(InstalledCopy copy, SlotPlace place)
    {
        foreach (var folder in FoldersOf(copy, place))
        {
            try
            {
                var path = Path.Combine(folder, "wrestler.json");
                if (!File.Exists(path)) continue;
                var name = JsonNode.Parse(File.ReadAllText(path))?["profile"]?["name"] as JsonValue;
                if (name is not null && name.TryGetValue<string>(out var text) && text.Length > 0)
                    return text.ToUpperInvariant();
            }
            catch (Exception) { }
        }
        return null;
    }

    /// The catalogue's own entry for a game's attire.
    private GameAttire? GameAttireOf(string shortName, int attire)
    {
        var full = _game.FirstOrDefault(g => g.Name.Equals(shortName, StringComparison.OrdinalIgnoreCase)).Full;
        return full is null ? null
            : _gameAttires.FirstOrDefault(a => a.Name.Equals(full, StringComparison.OrdinalIgnoreCase) && a.Attire == attire);
    }

    private Task LoadPictureAsync(Slot slot, SlotPlace place, bool icon, Action<Bitmap?> set, int index = -1)
        => LoadKindAsync(slot, place, icon ? SelectPictureKind.Icon : SelectPictureKind.Render, set, index);

    // ---------------------------------------------------------------- saving

    private void Save()
    {
        if (_project is null) return;
        var fresh = !_ownList;
        _list.HasRoster = _list.HasStages = _list.HasThemes = true;
        try
        {
            KeepOrders();
            _list.Save(_project);
            NoteNewAsRead();
            _ownList = true;
            Error = "";
            // From now on the one list is the truth.
            if (fresh) _main.Message = _project.Name + " is managed here from now on (its file as it was: project.before-list.json).";
        }
        catch (Exception e) { Error = $"Couldn't save {_project.Name}: {e.Message}"; return; }
        // Taking a custom mod off the last place it had drops it when nothing
        // else needs it.
        var now = UsedIds(_list);
        var lost = _usedAtRead.Where(id => !now.Contains(id)).ToList();
        // The project's copies of original attires that the list no longer uses go too.
        lost.AddRange(ProjectSaver.Copies(_project)
            .Where(c => IsOriginal(c.Id) && !now.Contains(c.Id) && !lost.Contains(c.Id, StringComparer.OrdinalIgnoreCase))
            .Select(c => c.Id));
        _usedAtRead = now;
        DropIfUnused(lost);
    }

    /// The copies a list still places something from (its own game never counts
    /// as one).
    internal static HashSet<string> UsedIds(ProjectList list) => ProjectRemoval.UsedIds(list);

    /// Takes the project's copies of the given mods off, when nothing else needs them.
    private void DropIfUnused(IEnumerable<string> modIds)
    {
        if (_project is null) return;
        var where = ProjectSaver.Copies(_project);
        var candidates = modIds.Select(id => where.FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
            .OfType<InstalledCopy>();
        var gone = new List<string>();
        foreach (var copy in PlanDrops(_project, candidates, []))
        {
            if (RemoveCopy(_project, copy) && !IsOriginal(copy.Id)) gone.Add(copy.Name.ToUpperInvariant());
        }
        if (gone.Count > 0) _main.Message = DroppedMessage(gone, _project.Name);
    }

    private static string DroppedMessage(List<string> names, string project)
    {
        var list = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
        return $"{list} {(names.Count == 1 ? "is" : "are")} no longer used, so {(names.Count == 1 ? "it was" : "they were")} removed from {project}.";
    }

    /// Which of the copies a list no longer uses are to be taken off.
    private List<InstalledCopy> PlanDrops(GameProject project, IEnumerable<InstalledCopy?> candidates, List<InstalledCopy> gone)
        => ProjectRemoval.PlanDrops(project, UsedIds(_list), candidates, gone);

    /// Takes a copy off; says why when it couldn't.
    private bool RemoveCopy(GameProject project, InstalledCopy copy)
    {
        var error = ProjectRemoval.RemoveCopy(project, copy);
        if (error is null) return true;
        Error = error;
        return false;
    }

    private void Apply(Slot slot, List<SlotPlace> places)
    {
        if (slot.IsNew)
        {
            var i = int.Parse(slot.Key[4..]);
            if (places.Count == 0)
                _list.NewSlots.RemoveAt(i);
            else
                _list.NewSlots[i] = places;
        }
        else SlotRules.Set(_list, slot.Short, places, slot.Count);
        Save();
        ReadProject();
        ShowSlots();
    }

    /// Takes a place off its slot: what's left moves up to close the hole.
    [RelayCommand]
    private void RemoveAttire(AttireCardRow? card)
    {
        if (card is null) return;
        if (Picked is not { } slot) return;
        // A place that can't be taken off stays.
        if (SlotRules.WhyNotRemove(slot.Places) is not null) return;
        Apply(slot, SlotRules.Remove(slot.Places, card.Index));
    }
}
